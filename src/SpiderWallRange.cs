using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Bootstrap;

namespace DraneNex;

/// <summary>
/// Stops the bunker spider climbing to walls far out of reach.
///
/// With Arachnophilia installed, GetWallPositionForSpiderMesh looks for a wall up to 100m away, so
/// the spider's body climbs off while the part you hit stays behind. The 100f and 100.1f constants
/// are put back to 10f and 10.1f, after Arachnophilia's own patch has run.
/// </summary>
[HarmonyPatch(typeof(SandSpiderAI), nameof(SandSpiderAI.GetWallPositionForSpiderMesh))]
internal static class SpiderWallRange
{
    /// <summary>
    /// Used both to detect Arachnophilia and for HarmonyAfter. HarmonyAfter orders by Harmony ID,
    /// so this must equal the ID Arachnophilia patches under.
    /// </summary>
    internal const string ArachnophiliaGuid = "impulse.Arachnophilia";

    //The values being corrected, searched for by value.
    private const float WidenedSearch = 100f;
    private const float VanillaSearch = 10f;
    private const float WidenedCast = 100.1f;
    private const float VanillaCast = 10.1f;

    internal static void Apply()
    {
        try
        {
            // Read only here, never by the transpiler, so a change takes effect only when Apply
            // runs.
            if (!Cfg.NarrowSpiderWallSearch.Value) return;

            //Checked by GUID before patching.
            if (!Chainloader.PluginInfos.ContainsKey(ArachnophiliaGuid))
            {
                Plugin.Log.LogInfo(
                    "Arachnophilia is not installed, so the bunker spider's wall search is already vanilla " +
                    "and NarrowSpiderWallSearch has nothing to do.");
                return;
            }

            // Without Arachnophilia the method already holds 10f and 10.1f, so the transpiler
            // would find neither constant.
            Plugin.HarmonyInstance.PatchAll(typeof(SpiderWallRange));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                "Could not narrow the bunker spider's wall search, so it keeps climbing to walls up to " +
                $"100m away and desyncing from its own hitbox: {e.Message}");
        }
    }

    [HarmonyTranspiler]
    [HarmonyAfter(ArachnophiliaGuid)] //runs on what Arachnophilia's own transpiler wrote
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = new List<CodeInstruction>(instructions);
        // Rewritten on copies, so a count mismatch can hand the method back as it was.
        var code = original.ConvertAll(c => new CodeInstruction(c));

        //Matched by value and counted: each expected constant must be found exactly once, because
        //rewriting a constant that does not appear is a patch that only looks applied.
        int search = 0, cast = 0;
        for (int i = 0; i < code.Count; i++)
        {
            // The constants are ldc.r4 operands stored exactly, so == on the float matches
            // reliably.
            if (code[i].opcode != System.Reflection.Emit.OpCodes.Ldc_R4) continue;
            if (code[i].operand is not float f) continue;

            // Both pairs keep the cast 0.1 longer than the search: 100 and 100.1, then 10 and
            // 10.1.
            if (f == WidenedSearch) { code[i].operand = VanillaSearch; search++; }
            else if (f == WidenedCast) { code[i].operand = VanillaCast; cast++; }
        }

        // Matches are rewritten on the copies as they are found, so on a count mismatch the
        // original is returned untouched.
        if (search == 1 && cast == 1)
        {
            Plugin.Log.LogInfo(
                "The bunker spider looks for a wall within 10m again, not 100m, so its body cannot climb " +
                "off to the far side of the interior while the part you hit stays behind.");
            return code;
        }

        Plugin.Log.LogWarning(
            "Could not put the bunker spider's wall search back to 10m, so it keeps climbing to walls up to " +
            "100m away and desyncing from its own hitbox. Expected one 100f and one " +
            $"100.1f in GetWallPositionForSpiderMesh, found {search} and {cast}. Arachnophilia " +
            $"{ArachnophiliaGuid} has most likely changed which constants it rewrites; this patch needs " +
            "updating against its current version, or Arachnophilia removing.");
        return original;
    }
}
