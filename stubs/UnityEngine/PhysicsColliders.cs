// Stand-in for UnityEngine: colliders (sphere, capsule, box, mesh by its bounds) with their real world-space shape,
// bounds, closest point and attached rigidbody. Nothing is simulated; the physics queries read these shapes.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this GameObject or its nearest ancestor that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>The world-space box around the collider; empty while it is disabled or inactive.</summary>
        public Bounds bounds => IsLive && TryShape(out Shape s) ? s.Bounds() : default;

        /// <summary>The point on the collider nearest to position, or position itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => TryShape(out Shape s) ? s.ClosestPoint(position) : position;

        /// <summary>Enabled, on an active GameObject and not destroyed: what the queries see.</summary>
        internal bool IsLive => IsAlive(this) && enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal bool TryShape(out Shape shape)
        {
            Transform t = transform;
            if (t == null) { shape = default; return false; }
            return TryShape(t.position, t.rotation, t.lossyScale, out shape);
        }

        /// <summary>The collider's shape with its transform at (position, rotation) and the given world scale.</summary>
        internal abstract bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape);

        private protected static Vector3 Place(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 local) =>
            position + rotation * Vector3.Scale(scale, local);

        private protected static float MaxAbs(float a, float b) => MathF.Max(MathF.Abs(a), MathF.Abs(b));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            Vector3 c = Place(position, rotation, scale, center);
            shape = Shape.Segment(c, c, MathF.Abs(radius) * MathF.Max(MathF.Abs(scale.x), MaxAbs(scale.y, scale.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis of the capsule in local space: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            Vector3 axis; float along, across;
            switch (direction)
            {
                case 0: axis = Vector3.right; along = MathF.Abs(scale.x); across = MaxAbs(scale.y, scale.z); break;
                case 2: axis = Vector3.forward; along = MathF.Abs(scale.z); across = MaxAbs(scale.x, scale.y); break;
                default: axis = Vector3.up; along = MathF.Abs(scale.y); across = MaxAbs(scale.x, scale.z); break;
            }
            float r = MathF.Abs(radius) * across;
            float half = MathF.Max(MathF.Abs(height) * along * 0.5f - r, 0f);
            Vector3 c = Place(position, rotation, scale, center), w = rotation * axis * half;
            shape = Shape.Segment(c - w, c + w, r);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            shape = Shape.Box(Place(position, rotation, scale, center), rotation, Vector3.Scale(size, scale) * 0.5f);
            return true;
        }
    }

    /// <summary>A mesh collider; the queries test it as the (oriented) box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private bool m_MeshSet;

        public bool convex { get; set; }

        /// <summary>Until one is assigned, the mesh of the MeshFilter beside it (as the engine fills it in on adding).</summary>
        public Mesh sharedMesh
        {
            get
            {
                if (m_MeshSet) return m_Mesh;
                MeshFilter filter = m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>() : null;
                return filter != null ? filter.sharedMesh : null;
            }
            set { m_Mesh = value; m_MeshSet = true; }
        }

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out Shape shape)
        {
            Mesh mesh = sharedMesh;
            if (mesh == null) { shape = default; return false; }
            Bounds b = mesh.bounds;
            shape = Shape.Box(Place(position, rotation, scale, b.center), rotation, Vector3.Scale(b.extents, scale));
            return true;
        }
    }
}
