using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// When the apparatus is taken from its dock in the Grand Armory, the teleporter doors that sit inside
/// the interior's entrance closers are flipped on the host, and what was found is logged.
/// </summary>
[HarmonyPatch]
internal static class ArmoryApparatusEvents
{
    private const string FlowPrefix = "GrandArmoryFlow";
    private const string TeleporterName = "Teleporter";
    private const string CloserName = "EntranceCloser";

    /// <summary>
    /// Runs before the apparatus is equipped; only a docked apparatus, on the host, in the Grand Armory
    /// counts.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LungProp), nameof(LungProp.EquipItem))]
    private static void Prefix(LungProp __instance)
    {
        // Any failure is logged and swallowed, so equipping the apparatus always goes ahead and
        // the doors stay as they were.
        try
        {
            if (!Cfg.RestoreArmoryApparatusEvents.Value)
            {
                return;
            }

            // As a prefix this sees isLungDocked as it was before EquipItem ran, so only a pick-up
            // straight from the dock counts.
            if (!__instance.isLungDocked)
            {
                return;
            }

            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Only the host flips doors; clients, and a game with no NetworkManager, stop here.
            if (nm == null || !nm.IsServer)
            {
                return;
            }

            // Gated on the dungeon rather than on who took the apparatus.
            var flow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
            // An ordinal prefix match, so any flow whose name begins with GrandArmoryFlow counts.
            if (flow == null || !flow.name.StartsWith(FlowPrefix, System.StringComparison.Ordinal))
            {
                return;
            }

            // The local player is passed to TriggerAnimation; without one nothing is flipped.
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null)
            {
                return;
            }

            // These counts only feed the warning below, telling at which check the doors dropped
            // out.
            int teleporters = 0;
            int inCloser = 0;
            int alreadyDown = 0;
            int notSpawned = 0;
            int fired = 0;

            // Over every loaded trigger, inactive ones included.
            var triggers = Object.FindObjectsByType<AnimatedObjectTrigger>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var door in triggers)
            {
                if (door.gameObject.name != TeleporterName)
                {
                    continue;
                }

                teleporters++;

                // Only the doors that are children of an EntranceCloser.
                if (!InsideACloser(door.transform))
                {
                    continue;
                }

                inCloser++;

                // A door switched off in the hierarchy is counted but never triggered.
                if (!door.gameObject.activeInHierarchy)
                {
                    alreadyDown++;
                    continue;
                }

                if (!door.IsSpawned)
                {
                    notSpawned++;
                    continue;
                }

                door.TriggerAnimation(local);
                fired++;
            }

            if (fired > 0)
            {
                Plugin.Log.LogInfo(
                    $"The apparatus left its dock in the Grand Armory, so {fired} teleporter door(s) were flipped, as Wesley's events would have.");
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"The apparatus left its dock in the Grand Armory but no teleporter door was flipped. Objects named 'Teleporter' with an animated trigger: {teleporters}; of those inside an EntranceCloser: {inCloser}; switched off: {alreadyDown}; not spawned on the network: {notSpawned}. If the first number is 0 the interior no longer ships those doors; otherwise the last two say what stopped them.");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning(
                $"Could not flip the Grand Armory's teleporter doors for the apparatus, so they stay as they were: {e.Message}");
        }
    }

    /// <summary>
    /// Whether the transform or one of its parents is named like an EntranceCloser.
    /// </summary>
    private static bool InsideACloser(Transform from)
    {
        // Starts at the door itself and climbs to the root, where parent is null.
        for (var t = from; t != null; t = t.parent)
        {
            // StartsWith rather than equality, so longer names that begin with it match too.
            if (t.name.StartsWith(CloserName, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
