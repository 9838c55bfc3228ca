using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

namespace DraneNex
{
    /// <summary>
    /// Weather names as the player sees them. WeatherRegistry's names are used when it is installed,
    /// since a combined weather such as "Eclipsed + Flooded" exists only there; otherwise the vanilla
    /// weather. Looked up by name, so no hard reference is needed. Every failure reads as "no name".
    /// </summary>
    internal static class WeatherNames
    {
        private const string ManagerTypeName = "WeatherRegistry.WeatherManager";

        /// <summary>The level's current weather, or an empty string when nothing is found.</summary>
        internal static string Of(SelectableLevel level)
        {
            if (level == null) return string.Empty;
            try
            {
                var manager = AccessTools.TypeByName(ManagerTypeName);
                var current = manager == null ? null : AccessTools.Method(manager, "GetCurrentWeather", new[] { typeof(SelectableLevel) });
                if (current != null && NameOf(current.Invoke(null, new object[] { level })) is { Length: > 0 } name)
                    return name;
                return level.currentWeather.ToString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read the weather of " + level.PlanetName + ": " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>Every weather name WeatherRegistry knows, or the vanilla ones without it.</summary>
        internal static List<string> Known()
        {
            var names = new List<string>();
            try
            {
                var manager = AccessTools.TypeByName(ManagerTypeName);
                var weathers = manager == null ? null : Traverse.Create(manager).Property("Weathers").GetValue() ?? Traverse.Create(manager).Field("Weathers").GetValue();
                if (weathers is IEnumerable list)
                    foreach (var weather in list)
                        if (NameOf(weather) is { Length: > 0 } name) names.Add(name);
                if (names.Count == 0) names.AddRange(Enum.GetNames(typeof(LevelWeatherType)));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not list the known weathers: " + e.Message); }
            return names;
        }

        private static string NameOf(object weather) =>
            weather == null ? null : Traverse.Create(weather).Property("Name").GetValue() as string ?? Traverse.Create(weather).Field("Name").GetValue() as string;
    }
}
