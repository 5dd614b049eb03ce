// Stand-in for UnityEngine: the Physics queries (raycasts, sphere overlap, penetration) over the real shapes of the
// enabled colliders on active GameObjects, honouring layer masks and triggers; ignored collider pairs are recorded.
// There is no simulation step.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        private Vector3 m_Point, m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider; m_Point = point; m_Normal = normal; m_Distance = distance;
        }

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    public static class Physics
    {
        /// <summary>Every layer but layer 2 ("Ignore Raycast").</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<(int, int)> s_Ignored = new();

        /// <summary>Hits along the ray, nearest first; at most results.Length are written. Returns how many were.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>Every collider the ray enters within maxDistance, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Every collider touching or inside the sphere.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Engine.Live<Collider>())
            {
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryShape(out Shape s)) continue;
                if ((s.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return new Il2CppReferenceArray<Collider>(found.ToArray());
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        /// <summary>Records (or, with ignore false, forgets) that the pair never collides.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_Ignored.Add(Pair(collider1, collider2));
            else s_Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && s_Ignored.Contains(Pair(collider1, collider2));

        /// <summary>
        /// Whether the two colliders, placed at the given poses (with their own world scale), overlap; if so, the unit
        /// direction to move colliderA along and the distance that separates them.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            if (colliderA == null) throw new ArgumentNullException(nameof(colliderA));
            if (colliderB == null) throw new ArgumentNullException(nameof(colliderB));
            direction = Vector3.zero; distance = 0f;
            if (!colliderA.TryShape(positionA, rotationA, colliderA.transform.lossyScale, out Shape a)) return false;
            if (!colliderB.TryShape(positionB, rotationB, colliderB.transform.lossyScale, out Shape b)) return false;
            return Shape.Penetration(a, b, out direction, out distance);
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction qti)
        {
            if (!c.IsLive) return false;
            if ((layerMask & (1 << (c.gameObject.layer & 31))) == 0) return false;
            return !c.isTrigger || qti != QueryTriggerInteraction.Ignore;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || !(maxDistance >= 0f)) return hits;
            Vector3 dir = direction / len;
            foreach (Collider c in Engine.Live<Collider>())
            {
                if (!Queryable(c, layerMask, qti) || !c.TryShape(out Shape s)) continue;
                if (s.Raycast(origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit(c, origin + dir * d, n, d));
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
    }

    public struct ContactPoint
    {
        private Vector3 m_Point, m_Normal;

        public ContactPoint(Vector3 point, Vector3 normal) { m_Point = point; m_Normal = normal; }

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    /// <summary>A collision as handed to OnCollisionEnter: the other collider, its rigidbody and the contacts.</summary>
    public class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        /// <summary>A collision with <paramref name="collider"/> (the other one) at the given relative velocity.</summary>
        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider;
            rigidbody = collider != null ? collider.attachedRigidbody : null;
            this.relativeVelocity = relativeVelocity;
            m_Contacts = contacts ?? Array.Empty<ContactPoint>();
        }

        public Collider collider { get; }
        public Rigidbody rigidbody { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= m_Contacts.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return m_Contacts[index];
        }
    }
}
