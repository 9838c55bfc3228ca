namespace DraneNex;

using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Registers weathers with WeatherTweaks that it does not make itself: the four combinations it
/// skips unless LethalElements is exactly 1.3.0 (RestoreWeatherCombos), CodeRebirth's tornado
/// arriving and leaving mid-day (TornadoProgression), and Wesley's weathers combined with the others
/// (WesleyWeatherCombos). WeatherTweaks and WeatherRegistry are reached by name only, so neither is a
/// hard dependency.
/// </summary>
[HarmonyPatch]
internal static class WeatherCombos
{
    private const string WeatherTweaksGuid = "WeatherTweaks";
    private const string LethalElementsGuid = "voxx.LethalElementsPlugin";
    private const string CodeRebirthGuid = "CodeRebirth";

    // The weights WeatherTweaks' own constructors default to, so these are drawn as often as its own.
    private const float CombinedWeight = 0.2f;
    private const float ProgressingWeight = 0.3f;

    /// <summary>
    /// Between a third and half of the day, and inside the window where a change can be seen: the
    /// clock already reads about 0.14 when the doors open. Fixed, not rolled: every player registers
    /// their own copy, and the copies have to agree.
    /// </summary>
    private const float TornadoTime = 0.4f;

    /// <summary>
    /// WeatherRegistry adds these at Terminal.Start, after this runs, so they count as present.
    /// </summary>
    private static readonly string[] Vanilla = { "None", "DustClouds", "Rainy", "Stormy", "Foggy", "Flooded", "Eclipsed" };

    // Each weather is named after its parts, so the parts are read back from the name.
    private static readonly string[] Joins = { " + ", " > " };

    private static readonly string[] SkippedCombos = { "Stormy + Solar Flare", "Foggy + Solar Flare", "Foggy + Snowfall", "Eclipsed + Snowfall" };
    private static readonly string[] TornadoSteps =
        { "Stormy > Tornado", "None > Tornado", "Rainy > Tornado", "Foggy > Tornado", "Tornado > Stormy", "Tornado > None" };

    private static readonly string[] WesleyWeathers = { "Minefield", "Forsaken", "Hallowed", "Hurricane", "Earthquakes" };

    private static readonly string[] WesleyCombos =
    {
        "Minefield + Foggy", "Minefield + Snowfall", "Minefield + Blizzard", "Minefield + Eclipsed",
        "Forsaken + Eclipsed", "Forsaken + Foggy", "Forsaken + Snowfall", "Forsaken + Blizzard", "Forsaken + Solar Flare", "Forsaken + Hallowed",
        "Hallowed + Night Shift", "Hallowed + Foggy",
        "Hurricane + Flooded", "Hurricane + Eclipsed", "Hurricane + Tornado",
        "Earthquakes + Foggy", "Earthquakes + Blackout", "Earthquakes + Stormy", "Earthquakes + Heatwave", "Earthquakes + Meteor Shower",
    };

    /// <summary>
    /// Each lobby load wakes a new terminal, while what the first one registered stays registered.
    /// Set before the first try, so a failure is reported once and not retried.
    /// </summary>
    private static bool done;

    // Resolved on first use, each on its own, so a missing progressing type costs only the tornado.
    private static ConstructorInfo? nameCtor, combinedCtor, progressingCtor;
    private static Type? resolvableType, entryType;

    /// <summary>
    /// Every plugin has awoken by the time the first terminal does, and WeatherRegistry only settles
    /// its list at Terminal.Start, so what is registered here is set up along with the rest.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), "Awake")]
    private static void AfterTerminalAwake()
    {
        if (done) return;
        done = true;

        // WeatherTweaks makes these four itself when LethalElements is 1.3.0; Register then finds
        // them already there, so the version need not be checked here.
        Option("RestoreWeatherCombos", () => Cfg.RestoreWeatherCombos.Value, "weather combinations WeatherTweaks skips", false, SkippedCombos,
            () => !Installed(WeatherTweaksGuid) ? "WeatherTweaks is not installed"
                : !Installed(LethalElementsGuid) ? "LethalElements is not installed" : null);

        Option("TornadoProgression", () => Cfg.TornadoProgression.Value, "tornado progressions", true, TornadoSteps,
            () => !Installed(WeatherTweaksGuid) ? "WeatherTweaks is not installed"
                : Known().Contains("Tornado") ? null
                : Installed(CodeRebirthGuid) ? "CodeRebirth has not registered its Tornado weather" : "CodeRebirth is not installed");

        // Wesley's Weathers is known by its weathers. Any one of them is enough; a combination whose
        // own part is switched off is skipped by name in Register.
        Option("WesleyWeatherCombos", () => Cfg.WesleyWeatherCombos.Value, "combinations of Wesley's weathers", false, WesleyCombos,
            () => !Installed(WeatherTweaksGuid) ? "WeatherTweaks is not installed"
                : WesleyWeathers.Any(Known().Contains) ? null : "Wesley's Weathers is not installed");
    }

    /// <summary>
    /// One option, in its own try so a failure leaves the other two to run. absent names the missing
    /// mod, or returns null when all are there.
    /// </summary>
    private static void Option(string option, Func<bool> on, string what, bool progressing, string[] names, Func<string?> absent)
    {
        try
        {
            if (!on()) { Plugin.Log.LogInfo($"{option} is off, so no {what} are added."); return; }
            string? missing = absent();
            if (missing != null) { Plugin.Log.LogInfo($"{missing}, so no {what} are added."); return; }
            Register(what, progressing, names);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not add the {what}, so they stay missing: {Unwrap(e).GetType().Name}: {Unwrap(e).Message}");
        }
    }

    private static void Register(string what, bool progressing, string[] names)
    {
        var known = Known();
        List<string> added = new(), present = new(), unknown = new(), failed = new();
        foreach (var name in names)
        {
            // Weathers are matched between players by name, so one that exists is left as it is.
            if (known.Contains(name)) { present.Add(name); continue; }
            string[] parts = name.Split(Joins, StringSplitOptions.None);
            var gone = parts.Where(p => !known.Contains(p)).ToArray();
            if (gone.Length > 0) { unknown.Add($"{name} (no {string.Join(", ", gone)})"); continue; }
            // One combination that throws does not stop the rest.
            try
            {
                if (progressing) Progressing(name, parts[0], parts[1]);
                else Combined(name, parts);
                added.Add(name);
            }
            catch (Exception e) { failed.Add($"{name} ({Unwrap(e).Message})"); }
        }

        if (added.Count > 0)
            Plugin.Log.LogInfo($"Added {added.Count} {what}: {string.Join(", ", added)}.");
        if (present.Count > 0)
            Plugin.Log.LogInfo($"{present.Count} {what} already registered, so left as they are: {string.Join(", ", present)}.");
        if (unknown.Count > 0)
            Plugin.Log.LogWarning($"Skipped {unknown.Count} {what} because a part of each is not registered, so they will not come up: {string.Join(", ", unknown)}.");
        if (failed.Count > 0)
            Plugin.Log.LogWarning($"Could not create {failed.Count} {what}, so they will not come up: {string.Join(", ", failed)}.");
    }

    // The constructors register the weather themselves; the new object is not needed afterwards.
    private static void Combined(string name, string[] parts)
    {
        Type resolvable = Resolvable();
        var ctor = combinedCtor ??= Ctor("WeatherTweaks.Definitions.CombinedWeatherType", typeof(string), ListOf(resolvable), typeof(float));
        var weathers = NewList(resolvable);
        foreach (var part in parts) weathers.Add(Named(part));
        ctor.Invoke(new object[] { name, weathers, CombinedWeight });
    }

    // One step, always taken, from the left part to the right one.
    private static void Progressing(string name, string from, string to)
    {
        Type resolvable = Resolvable();
        Type entryOf = entryType ??= Need("WeatherTweaks.Definitions.ProgressingWeatherEntry");
        var ctor = progressingCtor ??= Ctor("WeatherTweaks.Definitions.ProgressingWeatherType", typeof(string), resolvable, ListOf(entryOf), typeof(float));
        object entry = Activator.CreateInstance(entryOf);
        Set(entry, "DayTime", TornadoTime);
        Set(entry, "Chance", 1f);
        Set(entry, "Weather", Named(to));
        var entries = NewList(entryOf);
        entries.Add(entry);
        ctor.Invoke(new object[] { name, Named(from), entries, ProgressingWeight });
    }

    // Both kinds name their parts with a WeatherNameResolvable, resolved later by WeatherRegistry.
    private static Type Resolvable()
    {
        nameCtor ??= Ctor("WeatherRegistry.WeatherNameResolvable", typeof(string));
        return resolvableType ??= Need("WeatherRegistry.WeatherResolvable");
    }

    /// <summary>
    /// Names of every registered weather plus the vanilla ones, compared ignoring case.
    /// </summary>
    private static HashSet<string> Known()
    {
        var names = new HashSet<string>(Vanilla, StringComparer.OrdinalIgnoreCase);
        if (!(Read(Need("WeatherRegistry.WeatherManager"), "RegisteredWeathers", null) is IEnumerable registered))
            throw new MissingMemberException("WeatherRegistry.WeatherManager.RegisteredWeathers is not a list");
        foreach (var weather in registered)
            if (weather != null && Read(weather.GetType(), "Name", weather) is string name) names.Add(name);
        return names;
    }

    // A plugin listed with no instance counts as not installed.
    private static bool Installed(string guid) => Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null;

    private static object Named(string weather) => nameCtor!.Invoke(new object[] { weather });

    private static Type ListOf(Type item) => typeof(List<>).MakeGenericType(item);

    private static IList NewList(Type item) => (IList)Activator.CreateInstance(ListOf(item));

    private static Type Need(string name) => AccessTools.TypeByName(name) ?? throw new TypeLoadException(name + " no longer exists");

    private static ConstructorInfo Ctor(string type, params Type[] args) => AccessTools.Constructor(Need(type), args)
        ?? throw new MissingMethodException($"{type} no longer has a constructor taking ({string.Join(", ", args.Select(a => a.Name))})");

    // Tried as a field, then as a property, so a library turning one into the other does not break this.
    private static object? Read(Type type, string member, object? obj)
    {
        var field = AccessTools.Field(type, member);
        if (field != null) return field.GetValue(obj);
        var property = AccessTools.Property(type, member) ?? throw new MissingMemberException(type.FullName, member);
        return property.GetValue(obj, null);
    }

    private static void Set(object obj, string field, object value) =>
        (AccessTools.Field(obj.GetType(), field) ?? throw new MissingFieldException(obj.GetType().FullName, field)).SetValue(obj, value);

    // A constructor's own exception arrives wrapped by Invoke; its message is the useful one.
    private static Exception Unwrap(Exception e) => e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
}
