// Stand-in for Unity's physics: box colliders with world axis-aligned bounds, rigidbodies,
// renderers, and overlap and ray queries over the enabled colliders of active objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A fixed zero-size box at the position; Unity gives the collider's real world bounds.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>World axis-aligned box around the eight corners of the oriented box.</summary>
        public override Bounds bounds
        {
            get
            {
                var t = transform;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    var w = t.TransformPoint(corner);
                    lo = Vector3.Min(lo, w);
                    hi = Vector3.Max(hi, w);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>No simulation runs in the stand-in, so a body has nothing to stop.</summary>
        public void Sleep() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var o in Object.Alive.ToArray())
            {
                if (!(o is Collider c) || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>Axis-aligned: the orientation is not applied to the query box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var box = new Bounds(center, halfExtents * 2f);
            var hits = new List<Collider>();
            foreach (var c in Live())
                if (c.bounds.Intersects(box)) hits.Add(c);
            return hits.ToArray();
        }

        /// <summary>
        /// Tests the sphere against each collider's world axis-aligned box, where Unity uses the
        /// collider's actual shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var hits = new List<Collider>();
            foreach (var c in Live())
            {
                var b = c.bounds;
                var nearest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((nearest - position).sqrMagnitude <= radius * radius) hits.Add(c);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);

        /// <summary>Nearest hit of the ray against the colliders' world boxes (slab test). As in Unity,
        /// a collider that holds the ray's origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                if (b.Intersects(new Bounds(origin, Vector3.zero))) continue;
                float tMin = 0f, tMax = maxDistance;
                if (!Slab(origin.x, dir.x, b.min.x, b.max.x, ref tMin, ref tMax)
                    || !Slab(origin.y, dir.y, b.min.y, b.max.y, ref tMin, ref tMax)
                    || !Slab(origin.z, dir.z, b.min.z, b.max.z, ref tMin, ref tMax)) continue;
                if (tMin >= best) continue;
                best = tMin;
                hitInfo = new RaycastHit { collider = c, distance = tMin, point = origin + dir * tMin };
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float o, float d, float min, float max, ref float tMin, ref float tMax)
        {
            if (Math.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            return tMin <= tMax;
        }
    }
}
