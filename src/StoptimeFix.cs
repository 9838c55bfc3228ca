using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// Puts the Stoptime Watch's movement speed back when its slowdown ends, and returns every interact
/// trigger the slowdown scaled to the hold speed it had before.
/// </summary>
internal static class StoptimeFix
{
    private const string EffectTypeName = "CodeRebirth.src.MiscScripts.SlowDownEffect";

    private static bool applied;
    /// <summary>
    /// Only one correction is pending at a time. It is cleared when the correction runs or when
    /// queuing it fails.
    /// </summary>
    private static bool correcting;

    //Per-trigger hold speed recorded before SlowTrigger touches it.
    private static readonly Dictionary<InteractTrigger, float> HoldSpeeds = new();

    internal static void Apply()
    {
        if (applied) return;
        applied = true;

        try
        {
            var effect = AccessTools.TypeByName(EffectTypeName);
            if (effect == null) return; //not installed; nothing to touch

            // All three methods are resolved before any is patched, so a missing method leaves
            // none of them patched.
            var slowdown = Method(effect, "DoSlowdownEffect", typeof(float), typeof(float));
            var slow = Method(effect, "SlowTrigger", typeof(InteractTrigger));
            var reset = Method(effect, "ResetSlowTrigger", typeof(InteractTrigger));

            Plugin.HarmonyInstance.Patch(slowdown,
                postfix: new HarmonyMethod(typeof(StoptimeFix), nameof(AfterSlowdownStarts)));
            Plugin.HarmonyInstance.Patch(slow,
                prefix: new HarmonyMethod(typeof(StoptimeFix), nameof(BeforeTriggerScaled)));
            Plugin.HarmonyInstance.Patch(reset,
                postfix: new HarmonyMethod(typeof(StoptimeFix), nameof(AfterTriggerReset)));

            Plugin.Log.LogInfo("The Stoptime Watch no longer leaves movement speed behind.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                "Could not patch the Stoptime Watch, so every use will leave the player about " +
                $"four per cent faster for the rest of the session: {e.Message}");
        }
    }

    private static System.Reflection.MethodInfo Method(Type type, string name, params Type[] parameters)
    {
        return AccessTools.Method(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);
    }

    /// <summary>Logs the speed the effect started from and queues the correction for when it ends.</summary>
    private static void AfterSlowdownStarts(float timeScale)
    {
        try
        {
            if (!Cfg.FixStoptimeWatch.Value) return;

            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return; //no round is running; nothing to correct

            //A slowdown already being corrected: this one is left alone.
            if (correcting)
            {
                Plugin.Log.LogWarning(
                    "A second slowdown started while the first was still running, so this one's movement speed is " +
                    "left to CodeRebirth. Expect to be slightly faster afterwards.");
                return;
            }

            // Only a scale strictly between 0 and 1 counts as a slowdown to correct.
            if (timeScale <= 0f || timeScale >= 1f) return;

            correcting = true;
            // Used only for the log. With movementSpeed 2 and timeScale 0.5: 2 × 0.5 × 0.8 = 0.8.
            float before = player.movementSpeed * timeScale * 0.8f;
            Plugin.Log.LogDebug($"Stoptime Watch used: timescale {timeScale:0.##}, movement speed " +
                $"was {before:0.###}.");

            //A static helper has no MonoBehaviour of its own: the plugin instance is the runner.
            Plugin.Instance.StartCoroutine(CorrectWhenEffectEnds(player, timeScale, before));
        }
        catch (Exception e)
        {
            correcting = false;
            Plugin.Log.LogError($"Could not queue the Stoptime Watch's speed correction: {e}");
        }
    }

    /// <summary>
    /// Waits until Time.timeScale is back to 0.99 or more, for at most 18000 frames, which is about
    /// five minutes at 60 frames a second.
    /// </summary>
    private static IEnumerator CorrectWhenEffectEnds(PlayerControllerB player, float timeScale, float before)
    {
        //Bounded, so a time scale that never comes back can never strand this forever.
        for (int guard = 18000; guard > 0 && Time.timeScale < 0.99f; guard--)
            yield return null;
        yield return null; //one frame of margin

        // Cleared before Correct, so a new slowdown can be queued even if the correction fails.
        correcting = false;
        Correct(player, timeScale, before);
    }

    private static void Correct(PlayerControllerB player, float timeScale, float before)
    {
        try
        {
            // Runs before the player check, so triggers are returned even when the player is gone.
            RestoreHoldSpeeds();

            if (player == null) return; //left the session mid-effect; nothing to do

            float after = player.movementSpeed;
            // Uses the timeScale captured when the slowdown started. With 0.5 the factor is 6 ×
            // 0.5 × 0.8 = 2.4, so a speed of 2 becomes 4.8.
            player.movementSpeed *= 6f * timeScale * 0.8f;
            Plugin.Log.LogDebug($"Stoptime Watch ended: movement speed was {before:0.###}, " +
                $"CodeRebirth left {after:0.###}, corrected to {player.movementSpeed:0.###}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not correct the Stoptime Watch's movement speed, so it is left as CodeRebirth set it: {e}");
        }
    }

    /// <summary>Records each trigger's value before SlowTrigger multiplies it, once per pair.</summary>
    private static void BeforeTriggerScaled(InteractTrigger trigger)
    {
        try
        {
            if (!Cfg.FixStoptimeWatch.Value || trigger == null) return;

            //First write wins: a trigger scaled a second time before its own reset must still
            //return to the unscaled value.
            if (!HoldSpeeds.ContainsKey(trigger)) HoldSpeeds[trigger] = trigger.timeToHoldSpeedMultiplier;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not record an interact trigger's hold speed: {e}");
        }
    }

    /// <summary>Returns the trigger to the value it had before the watch touched it.</summary>
    private static void AfterTriggerReset(InteractTrigger trigger)
    {
        try
        {
            if (!Cfg.FixStoptimeWatch.Value || trigger == null) return;
            if (!HoldSpeeds.TryGetValue(trigger, out var before)) return;

            trigger.timeToHoldSpeedMultiplier = before;
            // Removed so that a later restore of every trigger cannot write this stale value back.
            HoldSpeeds.Remove(trigger);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not restore an interact trigger's hold speed: {e}");
        }
    }

    private static void RestoreHoldSpeeds()
    {
        // HoldSpeeds is shared by every effect. Unity's == reports a destroyed trigger as null, so
        // the check below skips it.
        foreach (var pair in HoldSpeeds)
        {
            //A trigger destroyed mid-effect is skipped.
            if (pair.Key == null) continue;
            pair.Key.timeToHoldSpeedMultiplier = pair.Value;
        }
        // Cleared after restoring, so the next slowdown records fresh values.
        HoldSpeeds.Clear();
    }
}
