// Stand-in for UnityEngine: textures keeping their size, sampling settings and pixels (readable until Apply is
// told otherwise); ImageConversion.LoadImage reads a PNG's size and leaves the pixels blank.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        private protected int m_Width, m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        private Texture2D() { }   // for Instantiate

        /// <summary>A blank texture (every pixel clear); the format and mip chain only matter for drawing.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D size must be positive, got {width}x{height}");
            Resize(width, height);
        }


        /// <summary>False once Apply(makeNoLongerReadable: true) released the CPU copy of the pixels.</summary>
        public bool isReadable { get; private set; } = true;

        /// <summary>Replaces every pixel, row by row from the bottom; the array must hold width * height pixels.</summary>
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_Width * m_Height)
                throw new ArgumentException($"SetPixels32 called with invalid number of pixels in the array ({colors?.Length ?? 0} for {m_Width}x{m_Height})");
            m_Pixels = colors.ToArray();
        }

        /// <summary>A copy of the pixels, row by row from the bottom.</summary>
        public Il2CppStructArray<Color32> GetPixels32()
        {
            CheckReadable();
            return new Il2CppStructArray<Color32>((Color32[])m_Pixels.Clone());
        }

        /// <summary>Uploads the pixels (nothing to draw here); makeNoLongerReadable drops the CPU copy for good.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (!makeNoLongerReadable) return;
            isReadable = false;
            m_Pixels = null;
        }

        internal void Resize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        internal void MarkNonReadable()
        {
            isReadable = false;
            m_Pixels = null;
        }

        internal override void AfterInstantiate(Object original)
        {
            if (m_Pixels != null) m_Pixels = (Color32[])m_Pixels.Clone();
        }

        private void CheckReadable()
        {
            if (!isReadable)
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Loads a PNG into the texture: it takes the image's size (from the IHDR chunk) with blank pixels. Returns false,
        /// leaving the texture as it was, for data that is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        private static int BigEndian(Il2CppStructArray<byte> d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}
