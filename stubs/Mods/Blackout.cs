// Stand-in for the Blackout weather mod: registers "Blackout" with WeatherRegistry while it awakes.
using BepInEx;
using UnityEngine;
using WeatherRegistry;

namespace Blackout
{
    [BepInPlugin("Blackout", "Blackout", "1.0.0")]
    [BepInDependency("mrov.WeatherRegistry")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => WeatherManager.RegisterWeather(new Weather("Blackout", Color.black));
    }
}
