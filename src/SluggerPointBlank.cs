using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace DraneNex;

/// <summary>
/// Makes the Rail Slugger hit whatever it is touching, instead of only whatever its sphere cast
/// along your aim reports.
///
/// A sphere cast that starts inside a collider does not report that collider, so an enemy standing
/// against you is missed. The single SphereCastNonAlloc call in ItemActivate is replaced by one that
/// also adds whatever the sphere overlaps at its start.
/// </summary>
[HarmonyPatch]
internal static class SluggerPointBlank
{
    private const string SluggerTypeName = "CodeRebirth.src.Content.Items.ElectricSlugger";

    /// <summary>
    /// Set on the first call, so repeated calls patch at most once.
    /// </summary>
    private static bool applied;
    /// <summary>
    /// Set by Transpiler while PatchAll runs, so it can be read right after that call.
    /// </summary>
    private static bool rewritten;

    internal static void Apply()
    {
        if (applied) return;
        applied = true;

        try
        {
            if (AccessTools.TypeByName(SluggerTypeName) == null) return; //not installed; nothing to touch

            // PatchAll calls TargetMethod, whose MissingMethodException lands in the catch below.
            Plugin.HarmonyInstance.PatchAll(typeof(SluggerPointBlank));

            if (rewritten)
                Plugin.Log.LogInfo("The Rail Slugger can now hit what is touching you.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                $"Could not patch the Rail Slugger's point-blank range, so an enemy pressed against you stays unhittable and you will have to back up to shoot it: {e.Message}");
        }
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        var targetMethod = AccessTools.Method(AccessTools.TypeByName(SluggerTypeName), "ItemActivate",
            new [] { typeof(bool), typeof(bool) });
        return targetMethod ?? throw new MissingMethodException(SluggerTypeName, "ItemActivate(bool, bool)");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        var cast = AccessTools.Method(typeof(Physics), nameof(Physics.SphereCastNonAlloc),
            new [] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit[]),
                     typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
        var replacement = AccessTools.Method(typeof(SluggerPointBlank), nameof(CastAndOverlap));

        var sites = new List<int>();
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].Calls(cast)) sites.Add(i);
        }

        // Zero matches and several matches both leave the method unchanged.
        if (sites.Count != 1)
        {
            Plugin.Log.LogWarning(
                $"Expected exactly one sphere cast in {SluggerTypeName}.ItemActivate and found " +
                $"{sites.Count}. CodeRebirth has changed how the Rail Slugger decides what it " +
                $"hit, so its point-blank range is left as it shipped rather than being patched blind.");
            return code;
        }

        // Only the operand changes. CastAndOverlap takes and returns exactly what
        // SphereCastNonAlloc does, so the call opcode and the stack around it stay valid.
        code[sites[0]].operand = replacement;
        rewritten = true;
        return code;
    }

    /// <summary>What the cast found, plus anything hittable the sphere already overlaps at its start.</summary>
    ///
    /// <remarks>
    /// SphereCastNonAlloc packs its contacts from the first slot of the array it is handed, so
    /// anything added here goes after them and never disturbs what the cast found.
    /// </remarks>
    internal static int CastAndOverlap(Vector3 origin, float radius, Vector3 direction,
        RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        // The original cast always runs first, so its hits come back even if the extra search
        // fails.
        int hitCount = Physics.SphereCastNonAlloc(origin, radius, direction, results, maxDistance,
            layerMask, queryTriggerInteraction);

        try
        {
            // This is read on every shot, so the setting can be turned off without unpatching.
            if (!Cfg.FixSluggerPointBlank.Value) return hitCount;

            // A full buffer is left as the cast filled it.
            if (results == null || hitCount >= results.Length) return hitCount;

            // A zero direction has no forward to compare against, so nothing is added.
            if (direction.sqrMagnitude < 1e-6f) return hitCount;

            // Players are left out, so you and crewmates inside the sphere are never added.
            bool IsTarget(Collider c) =>
                c.TryGetComponent<IHittable>(out var hittable) &&
                hittable is not PlayerControllerB;

            Vector3 forward = direction.normalized;
            // This shares one 16-slot buffer, so overlaps past the sixteenth are not seen.
            int overlaps = Physics.OverlapSphereNonAlloc(origin, radius, Overlapping,
                layerMask, queryTriggerInteraction);

            // The loop stops once results is full, so nothing is written past its end.
            for (int i = 0; i < overlaps && hitCount < results.Length; i++)
            {
                var collider = Overlapping[i];
                if (collider == null || !IsTarget(collider)) continue;

                //Already found by the cast, or behind you and not touching: neither is a point blank target.
                if (AlreadyFound(results, hitCount, collider)) continue;
                var toCenter = collider.bounds.center - origin;
                // A collider is dropped only when it is both behind the aim and centered outside
                // the sphere. With radius 0.5, a center 0.7 behind is dropped and one 0.3 behind
                // is kept.
                if (Vector3.Dot(forward, toCenter) <= 0f && toCenter.sqrMagnitude > radius * radius) continue;

                if (!TryDescribeHit(collider, origin, forward, out var hit)) continue;

                results[hitCount] = hit;
                hitCount++;
            }
        }
        catch (Exception e)
        {
            // Hits added before a failure stay counted in hitCount.
            Plugin.Log.LogError(
                "Could not look for anything touching the Rail Slugger, so this shot hits only what " +
                $"CodeRebirth's own cast found: {e}");
        }

        return hitCount;
    }

    private static readonly Collider[] Overlapping = new Collider[16];

    private static bool AlreadyFound(RaycastHit[] results, int count, Collider collider)
    {
        for (int i = 0; i < count; i++)
        {
            if (results[i].collider == collider) return true;
        }
        return false;
    }

    /// <summary>A hit report for a collider the cast did not see.</summary>
    private static bool TryDescribeHit(Collider collider, Vector3 origin, Vector3 forward, out RaycastHit hit)
    {
        var bounds = collider.bounds;

        //Toward the collider's own center, or along the aim when the center is where the shot starts.
        var toCenter = bounds.center - origin;
        var direction = toCenter.sqrMagnitude < 1e-6f ? forward : toCenter.normalized;

        //Started outside the bounds: a ray that starts inside a collider reports nothing for it.
        float reach = bounds.extents.magnitude + 1f;
        // The reach is half the box diagonal plus 1. For extents (0.5, 1, 0.5) it is about 2.22,
        // so the ray runs about 4.45 through the center and out the far side.
        var probe = new Ray(bounds.center - direction * reach, direction);

        // This is false when the ray misses the collider's real shape, and such a collider is not
        // added.
        return collider.Raycast(probe, out hit, reach * 2f);
    }
}
