// Plain stand-in for the Unity engine's physics queries: every enabled collider on an active object of the loaded
// scenes is taken as its world box. Nothing is simulated. Only the members this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds => WorldBox(LocalBox());

        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBox(Bounds local)
        {
            var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            return world;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// The sphere is treated as its bounding cube and is scaled per axis by the transform.
        /// Unity keeps a true sphere, whose radius grows with the largest absolute axis of the
        /// lossy scale.
        /// </summary>
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            Vector3 ray = direction.normalized;
            bool found = false;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                float enter = 0f;
                float exit = maxDistance;
                int enterAxis = -1;
                for (int axis = 0; axis < 3; axis++)
                {
                    float o = Axis(origin, axis), d = Axis(ray, axis), low = Axis(box.min, axis), high = Axis(box.max, axis);
                    if (Math.Abs(d) < 1E-08f)
                    {
                        if (o < low || o > high) { enter = float.MaxValue; break; }
                        continue;
                    }
                    float t1 = (low - o) / d, t2 = (high - o) / d;
                    if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                    if (t1 > enter) { enter = t1; enterAxis = axis; }
                    exit = Math.Min(exit, t2);
                }
                // A ray that starts inside a collider does not hit it, as in Unity.
                if (enterAxis < 0 || enter > exit || (found && enter >= hitInfo.distance)) continue;
                var normal = Vector3.zero;
                SetAxis(ref normal, enterAxis, Axis(ray, enterAxis) > 0f ? -1f : 1f);
                hitInfo = new RaycastHit { point = origin + ray * enter, normal = normal, distance = enter, collider = collider };
                found = true;
            }
            return found;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (SegmentDistance(start, end, collider.bounds) <= radius) return true;
            return false;
        }

        /// <summary>
        /// Sweeps the capsule; a collider it overlaps at the start is hit at distance 0 with the normal against the sweep.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 sweep = direction.normalized;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                if (SegmentDistance(point1, point2, box) <= radius)
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -sweep, distance = 0f, collider = collider });
                    continue;
                }
                // The distance from the moved capsule's axis to the box is convex in the travel: find its lowest point,
                // then the first travel at which it comes within the radius.
                Func<float, float> gap = t => SegmentDistance(point1 + sweep * t, point2 + sweep * t, box);
                float closest = Minimize(gap, 0f, maxDistance);
                if (gap(closest) > radius) continue;
                float low = 0f, high = closest;
                for (int i = 0; i < 40; i++)
                {
                    float mid = (low + high) * 0.5f;
                    if (gap(mid) <= radius) high = mid; else low = mid;
                }
                Vector3 a = point1 + sweep * high, b = point2 + sweep * high;
                Vector3 onAxis = Vector3.LerpUnclamped(a, b, Minimize(s => (Vector3.LerpUnclamped(a, b, s) - box.ClosestPoint(Vector3.LerpUnclamped(a, b, s))).magnitude, 0f, 1f));
                Vector3 contact = box.ClosestPoint(onAxis);
                hits.Add(new RaycastHit { point = contact, normal = (onAxis - contact).normalized, distance = high, collider = collider });
            }
            return hits.ToArray();
        }

        private static float SegmentDistance(Vector3 a, Vector3 b, Bounds box)
        {
            float s = Minimize(t => (Vector3.LerpUnclamped(a, b, t) - box.ClosestPoint(Vector3.LerpUnclamped(a, b, t))).magnitude, 0f, 1f);
            Vector3 point = Vector3.LerpUnclamped(a, b, s);
            return (point - box.ClosestPoint(point)).magnitude;
        }

        // Ternary search for the minimum of a convex function.
        private static float Minimize(Func<float, float> f, float low, float high)
        {
            for (int i = 0; i < 60; i++)
            {
                float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                if (f(m1) <= f(m2)) high = m2; else low = m1;
            }
            return (low + high) * 0.5f;
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            foreach (GameObject gameObject in EngineHost.Objects())
            {
                if (!gameObject.activeInHierarchy || (layerMask & (1 << gameObject.layer)) == 0) continue;
                foreach (Collider collider in gameObject.GetComponents<Collider>())
                    if (collider.enabled && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore)) yield return collider;
            }
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static void SetAxis(ref Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
        }
    }
}
