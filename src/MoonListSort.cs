using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DraneNex
{
    // TerminalUtils sorts the moons catalogue by its own list of difficulty tiers, and a moon
    // whose risk level is not in that list sorts after Artifice. Such a moon is sorted by the
    // tier its letter names instead. TerminalUtils' own list is read off its class rather
    // than copied here.
    internal static class MoonListSort
    {
        private const string SortTypeName = "TerminalUtils.InfoTypes.Moons.SortDifficulty";

        private static bool applied;
        /// <summary>
        /// This is TerminalUtils' own list object, not a copy, so later changes to it are seen.
        /// </summary>
        private static List<string> order;

        internal static void Apply()
        {
            if (applied) return;
            applied = true;
            // The setting is read only here. Turning it on later has no effect on this session.
            if (!Cfg.SortUnrankedMoonsByLetter.Value) return;

            try
            {
                Type type = AccessTools.TypeByName(SortTypeName);
                if (type == null) return;

                // A static field. Anything other than a non-empty List<string> leaves the sort
                // alone.
                order = AccessTools.Field(type, "difficultyOrder")?.GetValue(null) as List<string>;
                if (order == null || order.Count == 0)
                {
                    Plugin.Log.LogWarning("TerminalUtils no longer keeps its difficulty tiers in " + SortTypeName
                        + ".difficultyOrder, so moons with an unusual risk level are left sorting after Artifice. Sorting "
                        + "them by a list copied into this mod instead would go wrong quietly the next time that one changed.");
                    return;
                }

                var sort = AccessTools.Method(type, "Sort", new[] { typeof(List<SelectableLevel>) });
                if (sort == null)
                {
                    Plugin.Log.LogWarning("TerminalUtils no longer sorts moons through " + SortTypeName + ".Sort(List<SelectableLevel>), "
                        + "so moons with an unusual risk level are left sorting after Artifice.");
                    return;
                }

                Plugin.HarmonyInstance.Patch(sort,
                    prefix: new HarmonyMethod(typeof(MoonListSort), nameof(Prefix)));

                Plugin.Log.LogInfo("A moon whose risk level is not a plain letter now sorts by the letter it starts with, against TerminalUtils' own "
                    + order.Count + " tiers (" + string.Join(", ", order.ToArray()) + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not adjust the terminal's difficulty sort, so moons whose risk level is not a plain letter still sort after Artifice: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Returning false keeps TerminalUtils' own sort from running. The caller's list is
        // sorted in place and returned.
        private static bool Prefix(List<SelectableLevel> inputList, ref List<SelectableLevel> __result)
        {
            // order stays null when Apply gave up, and TerminalUtils then sorts as usual.
            if (order == null || inputList == null) return true;
            try
            {
                // List.Sort is not stable, so moons with equal tier and sign may change places
                // between draws.
                inputList.Sort(Compare);
                __result = inputList;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not sort the moons catalogue by difficulty, so TerminalUtils' own order is used: " + ex.Message);
                return true;
            }
        }

        private static int Compare(SelectableLevel a, SelectableLevel b)
        {
            int rankA = Rank(a, out int signA);
            int rankB = Rank(b, out int signB);
            // Tier comes first, then sign. Example: "B-", "B" and "B+" have signs -1, 0 and 1 and
            // sort in that order.
            return rankA == rankB ? signA.CompareTo(signB) : rankA.CompareTo(rankB);
        }

        // The tier of a moon's risk level, with its plus and minus signs counted into sign.
        // The rest is looked up whole, then by its first letter; anything not found goes last.
        private static int Rank(SelectableLevel level, out int sign)
        {
            // A null moon or a blank risk level ranks like a level named "Unknown".
            string name = level == null || string.IsNullOrWhiteSpace(level.riskLevel) ? "Unknown" : level.riskLevel.Trim();

            int plus = 0, minus = 0;
            var letters = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c == '+') plus++;
                else if (c == '-') minus++;
                else letters.Append(c);
            }
            // Example: "S++" gives a sign of 2, and "A-" gives -1.
            sign = plus - minus;

            string part = letters.ToString().Trim();
            // A level made only of signs, such as "+++", also ranks as "Unknown".
            if (part.Length == 0) part = "Unknown";

            int rank = IndexOf(part);
            // Example: "Bx" is not a tier, so it takes B's tier if B is one.
            if (rank < 0) rank = IndexOf(part.Substring(0, 1));
            // order.Count puts the moon after every known tier.
            return rank >= 0 ? rank : order.Count;
        }

        private static int IndexOf(string name)
        {
            for (int i = 0; i < order.Count; i++)
                if (string.Equals(order[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }
}
