using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    // CodeRebirth's laser turret decides what its beam hits with two sphere casts whose
    // layer mask leaves out the Default layer, so a wall in a custom interior whose
    // colliders sit on that layer does not stop the beam. Both casts are replaced with
    // one that also looks at the Default layer and keeps whichever hit is nearer.
    [HarmonyPatch]
    internal static class LaserTurretWalls
    {
        private const string TurretTypeName = "CodeRebirth.src.Content.Maps.LaserTurret";

        /// <summary>
        /// Apply runs at most once, so PatchAll never patches FireLaser twice.
        /// </summary>
        private static bool applied;
        /// <summary>
        /// Set by the Transpiler, which Harmony runs inside PatchAll, so its value is already known
        /// when Apply logs.
        /// </summary>
        private static bool rewritten;
        /// <summary>
        /// The wall that stops the beam is logged only on the first shot it blocks.
        /// </summary>
        private static bool reported;

        internal static void Apply()
        {
            if (applied) return;
            applied = true;
            try
            {
                if (AccessTools.TypeByName(TurretTypeName) == null) return;
                Plugin.HarmonyInstance.PatchAll(typeof(LaserTurretWalls));
                if (rewritten) Plugin.Log.LogInfo("The laser turret can no longer fire through walls that sit on the Default layer.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not patch the laser turret's line of fire, so in a custom interior "
                    + "whose walls sit on the Default layer it can still burn you through them: " + ex.Message);
            }
        }

        private static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName(TurretTypeName);
            var method = AccessTools.Method(type, "FireLaser", Type.EmptyTypes);
            // Throwing makes PatchAll fail, and Apply catches and reports that, so a missing
            // FireLaser is never silently left unpatched.
            if (method == null) throw new MissingMethodException(TurretTypeName, "FireLaser()");
            return method;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);

            // Only the layer-mask overload of Physics.SphereCast is matched.
            var originalCast = AccessTools.Method(typeof(Physics), nameof(Physics.SphereCast),
                new[] { typeof(Vector3), typeof(float), typeof(Vector3),
                        typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
            var replacement = AccessTools.Method(typeof(LaserTurretWalls), nameof(CastStoppingAtWalls));

            var casts = new List<int>();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(originalCast)) casts.Add(i);

            // FireLaser makes two and both decide what the beam hit. Anything else
            // means CodeRebirth has changed.
            if (casts.Count != 2)
            {
                Plugin.Log.LogWarning("Expected exactly two sphere casts in " + TurretTypeName
                    + ".FireLaser and found " + casts.Count + ". CodeRebirth has changed how the laser turret decides what it "
                    + "hit, so its line of fire is left as it shipped rather than being patched blind.");
                return list;
            }

            // CastStoppingAtWalls takes exactly this overload's parameters and returns bool.
            // Swapping the call target therefore leaves the stack as FireLaser built it.
            foreach (int i in casts) list[i].operand = replacement;
            rewritten = true;
            return list;
        }

        internal static bool CastStoppingAtWalls(Vector3 origin, float radius, Vector3 direction,
            out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // What CodeRebirth itself reads.
            var coderebirthHit = Physics.SphereCast(origin, radius, direction, out hitInfo,
                maxDistance, layerMask, queryTriggerInteraction);

            // hitInfo is already set before the try, so an exception still returns CodeRebirth's
            // own result.
            try
            {
                if (!Cfg.FixLaserTurretWalls.Value) return coderebirthHit;

                // Looked up once. -1 means not looked up yet.
                if (defaultMask < 0) defaultMask = LayerMask.GetMask("Default");
                // A mask of 0 means no layer is named Default. If the turret's mask already
                // includes Default, its own cast already stops at such walls.
                if (defaultMask == 0 || (layerMask & defaultMask) != 0) return coderebirthHit;

                RaycastHit fromDefault;
                // Triggers on the Default layer are ignored, so only solid colliders block the
                // beam.
                if (!Physics.SphereCast(origin, radius, direction, out fromDefault,
                        maxDistance, defaultMask, QueryTriggerInteraction.Ignore))
                    return coderebirthHit;

                // Only ever the nearer of the two. If CodeRebirth's own cast found something
                // in front of the wall, that is what the beam hit, and it is kept verbatim.
                if (coderebirthHit && hitInfo.distance <= fromDefault.distance) return coderebirthHit;

                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogInfo("The laser turret was stopped by '"
                        + (fromDefault.collider == null ? "?" : fromDefault.collider.name)
                        + "', a collider on the Default layer that CodeRebirth's own cast does not look "
                        + "at. Without this the beam would have gone through it.");
                }

                // The wall hit replaces hitInfo, and the cast reports a hit even when
                // CodeRebirth's own cast found nothing.
                hitInfo = fromDefault;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not check the laser turret's line of fire against the Default layer, "
                    + "so this shot behaves as CodeRebirth wrote it: " + ex.Message);
                return coderebirthHit;
            }
        }

        /// <summary>
        /// Stays -1 until the first patched shot reads the layer.
        /// </summary>
        private static int defaultMask = -1;
    }
}
