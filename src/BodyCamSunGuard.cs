using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// OpenBodyCams' body cam reads the sun's indirect light in two steps of its component. On a moon whose
/// sun has no indirect light, the direct light stands in for it for the duration of each step and the
/// slot is emptied again afterwards. Switched by Cfg.GuardBodyCamSunlight. Patched by hand, by name,
/// only when OpenBodyCams is installed.
/// </summary>
internal static class BodyCamSunGuard
{
    private const string OpenBodyCamsGuid = "Zaggy1024.OpenBodyCams";
    private const string BodyCamType = "OpenBodyCams.BodyCamComponent";

    /// <summary>
    /// Both steps get the same prefix and finalizer and must take no parameters.
    /// </summary>
    private static readonly string[] SunSteps = { "ApplyCullingOverrides", "RevertCullingOverrides" };

    /// <summary>
    /// Makes Apply one-shot; a later call does nothing, even after a failed first try.
    /// </summary>
    private static bool tried;
    private static bool reported;

    // What the indirect slot held before Prefix filled it, and whether it did.
    private static Light displaced;
    /// <summary>
    /// One pair of fields serves both steps, so each Prefix is paired with the Finalizer of the
    /// same call.
    /// </summary>
    private static bool filled;

    internal static void Apply()
    {
        if (tried) return;
        tried = true;

        // A plugin listed with no instance counts as not installed.
        if (!Chainloader.PluginInfos.TryGetValue(OpenBodyCamsGuid, out var info) || info.Instance == null)
        {
            Plugin.Log.LogInfo("OpenBodyCams is not installed, so there is no body cam to guard against a sun with no indirect light.");
            return;
        }

        try
        {
            // The type is found by name in OpenBodyCams' own assembly, so no reference to it is
            // needed.
            var openBodyCams = info.Instance.GetType().Assembly;
            var type = openBodyCams.GetType(BodyCamType);
            if (type == null)
            {
                Plugin.Log.LogWarning("OpenBodyCams no longer has OpenBodyCams.BodyCamComponent, so its body cam is not guarded against a sun with no indirect light. On Galetry in October the picture can still freeze.");
                return;
            }

            var prefix = new HarmonyMethod(typeof(BodyCamSunGuard), nameof(Prefix));
            var finalizer = new HarmonyMethod(typeof(BodyCamSunGuard), nameof(Finalizer));
            int patched = 0;
            foreach (var name in SunSteps)
            {
                // Only a parameterless method declared on the type itself; a missing step is
                // skipped and the other is still patched.
                var method = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes);
                if (method == null)
                {
                    Plugin.Log.LogWarning($"OpenBodyCams no longer has BodyCamComponent.{name}(), so that step is not guarded against a sun with no indirect light. It may have added the null check itself; if the picture still freezes on Galetry in October, this needs pointing at wherever it moved.");
                    continue;
                }
                Plugin.HarmonyInstance.Patch(method, prefix: prefix, finalizer: finalizer);
                patched++;
            }

            // Success is logged only when both steps are patched; a partial patch has already
            // warned above.
            if (patched == SunSteps.Length)
            {
                Plugin.Log.LogInfo("OpenBodyCams can no longer freeze the picture on a moon whose sun has no indirect light.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not guard OpenBodyCams, so on a moon whose sun has no indirect light - Galetry, in October - the picture can still freeze: {e.Message}");
        }
    }

    /// <summary>
    /// Fills the empty indirect sun slot with the direct light before a guarded step; logged once.
    /// </summary>
    private static void Prefix()
    {
        try
        {
            if (!Cfg.GuardBodyCamSunlight.Value) return;

            var tod = TimeOfDay.Instance;
            // Acts only when the indirect slot is empty and a direct light exists; a present
            // indirect light is never replaced.
            if (tod == null || tod.sunDirect == null || tod.sunIndirect != null) return;

            displaced = tod.sunIndirect;
            tod.sunIndirect = tod.sunDirect;
            // Set only after the swap, so Finalizer undoes only what this call changed.
            filled = true;

            if (!reported)
            {
                reported = true;
                var level = StartOfRound.Instance?.currentLevel;
                Plugin.Log.LogInfo($"The sun on {(level != null ? level.PlanetName : "this moon")} has no indirect light, which OpenBodyCams would throw on every frame; its direct light stands in while the body cam renders. Said once a session.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Could not check the sun for the body cam: {e.Message}");
        }
    }

    /// <summary>
    /// Runs after the step however it ended, and puts the slot back only if Prefix filled it.
    /// </summary>
    private static void Finalizer()
    {
        // Cleared before restoring, so a failed restore is not retried on the next step. With no
        // __exception parameter, an exception from the step still propagates.
        if (!filled) return;
        filled = false;
        try
        {
            var tod = TimeOfDay.Instance;
            if (tod != null) tod.sunIndirect = displaced;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Could not empty the indirect sun slot again: {e.Message}");
        }
        // Cleared whether or not the restore succeeded.
        displaced = null;
    }
}
