// Stand-in for CodeRebirth's weathers: the plugin registers Tornado and Meteor Shower with
// WeatherRegistry while it awakes.
using UnityEngine;
using WeatherRegistry;

namespace CodeRebirth.src.Content.Weathers
{
    public static class CodeRebirthWeathers
    {
        public static void Register()
        {
            WeatherManager.RegisterWeather(new Weather("Tornado", new Color(0.4f, 0.4f, 0.4f)));
            WeatherManager.RegisterWeather(new Weather("Meteor Shower", new Color(1, 0, 1)));
        }
    }
}
