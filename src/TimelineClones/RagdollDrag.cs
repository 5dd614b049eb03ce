/*
 * Turns animated clone bodies into physics ragdolls on demand and lets the player's hands drag
 * them or loose gore pieces. MakeLive replaces a clone's kinematic hitbox bodies with one
 * Rigidbody per tracked bone, linked by limited ConfigurableJoints. It then disables the Animator
 * and registers a Live record in both LiveById and _all; Revert undoes this and restores the
 * kinematic hitboxes. Update turns grip input into grabs and releases for each hand and drops
 * records whose body or avatar is gone. FloorGuard handles timed collision restores, tear checks
 * and lifting sunken pelvises. Clear resets the shared static state between recordings.
 */
using System.Collections.Generic;
using UnityEngine;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppArrayBase = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<UnityEngine.Collider>;
using Il2CppSLZ.Marrow;

namespace TimelineClones;

// Physical ragdolls plus controller grab.
internal static class RagdollDrag
{
    /// <summary>
    /// Equals the sum of the Mass table, so the table becomes fractions of the whole body.
    /// </summary>
    private const float MassTotal = 28.5f;
    /// <summary>
    /// Scales the bone's share of the table by the configured body weight, clamped to 10..500 kg.
    /// Example: WeightKg 57 gives the hips 6 * 57 / 28.5 = 12 kg, and the head 2.5 * 57 / 28.5 = 5
    /// kg.
    /// </summary>
    internal static float MassOf(int i) => Mass[i] * Mathf.Clamp(ClonesMod.WeightKg.Value, 10, 500) / MassTotal;

    /// <summary>
    /// TryGrab and Kill refuse to convert another clone once this many are live; clones that are
    /// already live are unaffected.
    /// </summary>
    private const int MaxLive = 16; // physics budget: live ragdolls are many small rigid bodies.

    /// <summary>
    /// Per-ragdoll record, with arrays indexed like Bones; a null entry means that bone is missing,
    /// cut or detached.
    /// </summary>
    internal class Live
    {
        /// <summary>
        /// The CloneBody this ragdoll was made from.
        /// </summary>
        public CloneBody Body;
        /// <summary>
        /// Key of this record in LiveById, taken from the body's RecorderId.
        /// </summary>
        public ushort Id;
        /// <summary>
        /// Animator enabled state before conversion, put back by Revert.
        /// </summary>
        public bool AnimWasOn;
        /// <summary>
        /// Bone transforms found through the Animator.
        /// </summary>
        public readonly Transform[] T = new Transform[Bones.Length];
        /// <summary>
        /// Rigidbodies added to the bones; hips at index 0.
        /// </summary>
        public readonly Rigidbody[] Rb = new Rigidbody[Bones.Length];
        /// <summary>
        /// Joint from each bone to its nearest uncut ancestor; index 0 stays null.
        /// </summary>
        public readonly ConfigurableJoint[] Joint = new ConfigurableJoint[Bones.Length];
        /// <summary>
        /// Every Rigidbody and joint this class added, so Revert can destroy exactly those and
        /// nothing the avatar owned.
        /// </summary>
        public readonly List<Component> Added = new();
        public readonly Quaternion[] RestRot = new Quaternion[Bones.Length]; // for writhing
        public readonly Vector3[] RestPos = new Vector3[Bones.Length];
        public readonly Vector3[] RestDir = new Vector3[Bones.Length]; // bone to child, original length
        /// <summary>
        /// Index of the bone each joint actually connects to, which differs from Parent when a bone
        /// in between was cut.
        /// </summary>
        public readonly int[] ParentOf = new int[Bones.Length];
    }

    /// <summary>
    /// Live ragdolls by recorder id. Each entry is mirrored in _all, and Remove keeps the two in
    /// step.
    /// </summary>
    internal static readonly Dictionary<ushort, Live> LiveById = new();
    private static readonly List<Live> _all = new();
    /// <summary>
    /// Per-hand state: the grab joint on the hand's rigidbody, the previous grip value for edge
    /// detection, and a count of consecutive over-limit tear readings.
    /// </summary>
    private class Grab { public ConfigurableJoint Joint; public float LastGrip; public int Strain; }
    private static readonly Grab _left = new(), _right = new();
    /// <summary>
    /// Scratch list, so Remove does not change LiveById while it is being enumerated.
    /// </summary>
    private static readonly List<ushort> _dead = new();
    /// <summary>
    /// Collider pairs whose collision IgnoreHeldFor turned off, with the Time.time at which
    /// RestoreIgnored may turn it back on.
    /// </summary>
    private static readonly List<(Collider, Collider, float)> _ignoredFor = new(); // A, B, until
    /// <summary>
    /// Time.time of each body's last floor lift.
    /// </summary>
    private static readonly Dictionary<ushort, float> _lastLift = new(); // per-body lift debounce

    /// <summary>
    /// Tracked bones. Every parent comes before its children (Parent[i] &lt; i), which DetachLimb
    /// relies on when it scans forward from the cut bone.
    /// </summary>
    internal static readonly HumanBodyBones[] Bones =
    {
        HumanBodyBones.Hips, HumanBodyBones.Chest, HumanBodyBones.Head,
        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
    };
    /// <summary>
    /// Parent index per entry of Bones, -1 for the hips. Example: 4 (left lower arm) to 3 (left
    /// upper arm) to 1 (chest) to 0 (hips).
    /// </summary>
    internal static readonly int[] Parent = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 0, 9 };

    // kg, roughly the segment's share of body weight (humanoid).
    private static readonly float[] Mass = { 6f, 6f, 2.5f, 1.2f, 0.8f, 1.2f, 0.8f, 3f, 2f, 3f, 2f };
    /// <summary>
    /// Groups of bones that share one stiffness slider.
    /// </summary>
    internal enum Part { Head, Spine, LeftArm, RightArm, LeftLeg, RightLeg }
    /// <summary>
    /// Part of each entry of Bones: hips and chest both read the spine slider.
    /// </summary>
    private static readonly Part[] PartOf =
    {
        Part.Spine, Part.Spine, Part.Head,
        Part.LeftArm, Part.LeftArm, Part.RightArm, Part.RightArm,
        Part.LeftLeg, Part.LeftLeg, Part.RightLeg, Part.RightLeg
    };

    /// <summary>
    /// True only while the clone is a ragdoll, from MakeLive until Revert or Remove.
    /// </summary>
    internal static bool IsLive(ushort id) => LiveById.ContainsKey(id);

    // Hold a physical grab.
    // PERF: a connected ConfigurableJoint is a real constraint solved in the physics pass, the
    //   cheapest way to make part of the model follow a body.
    internal static void Update(IEnumerable<CloneBody> bodies)
    {
        // Controls are sampled once per call, before either hand reads its state.
        Controls.Sample();
        UpdateHand(_left, Player.LeftHand, Controls.Left, bodies);
        UpdateHand(_right, Player.RightHand, Controls.Right, bodies);

        _dead.Clear();
        // Entries are collected first and removed after the loop, because Remove changes LiveById.
        foreach (var kv in LiveById)
        {
            // Avatar checked too: a destroyed avatar reads as unity-null.
            if (kv.Value.Body == null || kv.Value.Body.Avatar == null) _dead.Add(kv.Key);
        }
        // Remove only drops the records; no components are destroyed here.
        foreach (var d in _dead) Remove(d);
    }

    /// <summary>
    /// Turns the grip value into grab and release with hysteresis: a grab starts on a rising
    /// crossing of 0.6 and ends below 0.35. Values in between keep the current state, so a
    /// trembling grip near one threshold does not flicker.
    /// </summary>
    private static void UpdateHand(Grab g, Hand hand, Controls.HandState input, IEnumerable<CloneBody> bodies)
    {
        if (hand == null) return;
        // Analog, per hand, so each hand sees its own press edge.
        float grip = input.GripAxis;
        // A hand already attached to a game object neither grabs nor keeps a ragdoll grab.
        bool free = hand.m_CurrentAttachedGO == null;

        if (g.Joint == null)
        {
            // Needs the previous frame at or below 0.6, so holding the trigger down fires once,
            // not every frame.
            if (grip > 0.6f && g.LastGrip <= 0.6f && free && ClonesMod.RagdollDrag.Value)
                TryGrab(g, hand, bodies);
        }
        else if (grip < 0.35f || !free || g.Joint.connectedBody == null)
        {
            // Destroying the joint is the release. Releases also happen when the hand picks up
            // something else or the held body has been destroyed.
            Object.Destroy(g.Joint);
            g.Joint = null;
        }
        // Stored on every call, so the next call can detect a rising edge.
        g.LastGrip = grip;
    }

    /// <summary>
    /// Reused raycast buffer of 12 hits for FloorGuard, allocated on first use.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _floorHits;
    /// <summary>
    /// Set once reading a joint's force throws; from then on CheckTear does nothing. Clear does not
    /// reset it.
    /// </summary>
    private static bool _noForce;

    /// <summary>
    /// Metres from the palm to the closest point of a collider.
    /// </summary>
    private const float GrabReach = 0.18f;

    /// <summary>
    /// Tries a loose gib first. Otherwise it finds the hitbox collider whose closest point lies
    /// nearest the palm, within GrabReach. If that clone is not live yet, it is converted first and
    /// the hand is jointed to that point.
    /// </summary>
    private static void TryGrab(Grab g, Hand hand, IEnumerable<CloneBody> bodies)
    {
        // Falls back to the hand's own position when there is no palm transform.
        Vector3 palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

        // Loose pieces first.
        Rigidbody gib = GoreKit.NearestGib(palm, GrabReach, out Vector3 gibPoint);
        // A gib in reach always wins, even over a nearer clone hitbox.
        if (gib != null)
        {
            Attach(g, hand, palm, gib, gibPoint);
            return;
        }

        CloneBody best = null;
        CloneHitbox bestBox = null;
        Vector3 bestPoint = palm;
        // Compared as squared distances: 0.18 m gives 0.0324.
        float bestSqr = GrabReach * GrabReach;
        foreach (var body in bodies)
        {
            if (body == null || body.Avatar == null) continue;
            // Standing clones only when allowed; live or lying ones always.
            if (!LiveById.ContainsKey(body.RecorderId) && !ClonesMod.GrabStanding.Value && !IsLying(body)) continue;
            foreach (var box in body.Boxes)
            {
                if (box == null || box.Col == null) continue;
                Vector3 p = box.Col.ClosestPoint(palm);
                float d = (p - palm).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = body;
                    bestBox = box;
                    bestPoint = p;
                }
            }
        }
        if (best == null) return;
        // Conversion happens only for the body that actually won, and not when MaxLive is already
        // reached.
        if (!LiveById.ContainsKey(best.RecorderId))
        {
            if (LiveById.Count >= MaxLive) return;
            if (!MakeLive(best)) return;
        }
        // After MakeLive, box.Col.attachedRigidbody is the new bone Rigidbody, not the destroyed
        // kinematic one, so the hand pulls the ragdoll bone.
        Attach(g, hand, palm, bestBox.Col.attachedRigidbody, bestPoint);
    }

    /// <summary>A limb that has come off, into the hand that did the cut. Goes through the same
    ///  attach as a grab.</summary>
    internal static void GiveToHand(Il2CppSLZ.Marrow.Hand hand, Rigidbody piece)
    {
        // Only the player's two hands have grab state; any other hand is ignored.
        Grab g = hand == Player.LeftHand ? _left : hand == Player.RightHand ? _right : null;
        // Does nothing if that hand already has a grab joint or holds a game object.
        if (g == null || g.Joint != null || hand.m_CurrentAttachedGO != null || piece == null) return;
        Vector3 palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
        // The grab point is the palm itself, so the piece is held where it currently touches the
        // palm, with no jump.
        Attach(g, hand, palm, piece, palm);
    }

    /// <summary>
    /// Adds a ConfigurableJoint on the hand's rigidbody. Both anchors are set by hand, so the palm
    /// point and the grab point coincide as they are right now. The linear locks keep them
    /// together, while free rotation lets the held part swing around the hand.
    /// </summary>
    private static void Attach(Grab g, Hand hand, Vector3 palm, Rigidbody target, Vector3 grabPoint)
    {
        Rigidbody hrb = hand.rb;
        if (target == null || hrb == null) return;
        var j = hrb.gameObject.AddComponent<ConfigurableJoint>();
        j.autoConfigureConnectedAnchor = false;
        j.anchor = hrb.transform.InverseTransformPoint(palm);
        j.connectedBody = target;
        j.connectedAnchor = target.transform.InverseTransformPoint(grabPoint);
        // The linear locks carry the pull; the free angular axes mean the hand never twists the
        // body.
        j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
        j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
        // Switches off collision between the hand and the held body, so the two do not push each
        // other apart.
        j.enableCollision = false;
        g.Joint = j;
    }

    /// <summary>Head less than 30% of the body height above the hips.</summary>
    internal static bool IsLying(CloneBody body)
    {
        Animator anim = body.Anim;
        if (anim == null) return false;
        Transform hips = anim.GetBoneTransform(HumanBodyBones.Hips);
        Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
        if (hips == null || head == null) return false;
        // Example: Height 1.8 gives a threshold of 0.54 m, so a head 0.5 m above the hips counts
        // as lying. Returns false when the Animator or either bone is missing.
        return head.position.y - hips.position.y < 0.3f * body.Height;
    }

    /// <summary>
    /// Adds the same velocity to every non-kinematic bone of a live ragdoll. Non-live bodies,
    /// speeds under 0.1 m/s (squared 0.01) and non-finite vectors are ignored.
    /// </summary>
    internal static void Launch(CloneBody body, Vector3 velocity)
    {
        if (body == null || velocity.sqrMagnitude < 0.01f || !Wiggles.Safe.Finite(velocity)) return;
        if (!LiveById.TryGetValue(body.RecorderId, out var live)) return;
        // VelocityChange ignores mass, so light limbs and the heavy pelvis all gain the same speed
        // and the body moves as one.
        foreach (var rb in live.Rb)
            if (rb != null && !rb.isKinematic) rb.AddForce(velocity, ForceMode.VelocityChange);
    }

    /// <summary>Turns the body into a ragdoll if it is not one yet and knocks it from the hit part.</summary>
    internal static bool Kill(CloneBody body, Collider hitPart, Vector3 impulse, Vector3 at, bool wholeBody = true)
    {
        if (body == null) return false;
        if (!LiveById.ContainsKey(body.RecorderId))
        {
            if (LiveById.Count >= MaxLive || !MakeLive(body)) return false;
        }
        var live = LiveById[body.RecorderId];
        Rigidbody hit = hitPart != null ? hitPart.attachedRigidbody : null;
        // The struck bone gets the full impulse at the hit point, which also spins it.
        if (hit != null) hit.AddForceAtPosition(impulse, at, ForceMode.Impulse);
        if (wholeBody)
        {
            // Each other bone gets 15% of the impulse at its centre, so the whole body is thrown
            // as well as the hit limb.
            foreach (var rb in live.Rb)
                if (rb != null && rb != hit) rb.AddForce(impulse * 0.15f, ForceMode.Impulse);
        }
        return true;
    }

    /// <summary>
    /// Builds the ragdoll in the following order. First it records joints from other bodies that
    /// hold the clone's kinematic hitboxes. Then it strips the hitboxes' joints and bodies, adds a
    /// Rigidbody to each uncut bone and links them with joints. It rebinds the hitboxes and the
    /// recorded foreign joints to the new bodies, and finally disables the Animator and registers
    /// the record.
    /// </summary>
    private static bool MakeLive(CloneBody body)
    {
        Animator anim = body.Anim;
        if (anim == null) return false;
        var live = new Live { Body = body, Id = body.RecorderId };
        for (int i = 0; i < Bones.Length; i++) live.T[i] = anim.GetBoneTransform(Bones[i]);
        // Without hips there is no root for the joint chain, so conversion fails before anything
        // is changed.
        if (live.T[0] == null) return false;
        // Rigs without a chest use the spine bone for that slot.
        if (live.T[1] == null) live.T[1] = anim.GetBoneTransform(HumanBodyBones.Spine);

        // Joints of other bodies that hold the clone's kinematic hitboxes are moved onto the
        // ragdoll afterwards, at the same world point.
        var foreign = new List<(Joint, CloneHitbox, Vector3)>();
        // Instance ids of the clone's current kinematic hitbox bodies, used to pick out foreign
        // joints that connect to them.
        var kinIds = new HashSet<int>();
        foreach (var box in body.Boxes)
            if (box != null && box.Rb != null) kinIds.Add(box.Rb.GetInstanceID());
        try
        {
            // The search is centred on the hips and limited to a 2.5 m radius; joints held from
            // farther away are not found.
            Vector3 center = live.T[0] != null ? live.T[0].position : body.Avatar.transform.position;
            var seen = new HashSet<int>();
            foreach (var col in Physics.OverlapSphere(center, 2.5f, ~0, QueryTriggerInteraction.Collide))
            {
                var rb = col != null ? col.attachedRigidbody : null;
                if (rb == null) continue;
                foreach (var j in rb.GetComponents<Joint>())
                {
                    // seen stops a joint from being recorded twice when several of its body's
                    // colliders fall inside the sphere.
                    if (j == null || j.connectedBody == null || !seen.Add(j.GetInstanceID())
                        || !kinIds.Contains(j.connectedBody.GetInstanceID())) continue;
                    CloneHitbox owner = null;
                    foreach (var box in body.Boxes)
                    {
                        if (box != null && box.Rb == j.connectedBody)
                        {
                            owner = box;
                            break;
                        }
                    }
                    if (owner != null)
                        foreign.Add((j, owner, j.connectedBody.transform.TransformPoint(j.connectedAnchor)));
                }
            }
        }
        catch { }

        // The hitboxes' own joints and kinematic bodies go; a refused DestroyImmediate falls back to Destroy.
        foreach (var box in body.Boxes)
        {
            if (box == null || box.Rb == null) continue;
            foreach (var j in box.gameObject.GetComponents<Joint>())
            {
                if (j == null) continue;
                // If the immediate destroy is refused and the joint still exists, a deferred
                // Destroy is queued.
                Object.DestroyImmediate(j);
                if (j != null) Object.Destroy(j);
            }
            // If the Rigidbody survives, it is turned into a plain falling body until the deferred
            // destroy removes it. box.Rb is cleared either way.
            Object.DestroyImmediate(box.Rb);
            if (box.Rb != null)
            {
                box.Rb.isKinematic = false;
                box.Rb.useGravity = true;
                Object.Destroy(box.Rb);
            }
            box.Rb = null;
        }

        for (int i = 0; i < Bones.Length; i++)
        {
            Transform t = live.T[i];
            // Bones already cut off get no body, so they stay limp parts of the mesh.
            if (t == null || CloneGore.IsCut(body, i)) continue;
            var rb = t.gameObject.AddComponent<Rigidbody>();
            rb.mass = MassOf(i);
            // Low linear drag but higher angular drag, to calm spinning limbs.
            rb.drag = 0.15f;
            rb.angularDrag = 1.5f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection with a 3 m/s depenetration cap keeps fast limbs from
            // tunnelling or popping out of overlaps violently.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.maxDepenetrationVelocity = 3f;
            live.Rb[i] = rb;
            live.Added.Add(rb);
        }

        // Joints start at index 1; the hips are the root and get none.
        for (int i = 1; i < Bones.Length; i++)
        {
            if (live.Rb[i] == null) continue;
            // Skip cut ancestors up to the nearest one that still has a body.
            int p = Parent[i];
            while (p > 0 && live.Rb[p] == null) p = Parent[p];
            // Example: with the left upper arm cut, the left lower arm (4) walks 3 to 1 and joins
            // the chest. A bone whose only remaining ancestor is bodiless hips gets no joint.
            if (p < 0 || live.Rb[p] == null) continue;
            var j = live.T[i].gameObject.AddComponent<ConfigurableJoint>();
            bool leg = LegJoint(live, anim, i, out Vector3 axis, out Vector3 side, out float low, out float high, out float swingY, out float swingZ);
            if (leg)
            {
                // ConfigurableJoint axes are in the joint body's local space, so the world-space
                // leg frame is converted here.
                j.axis = live.T[i].InverseTransformDirection(axis);
                j.secondaryAxis = live.T[i].InverseTransformDirection(side);
            }
            j.connectedBody = live.Rb[p];
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
            // Non-leg bones share the same generic cone: twist -40..60 degrees, swing 50 and 35.
            j.lowAngularXLimit = new SoftJointLimit { limit = leg ? low : -40f };
            j.highAngularXLimit = new SoftJointLimit { limit = leg ? high : 60f };
            j.angularYLimit = new SoftJointLimit { limit = leg ? swingY : 50f };
            j.angularZLimit = new SoftJointLimit { limit = leg ? swingZ : 35f };
            j.rotationDriveMode = RotationDriveMode.Slerp;
            // Projection snaps a stretched joint back into place, which stops limbs separating
            // under strong pulls.
            j.projectionMode = JointProjectionMode.PositionAndRotation;
            j.enablePreprocessing = false;
            live.Joint[i] = j;
            live.ParentOf[i] = p;
            live.Added.Add(j);
        }

        CloneWrithe.Remember(live);
        foreach (var box in body.Boxes)
            if (box != null && box.Col != null) box.Rb = box.Col.attachedRigidbody;
        body.IgnoreSelf();
        body.GoLimp();
        foreach (var rb in live.Rb)
            if (rb != null) CloneBody.AddFlesh(rb.gameObject);
        // For one second, whatever the player is holding ignores the clone's colliders, so an item
        // that is inside the body when it goes limp does not collide with it.
        IgnoreHeldFor(body, 1f);

        foreach (var (j, box, world) in foreign)
        {
            try
            {
                Rigidbody to = box.Col != null ? box.Col.attachedRigidbody : null;
                // A recorded joint may have been destroyed meanwhile; one whose hitbox now has no
                // body is removed instead of left dangling.
                if (j == null) continue;
                if (to == null)
                {
                    Object.Destroy(j);
                    continue;
                }
                j.autoConfigureConnectedAnchor = false;
                j.connectedBody = to;
                // Re-aims the foreign joint at the same world point, now on the bone body, so the
                // other object keeps holding where it held.
                j.connectedAnchor = to.transform.InverseTransformPoint(world);
            }
            catch { }
        }

        live.AnimWasOn = anim.enabled;
        // With the Animator off it no longer writes the bone transforms, so the physics bodies
        // drive the pose.
        anim.enabled = false;
        // Stiffness is applied last, after every joint and mass exists.
        ApplyStiffness(live);
        LiveById[live.Id] = live;
        _all.Add(live);
        return true;
    }

    // Hip and knee joints get their axes from the pelvis frame and limits relative to the bind pose.
    private static bool LegJoint(Live live, Animator anim, int i, out Vector3 axis, out Vector3 side,
        out float low, out float high, out float swingY, out float swingZ)
    {
        axis = side = Vector3.zero;
        low = high = swingY = swingZ = 0f;
        // Indices below 7 are hips, chest, head and arms.
        if (i < 7) return false;
        try
        {
            Transform hips = live.T[0], chest = live.T[1], leftHip = live.T[7], rightHip = live.T[9];
            if (hips == null || leftHip == null || rightHip == null) return false;
            Vector3 across = rightHip.position - leftHip.position;
            if (across.sqrMagnitude < 1e-6f) return false;
            across.Normalize();
            // Without a chest, the hips' own up direction is used; either way it is made
            // perpendicular to across.
            Vector3 up = Vector3.ProjectOnPlane(chest != null ? chest.position - hips.position : hips.up, across);
            if (up.sqrMagnitude < 1e-6f) return false;
            up.Normalize();
            Vector3 forward = Vector3.Cross(across, up);

            // Indices 8 and 10 are the knees, so 7 and 9 are the hips.
            if (i != 8 && i != 10)
            {
                // Hip: flexes about the side-to-side axis, measured from straight down.
                Transform knee = live.T[i + 1];
                if (knee == null) return false;
                Vector3 thigh = (knee.position - live.T[i].position).normalized;
                float rest = -Vector3.SignedAngle(-up, thigh, across);
                axis = across;
                side = forward;
                // The allowed range is -25 to 125 degrees from straight down, shifted by the pose
                // the thigh already has. Example: a thigh hanging straight down has rest 0, giving
                // low -25 and high 125. Clamping keeps low at or below -2 and high at or above 2,
                // short of a full turn.
                low = Mathf.Clamp(-25f - rest, -177f, -2f);
                high = Mathf.Clamp(125f - rest, 2f, 177f);
                swingY = 40f;
                swingZ = 30f;
                return true;
            }

            // Knee: a hinge about the bend the bind pose already has.
            Transform upper = live.T[i - 1];
            Transform foot = anim.GetBoneTransform(i == 8 ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
            if (upper == null || foot == null) return false;
            Vector3 thighDir = (live.T[i].position - upper.position).normalized;
            Vector3 shin = (foot.position - live.T[i].position).normalized;
            // For unit vectors this length is the sine of the knee angle, so below 0.1 (about 5.7
            // degrees) the leg is almost straight and the side axis is used instead.
            Vector3 hinge = Vector3.Cross(thighDir, shin);
            if (hinge.magnitude < 0.1f) hinge = Vector3.ProjectOnPlane(across, thighDir);
            if (hinge.sqrMagnitude < 1e-6f) return false;
            hinge.Normalize();
            // Both knees get a hinge pointing the same way across the pelvis, so the bend sign is
            // the same on both sides.
            if (Vector3.Dot(hinge, across) < 0f) hinge = -hinge;
            float bend = Vector3.SignedAngle(thighDir, shin, hinge);
            axis = hinge;
            side = Vector3.ProjectOnPlane(forward, hinge);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(hinge, thighDir);
            side.Normalize();
            // About 150 degrees of bend one way and 5 the other, both measured from the bind
            // pose's bend. Example: bend 0 gives -150 and 5.
            low = Mathf.Clamp(-150f + bend, -177f, -2f);
            high = Mathf.Clamp(5f + bend, 2f, 177f);
            swingY = 6f;
            swingZ = 12f;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the bodies and joints of the cut bone and every bone below it. Any hand gripping one
    /// of them moves onto the severed piece, and foreign joints into them are released.
    /// </summary>
    internal static void DetachLimb(CloneBody body, int part, Rigidbody piece)
    {
        if (body == null || !LiveById.TryGetValue(body.RecorderId, out var live)) return;

        // A hand gripping anywhere on the cut limb moves onto the piece.
        var doomed = new HashSet<int>();
        for (int i = part; i < Bones.Length; i++)
        {
            // Only the limb's own subtree: bones under part.
            bool sub = false;
            // The walk stops before the hips (k > 0), so cutting at 0 removes only the hips
            // itself. Example: part 7 takes bones 7 and 8; bone 9 walks 9 to 0 and is kept.
            for (int k = i; k > 0; k = Parent[k]) if (k == part) { sub = true; break; }
            if (!sub || live.Rb[i] == null) continue;
            doomed.Add(live.Rb[i].GetInstanceID());
            Regrip(_left, live.Rb[i], piece);
            Regrip(_right, live.Rb[i], piece);
            if (live.Joint[i] != null)
            {
                live.Added.Remove(live.Joint[i]);
                Object.Destroy(live.Joint[i]);
                live.Joint[i] = null;
            }
            live.Added.Remove(live.Rb[i]);
            Object.Destroy(live.Rb[i]);
            live.Rb[i] = null;
        }
        // Release any other body that was jointed into the cut bones.
        if (live.T[0] != null) ReleaseJointsInto(live.T[0].position, doomed);
    }

    /// <summary>
    /// Moves a hand's grab from one body to another. The grip point is kept in world space, so the
    /// hand does not jump. A null target releases the grab, and the tear count restarts either way.
    /// </summary>
    private static void Regrip(Grab g, Rigidbody from, Rigidbody to)
    {
        if (g.Joint == null || g.Joint.connectedBody != from) return;
        g.Strain = 0;
        if (to == null) { Object.Destroy(g.Joint); g.Joint = null; return; }
        // Re-aim at the same world point on the new body rather than letting go.
        Vector3 worldPoint = from.transform.TransformPoint(g.Joint.connectedAnchor);
        g.Joint.connectedBody = to;
        g.Joint.connectedAnchor = to.transform.InverseTransformPoint(worldPoint);
    }

    // Held part pulled past its limit, sustained.
    private static void CheckTear(Grab g)
    {
        // With gore or tearing switched off, or after a failed force read, no strain builds up.
        if (g.Joint == null || !ClonesMod.Gore.Value || !ClonesMod.GoreTear.Value || _noForce)
        {
            if (g.Strain > 0) g.Strain = 0;
            return;
        }
        Rigidbody held = g.Joint.connectedBody;
        if (held == null) return;
        foreach (var live in _all)
        for (int i = 2; i < Bones.Length; i++)
        {
            if (live.Rb[i] != held || live.Joint[i] == null) continue;
            float force;
            try { force = JointForce(live.Joint[i]); }
            catch { _noForce = true; return; }
            // Threshold in newtons. Relative to body weight; the strength slider scales it.
            float limit = Mathf.Clamp(ClonesMod.WeightKg.Value, 10, 500) * 9.81f * ClonesMod.GoreTearStrength.Value;
            g.Strain = force > limit ? g.Strain + 1 : 0;
            if (g.Strain < 3) return; // a bone flex, not a pull
            g.Strain = 0;
            Vector3 outward = g.Joint.transform.position - held.position;
            // The tear direction points from the bone toward the hand holding it.
            CloneGore.OnTorn(live.Body, i, outward.normalized * 2f);
            return;
        }
        // The held body is not a tearable bone of any live ragdoll, so any earlier count is
        // dropped.
        if (g.Strain > 0) g.Strain = 0;
    }

    // Kept out of line so a failing force readback is caught by the caller.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static float JointForce(Joint j) => j.currentForce.magnitude;

    /// <summary>
    /// Re-masses every live bone from the current weight setting and re-applies the drives, which
    /// scale with mass.
    /// </summary>
    internal static void RefreshWeight()
    {
        foreach (var live in _all)
        {
            if (live == null) continue;
            for (int i = 0; i < Bones.Length; i++)
                if (live.Rb[i] != null) live.Rb[i].mass = MassOf(i);
            ApplyStiffness(live);
        }
    }

    // Other bodies jointed to this ragdoll's bones let go of it.
    private static void ReleaseJointsInto(Live live)
    {
        try
        {
            var bones = new HashSet<int>();
            foreach (var r in live.Rb) if (r != null) bones.Add(r.GetInstanceID());
            ReleaseJointsInto(live.T[0] != null ? live.T[0].position : Vector3.zero, bones);
        }
        catch { }
    }

    /// <summary>
    /// Destroys joints on nearby bodies that connect into the given bones. Bodies that are
    /// themselves in the set are skipped, so joints between bones of the same ragdoll are left
    /// alone.
    /// </summary>
    private static void ReleaseJointsInto(Vector3 center, HashSet<int> bones)
    {
        foreach (var col in Physics.OverlapSphere(center, 2.5f, ~0, QueryTriggerInteraction.Collide))
        {
            var rb = col != null ? col.attachedRigidbody : null;
            if (rb == null || bones.Contains(rb.GetInstanceID())) continue;
            foreach (var j in rb.GetComponents<Joint>())
                if (j != null && j.connectedBody != null && bones.Contains(j.connectedBody.GetInstanceID()))
                    Object.Destroy(j); // the foreign body lets go of the ragdoll
        }
    }

    // What the player holds ignores the clone's colliders for the given time.
    private static void IgnoreHeldFor(CloneBody body, float seconds)
    {
        try
        {
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                var held = hand != null ? hand.m_CurrentAttachedGO : null;
                if (held == null) continue;
                // The root is taken from the held object's parent Rigidbody when it has one, so
                // the whole held item is covered and not just the part the hand touches.
                var root = held.GetComponentInParent<Rigidbody>() != null
                    ? held.GetComponentInParent<Rigidbody>().transform.root : held.transform.root;
                foreach (var hc in root.GetComponentsInChildren<Collider>())
                {
                    if (hc == null) continue;
                    foreach (var box in body.Boxes)
                    {
                        if (box == null || box.Col == null) continue;
                        Physics.IgnoreCollision(hc, box.Col, true);
                        _ignoredFor.Add((hc, box.Col, Time.time + seconds));
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. Pairs whose colliders still overlap are
    /// pushed back 0.25 s at a time, so collision never resumes with the objects inside each other.
    /// A pair with a destroyed collider is dropped without a call.
    /// </summary>
    private static void RestoreIgnored()
    {
        for (int i = _ignoredFor.Count - 1; i >= 0; i--)
        {
            var (a, b, until) = _ignoredFor[i];
            if (Time.time < until) continue;
            if (a != null && b != null && a.enabled && b.enabled && a.bounds.Intersects(b.bounds))
            {
                _ignoredFor[i] = (a, b, Time.time + 0.25f); // still inside it, try again
                continue;
            }
            if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
            _ignoredFor.RemoveAt(i);
        }
    }

    // Lifts a pelvis that has sunk into the floor, at most every 0.3 s per body.
    // PERF: one raycast per ragdoll per frame, while any ragdoll exists.
    internal static void FloorGuard()
    {
        if (_ignoredFor.Count > 0) RestoreIgnored();
        if (_all.Count == 0) return;
        CheckTear(_left); CheckTear(_right);
        if (_floorHits == null) _floorHits = new Il2CppStructArray<RaycastHit>(12);
        // Everything but Ignore Raycast and layer 12.
        int mask = ~((1 << 2) | (1 << 12));
        foreach (var live in _all)
        {
            live.Body?.RecheckCars();
            var pelvis = live.Rb[0];
            if (pelvis == null) continue;
            Vector3 p = pelvis.position;
            // The ray starts 0.6 m above the pelvis and reaches down to the pelvis, so it finds
            // ground the pelvis has sunk below.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.6f, Vector3.down, _floorHits, 0.6f, mask, QueryTriggerInteraction.Ignore);
            float worst = 0f;
            for (int i = 0; i < n; i++)
            {
                var h = _floorHits[i];
                // Only walkable static surfaces count: a normal with y at least 0.7 (about 45
                // degrees) and no attached rigidbody.
                if (h.collider == null || h.normal.y < 0.7f || h.collider.attachedRigidbody != null) continue;
                // How far the pelvis must rise to sit 0.12 m above that surface. Example: floor at
                // 1.0 and pelvis at 0.95 gives 0.17; a pelvis at 1.10 gives 0.02, which is under
                // 0.03 and skipped.
                worst = Mathf.Max(worst, h.point.y - p.y + 0.12f);
            }
            if (worst <= 0.03f) continue;
            if (_lastLift.TryGetValue(live.Id, out var last) && Time.time - last < 0.30f) continue;
            _lastLift[live.Id] = Time.time;
            // Every bone moves by the same amount, so the joints are not stretched.
            foreach (var r in live.Rb)
            {
                if (r == null) continue;
                r.position += Vector3.up * worst;
                var v = r.velocity;
                // Downward speed is cancelled and horizontal speed halved, so the body does not
                // sink straight back.
                if (v.y < 0f) r.velocity = new Vector3(v.x * 0.5f, 0f, v.z * 0.5f);
            }
        }
    }

    // Swap back to the animated clone in place, mid-motion.
    internal static void Revert(ushort id)
    {
        if (!LiveById.TryGetValue(id, out var live)) return;
        if (_left.Joint != null && System.Array.IndexOf(live.Rb, _left.Joint.connectedBody) >= 0) { Object.Destroy(_left.Joint); _left.Joint = null; }
        if (_right.Joint != null && System.Array.IndexOf(live.Rb, _right.Joint.connectedBody) >= 0) { Object.Destroy(_right.Joint); _right.Joint = null; }
        ReleaseJointsInto(live);
        // Reverse order removes each joint before the Rigidbody it was added after.
        for (int i = live.Added.Count - 1; i >= 0; i--)
            if (live.Added[i] != null) Object.DestroyImmediate(live.Added[i]);
        if (live.Body != null)
        {
            // Give the colliders back their kinematic bodies.
            if (live.Body.Anim != null) live.Body.Anim.enabled = live.AnimWasOn;
            live.Body.Revive();
            foreach (var box in live.Body.Boxes)
            {
                if (box == null) continue;
                var rb = box.gameObject.AddComponent<Rigidbody>();
                rb.isKinematic = true; rb.useGravity = false;
                box.Rb = rb;
            }
            // Runs after the hitboxes have their kinematic bodies back.
            live.Body.EndLimp();
        }
        Remove(id);
    }
    /// <summary>
    /// Forgets the record only; no components are touched.
    /// </summary>
    private static void Remove(ushort id)
    {
        if (LiveById.TryGetValue(id, out var live)) _all.Remove(live);
        LiveById.Remove(id);
    }

    // --- per-part stiffness ---------------------------------------------------------------------
    // Every segment gets a joint drive whose strength comes from its part, plus an angular drag so
    // high stiffness does not turn into a buzz; the drive scales with the segment's mass.

    /// <summary>Strength of one part as 0..1: the part's slider or the whole-body one, whichever
    ///  is higher.</summary>
    internal static float StiffnessOf(Part part)
    {
        float partSlider = part switch
        {
            Part.Head => ClonesMod.StiffHead.Value,
            Part.Spine => ClonesMod.StiffSpine.Value,
            Part.LeftArm => ClonesMod.StiffLeftArm.Value,
            Part.RightArm => ClonesMod.StiffRightArm.Value,
            Part.LeftLeg => ClonesMod.StiffLeftLeg.Value,
            _ => ClonesMod.StiffRightLeg.Value,
        };
        // Example: part slider 40 and whole-body slider 70 give 0.7.
        return Mathf.Clamp01(Mathf.Max(partSlider, ClonesMod.StiffWhole.Value) / 100f);
    }

    /// <summary>Apply the current per-part strength to every joint of one live ragdoll.</summary>
    internal static void ApplyStiffness(Live live)
    {
        // Index 0 is skipped, because the hips have no joint.
        for (int i = 1; i < Bones.Length; i++)
        {
            var j = live.Joint[i];
            if (j == null) continue;
            // Stiffness 0 is a floppy ragdoll.
            {
                float s = StiffnessOf(PartOf[i]);
                float m = live.Rb[i] != null ? live.Rb[i].mass : 1f;
                float k = s * s * 900f * m;      // (30 * s)^2 * m
                // Example: s 0.5 on a 6 kg chest gives spring 1350 and damper 78.
                float damp = (s * 25f + 0.5f) * m;
                j.slerpDrive = new JointDrive
                {
                    positionSpring = k, positionDamper = damp,
                    maximumForce = float.MaxValue,
                };
            }
            // Angular drag runs from 1.5 at stiffness 0, the value MakeLive sets, up to 8 at full
            // stiffness. Example: s 0.5 gives 4.75.
            if (live.Rb[i] != null) live.Rb[i].angularDrag = Mathf.Lerp(1.5f, 8f, StiffnessOf(PartOf[i]));
        }
    }

    /// <summary>Re-apply after a slider moves, so the change shows without waiting for a new spawn.</summary>
    internal static void RefreshStiffness()
    {
        // Runs for every live ragdoll at once.
        foreach (var live in _all) if (live != null) ApplyStiffness(live);
    }

    /// <summary>Full reset, used on a new recording or a recording switch.</summary>
    internal static void Clear()
    {
        // Forgets all live records without destroying their ragdoll components.
        CloneWrithe.Clear();
        LiveById.Clear();
        _all.Clear();
        // A hand still holding lets go, so its grab joint does not stay pinned to the hand.
        if (_left.Joint != null) Object.Destroy(_left.Joint);
        if (_right.Joint != null) Object.Destroy(_right.Joint);
        _left.Joint = _right.Joint = null;
    }
}
