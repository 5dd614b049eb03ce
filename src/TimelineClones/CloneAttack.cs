/*
 * Lets clones hurt the player in two ways. CloneFired, called for each clone shot, tests the ray
 * from the gun's fire point against tubes laid along the player's bones, checks for cover, then
 * spawns blood and deals damage. Tick runs every step, turns clone hands that reach a limb into
 * Hold records, and from there pulls the pelvis, rips a limb or, when throwing is on, ragdolls the
 * player onto a jointed anchor that Carry moves and Drop releases. Both paths share the cached
 * bone arrays, which Remember refreshes whenever the avatar's animator changes. StandUp gets the
 * player back up once the body settles after a carry.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using HarmonyLib;
using BoneLib;

namespace TimelineClones;

// Clones fighting the player: their shots are traced against my body, and
// their hands grab my limbs, pull, rip, or pick me up and throw me.
internal static class CloneAttack
{
    /// <summary>
    /// The reach and distance limits below are multiplied by the avatar scale where they are used.
    /// Times are in seconds and are compared with Time.time; speeds are in metres per second.
    /// </summary>
    private const float GrabReach = 0.16f;
    private const float Dwell = 0.2f;
    private const float LetGoFar = 0.6f;
    private const float RipDistance = 0.4f;
    private const float RipSpeed = 2f;
    private const float HoldBefore = 0.15f;
    private const float ClosedBelow = 0.75f;
    private const float PullPerMetre = 400f;
    private const float MaxPull = 300f;
    private const float NoRipDamage = 25f;
    private const float Range = 300f;
    private const float ThrowSpeed = 3f;
    private const float ThrowBoost = 1.4f;
    private const float MaxThrow = 25f;
    private const float MaxCarry = 10f;
    private const float StandUpAfter = 2.5f;

    // Tube radius of each of my bones at a 1.76 m avatar.
    private static readonly float[] Thickness =
        { 0.15f, 0.17f, 0.11f, 0.06f, 0.05f, 0.06f, 0.05f, 0.09f, .065f, 0.09f, .065f };
    /// <summary>
    /// _holds has one entry per grabbing clone hand. _touching holds the time each hand, keyed by
    /// instance ID, first came within reach. _openest holds the widest finger gap seen for each
    /// hand.
    /// </summary>
    private static readonly List<Hold> _holds = new();
    private static readonly List<CloneBody> _tmp = new();
    private static readonly Dictionary<int, float> _openest = new();
    private static readonly Dictionary<int, float> _touching = new();
    /// <summary>
    /// Index i in both arrays matches Thickness[i] and RagdollDrag.Bones[i]; Remember fills them.
    /// </summary>
    private static readonly Transform[] _mine = new Transform[11];      // this rig's bones
    private static readonly Transform[] _ends = new Transform[11];      // where each bone ends

    private static Animator _myAnim;
    /// <summary>
    /// _carrier is the hold that is lifting me; _joint and _anchor exist only while it does.
    /// </summary>
    private static Hold _carrier;
    private static ConfigurableJoint _joint;
    private static Rigidbody _anchor;
    /// <summary>
    /// _down is set on pickup, and _standAt is the earliest time StandUp may act.
    /// </summary>
    private static bool _down;
    private static float _standAt;

    // Hooks other parts can set: a rip of one of my limbs, a shot that hit
    // me, and whether to stay down instead of getting up.
    internal static Action<int, Vector3> RipMyLimb;
    internal static Action<Vector3, Vector3> ShotMe;
    internal static System.Func<bool> KeepDown;

    // Sweep a clone's shot against my body, from the gun's fire point along
    // where it points.
    internal static void CloneFired(Gun gun)
    {
        if (!ClonesMod.ClonesShootYou.Value || gun == null || gun.firePointTransform == null) return;
        if (InMyHands(gun)) return;
        RigManager rig = Player.RigManager;
        Animator mine = rig != null && rig.avatar != null ? rig.avatar.animator : null;
        if (mine == null || !mine.isHuman) return;
        if (mine != _myAnim) Remember(mine);                               // my rig changed (avatar reload)

        // Example: a 0.88 m avatar gives scale 0.5 and halves every tube; the clamp keeps tiny or
        // huge avatars within 0.3 to 4.
        float scale = Mathf.Clamp(rig.avatar.height / 1.76f, 0.3f, 4f);
        Vector3 from = gun.firePointTransform.position;
        Vector3 dir = gun.firePointTransform.forward;
        // best is the nearest entry distance over all bones. It stays float.MaxValue when no tube
        // is crossed, and the Range test then drops the shot.
        float best = float.MaxValue;
        for (int i = 0; i < _mine.Length; i++)
        {
            if (_mine[i] == null) continue;
            if (!Crosses(from, dir, _mine[i].position, EndOf(i),
                         Thickness[i] * scale, out float d)) continue;
            if (d < best) best = d;
        }
        if (best > Range) return;
        // Cover is only looked for between the barrel and the point where the shot enters me.
        if (Blocked(from, dir, best, gun, rig)) return;

        Vector3 point = from + dir * best;
        BloodFx.Hit(point, dir, -dir, 1.1f);                             // blood backs the shot
        GoreAudio.BulletHit(point);
        Health health = rig.health;
        if (health != null)
            health.TAKEDAMAGE(Mathf.Max(0f, ClonesMod.CloneShotDamage.Value));
        ShotMe?.Invoke(point, dir);
    }

    // A gun held in one of my hands is mine, so its shots pass through me.
    private static bool InMyHands(Gun gun)
    {
        Hand[] hands = { Player.LeftHand, Player.RightHand };
        foreach (Hand hand in hands)
        {
            GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
            if (held != null && held.GetComponentInParent<Gun>() == gun) return true;
        }
        return false;
    }

    // Closest approach on the segment to the ray, then -- when the line
    // passes alongside rather than into the rod -- back along the ray to
    // the tube it grazes. Returns false when nothing is within `r`.
    private static bool Crosses(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
    {
        // Step one finds the point on the segment nearest the ray's line. A zero-length or
        // parallel segment leaves s at 0, its start.
        t = 0f;
        Vector3 v = b - a;
        float len2 = Vector3.Dot(v, v);
        float s = 0f;
        if (len2 > 1e-8f)
        {
            float c = Vector3.Dot(d, v), denom = len2 - c * c;
            if (denom > 1e-8f)
                s = Mathf.Clamp01((Vector3.Dot(v, o - a) - c * Vector3.Dot(d, o - a)) / denom);
        }
        // This assumes d has unit length, as a transform's forward does. The result is clamped to
        // 0 so targets behind the barrel are measured from the muzzle.
        float along = Mathf.Max(0f, Vector3.Dot(a + v * s - o, d));     // re-anchor on the ray
        if (len2 > 1e-8f) s = Mathf.Clamp01(Vector3.Dot(o + d * along - a, v) / len2);
        float dist = Vector3.Distance(o + d * along, a + v * s);
        if (dist > r) return false;
        // Backs off from the closest approach to where the ray enters the tube. Example: along 5
        // m, dist 0.03, r 0.06 gives t = 5 − √(0.0036 − 0.0009) ≈ 4.948 m.
        t = Mathf.Max(0f, along - Mathf.Sqrt(r * r - dist * dist));
        return true;
    }

    // A wall, a prop or the ground between the barrel and where the shot
    // would have arrived. My own rig, the firing gun, clone hitboxes and
    // light loose props don't count as cover.
    private static bool Blocked(Vector3 from, Vector3 dir, float distance, Gun gun, RigManager rig)
    {
        // The mask leaves out layer 2, Unity's Ignore Raycast layer. The trace stops 2 cm before
        // the entry point, so only things in front of it count.
        var hits = Physics.RaycastAll(from, dir,
            Mathf.Max(0f, distance - 0.02f), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Collider c = hit.collider;
            if (c == null || c.transform.IsChildOf(rig.transform)) continue;
            if (c.GetComponentInParent<Gun>() == gun) continue;
            // A clone's own limb is not cover.
            if (CloneHitbox.Injected
                && c.GetComponent(Il2CppInterop.Runtime.Il2CppType.Of<CloneHitbox>()) != null)
                continue;
            Rigidbody crb = c.attachedRigidbody;
            // Example: a loose 1.5 kg box does not block, but a kinematic one or one of 2 kg does.
            if (crb != null && !crb.isKinematic && crb.mass < 2f) continue;
            return true;
        }
        return false;
    }

    // Each tick: clone hands close to my limbs grab them, then pull, rip,
    // or carry me until they let go.
    internal static void Tick()
    {
        RigManager rig = Player.RigManager;
        Animator mine = rig != null && rig.avatar != null ? rig.avatar.animator : null;
        if (!ClonesMod.ClonesGrabYou.Value || mine == null || !mine.isHuman)
        {
            Drop(Vector3.zero);
            _holds.Clear();
            StandUp(rig);
            return;
        }
        if (mine != _myAnim) Remember(mine);
        float scale = Mathf.Clamp(rig.avatar.height / 1.76f, 0.3f, 4f);
        ClonesMod.CollectBodies(_tmp);
        // Destroyed hands are removed walking backwards so the indices stay valid.
        for (int i = _holds.Count - 1; i >= 0; i--)
            if (_holds[i].Hand == null) _holds.RemoveAt(i);
        foreach (CloneBody b in _tmp)
        {
            // Skipped clones neither start nor refresh holds. If one is carrying me, its stale
            // Seen makes the check below drop me.
            if (b.Dead || b.Limp || b.Anim == null) continue;
            Check(b, b.LeftHand, HumanBodyBones.LeftMiddleDistal, scale, rig);
            Check(b, b.RightHand, HumanBodyBones.RightMiddleDistal, scale, rig);
        }
        // A carrying hand that is gone or was not seen this step lets go.
        if (_carrier != null)
        {
            // Check stamps Seen with Time.fixedTime, so a carrier that was not checked this step
            // fails this equality.
            if (_carrier.Hand == null || _carrier.Seen != Time.fixedTime)
            {
                _holds.Remove(_carrier);
                Drop(Vector3.zero);
            }
        }
        StandUp(rig);
    }

    // One clone hand: starts a hold after touching a limb long enough (or
    // closing its fingers), then carries, rips or pulls.
    private static void Check(CloneBody body, Transform hand, HumanBodyBones tip, float scale, RigManager rig)
    {
        if (hand == null) return;
        Vector3 p = hand.position;
        // The instance ID keys both the dwell timer and the finger-gap record.
        int id = hand.GetInstanceID();
        Hold hold = null;
        foreach (Hold h in _holds)
        {
            if (h.Hand == hand) { hold = h; break; }
        }

        if (hold == null)
        {
            int part = Nearest(p, out float dist);
            if (part < 0 || dist > GrabReach * scale)
            {
                _touching.Remove(id);
                return;
            }
            if (!_touching.TryGetValue(id, out float since))
                _touching[id] = since = Time.time;
            // A hand must stay within reach for 0.2 s, unless its fingers close sooner.
            if (Time.time - since < Dwell && !Closed(body.Anim, hand, tip)) return;
            _touching.Remove(id);
            hold = new Hold
            {
                Hand = hand, Part = part, Start = p, Last = p,
                Since = Time.time, LastMoved = Time.time, Seen = Time.fixedTime
            };
            _holds.Add(hold);
            GoreAudio.BulletHit(p);
            // Only a new hold made while nothing carries me lifts me.
            if (ClonesMod.ClonesThrowYou.Value && _carrier == null)
                PickUp(hold, p, rig);
            return;
        }

        hold.Seen = Time.fixedTime;
        // Velocity is taken over the time since the hand last moved. Example: 0.05 m after 0.02 s
        // is 2.5 m/s. After 0.1 s without movement, speed reads zero.
        if ((p - hold.Last).sqrMagnitude > 1e-8f)
        {
            hold.Vel = (p - hold.Last) / Mathf.Max(Time.time - hold.LastMoved, 0.001f);
            hold.Speed = hold.Vel.magnitude;
            hold.Last = p;
            hold.LastMoved = Time.time;
        }
        else if (Time.time - hold.LastMoved > 0.1f)
        {
            hold.Vel = Vector3.zero;
            hold.Speed = 0f;
        }

        if (hold == _carrier)
        {
            Carry(hold, p, body, tip);
            return;
        }
        if (ClonesMod.ClonesThrowYou.Value)
        {
            // In throw mode, holds that are not carrying never pull or rip. They only end when the
            // hand strays from the limb.
            if ((p - OnLimb(hold.Part, p)).magnitude > LetGoFar * scale) _holds.Remove(hold);
            return;
        }
        if (Time.time - hold.Since >= HoldBefore)
        {
            // Example at scale 1: after 0.15 s, a hand 0.4 m from where it grabbed and moving at 2
            // m/s or faster tears the limb.
            if ((p - hold.Start).magnitude >= RipDistance * scale && hold.Speed >= RipSpeed)
            {
                _holds.Remove(hold);
                // The rip velocity points along the hand's total displacement, at no less than 3
                // m/s.
                Rip(hold.Part, (p - hold.Start).normalized * Mathf.Max(hold.Speed, 3f), p);
                return;
            }
        }
        Vector3 onLimb = OnLimb(hold.Part, p);
        if ((p - onLimb).magnitude > LetGoFar * scale)
        {
            _holds.Remove(hold);
            return;
        }
        Transform pelvis = rig.physicsRig != null ? rig.physicsRig.m_pelvis : null;
        Rigidbody rb = pelvis != null ? pelvis.GetComponent<Rigidbody>() : null;
        if (rb != null)
            rb.AddForce(Vector3.ClampMagnitude((p - onLimb) * PullPerMetre, MaxPull));
    }

    private static void Rip(int part, Vector3 velocity, Vector3 at)
    {
        // A set RipMyLimb hook takes over. Without one, a rip is only a snap sound and 25 damage.
        if (RipMyLimb != null)
        {
            RipMyLimb(part, velocity);
            return;
        }
        GoreAudio.Snap(at);
        Health health = Player.RigManager != null ? Player.RigManager.health : null;
        if (health != null)
            health.TAKEDAMAGE(NoRipDamage);
    }

    // Ragdoll me and pin the grabbed body part to a kinematic anchor that
    // follows the clone's hand.
    private static void PickUp(Hold h, Vector3 p, RigManager rig)
    {
        PhysicsRig physics = rig != null ? rig.physicsRig : null;
        PhysTorso torso = physics != null ? physics.torso : null;
        if (torso == null) return;
        // Part 2 pins the head, parts 7 and above pin the pelvis, and every other part pins the
        // chest.
        Rigidbody grabbed = h.Part == 2 ? torso.rbHead : h.Part >= 7 ? torso.rbPelvis : torso.rbChest;
        if (grabbed == null) return;
        try
        {
            // If any of these calls fails, no joint or anchor is made and no carry starts.
            physics.RagdollRig();
            physics.DisableBallLoco();
            physics.PhysicalLegs();
        }
        catch (Exception e)
        {
            ClonesMod.Log.Warning("Picked up: " + e.Message);
            return;
        }
        var holder = new GameObject("IxvaVel_CloneHold");
        holder.transform.position = p;
        _anchor = holder.AddComponent<Rigidbody>();
        _anchor.isKinematic = true;
        _joint = grabbed.gameObject.AddComponent<ConfigurableJoint>();
        _joint.autoConfigureConnectedAnchor = false;
        _joint.connectedBody = _anchor;
        // The joint anchor is the grab point in the grabbed body's local space, and the connected
        // anchor is the anchor's own origin. This keeps that point at the hand while the three
        // locked axes leave rotation free, so the body dangles.
        _joint.anchor = grabbed.transform.InverseTransformPoint(p);
        _joint.connectedAnchor = Vector3.zero;
        _joint.xMotion = ConfigurableJointMotion.Locked;
        _joint.yMotion = ConfigurableJointMotion.Locked;
        _joint.zMotion = ConfigurableJointMotion.Locked;
        _joint.projectionMode = JointProjectionMode.PositionAndRotation;
        _joint.projectionDistance = 0.2f;
        _carrier = h;
        _down = true;
        // A _standAt of float.MaxValue keeps StandUp waiting until Drop sets a real time.
        _standAt = float.MaxValue;
        ClonesMod.Log.Msg("A clone picked you up");
    }

    // Move the anchor with the hand; let go when the fingers open, after a
    // swing peaks or reverses (a throw), or after carrying too long.
    private static void Carry(Hold h, Vector3 p, CloneBody body, HumanBodyBones tip)
    {
        // If the joint or anchor has been destroyed, the carry ends without a throw.
        if (_anchor == null || _joint == null)
        {
            _holds.Remove(h);
            Drop(Vector3.zero);
            return;
        }
        _anchor.MovePosition(p);
        bool closed = Closed(body.Anim, h.Hand, tip);
        if (closed) h.WasClosed = true;
        if (h.Speed > h.Peak)
        {
            h.Peak = h.Speed;
            h.PeakVel = h.Vel;
        }
        // Example: a peak of 4 m/s releases once speed falls below 2.2 m/s or turns against
        // PeakVel, and Drop then throws at 4 × 1.4 = 5.6 m/s.
        bool swung = h.Peak >= ThrowSpeed;
        bool release = h.WasClosed && !closed
                       || swung && (h.Speed < h.Peak * 0.55f || Vector3.Dot(h.Vel, h.PeakVel) < 0f)
                       || Time.time - h.Since > MaxCarry;
        // A slow hand that never reached throw speed resets its peak, so a later swing is measured
        // from rest.
        if (!swung && h.Speed < 0.5f) h.Peak = 0f;
        if (!release) return;
        _holds.Remove(h);
        Drop(swung ? h.PeakVel * ThrowBoost : h.Vel);
    }

    private static void Drop(Vector3 velocity)
    {
        // Without a carrier, Drop only clears the joint and anchor, and it starts no stand-up
        // timer.
        if (_joint != null) UnityEngine.Object.Destroy(_joint);
        if (_anchor != null) UnityEngine.Object.Destroy(_anchor.gameObject);
        _joint = null;
        _anchor = null;
        if (_carrier == null) return;
        _carrier = null;
        _standAt = Time.time + StandUpAfter;
        // Below 0.2 m/s (0.2² = 0.04), or at a non-finite velocity, no throw is applied. Otherwise
        // the speed is clamped to 25 m/s.
        if (velocity.sqrMagnitude < 0.04f || !Wiggles.Safe.Finite(velocity)) return;
        velocity = Vector3.ClampMagnitude(velocity, MaxThrow);
        PhysicsRig physics = Player.RigManager != null ? Player.RigManager.physicsRig : null;
        PhysTorso torso = physics != null ? physics.torso : null;
        if (torso == null) return;
        Rigidbody[] bodies =
        {
            torso.rbHead, torso.rbNeck, torso.rbChest, torso.rbSpine, torso.rbPelvis,
            physics.rbKnee, physics.rbFeet
        };
        foreach (Rigidbody rb in bodies)
        {
            // Every non-kinematic body gets the same velocity, so the whole body leaves as one
            // piece.
            if (rb != null && !rb.isKinematic) rb.velocity = velocity;
        }
        ClonesMod.Log.Msg($"Thrown at {velocity.magnitude:0.0} m/s");
    }

    // Once I have settled after being dropped, get back on my feet.
    private static void StandUp(RigManager rig)
    {
        if (!_down || _carrier != null || Time.time < _standAt) return;
        PhysicsRig physics = rig != null ? rig.physicsRig : null;
        if (physics == null)
        {
            _down = false;
            return;
        }
        Rigidbody pelvisRb = physics.torso != null ? physics.torso.rbPelvis : null;
        if (pelvisRb != null)
        {
            // While the pelvis moves faster than 1.5 m/s (1.5² = 2.25), standing waits, but for no
            // more than 5 s past _standAt.
            if (pelvisRb.velocity.sqrMagnitude > 2.25f && Time.time < _standAt + 5f) return;
        }
        _down = false;
        if (KeepDown != null && KeepDown()) return;
        try
        {
            Transform feet = physics.feet != null ? physics.feet.transform : null;
            Transform knee = physics.knee != null ? physics.knee.transform : null;
            Transform pelvis = physics.m_pelvis;
            physics.TurnOnRig();
            physics.UnRagdollRig();
            if (pelvis == null) return;
            // After un-ragdolling, the knee and feet are moved to the pelvis.
            if (knee != null) knee.SetPositionAndRotation(pelvis.position, pelvis.rotation);
            if (feet != null) feet.SetPositionAndRotation(pelvis.position, pelvis.rotation);
        }
        catch (Exception e)
        {
            ClonesMod.Log.Warning("Getting up: " + e.Message);
        }
    }

    // Fingers count as closed once the tip is well inside the widest it
    // has been from the hand.
    private static bool Closed(Animator anim, Transform hand, HumanBodyBones tip)
    {
        Transform t = anim.GetBoneTransform(tip);
        if (t == null) return false;
        float gap = (t.position - hand.position).magnitude;
        int id = hand.GetInstanceID();
        // The widest gap is kept per hand until Clear. Example: with a widest gap of 0.12 m, the
        // fingers read closed below 0.09 m.
        if (!_openest.TryGetValue(id, out float widest) || gap > widest)
            _openest[id] = widest = gap;
        return widest > 0.0001f && gap < widest * ClosedBelow;
    }

    private static void Remember(Animator anim)
    {
        _myAnim = anim;
        for (int i = 0; i < _mine.Length; i++)
        {
            _mine[i] = anim.GetBoneTransform(RagdollDrag.Bones[i]);
            // Parts 0, 3, 5, 7 and 9 end at the next bone in the list. Part 1 ends at the head,
            // and parts 4, 6, 8 and 10 end at a hand or foot. Part 2 has no end, so EndOf supplies
            // one.
            _ends[i] = i switch
            {
                0 or 3 or 5 or 7 or 9 => anim.GetBoneTransform(RagdollDrag.Bones[i + 1]),
                1 => anim.GetBoneTransform(HumanBodyBones.Head),
                4 => anim.GetBoneTransform(HumanBodyBones.LeftHand),
                6 => anim.GetBoneTransform(HumanBodyBones.RightHand),
                8 => anim.GetBoneTransform(HumanBodyBones.LeftFoot),
                10 => anim.GetBoneTransform(HumanBodyBones.RightFoot),
                _ => null
            };
        }
        // If part 1's bone is missing, the spine bone stands in for it.
        if (_mine[1] == null) _mine[1] = anim.GetBoneTransform(HumanBodyBones.Spine);
    }

    private static Vector3 EndOf(int part)
    {
        Transform start = _mine[part];
        if (_ends[part] != null) return _ends[part].position;
        Transform spine = _mine[1];
        // Without an end bone, the rod runs 0.2 m outward from part 1's bone, or straight up if
        // that bone is missing.
        Vector3 away = spine != null ? (start.position - spine.position).normalized : Vector3.up;
        return start.position + away * 0.2f;
    }

    private static int Nearest(Vector3 p, out float distance)
    {
        int best = -1;
        distance = float.MaxValue;
        // The loop starts at 2, so parts 0 and 1 can never be grabbed. On a tie, the lower index
        // wins.
        for (int i = 2; i < _mine.Length; i++)
        {
            if (_mine[i] == null) continue;
            float d = (OnLimb(i, p) - p).magnitude;
            if (d < distance)
            {
                distance = d;
                best = i;
            }
        }
        return best;
    }

    private static Vector3 OnLimb(int part, Vector3 p)
    {
        Transform start = _mine[part];
        if (start == null) return p;
        Vector3 a = start.position;
        Vector3 v = EndOf(part) - a;
        // The point is projected onto the bone's segment and clamped to its ends. A
        // near-zero-length segment returns its start.
        float s = v.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, v) / v.sqrMagnitude) : 0f;
        return a + v * s;
    }

    internal static void Clear()
    {
        // With _myAnim null, the next shot or Tick re-reads the avatar's bones.
        _holds.Clear();
        _openest.Clear();
        _touching.Clear();
        _myAnim = null;
        _carrier = null;
        _joint = null;
        _anchor = null;
        _down = false;
    }

    /// <summary>
    /// Start is where the grab began. Last and LastMoved record where and when the hand last moved.
    /// Since is the grab time, and Seen is the last fixed step it was checked. Peak, PeakVel and
    /// WasClosed track the swing and grip during a carry.
    /// </summary>
    private class Hold
    {
        public Transform Hand;
        public int Part;
        public Vector3 Start;
        public Vector3 Last;
        public Vector3 Vel;
        public Vector3 PeakVel;
        public float Since;
        public float LastMoved;
        public float Speed;
        public float Peak;
        public float Seen;
        public bool WasClosed;
    }
}
