// Stand-in for UnityEngine: the components and mesh that GameObject.CreatePrimitive gives a primitive.
namespace UnityEngine
{
    internal static class Primitives
    {
        private static Mesh s_Quad;

        internal static void Build(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Quad;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>();
        }

        /// <summary>The shared 1x1 quad in the XY plane, centred on the origin, its face towards -Z.</summary>
        private static Mesh Quad
        {
            get
            {
                if (s_Quad) return s_Quad;
                s_Quad = new Mesh { name = "Quad" };
                s_Quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
                };
                var back = new Vector3(0f, 0f, -1f);
                s_Quad.normals = new[] { back, back, back, back };
                s_Quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                s_Quad.triangles = new[] { 0, 2, 3, 0, 3, 1 };
                s_Quad.RecalculateBounds();
                return s_Quad;
            }
        }
    }
}
