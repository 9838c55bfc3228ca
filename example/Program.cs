// The start: does the host's part and no more. BepInEx loads the plug-in beside DawnLib and the
// other mods, the game loads its lobby, DawnLib freezes its content, a few seconds of frames run, then the ship lands.
// The tests start the plug-in through the same Host.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DraneNex.Example
{
    public static class Host
    {
        /// <summary>What BepInEx does at game start: the config folder, then every plugin in its order.
        /// Without the stand-in mods their assembly is never loaded, so no lookup by name finds one.</summary>
        public static void StartBepInEx(string gameFolder, bool mods = true)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            if (mods) Chainloader.Load(typeof(Dawn.LethalContent).Assembly, typeof(DraneNex.Plugin).Assembly, Mods());
            else Chainloader.Load(typeof(Dawn.LethalContent).Assembly, typeof(DraneNex.Plugin).Assembly);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly Mods() => typeof(CodeRebirth.src.Plugin).Assembly;

        /// <summary>The lobby as the host sees it: network, round, terminal, the moons and the local player, who connects to it once DawnLib has frozen its content.</summary>
        public static PlayerControllerB LoadLobby()
        {
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            var time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            time.sunDirect = new GameObject("SunDirect").AddComponent<Light>();
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
            round.levels = new[] { Moon(0, "41 Experimentation", "D"), Moon(1, "220 Assurance", "D"), Moon(2, "56 Vow", "C"),
                Moon(3, "21 Offense", "B"), Moon(4, "61 March", "B"), Moon(5, "85 Rend", "A"), Moon(6, "7 Dine", "S") };
            round.currentLevel = round.levels[0];
            var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            manager.currentLevel = round.currentLevel;
            // The pack's interiors: the Facility, Deep Sewers (its StartTile overrides its bounds with an empty box) and the
            // Carnival (its LabEntranceSocket with a deliberately flat one).
            manager.dungeonFlowTypes = new[] { Interior("Level1Flow", "StartRoom", null), Interior("SewerFlow", "StartTile", Vector3.zero),
                Interior("CarnivalFlow", "LabEntranceSocket", new Vector3(10, 0, 10)) };
            new GameObject("Terminal").AddComponent<Terminal>();

            var body = new GameObject("Player");
            body.AddComponent<NetworkObject>().Spawn();
            var player = body.AddComponent<PlayerControllerB>();
            player.playerUsername = "Host";
            player.isInHangarShipRoom = true;
            player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            player.gameplayCamera.transform.SetParent(body.transform, false);
            player.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
            player.playerBodyAnimator = body.AddComponent<Animator>();
            round.allPlayerScripts = new[] { player };
            round.mapScreen.AddTransformAsTargetToRadar(body.transform, player.playerUsername);
            Frames.Step();
            return player;
        }

        /// <summary>An interior whose one tile prefab is a 20 x 8 x 20 room, with a bounds override of the given size if any.</summary>
        public static IndoorMapType Interior(string flowName, string tileName, Vector3? overrideSize)
        {
            var prefab = new GameObject(tileName);
            prefab.SetActive(false);
            prefab.AddComponent<BoxCollider>().size = new Vector3(20, 8, 20);
            var tile = prefab.AddComponent<Tile>();
            tile.OverrideAutomaticTileBounds = overrideSize != null;
            tile.TileBoundsOverride = new Bounds(Vector3.zero, overrideSize ?? Vector3.zero);
            var set = ScriptableObject.CreateInstance<TileSet>();
            set.TileWeights.Weights.Add(new GameObjectChance(prefab));
            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = flowName;
            flow.Nodes.Add(new GraphNode { TileSets = { set } });
            return new IndoorMapType { dungeonFlow = flow };
        }

        /// <summary>The ship lands after the lobby: the moon's scene is there (a fire, a speaker, a rock with LODs, a turret and a
        /// mod's heavy script) and the player walks out of the ship.</summary>
        public static void Land()
        {
            var scene = new GameObject("MoonScene");
            scene.AddComponent<ParticleSystem>();
            scene.AddComponent<AudioSource>().Play();
            scene.AddComponent<LODGroup>();
            scene.AddComponent<Turret>();
            scene.AddComponent<HeavyScript>();
            StartOfRound.Instance.inShipPhase = false;
            StartOfRound.Instance.shipHasLanded = true;
            StartOfRound.Instance.localPlayerController.isInHangarShipRoom = false;
        }

        private static SelectableLevel Moon(int id, string name, string risk)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.levelID = id; level.PlanetName = name; level.riskLevel = risk;
            return level;
        }
    }

    /// <summary>A mod's script that costs a known time every frame, for the frame probe's per-script timers to name.</summary>
    public sealed class HeavyScript : MonoBehaviour
    {
        public const double Milliseconds = 0.5;
        private void Update() { var spin = Stopwatch.StartNew(); while (spin.Elapsed.TotalMilliseconds < Milliseconds) { } }
    }

    public static class Program
    {
        /// <summary>"--without-mods" starts with DawnLib and DraneNex alone.</summary>
        public static void Main(string[] args)
        {
            Host.StartBepInEx(Directory.GetCurrentDirectory(), Array.IndexOf(args, "--without-mods") < 0);
            var player = Host.LoadLobby();
            Dawn.LethalContent.Freeze();
            player.ConnectClientToPlayerObject();
            Frames.Run(5f);
            Host.Land();
            Frames.Run(30f);
            Console.WriteLine("Config written to " + Path.Combine(Paths.ConfigPath, DraneNex.Plugin.Guid + ".cfg"));
        }
    }
}
