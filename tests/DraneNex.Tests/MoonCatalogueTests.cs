/*
 * Tests for the moon catalogue settings: grouping of the moon list in both the TerminalFormatter
 * and TerminalUtils catalogues, the order of risk levels, and the shortened, coloured weather
 * column.
 */
using System;
using System.Linq;
using TerminalUtils.InfoTypes.Moons;
using UnityEngine;
using WeatherRegistry;
using Xunit;

namespace DraneNex.Tests
{
    public class MoonCatalogueTests
    {
        [Fact]
        public void MoonListGroupSize_RegroupsBothCatalogues()
        {
            _ = Game.Player;
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // One letter a line: m a moon, _ a blank line.
            string Shape(string text) => string.Concat(text.TrimEnd('\n').Split('\n').Select(l => l.Length == 0 ? "_" : "m"));
            // Both catalogues list the same seven moons, so the same shapes apply to each. TrimEnd
            // drops trailing newlines, so a blank line after the last group would not show.
            foreach (var draw in new Func<string>[] { () => new TerminalFormatter.Nodes.Moons().GetNodeText(node), () => new TerminalUtils.Nodes.MoonCatalogue().GetNodeText(node) })
            {
                Game.With("Terminal", "MoonListGroupSize", 0, () => Assert.Equal("mmmmmmm", Shape(draw())));
                // A group size of 2 over seven moons gives three pairs, each followed by a blank
                // line, then the odd moon.
                Game.With("Terminal", "MoonListGroupSize", 2, () => Assert.Equal("mm_mm_mm_m", Shape(draw())));
            }
            UnityEngine.Object.Destroy(node);
        }

        [Fact]
        public void SortUnrankedMoonsByLetter_SortsByTheLetterAmongTerminalUtilsTiers()
        {
            _ = Game.Player;
            var levels = new[] { "B+", "Bx", "B-", "S++", "A", "???" }.Select(risk =>
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.riskLevel = risk;
                return level;
            }).ToList();
            // Within one letter, a minus sorts before an unmarked or unknown suffix and a plus
            // sorts after it. B sorts before A before S, and '???' goes last. A copy of the list
            // is sorted, so levels still holds every object to destroy.
            Assert.Equal(new[] { "B-", "Bx", "B+", "A", "S++", "???" }, SortDifficulty.Sort(levels.ToList()).Select(l => l.riskLevel));
            Assert.Contains(Game.Log, l => l.Contains("against TerminalUtils' own 8 tiers (Safe, F, E, D, C, B, A, S)."));
            levels.ForEach(l => UnityEngine.Object.Destroy(l));
        }

        [Fact]
        public void MoonListWeather_ShortensAndColoursTheWeatherColumn()
        {
            _ = Game.Player;
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            WeatherManager.CurrentWeathers[level] = new Weather("Eclipsed + Meteor Shower");
            string Hex(string weather) => ColorUtility.ToHtmlStringRGB(Settings.ScreenMapColors[weather].topLeft);
            try
            {
                // By default 'Eclipsed' is cut to 'Eclip' and 'Meteor Shower' to its first word,
                // and the parts are joined by '+' without spaces, each wrapped in its screen-map
                // colour.
                Assert.Equal("<color=#" + Hex("Eclipsed") + ">Eclip</color>+<color=#" + Hex("Meteor Shower") + ">Meteor</color>", PreviewWeather.Value(level));
                // A width of 10 gives 5 + 1 + 1 + 3 = 10 characters ending in '...', and the
                // expected text carries no colour tags.
                Game.With("Terminal", "MoonListWeatherWidth", 10, () => Assert.Equal("Eclip+M...", PreviewWeather.Value(level)));
                // A width of 0 with colour off leaves the weather name exactly as WeatherRegistry
                // holds it.
                Game.With("Terminal", "MoonListWeatherWidth", 0, () => Game.With("Terminal", "ColorMoonListWeather", false,
                    () => Assert.Equal("Eclipsed + Meteor Shower", PreviewWeather.Value(level))));
            }
            finally
            {
                WeatherManager.CurrentWeathers.Remove(level);
                UnityEngine.Object.Destroy(level);
            }
        }
    }
}
