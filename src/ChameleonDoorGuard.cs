using System;
using HarmonyLib;

namespace DraneNex
{
    /// <summary>
    /// Chameleon's DoorMaterialsFixer null-dereferences on some interiors, and the
    /// unhandled exception cuts level setup short.
    /// Finalizer rather than prefix, so whatever materials it fixed before the
    /// throw stay fixed.
    /// </summary>
    internal static class ChameleonDoorGuard
    {
        private const string FixerTypeName = "Chameleon.Overrides.DoorMaterialsFixer";
        private static bool applied;

        /// <summary>
        /// Resolved by name rather than referenced. Returns true once there is
        /// nothing left to wait for.
        /// </summary>
        internal static bool TryApply()
        {
            if (applied)
                return true;

            // Switched off counts as done, so callers stop asking on later passes.
            if (!Cfg.GuardChameleonDoorFixer.Value)
            {
                applied = true;
                return true;
            }

            try
            {
                // TypeByName only sees assemblies already loaded, so a false here lets the caller
                // try again once Chameleon has loaded.
                var fixer = AccessTools.TypeByName(FixerTypeName);
                if (fixer == null)
                    return false; // not loaded, or not loaded yet

                // True from here on: finding it later cannot mean anything
                // else, and it may be absent in a version we have not seen.
                applied = true;

                var apply = AccessTools.DeclaredMethod(fixer, "Apply", Type.EmptyTypes);
                if (apply == null)
                {
                    Plugin.Log.LogWarning(
                        "Chameleon has no DoorMaterialsFixer.Apply() any more, so its door fixer"
                        + " is left unguarded. It may have fixed the null itself; if landings on"
                        + " Underwater Mines still log an unhandled RPC exception, this needs"
                        + " updating.");
                    return true;
                }

                // A finalizer runs whether or not Apply throws, so the materials Apply fixed
                // before a throw stay fixed.
                Plugin.HarmonyInstance.Patch(apply,
                    finalizer: new HarmonyMethod(typeof(ChameleonDoorGuard), nameof(Finalizer)));
                Plugin.Log.LogInfo("Chameleon's door fixer can no longer abort level setup.");
            }
            catch (Exception e)
            {
                applied = true; // nothing further to wait for
                Plugin.Log.LogWarning(
                    "Could not guard Chameleon's door fixer, so a landing on an interior it chokes"
                    + " on will still cut level setup short: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Swallows the fixer's exception and logs what it was.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            // Harmony passes null when Apply returned normally, and returning null keeps it that
            // way.
            if (__exception == null)
                return null;
            Plugin.Log.LogWarning(
                "Chameleon's door material fixer failed on this interior and was stopped early ("
                + __exception.GetType().Name + ": " + __exception.Message
                + "). Doors keep their stock look here; the rest of level setup carries on.");
            // Returning null tells Harmony to drop the exception, so the code that called Apply
            // carries on.
            return null;
        }
    }
}
