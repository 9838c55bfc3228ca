// Loads the plug-in once, the way the example does, and records the BepInEx log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DraneNex.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneNex.Tests
{
    public static class Game
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dranenex-tests-" + Guid.NewGuid().ToString("N"));
        private static PlayerControllerB _player;
        private static NetworkManager _host;

        private sealed class Recorder : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.ToString()); }
        }

        /// <summary>The local player; BepInEx, the lobby and DawnLib's freeze have run once before it is returned.</summary>
        public static PlayerControllerB Player
        {
            get
            {
                if (_player != null) return _player;
                Logger.Listeners.Add(new Recorder());
                // A value written in the file before the start is what the plug-in reads.
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Fixes]\nMaxFloorOffset = 99\n");
                Host.StartBepInEx(Folder);
                _player = Host.LoadLobby();
                _host = NetworkManager.Singleton;
                Dawn.LethalContent.Freeze();
                _player.ConnectClientToPlayerObject();
                return _player;
            }
        }

        /// <summary>DraneNex's own config file, as a config editor would change it.</summary>
        public static ConfigFile Config { get { _ = Player; return Chainloader.PluginInfos[Plugin.Guid].Instance.Config; } }

        public static ConfigEntry<T> Setting<T>(string section, string key) => Config.Bind(section, key, default(T), "");

        /// <summary>Runs a body with a setting changed, then puts it back.</summary>
        public static void With<T>(string section, string key, T value, Action body)
        {
            var entry = Setting<T>(section, key);
            var old = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = old; }
        }

        /// <summary>Runs the body on a client that has joined the host; then the client leaves, and the host and its player run again.</summary>
        public static void OnClient(Action<NetworkManager> body)
        {
            var local = Player;
            var client = new GameObject("ClientNetworkManager").AddComponent<NetworkManager>();
            client.StartClient();
            NetworkManager.Singleton = client;
            try { body(client); }
            finally
            {
                NetworkManager.Singleton = _host;
                _host.ConnectedClientsIds.Remove(client.LocalClientId);
                UnityEngine.Object.Destroy(client.gameObject);
                local.ConnectClientToPlayerObject();
            }
        }

        public static Item NewItem(string name)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            return item;
        }

        /// <summary>The log lines written while the body ran.</summary>
        public static List<string> LogOf(Action body)
        {
            _ = Player;
            int mark;
            lock (Log) mark = Log.Count;
            body();
            lock (Log) return Log.Skip(mark).ToList();
        }

        /// <summary>Runs the example in a fresh folder, with a config file written first, and returns its output once the plug-in has loaded in it.</summary>
        public static string RunExample(string config = null, Action<string> prepare = null, string args = "")
        {
            var folder = Path.Combine(Path.GetTempPath(), "dranenex-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), config);
            prepare?.Invoke(folder);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " " + args)
            {
                WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var run = Process.Start(start);
            var output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.Contains(Plugin.Name + " " + Plugin.Version + " loaded.", output);
            return output;
        }
    }
}
