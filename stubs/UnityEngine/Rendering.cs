// Stand-in for UnityEngine: renderers and mesh filters keeping their settings, with world bounds from their meshes
// (skinned ones posed by their bones). Nothing is drawn.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }
}

namespace UnityEngine
{
    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4,
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        /// <summary>The first material; setting it replaces the first slot (or makes one).</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new[] { value };
                else
                {
                    m_Materials = (Material[])m_Materials.Clone();
                    m_Materials[0] = value;
                }
            }
        }

        /// <summary>A copy of the material slots.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new((Material[])m_Materials.Clone());
            set => m_Materials = value == null ? Array.Empty<Material>() : value.ToArray();
        }

        /// <summary>The world-space box around what the renderer draws; empty when there is nothing.</summary>
        public Bounds bounds => TryWorldBounds(out Bounds b) ? b : new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        /// <summary>Drawn: enabled, on an active GameObject, with something to draw and a material to draw it with.</summary>
        public bool isVisible =>
            IsAlive(this) && enabled && m_GameObject != null && m_GameObject.activeInHierarchy && HasMaterial() && TryWorldBounds(out _);

        /// <summary>
        /// This is one of the conditions behind isVisible, which here is worked out from the
        /// renderer's own state. In Unity, isVisible reports whether any camera renders the object;
        /// this stub consults no camera and does no culling.
        /// </summary>
        private bool HasMaterial()
        {
            foreach (Material m in m_Materials) if (m != null) return true;
            return false;
        }

        internal virtual bool TryWorldBounds(out Bounds b) { b = default; return false; }

        /// <summary>The world box around a local box carried by a matrix.</summary>
        internal static Bounds Carry(Matrix4x4 m, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryWorldBounds(out Bounds b)
        {
            b = default;
            MeshFilter filter = m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || mesh.vertexCount == 0) return false;
            b = Carry(transform.localToWorldMatrix, mesh.bounds);
            return true;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = Array.Empty<Transform>();

        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }

        /// <summary>A copy of the bone slots (matching the mesh's bind poses by index).</summary>
        public Il2CppReferenceArray<Transform> bones
        {
            get => new((Transform[])m_Bones.Clone());
            set => m_Bones = value == null ? Array.Empty<Transform>() : value.ToArray();
        }

        /// <summary>
        /// With updateWhenOffscreen, the box around the vertices as the bones pose them; otherwise the mesh's bounds
        /// carried by the root bone (or this transform).
        /// </summary>
        internal override bool TryWorldBounds(out Bounds b)
        {
            b = default;
            Mesh mesh = sharedMesh;
            if (mesh == null || mesh.vertexCount == 0) return false;
            if (updateWhenOffscreen && TrySkinnedBounds(mesh, out b)) return true;
            Transform root = rootBone != null ? rootBone : transform;
            b = Carry(root.localToWorldMatrix, mesh.bounds);
            return true;
        }

        private bool TrySkinnedBounds(Mesh mesh, out Bounds b)
        {
            b = default;
            Vector3[] v = mesh.VerticesRef;
            BoneWeight[] w = mesh.BoneWeightsRef;
            Matrix4x4[] bind = mesh.BindposesRef;
            if (w.Length != v.Length || bind.Length == 0 || m_Bones.Length == 0) return false;
            var skin = new Matrix4x4[Math.Min(bind.Length, m_Bones.Length)];
            var known = new bool[skin.Length];
            for (int i = 0; i < skin.Length; i++)
                if (m_Bones[i] != null) { skin[i] = m_Bones[i].localToWorldMatrix * bind[i]; known[i] = true; }
            bool any = false;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = Vector3.zero; float total = 0f;
                Add(ref p, ref total, skin, known, w[i].boneIndex0, w[i].weight0, v[i]);
                Add(ref p, ref total, skin, known, w[i].boneIndex1, w[i].weight1, v[i]);
                Add(ref p, ref total, skin, known, w[i].boneIndex2, w[i].weight2, v[i]);
                Add(ref p, ref total, skin, known, w[i].boneIndex3, w[i].weight3, v[i]);
                if (total <= 0f) continue;
                p /= total;
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
            return any;
        }

        private static void Add(ref Vector3 p, ref float total, Matrix4x4[] skin, bool[] known, int bone, float weight, Vector3 v)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length || !known[bone]) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            total += weight;
        }
    }

    public class MeshFilter : Component
    {
        private bool m_OwnsMesh;
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; m_OwnsMesh = false; }
        }

        /// <summary>This filter's own copy of the mesh, made from the shared one the first time it is asked for.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_OwnsMesh)
                {
                    Mesh copy = Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_OwnsMesh = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_OwnsMesh = true; }
        }
    }
}
