// Stand-in for Fair AI: its plugin, whose config answers whether a feature (Can) or a mob's turret
// targeting (CanMob) is on by walking every setting and comparing upper-cased names on each call,
// and its global TurretAIPatch helpers, which reach the turret's private state by reflection on
// every call.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace FairAI
{
    [BepInPlugin("GoldenKitten.FairAI", "Fair AI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        private readonly List<ConfigEntryBase> settings = new List<ConfigEntryBase>();

        private void Awake()
        {
            Instance = this;
            settings.Add(Config.Bind("General", "Turret Targets Enemies", true, "Turrets shoot enemies."));
            settings.Add(Config.Bind("General", "Turret Kills Enemies", false, "Turret hits kill enemies outright."));
            settings.Add(Config.Bind("Masked", "Turret Targets Enemies", true, "Turrets shoot the Masked."));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Can(string identifier)
        {
            foreach (var entry in Instance.settings)
                if (entry.Definition.Key.ToUpper() == identifier.ToUpper()) return (bool)entry.BoxedValue;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanMob(string parentIdentifier, string identifier, string mobName)
        {
            if (!Can(parentIdentifier)) return false;
            foreach (var entry in Instance.settings)
                if (entry.Definition.Section.ToUpper() == mobName.ToUpper() && entry.Definition.Key.ToUpper() == identifier.ToUpper()) return (bool)entry.BoxedValue;
            return false;
        }
    }
}

public static class TurretAIPatch
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static T GetField<T>(Turret t, string name) => (T)typeof(Turret).GetField(name, Any).GetValue(t);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetField(Turret t, string name, object value) => typeof(Turret).GetField(name, Any).SetValue(t, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static object CallMethod(Turret t, string name, object[] args) => typeof(Turret).GetMethod(name, Any).Invoke(t, args);
}
