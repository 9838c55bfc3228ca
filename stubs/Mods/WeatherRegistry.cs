// Stand-in for WeatherRegistry, as DraneNex and the other weather mods reach it: weathers registered
// by name while plugins awake, its setup (a postfix on Terminal.Start, installed at its Awake) that
// builds the list of every weather from the vanilla ones and the registered ones and gives each its
// map-screen colour, and the current weather of a level, which may be a combined one.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace WeatherRegistry
{
    [BepInPlugin("mrov.WeatherRegistry", "WeatherRegistry", "0.7.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("mrov.WeatherRegistry").PatchAll(typeof(WeatherManager));
    }

    public class Weather
    {
        public string Name { get; }
        public Color Color { get; } = Color.white;
        public Weather(string name) { Name = name; }
        public Weather(string name, Color color) : this(name) { Color = color; }
    }

    /// <summary>A part of another weather, named before every weather is known.</summary>
    public abstract class WeatherResolvable { }

    public class WeatherNameResolvable : WeatherResolvable
    {
        public string WeatherName;
        public WeatherNameResolvable(string weatherName) { WeatherName = weatherName; }
    }

    public static class Settings
    {
        public static Dictionary<string, TMP_ColorGradient> ScreenMapColors = new Dictionary<string, TMP_ColorGradient>();
    }

    [HarmonyPatch]
    public static class WeatherManager
    {
        /// <summary>What the mods registered; lives for the session, across lobbies.</summary>
        public static List<Weather> RegisteredWeathers = new List<Weather>();
        /// <summary>Every weather of this lobby: the vanilla ones, then the registered ones.</summary>
        public static List<Weather> Weathers = new List<Weather>();
        /// <summary>The weather the round picked for a level, where it is not the level's vanilla one.</summary>
        public static Dictionary<SelectableLevel, Weather> CurrentWeathers = new Dictionary<SelectableLevel, Weather>();

        private static readonly Color[] VanillaColors =
            { Color.white, new Color(0.8f, 0.7f, 0.5f), new Color(0, 1, 1), new Color(1, 1, 0), new Color(0.5f, 0.5f, 0.5f), Color.blue, Color.red };
        private static readonly List<Weather> Vanilla = Enum.GetNames(typeof(LevelWeatherType)).Select((n, i) => new Weather(n, VanillaColors[i])).ToList();

        public static void RegisterWeather(Weather weather) => RegisteredWeathers.Add(weather);

        public static Weather GetCurrentWeather(SelectableLevel level) =>
            CurrentWeathers.TryGetValue(level, out var weather) ? weather : Weathers.FirstOrDefault(w => w.Name == level.currentWeather.ToString());

        /// <summary>Each lobby's terminal rebuilds the list, so what was registered once is there in every lobby.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "Start")]
        private static void Setup()
        {
            Weathers.Clear();
            Weathers.AddRange(Vanilla);
            Weathers.AddRange(RegisteredWeathers);
            Settings.ScreenMapColors.Clear();
            foreach (var weather in Weathers)
            {
                var gradient = ScriptableObject.CreateInstance<TMP_ColorGradient>();
                gradient.topLeft = weather.Color;
                Settings.ScreenMapColors[weather.Name] = gradient;
            }
        }
    }
}
