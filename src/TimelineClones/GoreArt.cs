/*
 * Builds a procedural stump mesh for a severed section and lays its UVs into a four-way texture
 * atlas. Stump adds, in order, a domed cut face, a lip strip hanging below it, three or four
 * flaps, and then bones or tubes chosen by style. Seeded hash noise drives every irregularity, so
 * the same style and seed always rebuild the same mesh. Each part records its first vertex index
 * from the current count and indexes only its own vertices. Smooth normals are computed once at
 * the end.
 */
using System;
using System.Collections.Generic;

namespace TimelineClones;

/// <summary>Geometry for a severed section, mapped into a texture atlas. The geometry is rings of
/// vertices pushed through jittered radial bands, then normals by summing the faces around each
/// vertex: an amputation's flaps shade like meat instead of swinging like card.</summary>
internal static class GoreArt
{
    /// <summary>
    /// Style indices: each picks one quarter of the atlas in SectionU and one bone layout in Stump.
    /// </summary>
    internal const int Limb = 0, TwoBones = 1, Neck = 2;
    internal const int AtlasSection = 256;

    /// <summary>
    /// Flat buffers: V and N hold x,y,z triples, Uv holds u,v pairs, and T holds vertex indices in
    /// groups of three, one group per triangle.
    /// </summary>
    internal class MeshData
    {
        public readonly List<float> V = new();
        public readonly List<float> N = new();
        public readonly List<float> Uv = new();
        public readonly List<int> T = new();

        /// <summary>
        /// Returns the new vertex's index. Its normal starts at zero so that Normals can accumulate
        /// into it.
        /// </summary>
        public int Add(float x, float y, float z, float u, float v)
        {
            V.Add(x); V.Add(y); V.Add(z);
            N.Add(0f); N.Add(0f); N.Add(0f);
            Uv.Add(u); Uv.Add(v);
            return V.Count / 3 - 1;
        }

        /// <summary>
        /// Splits a-b-c-d into triangles a,b,c and a,c,d, keeping the winding order of the four
        /// corners.
        /// </summary>
        public void Quad(int a, int b, int c, int d)
        {
            T.Add(a); T.Add(b); T.Add(c);
            T.Add(a); T.Add(c); T.Add(d);
        }

        /// <summary>Smooth vertex normals: each face adds its normal to all three vertices, then
        /// everything is normalised.</summary>
        public void Normals()
        {
            // a, b and c are float offsets into V (index times 3). The cross product is left
            // unnormalised, so larger faces pull the shared normal harder.
            for (var i = 0; i < T.Count; i += 3)
            {
                var a = T[i] * 3;
                var b = T[i + 1] * 3;
                var c = T[i + 2] * 3;
                var ex = V[b] - V[a]; var ey = V[b + 1] - V[a + 1]; var ez = V[b + 2] - V[a + 2];
                var fx = V[c] - V[a]; var fy = V[c + 1] - V[a + 1]; var fz = V[c + 2] - V[a + 2];
                var nx = ey * fz - ez * fy;
                var ny = ez * fx - ex * fz;
                var nz = ex * fy - ey * fx;
                foreach (var v in new[] { a, b, c })
                {
                    N[v] += nx; N[v + 1] += ny; N[v + 2] += nz;
                }
            }
            // Normalising must come after every face has been summed; Stump calls this only once
            // all parts are built.
            for (var i = 0; i < N.Count; i += 3)
            {
                var len = (float)Math.Sqrt(N[i] * N[i] + N[i + 1] * N[i + 1] + N[i + 2] * N[i + 2]);
                // A vertex with no faces, or only degenerate ones, gets z set to 1 so it still
                // points roughly along +Z.
                if (len < 1e-6f) { N[i + 2] = 1f; continue; }
                N[i] /= len; N[i + 1] /= len; N[i + 2] /= len;
            }
        }
    }

    private const int Rings = 12;
    private const int Segments = 40;

    /// <summary>
    /// Integer hash of a lattice point and a seed, returned in [0,1]. The final mask keeps 24 bits,
    /// so dividing by 16777215 maps 0..16777215 onto 0..1.
    /// </summary>
    internal static float Hash(int x, int y, int s)
    {
        var h = x * 374761393 + y * 668265263 + s * 1274126177;
        h = (h ^ (int)((uint)h >> 13)) * 1103515245;
        h = (h ^ (int)((uint)h >> 16)) & 0xffffff;
        return h / 16777215f;
    }

    /// <summary>
    /// Value noise: hashes the four surrounding lattice corners and blends them.
    /// </summary>
    internal static float Value(float x, float y, int s)
    {
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        // Smoothstep easing: 0.5 stays 0.5, but the slope is zero at 0 and 1, so cell edges show
        // no crease.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        var a = Hash(x0, y0, s);
        var b = Hash(x0 + 1, y0, s);
        var c = Hash(x0, y0 + 1, s);
        var d = Hash(x0 + 1, y0 + 1, s);
        // Bilinear blend written out. At fx=fy=0 it returns a, and at fx=1, fy=0 it returns b.
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    /// <summary>
    /// Sums octaves at doubling frequency and halving amplitude, each with its own seed, then
    /// divides by the total amplitude. With four octaves that total is 0.9375, and the result stays
    /// in [0,1].
    /// </summary>
    internal static float Fbm(float x, float y, int s, int octaves = 4)
    {
        float sum = 0, amp = 0.5f, norm = 0;
        for (var o = 0; o < octaves; o++)
        {
            sum += Value(x, y, s + o) * amp;
            norm += amp;
            x *= 2.03f;
            y *= 2.03f;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    /// <summary>UV inside this style's quarter of the atlas, <see cref="AtlasSection"/> per style.</summary>
    internal static float SectionU(int style, float x) => (style + 0.5f + 0.49f * x) / 4f;
    /// <summary>
    /// SectionV maps y in [-1,1] to [0.01,0.99]. SectionU does the same inside the style's quarter:
    /// style 1 with x=0 gives 1.5/4 = 0.375, the middle of the second quarter.
    /// </summary>
    internal static float SectionV(float y) => 0.5f + 0.49f * y;

    /// <summary>The bone strip, in the atlas's last quarter, wrapped around the bone.</summary>
    private static float BoneU(float along) => (3.02f + 0.96f * (along - (float)Math.Floor(along))) / 4f;

    /// <summary>
    /// Part order matters only for index ranges; each helper reads its own start index from the
    /// vertex count.
    /// </summary>
    internal static MeshData Stump(int style, int seed)
    {
        var m = new MeshData();
        Face(m, style, seed);
        Skirt(m, style, seed);
        // An odd seed gives four flaps, an even seed three. Each flap gets its own seed spaced 7
        // apart.
        var tatters = 3 + (seed & 1);
        for (var i = 0; i < tatters; i++)
            Tatter(m, style, seed, seed + 40 + i * 7);

        // Any style other than Limb or TwoBones takes the default layout: one bone and three
        // tubes.
        switch (style)
        {
            case Limb:
                Bone(m, 0.04f, 0.02f, 0.25f, 0.72f, seed + 1);
                break;
            case TwoBones:
                Bone(m, -0.30f, 0.05f, 0.16f, 0.60f, seed + 2);
                Bone(m, 0.33f, -0.05f, 0.12f, 0.38f, seed + 3);
                break;
            default:
                Bone(m, 0f, -0.30f, 0.27f, 0.50f, seed + 4);
                Pipe(m, 0f, 0.46f, 0.21f, 0.32f, seed + 5);
                Pipe(m, -0.45f, 0.10f, 0.08f, 0.30f, seed + 6);
                Pipe(m, 0.45f, 0.10f, 0.08f, 0.22f, seed + 7);
                break;
        }

        m.Normals();
        return m;
    }

    /// <summary>The flat inner end: rings walk from the centre out to the cut edge, the edge
    /// roughly following an oval with seeded scallops.</summary>
    private static void Face(MeshData m, int style, int seed)
    {
        // Ring(r, s) addresses ring r ≥ 1 after the centre vertex, with s wrapped so that Ring(1,
        // 40) is Ring(1, 0). The face uses 1 + 12 × 40 = 481 vertices.
        var center = m.V.Count / 3;
        int Ring(int r, int s) => center + 1 + (r - 1) * Segments + s % Segments;

        m.Add(0f, 0f, Height(0, 0, seed), SectionU(style, 0), SectionV(0));
        for (var r = 1; r <= Rings; r++)
        {
            var t = r / (float)Rings;
            for (var i = 0; i < Segments; i++)
            {
                var a = i * (float)(Math.PI * 2 / Segments);
                var cos = (float)Math.Cos(a);
                var sin = (float)Math.Sin(a);
                // Outline is sampled on the unit circle, so the edge closes smoothly where the
                // angle wraps back to 0.
                var outline = Outline(cos, sin, seed);

                var x = cos * t * outline;
                // The 0.93 squashes the disc into an oval; Skirt uses the same factor so its top
                // ring lines up with this rim.
                var y = sin * t * outline * 0.93f;
                // t⁴ leaves the inner rings almost untouched. At the rim it scales the height to
                // 0.15 and lowers it by 0.06, bringing it close to the skirt's top ring at z =
                // -0.06.
                var bulge = t * t * t * t;
                m.Add(x, y, Height(x, y, seed) * (1 - bulge * 0.85f) - bulge * 0.06f,
                    SectionU(style, cos * t), SectionV(sin * t));
            }
        }
        // Ring 1 fans into the centre; each later ring joins the one inside it with quads.
        for (var i = 0; i < Segments; i++)
        {
            m.T.Add(Ring(1, i));
            m.T.Add(Ring(1, i + 1));
            m.T.Add(center);
            for (var r = 1; r < Rings; r++)
                m.Quad(Ring(r + 1, i), Ring(r + 1, i + 1), Ring(r, i + 1), Ring(r, i));
        }
    }

    /// <summary>
    /// Returns about 1 ± 0.155: a coarse wobble of ±0.1 plus fine scallops of ±0.055.
    /// </summary>
    private static float Outline(float c, float s, int seed) =>
        1f + 0.2f * (Value(c * 1.7f + 9, s * 1.7f + 3, seed) - 0.5f)
           + 0.11f * (Value(c * 6, s * 6, seed + 5) - 0.5f);

    /// <summary>
    /// Height is a dome that falls with the squared radius, plus a broad swell, a ridged knurl (1 -
    /// |2f - 1| peaks where the noise crosses 0.5) and fine grain.
    /// </summary>
    private static float Height(float x, float y, int seed)
    {
        var d = x * x + y * y;
        var swell = Fbm(x * 2.2f + seed, y * 2.2f, seed + 11, 3);
        var knurl = 1f - Math.Abs(2f * Fbm(x * 3.4f, y * 3.4f + seed, seed + 13, 3) - 1f);
        var grain = Value(x * 11f, y * 11f, seed + 12) - 0.5f;
        return 0.16f * (1f - d) + 0.75f * (swell - 0.5f) + 0.24f * (knurl - 0.6f) + 0.07f * grain;
    }

    /// <summary>The outer lip, as a strip rather than a fan so the length can wrinkle without
    /// stretching the walls over it.</summary>
    private static void Skirt(MeshData m, int style, int seed)
    {
        // Four rings of 40 vertices. Ring 0 sits at the face rim's x,y and ring 3 hangs lowest.
        var start = m.V.Count / 3;
        int At(int ring, int s) => start + ring * Segments + s % Segments;

        const int bands = 3;
        for (var ring = 0; ring <= bands; ring++)
        {
            var t = ring / (float)bands;
            for (var i = 0; i < Segments; i++)
            {
                var a = i * (float)(Math.PI * 2 / Segments);
                var cos = (float)Math.Cos(a);
                var sin = (float)Math.Sin(a);
                // The hang depth per segment ranges from 0.12 to 1.03. Noise along the segment
                // index makes neighbouring segments hang to similar depths, and the hash adds a
                // per-segment jitter.
                var wrinkle = 0.12f + 0.75f * (float)Math.Pow(Value(i * 0.62f, 3f, seed + 21), 2) + 0.16f * Hash(i, 5, seed);
                // The factor 1 + 0.05t - 0.05t² is 1 at the top and bottom rings and peaks at
                // 1.0125 midway, so the lip bellies out slightly.
                var outline = Outline(cos, sin, seed) * (1 + 0.05f * t - 0.05f * t * t);
                // UVs shrink from 0.985 to 0.955 of the section radius, keeping the lip on the
                // edge of the cut texture.
                var back = 0.985f - 0.03f * t;
                m.Add(cos * outline, sin * outline * 0.93f, -wrinkle * t - 0.06f * (1 - t),
                    SectionU(style, cos * back), SectionV(sin * back));
            }
        }
        for (var band = 0; band < bands; band++)
            for (var i = 0; i < Segments; i++)
                m.Quad(At(band, i), At(band + 1, i), At(band + 1, i + 1), At(band, i + 1));
    }

    /// <summary>A flap of meat hanging from the face, hinged at its root so it lies forward
    /// toward the camera instead of floating off its own centreline.</summary>
    private static void Tatter(MeshData m, int style, int faceSeed, int seed)
    {
        // The hinge angle picks where on the face edge the flap hangs from.
        var hinge = Hash(1, 2, seed) * (float)Math.PI * 2f;
        var lift = 0.86f + 0.10f * Hash(3, 4, seed);
        var hx = (float)Math.Cos(hinge);
        var hy = (float)Math.Sin(hinge);
        var rx = hx * lift;
        var ry = hy * lift;

        // Length ranges from 0.35 to 0.85 and width from 0.20 to 0.36.
        var length = 0.35f + 0.50f * Hash(5, 6, seed);
        var width = 0.20f + 0.16f * Hash(7, 8, seed);

        // Seven cross-sections of four vertices each, 28 in total.
        const int segs = 6, around = 4;
        var start = m.V.Count / 3;
        int At(int bl, int th) => start + bl * around + th % around;

        for (var b = 0; b <= segs; b++)
        {
            var f = b / (float)segs;
            // The flap narrows to half its width at the tip, with ±20% noise along its length.
            var half = width * (1 - f * f * 0.5f) * (1 + 0.4f * (Value(f * 6, 1, seed) - 0.5f));
            // Not held straight: bows the way a strip of muscle hangs.
            var droop = (float)Math.Sin(Math.Min(f * 2.2f, 3.14f)) * 0.03f;
            // rx plus this term cancels lift, so each cross-section centre sits at 0.97 of the
            // face outline radius in the hinge direction, plus droop. Droop is largest near f ≈
            // 0.71; at f = 0.5 it adds sin(1.1) × 0.03 ≈ 0.027.
            var outline = Outline(hx, hy, faceSeed) * 0.97f - lift;
            var px = rx + hx * (outline + droop);
            var py = ry + hy * (outline + droop);
            // The flap starts just above the face at 0.06 and runs down -Z by its length.
            var pz = 0.06f - length * f;
            for (var t = 0; t < around; t++)
            {
                // Offsetting by about 45° places the four corners diagonally, and the 0.2 depth
                // flattens the section into a thin slab facing across the hinge direction.
                var a = t * (float)(Math.PI * 2 / around) + 0.78f;
                var across = (float)Math.Cos(a) * half;
                var depth = (float)Math.Sin(a) * half * 0.2f;
                m.Add(px - hy * across + hx * depth, py + hx * across + hy * depth, pz,
                    SectionU(style, hx * 0.55f + (float)Math.Cos(a) * 0.12f),
                    SectionV(hy * 0.55f + f * 0.14f));
            }
        }
        for (var b = 0; b < segs; b++)
            for (var t = 0; t < around; t++)
                m.Quad(At(b + 1, t), At(b, t), At(b, t + 1), At(b + 1, t + 1));
    }

    /// <summary>
    /// A cylinder whose rings reach further on some sides than others, so its end is jagged.
    /// Height 0 sits at the mouth, over the stump.
    /// </summary>
    private static void Bone(MeshData m, float cx, float cy, float radius, float length, int seed)
    {
        // At(band, s) uses Rings (12) as the count around the bone, not as a ring count.
        var start = m.V.Count / 3;
        int At(int band, int s) => start + band * Rings + s % Rings;

        // Each tilt is up to ±0.09 per unit of reach, leaning the bone off vertical.
        var tiltX = 0.18f * (Hash(1, 1, seed) - 0.5f);
        var tiltY = 0.18f * (Hash(2, 1, seed) - 0.5f);
        var ride = new float[Rings];
        for (var i = 0; i < Rings; i++)
        {
            // Reach per side ranges from 0.55 to 0.85 of the length. The sides at index seed&7 and
            // 5 further on get 0.2 to 0.55 more; for example, seed 13 lengthens sides 5 and 10.
            var r = 0.55f + 0.30f * Hash(i, 3, seed);
            // Two edges run further than the rest.
            if (i == (seed & 7) || i == ((seed & 7) + 5) % Rings)
                r += 0.35f * Hash(i, 9, seed) + 0.2f;
            ride[i] = r;
        }

        // Five bands from the mouth (h = 0) to the broken end (h = 1). A side's height scales with
        // its own reach, which makes the end jagged.
        for (var band = 0; band <= 4; band++)
        {
            var h = band / 4f;
            for (var i = 0; i < Rings; i++)
            {
                var a = i * (float)(Math.PI * 2 / Rings);
                var far = length * h * ride[i];
                var ripple = 1f + 0.08f * Value(a * 2, h * 3, seed);
                // The radius flares to 1.25× at the mouth and eases to 1× at the end; a ±8% ripple
                // rides on top.
                var r = radius * ripple * (1 + 0.25f * (1 - h) * (1 - h));
                m.Add(cx + tiltX * far + (float)Math.Cos(a) * r,
                    cy + tiltY * far + (float)Math.Sin(a) * r,
                    far - 0.08f,
                    BoneU(i / (float)Rings), 0.03f + 0.94f * h);
            }
        }
        // These quads wind the opposite way from the Skirt quads.
        for (var band = 0; band < 4; band++)
            for (var i = 0; i < Rings; i++)
                m.Quad(At(band + 1, i), At(band, i), At(band, i + 1), At(band + 1, i + 1));

        // The end face: a ring at the broken edge, an inner ring and a centre.
        var faceRing = m.V.Count / 3;
        // The end face uses its own vertices rather than reusing band 4, so Normals keeps a hard
        // edge there. Vertices interleave, outer at even offsets and inner at odd ones.
        for (var i = 0; i < Rings; i++)
        {
            var a = i * (float)(Math.PI * 2 / Rings);
            var far = length * ride[i];
            m.Add(cx + tiltX * far + (float)Math.Cos(a) * radius, cy + tiltY * far + (float)Math.Sin(a) * radius,
                far - 0.08f, SectionU(Limb, (float)Math.Cos(a) * 0.24f), SectionV((float)Math.Sin(a) * 0.24f));
            // The inner ring sits at a fixed 0.42 of the length with half the radius, so the
            // broken rim slopes in and down toward it. Its UVs sample near the centre of the Limb
            // section.
            var near = length * 0.42f;
            m.Add(cx + tiltX * near + (float)Math.Cos(a) * radius * 0.5f, cy + tiltY * near + (float)Math.Sin(a) * radius * 0.5f,
                near - 0.08f, SectionU(Limb, 0.02f), SectionV(0.02f));
        }
        // The centre sits at 0.4 of the length, just below the inner ring, leaving a shallow dip.
        var centre = m.Add(cx + tiltX * length * 0.42f, cy + tiltY * length * 0.42f, length * 0.4f - 0.08f,
            SectionU(Limb, 0), SectionV(0));
        for (var i = 0; i < Rings; i++)
        {
            var j = (i + 1) % Rings;
            // A quad joins the outer and inner rings; the triangle after it fans the inner ring
            // into the centre.
            m.Quad(faceRing + i * 2, faceRing + j * 2, faceRing + j * 2 + 1, faceRing + i * 2 + 1);
            m.T.Add(faceRing + i * 2 + 1);
            m.T.Add(faceRing + j * 2 + 1);
            m.T.Add(centre);
        }
    }

    /// <summary>A torn-off vessel: a tube with a ragged mouth and a sheet closing its inside.</summary>
    private static void Pipe(MeshData m, float cx, float cy, float radius, float length, int seed)
    {
        // Ten steps around, three vertices per step, plus a centre: 31 vertices. All mouth
        // vertices share one UV and all sheet vertices another, so each surface samples a single
        // texel spot.
        const int around = 10;
        var start = m.V.Count / 3;
        var mouthU = SectionU(Neck, 0);
        var mouthV = SectionV(0.63f);
        var sheetU = SectionU(Neck, 0);
        var sheetV = SectionV(0.46f);

        for (var i = 0; i < around; i++)
        {
            var a = i * (float)(Math.PI * 2 / around);
            var cos = (float)Math.Cos(a);
            var sin = (float)Math.Sin(a);
            // Each step's mouth height ranges from 0.75 to 1.2 of the length, which makes the rim
            // ragged.
            var len = length * (0.75f + 0.45f * Hash(i, 2, seed));
            // A base ring flared to 1.1× sits at z = -0.05, below the face; the rim vertex is at
            // the full radius, and the sheet vertex at 0.72 of it, 0.2 of the way up.
            m.Add(cx + cos * radius * 1.10f, cy + sin * radius * 1.10f, -0.05f, mouthU, mouthV);
            m.Add(cx + cos * radius, cy + sin * radius, len, mouthU, mouthV);
            m.Add(cx + cos * radius * 0.72f, cy + sin * radius * 0.72f, len * 0.2f, sheetU, sheetV);
        }
        var centre = m.Add(cx, cy, 0f, sheetU, sheetV);

        for (var i = 0; i < around; i++)
        {
            // The modulo wraps b back to the first step, closing the tube.
            var a = start + i * 3;
            var b = start + (i + 1) % around * 3;
            // Each step builds the outer lip, then the inner wall, then a fan triangle to the
            // centre point.
            m.Quad(a + 1, a, b, b + 1);
            m.Quad(a + 2, a + 1, b + 1, b + 2);
            m.T.Add(a + 2);
            m.T.Add(b + 2);
            m.T.Add(centre);
        }
    }
}
