// Stand-in for UnityEngine: Shader (a fixed set of known shaders with their properties and render queues; Find
// returns null for any other name) and Material keeping its property values, keywords and render queue.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] UiProps = { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask" };
        private static readonly string[] SpriteProps = { "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" };
        private static readonly string[] UrpSurface = { "_Surface", "_Blend", "_AlphaClip", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_QueueOffset", "_MainTex", "_Color" };

        /// <summary>The shaders the engine has, by name: render queue and property names.</summary>
        private static readonly Dictionary<string, (int queue, string[] props)> Known = new(StringComparer.Ordinal)
        {
            ["UI/Default"] = (3000, UiProps),
            ["Sprites/Default"] = (3000, SpriteProps),
            ["Universal Render Pipeline/Unlit"] = (2000, Join(UrpSurface, "_BaseMap", "_BaseColor")),
            ["Universal Render Pipeline/Lit"] = (2000, Join(UrpSurface, "_BaseMap", "_BaseColor", "_Metallic", "_Smoothness",
                "_MetallicGlossMap", "_BumpMap", "_BumpScale", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_WorkflowMode")),
            ["Universal Render Pipeline/Particles/Unlit"] = (3000, Join(UrpSurface, "_BaseMap", "_BaseColor", "_ColorMode", "_SoftParticlesEnabled")),
        };

        private static readonly Dictionary<string, Shader> Loaded = new(StringComparer.Ordinal);

        private readonly HashSet<string> m_Properties;

        private Shader(string shaderName, int queue, string[] properties)
        {
            name = shaderName;
            renderQueue = queue;
            m_Properties = new HashSet<string>(properties, StringComparer.Ordinal);
        }

        public int renderQueue { get; }

        /// <summary>The shader of that exact name, or null when there is none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out var info)) return null;
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader(name, info.queue, info.props);
                return s;
            }
        }

        internal bool Declares(string property) => property != null && m_Properties.Contains(property);

        private static string[] Join(string[] a, params string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, float> m_Floats = new(StringComparer.Ordinal);
        private Dictionary<string, Color> m_Colors = new(StringComparer.Ordinal);
        private Dictionary<string, Texture> m_Textures = new(StringComparer.Ordinal);
        private HashSet<string> m_Keywords = new(StringComparer.Ordinal);
        private int m_RenderQueue = -1;

        private Material() { }   // for Instantiate

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        /// <summary>A copy of another material: shader, values, keywords and render queue.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            CopyState(source);
        }

        public Shader shader { get; set; }

        /// <summary>The shader's queue until one is set; -1 goes back to the shader's.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value < 0 ? -1 : Math.Clamp(value, 0, 5000);
        }

        /// <summary>Whether the material's shader has the property.</summary>
        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        /// <summary>
        /// An unset name reads 0 here even when the shader declares it. In Unity, a declared
        /// property starts at the shader's default value.
        /// </summary>
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        /// <summary>
        /// Likewise, an unset color is the all-zero default struct, not the shader's default color
        /// as in Unity.
        /// </summary>
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color v) ? v : default;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture v) && v != null ? v : null;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        internal override void AfterInstantiate(Object original) => CopyState((Material)original);

        private void CopyState(Material source)
        {
            m_Floats = new Dictionary<string, float>(source.m_Floats, StringComparer.Ordinal);
            m_Colors = new Dictionary<string, Color>(source.m_Colors, StringComparer.Ordinal);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures, StringComparer.Ordinal);
            m_Keywords = new HashSet<string>(source.m_Keywords, StringComparer.Ordinal);
        }
    }
}
