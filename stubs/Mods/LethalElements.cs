// Stand-in for LethalElements (GUID "voxx.LethalElementsPlugin", version 1.4.0): registers its five
// weathers with WeatherRegistry while it awakes.
using BepInEx;
using UnityEngine;
using WeatherRegistry;

namespace LethalElements
{
    [BepInPlugin("voxx.LethalElementsPlugin", "LethalElements", "1.4.0")]
    [BepInDependency("mrov.WeatherRegistry")]
    public class LethalElementsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            WeatherManager.RegisterWeather(new Weather("Solar Flare", new Color(1, 0.5f, 0)));
            WeatherManager.RegisterWeather(new Weather("Snowfall", Color.white));
            WeatherManager.RegisterWeather(new Weather("Blizzard", new Color(0.7f, 0.9f, 1)));
            WeatherManager.RegisterWeather(new Weather("Heatwave", new Color(1, 0.3f, 0)));
            WeatherManager.RegisterWeather(new Weather("Toxic Smog", Color.green));
        }
    }
}
