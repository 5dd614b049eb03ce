// Stand-in for UnityEngine: the world-space collision shapes behind the physics queries (rounded segments for
// spheres and capsules, oriented boxes for boxes and mesh bounds) and their ray, closest-point and overlap math.
using System;

namespace UnityEngine
{
    /// <summary>A collider in world space: a segment A-B swept by Radius (A == B is a sphere) or an oriented box.</summary>
    internal readonly struct Shape
    {
        internal readonly bool IsBox;
        internal readonly Vector3 A, B;          // rounded segment
        internal readonly float Radius;
        internal readonly Vector3 Center;        // box
        internal readonly Quaternion Rotation;
        internal readonly Vector3 Half;

        private Shape(bool isBox, Vector3 a, Vector3 b, float radius, Vector3 center, Quaternion rotation, Vector3 half)
        {
            IsBox = isBox; A = a; B = b; Radius = radius; Center = center; Rotation = rotation; Half = half;
        }

        internal static Shape Segment(Vector3 a, Vector3 b, float radius) =>
            new(false, a, b, MathF.Max(radius, 0f), (a + b) * 0.5f, Quaternion.identity, Vector3.zero);

        /// <summary>
        /// Mesh colliders also come here, as the oriented box of their mesh's bounds. So in this
        /// stub a hollow or concave mesh blocks its whole box. Unity instead tests a non-convex
        /// MeshCollider against its triangles and a convex one against its convex hull.
        /// </summary>
        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
            new(true, center, center, 0f, center, Quaternion.Normalize(rotation), Abs(half));

        internal static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        private static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        private static Vector3 Unit(int i, float sign) => i == 0 ? new(sign, 0f, 0f) : i == 1 ? new(0f, sign, 0f) : new(0f, 0f, sign);

        private Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        /// <summary>The world-space axis-aligned box around the shape.</summary>
        internal Bounds Bounds()
        {
            var b = new Bounds();
            if (IsBox)
            {
                Vector3 ax = Axis(0) * Half.x, ay = Axis(1) * Half.y, az = Axis(2) * Half.z;
                Vector3 ext = Abs(ax) + Abs(ay) + Abs(az);
                b.SetMinMax(Center - ext, Center + ext);
            }
            else
            {
                var r = new Vector3(Radius, Radius, Radius);
                b.SetMinMax(Vector3.Min(A, B) - r, Vector3.Max(A, B) + r);
            }
            return b;
        }

        internal float Volume()
        {
            if (IsBox) return 8f * Half.x * Half.y * Half.z;
            float r = Radius;
            return MathF.PI * r * r * (A - B).magnitude + 4f / 3f * MathF.PI * r * r * r;
        }

        /// <summary>The point of the shape nearest to p; p itself when it lies inside.</summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 l = ToLocal(p);
                var c = new Vector3(Math.Clamp(l.x, -Half.x, Half.x), Math.Clamp(l.y, -Half.y, Half.y), Math.Clamp(l.z, -Half.z, Half.z));
                return Center + Rotation * c;
            }
            Vector3 s = ClosestOnSegment(A, B, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            return m <= Radius ? p : s + d * (Radius / m);
        }

        /// <summary>Signed distance from p to the surface: negative inside.</summary>
        internal float SignedDistance(Vector3 p)
        {
            if (!IsBox) return (p - ClosestOnSegment(A, B, p)).magnitude - Radius;
            Vector3 q = Abs(ToLocal(p)) - Half;
            Vector3 outside = Vector3.Max(q, Vector3.zero);
            return outside.magnitude + MathF.Min(MathF.Max(q.x, MathF.Max(q.y, q.z)), 0f);
        }

        private Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(Rotation) * (p - Center);

        /// <summary>
        /// The first entry of the ray (origin, unit dir) into the shape within maxDistance. A ray that starts inside the
        /// shape does not hit it.
        /// </summary>
        internal bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (SignedDistance(origin) <= 0f) return false;
            return IsBox ? RayBox(origin, dir, maxDistance, out distance, out normal)
                         : RayCapsule(origin, dir, maxDistance, out distance, out normal);
        }

        private bool RayBox(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(Rotation);
            Vector3 o = inv * (origin - Center), d = inv * dir;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int hitAxis = -1; float hitSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = C(o, i), di = C(d, i), h = C(Half, i);
                if (MathF.Abs(di) < 1e-9f)
                {
                    if (oi < -h || oi > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tMin) { tMin = t1; hitAxis = i; hitSign = sign; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (hitAxis < 0 || tMin < 0f || tMin > maxDistance) return false;
            distance = tMin;
            normal = Rotation * Unit(hitAxis, hitSign);
            return true;
        }

        private bool RayCapsule(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            float best = float.PositiveInfinity;
            float r2 = Radius * Radius;
            // The side of the cylinder between the two end spheres.
            Vector3 ba = B - A, oa = origin - A;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(dir, oa), oaoa = Vector3.Dot(oa, oa);
                float a = baba - bard * bard;
                float b = baba * rdoa - baoa * bard;
                float c = baba * oaoa - baoa * baoa - r2 * baba;
                float h = b * b - a * c;
                if (a > 1e-12f && h >= 0f)
                {
                    float t = (-b - MathF.Sqrt(h)) / a;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            // The two end spheres.
            foreach (Vector3 end in new[] { A, B })
            {
                Vector3 oc = origin - end;
                float b = Vector3.Dot(dir, oc), c = Vector3.Dot(oc, oc) - r2, h = b * b - c;
                if (h < 0f) continue;
                float t = -b - MathF.Sqrt(h);
                if (t >= 0f && t < best) best = t;
            }
            if (best > maxDistance) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            Vector3 n = p - ClosestOnSegment(A, B, p);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * t;
        }

        /// <summary>The closest points of segments p1-q1 and p2-q2.</summary>
        private static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) { s = t = 0f; }
            else if (a <= eps) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > eps ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>
        /// Whether the shapes overlap; if so, the unit direction to move shape a along, and how far, so they only touch.
        /// </summary>
        internal static bool Penetration(in Shape a, in Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!a.Bounds().Intersects(b.Bounds())) return false;
            if (!a.IsBox && !b.IsBox) return SegmentSegment(a, b, out direction, out distance);
            if (a.IsBox && b.IsBox) return BoxBox(a, b, out direction, out distance);
            if (!a.IsBox) return SegmentBox(a, b, out direction, out distance);
            bool hit = SegmentBox(b, a, out direction, out distance);
            direction = -direction;
            return hit;
        }

        private static bool SegmentSegment(in Shape a, in Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            ClosestSegmentSegment(a.A, a.B, b.A, b.B, out Vector3 ca, out Vector3 cb);
            Vector3 d = ca - cb;
            float m = d.magnitude, depth = a.Radius + b.Radius - m;
            if (depth <= 0f) return false;
            direction = m > 1e-6f ? d / m : AnyPerpendicular(b.B - b.A, a.B - a.A);
            distance = depth;
            return true;
        }

        private static Vector3 AnyPerpendicular(Vector3 u, Vector3 v)
        {
            Vector3 n = Vector3.Cross(u, v);
            if (n.sqrMagnitude < 1e-12f) n = Vector3.Cross(u.sqrMagnitude > 1e-12f ? u : Vector3.up, Vector3.right);
            if (n.sqrMagnitude < 1e-12f) n = Vector3.Cross(u.sqrMagnitude > 1e-12f ? u : Vector3.up, Vector3.forward);
            return n.sqrMagnitude < 1e-12f ? Vector3.up : n.normalized;
        }

        /// <summary>
        /// Rounded segment s against box b. The box's signed distance is convex along the segment, so its deepest point
        /// is found by a golden-section search; the push-out goes from there to the nearest box surface.
        /// </summary>
        private static bool SegmentBox(in Shape s, in Shape box, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            Vector3 a = s.A, ab = s.B - s.A;
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = box.SignedDistance(a + ab * x1), f2 = box.SignedDistance(a + ab * x2);
            for (int i = 0; i < 48 && ab.sqrMagnitude > 1e-12f; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = box.SignedDistance(a + ab * x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = box.SignedDistance(a + ab * x2); }
            }
            float t = ab.sqrMagnitude > 1e-12f ? (lo + hi) * 0.5f : 0f;
            float fa = box.SignedDistance(a), fb = box.SignedDistance(s.B), ft = box.SignedDistance(a + ab * t);
            if (fa < ft) { t = 0f; ft = fa; }
            if (fb < ft) { t = 1f; ft = fb; }
            Vector3 p = a + ab * t;
            float depth = s.Radius - ft;
            if (depth <= 0f) return false;
            if (ft > 1e-6f)
            {
                direction = (p - box.ClosestPoint(p)) / ft;
            }
            else
            {
                // Inside the box: out through the nearest face.
                Vector3 l = box.ToLocal(p), q = Abs(l) - box.Half;
                int axis = q.x >= q.y && q.x >= q.z ? 0 : q.y >= q.z ? 1 : 2;
                direction = box.Rotation * Unit(axis, C(l, axis) >= 0f ? 1f : -1f);
            }
            distance = depth;
            return true;
        }

        /// <summary>Separating-axis test of two oriented boxes; the axis of least overlap gives the push-out.</summary>
        private static bool BoxBox(in Shape a, in Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            Vector3[] axes = new Vector3[15];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = a.Axis(i);
            for (int i = 0; i < 3; i++) axes[n++] = b.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes[n++] = c.normalized;
                }
            Vector3 between = a.Center - b.Center;
            float best = float.PositiveInfinity;
            Vector3 bestAxis = Vector3.up;
            for (int k = 0; k < n; k++)
            {
                Vector3 l = axes[k];
                float ra = a.Extent(l), rb = b.Extent(l), sep = Vector3.Dot(between, l);
                float overlap = ra + rb - MathF.Abs(sep);
                if (overlap <= 0f) return false;
                if (overlap < best - 1e-6f) { best = overlap; bestAxis = sep >= 0f ? l : -l; }
            }
            direction = bestAxis;
            distance = best;
            return true;
        }

        private float Extent(Vector3 l) =>
            Half.x * MathF.Abs(Vector3.Dot(Axis(0), l)) + Half.y * MathF.Abs(Vector3.Dot(Axis(1), l)) + Half.z * MathF.Abs(Vector3.Dot(Axis(2), l));
    }
}
