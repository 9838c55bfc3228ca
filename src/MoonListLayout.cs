/*
 * Apply runs once and looks for the two known catalogue classes. Each one found has
 * GetNodeText(TerminalNode) patched with Transpiler. Harmony runs the transpiler during Patch, so
 * Rewritten is already filled when Apply writes its summary. The transpiler swaps the single
 * ldc.i4.3 that feeds a rem for a call to GroupSize, which reads the setting every time the
 * catalogue is drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace DraneNex
{
    // TerminalFormatter and TerminalUtils break the moons catalogue every third moon with a
    // hard-coded "% 3". That constant is replaced with a call that reads MoonListGroupSize.
    internal static class MoonListLayout
    {
        /// <summary>
        /// Each entry is a full type name followed by the mod label used in log messages.
        /// </summary>
        private static readonly string[][] Targets =
        {
            new[] { "TerminalFormatter.Nodes.Moons",         "TerminalFormatter" },
            new[] { "TerminalUtils.Nodes.MoonCatalogue",     "TerminalUtils"     },
        };

        /// <summary>
        /// Filled by Transpiler as each patch is built, and read by the summary at the end of
        /// Apply.
        /// </summary>
        private static readonly List<string> Rewritten = new List<string>();

        private static bool applied;

        internal static void Apply()
        {
            // A second call does nothing, so no method is patched twice.
            if (applied) return;
            applied = true;

            var found = new List<string>();

            foreach (var target in Targets)
            {
                string typeName = target[0];
                string mod      = target[1];
                try
                {
                    Type type = AccessTools.TypeByName(typeName);
                    // If the mod is not installed, it is skipped silently and not counted in
                    // found.
                    if (type == null) continue;
                    found.Add(mod);

                    var method = AccessTools.Method(type, "GetNodeText", new[] { typeof(TerminalNode) });
                    if (method == null)
                    {
                        Plugin.Log.LogWarning(mod + " no longer draws the moons catalogue from " + typeName
                            + ".GetNodeText(TerminalNode), so its grouping is left as it shipped and the "
                            + "catalogue will still break every third moon.");
                        continue;
                    }
                    Plugin.HarmonyInstance.Patch(method,
                        transpiler: new HarmonyMethod(typeof(MoonListLayout), nameof(Transpiler)));
                }
                catch (Exception ex)
                {
                    // When there is an inner exception, its type and message are added, so a
                    // wrapped cause still shows in the log.
                    string unwrapped = ex.InnerException == null
                        ? ex.GetType().Name + ": " + ex.Message
                        : ex.GetType().Name + ": " + ex.Message + " -> " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                    Plugin.Log.LogWarning("Could not change how " + mod + " groups the moons catalogue, so it stays in "
                        + "blocks of three: " + unwrapped);
                }
            }

            // If a mod was found but nothing was rewritten, the earlier warnings are the only
            // report, and this block logs nothing.
            if (found.Count == 0)
            {
                Plugin.Log.LogInfo("Neither TerminalFormatter nor TerminalUtils is installed, so the moons catalogue is the game's own and MoonListGroupSize does nothing.");
            }
            else if (Rewritten.Count > 0)
            {
                int group = Cfg.MoonListGroupSize.Value;
                // A setting of 0 or below is reported as one unbroken list. The trailing note
                // lists every installed mod, not only the ones that failed.
                Plugin.Log.LogInfo("The moons catalogue is now " + (group > 0 ? "grouped every " + group + " moons" : "one unbroken list")
                    + " in " + string.Join(" and ", Rewritten.ToArray())
                    + (found.Count > Rewritten.Count ? ". " + string.Join(" and ", found.ToArray()) + " is installed but was not all patched - see above." : "."));
            }
        }

        /// <summary>
        /// Harmony supplies __originalMethod, and the transpiler uses it to name the patched type
        /// in logs.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            var list     = new List<CodeInstruction>(instructions);
            var typeName = __originalMethod?.DeclaringType?.FullName ?? "the moons catalogue";

            // The group size is the single "3" that is directly followed by a remainder.
            var hits = new List<int>();
            // The loop stops one short of the end so that list[i + 1] always exists.
            for (int i = 0; i < list.Count - 1; i++)
                if (list[i].opcode == OpCodes.Ldc_I4_3 && list[i + 1].opcode == OpCodes.Rem)
                    hits.Add(i);

            // Zero matches or several matches both leave the method unchanged, because a guess
            // could break some other remainder.
            if (hits.Count != 1)
            {
                Plugin.Log.LogWarning("Expected exactly one hard-coded group size in " + typeName + ".GetNodeText and found "
                    + hits.Count + ". That mod has changed how it groups the moons catalogue, so it is left as it "
                    + "shipped rather than being rewritten blind.");
                return list;
            }

            // A call rather than a constant, so the setting is read each time the catalogue is
            // drawn. Int32.MaxValue stands for 0 - a group the size of the list is a list of one.
            list[hits[0]].opcode  = OpCodes.Call;
            // The instruction is edited in place, so any labels on it are kept. A parameterless
            // static call that returns an int leaves the stack just as the constant did.
            list[hits[0]].operand = AccessTools.Method(typeof(MoonListLayout), nameof(GroupSize));

            // Any type name that does not start with TerminalFormatter, including the fallback
            // text, is counted as TerminalUtils.
            string mod = typeName.StartsWith("TerminalFormatter", StringComparison.Ordinal) ? "TerminalFormatter" : "TerminalUtils";
            if (!Rewritten.Contains(mod)) Rewritten.Add(mod);

            return list;
        }

        /// <summary>
        /// A setting of 4 gives x % 4. A setting of 0 or -1 gives int.MaxValue, so any smaller
        /// non-negative index is its own remainder.
        /// </summary>
        internal static int GroupSize()
        {
            try
            {
                int configured = Cfg.MoonListGroupSize.Value;
                return configured > 0 ? configured : int.MaxValue;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read MoonListGroupSize, using 3: " + ex.Message);
                // 3 is the constant that was replaced, so a failed read keeps the mod's shipped
                // grouping.
                return 3;
            }
        }
    }
}
