using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Collections;
using Unity.Netcode;

namespace DraneNex
{
    /// <summary>
    /// Tells everyone in the lobby what each player's Ship Upgrade Unlocker has given them.
    ///
    /// This is an ordinary relay: each client tells the host, and the host passes the notice on to everyone else.
    /// The notice reuses the vanilla HUD, in the style the config picks.
    /// </summary>
    [HarmonyPatch]
    internal static class UnlockerNet
    {
        /// <summary>
        /// Host and clients register and send under this exact name, so every computer must use the
        /// same string.
        /// </summary>
        private const string MsgUnlocked = "Cyvetia.DraneNex.Unlocked";

        internal enum Kind : byte
        {
            /// <summary>Granted for the first time.</summary>
            Unlocked,
            /// <summary>One more rank of an existing lategame upgrade.</summary>
            Rankup
        }

        /// <summary>
        /// With no NetworkManager this counts as the server.
        /// </summary>
        private static bool IsServer => NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Runs when the local player connects. Each computer registers one handler: the host reads
        /// clients' notices, and a client reads the host's relays.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
        [HarmonyPostfix]
        private static void Init()
        {
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                if (net == null || net.CustomMessagingManager == null)
                {
                    return;
                }
                if (net.IsServer)
                {
                    net.CustomMessagingManager.RegisterNamedMessageHandler(MsgUnlocked, OnServer);
                }
                else
                {
                    net.CustomMessagingManager.RegisterNamedMessageHandler(MsgUnlocked, OnClient);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the unlocker's announcements, so only the player who used one will be told what it gave: " + e.Message);
            }
        }

        /// <summary>
        /// Shows the notice locally and passes it on: to the host for everyone else, or to the other clients when this
        /// computer is the host itself.
        /// </summary>
        internal static void Announce(string name, Kind kind, string who)
        {
            // Shown before anything is sent, so the user sees it even with no network or a failed
            // send.
            Show(name, kind, who);
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                if (net == null || net.CustomMessagingManager == null)
                {
                    return;
                }
                using (FastBufferWriter writer = Pack(name, kind, who))
                {
                    if (net.IsServer)
                    {
                        // The host's own client id, which Relay already leaves out, so
                        // every other client is told.
                        Relay(writer, NetworkManager.ServerClientId);
                    }
                    else
                    {
                        // Clients send to the host only; the host shows the notice and relays it.
                        net.CustomMessagingManager.SendNamedMessage(MsgUnlocked, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not tell the lobby what the unlocker gave: " + e.Message);
            }
        }

        private static FastBufferWriter Pack(string name, Kind kind, string who)
        {
            // Sized exactly for name, one byte of kind, and who. Unpack must read the same three
            // fields in the same order.
            FastBufferWriter writer = new FastBufferWriter(
                FastBufferWriter.GetWriteSize(name) + sizeof(byte) + FastBufferWriter.GetWriteSize(who),
                Allocator.Temp);
            writer.WriteValueSafe(name);
            // The enum goes on the wire as a single byte.
            byte k = (byte)kind;
            writer.WriteValueSafe(ref k);
            writer.WriteValueSafe(who);
            return writer;
        }

        /// <summary>The host's copy of a client's announcement: it is not sent back to its sender, who has already shown it.</summary>
        private static void OnServer(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                Unpack(reader, out string name, out Kind kind, out string who);
                Show(name, kind, who);
                // A fresh writer is packed, since the reader belongs to the incoming message.
                using (FastBufferWriter writer = Pack(name, kind, who))
                {
                    // The sender is skipped because it showed the notice before sending.
                    Relay(writer, senderClientId);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read an unlocker announcement: " + e.Message);
            }
        }

        private static void OnClient(ulong _, FastBufferReader reader)
        {
            try
            {
                Unpack(reader, out string name, out Kind kind, out string who);
                Show(name, kind, who);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read an unlocker announcement: " + e.Message);
            }
        }

        private static void Unpack(FastBufferReader reader, out string name, out Kind kind, out string who)
        {
            reader.ReadValueSafe(out name);
            reader.ReadValueSafe(out byte k);
            reader.ReadValueSafe(out who);
            // Any byte other than Rankup reads as Unlocked, so an unknown value still shows a
            // notice.
            kind = k == (byte)Kind.Rankup ? Kind.Rankup : Kind.Unlocked;
        }

        /// <summary>Sends the notice to every connected player except the host and <paramref name="skip"/>.</summary>
        private static void Relay(FastBufferWriter writer, ulong skip)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !IsServer)
            {
                return;
            }
            var targets = new System.Collections.Generic.List<ulong>();
            foreach (ulong id in net.ConnectedClientsIds)
            {
                // The host shows its own notice already.
                if (id != NetworkManager.ServerClientId && id != skip)
                {
                    targets.Add(id);
                }
            }
            // A host alone in the lobby sends nothing.
            if (targets.Count == 0)
            {
                return;
            }
            net.CustomMessagingManager.SendNamedMessage(MsgUnlocked, targets, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void Show(string name, Kind kind, string who)
        {
            // Each computer's own config picks the style, so one player can turn notices off
            // without affecting the others.
            Cfg.Notice style = Cfg.Announce.Value;
            if (style == Cfg.Notice.Off)
            {
                return;
            }
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null)
                {
                    return;
                }
                string verb = kind == Kind.Rankup ? "upgraded" : "unlocked";
                // An empty who marks a shared unlock. Otherwise a name is added, e.g. "Jetpack
                // upgraded for you."
                string subject = string.IsNullOrEmpty(who) ? string.Empty : " for " + who;
                switch (style)
                {
                    case Cfg.Notice.Tip:
                        hud.DisplayTip("Ship Upgrade Unlocker", name + " " + verb + subject + ".", false, false, "LC_Tip1");
                        break;
                    case Cfg.Notice.Notification:
                        // Capitalises the verb, e.g. "Unlocked: Jetpack".
                        hud.DisplayGlobalNotification(char.ToUpperInvariant(verb[0]) + verb.Substring(1) + ": " + name + subject);
                        break;
                    case Cfg.Notice.Chat:
                        hud.AddChatMessage("<color=#7CE07C>Ship Upgrade Unlocker:</color> " + name + " " + verb + subject + ".");
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Unlocked " + name + " but could not draw the notice: " + e.Message);
            }
        }
    }
}
