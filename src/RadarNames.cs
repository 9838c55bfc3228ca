namespace DraneNex;

using System;
using System.Collections.Generic;
using HarmonyLib;

/// <summary>
/// The ship monitor names the crewmate under the camera from
/// StartOfRound.mapScreen.radarTargets. Once anything reorders that list, a name can end up
/// on the wrong crewmate. After the new player values have been applied, each player's
/// radar entry is named after the player it actually points at.
/// </summary>
[HarmonyPatch]
internal static class RadarNames
{
    private static bool reported;

    /// <summary>
    /// Postfix on SendNewPlayerValuesClientRpc: by then the game has written its names into
    /// the radar list, and every entry that points at a player gets that player's name.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SendNewPlayerValuesClientRpc", new[] { typeof(ulong[]) })]
    private static void Repair()
    {
        if (!Cfg.RepairRadarNames.Value) return;
        try
        {
            // Any missing link leaves nothing to repair.
            var map = StartOfRound.Instance == null ? null : StartOfRound.Instance.mapScreen;
            var targets = map == null ? null : map.radarTargets;
            if (targets == null) return;
            // The first occurrence of a name keeps it plain, and later ones get a number
            // counting which one they are, so players with the same name stay apart.
            var occurrence = new Dictionary<string, int>();
            int renamed = 0;
            string first = null;
            foreach (var t in targets)
            {
                // Non-player targets keep their names.
                if (t == null || t.transform == null || t.isNonPlayer) continue;
                var p = t.transform.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                if (p == null || string.IsNullOrEmpty(p.playerUsername)) continue;
                string wanted = p.playerUsername;
                int seen;
                // Example: three players named Sam become Sam, Sam1 and Sam2 in list order.
                if (occurrence.TryGetValue(wanted, out seen)) { occurrence[wanted] = seen + 1; wanted = wanted + seen; }
                else occurrence[wanted] = 1;
                // Entries that are already right are neither renamed nor counted.
                if (t.name == wanted) continue;
                if (first == null) first = "'" + t.name + "' -> '" + wanted + "'";
                renamed++;
                t.name = wanted;
            }
            // The log line appears once a session, but the repair runs on every call.
            if (renamed <= 0 || reported) return;
            reported = true;
            Plugin.Log.LogInfo("The ship monitor had " + renamed
                + " radar name(s) on the wrong crewmate (" + first
                + "), which is what the game does once anything reorders the radar list. Corrected; said once a session.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not check the radar names, so the ship monitor may name one crewmate while showing another: " + e.Message);
        }
    }
}
