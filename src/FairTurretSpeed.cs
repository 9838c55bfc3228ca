/*
 * Speeds up Fair AI's turret helpers with Harmony prefixes that answer from caches instead of
 * running the original. Results of the config queries Can and CanMob are stored after the first
 * real call, and the cache is cleared whenever any Fair AI setting changes. The generic GetField,
 * SetField and CallMethod helpers on TurretAIPatch are served from Turret's non-public fields and
 * methods, looked up by name and cached. Each prefix falls back to the original when its cache has
 * nothing usable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace DraneNex;

/// <summary>
/// Caches Fair AI's config answers and the turret fields and methods its helpers look up by
/// reflection on every call.
/// </summary>
internal static class FairTurretSpeed
{
    /// <summary>
    /// TurretAIPatch must exist for anything to be patched; FairAI.Plugin is optional and only adds
    /// the two config caches. Seven patches are tried, and each success counts 1.
    /// </summary>
    internal static void Apply()
    {
        if (!Cfg.SpeedUpFairAiTurrets.Value) return;

        Type turretPatch = AccessTools.TypeByName("TurretAIPatch");
        if (turretPatch == null) return;

        int patched = 0;

        Type fair = AccessTools.TypeByName("FairAI.Plugin");
        if (fair != null)
        {
            patched += TryPatch(fair, "Can", null, nameof(CanPre), nameof(CanPost));
            patched += TryPatch(fair, "CanMob", null, nameof(CanMobPre), nameof(CanMobPost));
            WatchForConfigEdits(fair);
        }

        patched += TryPatch(turretPatch, "GetField", new[] { typeof(bool) }, nameof(GetBool));
        patched += TryPatch(turretPatch, "GetField", new[] { typeof(float) }, nameof(GetFloat));
        patched += TryPatch(turretPatch, "GetField", new[] { typeof(TurretMode) }, nameof(GetMode));
        patched += TryPatch(turretPatch, "SetField", null, nameof(SetAny));
        patched += TryPatch(turretPatch, "CallMethod", null, nameof(CallAny));

        if (patched == 0)
        {
            Plugin.Log.LogWarning("Could not speed up any of Fair AI's turret work, so a moon with many turrets will stay slow. Nothing is broken by this - it is only the performance fix failing to apply.");
            return;
        }

        Plugin.Log.LogInfo("Sped up Fair AI's turret work (" + patched + " of 7 helpers cached). On a moon with dozens of turrets this is the difference between 27fps and playable; with few turrets it changes nothing measurable.");
    }

    private static void WatchForConfigEdits(Type fair)
    {
        try
        {
            FieldInfo instanceField = AccessTools.Field(fair, "Instance");
            var plugin = (instanceField != null
                ? instanceField.GetValue(null)
                : AccessTools.Property(fair, "Instance")?.GetValue(null, null)) as BaseUnityPlugin;

            if (plugin == null)
            {
                Plugin.Log.LogWarning("Cached Fair AI's config answers but could not find its plugin instance to watch for edits, so a Fair AI setting changed mid-session will not take effect until the next launch.");
                return;
            }

            // Any change to any Fair AI setting clears every cached answer, so the next Can or
            // CanMob call runs the original again and stores the new result.
            plugin.Config.SettingChanged += (object _, SettingChangedEventArgs __) => Answers.Clear();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Cached Fair AI's config answers but could not watch for edits (" + ex.Message + "), so a Fair AI setting changed mid-session will not take effect until the next launch.");
        }
    }

    /// <summary>
    /// With generics null the method is found by name alone. Otherwise DeclaredMethod closes the
    /// generic method over those type arguments, so GetField is patched once each for bool, float
    /// and TurretMode. Returns 1 on a patch and 0 on a miss or failure.
    /// </summary>
    private static int TryPatch(Type owner, string name, Type[] generics, string prefix, string postfix = null)
    {
        try
        {
            MethodInfo method = generics == null
                ? AccessTools.DeclaredMethod(owner, name)
                : AccessTools.DeclaredMethod(owner, name, null, generics);

            if (method == null)
            {
                Plugin.Log.LogDebug("Fair AI has no " + name + " to speed up" + (generics != null ? " for " + generics[0].Name : "") + ", so its internals have changed shape.");
                return 0;
            }

            Plugin.HarmonyInstance.Patch(
                method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(FairTurretSpeed), prefix)),
                postfix: postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(FairTurretSpeed), postfix)));
            return 1;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not patch Fair AI's " + name + ": " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// On a hit __result is set and returning false skips the original; on a miss the original runs
    /// and CanPost stores its result. Both config methods share Answers.
    /// </summary>
    private static bool CanPre(string identifier, ref bool __result)
    {
        return !Answers.TryGetValue(identifier, out __result);
    }

    private static void CanPost(string identifier, bool __result)
    {
        Answers[identifier] = __result;
    }

    private static bool CanMobPre(string parentIdentifier, string identifier, string mobName, ref bool __result)
    {
        return !Answers.TryGetValue(Key(parentIdentifier, identifier, mobName), out __result);
    }

    private static void CanMobPost(string parentIdentifier, string identifier, string mobName, bool __result)
    {
        Answers[Key(parentIdentifier, identifier, mobName)] = __result;
    }

    /// <summary>
    /// The separator keeps different splits apart: ("ab","c","x") and ("a","bc","x") would both
    /// join to "abcx" without it. A null part becomes an empty segment.
    /// </summary>
    private static string Key(string parent, string identifier, string mob)
    {
        return parent + "\u0001" + identifier + "\u0001" + mob;
    }

    /// <summary>
    /// Null results are cached too, so a name Turret lacks is searched only once and afterwards
    /// always sends the prefix back to the original.
    /// </summary>
    private static FieldInfo Field(string name)
    {
        if (Fields.TryGetValue(name, out FieldInfo field)) return field;

        field = typeof(Turret).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        Fields[name] = field;
        return field;
    }

    private static MethodInfo Method(string name)
    {
        if (Methods.TryGetValue(name, out MethodInfo method)) return method;

        method = typeof(Turret).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
        Methods[name] = method;
        return method;
    }

    /// <summary>
    /// Reads the field directly and returns false so the original is skipped; the cast expects the
    /// field to hold a bool.
    /// </summary>
    private static bool GetBool(Turret t, string name, ref bool __result)
    {
        FieldInfo field = Field(name);
        if (field == null) return true;
        __result = (bool)field.GetValue(t);
        return false;
    }

    private static bool GetFloat(Turret t, string name, ref float __result)
    {
        FieldInfo field = Field(name);
        if (field == null) return true;
        __result = (float)field.GetValue(t);
        return false;
    }

    private static bool GetMode(Turret t, string name, ref TurretMode __result)
    {
        FieldInfo field = Field(name);
        if (field == null) return true;
        __result = (TurretMode)field.GetValue(t);
        return false;
    }

    private static bool SetAny(Turret t, string name, object value)
    {
        FieldInfo field = Field(name);
        if (field == null) return true;
        field.SetValue(t, value);
        return false;
    }

    /// <summary>
    /// No __result is set here, so whatever the invoked method returns is discarded.
    /// </summary>
    private static bool CallAny(Turret t, string name, object[] args)
    {
        MethodInfo method = Method(name);
        if (method == null) return true;
        method.Invoke(t, args);
        return false;
    }

    private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
    private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
    /// <summary>
    /// Fields and Methods are never cleared; the SettingChanged handler only clears Answers.
    /// </summary>
    private static readonly Dictionary<string, bool> Answers = new Dictionary<string, bool>();
}
