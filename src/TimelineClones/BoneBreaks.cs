/*
 * Breaks a recorded clone's limb and keeps the break showing until it expires or the clone is
 * reset. CloneBreak finds the limb from three triggers (deferred impacts, a twisting grip, a menu
 * pick). Its Break marks the bit on the body, plays the snap, reports the gore code and, for legs,
 * may kill the clone. It then calls BrokenBones.Bend, which either cuts the limb and hangs the
 * piece or leaves a live ragdoll's loosened limb whole, then adds a shard. The shared _all list of
 * entries is driven every physics step by FixedTick and every frame by LateTick, and it is emptied
 * through Straighten, Clear or expiry.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Rendering;

namespace TimelineClones;

/// <summary>A bone that gives way at a joint. For a body that is not a live ragdoll the limb is cut below
/// the joint and the severed piece hangs from the stump on a limited joint, so it swings like a broken
/// limb rather than falling away. A bone shard sticks out of the break. The break lasts a given number of
/// seconds, or for good.</summary>
internal static class BrokenBones
{
    /// <summary>
    /// The base of the gore code sent for a break; for example, part 8 is sent as 40.
    /// </summary>
    internal const int BreakFlag = 32;
    /// <summary>
    /// Seconds after a break during which FixedTick keeps re-applying the entry's ignore action to
    /// the severed piece's colliders.
    /// </summary>
    const float IgnoreFor = 2f;

    /// <summary>How far the hanging piece can turn, per axis: twisting about the limb is held tighter
    /// than swinging off it.</summary>
    const float TwistLimit = 60f, SwingLimit = 150f;

    /// <summary>
    /// One entry per broken limb; Has keeps an animator and part pair from appearing twice.
    /// </summary>
    static readonly List<Entry> _all = new();

    /// <summary>
    /// Last frame and last fixed time handled, so LateTick and FixedTick do their work once per
    /// frame or step however often they are called.
    /// </summary>
    static int _frame = -1;
    static float _fixedAt = -1f;
    static Mesh _shardMesh;
    static Material _shardMat;

    /// <summary>
    /// Every choice maps to the even, lower bone of a limb; anything other than the three named
    /// parts falls through to 10.
    /// </summary>
    internal static int PartOf(BonePart p) => p switch
    {
        BonePart.LeftArm => 4,
        BonePart.RightArm => 6,
        BonePart.LeftLeg => 8,
        _ => 10,
    };

    /// <summary>A limb never breaks twice at the same bone, whichever end of it got hit: an odd part is
    /// taken to the part below it.</summary>
    internal static int Lower(int part) => part % 2 == 1 ? part + 1 : part;

    /// <summary>
    /// Linear scan over every live break; Bend calls it first so a second break of the same limb is
    /// ignored.
    /// </summary>
    internal static bool Has(Animator anim, int part)
    {
        foreach (var b in _all)
            if (b.Anim == anim && b.Part == part) return true;
        return false;
    }

    /// <summary>Makes a collider ignore every collider under <paramref name="root"/>.</summary>
    internal static Action<Collider> IgnoreAll(Component root) => col =>
    {
        // The closure looks up colliders when it is called, not when it is made, so it picks up
        // colliders added later; inactive children are skipped.
        if (root == null || col == null) return;
        foreach (var other in root.GetComponentsInChildren<Collider>(false))
            if (other != null) Physics.IgnoreCollision(col, other);
    };

    /// <summary>
    /// Any part other than 4, 6 or 8 is taken as the right leg, so callers must pass an even limb
    /// part.
    /// </summary>
    static HumanBodyBones EndOf(int part) => part switch
    {
        4 => HumanBodyBones.LeftHand,
        6 => HumanBodyBones.RightHand,
        8 => HumanBodyBones.LeftFoot,
        _ => HumanBodyBones.RightFoot,
    };

    /// <summary>Break the limb at its joint. The cut is made by <see cref="GoreKit"/>; the severed piece is
    /// then hung from the stump. <paramref name="seconds"/> is how long it lasts, float.MaxValue for good.</summary>
    internal static void Bend(Il2CppSLZ.VRMK.Avatar avatar, int part, float seconds, ushort owner = 0,
        Action<Collider> ignore = null)
    {
        // Bones[part - 1] and Bones[part] are the upper and lower bones, so the break sits at the
        // lower bone's joint; for part 4, Bones[3] meets Bones[4].
        var anim = avatar?.animator;
        if (anim == null || !anim.isHuman || Has(anim, part)) return;

        var upper = anim.GetBoneTransform(RagdollDrag.Bones[part - 1]);
        var lower = anim.GetBoneTransform(RagdollDrag.Bones[part]);
        if (upper == null || lower == null) return;

        var outer = anim.GetBoneTransform(EndOf(part));
        // When the hand or foot bone is missing, the limb's own direction is carried on past the
        // joint by one bone length.
        var dir = (outer != null ? outer.position : lower.position + (lower.position - upper.position))
                  - lower.position;
        // Falls back to the upper-to-lower direction if the outer bone sits right on the joint.
        var along = dir.sqrMagnitude > 1e-8f ? dir.normalized : (lower.position - upper.position).normalized;
        // Bone length over 0.28 sizes the shard: a 0.56 m upper bone gives 2, and the result is
        // clamped to 0.3..4.
        var scale = Mathf.Clamp((lower.position - upper.position).magnitude / 0.28f, 0.3f, 4f);

        // The shard sits on the front of the limb, proud of the skin, pointing down it. "Front" is the body's
        // forward with the limb's own direction taken out of it.
        var front = Vector3.ProjectOnPlane(Front(anim), along);
        front = front.sqrMagnitude > 1e-8f ? front.normalized : Vector3.Cross(along, Vector3.up).normalized;
        // Just over a fifth of the way down the lower bone, pushed forward by 3 cm times the
        // scale.
        var poke = lower.position + dir * 0.22f + front * (0.03f * scale);
        // The shard's forward tilts mostly toward the front and partly down the limb, with the
        // limb direction as its up.
        var pokeRot = Quaternion.LookRotation((front * 0.85f + along * 0.5f).normalized, along);

        // JointLocal keeps the joint in the upper bone's space, so the anchor can follow the stump
        // as it moves. A permanent break keeps Until at exactly float.MaxValue, so LateTick's time
        // test never passes.
        var entry = new Entry
        {
            Anim = anim, Part = part, Upper = upper, Ignore = ignore,
            JointLocal = upper.InverseTransformPoint(lower.position),
            Until = seconds >= float.MaxValue ? float.MaxValue : Time.time + seconds,
            IgnoreUntil = Time.time + IgnoreFor,
        };

        // Without a usable cut, the shard stays on the lower bone on its own layer.
        Transform parent = lower;
        int layer = lower.gameObject.layer;

        // A live ragdoll keeps its limb: the break there is made by loosening the joint. Any other body has
        // the limb cut off below the joint, and the shard rides on the severed piece.
        if (owner == 0 || !RagdollDrag.IsLive(owner))
        {
            // The try/finally always turns muting back off, even if the cut throws.
            GoreAudio.Muted = true;
            try
            {
                entry.Cut = GoreKit.Sever(avatar, anim, avatar.height, part, Vector3.zero, true, false,
                    false, _ => false, ignore);
            }
            finally { GoreAudio.Muted = false; }

            // A cut without a GameObject or Rigidbody for the piece can't be hung, so it is undone
            // and the limb stays whole.
            var gib = entry.Cut?.Gib;
            if (gib == null || gib.Go == null || gib.Rb == null)
            {
                if (entry.Cut != null) GoreKit.Undo(entry.Cut, false);
                entry.Cut = null;
            }
            else
            {
                Hang(entry, gib, along);
                parent = gib.Root;
                // The shard then rides on the severed piece on layer 0 instead of on the bone's
                // layer.
                layer = 0;
            }
        }

        try { entry.Shard = MakeShard(poke, pokeRot, scale, parent, layer); }
        catch (Exception ex) { ClonesMod.Log?.Warning("Bone shard: " + ex.Message); }

        // The entry is added even when neither the cut nor the shard succeeded, so Has still
        // blocks a repeat break of this limb.
        _all.Add(entry);
    }

    /// <summary>Hang the severed piece from the stump. The joint's primary axis runs along the limb;
    /// position is locked and each angular axis is limited, so the piece swings at the break but stays
    /// attached.</summary>
    static void Hang(Entry e, GoreKit.Gib gib, Vector3 along)
    {
        // The joint's current world position, rebuilt from the stump as FixedTick does each step.
        var at = e.Upper.TransformPoint(e.JointLocal);

        // The bone is animated, not simulated, so the joint is anchored to a kinematic body of its own that
        // follows the stump; the cut piece is the part that moves.
        var anchor = new GameObject("IxvaVel_BreakJoint");
        anchor.transform.SetPositionAndRotation(at, e.Upper.rotation);
        var rb = anchor.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        e.Anchor = rb;

        // A permanent Until on the piece, because only Drop, through GoreKit.Undo, removes it.
        gib.Until = float.MaxValue;
        gib.Rb.angularVelocity = Vector3.zero;

        // Some angular drag so the hanging piece settles instead of spinning on.
        gib.Rb.angularDrag = 1.5f;

        var j = gib.Go.AddComponent<ConfigurableJoint>();
        j.autoConfigureConnectedAnchor = false;
        j.connectedBody = rb;
        j.anchor = gib.Go.transform.InverseTransformPoint(at);
        j.connectedAnchor = Vector3.zero;
        // The limb direction in the piece's local space becomes the joint's primary (twist) axis.
        var a = gib.Go.transform.InverseTransformDirection(along);
        j.axis = a;
        // Up is crossed with the axis unless the axis is within about 26 degrees of vertical,
        // where that cross product would shrink toward zero, so right is used instead.
        j.secondaryAxis = Vector3.Cross(a,
            Mathf.Abs(a.y) < 0.9f ? Vector3.up : Vector3.right);
        j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;

        // X is the twist about the limb, Y/Z the swing off it.
        j.angularXMotion = ConfigurableJointMotion.Limited;
        j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
        // Twist is held to ±60 degrees about the limb; the swing limit of 150 applies each way on
        // both other axes.
        j.lowAngularXLimit = new SoftJointLimit { limit = -TwistLimit };
        j.highAngularXLimit = new SoftJointLimit { limit = TwistLimit };
        j.angularYLimit = j.angularZLimit = new SoftJointLimit { limit = SwingLimit };
        j.projectionMode = JointProjectionMode.PositionAndRotation;
        j.enablePreprocessing = false;
        j.enableCollision = false;

        // A random kick of 6 rad/s angular velocity sets the piece swinging at once.
        gib.Rb.AddTorque(UnityEngine.Random.onUnitSphere * 6f, ForceMode.VelocityChange);
    }

    /// <summary>Put every limb of this clone back - the replay reaching the start, or the timeline being
    /// cut short.</summary>
    internal static void Straighten(Animator anim)
    {
        // Backward, because Drop removes at the index.
        for (int i = _all.Count - 1; i >= 0; i--)
            if (_all[i].Anim == anim) Drop(i);
    }

    /// <summary>
    /// Drops every break of every clone.
    /// </summary>
    internal static void Clear()
    {
        for (int i = _all.Count - 1; i >= 0; i--)
            Drop(i);
    }

    /// <summary>
    /// The entry is taken out of the list before its objects are destroyed; undoing the cut and
    /// removing the anchor and shard each run only if that part was made.
    /// </summary>
    static void Drop(int i)
    {
        var e = _all[i];
        _all.RemoveAt(i);
        if (e.Cut != null) GoreKit.Undo(e.Cut, false);
        if (e.Anchor != null) UnityEngine.Object.Destroy(e.Anchor.gameObject);
        if (e.Shard != null) UnityEngine.Object.Destroy(e.Shard);
    }

    /// <summary>Run on the physics step: moves each joint's anchor to where the stump is, once per fixed
    /// time.</summary>
    internal static void FixedTick()
    {
        // Time.fixedTime stays the same within one physics step, so a second call in the same step
        // does nothing.
        if (_fixedAt == Time.fixedTime || _all.Count == 0) return;
        _fixedAt = Time.fixedTime;

        foreach (var e in _all)
        {
            var gib = e.Cut?.Gib;
            // Entries whose limb was not cut have no anchor and are skipped.
            if (e.Anchor == null || e.Upper == null || gib?.Go == null || gib.Rb == null) continue;

            // Target pose of the anchor: the joint point and the upper bone's rotation.
            var at = e.Upper.TransformPoint(e.JointLocal);
            var rot = e.Upper.rotation;

            // A jump of more than a metre is a teleport: carry the piece along with the anchor instead of
            // letting the joint drag it across.
            if ((e.Anchor.position - at).sqrMagnitude > 1f)
            {
                // Moving the piece by the same offset keeps the joint's relative pose, and
                // clearing its velocity stops it flying on after the jump.
                gib.Rb.position += at - e.Anchor.position;
                gib.Rb.velocity = Vector3.zero;
                e.Anchor.position = at;
                e.Anchor.rotation = rot;
            }
            else
            {
                // Within a metre, the kinematic body is moved with MovePosition and MoveRotation
                // so the joint follows the stump smoothly.
                e.Anchor.MovePosition(at);
                e.Anchor.MoveRotation(rot);
            }

            // The ignore action runs every step for the first two seconds, covering colliders that
            // turn up after the cut.
            if (Time.time < e.IgnoreUntil && e.Ignore != null && gib.Col != null)
            {
                e.Ignore(gib.Col);
                if (gib.ChildCol != null) e.Ignore(gib.ChildCol);
            }
        }
    }

    /// <summary>Drops breaks whose time is up, whose clone is gone, or whose severed piece is gone.</summary>
    internal static void LateTick()
    {
        // Running once per frame, from the last index down, lets Drop remove entries safely.
        if (_frame == Time.frameCount || _all.Count == 0) return;
        _frame = Time.frameCount;

        for (int i = _all.Count - 1; i >= 0; i--)
        {
            var e = _all[i];
            // A destroyed Animator compares equal to null in Unity, which covers a clone that is
            // gone.
            if (e.Anim == null || Time.time > e.Until
                || (e.Cut != null && (e.Cut.Gib == null || e.Cut.Gib.Go == null)))
                Drop(i);
        }
    }

    /// <summary>The direction the body faces, built from its spine and shoulders.</summary>
    static Vector3 Front(Animator anim)
    {
        var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
        // Chest is preferred over Spine as the top of the body's up line.
        var spine = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.Spine);
        var l = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        var r = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
        var up = spine != null && hips != null ? spine.position - hips.position : Vector3.up;
        var across = l != null && r != null ? r.position - l.position : Vector3.right;
        // Shoulders across crossed with spine up gives forward; for a body standing on the world
        // axes, right crossed with up is world forward.
        var f = Vector3.Cross(across, up);
        return f.sqrMagnitude > 1e-8f ? f.normalized : Vector3.forward;
    }

    /// <summary>A small jagged shard. The mesh and material are built once and shared.</summary>
    static GameObject MakeShard(Vector3 at, Quaternion rotation, float size, Transform parent, int layer)
    {
        // A shard needs a parent to ride on; without one nothing is made.
        if (parent == null) return null;
        _shardMesh ??= ShardMesh();

        if (_shardMat == null)
        {
            // The first shader found is used, and if none is found the material is left unset and
            // each later call tries again.
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)")
                     ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                     ?? Shader.Find("Sprites/Default");
            if (sh == null) return null;

            _shardMat = new Material(sh) { name = "IxvaVel_BoneShard", hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = (int)RenderQueue.Geometry };
            // Where the shader exposes them, blending is set to one/zero with depth writing on and
            // culling off, so the shard draws opaque and from both sides.
            if (_shardMat.HasProperty("_SrcBlend")) { _shardMat.SetFloat("_SrcBlend", 1f); _shardMat.SetFloat("_DstBlend", 0f); _shardMat.SetFloat("_ZWrite", 1f); _shardMat.SetFloat("_Cull", 0f); }
            if (_shardMat.HasProperty("_BaseColor")) _shardMat.SetColor("_BaseColor", Color.white);
        }

        var go = new GameObject("IxvaVel_BoneShard") { layer = layer };
        go.transform.SetPositionAndRotation(at, rotation);

        // Local +Z is the point of the shard, and runs the length of the limb.
        go.transform.localScale = new Vector3(0.016f, 0.016f, 0.06f) * size;
        // The parent is set with world position kept, so the shard stays where it was placed.
        go.transform.SetParent(parent, true);

        go.AddComponent<MeshFilter>().sharedMesh = _shardMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _shardMat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    /// <summary>
    /// Built once into _shardMesh; the fixed seed makes the jitter of the second ring the same
    /// every time.
    /// </summary>
    static Mesh ShardMesh()
    {
        var rnd = new System.Random(77);
        var v = new List<Vector3>();
        var cols = new List<Color>();
        var tris = new List<int>();
        // Colour is held per vertex: dark at the base, skin at the middle ring, bright at the tip.
        var dark = new Color(0.42f, 0.03f, 0.03f);
        var skin = new Color(0.75f, 0.52f, 0.45f);
        var bright = new Color(0.9f, 0.86f, 0.74f);

        // A ring at the base, a second ring a little way along, and a tip - jagged so it reads as broken
        // rather than machined.
        for (int i = 0; i < 6; i++)
        {
            float a = i * MathF.PI * 2f / 6f;
            // Vertices 0-5: the unit ring at z -0.2.
            v.Add(new Vector3(MathF.Cos(a), MathF.Sin(a), -0.2f)); cols.Add(dark);
        }
        for (int i = 0; i < 6; i++)
        {
            float a = i * MathF.PI * 2f / 6f, radius = 0.62f + 0.15f * (float)rnd.NextDouble();
            // Vertices 6-11: the middle ring at z 0.45, radius 0.62 to 0.77.
            v.Add(new Vector3(MathF.Cos(a) * radius, MathF.Sin(a) * radius, 0.45f)); cols.Add(skin);
        }
        // Vertices 12-14: three uneven tip points, up to z 1, where localScale's long Z stretches
        // it.
        v.Add(new Vector3(0.25f, 0.1f, 1f));
        v.Add(new Vector3(-0.3f, 0.15f, 0.82f));
        v.Add(new Vector3(0.05f, -0.35f, 0.72f));
        cols.Add(bright); cols.Add(bright); cols.Add(bright);

        // Quads between the rings, each with a triangle up to the tip.
        for (int i = 0; i < 6; i++)
        {
            int a = i, b = (i + 1) % 6, a2 = 6 + i, b2 = 6 + (i + 1) % 6;
            tris.Add(a); tris.Add(a2); tris.Add(b); tris.Add(b); tris.Add(a2); tris.Add(b2);
            // Each pair of ring sides shares a tip point: sides 0-1 go to 12, 2-3 to 13, 4-5 to
            // 14.
            int t = 12 + (i * 3) / 6;
            tris.Add(a2); tris.Add(t); tris.Add(b2);
        }
        int tip = 12;
        tris.Add(tip); tris.Add(tip + 1); tris.Add(tip + 2);
        for (int i = 0; i < 3; i++)
        {
            // Fills the gaps between the tip points, joining each neighbouring pair to ring vertex
            // 6, 8 or 10.
            tris.Add(tip + i); tris.Add(tip + (i + 1) % 3); tris.Add(6 + i * 2);
        }

        var mesh = new Mesh { name = "IxvaVel_BoneShard", hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = v.ToArray();
        mesh.colors = cols.ToArray();
        // An all-zero UV array gives the mesh a UV channel.
        mesh.uv = new Vector2[v.Count];
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The state of one break, shared between Bend, FixedTick, LateTick and Drop.
    /// </summary>
    class Entry
    {
        public Animator Anim;
        public int Part;
        public float Until, IgnoreUntil;                // seconds, or float.MaxValue for good

        public Transform Upper;
        /// <summary>
        /// The joint point in Upper's local space.
        /// </summary>
        public Vector3 JointLocal;
        /// <summary>
        /// Null when the limb was not cut; then Anchor is null too and FixedTick skips the entry.
        /// </summary>
        public GoreKit.Cut Cut;
        public Rigidbody Anchor;

        public GameObject Shard;
        /// <summary>
        /// Applied to the severed piece's colliders during the first IgnoreFor seconds.
        /// </summary>
        public Action<Collider> Ignore;
    }
}

/// <summary>What breaks a clone's bone: being hit hard enough, a twisting grip on the limb, or the menu
/// choice on the nearest clone.</summary>
internal static class CloneBreak
{
    internal const int ArmBits = 0x50;

    const float SnapReach = 0.15f;      // of a metre
    const float SnapDegrees = 55f;
    const float SnapWindow = 0.2f;
    const float HoldReach = 0.3f;

    internal static BonePart Chosen
    {
        // A setting that doesn't parse as a BonePart falls back to the left arm.
        get => Enum.TryParse(ClonesMod.BreakChoice.Value, out BonePart p) ? p : BonePart.LeftArm;
    }

    /// <summary>Hits that will break a limb on the next <see cref="Tick"/>.</summary>
    static readonly List<(CloneBody body, int part, Vector3 at)> _pending = new();
    /// <summary>
    /// Reused buffer for the clone list in BreakNearest.
    /// </summary>
    static readonly List<CloneBody> _tmp = new();

    /// <summary>Asked from <see cref="CloneBody.OnCollision"/>. The breaking itself is deferred to
    /// <see cref="Tick"/>.</summary>
    internal static void OnImpact(CloneBody body, CloneHitbox box, float speed, Vector3 at)
    {
        // Only limp clones break from impacts, and only with the option on and a hit at or above
        // the set speed.
        if (!body.Limp || !ClonesMod.BreakBones.Value || speed < ClonesMod.BreakSpeed.Value) return;
        // Parts below 3 are never broken; an upper bone is taken to the lower bone of its limb,
        // and an already-broken limb is skipped.
        int part = CloneGore.WoundOf(body, box.Bone);
        if (part < 3) return;
        part = BrokenBones.Lower(part);
        if ((body.Broken & (1 << part)) != 0) return;
        // Several hits in one frame can queue the same limb; Break rechecks the bit, so only the
        // first takes effect.
        _pending.Add((body, part, at));
    }

    internal static void Tick()
    {
        // A clone destroyed since its hit is skipped, and the list is emptied whatever happened.
        if (_pending.Count == 0) return;
        foreach (var (body, part, at) in _pending)
            if (body != null && body.Avatar != null)
                Break(body, part, at);
        _pending.Clear();
    }

    /// <summary>Breaks the chosen limb of the clone nearest the player's head.</summary>
    internal static void BreakNearest()
    {
        var head = BoneLib.Player.Head;
        if (head == null) return;

        ClonesMod.CollectBodies(_tmp);
        CloneBody best = null;
        float bestD = float.MaxValue;
        foreach (var b in _tmp)
        {
            if (b.HipsBone == null) continue;
            // Distance is measured from the hips, squared, since only the order matters.
            float d = (b.HipsBone.position - head.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = b; }
        }
        if (best == null || best.Anim == null) return;

        int part = BrokenBones.PartOf(Chosen);
        // The snap plays at the chosen limb's joint, or at the hips when that bone is missing.
        var joint = best.Anim.GetBoneTransform(RagdollDrag.Bones[part]);
        Break(best, part, joint != null ? joint.position : best.HipsBone.position);
    }

    /// <summary>Break a limb: mark it, play the snap, tell the recording, and loosen the joint if the body
    /// is a ragdoll.</summary>
    internal static void Break(CloneBody body, int part, Vector3 at)
    {
        // A limb already broken, or already cut by other gore, is left as it is.
        int bit = 1 << part;
        if ((body.Broken & bit) != 0 || CloneGore.IsCut(body, part)) return;
        Mark(body, part);

        GoreAudio.Snap(at);
        // The recording gets BreakFlag plus the part, which Replay later repeats.
        ClonesMod.OnGore(body.RecorderId, BrokenBones.BreakFlag + part, Vector3.zero, null);

        // A live ragdoll only has its joint loosened.
        if (RagdollDrag.LiveById.TryGetValue(body.RecorderId, out var live)) Loosen(live, part);
        // A broken leg on a living, animated clone brings it down.
        else if (part >= 7 && !body.Dead)
        {
            // Legs are parts 7 and up; a leg break on a clone that is still up brings it down by
            // killing it.
            body.Dead = RagdollDrag.Kill(body, null, Vector3.zero, at, false);
            if (body.Dead)
            {
                ClonesMod.OnCloneDied(body);
                // Killing may have made a live ragdoll, so the same joint on it is loosened too.
                if (RagdollDrag.LiveById.TryGetValue(body.RecorderId, out live)) Loosen(live, part);
                CloneWrithe.Start(body, part, at);
                // When no writhe starts, health is zeroed outright.
                if (!CloneWrithe.Is(body)) body.Hp = 0f;
            }
        }

        // Bend gets the recorder id, so a live ragdoll keeps its limb and any other body has it
        // cut.
        BrokenBones.Bend(body.Avatar, part, float.MaxValue, body.RecorderId, IgnoreBody(body));
        CloneWrithe.Wounded(body, part, at);
    }

    /// <summary>
    /// Repeats a recorded break: it marks the limb, plays the snap at the joint and bends it, but
    /// sends nothing to the recording and kills no one.
    /// </summary>
    internal static void Replay(CloneBody body, int part)
    {
        if ((body.Broken & (1 << part)) != 0) return;
        Mark(body, part);

        var t = body.Anim != null ? body.Anim.GetBoneTransform(RagdollDrag.Bones[part]) : null;
        if (t != null) GoreAudio.Snap(t.position);
        BrokenBones.Bend(body.Avatar, part, float.MaxValue, body.RecorderId, IgnoreBody(body));
    }

    /// <summary>Makes a collider ignore every hitbox of the clone.</summary>
    static Action<Collider> IgnoreBody(CloneBody body) => col =>
    {
        if (col == null) return;
        // The clone's hitboxes are read when the action runs, not when it is made.
        foreach (var box in body.Boxes)
            if (box != null && box.Col != null) Physics.IgnoreCollision(col, box.Col);
    };

    internal static void HandTick(IEnumerable<CloneBody> bodies)
    {
        // Each hand keeps its own grip state, so both can hold and twist at once.
        Snap(_leftSnap, BoneLib.Player.LeftHand, Controls.Left.GripAxis, bodies);
        Snap(_rightSnap, BoneLib.Player.RightHand, Controls.Right.GripAxis, bodies);
    }

    class SnapHand
    {
        /// <summary>
        /// The clone and part held since the grip closed.
        /// </summary>
        public CloneBody Body;
        public int Part;
        public bool Holding, WasPressed;
        /// <summary>
        /// Timestamped hand rotations from within the last SnapWindow.
        /// </summary>
        public readonly List<(float time, Quaternion rot)> Turns = new();
    }

    static readonly SnapHand _leftSnap = new(), _rightSnap = new();

    /// <summary>Closing the fist on a limb and twisting while it is closed wrenches the joint apart: the
    /// hand's turn is measured over the last fifth of a second, so taking it slowly does nothing. The palm
    /// has to stay near the limb.</summary>
    static void Snap(SnapHand s, Hand hand, float grip, IEnumerable<CloneBody> bodies)
    {
        if (hand == null) return;
        var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
        // A grip only counts as pressed above 0.6 but is held until it drops below 0.35, so a grip
        // hovering near one threshold doesn't flicker.
        bool pressed = grip > 0.6f;

        if (pressed && !s.WasPressed)
        {
            // A new grip latches the nearest limb in reach; with none in reach, nothing is held
            // until the next press.
            s.Body = NearestLimb(palm, bodies, out s.Part);
            s.Holding = s.Body != null;
            s.Turns.Clear();
        }
        s.WasPressed = pressed;

        if (!s.Holding || grip < 0.35f || s.Body == null || s.Body.Anim == null
            || !Limb(s.Body.Anim, s.Part, out var boneStart, out var boneEnd)
            || (Closest(palm, boneStart, boneEnd) - palm).magnitude > HoldReach)
        {
            s.Holding = false;
            return;
        }

        // The rotation is taken in the rig's own frame, so turning the rig while the hand stays still is
        // not read as the hand turning.
        var rot = InRig(hand.transform.rotation);
        float now = Time.time;
        s.Turns.Add((now, rot));
        while (s.Turns.Count > 1 && now - s.Turns[0].time > SnapWindow) s.Turns.RemoveAt(0);

        // A turn of 60 degrees in 0.15 s breaks; the same turn over a full second never gets past
        // about 12 degrees within one window.
        if (Quaternion.Angle(s.Turns[0].rot, rot) < SnapDegrees) return;

        // Holding ends at the break, so one grip breaks at most once.
        s.Holding = false;

        // Gripping the upper bone, part 3, breaks part 4 below it.
        Break(s.Body, BrokenBones.Lower(s.Part), palm);
    }

    /// <summary>The hand's rotation with the rig's own turning taken out.</summary>
    internal static Quaternion InRig(Quaternion rotation)
    {
        var rig = BoneLib.Player.ControllerRig;
        // vrRoot is preferred, then the rig's own transform; without a rig the world rotation is
        // returned unchanged.
        var root = rig != null ? (rig.vrRoot != null ? rig.vrRoot : rig.transform) : null;
        return root != null ? Quaternion.Inverse(root.rotation) * rotation : rotation;
    }

    /// <summary>The limb of any clone nearest the player's palm, if it is within reach. The reach scales
    /// with the clone's height.</summary>
    static CloneBody NearestLimb(Vector3 palm, IEnumerable<CloneBody> bodies, out int part)
    {
        part = -1;
        CloneBody best = null;
        float bestD = float.MaxValue;
        foreach (var b in bodies)
        {
            if (b == null || b.Anim == null) continue;
            // Reach is 15 cm for a 1.76 m clone, scaled with height and clamped to 0.3..4 times; a
            // 3.52 m clone gives 30 cm.
            float reach = SnapReach * Mathf.Clamp(b.Height / 1.76f, 0.3f, 4f);
            // Parts from 3 up are tried; with a strict "less than" test, the first limb found wins
            // a tie.
            for (int p = 3; p < RagdollDrag.Bones.Length; p++)
            {
                if (!Limb(b.Anim, p, out var a, out var c)) continue;
                float d = (Closest(palm, a, c) - palm).magnitude;
                if (d > reach || d >= bestD) continue;
                bestD = d; best = b; part = p;
            }
        }
        return best;
    }

    /// <summary>The ends of the bone being held: from its joint to the next bone down the limb, or to the
    /// hand or foot for the lower bones.</summary>
    static bool Limb(Animator anim, int part, out Vector3 a, out Vector3 b)
    {
        a = b = Vector3.zero;
        var upper = anim.GetBoneTransform(RagdollDrag.Bones[part]);
        if (upper == null) return false;
        var lower = anim.GetBoneTransform(EndOf(part));
        a = upper.position;
        // Without an end bone the segment is a single point at the joint.
        b = lower != null ? lower.position : a;
        return true;
    }

    /// <summary>
    /// Odd (upper) parts end at the next bone in Bones, and the four lower parts end at the hand or
    /// foot.
    /// </summary>
    static HumanBodyBones EndOf(int part) => part switch
    {
        4 => HumanBodyBones.LeftHand,
        6 => HumanBodyBones.RightHand,
        8 => HumanBodyBones.LeftFoot,
        10 => HumanBodyBones.RightFoot,
        _ => RagdollDrag.Bones[part + 1],
    };

    static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        // p is projected onto the segment with t clamped to 0..1, so points past an end snap to
        // that end; a zero-length segment returns a.
        float t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
        return a + d * t;
    }

    internal static void Forget(CloneBody body)
    {
        // BrokenTime goes back to float.MaxValue, so the next Mark's Math.Min takes that break's
        // time.
        body.Broken = 0;
        body.BrokenTime = float.MaxValue;
        BrokenBones.Straighten(body.Anim);
    }

    /// <summary>Sets the limb's bit, and keeps the earliest time on the timeline at which a bone broke.</summary>
    static void Mark(CloneBody body, int part)
    {
        body.Broken |= 1 << part;
        // Earlier breaks win: a limb broken at playhead 3 s and another at 5 s leave 3.
        body.BrokenTime = Math.Min(body.BrokenTime, RagdollTimeline.PlayHead);
    }

    /// <summary>Loosening the joint lets the ragdoll's limb flop at that one joint - a broken limb rather
    /// than a held one - with a small kick of torque.</summary>
    static void Loosen(RagdollDrag.Live live, int part)
    {
        // The ragdoll's joints and bodies are indexed by the same part number.
        var j = live.Joint[part];
        var rb = live.Rb[part];
        if (j == null || rb == null) return;

        // Twist opens to ±150 degrees and swing to 120 each way, wider than the ragdoll's usual
        // pose.
        j.lowAngularXLimit = new SoftJointLimit { limit = -150f };
        j.highAngularXLimit = new SoftJointLimit { limit = 150f };
        j.angularYLimit = new SoftJointLimit { limit = 120f };
        j.angularZLimit = new SoftJointLimit { limit = 120f };

        // Widening the limits alone would leave the drive holding the pose; with no spring and only a little
        // damping the limb hangs free.
        j.slerpDrive = new JointDrive { positionSpring = 0f, positionDamper = 0.5f * rb.mass, maximumForce = float.MaxValue };
        // A bigger random kick than the 6 given to a hung piece in Hang.
        rb.AddTorque(UnityEngine.Random.onUnitSphere * 14f, ForceMode.VelocityChange);
    }
}
