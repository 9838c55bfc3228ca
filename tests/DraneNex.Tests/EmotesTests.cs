/*
 * Exercises DraneNex patches that sit on TooManyEmotes, the ship's radar monitor and Fair AI. Each
 * test builds only the game objects a patch acts on, calls the patched game method directly, then
 * checks both the resulting state and the log lines the call produced. Game.LogOf captures the
 * lines written during one action, and Frames.Step and Frames.Run advance frames so per-frame
 * patches get a chance to run. StartOfRound.Instance, NetworkManager.Singleton, the emote and
 * keybind statics and the config entries are shared by every test, so each test puts back whatever
 * it changed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Config;
using TooManyEmotes.Input;
using TooManyEmotes.Patches;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DraneNex.Tests
{
    public class EmotesTests
    {
        /// <summary>
        /// Creates an empty GameObject and parents it with worldPositionStays false, so the child
        /// starts at the parent's origin with no rotation. The tests use it for item holders, bones
        /// and items.
        /// </summary>
        private static Transform Child(GameObject parent, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent.transform, false);
            return t;
        }

        /// <summary>
        /// Ending an emote must do three things: move the held item from the server holder back to
        /// the local holder, return both mapped bone sets to their pre-emote pose, and fire the
        /// holding animation again.
        /// </summary>
        [Fact]
        public void RestorePoseAfterEmote_PutsTheItemAndBonesBackAndReplaysTheHold()
        {
            // Game.Player is read only for its side effect, before any objects are built; the
            // value is discarded.
            _ = Game.Player;
            var body = new GameObject("Emoter");
            try
            {
                // Both holders are children of the body, so item.parentObject can be checked by
                // reference against each of them.
                var player = body.AddComponent<PlayerControllerB>();
                player.localItemHolder = Child(body, "LocalItemHolder");
                player.serverItemHolder = Child(body, "ServerItemHolder");
                var animator = player.playerBodyAnimator = body.AddComponent<Animator>();
                animator.AddLayer("HoldingItemsRightHand", 0f);
                var item = Child(body, "Shovel").gameObject.AddComponent<GrabbableObject>();
                item.itemProperties = Game.NewItem("Shovel");
                item.parentObject = player.localItemHolder;
                // The shovel fills the first slot and is also the held object, so the emote code
                // sees the player carrying it.
                player.ItemSlots[0] = player.currentlyHeldObjectServer = item;
                // finger and arm are the player's own bones, while emoteFinger and emoteArm belong
                // to the emote rig. The rig bones get a different position and rotation, so it is
                // visible whether a player bone was posed or restored.
                Transform finger = Child(body, "Finger"), arm = Child(body, "Arm"), emoteFinger = Child(body, "EmoteFinger"), emoteArm = Child(body, "EmoteArm");
                finger.localPosition = new Vector3(0, 1, 0);
                emoteFinger.localPosition = new Vector3(0.3f, 0.5f, 0);
                emoteFinger.localRotation = emoteArm.localRotation = Quaternion.Euler(40, 0, 20);
                var controller = body.AddComponent<EmoteControllerPlayer>();
                controller.playerController = player;
                // One bone in the body map and one in the first-person arm map make the two bones
                // counted in the "2 bone(s) unposed" log line.
                controller.boneMap[emoteFinger] = finger;
                controller.boneMapLocalPlayerArms[emoteArm] = arm;
                // The pre-emote pose is recorded here; after the stop, both bones must match these
                // values exactly.
                Vector3 fingerAt = finger.localPosition;
                Quaternion fingerTurn = finger.localRotation, armTurn = arm.localRotation;

                // The two extra arguments are passed as they stand. One stepped frame lets the
                // emote move the item and pose the bones.
                controller.PerformEmote(new UnlockableEmote(), -1, false);
                Frames.Step();
                // TooManyEmotes moved the item to the body and posed the bones.
                Assert.Same(player.serverItemHolder, item.parentObject);
                Assert.True(finger.localPosition == emoteFinger.localPosition);

                // Runs the stop and keeps the log lines it wrote for the message check below.
                var log = Game.LogOf(controller.StopPerformingEmote);
                Assert.Same(player.localItemHolder, item.parentObject);
                // Both bones must be back at their own recorded values, not at the rig's values.
                Assert.True(finger.localPosition == fingerAt && finger.localRotation.Equals(fingerTurn) && arm.localRotation.Equals(armTurn));
                // The hold is replayed through the SwitchHoldAnimation trigger together with the
                // GrabValidated and Grab bools.
                Assert.True(animator.IsTriggerSet("SwitchHoldAnimation") && animator.GetBool("GrabValidated") && animator.GetBool("Grab"));
                Assert.Contains(log, l => l.Contains("First emote ended with Shovel in Player's hands: 1 item(s) put back on the first-person arms, 2 bone(s) unposed"));

                // A stop with nothing recorded moves nothing and unposes nothing, but replays the hold.
                animator.ResetTrigger("SwitchHoldAnimation");
                // Puts the item and the finger back in their emote state by hand. The first stop
                // used up what had been recorded, so a second stop must leave both untouched and
                // only fire the trigger again.
                item.parentObject = player.serverItemHolder;
                finger.localPosition = emoteFinger.localPosition;
                controller.StopPerformingEmote();
                Assert.Same(player.serverItemHolder, item.parentObject);
                Assert.True(finger.localPosition == emoteFinger.localPosition && animator.IsTriggerSet("SwitchHoldAnimation"));
            }
            finally { UnityEngine.Object.Destroy(body); }
        }

        /// <summary>
        /// While the player emotes and moves with no rotate mode active, each look step clears the
        /// yaw of the emote camera pivot and keeps its pitch and roll. In every other case the yaw
        /// is left as it is.
        /// </summary>
        [Fact]
        public void SteadyEmoteCamera_ClearsThePivotYawOnlyWhileWalkingWithoutRotating()
        {
            _ = Game.Player;
            var player = new GameObject("Looker").AddComponent<PlayerControllerB>();
            var pivot = Child(player.gameObject, "EmoteCameraPivot");
            ThirdPersonEmoteController.emoteCameraPivot = pivot;
            // Sets the three input statics, gives the pivot a fixed pose of 10, 5 and 3 degrees,
            // runs one PlayerLookInput and returns the pivot angles afterwards.
            Vector3 Look(bool moving, bool holding, bool toggled = false)
            {
                ThirdPersonEmoteController.isMovingWhileEmoting = moving;
                Keybinds.holdingRotatePlayerModifier = holding;
                Keybinds.toggledRotating = toggled;
                pivot.localEulerAngles = new Vector3(10, 5, 3);
                player.PlayerLookInput();
                return pivot.localEulerAngles;
            }
            try
            {
                Vector3 walked = default;
                var log = Game.LogOf(() => walked = Look(true, false));
                // Each angle goes through DeltaAngle and is rounded, so that 0 and 360 compare
                // equal. Walking alone turns (10, 5, 3) into (10, 0, 3), and the log reports the 5
                // degrees that were dropped.
                Assert.Equal(new[] { 10f, 0f, 3f }, new[] { walked.x, walked.y, walked.z }.Select(a => (float)Math.Round(Mathf.DeltaAngle(0, a), 3)));
                Assert.Contains(log, l => l.Contains("The emote camera carried 5.00 degrees of yaw"));
                // Standing still keeps the yaw at 5, and so does holding the rotate modifier while
                // walking.
                Assert.Equal(5f, Look(false, false).y, 1e-3f);
                Assert.Equal(5f, Look(true, true).y, 1e-3f);
                // With TooManyEmotes set to toggle, the toggled state counts and the held key does not.
                ConfigSettings.toggleRotateCharacterInEmote.Value = true;
                // In toggle mode the toggled flag keeps the yaw.
                Assert.Equal(5f, Look(true, false, true).y, 1e-3f);
                // In toggle mode a held modifier counts for nothing, so the yaw is cleared as if
                // no rotate mode were active.
                Assert.Equal(0f, Mathf.DeltaAngle(0, Look(true, true, false).y), 1e-3f);
            }
            finally
            {
                // The config value and the statics are shared with every later test, so they go
                // back to false or null here.
                ConfigSettings.toggleRotateCharacterInEmote.Value = false;
                ThirdPersonEmoteController.emoteCameraPivot = null;
                ThirdPersonEmoteController.isMovingWhileEmoting = Keybinds.holdingRotatePlayerModifier = Keybinds.toggledRotating = false;
                UnityEngine.Object.Destroy(player.gameObject);
            }
        }

        /// <summary>
        /// The repair renames every player entry on the radar list after the player whose transform
        /// it holds. Non-player entries keep their names, and a username that occurs twice gets a
        /// numbered second name.
        /// </summary>
        [Fact]
        public void RepairRadarNames_NamesEachPlayerEntryAfterThePlayerItShows()
        {
            _ = Game.Player;
            var round = StartOfRound.Instance;
            // The round's screen and player list are saved here and put back in finally.
            var (oldScreen, oldPlayers) = (round.mapScreen, round.allPlayerScripts);
            var booster = new GameObject("Booster");
            // Makes a player under the booster object with the given username. Two players are
            // both named Sam to create a duplicate.
            PlayerControllerB Crew(string name) { var p = Child(booster, name).gameObject.AddComponent<PlayerControllerB>(); p.playerUsername = name; return p; }
            try
            {
                var (ann, sam, sam2) = (Crew("Ann"), Crew("Sam"), Crew("Sam"));
                var screen = round.mapScreen = booster.AddComponent<ManualCameraRenderer>();
                round.allPlayerScripts = new[] { ann, sam, sam2 };
                // Re-sorted: the booster first, the players out of order.
                screen.radarTargets = new List<TransformAndName> { new TransformAndName(booster.transform, "Radar booster", true),
                    new TransformAndName(sam2.transform, "Sam"), new TransformAndName(ann.transform, "Ann"), new TransformAndName(sam.transform, "Sam") };
                // Runs SendNewPlayerValuesClientRpc with the fix switched on or off through
                // Game.With, then returns the names left on the screen's list. The three ids are
                // passed as they stand.
                string[] Names(bool fix)
                {
                    Game.With("Fixes", "RepairRadarNames", fix, () => ann.SendNewPlayerValuesClientRpc(new ulong[] { 1, 2, 3 }));
                    return screen.radarTargets.Select(t => t.name).ToArray();
                }

                // Without the fix, every player entry reads "Sam", whichever player it points at.
                Assert.Equal(new[] { "Radar booster", "Sam", "Sam", "Sam" }, Names(false));
                // With the fix, sam2's entry stays "Sam", ann's becomes "Ann" and sam's becomes
                // "Sam1". The log counts two entries that had carried the wrong name.
                var log = Game.LogOf(() => Assert.Equal(new[] { "Radar booster", "Sam", "Ann", "Sam1" }, Names(true)));
                Assert.Contains(log, l => l.Contains("The ship monitor had 2 radar name(s) on the wrong crewmate ('Sam' -> 'Ann')"));
            }
            finally
            {
                (round.mapScreen, round.allPlayerScripts) = (oldScreen, oldPlayers);
                UnityEngine.Object.Destroy(booster);
            }
        }

        /// <summary>
        /// The client's monitor is pointed at the host's radar target in four situations: it is
        /// corrected after a mismatch; it is not resent while the host's target is unchanged until
        /// 3 s have passed; it is re-sorted when the client lacks a target and adds it; and it is
        /// left alone, with a warning, when the client has no such network object.
        /// </summary>
        [Fact]
        public void SyncRadarTarget_PointsTheClientMonitorAtTheHostsTarget()
        {
            _ = Game.Player;
            var round = StartOfRound.Instance;
            var oldScreen = round.mapScreen;
            var host = NetworkManager.Singleton;
            var objects = new List<GameObject>();
            // Every object made goes into objects, so finally can despawn and destroy all of them.
            T Made<T>(string name) where T : Component { var go = new GameObject(name); objects.Add(go); return go.AddComponent<T>(); }
            GameObject Spawned(string name) { var network = Made<NetworkObject>(name); network.Spawn(); return network.gameObject; }
            ManualCameraRenderer Screen(string name, params TransformAndName[] targets) { var screen = Made<ManualCameraRenderer>(name); screen.radarTargets = targets.ToList(); return screen; }
            try
            {
                // The body runs with a client NetworkManager. The host manager saved in host lets
                // HostFor and ClientShows swap between the two.
                Game.OnClient(client =>
                {
                    Made<PlayerControllerB>("ClientPlayer").ConnectClientToPlayerObject();

                    // The booster has the lowest id, so adding it sorts it to the front of the client's list.
                    var (booster, alice, bob, ghost) = (Spawned("Booster"), Spawned("Alice"), Spawned("Bob"), Spawned("Ghost"));
                    // The client never spawned this one.
                    client.SpawnManager.SpawnedObjects.Remove(ghost.GetComponent<NetworkObject>().NetworkObjectId);
                    // The host lists Alice, Bob, the booster and Ghost and shows Alice. The client
                    // lists only Bob and Alice and shows Bob.
                    var onHost = Screen("HostMap", new TransformAndName(alice.transform, "Alice"), new TransformAndName(bob.transform, "Bob"),
                        new TransformAndName(booster.transform, "Booster", true), new TransformAndName(ghost.transform, "Ghost", true));
                    var onClient = Screen("ClientMap", new TransformAndName(bob.transform, "Bob"), new TransformAndName(alice.transform, "Alice"));
                    // HostFor makes the host current and runs its frames for the given time.
                    void HostFor(float seconds) { NetworkManager.Singleton = host; round.mapScreen = onHost; Frames.Run(seconds); }
                    // Switches to the client, steps two frames so the received target is applied,
                    // and returns the transform at the client's index.
                    Transform ClientShows()
                    {
                        NetworkManager.Singleton = client; round.mapScreen = onClient;
                        Frames.Step(); Frames.Step();
                        return onClient.radarTargets[onClient.targetTransformIndex].transform;
                    }

                    var log = Game.LogOf(() =>
                    {
                        HostFor(0.02f);
                        Assert.Same(alice.transform, ClientShows());
                    });
                    Assert.Contains(log, l => l.Contains("The ship monitor here was showing Bob while the host's was showing Alice"));

                    // The client turns its own monitor away: no resend while the host's target is unchanged, until 3 s.
                    onClient.targetTransformIndex = 0;
                    // After 1 s the host has not resent, so the client still shows Bob. After 2.1
                    // s more, 3.1 s in all, the resend points it back at Alice.
                    HostFor(1f);
                    Assert.Same(bob.transform, ClientShows());
                    HostFor(2.1f);
                    Assert.Same(alice.transform, ClientShows());

                    // Index 2 is the booster, which the client lacks. The client adds it, shows
                    // it, and now has three entries.
                    onHost.targetTransformIndex = 2;
                    HostFor(0.02f);
                    Assert.Same(booster.transform, ClientShows());
                    Assert.Equal(3, onClient.radarTargets.Count);

                    // Index 3 is Ghost, which was removed from the client's spawned objects. The
                    // client keeps showing the booster and logs that it lacks Ghost.
                    onHost.targetTransformIndex = 3;
                    log = Game.LogOf(() =>
                    {
                        HostFor(0.02f);
                        Assert.Same(booster.transform, ClientShows());
                    });
                    Assert.Contains(log, l => l.Contains("does not have (Ghost, network object"));
                });
            }
            finally
            {
                round.mapScreen = oldScreen;
                foreach (var go in objects)
                {
                    // Objects that carry a NetworkObject are despawned before being destroyed.
                    var network = go.GetComponent<NetworkObject>();
                    if (network != null) network.Despawn();
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        /// <summary>
        /// DraneNex patches Fair AI's reflection helpers, which are used here on a Turret. The
        /// cached reads and calls must give the same answers as before, and Fair AI's Can lookups
        /// must follow config edits made after startup.
        /// </summary>
        [Fact]
        public void SpeedUpFairAiTurrets_CachedAnswersMatchAndFollowConfigEdits()
        {
            _ = Game.Player;
            Assert.Contains(Game.Log, l => l.Contains("Sped up Fair AI's turret work (7 of 7 helpers cached)"));
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(FairAI.Plugin), "Can")).Owners);
            var turret = new GameObject("Turret").AddComponent<Turret>();
            try
            {
                // Sets three private fields and calls SwitchTurretMode through Fair AI's own
                // helpers, so those reads go through the patched paths.
                TurretAIPatch.SetField(turret, "wasTargetingPlayerLastFrame", true);
                TurretAIPatch.SetField(turret, "rotationRange", 30f);
                TurretAIPatch.SetField(turret, "turretModeLastFrame", TurretMode.Charging);
                TurretAIPatch.CallMethod(turret, "SwitchTurretMode", new object[] { 2 });
                // Everything is read twice, so the second pass is answered from what the first
                // pass cached and must match it.
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(TurretAIPatch.GetField<bool>(turret, "wasTargetingPlayerLastFrame"));
                    Assert.Equal(30f, TurretAIPatch.GetField<float>(turret, "rotationRange"));
                    Assert.Equal(TurretMode.Charging, TurretAIPatch.GetField<TurretMode>(turret, "turretModeLastFrame"));
                    // A public field is not cached; Fair AI's own lookup answers it.
                    Assert.Equal(TurretMode.Firing, TurretAIPatch.GetField<TurretMode>(turret, "turretMode"));
                }

                // Bind with an existing section and key returns the entry Fair AI already holds.
                // Changing its Value must therefore show in the next Can call, even though answers
                // are cached.
                var kills = FairAI.Plugin.Instance.Config.Bind("General", "Turret Kills Enemies", false, "");
                Assert.False(FairAI.Plugin.Can("Turret Kills Enemies"));
                Assert.True(FairAI.Plugin.CanMob("Turret Targets Enemies", "Turret Targets Enemies", "Masked"));
                kills.Value = true;
                // The value goes back to false in finally, so later tests do not see it switched
                // on.
                try { Assert.True(FairAI.Plugin.Can("Turret Kills Enemies")); }
                finally { kills.Value = false; }
                Assert.False(FairAI.Plugin.Can("Turret Kills Enemies"));
            }
            finally { UnityEngine.Object.Destroy(turret.gameObject); }
        }
    }
}
