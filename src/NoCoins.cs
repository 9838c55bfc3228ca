using HarmonyLib;

namespace DraneNex
{
    // With the coin economy removed, CodeRebirth's enemy drop-rate pass is skipped so that
    // enemies stop dropping coins.
    internal static class NoCoins
    {
        private const string Utils  = "CodeRebirth.src.Util.CodeRebirthUtils";
        private const string Method = "HandleEnemyDropRates";

        /// <summary>
        /// Returns true once the prefix is in place. The caller keeps that result so the method is
        /// patched only once.
        /// </summary>
        internal static bool StopEnemyDrops(Harmony harmony)
        {
            var utils  = AccessTools.TypeByName(Utils);
            var method = utils == null ? null : AccessTools.Method(utils, Method);
            if (method == null)
            {
                Plugin.Log.LogWarning("Could not find " + Utils + "." + Method + " - enemies will still drop dollar bills. "
                    + "Everything else about the coin economy is still removed.");
                return false;
            }

            // A prefix that returns false keeps HandleEnemyDropRates from running at all.
            harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(NoCoins), nameof(Skip))));
            return true;
        }

        // Skips the original method.
        private static bool Skip() => false;
    }
}
