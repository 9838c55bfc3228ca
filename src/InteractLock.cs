using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DraneNex;

internal static class InteractLock
{
    private static bool applied;
    /// <summary>
    /// Starts far in the past so the first report is never held back.
    /// </summary>
    private static float lastReport = -99f;
    /// <summary>
    /// Makes the stranded-flag message log once per run, however often the flag is cleared.
    /// </summary>
    private static bool reportedStrandedFlag;

    // A kill animation that started and whose death never followed, so the
    // player's whole movement and interact state stays set.
    // Release only after it has been stuck this long, since the animation
    // can be genuinely mid-run.
    private const float AbandonedAfter = 15f;
    private static EnemyAI stuckWith;
    private static float stuckSince;

    // When the hold with nothing blocking it was first seen. 0 reads as
    // "not counting".
    private static float holdingSince;

    internal static void Apply()
    {
        // Patching a second time would attach every prefix and postfix twice.
        if (applied) return;
        applied = true;

        // A failure here leaves earlier patches in place. Because applied is already true, there
        // is no retry.
        try
        {
            Plugin.HarmonyInstance.Patch(
                AccessTools.Method(typeof(PlayerControllerB), "Interact_performed"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(InteractLock), nameof(BeforeInteract))));

            Plugin.HarmonyInstance.Patch(
                AccessTools.Method(typeof(PlayerControllerB), "ClickHoldInteraction"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(InteractLock), nameof(AfterHold))));

            Plugin.HarmonyInstance.Patch(
                AccessTools.Method(typeof(PlayerControllerB), "Update"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(InteractLock), nameof(ClearStrandedFlag))));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not hook the interact key, so a refused press will not say why it was refused: " + ex.Message);
        }
    }

    // The interact key has no feedback of its own: pressing it while something
    // is blocking it just does nothing, which looks exactly like lag. The
    // held item is included because an item in use is a common way of
    // swallowing input.
    private static void BeforeInteract(PlayerControllerB __instance, InputAction.CallbackContext context)
    {
        try
        {
            // Only the performed phase of the key press is examined.
            if (!Cfg.ReportInteractLocks.Value || !context.performed) return;
            // Only the locally owned, controlled player is checked.
            if (!__instance.IsOwner || !__instance.isPlayerControlled) return;

            // A dead player cannot interact at all.
            if (__instance.isPlayerDead) return;

            List<string> blockers = Blockers(__instance);
            // A press with nothing blocking it writes nothing.
            if (blockers.Count == 0) return;

            GrabbableObject held = __instance.currentlyHeldObjectServer;
            Report("Interact was refused. Blocked by: " + string.Join(", ", blockers)
                + ". Holding: " + (held == null ? "nothing" : held.itemProperties.itemName) + ".");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not check why interact was refused: " + ex);
        }
    }

    // What can stop an interact press. The last three only block part of it:
    // pickup and item slots, or triggers.
    private static List<string> Blockers(PlayerControllerB player)
    {
        List<string> found = new List<string>();
        if (player.inSpecialMenu) found.Add("inSpecialMenu");
        if (player.isGrabbingObjectAnimation) found.Add("isGrabbingObjectAnimation");
        if (player.isTypingChat) found.Add("isTypingChat");
        if (player.inTerminalMenu) found.Add("inTerminalMenu");
        if (player.throwingObject) found.Add("throwingObject");
        if (player.IsInspectingItem) found.Add("IsInspectingItem");
        if (player.inAnimationWithEnemy != null) found.Add("inAnimationWithEnemy");
        if (player.jetpackControls) found.Add("jetpackControls");
        if (player.disablingJetpackControls) found.Add("disablingJetpackControls");
        if (StartOfRound.Instance != null && StartOfRound.Instance.suckingPlayersOutOfShip) found.Add("suckingPlayersOutOfShip");
        if (player.activatingItem) found.Add("activatingItem (pickup and slots only)");
        if (player.waitingToDropItem) found.Add("waitingToDropItem (pickup and slots only)");
        // Climbing a ladder sets this flag without counting as a blocker.
        if (player.inSpecialInteractAnimation && !player.isClimbingLadder) found.Add("inSpecialInteractAnimation (triggers only)");
        return found;
    }

    // A hold that is refused, or that keeps running without filling.
    private static void AfterHold(PlayerControllerB __instance)
    {
        try
        {
            if (!Cfg.ReportInteractLocks.Value) return;
            if (!__instance.IsOwner || __instance.isPlayerDead)
            {
                // Resetting holdingSince here means the next valid hold starts timing afresh.
                holdingSince = 0;
                return;
            }

            InteractTrigger trigger = __instance.hoveringOverTrigger;
            if (!__instance.isHoldingInteract || trigger == null || !trigger.holdInteraction)
            {
                holdingSince = 0;
                return;
            }

            List<string> blockers = HoldBlockers(__instance, trigger);
            if (blockers.Count > 0)
            {
                holdingSince = 0;
                Report("Hold-to-interact on '" + trigger.name + "' was refused. Blocked by: "
                    + string.Join(", ", blockers) + ".");
                return;
            }

            // With nothing blocking it, the fill keeps accumulating until it
            // reaches 'timeToHold'. Timed from the first sample rather than the
            // key-down, because isHoldingInteract is already set by the time
            // this runs. A slowed fill is allowed several times that deadline
            // before it is called out.
            if (holdingSince == 0)
            {
                // The first sample only starts the clock.
                holdingSince = Time.realtimeSinceStartup;
                return;
            }

            // For example, a timeToHold of 1.5 allows 7s before the fill is called out. The 0.1
            // floor gives at least 1.4s.
            float holdTime = Mathf.Max(trigger.timeToHold, 0.1f);
            if (Time.realtimeSinceStartup - holdingSince < holdTime * 4 + 1f) return;

            // Repeats every two seconds through Report while the fill stays stuck.
            Report("Hold-to-interact on '" + trigger.name + "' is not filling. timeToHold "
                + trigger.timeToHold.ToString("0.##") + ", timeToHoldSpeedMultiplier "
                + trigger.timeToHoldSpeedMultiplier.ToString("0.####") + ", fill "
                + HUDManager.Instance.holdFillAmount.ToString("0.##")
                + ". A multiplier well under 1 is the Stoptime Watch's doing and compounds with every use.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not check why a hold interaction was refused: " + ex);
        }
    }

    // What can stop a hold-to-interact trigger from filling.
    private static List<string> HoldBlockers(PlayerControllerB player, InteractTrigger trigger)
    {
        List<string> found = new List<string>();
        if (!trigger.interactable) found.Add("trigger.interactable is false");
        if (!trigger.gameObject.activeInHierarchy) found.Add("trigger is inactive");
        if (trigger.currentCooldownValue > 0f) found.Add("trigger.currentCooldownValue");
        if (player.isHoldingObject && !trigger.oneHandedItemAllowed) found.Add("holding an item this trigger does not allow");
        if (player.twoHanded && !trigger.twoHandedItemAllowed) found.Add("twoHanded");
        if (player.isGrabbingObjectAnimation) found.Add("isGrabbingObjectAnimation");
        if (player.isTypingChat) found.Add("isTypingChat");
        if (player.inSpecialInteractAnimation && !trigger.allowUseWhileInAnimation) found.Add("inSpecialInteractAnimation");
        if (player.throwingObject) found.Add("throwingObject");
        return found;
    }

    /// <summary>
    /// Runs every frame for the owner, from the Update postfix.
    /// </summary>
    private static void ClearAbandonedKill(PlayerControllerB player)
    {
        try
        {
            if (!Cfg.ClearStuckEnemyAnimation.Value) return;

            EnemyAI enemy = player.inAnimationWithEnemy;
            // With no animation, or a dead player, there is nothing held and the timer is cleared.
            if (enemy == null || player.isPlayerDead)
            {
                stuckWith = null;
                stuckSince = 0;
                return;
            }

            string reason = null;
            if (enemy.isEnemyDead)
            {
                // The enemy's death is the one thing that is allowed to let
                // this go when the player is somehow still standing.
                reason = "the enemy died mid-animation";
            }
            else if (!ReferenceEquals(stuckWith, enemy))
            {
                stuckWith = enemy;
                stuckSince = Time.realtimeSinceStartup;
            }
            else if (Time.realtimeSinceStartup - stuckSince > AbandonedAfter)
            {
                reason = "it has been " + AbandonedAfter.ToString("0") + "s and the player is still alive";
            }

            if (reason == null) return;

            // Clearing the reference is what lifts the interact block.
            player.inAnimationWithEnemy = null;
            stuckWith = null;
            stuckSince = 0;
            Report("Released a kill animation that never finished (" + reason + "). "
                + "Interact was blocked by inAnimationWithEnemy. This happens when something stops the death the animation was waiting for - god mode is the usual cause.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not check for an abandoned kill animation: " + ex);
        }
    }

    // The locks below fire every frame while their condition holds, so lines
    // are kept at least two seconds apart.
    private static void Report(string message)
    {
        // One throttle is shared by every message, so one kind can hold back another for two
        // seconds.
        if (Time.realtimeSinceStartup - lastReport < 2f) return;
        lastReport = Time.realtimeSinceStartup;
        Plugin.Log.LogWarning(message);
    }

    private static void ClearStrandedFlag(PlayerControllerB __instance)
    {
        // Kept outside the 'activatingItem' gate below, since this has to run
        // even on a frame where that gate returns early.
        if (__instance.IsOwner) ClearAbandonedKill(__instance);

        try
        {
            if (!Cfg.ClearStuckActivation.Value) return;

            if (!__instance.IsOwner || !__instance.activatingItem) return;

            // 'activatingItem' with nothing in hand is a lock no item will
            // ever release.
            if (__instance.currentlyHeldObjectServer != null) return;

            __instance.activatingItem = false;

            // Once per run.
            if (reportedStrandedFlag) return;
            reportedStrandedFlag = true;
            Plugin.Log.LogInfo("Cleared an interact lock that was left set with an empty hand. If this keeps happening, something is destroying an item while it is being used.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not check the interact lock: " + ex);
        }
    }
}
