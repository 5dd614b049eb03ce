using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace TimelineClones
{
    /// <summary>
    /// A joint that just zeroes its scale leaves nothing behind; the other half has to go somewhere.
    /// Everything below pitches that half as its own rigid body and caps both ends of the cut.
    ///
    /// The piece wears the wearer's clothes: each skinned mesh is re-seated onto a chain of bones we
    /// make ourselves, cut at the joint. Its root bone is an anchor of our own, and it keeps updating
    /// off screen so it is not culled the moment its joint is out of view.
    /// </summary>
    internal static class GoreKit
    {
        internal const int Head = 2;

        private const int MaxGibs = 16;
        private const int MaxBuiltPerFrame = 6;
        private const int MaxSpurts = 16;
        const float Collapsed = 0.001f;
        const int ArtLayer = 0;
        const float BeatsPerSecond = 1.35f;
        const float BodyBleedSeconds = 9f;
        const float PieceBleedSeconds = 4f;

        readonly static List<Cut> _all = new List<Cut>();
        readonly static List<Spurt> _spurts = new List<Spurt>();
        private static Material _gore;
        private static readonly Mesh[] _stumps = new Mesh[6];
        static int _tickFrame = -1;
        static int _lateFrame = -1;
        private static int _builtFrame;
        private static int _builtCount;

        internal static Cut Sever(Avatar avatar, Animator anim, float height, int part, Vector3 velocity,
                                  bool piece, bool follows, bool bleed, Func<int, bool> isCut, Action<Collider> ignore)
        {
            Transform root = anim != null ? anim.GetBoneTransform(RagdollDrag.Bones[part]) : null;
            if (root == null) return null;
            var under = new HashSet<int>();
            // Instance IDs of the joint and everything below it, inactive ones included. A skin
            // counts as moving with the joint if it uses any of these.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) under.Add(t.GetInstanceID());

            // what is going to move with this joint: the renderers that have any of those bones, and
            // the rest of their bones (a skirt has its own chain down through the lower body).
            var skins = new List<SkinnedMeshRenderer>();
            var subs = new List<Transform>();
            var taken = new HashSet<int>();
            foreach (SkinnedMeshRenderer sr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sr == null || sr.sharedMesh == null) continue;
                Il2CppReferenceArray<Transform> bones = sr.bones;
                if (bones == null) continue;
                bool hit = false;
                foreach (Transform b in bones)
                {
                    if (b == null || !under.Contains(b.GetInstanceID())) continue;
                    hit = true;
                    // The joint itself is scaled, not moved, so it is left out of Sub. taken keeps
                    // a bone shared by several skins from being listed twice.
                    if (b != root && taken.Add(b.GetInstanceID())) subs.Add(b);
                }
                if (hit) skins.Add(sr);
            }
            // Nothing visible hangs off this joint, so nothing is cut: no stump, no entry, no
            // sound.
            if (skins.Count == 0) return null;

            EnsureLook();
            // Scale relative to a 1.76 m body, held to 0.3..4: a 0.88 m body gets 0.5, so a 0.055
            // radius becomes 0.0275.
            float s = Mathf.Clamp(height / 1.76f, 0.3f, 4f);
            float r = Radius[part] * s;
            int layer = ArtLayer; // the body is on art
            Vector3 outward = root.position - (root.parent != null ? root.parent.position : root.position);
            // A joint sitting on its parent, or one with no parent, has no direction of its own,
            // so up is used.
            outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
            float back = r * 0.9f;
            Vector3 front = Front(anim, outward);
            Vector3 wound = root.position, woundOut = -outward;

            Gib gib = piece || follows
                ? MakeGib(anim, isCut, ignore, part, root, skins, velocity, follows, r, back, layer, outward, front,
                          out wound, out woundOut)
                : null;
            // A scale already under 0.01 is taken as one already collapsed; restoring it would
            // leave the joint invisible, so Undo uses one instead.
            var c = new Cut { Root = root, RootScale = root.localScale.x < 0.01f ? Vector3.one : root.localScale,
                              RootLocal = root.localPosition, Sub = subs.ToArray(), SubLocal = new Vector3[subs.Count],
                              Gib = gib };
            // the collapsed joint keeps its parent while the piece leaves
            c.CollapseLocal = root.parent != null
                              ? root.parent.InverseTransformPoint(root.position - outward * back)
                              : root.localPosition;
            for (int i = 0; i < c.Sub.Length; i++) c.SubLocal[i] = c.Sub[i].localPosition;

            // Collapsing happens only after the piece has copied the bones, since MakeGib reads
            // the joint's scale and pose.
            root.localScale = Vector3.one * Collapsed;
            // and what is left has a capped end
            Vector3 stumpAt = root.position - outward * (back * 0.55f);
            c.Stump = Cap(part, stumpAt, outward, front, r, layer);
            if (root.parent != null) c.Stump.transform.SetParent(root.parent, true);
            _all.Add(c);
            if (piece) GoreAudio.Cut(root.position, part);

            if (bleed)
            {
                BloodFx.Hit(root.position, outward, outward, 2.6f);
                // The body's jet rides on the stump, which sits on the parent bone since the joint
                // itself is collapsed, so it stops when the limb is put back; it is stronger and
                // lasts longer than the piece's.
                if (root.parent != null) AddSpurt(c.Stump.transform, stumpAt, outward, 1f, BodyBleedSeconds);
                if (gib != null) AddSpurt(gib.Root, wound, woundOut, 0.4f, PieceBleedSeconds);
            }
            return c;
        }

        /// <summary>Builds the material, the sounds and every stump mesh ahead of the first cut.</summary>
        internal static void Preload()
        {
            EnsureLook();
            GoreAudio.Preload();
            for (int i = 0; i < _stumps.Length; i++)
                if (_stumps[i] == null) _stumps[i] = ToMesh(GoreArt.Stump(i / 2, 11 + i * 6));
        }

        /// <summary>Draws a stump once, too small to see, so its first real use does not hitch.</summary>
        internal static void Warm(Vector3 at)
        {
            Preload();
            var go = new GameObject("IxvaVel_Gore_Warm");
            go.transform.position = at;
            go.transform.localScale = Vector3.one * 0.0005f;
            go.AddComponent<MeshFilter>().sharedMesh = _stumps[0];
            go.AddComponent<MeshRenderer>().sharedMaterial = _gore;
            UnityEngine.Object.Destroy(go, 0.3f);
            GoreAudio.Warm(at);
        }

        /// <summary>Makes one silent cut and undoes it, so the whole path has run once.</summary>
        internal static void Rehearse(Avatar avatar)
        {
            Animator anim = avatar != null ? avatar.animator : null;
            if (anim == null || !anim.isHuman) return;
            GoreAudio.Muted = true;
            try
            {
                // Part 6 cut with a piece, no bleed and no neighbours counted as cut; undone at
                // once so nothing stays behind.
                Cut c = Sever(avatar, anim, avatar.height, 6, Vector3.zero, true, false, false, _ => false, null);
                if (c != null) Undo(c, false);
            }
            finally
            {
                GoreAudio.Muted = false;
            }
        }

        internal static string Describe(Cut c)
        {
            Gib gib = c.Gib;
            if (gib == null || gib.Go == null) return "no piece";
            string text = "at " + gib.Go.transform.position;
            foreach (SkinnedMeshRenderer sr in gib.Go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                text += $" [{(sr.sharedMesh != null ? sr.sharedMesh.name : "no mesh")} on={sr.enabled} seen={sr.isVisible} box={sr.bounds.size} materials={sr.sharedMaterials.Length}]";
            return text;
        }

        internal static void IgnoreWithPiece(Cut c, Il2CppArrayBase<Collider> others)
        {
            Gib gib = c.Gib;
            if (gib == null || gib.Go == null || gib.Col == null) return;
            foreach (Collider other in others)
            {
                if (other == null) continue;
                Physics.IgnoreCollision(gib.Col, other, true);
                if (gib.ChildCol != null) Physics.IgnoreCollision(gib.ChildCol, other, true);
            }
        }

        /// <summary>Puts the limb back. With keepPiece the thrown piece stays until it runs out.</summary>
        internal static void Undo(Cut c, bool keepPiece = false)
        {
            if (keepPiece && c.Gib?.Go != null)
            {
                // The piece is handed over to a plain timed destroy, at least a second away, and
                // detached so Drop below does not remove it now.
                UnityEngine.Object.Destroy(c.Gib.Go, Mathf.Max(1f, c.Gib.Until - Time.time));
                c.Gib = null;
            }
            Drop(c);
            // Joint already destroyed: nothing to restore.
            if (c.Root == null) return;
            c.Root.localScale = c.RootScale;
            c.Root.localPosition = c.RootLocal;
            // Each Sub entry has its position saved at the same index, so a destroyed bone is
            // skipped without losing the others.
            for (int i = 0; i < c.Sub.Length; i++)
                if (c.Sub[i] != null) c.Sub[i].localPosition = c.SubLocal[i];
        }

        internal static void Drop(Cut c)
        {
            _all.Remove(c);
            RemoveGib(c);
            if (c.Stump != null) UnityEngine.Object.Destroy(c.Stump);
        }

        internal static void RemoveGib(Cut c)
        {
            if (c.Gib?.Go != null) UnityEngine.Object.Destroy(c.Gib.Go);
            c.Gib = null;
        }

        internal static void Tick()
        {
            // Tick may be called more than once a frame; only the first call in a frame does any
            // work, so timers and jets are never advanced twice.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;

            // Walked backwards so RemoveAt(i) does not shift entries still to be visited. A cut
            // whose joint was destroyed loses its piece and stump and leaves the list; one whose
            // piece ran out keeps its stump.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                Cut c = _all[i];
                if (c.Root == null)
                {
                    RemoveGib(c);
                    if (c.Stump != null) UnityEngine.Object.Destroy(c.Stump);
                    _all.RemoveAt(i);
                }
                else if (c.Gib != null && Time.time > c.Gib.Until)
                {
                    RemoveGib(c);
                }
            }

            // the jets pump on a heartbeat and fade; once too weak to spurt they only ooze
            for (int i = _spurts.Count - 1; i >= 0; i--)
            {
                Spurt sp = _spurts[i];
                if (sp.Bone == null || Time.time > sp.Until) { _spurts.RemoveAt(i); continue; }
                if (Time.time < sp.Next) continue;
                float age = Time.time - sp.Born;
                // Pressure halves roughly every 2.1 s (3 * ln 2). A body jet starting at 1 falls
                // below the 0.12 ooze line after about 6.4 s.
                float pressure = sp.Pressure * Mathf.Exp(-age / 3f);
                // Phase runs 0..1 per beat; at 1.35 beats a second one beat lasts about 0.74 s.
                // Jets only fire in the first 40% of a beat, the pump stroke.
                float phase = age * BeatsPerSecond % 1f;
                bool ooze = pressure < 0.12f;
                if (!ooze && phase > 0.4f)
                {
                    // Outside the stroke the jet sleeps until the next beat starts instead of
                    // checking every frame: at phase 0.5 that is 0.5 / 1.35, about 0.37 s.
                    sp.Next = Time.time + (1f - phase) / BeatsPerSecond;
                }
                else
                {
                    Vector3 dir = sp.Bone.TransformDirection(sp.LocalDir);
                    // Strength falls off through the stroke: at phase 0.4 it is pressure * 0.52.
                    // Oozing is a fixed trickle.
                    BloodFx.Stream(sp.Bone.TransformPoint(sp.Local), dir, ooze ? 0.08f : pressure * (1f - phase * 1.2f));
                    sp.Next = Time.time + (ooze ? UnityEngine.Random.Range(0.25f, 0.5f) : 0.08f);
                }
                // Spurt is a struct, so the changed copy has to be written back or Next would
                // never advance.
                _spurts[i] = sp;
            }
        }

        /// <summary>The animator writes the pose back every frame, so the cut is held after it.</summary>
        internal static void LateTick()
        {
            // Same guard as Tick: the cut is reapplied once per frame however many callers reach
            // here.
            if (_lateFrame == Time.frameCount) return;
            _lateFrame = Time.frameCount;
            foreach (Cut c in _all)
            {
                if (c.Root == null) continue;
                // Re-collapsing every frame is what keeps the cut, since anything the animator
                // wrote this frame is overwritten here.
                c.Root.localScale = Vector3.one * Collapsed;
                c.Root.localPosition = c.CollapseLocal;
                Vector3 at = c.Root.position;
                // Every other bone the removed skins used is pulled onto the collapsed joint, so
                // no vertex of the body's copy trails out past the stump.
                foreach (Transform t in c.Sub)
                    if (t != null) t.position = at;
            }
        }

        /// <summary>The body of the loose piece nearest the palm within reach, and where on it.</summary>
        internal static Rigidbody NearestGib(Vector3 palm, float reach, out Vector3 point)
        {
            Rigidbody best = null;
            // Only a hit closer than reach can win; with nothing in range the palm itself comes
            // back as the point and the result is null.
            float bestSq = reach * reach;
            point = palm;
            foreach (Cut c in _all)
            {
                Gib gib = c.Gib;
                // Pieces that follow the body are kinematic with the collider off, so they are
                // never offered for grabbing.
                if (gib == null || gib.Go == null || gib.Follows || gib.Rb == null || gib.Col == null) continue;
                Vector3 p = gib.Col.ClosestPoint(palm);
                float d = (p - palm).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = gib.Rb; point = p; }
                if (gib.ChildCol == null || gib.ChildRb == null) continue;
                p = gib.ChildCol.ClosestPoint(palm);
                d = (p - palm).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = gib.ChildRb; point = p; }
            }
            return best;
        }

        internal static void Clear()
        {
            // Stumps are left where they are; only pieces and the lists are cleared.
            foreach (Cut c in _all) RemoveGib(c);
            _all.Clear();
            _spurts.Clear();
        }

        private static void AddSpurt(Transform bone, Vector3 at, Vector3 dir, float pressure, float seconds)
        {
            // Over the cap the oldest jet is dropped, since jets are appended in the order they
            // were made.
            if (_spurts.Count >= MaxSpurts) _spurts.RemoveAt(0);
            _spurts.Add(new Spurt
            {
                Bone = bone, Local = bone.InverseTransformPoint(at), LocalDir = bone.InverseTransformDirection(dir),
                Born = Time.time, Until = Time.time + seconds, Next = Time.time + 0.1f, Pressure = pressure,
            });
        }

        // ---------------------------------------------------------------- piece

        /// <summary>The front of a body from its upper arms. Independent of which way the body
        /// faces in space, which is what the roll has to be taken about.</summary>
        private static Vector3 Front(Animator anim, Vector3 outward)
        {
            Transform l = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform r = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            // Without both upper arms the front falls back to world forward laid flat against the
            // cut.
            if (l == null || r == null) return Vector3.ProjectOnPlane(Vector3.forward, outward);
            return Vector3.Cross(r.position - l.position, outward);
        }

        private static Gib MakeGib(Animator anim, Func<int, bool> isCut, Action<Collider> ignore, int part,
                                   Transform root, List<SkinnedMeshRenderer> skins, Vector3 velocity, bool follows,
                                   float r, float back, int layer, Vector3 outward, Vector3 front,
                                   out Vector3 wound, out Vector3 woundOut)
        {
            wound = root.position; woundOut = -outward;

            // At most six pieces built per frame; over that the cut still happens but no piece
            // comes off.
            if (_builtFrame != Time.frameCount) { _builtFrame = Time.frameCount; _builtCount = 0; }
            if (_builtCount >= MaxBuiltPerFrame) return null;
            _builtCount++;

            MakeRoom();

            // what is below this one: the next segment of the same limb if it is still on, else the
            // bone out at the end of this limb. The capsule runs from here to there.
            int k = part switch { 3 or 5 or 7 or 9 => part + 1, _ => -1 };
            if (k >= 0 && isCut(k)) k = -1; // that segment came off: pitch from where it left us
            Transform end = anim.GetBoneTransform(EndOf[part]);
            if (k < 0)
            {
                int outer = part switch { 3 or 5 or 7 or 9 => part + 1, _ => part };
                if (outer != part) end = anim.GetBoneTransform(RagdollDrag.Bones[outer]);
            }
            Transform child = k >= 0 ? anim.GetBoneTransform(RagdollDrag.Bones[k]) : null;
            Vector3 pivot = child != null ? child.position : (end != null ? end.position : root.position);
            // the collider has to reach down the limb to where its mesh goes. A head has no length
            // of its own.
            Vector3 head = part == Head ? Vector3.zero : pivot - root.position;
            Vector3 along = head.sqrMagnitude > 1e-4f ? head.normalized : outward;

            // --- the gib
            var go = new GameObject("IxvaVel_Gib") { layer = 12 };
            go.transform.SetPositionAndRotation(root.position, root.rotation);

            // a copy of the limb it came off
            var bones = new GameObject("Bones").transform;
            bones.SetParent(go.transform, false);
            // the limb's own scale, or its parent's where the limb's is already shrunk
            Vector3 ps = root.lossyScale;
            // When the joint is already shrunk its own scale would make the copy tiny, so the
            // parent's scale is used when it is under half of that.
            if (root.parent != null && Mathf.Abs(ps.x) < Mathf.Abs(root.parent.lossyScale.x) * 0.5f) ps = root.parent.lossyScale;
            bones.localScale = ps;

            var copies = new Dictionary<int, Transform> { [root.GetInstanceID()] = bones };
            // Children are copied and the joint maps to the Bones root, so the piece's pose
            // matches the limb at the moment of the cut.
            for (int i = 0; i < root.childCount; i++) CopyBones(root.GetChild(i), bones, copies);

            // For bones the copy does not have: they are collapsed just past the wound.
            float restDepth = part == Head ? back * 0.5f : back;
            var drift = new GameObject("Rest").transform;
            drift.SetParent(go.transform, false);
            drift.position = root.position + along * restDepth;
            // Skin weights on bones outside the copy fold to one point just past the wound, rather
            // than stretching back to where the body was.
            drift.localScale = Vector3.one * Collapsed;

            foreach (SkinnedMeshRenderer src in skins)
            {
                Il2CppReferenceArray<Transform> sb = src.bones;
                var nb = new Il2CppReferenceArray<Transform>(sb.Length);
                for (int i = 0; i < sb.Length; i++)
                    nb[i] = sb[i] != null && copies.TryGetValue(sb[i].GetInstanceID(), out Transform t) ? t : drift;

                var host = new GameObject("Skin") { layer = layer };
                host.transform.SetParent(go.transform, false);
                SkinnedMeshRenderer r2 = host.AddComponent<SkinnedMeshRenderer>();
                r2.sharedMesh = src.sharedMesh;
                r2.sharedMaterials = src.sharedMaterials;
                r2.bones = nb;
                var anchor = new GameObject("Bounds").transform;
                anchor.SetParent(go.transform, false);
                // Root bone set from the mesh's own bounds centre, with updateWhenOffscreen, so
                // the piece is not culled as soon as its original joint leaves view.
                anchor.localPosition = -src.sharedMesh.bounds.center;
                r2.rootBone = anchor;
                r2.quality = SkinQuality.Bone2;
                r2.shadowCastingMode = ShadowCastingMode.Off;
                r2.updateWhenOffscreen = true;
                r2.enabled = true;
            }

            // the stump the rest of the body has, so the wound is closed rather than see-through.
            wound = root.position + along * (restDepth * 0.55f);
            woundOut = -along;
            Cap(part, wound, woundOut, front, r, layer).transform.SetParent(go.transform, true);

            Collider col = part == Head
                ? Ball(go.transform, root.position + outward * r * 2f, r * 2f)
                : Capsule(go.transform, root.position, pivot, r);

            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = Mathf.Max(0.3f, RagdollDrag.MassOf(part));
            rb.drag = 0.1f;
            rb.angularDrag = 0.6f;
            rb.maxDepenetrationVelocity = 3f;

            var gb = new Gib
            {
                Go = go, Root = go.transform, Rb = rb, Col = col, Follows = follows,
                Until = Time.time + Mathf.Max(1f, ClonesMod.GoreSeconds.Value),
            };

            // The next segment is only jointed on when it is still attached to the limb and its
            // copy exists.
            if (child != null && copies.TryGetValue(child.GetInstanceID(), out Transform cc))
            {
                gb.Child = cc;
                if (!follows)
                {
                    // with the limb on it attached: a joint with a collider in it
                    gb.ChildCol = Capsule(cc, child.position, end != null ? end.position : (child.position + head), r * 0.8f);
                    gb.ChildRb = cc.gameObject.AddComponent<Rigidbody>();
                    gb.ChildRb.mass = Mathf.Max(0.2f, RagdollDrag.MassOf(k));
                    gb.ChildRb.drag = 0.1f;
                    gb.ChildRb.angularDrag = 0.8f;
                    gb.ChildRb.maxDepenetrationVelocity = 3f;
                    ConfigurableJoint j = cc.gameObject.AddComponent<ConfigurableJoint>();
                    j.connectedBody = rb;
                    // Locked in place, but free to bend up to 80 degrees one way, 45 the other and
                    // 30 in twist, so the limb flops like an elbow or knee.
                    j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                    j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                    j.lowAngularXLimit = new SoftJointLimit { limit = -80f };
                    j.highAngularXLimit = new SoftJointLimit { limit = 80f };
                    j.angularYLimit = new SoftJointLimit { limit = 45f };
                    j.angularZLimit = new SoftJointLimit { limit = 30f };
                    j.projectionMode = JointProjectionMode.PositionAndRotation;
                    j.enablePreprocessing = false;
                    j.enableCollision = false;
                }
            }

            if (follows)
            {
                // A following piece is moved by the caller, not by physics, and has no collision;
                // it goes back before any velocity or collision setup.
                rb.isKinematic = true;
                col.enabled = false;
                return gb;
            }
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            if (ignore != null) ignore(col);
            if (gb.ChildCol != null && ignore != null) ignore(gb.ChildCol);

            // and it does not fight the player's rig
            Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
            if (rm != null)
                foreach (Collider other in rm.GetComponentsInChildren<Collider>(false))
                {
                    if (other == null) continue;
                    Physics.IgnoreCollision(col, other, true);
                    if (gb.ChildCol != null) Physics.IgnoreCollision(gb.ChildCol, other, true);
                }

            rb.velocity = velocity;
            rb.angularVelocity = UnityEngine.Random.onUnitSphere * 7f;
            if (gb.ChildRb != null)
            {
                gb.ChildRb.interpolation = RigidbodyInterpolation.Interpolate;
                gb.ChildRb.velocity = velocity;
            }
            return gb;
        }

        /// <summary>Capsule along the segment a->b with the given radius, starting at a.</summary>
        private static Collider Capsule(Transform on, Vector3 a, Vector3 b, float radius)
        {
            var h = new GameObject("Shape") { layer = 12 };
            h.transform.SetParent(on, false);
            // the radius is in world units: undo the parent's scale
            float s = Mathf.Max(Mathf.Abs(on.lossyScale.x), 1e-4f);
            // The collider's child undoes the parent's scale, so radius and height are in metres.
            h.transform.localScale = Vector3.one / s;
            Vector3 d = (b - a);
            h.transform.position = a;
            // A segment under 2 cm is too short to aim along, so 2 cm along the parent's forward
            // is used.
            if (d.sqrMagnitude < 0.0004f) d = on.forward * 0.02f;
            h.transform.rotation = Quaternion.LookRotation(d);
            var c = h.AddComponent<CapsuleCollider>();
            c.direction = 2;
            c.radius = radius;
            // With direction 2 the capsule runs along local z. Height is length plus one radius
            // and the centre is at half length, so it reaches half a radius past both a
            // and b.
            c.height = d.magnitude + radius;
            c.center = new Vector3(0, 0, d.magnitude * 0.5f);
            return c;
        }

        private static Collider Ball(Transform on, Vector3 center, float radius)
        {
            var h = new GameObject("Shape") { layer = 12 };
            h.transform.SetParent(on, false);
            h.transform.position = center;
            var c = h.AddComponent<SphereCollider>();
            c.radius = radius;
            return c;
        }

        private static void CopyBones(Transform src, Transform parent, Dictionary<int, Transform> copies)
        {
            string name = src.name;
            // Our own hitboxes and our own stumps or pieces under the joint are not copied into
            // the piece.
            if (name.StartsWith("CloneHitbox_") || name.StartsWith("IxvaVel_")) return;
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            copies[src.GetInstanceID()] = t;
            for (int i = 0; i < src.childCount; i++) CopyBones(src.GetChild(i), t, copies);
        }

        // ---------------------------------------------------------------- stump

        /// <summary>Stops pieces piling up past the cap by dropping the oldest.</summary>
        private static void MakeRoom()
        {
            int n = 0;
            Cut oldest = null;
            foreach (Cut c in _all)
                if (c.Gib?.Go != null) { n++; if (oldest == null || c.Gib.Until < oldest.Gib.Until) oldest = c; }
            // Built before the new piece, so the count never goes past MaxGibs; the one nearest
            // expiry goes.
            if (n >= MaxGibs && oldest != null) RemoveGib(oldest);
        }

        /// <summary>
        /// Caps one end of a cut with a stump mesh, so the joint is closed rather than an open pipe.
        /// A head's cap is rolled to face the front; any other is rolled at random about the cut.
        /// </summary>
        private static GameObject Cap(int part, Vector3 at, Vector3 dir, Vector3 front, float r, int layer)
        {
            EnsureLook();
            // Group 0 is an upper segment, 1 a lower one, 2 the head; each has two variants,
            // picked at random.
            int group = part switch { 4 or 6 or 8 or 10 => GoreArt.TwoBones, Head => GoreArt.Neck, _ => GoreArt.Limb };
            int v = group * 2 + UnityEngine.Random.Range(0, 2);
            if (_stumps[v] == null) _stumps[v] = ToMesh(GoreArt.Stump(group, 11 + v * 6));
            var go = new GameObject("IxvaVel_Gore") { layer = layer };
            Quaternion rot = part == Head && front.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(dir, front)
                : Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * Quaternion.LookRotation(dir);
            go.transform.SetPositionAndRotation(at, rot);
            go.transform.localScale = Vector3.one * (r * 1.12f);
            go.AddComponent<MeshFilter>().sharedMesh = _stumps[v];
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _gore;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        internal class Gib
        {
            public GameObject Go;
            public Transform Root;
            public Rigidbody Rb;
            public Collider Col;
            public Transform Child;
            public Rigidbody ChildRb;
            public Collider ChildCol;
            public float Until;
            public bool Follows;
        }

        internal class Cut
        {
            public Transform Root;
            public Vector3 RootScale, RootLocal, CollapseLocal;
            public Transform[] Sub;
            public Vector3[] SubLocal;
            public GameObject Stump;
            public Gib Gib;
        }

        private struct Spurt
        {
            public Transform Bone;
            public Vector3 Local;
            public Vector3 LocalDir;
            public float Born;
            public float Until;
            public float Next;
            public float Pressure;
        }

        private static Mesh ToMesh(GoreArt.MeshData d)
        {
            // Positions and normals are three floats per vertex, UVs two; n comes from the
            // positions.
            int n = d.V.Count / 3;
            var v = new Vector3[n]; var nr = new Vector3[n]; var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(d.V[i * 3], d.V[i * 3 + 1], d.V[i * 3 + 2]);
                nr[i] = new Vector3(d.N[i * 3], d.N[i * 3 + 1], d.N[i * 3 + 2]);
                uv[i] = new Vector2(d.Uv[i * 2], d.Uv[i * 2 + 1]);
            }
            var m = new Mesh { name = "IxvaVel_Gore_Stump", hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = v; m.normals = nr; m.uv = uv;
            m.triangles = d.T.ToArray();
            m.RecalculateBounds();
            return m;
        }

        private static void EnsureLook()
        {
            if (_gore != null) return;
            // The PBR Lit shader is tried first and plain URP Lit is the fallback. Every property
            // is checked before it is set, since the two differ.
            _gore = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                                 ?? Shader.Find("Universal Render Pipeline/Lit"))
            { name = "IxvaVel_Gore", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (_gore.HasProperty("_BaseColor")) _gore.SetColor("_BaseColor", Color.white);
            if (_gore.HasProperty("_Color")) _gore.SetColor("_Color", Color.white);
            if (_gore.HasProperty("_Metallic")) _gore.SetFloat("_Metallic", 0f);
            if (_gore.HasProperty("_Smoothness")) _gore.SetFloat("_Smoothness", 0.8f);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Gore.atlas.png"))
            {
                // With no embedded atlas the material stays plain white, but it is still kept, so
                // this only runs once.
                if (s == null) return;
                byte[] png = new byte[s.Length]; s.Read(png, 0, png.Length);
                var tex = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontUnloadUnusedAsset, wrapMode = TextureWrapMode.Clamp };
                UnityEngine.ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(png), false);
                if (_gore.HasProperty("_BaseMap")) _gore.SetTexture("_BaseMap", tex);
                if (_gore.HasProperty("_MainTex")) _gore.SetTexture("_MainTex", tex);
            }
        }

        internal static readonly HumanBodyBones[] EndOf = {
            HumanBodyBones.Hips, HumanBodyBones.Chest, HumanBodyBones.Head, HumanBodyBones.LeftHand,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.RightHand,
            HumanBodyBones.LeftFoot, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.RightFoot,
        };
        internal static readonly float[] Radius = { 0f, 0f, 0.06f, 0.055f, 0.045f, 0.055f, 0.045f, 0.085f, 0.06f, 0.085f, 0.06f };
    }
}
