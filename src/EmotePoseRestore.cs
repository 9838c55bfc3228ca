/*
 * Records which of the player's item holders each carried item is parented to, and the local pose
 * of the controller's mapped bones, when a TooManyEmotes emote starts. When it stops, it puts both
 * back and re-drives the hold animation. Apply finds the controller's members by reflection and
 * patches PerformEmote and SyncWithEmoteController with BeforeStart and AfterStart, and
 * StopPerformingEmote with AfterStop. The snapshot lives in Saved, keyed by controller instance:
 * BeforeStart creates it with the items, and AfterStart adds the bones or drops it if no emote is
 * running. AfterStop removes it and hands it to Rehome, Unpose and ReplayHold in that order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// Puts a held item back in the hand it was in, undoes the pose an emote left behind and
/// replays the game's hold animation once a TooManyEmotes emote ends.
/// </summary>
internal static class EmotePoseRestore
{
    private const string ControllerTypeName = "TooManyEmotes.EmoteControllerPlayer";
    private const string BaseTypeName = "TooManyEmotes.EmoteController";
    private const string EmoteTypeName = "TooManyEmotes.UnlockableEmote";

    /// <summary>
    /// applied makes Apply's body run once per session; reported limits the diagnostic line in
    /// ReplayHold to the first emote end that finds a held item.
    /// </summary>
    private static bool applied;
    private static bool reported;
    /// <summary>
    /// Filled by Apply and read by the patch methods. Patches are only installed when boneMap,
    /// performing and owner are non-null; armBoneMap and setGrabBools may stay null and are checked
    /// where used.
    /// </summary>
    private static FieldInfo boneMap;
    private static FieldInfo armBoneMap;
    private static FieldInfo performing;
    private static FieldInfo owner;
    private static MethodInfo setGrabBools;

    /// <summary>
    /// applied is set before the config check, so if RestorePoseAfterEmote is off on the first
    /// call, later calls do nothing even after the setting changes.
    /// </summary>
    internal static void Apply()
    {
        if (applied) return;
        applied = true;

        if (!Cfg.RestorePoseAfterEmote.Value) return;

        try
        {
            Type controller = AccessTools.TypeByName(ControllerTypeName);
            // Without the controller type TooManyEmotes is treated as absent, and nothing is
            // logged.
            if (controller == null) return;

            Type baseType = AccessTools.TypeByName(BaseTypeName);
            Type emoteType = AccessTools.TypeByName(EmoteTypeName);

            boneMap = baseType == null ? null : AccessTools.Field(baseType, "boneMap");
            armBoneMap = AccessTools.Field(controller, "boneMapLocalPlayerArms");
            performing = baseType == null ? null : AccessTools.Field(baseType, "isPerformingEmote");
            owner = AccessTools.Field(controller, "playerController");
            setGrabBools = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool", new[] { typeof(bool), typeof(GrabbableObject) });

            // The exact parameter lists are required, so a changed signature yields null here
            // rather than a different overload.
            MethodInfo perform = emoteType == null ? null : AccessTools.Method(controller, "PerformEmote", new[] { emoteType, typeof(int), typeof(bool) });
            MethodInfo sync = baseType == null ? null : AccessTools.Method(controller, "SyncWithEmoteController", new[] { baseType, typeof(int) });
            MethodInfo stop = AccessTools.Method(controller, "StopPerformingEmote", Type.EmptyTypes);

            // The sync method and the arms map are not required: without sync only PerformEmote is
            // hooked, and without the arms map only boneMap is recorded.
            if (boneMap == null || performing == null || owner == null || perform == null || stop == null)
            {
                Plugin.Log.LogWarning("TooManyEmotes is installed but its emote controller no longer has what this reads (boneMap, isPerformingEmote, playerController, PerformEmote, StopPerformingEmote), so a held item will still sit wrong after an emote until it is dropped. Its code has changed.");
                return;
            }

            var beforeStart = new HarmonyMethod(typeof(EmotePoseRestore), nameof(BeforeStart));
            var afterStart = new HarmonyMethod(typeof(EmotePoseRestore), nameof(AfterStart));
            var afterStop = new HarmonyMethod(typeof(EmotePoseRestore), nameof(AfterStop));

            // The same prefix and postfix go on both ways an emote can start, so a synced emote is
            // recorded like a self-started one.
            Plugin.HarmonyInstance.Patch(perform, prefix: beforeStart, postfix: afterStart);
            if (sync != null) Plugin.HarmonyInstance.Patch(sync, prefix: beforeStart, postfix: afterStart);
            Plugin.HarmonyInstance.Patch(stop, postfix: afterStop);

            Plugin.Log.LogInfo("A held item goes back to the hand it was in when a TooManyEmotes emote ends, with the pose the emote changed and the game's hold animation" + (armBoneMap == null ? ". The first-person arms map was not found." : "."));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not hook TooManyEmotes, so a held item will still sit wrong after an emote until it is dropped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Prefix, so the items are recorded before the original method runs. Only items parented to
    /// this player's localItemHolder or serverItemHolder are kept.
    /// </summary>
    private static void BeforeStart(object __instance)
    {
        try
        {
            // An existing snapshot is kept, so if a second emote starts before the first stopped,
            // the state from before the first is the one restored.
            if (__instance == null || Saved.TryGetValue(__instance, out _)) return;

            var player = owner.GetValue(__instance) as PlayerControllerB;
            if (player == null) return;

            var before = new Before();
            // The held item may also sit in ItemSlots and then is recorded twice; Rehome skips the
            // second copy because the first already put it back.
            foreach (GrabbableObject item in Slots(player))
            {
                if (item == null || item.parentObject == null) continue;
                if (item.parentObject == player.localItemHolder || item.parentObject == player.serverItemHolder)
                {
                    before.Items.Add(new Carried { Item = item, Holder = item.parentObject });
                }
            }

            Saved.Add(__instance, before);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not record what a player was carrying before an emote: " + ex.Message);
        }
    }

    /// <summary>
    /// Postfix: reads isPerformingEmote after the original ran, and if no emote is running discards
    /// the snapshot so a later stop has nothing stale to restore.
    /// </summary>
    private static void AfterStart(object __instance)
    {
        try
        {
            if (__instance == null || !Saved.TryGetValue(__instance, out Before before)) return;

            if (!(performing.GetValue(__instance) is bool isPerforming) || !isPerforming)
            {
                Saved.Remove(__instance);
                return;
            }

            // Bones are captured once per snapshot, so a second start keeps the pose recorded at
            // the first.
            if (before.Bones.Count > 0) return;

            // These are the values right after the emote started; the arms map adds its bones to
            // the same list.
            Record(boneMap.GetValue(__instance), before.Bones);
            if (armBoneMap != null) Record(armBoneMap.GetValue(__instance), before.Bones);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not record a player's pose before an emote: " + ex.Message);
        }
    }

    /// <summary>
    /// Records each value transform of the map; a null map or one of any other type adds nothing,
    /// and null transforms are skipped.
    /// </summary>
    private static void Record(object map, List<Pose> into)
    {
        var bones = map as IDictionary<Transform, Transform>;
        if (bones == null) return;

        foreach (Transform bone in bones.Values)
        {
            if (bone == null) continue;
            into.Add(new Pose { Bone = bone, Position = bone.localPosition, Rotation = bone.localRotation });
        }
    }

    /// <summary>
    /// The snapshot is removed first so the next emote gets a fresh one. The three restore steps
    /// run even without a snapshot: Rehome and Unpose then return 0 and ReplayHold still re-drives
    /// the hold animation.
    /// </summary>
    private static void AfterStop(object __instance)
    {
        if (__instance == null) return;

        Before before = null;
        try
        {
            if (Saved.TryGetValue(__instance, out before)) Saved.Remove(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not read what a player was carrying before an emote: " + ex.Message);
        }

        // A failed owner read gives null, which makes Rehome and ReplayHold return early.
        PlayerControllerB player = Player(__instance);
        int moved = Rehome(player, before);
        int bones = Unpose(before);

        try
        {
            ReplayHold(player, moved, bones);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not put a held item back in the hand after an emote, so it will sit wrong until it is dropped: " + ex.Message);
        }
    }

    private static PlayerControllerB Player(object controller)
    {
        try
        {
            return owner?.GetValue(controller) as PlayerControllerB;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The count it returns is used only in the one-time log line.
    /// </summary>
    private static int Rehome(PlayerControllerB player, Before before)
    {
        if (player == null || before == null) return 0;

        int moved = 0;
        try
        {
            foreach (Carried carried in before.Items)
            {
                GrabbableObject item = carried.Item;
                if (item == null || carried.Holder == null || item.parentObject == carried.Holder) continue;
                // Only a swap between this player's two holders is undone: recorded on
                // localItemHolder and now on serverItemHolder sets parentObject back to
                // localItemHolder, and moved becomes 1. An item parented anywhere else is left
                // where it is.
                if (item.parentObject == player.localItemHolder || item.parentObject == player.serverItemHolder)
                {
                    item.parentObject = carried.Holder;
                    moved++;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not put a held item back in the hand after an emote: " + ex.Message);
        }

        return moved;
    }

    /// <summary>
    /// Skips bones destroyed since the start; an exception stops the loop and the count so far is
    /// returned.
    /// </summary>
    private static int Unpose(Before before)
    {
        if (before == null) return 0;

        int restored = 0;
        try
        {
            foreach (Pose pose in before.Bones)
            {
                if (pose.Bone == null) continue;
                pose.Bone.localPosition = pose.Position;
                pose.Bone.localRotation = pose.Rotation;
                restored++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not restore a player's pose after an emote: " + ex.Message);
        }

        return restored;
    }

    /// <summary>
    /// Needs both a held item and a body animator, or nothing is set.
    /// </summary>
    private static void ReplayHold(PlayerControllerB player, int moved, int bones)
    {
        if (player == null) return;

        GrabbableObject held = player.currentlyHeldObjectServer;
        Animator animator = player.playerBodyAnimator;
        if (held == null || animator == null) return;

        if (!reported)
        {
            reported = true;
            Plugin.Log.LogInfo("First emote ended with " + Name(held) + " in " + (player.IsOwner ? "your" : player.playerUsername + "'s") + " hands: " + moved + " item(s) put back on " + Holder(player, held) + ", " + bones + " bone(s) unposed, holding layers at " + Weights(animator) + ", isHoldingObject " + player.isHoldingObject + ".");
        }

        Item properties = held.itemProperties;
        // The two-handed trigger fires only for items whose properties ask for it;
        // SwitchHoldAnimation fires in every case.
        player.isHoldingObject = true;
        if (properties != null)
        {
            player.twoHanded = properties.twoHanded;
            player.twoHandedAnimation = properties.twoHandedAnimation;
        }

        animator.ResetTrigger("Throw");
        animator.SetBool("cancelHolding", false);
        animator.SetBool("GrabValidated", true);
        // If the method was not found, this call is skipped and only the animator values are set.
        setGrabBools?.Invoke(player, new object[] { true, held });

        if (properties != null && properties.twoHandedAnimation)
        {
            animator.ResetTrigger("SwitchHoldAnimationTwoHanded");
            animator.SetTrigger("SwitchHoldAnimationTwoHanded");
        }

        animator.ResetTrigger("SwitchHoldAnimation");
        animator.SetTrigger("SwitchHoldAnimation");
    }

    /// <summary>
    /// Yields every inventory slot, then ItemOnlySlot and currentlyHeldObjectServer, nulls
    /// included; callers skip nulls.
    /// </summary>
    private static IEnumerable<GrabbableObject> Slots(PlayerControllerB player)
    {
        if (player.ItemSlots != null)
        {
            foreach (GrabbableObject item in player.ItemSlots) yield return item;
        }

        yield return player.ItemOnlySlot;
        yield return player.currentlyHeldObjectServer;
    }

    private static string Name(GrabbableObject item)
    {
        Item properties = item.itemProperties;
        if (properties != null && !string.IsNullOrEmpty(properties.itemName)) return properties.itemName;
        return item.name;
    }

    private static string Holder(PlayerControllerB player, GrabbableObject item)
    {
        if (item.parentObject == null) return "nothing";
        if (item.parentObject == player.localItemHolder) return "the first-person arms";
        if (item.parentObject == player.serverItemHolder) return "the body";
        return item.parentObject.name;
    }

    /// <summary>
    /// Example: "HoldingItemsRightHand 1.00, HoldingItemsBothHands missing" when GetLayerIndex
    /// returns -1 for the second layer.
    /// </summary>
    private static string Weights(Animator animator)
    {
        string text = string.Empty;
        foreach (string layer in HoldLayers)
        {
            int index = animator.GetLayerIndex(layer);
            text = text + (text.Length > 0 ? ", " : string.Empty) + layer + " " + (index < 0 ? "missing" : animator.GetLayerWeight(index).ToString("0.00"));
        }

        return text;
    }

    private static readonly string[] HoldLayers = { "HoldingItemsRightHand", "HoldingItemsBothHands" };

    /// <summary>
    /// ConditionalWeakTable keeps a snapshot only while its controller is alive, so one whose stop
    /// is never seen is collected with it.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Before> Saved = new ConditionalWeakTable<object, Before>();

    private sealed class Pose
    {
        public Transform Bone;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    private sealed class Carried
    {
        public GrabbableObject Item;
        public Transform Holder;
    }

    /// <summary>
    /// The snapshot for one controller: items from BeforeStart, bones from AfterStart.
    /// </summary>
    private sealed class Before
    {
        public readonly List<Carried> Items = new List<Carried>();
        public readonly List<Pose> Bones = new List<Pose>();
    }
}
