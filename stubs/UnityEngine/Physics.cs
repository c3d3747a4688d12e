// Stand-in for the Unity engine: rigidbodies, colliders as axis-aligned boxes, and physics queries
// computed against the enabled colliders of the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        protected Vector3 WorldCenter(Vector3 center) => transform.TransformPoint(center);
        protected Vector3 Scale => new Vector3(Math.Abs(transform.lossyScale.x), Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(WorldCenter(center), Vector3.Scale(size, Scale));
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = Scale; float r = radius * Math.Max(s.x, s.z);
                return new Bounds(WorldCenter(center), new Vector3(r * 2f, Math.Max(height * s.y, r * 2f), r * 2f));
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal is treated here like Ignore, so triggers are skipped unless Collide is passed.
        /// In Unity, UseGlobal follows Physics.queriesHitTriggers, which is on by default.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && (!c.isTrigger || query == QueryTriggerInteraction.Collide));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (IntersectRay(collider.bounds, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance, normal = normal });
            return hits.ToArray();
        }

        /// <summary>
        /// The capsule is approximated by nine sample spheres along the segment, tested against
        /// collider bounds. Unity runs an exact capsule test instead.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                for (int i = 0; i <= 8; i++)
                    if (DistanceTo(collider.bounds, Vector3.Lerp(start, end, i / 8f)) <= radius) return true;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => DistanceTo(c.bounds, position) <= radius).ToArray();

        private static float DistanceTo(Bounds b, Vector3 p) => (Vector3.Max(b.min, Vector3.Min(p, b.max)) - p).magnitude;

        /// <summary>
        /// Every collider is tested as its axis-aligned bounds, so capsules and rotated boxes are
        /// hit as boxes. A ray starting inside a box hits it at distance 0, whereas Unity ignores
        /// colliders that contain the origin.
        /// </summary>
        private static bool IntersectRay(Bounds b, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.MaxValue; normal = Vector3.zero; distance = 0f;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f) { if (o[axis] < min[axis] || o[axis] > max[axis]) return false; continue; }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                float sign = -Math.Sign(d[axis]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = Vector3.zero; if (axis == 0) normal.x = sign; else if (axis == 1) normal.y = sign; else normal.z = sign; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }
}
