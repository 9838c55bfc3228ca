using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    /// <summary>
    /// Lets the EZ Bake Oven hit enemies inside its baking region that its own trigger missed.
    /// </summary>
    internal static class EazyBakeReach
    {
        private const string OvenTypeName = "CodeRebirth.src.Content.Items.EazyBake";
        private const string RegionTypeName = "CodeRebirth.src.Content.Items.EzBakeBakingRegion";
        /// <summary>
        /// Used as HitEnemy's hit id for every hit made here.
        /// </summary>
        private const int OvenHitId = 745737;
        private static bool applied;
        private static bool explained;
        private static Type regionType;
        private static bool regionTypeResolved;
        /// <summary>
        /// OverlapBoxNonAlloc fills at most these 64 slots, so colliders past that in a crowded
        /// region are not seen.
        /// </summary>
        private static readonly Collider[] Overlapping = new Collider[64];
        private static readonly List<EnemyAI> Found = new List<EnemyAI>();
        /// <summary>
        /// Cached per oven, including a null result, so the child search runs once per oven.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, Collider> Regions = new Dictionary<GrabbableObject, Collider>();

        internal static void Apply()
        {
            if (applied)
                return;
            // This is set before the try, so a failed patch is never retried.
            applied = true;

            try
            {
                var oven = AccessTools.TypeByName(OvenTypeName);
                if (oven == null)
                    return; // CodeRebirth not installed

                var tick = AccessTools.Method(oven, "Update");
                if (tick == null)
                    throw new MissingMethodException(OvenTypeName, "Update");

                Plugin.HarmonyInstance.Patch(tick,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(EazyBakeReach), nameof(BeforeTick))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EazyBakeReach), nameof(AfterTick))));
                Plugin.Log.LogInfo("The EZ Bake Oven now reaches enemies its own trigger missed.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch the EZ Bake Oven, so it keeps whatever reach CodeRebirth gave it: " + e.Message);
            }
        }

        /// <summary>
        /// Records the damage timer before the tick, so the postfix can tell whether the oven
        /// damaged this tick. If it did nothing, we also do nothing, so the oven's own cadence
        /// and guards are never duplicated.
        /// </summary>
        private static void BeforeTick(float ___timeSinceLastDamage, out float __state)
            => __state = ___timeSinceLastDamage;

        /// <summary>
        /// Harmony injects the oven's fields by their ___ names. Their values are read after the
        /// original tick has run.
        /// </summary>
        private static void AfterTick(
            GrabbableObject __instance,
            float ___timeSinceLastDamage,
            List<Collider> ___collidersInside,
            List<EnemyAI> ___hitEnemies,
            PlayerControllerB ___playerWhoToggledOn,
            float __state)
        {
            try
            {
                if (!Cfg.FixEazyBakeReach.Value)
                    return;

                // It only fires when the interval elapsed, so an unchanged value
                // means this tick did no damage: a cooldown, switched off, or died.
                if (___timeSinceLastDamage == __state)
                    return;
                if (!__instance.isBeingUsed)
                    return;
                if (___hitEnemies.Count > 0)
                    return; // trigger volume reported something, so nothing was missing

                var region = RegionOf(__instance);
                if (region == null)
                    return; // renamed or removed in a version we have not tested

                Found.Clear();
                Collect(region, __instance.transform.position);
                if (Found.Count == 0)
                    return;

                // Runs before the hits, so the log counts the enemies about to be hit.
                Explain(___collidersInside, __instance.transform.position);
                foreach (var enemy in Found)
                {
                    // Only the owner applies the explosion push.
                    if (enemy.IsOwner)
                        enemy.HitFromExplosion(4f);

                    // Last, so the push is already queued when death lands.
                    enemy.HitEnemy(1, ___playerWhoToggledOn, false, OvenHitId);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Could not extend the EZ Bake Oven's reach this tick: " + e); }
        }

        /// <summary>
        /// Everything the region's own box covers, so the reach stays exactly
        /// what the item was built to be.
        /// </summary>
        private static void Collect(Collider region, Vector3 oven)
        {
            var bounds = region.bounds;
            // extents is half the size, as OverlapBox expects. Bounds are world-aligned, so a
            // rotated region's box reaches a little past its corners. All layers and triggers are
            // included, so enemies present only as trigger colliders are found.
            var count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Overlapping,
                Quaternion.identity, ~0, QueryTriggerInteraction.Collide);

            for (var i = 0; i < count; i++)
            {
                var hit = Overlapping[i];
                if (hit == null)
                    continue;

                var detect = hit.GetComponentInParent<EnemyAICollisionDetect>();
                if (detect == null || detect.mainScript == null)
                    continue;

                var enemy = detect.mainScript;
                // An enemy with several colliders in the box is hit once.
                if (enemy.isEnemyDead || Found.Contains(enemy))
                    continue;

                // Non-trigger only, so a shield or a doorway cannot cook
                // something walled off.
                if (Physics.Linecast(oven, hit.bounds.center, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                    continue;

                Found.Add(enemy);
            }
        }

        /// <summary>
        /// Logs once why the oven's own detection missed, the first time it happens.
        /// </summary>
        private static void Explain(List<Collider> collidersInside, Vector3 oven)
        {
            if (explained)
                return;
            explained = true;

            var enemyShaped = 0;
            var carryHittable = 0;
            var blocked = 0;
            foreach (var col in collidersInside)
            {
                if (col == null || col.GetComponentInParent<EnemyAICollisionDetect>() == null)
                    continue;
                enemyShaped++;
                if (col.GetComponent<IHittable>() != null)
                    carryHittable++;
                // Triggers count here, unlike in Collect, so this reports what a trigger-inclusive
                // line test would hit.
                if (Physics.Linecast(col.transform.position, oven,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Collide))
                    blocked++;
            }

            // The first matching reason wins, checked in the order the counts were gathered.
            var reason = enemyShaped == 0
                ? "its trigger volume never reported an enemy collider at all, which points at the physics layer the baking region is on"
                : carryHittable == 0
                    ? "the enemy colliders it saw carry no IHittable of their own, so its GetComponent lookup found nothing to hit"
                    : blocked > 0
                        ? "its line-of-sight test was blocked, which is what asking for QueryTriggerInteraction.Collide does when any trigger is in the way"
                        : "its own tick found nothing for a reason this check cannot name";

            Plugin.Log.LogInfo($"EZ Bake Oven: hit {Found.Count} enemy(ies) its own detection missed. "
                + $"It saw {collidersInside.Count} collider(s), {enemyShaped} of "
                + $"them an enemy's, {carryHittable} with an IHittable, {blocked} "
                + $"blocked by line of sight - {reason}.");
        }

        private static Collider RegionOf(GrabbableObject oven)
        {
            // A cached null returns null too, so an oven without a region is not searched again
            // until the cache clears.
            if (Regions.TryGetValue(oven, out var cached))
                return cached;

            Collider found = null;

            // Resolved by name, so no assembly reference is needed.
            if (!regionTypeResolved)
            {
                // Resolved once. A missing type stays null for the session.
                regionTypeResolved = true;
                regionType = AccessTools.TypeByName(RegionTypeName);
            }
            if (regionType != null)
            {
                var region = oven.GetComponentInChildren(regionType);
                if (region != null)
                    found = region.GetComponent<Collider>();
            }

            // Fall back to any trigger volume on the oven, so a renamed region
            // degrades to the item's own reach rather than to nothing.
            if (found == null)
            {
                foreach (var col in oven.GetComponentsInChildren<Collider>())
                {
                    if (col.isTrigger)
                    {
                        found = col;
                        break;
                    }
                }
            }

            // The cache is cleared wholesale once it holds more than 32 ovens, so destroyed ovens
            // cannot pile up. The live ones are looked up again on their next tick.
            if (Regions.Count > 32)
                Regions.Clear();
            Regions[oven] = found;
            return found;
        }
    }
}
