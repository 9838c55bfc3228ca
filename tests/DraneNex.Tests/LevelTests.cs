/*
 * Checks DraneNex's level-related fixes for other mods and the base game: Chameleon's door
 * material fixer, the armory's apparatus teleporter doors, the spider's wall search, web slowdown
 * after a teleport, empty tile bounds, radar blips whose icon is gone, body-cam sunlight and LC
 * Office's elevator. Most tests build only the objects a fix acts on, call the patched game method
 * directly, and check both the resulting state and the captured log. Fixes that read their option
 * at startup are also checked with a separate example run that has the option off. PullApparatus
 * and Spawned are the builders the tests share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chameleon.Overrides;
using DraneNex.Example;
using DunGen;
using GameNetcodeStuff;
using LCOffice.Components;
using OpenBodyCams;
using Unity.Netcode;
using UnityEngine;
using WesleysInteriorTools.EnemyAiChanges;
using Xunit;
using Object = UnityEngine.Object;

namespace DraneNex.Tests
{
    public class LevelTests
    {
        /// <summary>Takes a docked apparatus in an interior of the given flow, as a player equipping it does; returns the log.</summary>
        private static List<string> PullApparatus(string flowName, bool docked = true)
        {
            // Gives RoundManager a new generator whose flow carries flowName, because the fixes
            // choose their behaviour by interior flow name. Both the prop and the generator are
            // cleared again afterwards.
            var round = RoundManager.Instance;
            round.dungeonGenerator = new RuntimeDungeon();
            round.dungeonGenerator.Generator.DungeonFlow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            round.dungeonGenerator.Generator.DungeonFlow.name = flowName;
            var lung = new GameObject("LungApparatus").AddComponent<LungProp>();
            lung.isLungDocked = docked;
            try { return Game.LogOf(lung.EquipItem); }
            finally { Object.Destroy(lung.gameObject); round.dungeonGenerator = null; }
        }

        /// <summary>
        /// When spawn is true, a NetworkObject is added and spawned before T is added. When spawn
        /// is false, the object has no NetworkObject at all.
        /// </summary>
        private static T Spawned<T>(string name, Transform parent = null, bool spawn = true) where T : Component
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent);
            if (spawn) go.AddComponent<NetworkObject>().Spawn();
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Of four doors, the third has no material. The fixer sets the first two, then throws on
        /// the third. The guard catches the throw and logs one warning, so the fourth door stays
        /// unfixed.
        /// </summary>
        [Fact]
        public void GuardChameleonDoorFixer_KeepsTheDoorsFixedBeforeTheBadOneAndSwallowsTheThrow()
        {
            _ = Game.Player;
            var doors = new[] { "DoorMetal", "DoorMetal", null, "DoorMetal" }.Select(material =>
            {
                var door = new GameObject("SteelDoor").AddComponent<DoorLock>();
                door.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material == null ? null : new Material { name = material };
                return door;
            }).ToArray();
            try
            {
                var log = Game.LogOf(DoorMaterialsFixer.Apply);
                // The fourth door is false because the fixer stopped at the throw and never
                // reached it.
                Assert.Equal(new[] { true, true, false, false }, doors.Select(d => d.GetComponent<MeshRenderer>().sharedMaterial == DoorMaterialsFixer.DoorMaterial));
                Assert.Single(log, l => l.StartsWith("[Warning") && l.Contains("(NullReferenceException: "));
            }
            finally { foreach (var door in doors) Object.Destroy(door.gameObject); }
            Assert.Contains(Game.Log, l => l.EndsWith("Chameleon's door fixer can no longer abort level setup."));

            // Read at the start: switched off there, the fixer is left unguarded.
            Assert.DoesNotContain("Chameleon's door", Game.RunExample("[Fixes]\nGuardChameleonDoorFixer = false\n"));
        }

        /// <summary>
        /// Only the spawned, active Teleporter under an EntranceCloser is flipped. Each of the
        /// others breaks exactly one condition: not spawned, not under the closer, switched off, or
        /// named Door.
        /// </summary>
        [Fact]
        public void RestoreArmoryApparatusEvents_FlipsOnlyTheClosersSpawnedTeleporters()
        {
            _ = Game.Player;
            var closer = new GameObject("EntranceCloser (2)").transform;
            var door = Spawned<AnimatedObjectTrigger>("Teleporter", closer);
            var others = new[] { Spawned<AnimatedObjectTrigger>("Teleporter", closer, spawn: false), Spawned<AnimatedObjectTrigger>("Teleporter"),
                Spawned<AnimatedObjectTrigger>("Teleporter", closer), Spawned<AnimatedObjectTrigger>("Door", closer) };
            others[2].gameObject.SetActive(false);
            try
            {
                var log = PullApparatus("GrandArmoryFlow (Wesley)");
                Assert.True(door.boolValue);
                Assert.All(others, o => Assert.False(o.boolValue));
                Assert.Contains(log, l => l.Contains("so 1 teleporter door(s) were flipped"));

                // A client, another interior, or an apparatus not in its dock flips nothing.
                Game.OnClient(_ => PullApparatus("GrandArmoryFlow"));
                PullApparatus("Level1Flow");
                PullApparatus("GrandArmoryFlow", docked: false);
                Assert.True(door.boolValue);

                Object.Destroy(door.gameObject);
                // Once the only eligible door is gone, the warning breaks down what was found
                // among the remaining Teleporter objects.
                log = PullApparatus("GrandArmoryFlow");
                Assert.Contains(log, l => l.StartsWith("[Warning") && l.Contains("with an animated trigger: 3; of those inside an EntranceCloser: 2; switched off: 1; not spawned on the network: 1."));
            }
            finally { Object.Destroy(closer.gameObject); foreach (var o in others) Object.Destroy(o.gameObject); }
        }

        /// <summary>
        /// The wall search reaches a wall 5 m away but not one 50 m away, in line with the 10 m
        /// reach given in the startup log.
        /// </summary>
        [Fact]
        public void NarrowSpiderWallSearch_PutsTheWallSearchBackAfterArachnophilia()
        {
            _ = Game.Player;
            Assert.Contains(Game.Log, l => l.Contains("The bunker spider looks for a wall within 10m again, not 100m"));
            Assert.DoesNotContain(Game.Log, l => l.Contains("Could not narrow the bunker spider"));

            var spider = new GameObject("SandSpider").AddComponent<SandSpiderAI>();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(10, 10, 1);
            try
            {
                wall.transform.position = new Vector3(0, 0, 50);
                Assert.False(spider.GetWallPositionForSpiderMesh());
                wall.transform.position = new Vector3(0, 0, 5);
                Assert.True(spider.GetWallPositionForSpiderMesh());
                Assert.Same(wall, spider.rayHit.collider);
            }
            finally { Object.Destroy(spider.gameObject); Object.Destroy(wall.gameObject); }

            // Read at the start: switched off there, DraneNex leaves Arachnophilia's reach alone.
            var output = Game.RunExample("[Fixes]\nNarrowSpiderWallSearch = false\n");
            Assert.DoesNotContain("wall search", output);
            Assert.DoesNotContain("looks for a wall", output);
        }

        /// <summary>
        /// For both kinds of web: a crewmate's teleport leaves the player slowed, and walking out
        /// ends the slowdown. The player's own teleport releases it straight away.
        /// </summary>
        [Fact]
        public void FixStuckWebSlowdown_OnlyYourOwnTeleportReleasesTheWeb()
        {
            var player = Game.Player;
            var crewmate = new GameObject("Crewmate").AddComponent<PlayerControllerB>();
            var web = new GameObject("SpiderWeb").AddComponent<SandSpiderWebTrap>();
            var wires = new GameObject("ArachnoheadWires").AddComponent<ArachnoheadWires>();
            try
            {
                foreach (var (enter, leave) in new (Action<PlayerControllerB>, Action<PlayerControllerB>)[] { (web.PlayerEnterWeb, web.PlayerLeaveWeb), (wires.PlayerEnterWeb, wires.PlayerLeaveWeb) })
                {
                    enter(player);
                    crewmate.TeleportPlayer(new Vector3(0, 0, 30));
                    Assert.Equal(1, player.isMovementHindered);
                    leave(player);
                    Assert.Equal((0, 1f), (player.isMovementHindered, player.hinderedMultiplier));

                    enter(player);
                    player.TeleportPlayer(player.transform.position);
                    Assert.Equal((0, 1f), (player.isMovementHindered, player.hinderedMultiplier));
                }
                Assert.Contains(Game.Log, l => l.Contains("Walking out of the Arachnohead's web ends the slowdown again"));
            }
            finally { Object.Destroy(crewmate.gameObject); Object.Destroy(web.gameObject); Object.Destroy(wires.gameObject); }
        }

        /// <summary>
        /// The sewer tile had an empty override, so at startup it was measured: its override is now
        /// off and its bounds are 20 by 8 by 20. The other flow keeps its non-empty override of 10
        /// by 0 by 10. A flow appended later is measured when a floor is generated, and that is
        /// logged as a warning.
        /// </summary>
        [Fact]
        public void RepairEmptyTileBounds_MeasuresEmptyOverridesAtTheLobbyAndAtLateFlows()
        {
            _ = Game.Player;
            // Reaches a flow's first tile prefab through its first node, first tile set and first
            // weight.
            static Tile TileOf(IndoorMapType type) => type.dungeonFlow.Nodes[0].TileSets[0].TileWeights.Weights[0].Value.GetComponent<Tile>();
            var round = RoundManager.Instance;
            var types = round.dungeonFlowTypes;
            var sewer = TileOf(types[1]);
            Assert.Equal((false, new Vector3(20, 8, 20)), (sewer.OverrideAutomaticTileBounds, sewer.Bounds.size));
            Assert.Contains(Game.Log, l => l.StartsWith("[Info") && l.Contains("Measured the bounds of 1 tile prefab(s)") && l.EndsWith(": SewerFlow/StartTile."));
            Assert.Equal((true, new Vector3(10, 0, 10)), (TileOf(types[2]).OverrideAutomaticTileBounds, TileOf(types[2]).TileBoundsOverride.size));

            var late = Host.Interior("MinesFlow", "MineTile", Vector3.zero);
            round.dungeonFlowTypes = types.Append(late).ToArray();
            // Makes the appended flow the one GenerateNewFloor builds. The value goes back to 0 in
            // finally.
            round.currentDungeonType = types.Length;
            try
            {
                var log = Game.LogOf(round.GenerateNewFloor);
                Assert.Single(log, l => l.StartsWith("[Warning") && l.Contains("Measured the bounds of 1 tile prefab(s) whose own override was an empty box: MinesFlow/MineTile."));
                Assert.Equal(new Vector3(20, 8, 20), round.dungeonGenerator.Generator.PlacedTiles.Single().Bounds.size);
            }
            finally { round.dungeonFlowTypes = types; round.currentDungeonType = 0; round.dungeonGenerator = null; Object.Destroy(TileOf(late).gameObject); }
        }

        /// <summary>
        /// The icon is destroyed after one frame. The next 0.1 s must log no errors and exactly one
        /// line naming the object by its path. With the fix switched off, one more step logs a
        /// MissingReferenceException.
        /// </summary>
        [Fact]
        public void SilenceDeadRadarBlips_SkipsTheUpdateOfAnObjectWhoseIconIsGone()
        {
            _ = Game.Player;
            var ship = new GameObject("HangarShip");
            var blip = new GameObject("BigDoor").AddComponent<TerminalAccessibleObject>();
            blip.transform.SetParent(ship.transform);
            blip.mapRadarObject = new GameObject("MapIcon");
            var errors = new List<string>();
            // Only Error-level messages are collected, so the check sees just the exception and
            // nothing else.
            Action<string, string> onLog = (level, message) => { if (level == "Error") errors.Add(message); };
            Debug.Logged += onLog;
            try
            {
                Frames.Step();
                Object.Destroy(blip.mapRadarObject);
                var log = Game.LogOf(() => Frames.Run(0.1f));
                Assert.Empty(errors);
                Assert.Single(log, l => l.Contains("'HangarShip/BigDoor' outlived the level"));

                Game.With("Fixes", "SilenceDeadRadarBlips", false, () => Frames.Step());
                Assert.Single(errors, e => e.Contains("MissingReferenceException"));
            }
            finally { Debug.Logged -= onLog; Object.Destroy(ship); }
        }

        /// <summary>
        /// With the direct sun off and no indirect light, each body-cam step switches the sun on
        /// and back off again, and the missing indirect light is logged. With a disabled indirect
        /// light present, both lights are on during the step and the reference is kept.
        /// </summary>
        [Fact]
        public void GuardBodyCamSunlight_LendsTheDirectLightOnlyForEachStep()
        {
            _ = Game.Player;
            var time = TimeOfDay.Instance;
            var sun = time.sunDirect;
            var cam = new GameObject("BodyCam").AddComponent<BodyCamComponent>();
            var indirect = new GameObject("SunIndirect").AddComponent<Light>();
            try
            {
                sun.enabled = false;
                cam.ApplyCullingOverrides();
                Assert.Equal((true, (Light)null), (sun.enabled, time.sunIndirect));
                cam.RevertCullingOverrides();
                Assert.Equal((false, (Light)null), (sun.enabled, time.sunIndirect));
                Assert.Contains(Game.Log, l => l.Contains("The sun on 41 Experimentation has no indirect light"));

                indirect.enabled = false;
                time.sunIndirect = indirect;
                cam.ApplyCullingOverrides();
                Assert.Equal((true, true), (sun.enabled, indirect.enabled));
                Assert.Same(indirect, time.sunIndirect);
                cam.RevertCullingOverrides();
                Assert.Same(indirect, time.sunIndirect);
            }
            finally { time.sunIndirect = null; sun.enabled = true; Object.Destroy(cam.gameObject); Object.Destroy(indirect.gameObject); }
        }

        /// <summary>
        /// On the host, pulling the apparatus in the Office interior tells the elevator and the
        /// screen. Then the ship leaving removes all three elevator objects, while a client's
        /// ShipLeave removes none.
        /// </summary>
        [Fact]
        public void DespawnOfficeElevator_DespawnsTheElevatorOnTheHostAndTellsItOfTheApparatus()
        {
            _ = Game.Player;
            var parts = new Component[] { Spawned<ElevatorSystem>("ElevatorSystem (old)"), Spawned<ElevatorSystem>("ElevatorSystem"), Spawned<ElevatorStorage>("ElevatorStorage") };
            var screen = new GameObject("WeirdScreen").AddComponent<WeirdScreen>();
            try
            {
                PullApparatus("OfficeDungeonFlow");
                Assert.Equal((false, false), (ElevatorSystem.System.apparatusDocked, screen.screenOn));

                Game.OnClient(_ => StartOfRound.Instance.ShipLeave());
                // A destroyed Unity object compares equal to null, so these checks tell apart
                // parts that still exist from parts that were removed.
                Assert.All(parts, p => Assert.True(p != null));
                var log = Game.LogOf(StartOfRound.Instance.ShipLeave);
                Assert.All(parts, p => Assert.True(p == null));
                Assert.Contains(log, l => l.Contains("Removed LC Office's elevator as the ship left (3 object(s))"));
            }
            finally { foreach (var p in parts) if (p != null) Object.Destroy(p.gameObject); Object.Destroy(screen.gameObject); }
        }
    }
}
