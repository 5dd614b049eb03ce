// Stand-in for UnityEngine: Mesh keeping its vertex data, triangles, skin weights and bind poses, with real bounds
// and normal recalculation. Getters hand out copies, as the engine does.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private int[] m_Triangles = Array.Empty<int>();
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();

        public Mesh() { }

        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }

        /// <summary>New positions; triangles that no longer fit are dropped with an error, as the engine does.</summary>
        public Il2CppStructArray<Vector3> vertices
        {
            get => Copy(m_Vertices);
            set
            {
                m_Vertices = Read(value);
                foreach (int i in m_Triangles)
                    if (i >= m_Vertices.Length)
                    {
                        Error("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        m_Triangles = Array.Empty<int>();
                        break;
                    }
            }
        }

        public Il2CppStructArray<Vector3> normals { get => Copy(m_Normals); set => SetPerVertex(ref m_Normals, value, "normals"); }
        public Il2CppStructArray<Vector2> uv { get => Copy(m_Uv); set => SetPerVertex(ref m_Uv, value, "uv"); }
        public Il2CppStructArray<Color> colors { get => Copy(m_Colors); set => SetPerVertex(ref m_Colors, value, "colors"); }
        public Il2CppStructArray<BoneWeight> boneWeights { get => Copy(m_BoneWeights); set => SetPerVertex(ref m_BoneWeights, value, "boneWeights"); }

        public Il2CppStructArray<Matrix4x4> bindposes { get => Copy(m_Bindposes); set => m_Bindposes = Read(value); }

        /// <summary>Triangle indices (three per triangle); assigning them also recalculates the bounds.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => Copy(m_Triangles);
            set
            {
                int[] t = Read(value);
                if (t.Length % 3 != 0) { Error("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int i in t)
                    if (i < 0 || i >= m_Vertices.Length)
                    {
                        Error("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                m_Triangles = t;
                RecalculateBounds();
            }
        }

        /// <summary>The box around every vertex (empty without vertices).</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the normals of the triangles that use the vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        internal Vector3[] VerticesRef => m_Vertices;
        internal BoneWeight[] BoneWeightsRef => m_BoneWeights;
        internal Matrix4x4[] BindposesRef => m_Bindposes;

        internal override void AfterInstantiate(Object original)
        {
            m_Vertices = (Vector3[])m_Vertices.Clone();
            m_Normals = (Vector3[])m_Normals.Clone();
            m_Uv = (Vector2[])m_Uv.Clone();
            m_Colors = (Color[])m_Colors.Clone();
            m_Triangles = (int[])m_Triangles.Clone();
            m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone();
            m_Bindposes = (Matrix4x4[])m_Bindposes.Clone();
        }

        private void SetPerVertex<T>(ref T[] field, Il2CppStructArray<T> value, string what) where T : struct
        {
            T[] items = Read(value);
            if (items.Length != 0 && items.Length != m_Vertices.Length)
            {
                Error($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            field = items;
        }

        private static T[] Read<T>(Il2CppStructArray<T> value) where T : struct => value == null ? Array.Empty<T>() : value.ToArray();
        private static Il2CppStructArray<T> Copy<T>(T[] items) where T : struct => new((T[])items.Clone());

        /// <summary>
        /// This writes to standard error, whereas Unity reports these mesh errors in its own
        /// console log, where Application.logMessageReceived handlers see them.
        /// </summary>
        private void Error(string text) => Console.Error.WriteLine($"[UnityEngine] {text} (mesh '{name}')");
    }
}
