/*
 * Paints wound decals as small textured quads parented to the struck collider, so they move with
 * that bone. Hits enter through Add with a world point, or through AttackPrefix, which reads an
 * Attack; both hand off to At, which picks a gash or a hole, while Ring lays four healed marks
 * around a severed joint. Every entry checks the Scars setting and then Ensure, which builds one
 * shared quad mesh and three materials on first use and shuts scars off for good if no shader is
 * found. Put records each decal in a first-in-first-out queue, evicting the oldest past Max, and
 * Clear empties that queue.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace TimelineClones
{
    // Visible damage on bodies: transparent decals laid on the hit normal; Ring marks a healed cut.
    internal static class Scars
    {
        /// <summary>
        /// Cap on live decals across all bodies: placing the 161st destroys the oldest.
        /// </summary>
        private const int Max = 160;
        /// <summary>
        /// Side length of every generated wound texture, so each has 64 × 64 = 4096 texels.
        /// </summary>
        private const int TexSize = 64;

        /// <summary>
        /// Decals in placement order; entries may already be destroyed along with their bone, so
        /// every dequeue checks for null.
        /// </summary>
        private static readonly Queue<GameObject> _all = new();
        private static Material _hole, _gash, _healed;
        private static Mesh _quad;
        /// <summary>
        /// Once set, Ensure always returns false and no decal is drawn again.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Maps a texel centre, given in -1..1 on both axes, to that texel's color.
        /// </summary>
        private delegate Color Shade(float x, float y);

        /// <summary>
        /// At treats a dir longer than 1.5 as a cut, so a unit direction passed here gives a hole.
        /// </summary>
        internal static void Add(Vector3 point, Vector3 dir, Vector3 normal, float amount)
        {
            if (ClonesMod.Scars == null || !ClonesMod.Scars.Value || amount <= 0f || !Ensure()) return;
            var body = BodyAt(point);
            if (body == null) return;
            At(body, point, dir, normal, amount);
        }

        // Attack prefix: the wound type comes from the swing data; blunt swings leave no mark.
        internal static void AttackPrefix(Attack __0)
        {
            // Exceptions are swallowed so a fault while drawing a scar never escapes the patched
            // attack.
            try
            {
                if (ClonesMod.Scars == null || !ClonesMod.Scars.Value || __0 == null || !Ensure()) return;
                var col = __0.collider;
                if (col == null || !IsBody(col)) return;
                // Matches on the enum's name text, so every attack type whose name contains the
                // substring is handled alike.
                var type = __0.attackType.ToString();
                if (type.IndexOf("Blunt", System.StringComparison.OrdinalIgnoreCase) >= 0) return;
                bool cut = type.IndexOf("Slic", System.StringComparison.OrdinalIgnoreCase) >= 0
                           || type.IndexOf("Stab", System.StringComparison.OrdinalIgnoreCase) >= 0;
                var dir = __0.direction.sqrMagnitude > 1e-6f ? __0.direction.normalized : Vector3.forward;
                var point = col.ClosestPoint(__0.origin);
                // Tripling the unit direction gives it length 3, over At's 1.5 threshold, so it
                // becomes a gash. Amount is a tenth of damage, clamped: damage 10 gives 1.0,
                // damage 3 gives 0.6, and damage 40 gives 2.5.
                At(col, point, cut ? dir * 3f : dir, __0.normal,
                    Mathf.Clamp(__0.damage * 0.1f, 0.6f, 2.5f));
            }
            catch { }
        }

        // A long direction cuts a gash along it; anything else punches a round hole at a random yaw.
        private static void At(Collider body, Vector3 point, Vector3 dir, Vector3 normal, float amount)
        {
            // Falls back from the given normal, to the reverse of travel, to world up, whichever
            // is first non-degenerate.
            var n = normal.sqrMagnitude > 0.01f ? normal.normalized
                  : dir.sqrMagnitude > 1e-6f ? -dir.normalized : Vector3.up;
            bool cut = dir.magnitude > 1.5f;
            // Projecting onto the surface plane keeps the decal's long axis flat on the body; a
            // hole uses a random vector, which gives it a random spin.
            var along = Vector3.ProjectOnPlane(cut ? dir : Random.onUnitSphere, n);
            // If the chosen vector is parallel to the normal, its projection vanishes, so
            // projected world up is used instead.
            if (along.sqrMagnitude < 1e-6f) along = Vector3.ProjectOnPlane(Vector3.up, n);
            if (cut)
            {
                // Gash length: amount 1.0 gives 0.12 and 2.5 gives 0.18. Width is 0.32 of the
                // length, so 0.0384 for 0.12.
                float len = Mathf.Clamp(0.08f + amount * 0.04f, 0.08f, 0.2f);
                Put(body.transform, point, n, along, new Vector3(len * 0.32f, len, 1f), _gash);
                return;
            }
            // Hole size: amount 0.6 gives 0.056, 1.0 gives 0.06, and from 3 on it is capped at
            // 0.08.
            float size = Mathf.Clamp(0.05f + amount * 0.01f, 0.05f, 0.08f);
            Put(body.transform, point, n, along, new Vector3(size, size, 1f), _hole);
        }

        // Healed scars placed around the bone where a limb has been cut off.
        internal static void Ring(Vector3 at, Vector3 axis)
        {
            if (ClonesMod.Scars == null || !ClonesMod.Scars.Value || !Ensure()) return;
            var body = BodyAt(at);
            if (body == null) return;
            axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.up;
            // Crossing with up would be near zero for an almost vertical axis, so right is used
            // there instead.
            var across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            for (int i = 0; i < 4; i++)
            {
                // Turns the perpendicular in 90° steps, giving four outward directions around the
                // axis.
                var n = Quaternion.AngleAxis(i * 90f, axis) * across;
                // Probes from 0.3 outside the bone back to its surface, so each mark lands on the
                // side facing its direction.
                var p = body.ClosestPoint(at + n * 0.3f);
                // The scar's long axis is tangent to the ring, running around the bone rather than
                // along it.
                Put(body.transform, p, n, Vector3.Cross(axis, n), new Vector3(0.02f, 0.07f, 1f), _healed);
            }
        }

        internal static void Clear()
        {
            // Only decals are destroyed; the mesh and materials stay, so Ensure does not rebuild
            // them.
            while (_all.Count > 0)
            {
                var g = _all.Dequeue();
                if (g != null) Object.Destroy(g);
            }
        }

        // `along` runs the quad's length.
        private static void Put(Transform bone, Vector3 point, Vector3 n, Vector3 along, Vector3 scale, Material mat)
        {
            var go = new GameObject("IxvaVel_Scar");
            // Lifting the quad 0.018 off the surface keeps it from depth-fighting with the body.
            // Its forward points into the surface, and its local Y axis, scaled by scale.y,
            // follows along.
            go.transform.SetPositionAndRotation(point + n * 0.018f, Quaternion.LookRotation(-n, along));
            go.transform.localScale = scale;
            // Keeping the world pose means localScale is converted against the bone's scale, so
            // the decal keeps its world size.
            go.transform.SetParent(bone, true);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _all.Enqueue(go);
            // Normally runs at most once, since each Put adds only one decal.
            while (_all.Count > Max)
            {
                var old = _all.Dequeue();
                if (old != null) Object.Destroy(old);
            }
        }

        private static Collider BodyAt(Vector3 p)
        {
            Collider best = null;
            float bestD = float.MaxValue;
            // Includes triggers and all layers, then keeps the body collider whose surface is
            // nearest p; returns null if none is within 0.08.
            foreach (var c in Physics.OverlapSphere(p, 0.08f, -1, QueryTriggerInteraction.Collide))
            {
                if (c == null || !IsBody(c)) continue;
                // A point inside the collider yields 0, so the collider containing it always wins.
                float d = (c.ClosestPoint(p) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// A CloneHitbox always counts; otherwise the collider needs a rigidbody and a RigManager
        /// or AIBrain above it.
        /// </summary>
        internal static bool IsBody(Collider c)
        {
            if (c.GetComponent<CloneHitbox>() != null) return true;
            if (c.attachedRigidbody == null) return false;
            return c.GetComponentInParent<RigManager>() != null
                || c.GetComponentInParent<AIBrain>() != null;
        }

        private static bool Ensure()
        {
            if (_failed) return false;
            // The mesh is built first, so its presence means setup has already run.
            if (_quad != null) return true;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                      ?? Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)");
            if (shader == null) { _failed = true; return false; }
            _quad = new Mesh { name = "IxvaVel_ScarQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Unit quad centred on the origin in the XY plane, so the scale's x and y are the
            // decal's width and length.
            _quad.vertices = new Il2CppStructArray<Vector3>(new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            });
            _quad.uv = new Il2CppStructArray<Vector2>(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            _quad.colors = new Il2CppStructArray<Color>(new[] { Color.white, Color.white, Color.white, Color.white });
            // Culling is off in the materials, so both faces show whatever the winding.
            _quad.triangles = new Il2CppStructArray<int>(new[] { 0, 2, 1, 0, 3, 2 });
            _quad.RecalculateBounds();
            _hole = Mat(shader, Paint(Hole));
            _gash = Mat(shader, Paint(Gash));
            _healed = Mat(shader, Paint(Healed));
            return true;
        }

        private static Material Mat(Shader shader, Texture2D tex)
        {
            var m = new Material(shader) { name = "IxvaVel_Scar", hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 2460 };
            // Alpha blending with depth writes off, so the decal never hides anything drawn after
            // it.
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f); // transparent surface
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        private static Texture2D Paint(Shade shade)
        {
            // Row-major, one row per y.
            var pixels = new Color32[TexSize * TexSize];
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                    pixels[y * TexSize + x] = shade((x + 0.5f) / TexSize * 2f - 1f, (y + 0.5f) / TexSize * 2f - 1f);
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.SetPixels32(new Il2CppStructArray<Color32>(pixels));
            // Builds mipmaps and then drops the CPU-side copy, so the pixels can no longer be read
            // back.
            tex.Apply(true, true);
            return tex;
        }

        // Noise that roughens the edges of the two open wounds.
        private static float Grain(float x, float y) => Mathf.PerlinNoise(x * 6f + 13.1f, y * 6f + 7.7f);

        // Round lesion: the ball punched through, torn but compact.
        private static Color Hole(float x, float y)
        {
            // Grain stretches the radius by 0.9 to 1.1, making the rim ragged: dark core below
            // 0.28, graded ring up to 0.5, fading halo beyond.
            float r = Mathf.Sqrt(x * x + y * y) * (0.9f + 0.2f * Grain(x, y));
            if (r < 0.28f) return new Color(0.09f, 0.005f, 0.005f, 1f);
            if (r < 0.5f) return Color.Lerp(new Color(0.42f, 0.02f, 0.02f, 1f), new Color(0.3f, 0.04f, 0.04f, 1f), (r - 0.28f) / 0.22f);
            float soak = Mathf.Clamp01(1f - (r - 0.5f) / 0.5f);
            // At r = 0.75, soak is 0.5 and alpha 0.1875; alpha is 0 from r = 1, so the corners
            // stay clear.
            return new Color(0.28f, 0.08f, 0.09f, soak * soak * 0.75f);
        }

        // Slash lesion: an elongated lens along the cut with a dark core.
        private static Color Gash(float x, float y)
        {
            // The half-width forms a lens, 0.95 at y = 0 and falling to 0 at y = ±1, with grain
            // varying it by ±15%.
            float limit = 0.95f * (1f - y * y) * (0.85f + 0.3f * Grain(x * 0.3f, y));
            if (limit <= 0.01f) return Color.clear;
            float t = Mathf.Abs(x) / limit;
            if (t < 0.35f) return new Color(0.1f, 0.006f, 0.006f, 1f);
            if (t < 0.7f) return new Color(0.48f, 0.03f, 0.03f, 1f);
            float soak = Mathf.Clamp01(1f - (t - 0.7f) / 0.3f);
            // At t = 0.85, soak is 0.5 and alpha 0.4; from t = 1, alpha is 0.
            return new Color(0.35f, 0.08f, 0.08f, soak * 0.8f);
        }

        // Pale pink closed scar.
        private static Color Healed(float x, float y)
        {
            // A narrower lens than Gash, with no grain, so the edge stays smooth.
            float limit = 0.55f * (1f - y * y);
            if (limit <= 0.01f) return Color.clear;
            float t = Mathf.Abs(x) / limit;
            if (t >= 1f) return Color.clear;
            // Alpha is 0.85 on the centre line and 0 at the edge; at t = 0.5 it is 0.6375.
            return new Color(0.78f, 0.52f, 0.5f, (1f - t * t) * 0.85f);
        }
    }
}
