using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    /// <summary>
    /// Skips the per-frame radar update of a terminal-accessible object whose map
    /// icon is gone, instead of letting it throw every frame.
    /// </summary>
    [HarmonyPatch]
    internal static class DeadRadarBlips
    {
        private static bool reported;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerminalAccessibleObject), "Update")]
        private static bool Prefix(TerminalAccessibleObject __instance)
        {
            // Returning true runs the object's own Update unchanged.
            if (!Cfg.SilenceDeadRadarBlips.Value)
                return true;
            if (__instance.mapRadarObject != null)
                return true;

            // The object's path shows what kept it alive, so it is logged once.
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo("'" + Path(__instance.transform) + "' outlived the level"
                    + " its map icon belonged to, so its per-frame radar check is being skipped instead"
                    + " of throwing. Whatever that path is parented to is what kept it alive. Said once a session.");
            }
            // This skips the original Update for this frame only. The check repeats every frame,
            // but only the first is logged.
            return false;
        }

        /// <summary>
        /// Builds "Root/Child/Leaf" from the topmost parent down.
        /// </summary>
        private static string Path(Transform t)
        {
            var name = t.name;
            for (var parent = t.parent; parent != null; parent = parent.parent)
                name = parent.name + "/" + name;
            return name;
        }
    }
}
