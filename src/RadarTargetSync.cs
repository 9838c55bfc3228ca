using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DraneNex
{
    // The ship monitor's target, agreed between everyone in the lobby.
    //
    // The host sends what its own monitor shows, and every other player's monitor follows it.
    //
    // The sent value is a NetworkObjectId, not the index. radarTargets is built per client from that
    // client's own scene, so the lists can drift apart. The receiver resolves the id against its own list
    // and against the NetworkManager's spawned objects, and does nothing at all when it cannot, so the
    // worst a mismatch can ever do here is leave each client showing what it shows itself.
    //
    // Fails soft: anything that throws on the host is logged, this is disabled for the session, and the
    // game runs exactly as it did before.
    [HarmonyPatch]
    internal static class RadarTargetSync
    {
        /// <summary>
        /// The same name must be used on both ends, since the handler is found by it.
        /// </summary>
        private const string MsgTarget = "Cyvetia.DraneNex.RadarTarget";

        // Only what the host's screen is currently showing is ever sent: when it changes, and again every
        // few seconds, since a message can reach a client before the scene's NetworkObjects have spawned.
        private const float Heartbeat = 3f;

        private static Transform lastSent;
        private static bool haveSent;
        private static float nextSend;

        private static bool reportedCorrection;
        private static bool reportedMissing;
        private static bool stoodDown;

        // Postfix and not prefix: the handler is registered once this client has its player object.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
        private static void Init()
        {
            // Send state is reset on every connect, so the first Tick afterwards always sends.
            haveSent = false;
            nextSend = 0f;
            lastSent = null;

            if (!Cfg.SyncRadarTarget.Value) return;
            try
            {
                var net = NetworkManager.Singleton;
                // Only non-hosts listen. The host only sends, and registering needs a
                // CustomMessagingManager.
                if (net == null || net.CustomMessagingManager == null || net.IsServer) return;
                net.CustomMessagingManager.RegisterNamedMessageHandler(MsgTarget, OnTarget);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the ship monitor sync, so the monitor may show a "
                                      + "different crewmate to each player: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ManualCameraRenderer), "Update")]
        private static void Tick(ManualCameraRenderer __instance)
        {
            if (stoodDown || !Cfg.SyncRadarTarget.Value) return;
            try
            {
                var round = StartOfRound.Instance;
                if (round == null || !ReferenceEquals(__instance, round.mapScreen)) return;

                var net = NetworkManager.Singleton;
                if (net == null || !net.IsListening || !net.IsServer) return;
                // With only the host connected there is no one to send to.
                if (net.ConnectedClientsIds.Count <= 1) return;

                var targets = __instance.radarTargets;
                int current = __instance.targetTransformIndex;
                if (targets == null || current < 0 || current >= targets.Count) return;

                var entry = targets[current];
                if (entry == null || entry.transform == null) return;

                // Resent only when the target changes or the 3-second heartbeat has passed. If the
                // target is unchanged at 1.2s, nothing goes out until 3s.
                if (haveSent && ReferenceEquals(entry.transform, lastSent) && Time.time < nextSend)
                    return;

                var network = entry.transform.GetComponent<NetworkObject>();
                // A target without a NetworkObject has no id a client could resolve, so it is
                // never sent.
                if (network == null) return;

                // The name is both sized and written in Send, so it must not be null here.
                Send(net, network.NetworkObjectId, entry.name ?? string.Empty, entry.isNonPlayer);
                lastSent = entry.transform;
                haveSent = true;
                nextSend = Time.time + Heartbeat;
            }
            catch (Exception e)
            {
                // Nothing in this class clears stoodDown, so once it is set it stays set until the
                // session ends.
                stoodDown = true;
                Plugin.Log.LogWarning("The ship monitor sync threw and has stood down for this session, so the "
                                      + "monitor may show a different crewmate to each player: "
                                      + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Send(NetworkManager net, ulong id, string name, bool isNonPlayer)
        {
            var targets = new System.Collections.Generic.List<ulong>();
            foreach (ulong client in net.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) targets.Add(client);
            if (targets.Count == 0) return;

            // Sized exactly for id, name and flag. Writes must stay in the order OnTarget reads
            // them.
            using var data = new FastBufferWriter(
                sizeof(ulong) + FastBufferWriter.GetWriteSize(name) + sizeof(bool),
                Allocator.Temp);

            data.WriteValueSafe(id);
            data.WriteValueSafe(name);
            data.WriteValueSafe(isNonPlayer);

            net.CustomMessagingManager.SendNamedMessage(MsgTarget, targets, data);
        }

        // Everything here has to survive a message that is garbage, so this entire method is the fail-soft.
        private static void OnTarget(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId) return; // only ever from the host

                // Read in the same order Send writes: id, then name, then flag.
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out string name);
                reader.ReadValueSafe(out bool isNonPlayer);

                var round = StartOfRound.Instance;
                var screen = round == null ? null : round.mapScreen;
                if (screen == null || screen.radarTargets == null) return;

                // Only a screen that is active is acted on.
                if (!screen.isActiveAndEnabled) return;

                int index = IndexOf(screen, id);
                if (index < 0) index = AddMissing(screen, id, name, isNonPlayer);
                if (index < 0)
                {
                    if (reportedMissing) return;
                    reportedMissing = true;
                    Plugin.Log.LogInfo("The host's ship monitor is showing something this machine does not have ("
                                       + (string.IsNullOrEmpty(name) ? "unnamed" : name) + ", network object "
                                       + id + "), so the monitor here is left where it is. Said once a session.");
                    return;
                }

                // Already showing that target, so the camera coroutine is not restarted.
                if (index == screen.targetTransformIndex) return;

                // Taken before the switch so the log names what was shown here.
                string held = NameAt(screen, screen.targetTransformIndex);
                // The running update is stopped first so two coroutines do not move the camera at
                // once.
                if (screen.updateMapCameraCoroutine != null)
                    screen.StopCoroutine(screen.updateMapCameraCoroutine);
                screen.updateMapCameraCoroutine = screen.StartCoroutine(screen.updateMapTarget(index, true));

                if (reportedCorrection) return;
                reportedCorrection = true;
                Plugin.Log.LogInfo("The ship monitor here was showing " + held + " while the host's was showing "
                                   + name + ", which is the radar lists having drifted apart. Corrected; said "
                                   + "once a session.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the host's ship monitor target: " + e.Message);
            }
        }

        private static string NameAt(ManualCameraRenderer screen, int index)
        {
            var targets = screen.radarTargets;
            if (index < 0 || index >= targets.Count) return "nothing";
            var entry = targets[index];
            return entry != null && !string.IsNullOrEmpty(entry.name) ? entry.name : "nothing";
        }

        // The only thing a network id can be compared against here is the transform of a TransformAndName,
        // and several of those are the same object under different names.
        private static int IndexOf(ManualCameraRenderer screen, ulong id)
        {
            var targets = screen.radarTargets;
            // The first matching index wins, even when several entries share the same object.
            for (int i = 0; i < targets.Count; i++)
            {
                var entry = targets[i];
                if (entry == null || entry.transform == null) continue;
                var network = entry.transform.GetComponent<NetworkObject>();
                if (network != null && network.NetworkObjectId == id) return i;
            }
            return -1;
        }

        // A non-player target that was added on the host and not here is added here too, so it is not
        // reported as missing.
        private static int AddMissing(ManualCameraRenderer screen, ulong id, string name, bool isNonPlayer)
        {
            if (!isNonPlayer) return -1; // players are never added on demand

            var net = NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return -1;

            // Only an object this client has actually spawned can be added. Otherwise the caller
            // reports the target as missing.
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(id, out var network) || network == null)
                return -1;

            screen.AddTransformAsTargetToRadar(network.transform, name, true);
            // Looked up again by id rather than assuming where the new entry was inserted.
            return IndexOf(screen, id);
        }
    }
}
