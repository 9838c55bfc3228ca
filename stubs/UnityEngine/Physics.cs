// Stand-in for Unity's physics queries, over axis-aligned box colliders (a collider's rotation, and
// an overlap box's orientation, are ignored; a sphere sweeps as a box grown by its radius). Like
// Unity, a cast reports no collider that it already overlaps where it starts, while an overlap query
// does; layer masks and QueryTriggerInteraction are honoured.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// There is no UseGlobal member, so every query here must name Ignore or Collide; Unity's enum
    /// also has UseGlobal, its default.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore, Collide }

    /// <summary>Lethal Company's 32 layers, by name.</summary>
    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room",
            "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight",
            "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry",
            "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser", "Vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Physics.Cast(this, ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                var abs = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(abs, size));
            }
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => (q == QueryTriggerInteraction.Collide || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);

        private static float Gap(Bounds b, Vector3 p) => (b.ClosestPoint(p) - p).magnitude;

        /// <summary>Sweeps a sphere (radius 0 for a ray) against one collider; no hit when it starts overlapping it.</summary>
        internal static bool Cast(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds;
            direction = direction.normalized;
            if (direction.sqrMagnitude < 1e-10f) return false;
            if (radius > 0 ? Gap(b, origin) < radius : b.Contains(origin)) return false;
            var lo = b.min - Vector3.one * radius;
            var hi = b.max + Vector3.one * radius;
            float tMin = 0f, tMax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            hit = new RaycastHit { collider = c, distance = tMin, point = b.ClosestPoint(origin + direction * tMin) };
            return true;
        }

        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (Cast(c, origin, direction, radius, maxDistance, out var h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        /// <summary>
        /// Hits come nearest first, because Sweep sorts them; Unity's SphereCastNonAlloc fills the
        /// buffer in no guaranteed order.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => Gap(c.bounds, position) <= radius).ToList(), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(new Bounds(center, halfExtents * 2f))).ToList(), results);

        /// <summary>Copies what was found into a caller's buffer, as far as it reaches.</summary>
        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }
    }
}
