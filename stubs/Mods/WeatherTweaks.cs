// Stand-in for WeatherTweaks: combined and progressing weathers, each registered with WeatherRegistry
// by its own constructor, and its plugin (GUID "WeatherTweaks"), which registers its combinations at
// its Awake - the four with LethalElements' weathers only when LethalElements is exactly 1.3.0.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using WeatherRegistry;
using WeatherTweaks.Definitions;

namespace WeatherTweaks
{
    [BepInPlugin("WeatherTweaks", "WeatherTweaks", "1.0.0")]
    [BepInDependency("mrov.WeatherRegistry")]
    [BepInDependency("voxx.LethalElementsPlugin", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var combos = new List<string> { "Eclipsed + Flooded" };
            if (Chainloader.PluginInfos.TryGetValue("voxx.LethalElementsPlugin", out var elements) && elements.Metadata.Version.ToString(3) == "1.3.0")
                combos.AddRange(new[] { "Stormy + Solar Flare", "Foggy + Solar Flare", "Foggy + Snowfall", "Eclipsed + Snowfall" });
            foreach (var name in combos)
                new CombinedWeatherType(name, name.Split(new[] { " + " }, System.StringSplitOptions.None).Select(p => (WeatherResolvable)new WeatherNameResolvable(p)).ToList());
        }
    }
}

namespace WeatherTweaks.Definitions
{
    public class CombinedWeatherType : Weather
    {
        public List<WeatherResolvable> Weathers;
        public float WeightModifier;
        public CombinedWeatherType(string name, List<WeatherResolvable> weathers, float weightModifier = 0.2f) : base(name)
        {
            Weathers = weathers; WeightModifier = weightModifier;
            WeatherManager.RegisterWeather(this);
        }
    }

    public class ProgressingWeatherEntry
    {
        public float DayTime;
        public float Chance;
        public WeatherResolvable Weather;
    }

    public class ProgressingWeatherType : Weather
    {
        public WeatherResolvable StartingWeather;
        public List<ProgressingWeatherEntry> WeatherEntries;
        public ProgressingWeatherType(string name, WeatherResolvable baseWeather, List<ProgressingWeatherEntry> weatherEntries, float weightModifier = 0.3f) : base(name)
        {
            StartingWeather = baseWeather; WeatherEntries = weatherEntries;
            WeatherManager.RegisterWeather(this);
        }
    }
}
