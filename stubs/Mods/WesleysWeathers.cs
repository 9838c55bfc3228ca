// Stand-in for Wesley's Weathers: registers its five weathers with WeatherRegistry while it awakes.
using BepInEx;
using UnityEngine;
using WeatherRegistry;

namespace WesleysWeathers
{
    [BepInPlugin("MagicWesley.WesleysWeathers", "Wesley's Weathers", "1.0.0")]
    [BepInDependency("mrov.WeatherRegistry")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var name in new[] { "Minefield", "Forsaken", "Hallowed", "Hurricane", "Earthquakes" })
                WeatherManager.RegisterWeather(new Weather(name, new Color(0.6f, 0.2f, 0.8f)));
        }
    }
}
