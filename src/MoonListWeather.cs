/*
 * Apply runs once. It finds PreviewWeather.Value(SelectableLevel), loads the configured short
 * names under normalised keys, looks up WeatherRegistry's map-colour field, and attaches Postfix.
 * Postfix splits the column text into weather names and separators. From them it builds two
 * strings: a plain one, used to measure the width, and a display one with colour tags. Short and
 * Hex work on one name at a time, and Key normalises names for both lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    // TerminalUtils writes a moon's full weather into the moons catalogue's weather column,
    // and a combined weather can run past it. Each piece is shortened through the configured
    // short names (or cut to five letters), the whole is held to MoonListWeatherWidth, and
    // each piece can be coloured as on WeatherRegistry's map screen.
    internal static class MoonListWeather
    {
        private const string PreviewTypeName = "TerminalUtils.InfoTypes.Moons.PreviewWeather";
        private const int FallbackLetters = 5;

        /// <summary>
        /// Keys go through Key, so a lookup ignores case, spaces and punctuation.
        /// </summary>
        private static Dictionary<string, string> shortNames = new Dictionary<string, string>();

        /// <summary>
        /// The capture group makes Regex.Split keep the separators. For example, "Rainy / Flooded"
        /// splits into "Rainy", " / " and "Flooded", with separators at odd indices.
        /// </summary>
        private static readonly Regex Separator = new Regex(@"(\s*[/?>+]\s*)");

        private static bool applied;
        /// <summary>
        /// A static field, so Hex reads its current value on every call.
        /// </summary>
        private static FieldInfo mapColors;
        /// <summary>
        /// Resolved from the runtime type of the first colour entry looked up, then reused for
        /// every entry.
        /// </summary>
        private static FieldInfo topLeft;

        internal static void Apply()
        {
            if (applied) return;
            applied = true;
            try
            {
                Type type = AccessTools.TypeByName(PreviewTypeName);
                if (type == null) return;

                var value = AccessTools.Method(type, "Value", new[] { typeof(SelectableLevel) });
                if (value == null)
                {
                    Plugin.Log.LogWarning("TerminalUtils no longer fills the moons catalogue's weather column from "
                        + "PreviewWeather.Value, so a combined weather keeps its full name there and the risk "
                        + "letter may wrap onto a line of its own.");
                    return;
                }

                // If two configured names normalise to the same key, the later one wins.
                foreach (var pair in Cfg.WeatherShortNameMap()) shortNames[Key(pair.Key)] = pair.Value;

                Type registrySettings = AccessTools.TypeByName("WeatherRegistry.Settings");
                // Without WeatherRegistry, mapColors stays null with no warning, and colouring is
                // simply off.
                mapColors = registrySettings == null ? null : AccessTools.Field(registrySettings, "ScreenMapColors");
                if (registrySettings != null && mapColors == null)
                    Plugin.Log.LogWarning("WeatherRegistry no longer keeps its map-screen colours in Settings.ScreenMapColors, " +
                        "so the moons catalogue's weather column stays uncoloured.");

                Plugin.HarmonyInstance.Patch(value,
                    postfix: new HarmonyMethod(typeof(MoonListWeather), nameof(Postfix)));

                int width = Cfg.MoonListWeatherWidth.Value;
                bool coloured = Cfg.ColorMoonListWeather.Value && mapColors != null;
                Plugin.Log.LogInfo((width > 0
                    ? "Weather names in the moons catalogue are held to " + width + " characters, a combined one written with "
                      + shortNames.Count + " short names"
                    : "Weather names in the moons catalogue are left at full length (MoonListWeatherWidth = 0)")
                    + (coloured ? ", coloured as on the ship's map screen." : "."));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not shorten the moons catalogue's weather column, so a combined weather may push the "
                    + "risk letter onto its own line: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Shortening is judged without the colour tags, and a result that is still too wide
        // is cut and left uncoloured.
        private static void Postfix(SelectableLevel inputValue, ref string __result)
        {
            try
            {
                string weather = __result;
                if (string.IsNullOrEmpty(weather)) return;

                int width = Cfg.MoonListWeatherWidth.Value;
                // Shortening applies only to text longer than the width. Text that already fits is
                // only coloured.
                bool shorten = width > 0 && weather.Length > width;
                bool colour = Cfg.ColorMoonListWeather.Value && mapColors != null;
                if (!shorten && !colour) return;

                string[] parts = Separator.Split(weather);
                var shortened = new StringBuilder();
                var display = new StringBuilder();
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i];
                    // When shortening, the spaces around a separator are dropped, so " / " becomes
                    // "/".
                    if (i % 2 == 1) { string sep = shorten ? part.Trim() : part; shortened.Append(sep); display.Append(sep); continue; }

                    string name = part.Trim();
                    // An empty piece, such as the one Split yields before a leading separator, is
                    // skipped, but its separator is kept.
                    if (name.Length == 0) continue;

                    string text = shorten ? Short(name) : name;
                    shortened.Append(text);
                    string colourHex = colour ? Hex(name) : null;
                    display.Append(colourHex == null ? text : "<color=#" + colourHex + ">" + text + "</color>");
                }

                // The width is checked against the plain text, so colour tags never count toward
                // it. With width 12, "Rainy / Flooded" becomes "Rainy/Flood" (11 characters) and
                // is kept. With width 8, that result is cut to "Rainy...".
                if (width > 0 && shortened.Length > width)
                {
                    string cut = shortened.ToString();
                    // At a width of 3 or less there is no room for the ellipsis, so the text is
                    // just cut.
                    __result = width > 3 ? cut.Substring(0, width - 3) + "..." : cut.Substring(0, width);
                    return;
                }
                __result = display.ToString();
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Could not shorten a weather name for the catalogue: " + ex.Message); }
        }

        /// <summary>
        /// An unmapped "Stormy" becomes "Storm". A name of five letters or fewer is kept whole.
        /// </summary>
        private static string Short(string part)
        {
            string mapped;
            if (shortNames.TryGetValue(Key(part), out mapped)) return mapped;
            return part.Length <= FallbackLetters ? part : part.Substring(0, FallbackLetters);
        }

        // The colour of a weather's top-left corner on WeatherRegistry's map screen, or null.
        private static string Hex(string part)
        {
            var colours = mapColors.GetValue(null) as IDictionary;
            if (colours == null) return null;

            // The exact name is tried first, then any key that normalises to the same text.
            object entry = colours[part];
            if (entry == null)
            {
                string key = Key(part);
                foreach (DictionaryEntry pair in colours)
                    if (pair.Key is string name && Key(name) == key) { entry = pair.Value; break; }
            }
            // A destroyed Unity object compares equal to null through Unity's own operator, so a
            // stale entry gives no colour.
            if (entry == null || entry is UnityEngine.Object unity && unity == null) return null;

            if (topLeft == null) topLeft = AccessTools.Field(entry.GetType(), "topLeft");
            object corner = topLeft?.GetValue(entry);
            // ToHtmlStringRGB returns six hex digits without '#' and drops alpha, which is why
            // Postfix adds the '#'.
            return corner is Color c ? ColorUtility.ToHtmlStringRGB(c) : null;
        }

        /// <summary>
        /// Keeps only letters and digits, in lower case. For example, "Heat Wave" and "heat-wave"
        /// both become "heatwave".
        /// </summary>
        private static string Key(string name)
        {
            var key = new StringBuilder(name.Length);
            foreach (char c in name) if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
            return key.ToString();
        }
    }
}
