/*
 * Tests the unlocker reroll, its announcement styles and the snail cat spawn setting. Each test
 * swaps shared game state in and restores it in a finally block: the ship's unlockables, the
 * upgrade nodes, the Announce setting, and the network and HUD singletons. Unlockers are built
 * fresh for every use and activated with ItemActivate. A Frames.Step afterwards removes the used
 * unlocker before the next one is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeRebirth.src.Content.Enemies;
using CodeRebirth.src.Content.Items;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using MoreShipUpgrades.API;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace DraneNex.Tests
{
    public class UnlockerTests
    {
        /// <summary>
        /// This is the live list, not a copy, so adding or clearing here changes the ship itself,
        /// which is why WithStore restores it.
        /// </summary>
        private static List<UnlockableItem> List => StartOfRound.Instance.unlockablesList.unlockables;
        /// <summary>
        /// type defaults to 1, and the suit entry passes 0; the reroll test relies on the upgrades
        /// and lategame pool leaving that suit out.
        /// </summary>
        private static UnlockableItem Entry(string name, int type = 1, bool stock = false, bool owned = false, bool already = false) =>
            new UnlockableItem { unlockableName = name, unlockableType = type, alwaysInStock = stock, hasBeenUnlockedByPlayer = owned, alreadyUnlocked = already };

        /// <summary>The ship's list and Lategame's store for the body, put back after it.</summary>
        private static void WithStore(UnlockableItem[] entries, CustomTerminalNode[] nodes, Action body)
        {
            // Copied with ToList before Clear, because List is the live list and a plain reference
            // would be emptied along with it.
            var saved = List.ToList();
            List.Clear(); List.AddRange(entries);
            UpgradeApi.Nodes.AddRange(nodes);
            // The finally runs even when an assertion in body throws, so a failing test still puts
            // the ship's list back.
            try { body(); } finally { List.Clear(); List.AddRange(saved); UpgradeApi.Nodes.Clear(); }
        }

        /// <summary>Announce is an enum of the plug-in's own, so it is set by name, as a config editor writes it.</summary>
        private static void WithAnnounce(string style, Action body)
        {
            // Cfg is found by name and its field is read with a null target, since Announce is a
            // static field.
            var entry = (BepInEx.Configuration.ConfigEntryBase)AccessTools.Field(AccessTools.TypeByName("DraneNex.Cfg"), "Announce").GetValue(null);
            var old = entry.GetSerializedValue();
            entry.SetSerializedValue(style);
            try { body(); } finally { entry.SetSerializedValue(old); }
        }

        /// <summary>An unlocker owned by the running machine, its video screen off until used, and started by Play.</summary>
        private static ShipUnlocker Unlocker()
        {
            // Owned by LocalClientId, which is whichever machine is Singleton at the time; in the
            // Announce test that changes between uses.
            var go = new GameObject("Ship Upgrade Unlocker");
            go.AddComponent<NetworkObject>().SpawnWithOwnership(NetworkManager.Singleton.LocalClientId);
            var unlocker = go.AddComponent<ShipUnlocker>();
            unlocker.audioPlayer = go.AddComponent<AudioSource>();
            var screen = new GameObject("Screen");
            screen.transform.SetParent(go.transform);
            unlocker.videoPlayer = screen.AddComponent<VideoPlayer>();
            // With playOnAwake off and the screen inactive, nothing plays until ItemActivate, so
            // the isPlaying checks show that activation started both players.
            unlocker.videoPlayer.playOnAwake = false;
            screen.SetActive(false);
            return unlocker;
        }

        [Fact]
        public void RerollShipUnlocker_RollsOnlyThePoolThenLeavesTheRestToCodeRebirth()
        {
            _ = Game.Player;
            Assert.Contains(Game.Log, l => l.EndsWith("The Ship Upgrade Unlocker now rolls from upgrades, lategame."));
            // By index, 0 is a suit, 2 is excluded, 3 is not in stock, 4 is already owned and 5 is
            // already unlocked, so of these entries only the Teleporter at 1 is eligible.
            var entries = new[] { Entry("Orange suit", type: 0, stock: true), Entry("Teleporter", stock: true), Entry("Inverse Teleporter", stock: true),
                Entry("Toilet"), Entry("Loud horn", stock: true, owned: true), Entry("Signal translator", stock: true, already: true) };
            var vision = new CustomTerminalNode { Name = "Night Vision", MaxUpgrade = 1, SharedUpgrade = true };
            var lungs = new CustomTerminalNode { Name = "Bigger Lungs", Unlocked = true, CurrentUpgrade = 1, MaxUpgrade = 3 };
            var keeper = new CustomTerminalNode { Name = "Beekeeper", Unlocked = true, CurrentUpgrade = 2, MaxUpgrade = 2 };
            int credits = UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits;
            WithStore(entries, new[] { vision, lungs, keeper }, () => Game.With("Unlocker", "Pool", "upgrades, lategame", () => Game.With("Unlocker", "Exclude", "Inverse Teleporter", () =>
            {
                // Five grants are left in the pool: the Teleporter, Night Vision twice, Bigger Lungs twice.
                for (int use = 0; use < 5; use++)
                {
                    // Counted from the nodes: Night Vision goes from locked to unlocked and then
                    // to its MaxUpgrade of 1, Bigger Lungs climbs from 1 to 3, and Beekeeper
                    // already sits at its MaxUpgrade of 2 and adds nothing.
                    var unlocker = Unlocker();
                    var log = Game.LogOf(() => unlocker.ItemActivate(true, true));
                    Assert.Contains(log, l => l.Contains("The Ship Upgrade Unlocker gave "));
                    Assert.True(unlocker.usedOnce);
                    // A grant clears waitForFirstFrame, while the empty-pool use at the end leaves
                    // it set, and that difference tells the two paths apart.
                    Assert.False(unlocker.videoPlayer.waitForFirstFrame);
                    Assert.True(unlocker.audioPlayer.isPlaying && unlocker.videoPlayer.isPlaying);
                    Frames.Step();
                    // Unity's overloaded == makes a destroyed object equal null, so this shows
                    // that one frame removes the used unlocker.
                    Assert.True(unlocker == null);
                }
                // Only the Teleporter and the Loud horn, which was already owned, are set; Signal
                // translator counts through alreadyUnlocked instead, and the suit, excluded and
                // unstocked entries stay false.
                Assert.Equal(new[] { false, true, false, false, true, false }, List.Select(e => e.hasBeenUnlockedByPlayer).ToArray());
                Assert.True(vision.Unlocked && vision.CurrentUpgrade == 1 && lungs.CurrentUpgrade == 3 && keeper.CurrentUpgrade == 2);
                // The grants cost nothing, because the terminal's credits still match the value
                // read before the loop.
                Assert.Equal(credits, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);

                // Nothing left: CodeRebirth's flat roll hands out one of the rest.
                var last = Unlocker();
                Assert.Contains(Game.LogOf(() => last.ItemActivate(true, true)), l => l.EndsWith("The Ship Upgrade Unlocker found nothing left to unlock."));
                Assert.True(last.usedOnce && last.videoPlayer.waitForFirstFrame);
                // Exactly one of the suit, the excluded Inverse Teleporter and the unstocked
                // Toilet is unlocked, so the fallback ignores both Pool and Exclude.
                Assert.Equal(1, new[] { 0, 2, 3 }.Count(i => List[i].hasBeenUnlockedByPlayer));
                Frames.Step();
            })));

            // An unknown name in Pool is reported in the log captured around the use and the frame
            // after it.
            var unknown = Game.LogOf(() => Game.With("Unlocker", "Pool", "upgrades, furniture", () => WithStore(new[] { Entry("Teleporter", stock: true) }, new CustomTerminalNode[0], () =>
            {
                Unlocker().ItemActivate(true, true);
                Frames.Step();
            })));
            Assert.Contains(unknown, l => l.Contains("Pool lists 'furniture', which is not one of upgrades, decor, suits or lategame."));

            // With the option off in the file before the start, the reroll's start line is never
            // logged.
            Assert.DoesNotContain("Ship Upgrade Unlocker now rolls", Game.RunExample("[Unlocker]\nRerollShipUnlocker = false\n"));
        }

        [Fact]
        public void Announce_ShowsTheStyleAndRelaysAClientsNoticeThroughTheHost()
        {
            _ = Game.Player;
            var hud = HUDManager.Instance;
            const string Told = "Ship Upgrade Unlocker: Teleporter unlocked.";
            // Sets the style, offers only a Teleporter, activates a fresh unlocker and returns it
            // so its playback can be checked.
            ShipUnlocker Use(string style)
            {
                ShipUnlocker used = null;
                WithAnnounce(style, () => WithStore(new[] { Entry("Teleporter", stock: true) }, new CustomTerminalNode[0], () => (used = Unlocker()).ItemActivate(true, true)));
                return used;
            }
            // Each style lands in its own HUD list with its own text, and Skip(count).Single()
            // demands exactly one new entry.
            foreach (var (style, shown, text) in new (string, List<string>, string)[] { ("Tip", hud.tips, Told),
                ("Notification", hud.notifications, "Unlocked: Teleporter"), ("Chat", hud.chatMessages, "<color=#7CE07C>Ship Upgrade Unlocker:</color> Teleporter unlocked.") })
            {
                int count = shown.Count;
                Use(style);
                Assert.Equal(text, shown.Skip(count).Single());
            }
            int before = hud.tips.Count + hud.notifications.Count + hud.chatMessages.Count;
            Use("Off");
            Assert.Equal(before, hud.tips.Count + hud.notifications.Count + hud.chatMessages.Count);
            Frames.Step();

            // Two clients join, each with its own player and HUD; a machine runs while it is Singleton.
            var machines = new List<(NetworkManager net, HUDManager hud)> { (NetworkManager.Singleton, hud) };
            // Makes machine i's NetworkManager and HUD the singletons, then steps one frame so
            // that the frame runs as that machine.
            void Run(int i) { NetworkManager.Singleton = machines[i].net; HUDManager.Instance = machines[i].hud; Frames.Step(); }
            void Join(NetworkManager net)
            {
                var body = new GameObject("Client" + machines.Count);
                machines.Add((net, body.AddComponent<HUDManager>()));
                body.AddComponent<PlayerControllerB>().ConnectClientToPlayerObject();
            }
            try
            {
                // The second client joins inside the first one's callback, so both are connected
                // when the checks run.
                Game.OnClient(first =>
                {
                    Join(first);
                    Game.OnClient(second =>
                    {
                        Join(second);
                        (NetworkManager.Singleton, HUDManager.Instance) = machines[1];
                        int hostTips = hud.tips.Count;
                        var unlocker = Use("Tip");
                        Assert.True(unlocker.audioPlayer.isPlaying && unlocker.videoPlayer.isPlaying);
                        // The order is client 1, host, client 2, then client 1 again after the
                        // host has run; client 1 still holds a single tip, so the sender sees its
                        // own notice only once.
                        Run(1); Run(0); Run(2); Run(1);
                        Assert.Equal(new[] { Told }, machines[1].hud.tips);
                        Assert.Equal(Told, hud.tips.Skip(hostTips).Single());
                        Assert.Equal(new[] { Told }, machines[2].hud.tips);

                        // The host's own notice reaches both clients.
                        (NetworkManager.Singleton, HUDManager.Instance) = machines[0];
                        Use("Tip");
                        Run(1); Run(2);
                        // Each client now holds two tips: the earlier notice and the host's.
                        Assert.Equal(new[] { Told, Told }, machines[1].hud.tips);
                        Assert.Equal(new[] { Told, Told }, machines[2].hud.tips);
                    });
                });
            }
            finally
            {
                // Puts the host's HUD back as the instance and destroys only the client HUD
                // objects that this test created.
                HUDManager.Instance = hud;
                foreach (var m in machines.Skip(1)) UnityEngine.Object.Destroy(m.hud.gameObject);
            }
        }

        [Fact]
        public void FixSnailCatOwner_ACatHeldByNobodySpawnsWithoutThrowing()
        {
            var player = Game.Player;
            Assert.Contains(Game.Log, l => l.EndsWith("A snail cat held by nobody no longer throws when it spawns."));
            var wild = new GameObject("Snail Cat").AddComponent<SnailCatAI>();
            var held = new GameObject("Snail Cat").AddComponent<SnailCatAI>();
            try
            {
                // A default PlayerControllerReference is the held-by-nobody case: the name and the
                // 1.5 scale still apply, and the cat gets no parent.
                wild.SyncNewSnailCatClientRpc(new Vector3(1, 0.5f, 0), "Wiggles", 1.5f, new PlayerControllerReference());
                Assert.Equal("Wiggles", wild.catName);
                Assert.Equal(1.5f, wild.transform.localScale.x);
                Assert.Null(wild.transform.parent);
                Assert.Contains(Game.Log, l => l.Contains("A snail cat spawned held by nobody."));

                // The held path must keep working: the cat is parented to the player and the
                // player is marked as holding.
                held.SyncNewSnailCatClientRpc(Vector3.one, "Mochi", 1f, player);
                Assert.True(held.transform.parent == player.transform && player.isHoldingObject);

                // With the setting off, the same nobody spawn throws, which shows that the setting
                // is what prevents the exception.
                Game.With("Fixes", "FixSnailCatOwner", false, () =>
                    Assert.Throws<KeyNotFoundException>(() => wild.SyncNewSnailCatClientRpc(Vector3.one, "Wiggles", 1f, new PlayerControllerReference())));
            }
            finally
            {
                // The held spawn set isHoldingObject, so it is cleared here for later tests.
                player.isHoldingObject = false;
                UnityEngine.Object.Destroy(wild.gameObject); UnityEngine.Object.Destroy(held.gameObject);
            }
        }
    }
}
