using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;
using HarmonyLib;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace TimelineClones;

/// <summary>One clone's capsule hitbox rig, built from its Humanoid rig.</summary>
internal class CloneBody
{
    internal const int EnemyLayer = 12;
    private const string FleshBarcode = "SLZ.Backlot.SurfaceDataCard.Blood";

    internal Avatar Avatar;
    internal Animator Anim;
    internal ushort RecorderId;

    /// <summary>Rig height in metres (1.76 = average adult).</summary>
    internal float Height = 1.76f;

    internal float Hp = 100f;
    internal float Shots;
    internal int Broken;
    /// <summary>When it broke; float.MaxValue while it isn't.</summary>
    internal float BrokenTime = float.MaxValue;
    internal bool Dead;
    internal Transform LeftHand, RightHand;
    /// <summary>Where it fell.</summary>
    internal Vector3 DeathSpot;
    /// <summary>When its current stunned spell ends.</summary>
    internal float DownTime;
    internal bool GunsDown;
    internal bool VoiceMuted;
    internal float NextVoiceCheck;
    internal readonly float[] PartHits = new float[11];
    internal readonly HashSet<int> IgnoredProps = new HashSet<int>();

    internal Transform HeadBone;
    internal Transform HipsBone;
    internal Transform ChestBone;
    internal Vector3 Velocity;
    internal bool Limp;
    private Vector3 _lastHips;
    /// <summary>Last head reading taken, to know when the tape has moved on to a new frame.</summary>
    private float _lastHead = -1f;

    internal readonly List<CloneHitbox> Boxes = new();
    private readonly HashSet<int> _ignoredBodies = new();
    private readonly List<Collider> _carCols = new();
    private readonly HashSet<int> _carColIds = new();
    private readonly List<(Collider cc, Collider car)> _insideCar = new();
    /// <summary>Car colliders up to this index have had their contacts turned on.</summary>
    private int _solidUpTo;
    private float _nextCarCheck;
    private float _nextStabHit;

    private static readonly Dictionary<int, bool> _vehicleCache = new();
    private static readonly Dictionary<int, FixedJoint> _stuckBlades = new();

    /// <summary>Instance ids of every hitbox collider, across all bodies, for the game's stab fix.</summary>
    private static readonly HashSet<int> _hitCols = new();
    /// <summary>Stab contacts to forward after the physics step (no SLZ calls inside contact events).
    /// Item3 is where it landed.</summary>
    private static readonly List<(CloneHitbox box, Vector3 rel, Vector3 at)> _stabHits = new();
    /// <summary>id -> is this rigidbody a blade?</summary>
    private static readonly Dictionary<int, bool> _bladeCache = new();
    private static readonly List<(Transform bone, Vector3 local, Vector3 nrm, float until, float nextSprout)> _wounds = new();

    private sealed class Piercing
    {
        public Rigidbody Blade;
        public CloneBody Body;
        public Collider[] BladeCols;
        public HashSet<nint> OwnJoints;
        public InteractableHost Host; // its grip
        public StabSlash Slash;
        public float Since;
        public bool Hit;
    }
    private static readonly List<Piercing> _piercing = new();

    /// <summary>Record fresh velocity reads as the tape's head moves on. Call every frame the
    /// clone is advanced; frames the head didn't move are skipped.</summary>
    internal void TrackVelocity(float head)
    {
        if (Limp || HipsBone == null) return;
        // The tape head is a time in seconds; -1 before the first reading means no previous
        // sample, so the first call only seeds _lastHips.
        float dt = head - _lastHead;
        // the head didn't move on
        if (dt is >= 0f and <= 0.0001f) return;

        var hips = HipsBone.position;
        // Only short forward steps are measured: a rewind (negative dt) or a jump of a quarter
        // second or more would turn a seek into a huge false speed.
        if (_lastHead >= 0f && dt > 0f && dt < 0.25f)
        {
            // Example: hips moving 0.05 m in a 0.0167 s step reads about 3 m/s, and the lerp by
            // 0.2 moves the stored velocity a fifth of the way toward it each frame.
            var measured = (hips - _lastHips) / dt;
            if (measured.sqrMagnitude < 1600f) // under 40 m/s; coming out of limp can spike
                Velocity = Vector3.Lerp(Velocity, measured, 0.2f);
        }
        _lastHips = hips;
        _lastHead = head;
    }

    /// <summary>Full heal.</summary>
    internal void Revive()
    {
        Shots = 0f;
        // Breaking state is cleared before Dead is reset, so the body is whole again by the time
        // the revive event fires.
        if (Broken != 0) CloneBreak.Forget(this); // back up whole
        // Taken before the reset so the revive event fires only for a body that was actually dead,
        // not for a heal of a living one.
        bool wasDead = Dead;
        Hp = 100f;
        Dead = false;
        System.Array.Clear(PartHits, 0, PartHits.Length);
        if (wasDead) ClonesMod.OnCloneRevived(this);
    }

    /// <summary>Give an object the game's blood surface.</summary>
    internal static void AddFlesh(GameObject go)
    {
        // Leaves any existing surface alone; a second ImpactProperties would compete with the
        // object's own.
        if (_flesh == null || go == null || go.GetComponent<ImpactProperties>() != null) return;
        try
        {
            var ip = go.AddComponent<ImpactProperties>();
            ip.SurfaceDataCard = _flesh;
            ip.decalType = _fleshDecal;
            ip.SetupSurfaceData();
        }
        catch { }
    }

    /// <summary>Level change: every body died, so every cache below points at nothing. Stale
    /// entries cost memory all session and misread shared ids.</summary>
    internal static void ResetLevelCaches()
    {
        // Clearing _hitCols also makes the stab prefix pass every game stab straight through until
        // a new body registers its colliders.
        _hitCols.Clear();
        _stabHits.Clear();
        _flesh = null;
        // Clearing _flesh without clearing this flag would leave every later body bare for the
        // rest of the session.
        _fleshSearched = false; // find it again on this map, even if the last one had none
        _vehicleCache.Clear();
        _stuckBlades.Clear();
        // The blade cache is not cleared here; it clears itself once it passes 256 entries.
        _piercing.Clear(); // leaving a map while impaled left the list holding dead bodies
    }

    // =========================================================================================
    // Building the capsules
    // =========================================================================================

    /// <summary>Build the capsule rig onto a spawned avatar. Returns null if it isn't a humanoid.</summary>
    internal static CloneBody Build(Avatar avatar)
    {
        var anim = avatar.animator;
        // The capsules are laid between humanoid bone slots, so a non-human animator has nothing
        // to build on.
        if (anim == null || !anim.isHuman) return null;
        if (!CloneHitbox.EnsureInjected()) return null;
        FindFleshSurface();

        var b = new CloneBody { Avatar = avatar, Anim = anim };

        var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
        var head = anim.GetBoneTransform(HumanBodyBones.Head);
        var foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);

        // Scale the rig to the player's height. The authored capsules assume 1.76m; a clone of
        // differing height would otherwise float or sink by the difference.
        float height = avatar.height > 0.3f
            ? avatar.height
            : (head != null && foot != null ? Vector3.Distance(head.position, foot.position) * 1.1f : 1.76f);
        // Example: a 1.50 m player gives s = 0.85, so the 0.13 m hips capsule becomes about 0.11
        // m; the clamp keeps a bad height reading between 0.3x and 4x.
        float s = Mathf.Clamp(height / 1.76f, 0.3f, 4f);
        b.Height = height;

        var chest = anim.GetBoneTransform(HumanBodyBones.Chest)
                 ?? anim.GetBoneTransform(HumanBodyBones.Spine);
        b.HeadBone = head;
        b.LeftHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
        b.RightHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
        b.HipsBone = hips;
        b.ChestBone = chest;

        // Torso spans hips to chest, then chest to neck; the head sphere sits up off the bone.
        var neck = anim.GetBoneTransform(HumanBodyBones.Neck) ?? head;
        b.Capsule(hips, chest, 0.13f * s);
        b.Capsule(chest, neck, 0.14f * s);
        b.Sphere(head, 0.11f * s, 0.06f * s);

        // Arms, hands and legs.
        b.Capsule(anim, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, 0.05f * s);
        b.Capsule(anim, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, 0.045f * s);
        b.Capsule(anim, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, 0.05f * s);
        b.Capsule(anim, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 0.045f * s);
        b.Sphere(anim.GetBoneTransform(HumanBodyBones.LeftHand), 0.05f * s, 0f);
        b.Sphere(anim.GetBoneTransform(HumanBodyBones.RightHand), 0.05f * s, 0f);
        b.Capsule(anim, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, 0.075f * s);
        b.Capsule(anim, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, 0.055f * s);
        b.Capsule(anim, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, 0.075f * s);
        b.Capsule(anim, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, 0.055f * s);

        // Needs every box to exist first, since it pairs boxes by index.
        b.IgnoreSelf();
        if (!ClonesMod.CollideWithYou.Value) b.IgnorePlayer();
        if (ClonesMod.OptimizeRendering.Value) OptimizeRendering(avatar);
        return b;
    }

    private void Capsule(Animator anim, HumanBodyBones from, HumanBodyBones to, float radius)
        => Capsule(anim.GetBoneTransform(from), anim.GetBoneTransform(to), radius);

    private void Capsule(Transform a, Transform b, float radius)
    {
        if (a == null || b == null) return;
        var d = b.position - a.position;
        float len = d.magnitude;
        // Two bones at almost the same place would give a zero-length direction and a degenerate
        // rotation; such a segment is skipped.
        if (len < 0.01f) return;

        var go = NewBox(a, "CloneHitbox_" + a.name);
        go.transform.position = (a.position + b.position) * 0.5f;
        // The capsule's Y axis is turned to run from bone a toward bone b, matching direction = 1
        // below.
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d);
        var cc = go.AddComponent<CapsuleCollider>();
        cc.direction = 1; // Y
        cc.radius = radius;
        // Example: a 0.30 m forearm with radius 0.045 gives a 0.345 m capsule, so each cap pokes
        // past its joint.
        cc.height = len + radius; // overlap the bones: no unshielded gap at a joint
        Finish(go, a, cc);
    }

    private void Sphere(Transform bone, float radius, float up)
    {
        if (bone == null) return;
        var go = NewBox(bone, "CloneHitbox_" + bone.name);
        go.transform.position = bone.position + Vector3.up * up;
        var sc = go.AddComponent<SphereCollider>();
        sc.radius = radius;
        Finish(go, bone, sc);
    }

    private static GameObject NewBox(Transform bone, string name)
    {
        var go = new GameObject(name);
        // Kept inactive until Finish has attached every component, so nothing wakes on a
        // half-built object.
        go.SetActive(false);
        go.layer = EnemyLayer;
        go.transform.SetParent(bone, false);
        // Undo the bone's scale so the collider sizes stay in world metres.
        float scale = Mathf.Max(Mathf.Abs(bone.lossyScale.x), 0.0001f);
        // Only the X scale is read, so this assumes the bone is scaled evenly; a bone scaled by
        // 0.01 gets a child scale of 100.
        go.transform.localScale = Vector3.one / scale;
        return go;
    }

    private void Finish(GameObject go, Transform bone, Collider col)
    {
        // Kinematic rigidbody, moved by its bone.
        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        // Kinematic bodies already ignore gravity; this keeps it off if the body is later made
        // non-kinematic.
        rb.useGravity = false; // stops it from falling
        rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
        rb.interpolation = RigidbodyInterpolation.None;

        // Sit on the game's blood surface so every gun's own impact decal lands here.
        if (_flesh != null)
        {
            var ip = go.AddComponent<ImpactProperties>();
            ip.SurfaceDataCard = _flesh;
            ip.decalType = _fleshDecal;
        }

        var hb = go.AddComponent(Il2CppType.Of<CloneHitbox>()).Cast<CloneHitbox>();
        hb.Body = this; hb.Bone = bone; hb.Rb = rb; hb.Col = col;
        Boxes.Add(hb);
        // Registered globally so the game's stab hook and UnStabGame can tell hitbox colliders
        // from any other.
        _hitCols.Add(col.GetInstanceID());

        go.SetActive(true); // after the surface: Setup() at Awake hit a half-built component
        if (_flesh != null)
        {
            try { go.GetComponent<ImpactProperties>().SetupSurfaceData(); } catch { }
        }
    }

    /// <summary>The game's blood/bullet-hole material; null means capsules stay bare.</summary>
    private static DataCardReference<SurfaceDataCard> _flesh;
    /// <summary>The match picks the decal by the surface card, so it has to agree.</summary>
    private static ImpactProperties.DecalType _fleshDecal;
    /// <summary>Searched already on this level.</summary>
    private static bool _fleshSearched;

    private static void FindFleshSurface()
    {
        if (_fleshSearched) return;
        _fleshSearched = true;
        try
        {
            var byRef = new DataCardReference<SurfaceDataCard>(FleshBarcode);
            if (byRef.IsValid())
            {
                _flesh = byRef;
                // The decal type is left at its default so it stays consistent with the card
                // chosen here.
                _fleshDecal = default;
            }
            else ClonesMod.Log.Msg("Game blood surface not available; using mod blood only.");
        }
        catch (System.Exception e)
        {
            ClonesMod.Log.Warning("Couldn't load the game's blood surface (mod blood still works): " + e.Message);
        }
    }

    private static void OptimizeRendering(Avatar avatar)
    {
        foreach (var r in avatar.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var skinned = r.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                skinned.quality = SkinQuality.Bone2;
                skinned.updateWhenOffscreen = false;
                skinned.skinnedMotionVectors = false;
            }
        }
    }

    /// <summary>Ignore the player rig's own colliders, so the player's body never blocks clones.</summary>
    internal void IgnorePlayer()
    {
        var rig = BoneLib.Player.RigManager;
        if (rig == null) return;
        IgnoreAll(rig.GetComponentsInChildren<Collider>(true));
    }

    /// <summary>Ignore a car/vehicle's collider slabs.</summary>
    internal void IgnoreVehicle(Rigidbody vehicle)
    {
        // Add returns false for a vehicle already handled, so each vehicle's colliders are walked
        // once per body.
        if (vehicle == null || !_ignoredBodies.Add(vehicle.GetInstanceID())) return;
        IgnoreCar(vehicle.GetComponentsInChildren<Collider>(true));
    }

    /// <summary>Body colliders of everything that brought this body down, so it doesn't squeeze into it.</summary>
    internal void IgnoreProp(GameObject prop)
    {
        if (prop == null || !IgnoredProps.Add(prop.GetInstanceID())) return;
        var cols = prop.GetComponentsInChildren<Collider>(true);
        // Vehicles are handled as cars.
        if (prop.GetComponentInChildren<Seat>(true) != null
            || prop.GetComponentInChildren<Atv>(true) != null)
            IgnoreCar(cols);
        else IgnoreAll(cols);
    }

    /// <summary>No hitbox-vs-hitbox contacts within one body between its core bones, or between
    /// bones that are parent or grandparent of each other.</summary>
    internal void IgnoreSelf()
    {
        // Core bones are packed close together, so their capsules would always overlap and push on
        // each other.
        var exempt = new System.Collections.Generic.HashSet<Transform>();
        var ids = new[]
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
        };
        foreach (var id in ids)
        {
            var t = Anim != null ? Anim.GetBoneTransform(id) : null;
            if (t != null) exempt.Add(t);
        }
        for (int i = 0; i < Boxes.Count; i++)
            for (int j = i + 1; j < Boxes.Count; j++)
            {
                var a = Boxes[i]; var c = Boxes[j];
                if (a == null || c == null || a.Col == null || c.Col == null
                    || a.Bone == null || c.Bone == null) continue; // body still in Build
                bool both = exempt.Contains(a.Bone) && exempt.Contains(c.Bone);
                // Grandparent pairs are included because a capsule's overlap past its joint can
                // reach two bones up, e.g. a lower leg box to the hips.
                bool adjacent = a.Bone.parent == c.Bone || c.Bone.parent == a.Bone
                    || (a.Bone.parent != null && a.Bone.parent.parent == c.Bone)
                    || (c.Bone.parent != null && c.Bone.parent.parent == a.Bone);
                if (both || adjacent) Physics.IgnoreCollision(a.Col, c.Col, true);
            }
    }

    private void IgnoreAll(Il2CppArrayBase<Collider> others)
    {
        foreach (var o in others)
        {
            if (o == null) continue;
            foreach (var box in Boxes)
                if (box != null && box.Col != null) Physics.IgnoreCollision(box.Col, o, true);
        }
    }

    // ---- car solidity ----------------------------------------------------------------------

    /// <summary>Remember a car's colliders; while standing, the body ignores them.</summary>
    private void IgnoreCar(Il2CppArrayBase<Collider> cols)
    {
        foreach (var c in cols)
        {
            if (c == null || c.isTrigger) continue;
            // The id set is per body, so this skips colliders already listed for this body, not
            // for others.
            if (!_carColIds.Add(c.GetInstanceID())) continue; // already listed for this body
            _carCols.Add(c);
        }
        // A limp body is collapsing onto whatever is there, so it keeps the car solid; a standing
        // one walks through it.
        if (!Limp) IgnoreAll(cols);
    }

    internal void GoLimp()
    {
        Limp = true;
        // Restarting at zero makes RecheckCars turn every listed car collider solid again over the
        // next ticks.
        _insideCar.Clear();
        _solidUpTo = 0;
    }

    private void MakeSolid(Collider car)
    {
        if (car == null || !car.enabled || !car.gameObject.activeInHierarchy) return;
        foreach (var box in Boxes)
        {
            if (box == null || box.Col == null || !box.Col.enabled) continue;
            // Enabling contacts on a pair that already overlaps would make physics shove the
            // capsule out violently, so such pairs wait until they separate.
            if (Touching(box.Col, car))
                _insideCar.Add((box.Col, car)); // turned on later, once clear
            else Physics.IgnoreCollision(box.Col, car, false);
        }
    }

    /// <summary>Turn car contacts on a few colliders per tick, then keep turning on any pair
    /// left touching once it comes clear.</summary>
    internal void RecheckCars()
    {
        // A cap on how many colliders get made solid per tick, so many parked cars are
        // spread across a few frames.
        const int maxPerTick = 12;
        for (int t = 0; t < maxPerTick && _solidUpTo < _carCols.Count; t++)
        {
            MakeSolid(_carCols[_solidUpTo]);
            _solidUpTo++;
        }

        // Touching runs a penetration test per pair, so pairs still inside are rechecked only
        // every 0.25 s.
        if (_insideCar.Count == 0 || Time.time < _nextCarCheck) return;
        _nextCarCheck = Time.time + 0.25f;
        for (int i = _insideCar.Count - 1; i >= 0; i--)
        {
            var (cc, car) = _insideCar[i];
            if (cc == null || car == null) _insideCar.RemoveAt(i);
            else if (!Touching(cc, car))
            {
                if (cc.enabled && car.enabled && car.gameObject.activeInHierarchy)
                    Physics.IgnoreCollision(cc, car, false);
                _insideCar.RemoveAt(i);
            }
        }
    }

    internal void EndLimp()
    {
        Limp = false;
        _insideCar.Clear();
        // Resetting the head reading makes the next TrackVelocity only reseed, so the jump from
        // the limp pose isn't read as speed.
        _lastHead = -1f;
        Velocity = Vector3.zero;
        // Standing again: ignore the cars' colliders once more.
        foreach (var car in _carCols)
        {
            if (car == null || !car.enabled || !car.gameObject.activeInHierarchy) continue;
            foreach (var box in Boxes)
                if (box != null && box.Col != null) Physics.IgnoreCollision(box.Col, car, true);
        }
    }

    private static bool Touching(Collider a, Collider b)
    {
        // The cheap bounds test screens out most pairs before the exact penetration test.
        if (!a.enabled || !b.enabled || !b.gameObject.activeInHierarchy || !a.bounds.Intersects(b.bounds)) return false;
        var ta = a.transform; var tb = b.transform;
        return Physics.ComputePenetration(a, ta.position, ta.rotation, b, tb.position, tb.rotation,
            out _, out _);
    }

    // ---- contacts ---------------------------------------------------------------------------

    internal static bool IsVehicle(Rigidbody rb)
    {
        if (rb == null) return false;
        int id = rb.GetInstanceID();
        // The component search walks up and down the hierarchy, so each rigidbody is searched once
        // and the answer is cached until level change.
        if (_vehicleCache.TryGetValue(id, out var isVehicle)) return isVehicle;
        isVehicle = rb.GetComponentInChildren<Seat>(true) != null
            || rb.GetComponentInParent<Seat>() != null
            || rb.GetComponentInChildren<Atv>(true) != null
            || rb.GetComponentInParent<Atv>() != null;
        _vehicleCache[id] = isVehicle;
        return isVehicle;
    }

    internal void OnCollision(CloneHitbox box, Collision c)
    {
        var rb = c.rigidbody;
        // A standing body meeting a vehicle stops colliding with it from then on; a limp body
        // still takes the hit.
        if (!Limp && rb != null && ClonesMod.IgnoreVehicles.Value && IsVehicle(rb))
        {
            IgnoreVehicle(rb);
            return;
        }

        float speed = c.relativeVelocity.magnitude;
        // Only hits from static geometry (no rigidbody), such as hitting the ground, go to the
        // break logic.
        if (rb == null && speed >= 2f)
            CloneBreak.OnImpact(this, box, speed, c.contactCount > 0 ? c.GetContact(0).point : box.transform.position);

        bool blade = rb != null && IsBlade(rb);
        // A slow blade is slid into the body instead of bouncing off it, without blood or damage.
        if (blade && speed < 0.8f)
        {
            Pierce(rb, this);
            return;
        }
        if (speed < (blade ? 0.8f : 2f)) return;

        var at = c.contactCount > 0 ? c.GetContact(0).point : box.transform.position;
        var nrm = c.contactCount > 0 ? c.GetContact(0).normal : -c.relativeVelocity.normalized;
        if (blade)
        {
            // Example: a blade at 4 m/s gives a blood size of 2.4; the clamp holds it between 1.4
            // and 2.6.
            BloodFx.Hit(at, -c.relativeVelocity, nrm, Mathf.Clamp(1.4f + speed / 4f, 1.4f, 2.6f));
            Bleed(box, at, nrm);
            if (ClonesMod.MeleeCombat.Value && Time.time >= _nextStabHit)
            {
                _nextStabHit = Time.time + 0.4f;
                // Damage is queued, not applied, because SLZ code must not be called from inside a
                // contact event; UpdateStabs applies it after the step.
                _stabHits.Add((box, -c.relativeVelocity, at));
            }
            Pierce(rb, this, true);
            return;
        }
        BloodFx.Hit(at, -c.relativeVelocity, nrm, Mathf.Clamp(speed / 6f, 0.4f, 2f));
    }

    internal static bool IsBlade(Rigidbody rb)
    {
        int id = rb.GetInstanceID();
        if (_bladeCache.TryGetValue(id, out var isBlade)) return isBlade;
        isBlade = rb.GetComponentInParent<StabSlash>() != null
            || rb.GetComponentInChildren<StabSlash>() != null;
        // The whole cache is dropped past 256 entries rather than trimmed, so its size stays
        // bounded across a long session.
        if (_bladeCache.Count > 256) _bladeCache.Clear();
        _bladeCache[id] = isBlade;
        return isBlade;
    }

    /// <summary>Keep a wound bleeding for a while, pinned to the hitbox.</summary>
    private static void Bleed(CloneHitbox box, Vector3 at, Vector3 normal)
    {
        var t = box.transform;
        // At most 25 wounds bleed at once; the oldest is dropped first.
        if (_wounds.Count > 24) _wounds.RemoveAt(0);
        // Stored in the box's local space so the wound follows the bone as it moves; until holds
        // the time it stops bleeding, nextSprout the next spurt.
        _wounds.Add((t, t.InverseTransformPoint(at), t.InverseTransformDirection(normal),
            Time.time + 2.5f, Time.time + 0.12f));
    }

    /// <summary>Let a blade pass into the body: its colliders stop touching the hitboxes.</summary>
    private static void Pierce(Rigidbody blade, CloneBody body, bool hit = false)
    {
        foreach (var existing in _piercing)
        {
            // The same blade in the same body only refreshes its timer; a second entry would
            // ignore collisions twice and unpierce twice.
            if (existing.Blade == blade && existing.Body == body)
            {
                existing.Since = Time.time;
                existing.Hit |= hit;
                return;
            }
        }
        // At most 13 pierced blades are tracked; the oldest is made solid again before being
        // dropped.
        if (_piercing.Count > 12)
        {
            Unpierce(_piercing[0]);
            _piercing.RemoveAt(0);
        }

        var cols = new List<Collider>();
        foreach (var col in blade.GetComponentsInChildren<Collider>())
            if (col != null) cols.Add(col);
        var own = new HashSet<nint>();
        foreach (var j in blade.GetComponentsInChildren<Joint>())
            if (j != null) own.Add(j.Pointer);

        var p = new Piercing
        {
            Blade = blade,
            Body = body,
            BladeCols = cols.ToArray(),
            OwnJoints = own,
            Since = Time.time,
            Hit = hit,
            Host = blade.GetComponentInParent<InteractableHost>(),
            Slash = blade.GetComponentInChildren<StabSlash>() ?? blade.GetComponentInParent<StabSlash>(),
        };
        foreach (var bc in p.BladeCols)
            foreach (var h in body.Boxes)
                if (h != null && h.Col != null) Physics.IgnoreCollision(bc, h.Col, true);
        // Its stab joints come off in UpdateStabs, after the step: UnStab is game code, which must
        // not run inside a contact event.
        _piercing.Add(p);
    }

    /// <summary>Hook the game's stab so it skips our hitboxes.</summary>
    internal static void InstallStabHook()
    {
        Wiggles.Patches.Prefix("clone-stab",
            AccessTools.Method(typeof(StabSlash.StabPoint), "SpawnStab"),
            typeof(CloneBody), nameof(GameStabPrefix));
    }

    /// <summary>Skip the game's stab result when it's one of ours (that overlap pair is what NREs).</summary>
    private static bool GameStabPrefix(Collision c)
    {
        // Returning true lets the game's stab run as usual.
        if (_hitCols.Count == 0 || c == null) return true; // nothing of ours is loaded
        try
        {
            var other = c.collider; // who it hit
            // Only a stab whose other collider is one of our hitboxes is skipped.
            return other == null || !_hitCols.Contains(other.GetInstanceID());
        }
        catch { return true; }
    }

    /// <summary>Take the game's own stab joints off our hitboxes.</summary>
    private static void UnStabGame(Piercing p)
    {
        if (p.Slash == null) return;
        try
        {
            foreach (var point in p.Slash.stabPoints)
            {
                var joints = point != null ? point.stabJoints : null;
                if (joints == null) continue;
                // Walked backwards because UnStab removes the joint at j from the list.
                for (int j = joints.Count - 1; j >= 0; j--)
                {
                    var joint = joints[j];
                    var col = joint != null ? joint.collider : null;
                    if (col != null && _hitCols.Contains(col.GetInstanceID())) point.UnStab(j, false);
                }
            }
        }
        catch { }
    }

    private static void RemoveStabJoints(Piercing p)
    {
        if (p.Blade == null) return;
        UnStabGame(p);
        // a stuck blade's own joint stays
        _stuckBlades.TryGetValue(p.Blade.GetInstanceID(), out var keep);
        foreach (var j in p.Blade.GetComponentsInChildren<Joint>())
        {
            if (j == null || p.OwnJoints.Contains(j.Pointer)) continue; // the blade's own joints
            if (keep != null && j == keep) continue;
            var c = j.connectedBody;
            // A joint with no connected body or one tied to this body's hitbox is removed; joints
            // to anything else are left.
            if (c == null || IsPart(p.Body, c)) Object.Destroy(j);
        }
        // joints on the hitboxes that hold the blade
        foreach (var h in p.Body.Boxes)
        {
            var prb = h != null && h.Col != null ? h.Col.attachedRigidbody : null;
            if (prb == null) continue;
            foreach (var j in prb.GetComponents<Joint>())
                if (j != null && j.connectedBody == p.Blade) Object.Destroy(j);
        }
    }

    private static bool IsPart(CloneBody body, Rigidbody rb)
    {
        foreach (var h in body.Boxes)
            if (h != null && ((h.Rb != null && h.Rb == rb) || (h.Col != null && h.Col.attachedRigidbody == rb))) return true;
        return false;
    }

    private static bool Held(Piercing p)
    {
        try { return p.Host != null && p.Host.IsAttached; }
        catch { return false; }
    }

    private static void Unpierce(Piercing p)
    {
        if (p.Body == null) return;
        foreach (var bc in p.BladeCols)
        {
            if (bc == null) continue;
            foreach (var h in p.Body.Boxes)
                if (h != null && h.Col != null) Physics.IgnoreCollision(bc, h.Col, false);
        }
    }

    private static CloneHitbox StillIn(Piercing p)
    {
        foreach (var bc in p.BladeCols)
        {
            if (bc == null) continue;
            var b = bc.bounds;
            b.Expand(0.04f);
            foreach (var h in p.Body.Boxes)
                if (h != null && h.Col != null && b.Intersects(h.Col.bounds)) return h;
        }
        return null;
    }

    /// <summary>Once per frame; run it where the body is advanced.</summary>
    internal static void UpdateStabs()
    {
        foreach (var (box, rel, at) in _stabHits) if (box != null) CloneDamage.Melee(box, rel, at);
        _stabHits.Clear();

        for (int i = _wounds.Count - 1; i >= 0; i--)
        {
            var w = _wounds[i];
            // until is the end time set in Bleed, so a wound expires 2.5 s after it was made.
            if (w.bone == null || Time.time > w.until)
            {
                _wounds.RemoveAt(i);
                continue;
            }
            if (Time.time < w.nextSprout) continue;
            var at = w.bone.TransformPoint(w.local);
            var nrm = w.bone.TransformDirection(w.nrm);
            BloodFx.Hit(at, nrm, nrm, 0.35f); // world direction: the parent may be scaled
            // Tuples in a list are copies, so the updated entry has to be written back.
            _wounds[i] = (w.bone, w.local, w.nrm, w.until, Time.time + Random.Range(0.1f, 0.2f));
        }

        for (int i = _piercing.Count - 1; i >= 0; i--)
        {
            var p = _piercing[i];
            if (p.Blade == null || p.Body == null)
            {
                _piercing.RemoveAt(i);
                continue;
            }

            RemoveStabJoints(p);

            int key = p.Blade.GetInstanceID();
            bool stuck = _stuckBlades.TryGetValue(key, out var sj) && sj != null;
            bool held = Held(p);
            var lodgedIn = StillIn(p);

            // Held, in the body and moving fast: count it as a stab once.
            if (p.Hit == false && held && lodgedIn != null && !p.Blade.isKinematic)
            {
                var v = p.Blade.velocity;
                if (v.sqrMagnitude > 0.8f * 0.8f)
                {
                    p.Hit = true;
                    p.Body.StabAt(lodgedIn, p.Blade, v);
                }
            }

            // Picking up a lodged blade releases it from the body.
            if (stuck && held)
            {
                Object.Destroy(sj);
                _stuckBlades.Remove(key);
                stuck = false;
            }
            else if (!stuck && !held && lodgedIn != null && p.Body.Dead && ClonesMod.StabSticking.Value)
            {
                TryStick(p.Blade, lodgedIn);
                stuck = _stuckBlades.TryGetValue(key, out sj) && sj != null;
            }

            // A blade is made solid again only after 0.3 s since its last contact with no hitbox
            // near it, so a blade in the middle of a slash isn't pushed back out.
            if (!stuck && Time.time - p.Since >= 0.3f && lodgedIn == null)
            {
                Unpierce(p);
                _piercing.RemoveAt(i);
            }
        }
    }

    private void StabAt(CloneHitbox box, Rigidbody blade, Vector3 v)
    {
        try
        {
            var at = box.Col != null ? box.Col.ClosestPoint(blade.worldCenterOfMass) : box.transform.position;
            var nrm = -v.normalized;
            BloodFx.Hit(at, v, nrm, Mathf.Clamp(1.4f + v.magnitude / 4f, 1.4f, 2.6f));
            Bleed(box, at, nrm);
            // Shares the 0.4 s cooldown with contact stabs, so one thrust seen both ways deals
            // damage once.
            if (ClonesMod.MeleeCombat.Value && Time.time >= _nextStabHit)
            {
                _nextStabHit = Time.time + 0.4f;
                CloneDamage.Melee(box, v, at);
            }
        }
        catch { }
    }

    /// <summary>Gate is the game's StabSlash component (blade or hilt), not the display mode.</summary>
    private static void TryStick(Rigidbody blade, CloneHitbox box)
    {
        if (blade.GetComponentInParent<StabSlash>() == null &&
            blade.GetComponentInChildren<StabSlash>() == null) return;
        int key = blade.GetInstanceID();
        if (_stuckBlades.TryGetValue(key, out var existing) && existing != null) return;
        // A real grip already holds this blade with its own joint; ours takes over wrongly.
        if (blade.GetComponent<ConfigurableJoint>() != null) return;
        var boxRb = box.Col != null ? box.Col.attachedRigidbody : null;
        // A kinematic hitbox can't carry a joint load, so the blade only sticks to a non-kinematic
        // one.
        if (boxRb == null || boxRb.isKinematic) return;

        var j = blade.gameObject.AddComponent<FixedJoint>();
        j.connectedBody = boxRb;
        // A firm pull of 700 force units frees the blade, so it can still be tugged out.
        j.breakForce = 700f;
        j.breakTorque = 700f;
        j.enableCollision = false; // else it seizes the moment it lodges
        _stuckBlades[key] = j;
    }

    internal void Destroy()
    {
        foreach (var h in Boxes)
        {
            // Removed from the global set first so the stab hook stops matching colliders that are
            // about to go.
            if (h != null && h.Col != null) _hitCols.Remove(h.Col.GetInstanceID());
            if (h != null) Object.Destroy(h.gameObject);
        }
        Boxes.Clear();
    }
}
