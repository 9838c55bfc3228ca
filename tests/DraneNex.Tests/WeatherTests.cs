/*
 * Checks that the plug-in registers its weather combinations and tornado progressions exactly
 * once, with the expected parts, weights and timing. It also checks that turning the options off
 * adds none of them. A name with " + " is a combined weather and a name with " > " is a
 * progression, and the casts below rely on that.
 */
using System.Linq;
using UnityEngine;
using WeatherRegistry;
using WeatherTweaks.Definitions;
using Xunit;

namespace DraneNex.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Split on '|' this gives 29 names: four skipped combinations, six tornado progressions
        /// and nineteen more, matching the counts in the test name.
        /// </summary>
        private static readonly string[] Combos = ("Stormy + Solar Flare|Foggy + Solar Flare|Foggy + Snowfall|Eclipsed + Snowfall|Stormy > Tornado|None > Tornado|" +
            "Rainy > Tornado|Foggy > Tornado|Tornado > Stormy|Tornado > None|Minefield + Foggy|Minefield + Snowfall|Minefield + Blizzard|Minefield + Eclipsed|" +
            "Forsaken + Eclipsed|Forsaken + Foggy|Forsaken + Snowfall|Forsaken + Blizzard|Forsaken + Solar Flare|Forsaken + Hallowed|Hallowed + Foggy|" +
            "Hurricane + Flooded|Hurricane + Eclipsed|Hurricane + Tornado|Earthquakes + Foggy|Earthquakes + Blackout|Earthquakes + Stormy|" +
            "Earthquakes + Heatwave|Earthquakes + Meteor Shower").Split('|');

        [Fact]
        public void WeatherCombos_RegistersTheSkippedFourTheTornadoSixAndWesleysNineteenOnce()
        {
            _ = Game.Player;
            var names = WeatherManager.Weathers.Select(w => w.Name).ToList();
            Assert.All(Combos, c => Assert.Contains(c, names));
            Assert.DoesNotContain("Hallowed + Night Shift", names);
            // The one combination that needs a weather which isn't present is left out and
            // reported with its reason.
            Assert.Contains(Game.Log, l => l.Contains("Skipped 1 combinations of Wesley's weathers") && l.EndsWith(": Hallowed + Night Shift (no Night Shift)."));
            var combined = (CombinedWeatherType)WeatherManager.Weathers.First(w => w.Name == "Foggy + Snowfall");
            Assert.Equal(new[] { "Foggy", "Snowfall" }, combined.Weathers.Select(p => ((WeatherNameResolvable)p).WeatherName));
            // Combined weathers carry a 0.2 weight modifier, read here from Foggy + Snowfall.
            Assert.Equal(0.2f, combined.WeightModifier);
            var tornado = (ProgressingWeatherType)WeatherManager.Weathers.First(w => w.Name == "Rainy > Tornado");
            var step = Assert.Single(tornado.WeatherEntries);
            Assert.Equal("Rainy", ((WeatherNameResolvable)tornado.StartingWeather).WeatherName);
            Assert.Equal("Tornado", ((WeatherNameResolvable)step.Weather).WeatherName);
            Assert.Equal(1f, step.Chance);
            // There is a single step that always happens, somewhere between a third and a half of
            // the day.
            Assert.InRange(step.DayTime, 1f / 3f, 0.5f);

            // The next lobby wakes and starts a new terminal: nothing is registered twice.
            int registered = WeatherManager.RegisteredWeathers.Count;
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            // One frame lets the new terminal start, and the registered count must not grow
            // because of it.
            Frames.Step();
            Object.Destroy(terminal.gameObject);
            Assert.Equal(registered, WeatherManager.RegisteredWeathers.Count);
            // No name appears twice in the list taken before the new terminal was made.
            Assert.Equal(names.Count, names.Distinct().Count());

            // Options off in the file before the start: none of their weathers is added.
            var output = Game.RunExample("[Fixes]\nRestoreWeatherCombos = false\nTornadoProgression = false\nWesleyWeatherCombos = false\n");
            Assert.Contains("RestoreWeatherCombos is off, so no weather combinations WeatherTweaks skips are added.", output);
            Assert.Contains("TornadoProgression is off, so no tornado progressions are added.", output);
            Assert.Contains("WesleyWeatherCombos is off, so no combinations of Wesley's weathers are added.", output);
            // None of the 29 names appears anywhere in the output of that run.
            Assert.All(Combos, c => Assert.DoesNotContain(c, output));
        }
    }
}
