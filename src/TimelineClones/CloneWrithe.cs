/*
 * Makes a dead clone thrash for a configurable time by steering its ragdoll joints toward a curled
 * pose and adding rolling, kicking and hand-to-wound forces each physics step. Remember must first
 * record a rest pose on the ragdoll record, because Start builds the curl from it. FixedTick then
 * runs Hurt for every active writhe and drops a writhe once its body is gone, alive again or has a
 * new ragdoll record. When the time runs out, Relax clears the joint targets and puts the normal
 * stiffness back. All writhes share one static list, capped at six.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace TimelineClones
{
    // Writhing - a clone dies but keeps thrashing for a while. Its joints are driven toward a curled pose
    // worked out from where the body lies, the trunk rolls and heaves about its own length, the legs kick
    // against each other, and the free arms pull their hands toward the wound. Every pull on a hand is
    // paired with an equal-and-opposite push on the wound itself, so the body curls and rolls about itself
    // rather than being shoved away. The writhe builds up after death, fades out at the end and then the
    // ragdoll's usual stiffness is put back.
    internal static class CloneWrithe
    {
        /// <summary>
        /// When six clones are already writhing, Start ignores any further deaths; a clone that is
        /// already writhing still has its wound moved.
        /// </summary>
        private const int MaxAtOnce = 6;

        // Pelvis, chest, head and both upper legs take the rolling torque.
        private static readonly int[] Rolling = { 0, 1, 2, 7, 9 };
        /// <summary>
        /// Seconds after death before the thrash begins. Also the shortest silent gap between
        /// groans.
        /// </summary>
        private const float StartAfter = 0.4f;
        /// <summary>
        /// Seconds over which severity climbs from 0 to full.
        /// </summary>
        private const float RampSeconds = 1.2f;
        /// <summary>
        /// Length of the closing fade that weakens the thrash and the drives down to nothing.
        /// </summary>
        private const float WeakenSeconds = 3.0f;
        private const float RollAcceleration = 22f;      // rad/s^2 delivered to a whole body about its length
        private const float KickAcceleration = 14f;      // rad/s^2 of alternating pull between the legs

        private sealed class Writhe
        {
            public CloneBody Body;
            public RagdollDrag.Live Live;
            /// <summary>
            /// Index of the struck part that owns a rigidbody. WoundLocal is the hit point in that
            /// part's local space.
            /// </summary>
            public int Wound;
            public Vector3 WoundLocal;
            public float Born, Until;
            /// <summary>
            /// Seed offsets every Perlin lookup, so clones that die together thrash differently.
            /// </summary>
            public float Seed, NextGroan, NextHeave, HeaveUntil, Heave, Pitch;
            public AudioSource Voice;
            /// <summary>
            /// Counts fixed steps, so the joint targets are re-aimed only on every third one.
            /// </summary>
            public int Step;
            /// <summary>
            /// Both arrays are indexed like the bones: Curl holds each part's curled rotation
            /// relative to its parent, and ToJoint holds the joint's axis frame.
            /// </summary>
            public readonly Quaternion[] Curl = new Quaternion[RagdollDrag.Bones.Length];
            public readonly Quaternion[] ToJoint = new Quaternion[RagdollDrag.Bones.Length];
        }

        private static readonly List<Writhe> _all = new List<Writhe>();

        // ---- rest pose, recorded once each life ----

        internal static void Remember(RagdollDrag.Live live)
        {
            // Rotations and positions are stored in world space. RestDir points from each part
            // toward the transform its length ends at.
            for (int i = 0; i < live.T.Length; i++)
            {
                Transform t = live.T[i];
                if (t == null) continue;
                live.RestRot[i] = t.rotation;
                live.RestPos[i] = t.position;
                Transform end = EndOf(live, i);
                // A part with no end point, such as index 2, points away from T[1] instead.
                if (end != null) live.RestDir[i] = end.position - t.position;
                else if (live.T[1] != null) live.RestDir[i] = t.position - live.T[1].position;
            }
        }

        /// <summary>
        /// Maps a part to where its length ends: the next bone down the chain, or the hand or foot
        /// transform, which is not in T. Returns null for index 2 and for unknown indices.
        /// </summary>
        private static Transform EndOf(RagdollDrag.Live live, int i)
        {
            Animator anim = live.Body.Anim;
            switch (i)
            {
                case 0: return live.T[1];
                case 1: return live.T[2];
                case 3: return live.T[4];
                case 4: return live.Body.LeftHand;
                case 5: return live.T[6];
                case 6: return live.Body.RightHand;
                case 7: return live.T[8];
                case 8: return anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftFoot) : null;
                case 9: return live.T[10];
                case 10: return anim != null ? anim.GetBoneTransform(HumanBodyBones.RightFoot) : null;
                default: return null;
            }
        }

        private static Writhe Find(CloneBody body)
        {
            foreach (Writhe w in _all) if (w.Body == body) return w;
            return null;
        }

        internal static bool Is(CloneBody body)
        {
            // The count check skips the search when nobody is writhing.
            return _all.Count > 0 && Find(body) != null;
        }

        internal static void Start(CloneBody body, int part, Vector3 at)
        {
            if (body == null || !ClonesMod.Injuries.Value) return;
            Writhe existing = Find(body);
            // A repeat death of the same body only moves the wound. Born and Until stay, so the
            // timer is not restarted.
            if (existing != null) { SetWound(existing, part, at); return; }                        // another strike, take it over
            RagdollDrag.Live live;
            if (_all.Count >= MaxAtOnce || !RagdollDrag.LiveById.TryGetValue(body.RecorderId, out live)) return;
            // PainSeconds is clamped to 1–300 s, so an out-of-range setting can neither end the
            // writhe at once nor keep it going for very long.
            var w = new Writhe
            {
                Body = body,
                Live = live,
                Born = Time.time,
                Until = Time.time + Mathf.Clamp(ClonesMod.PainSeconds.Value, 1f, 300f),
                Seed = Random.value * 100f,
                NextGroan = Time.time + Random.Range(0.3f, 0.9f),
                NextHeave = Time.time + Random.Range(0.6f, 1.4f),
                Pitch = Random.Range(0.92f, 1.08f)
            };
            // The wound is set before the curl is built and the drives are set. The writhe joins
            // the list last, so a start that fails leaves nothing behind.
            SetWound(w, part, at);
            BuildCurl(w);
            Drives(w, 1f);
            _all.Add(w);
        }

        // A later strike while already writhing only moves the wound to where it really landed.
        internal static void Wounded(CloneBody body, int part, Vector3 at)
        {
            Writhe w = Find(body);
            if (w != null) SetWound(w, part, at);
        }

        internal static void Stop(CloneBody body)
        {
            // The writhe is taken off the list before it relaxes, so FixedTick cannot touch it
            // again.
            Writhe w = Find(body);
            if (w == null) return;
            _all.Remove(w);
            Relax(w);
        }

        internal static void Clear()
        {
            // Only the groans are stopped here. The joints keep whatever targets and drives they
            // had.
            foreach (Writhe w in _all) Quiet(w);
            _all.Clear();
        }

        private static void Quiet(Writhe w)
        {
            // The audio source is only stopped, never destroyed.
            if (w.Voice != null) w.Voice.Stop();
            w.Voice = null;
        }

        // ---- the wound, given as a local-space spot on the struck part (rides along as the body moves) ----

        private static void SetWound(Writhe w, int part, Vector3 at)
        {
            // Climbs the parent chain until it finds a part with a rigidbody. Part 0 ends the
            // climb even without one, and a negative index leaves the old wound in place.
            RagdollDrag.Live live = w.Live;
            while (part > 0 && live.Rb[part] == null) part = RagdollDrag.Parent[part];
            if (part < 0 || live.T[part] == null) return;
            w.Wound = part;
            w.WoundLocal = live.T[part].InverseTransformPoint(at);
        }

        // ---- the curl the drives hold, worked out once from the rest pose ----
        //
        // Each part gets a direction it should point in, and the curl is stored relative to its parent,
        // so whatever tilts the parent tilts the child by the same amount.

        private static void BuildCurl(Writhe w)
        {
            RagdollDrag.Live live = w.Live;
            // Body axes come from the rest pose. Up runs pelvis to chest, and across runs left to
            // right upper leg, flattened onto the plane across up.
            Vector3 up = (live.RestPos[1] - live.RestPos[0]).normalized;
            Vector3 across = Vector3.ProjectOnPlane(live.RestPos[9] - live.RestPos[7], up);
            // If the legs sit on the up line, the pelvis's own right axis is used instead.
            across = across.sqrMagnitude > 1e-6f ? across.normalized :
                Vector3.ProjectOnPlane(live.RestRot[0] * Vector3.right, up).normalized;
            // With across as right and up as up, the cross product gives forward.
            Vector3 fwd = Vector3.Cross(across, up).normalized;

            Vector3[] desired = new Vector3[live.T.Length];
            desired[1] = Toward(up, fwd, 40f);      // chest leans onto the belly a little as well as up
            desired[2] = Toward(up, fwd, 70f);      // head further across it
            desired[3] = -up * 0.5f + fwd * 0.8f + across * 0.3f;       // UpperArm_L : down and across toward the belly
            desired[4] = up * 0.6f + fwd * 0.2f + across * 0.7f;        // forearm_L
            desired[5] = -up * 0.5f + fwd * 0.8f - across * 0.3f;       // UpperArm_R
            desired[6] = up * 0.6f + fwd * 0.2f - across * 0.7f;        // forearm_R
            desired[7] = Toward(-up, fwd, 95f) - across * 0.15f;        // UpperLeg_L down, splayed up over the belly
            desired[8] = Toward(-up, fwd, -20f);                        // lower leg_L back under itself
            desired[9] = Toward(-up, fwd, 95f) + across * 0.15f;        // UpperLeg_R
            desired[10] = Toward(-up, fwd, -20f);

            Quaternion[] target = new Quaternion[live.T.Length];
            target[0] = Quaternion.identity;
            // Each target is the world rotation that swings the part's rest direction onto its
            // desired one. The pelvis keeps identity, and so does any part that is missing or has
            // a zero-length rest direction.
            for (int i = 1; i < live.T.Length; i++)
                target[i] = live.T[i] != null && live.RestDir[i].sqrMagnitude > 1e-8f ?
                    Quaternion.FromToRotation(live.RestDir[i], desired[i]) : Quaternion.identity;

            for (int i = 1; i < live.T.Length; i++)
            {
                var joint = live.Joint[i];
                if (joint == null) continue;
                int p = live.ParentOf[i];
                // The curled rotation relative to the curled parent. Driving this local value
                // means a tilted parent carries the child along with it.
                w.Curl[i] = Quaternion.Inverse(target[p] * live.RestRot[p]) * (target[i] * live.RestRot[i]);

                // The joint's own frame, built from its axis and secondary axis.
                Vector3 jointUp = joint.axis;
                Vector3 jointFwd = Vector3.Cross(jointUp, joint.secondaryAxis).normalized;
                // Joint drive targets are read in this axis frame, so Hurt turns each wanted
                // rotation into it.
                w.ToJoint[i] = Quaternion.LookRotation(jointFwd, Vector3.Cross(jointFwd, jointUp).normalized);

                // The arms get far more swing than the ragdoll normally allows, so they can reach the pose.
                if (i >= 3 && i <= 6)
                {
                    joint.lowAngularXLimit = new SoftJointLimit { limit = -150f };
                    joint.highAngularXLimit = new SoftJointLimit { limit = 150f };
                    joint.angularYLimit = new SoftJointLimit { limit = 120f };
                    joint.angularZLimit = new SoftJointLimit { limit = 120f };
                }
            }
        }

        /// <summary>
        /// Tilts from toward to by the given angle, assuming the two are unit length and at right
        /// angles. At 40° the result is about 0.77·from + 0.64·to. A negative angle such as −20
        /// tilts away from to.
        /// </summary>
        private static Vector3 Toward(Vector3 from, Vector3 to, float degrees)
        {
            float t = degrees * Mathf.Deg2Rad;
            return from * Mathf.Cos(t) + to * Mathf.Sin(t);
        }

        // ---- drive power ----
        //
        // The arms get a soft, lightly damped drive; every other part a stiffer one. All of it scales with
        // the configured pain strength and the given power.

        private static void Drives(Writhe w, float power)
        {
            RagdollDrag.Live live = w.Live;
            // Both the spring and the force cap scale with strength and power, but the damper does
            // not. Example: mass 2, strength 1, power 1 on a leg gives spring 90, damper 16 and
            // cap 120. On parts 3–6 it gives 12, 3 and 60.
            float scale = Mathf.Clamp(ClonesMod.PainStrength.Value, 0.25f, 3f) * power;
            for (int i = 1; i < live.T.Length; i++)
            {
                var joint = live.Joint[i];
                Rigidbody rb = live.Rb[i];
                if (joint == null || rb == null) continue;
                // Indices 3–6 are the arm parts named in BuildCurl.
                bool arm = i >= 3 && i <= 6;
                float m = rb.mass;
                joint.slerpDrive = new JointDrive
                {
                    positionSpring = (arm ? 6f : 45f) * m * scale,
                    positionDamper = (arm ? 1.5f : 8f) * m,
                    maximumForce = (arm ? 30f : 60f) * m * scale
                };
            }
        }

        // ---- letting go ----

        private const float HandPull = 70f;        // accelerations the hand is pulled back toward the wound
        private const float HandDamping = 9f;
        private const float HandMaxAcceleration = 45f;

        private static void Relax(Writhe w)
        {
            Quiet(w);
            // Hp is forced to zero however the writhe ended.
            if (w.Body != null) w.Body.Hp = 0f;
            RagdollDrag.Live live = w.Live;
            for (int i = 1; i < live.T.Length; i++)
                if (live.Joint[i] != null) live.Joint[i].targetRotation = Quaternion.identity;
            RagdollDrag.ApplyStiffness(live);
        }

        internal static void FixedTick()
        {
            // Walks backward so RemoveAt does not skip the next writhe.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                Writhe w = _all[i];
                RagdollDrag.Live live;
                if (w.Body == null || w.Body.Avatar == null || !w.Body.Dead ||
                    !RagdollDrag.LiveById.TryGetValue(w.Body.RecorderId, out live) || live != w.Live)
                {
                    // A vanished, revived or re-ragdolled body is only silenced, because its
                    // joints may no longer belong to this writhe.
                    Quiet(w);
                    _all.RemoveAt(i);
                    continue;
                }
                if (Time.time >= w.Until)
                {
                    _all.RemoveAt(i);
                    Relax(w);
                    continue;
                }
                Hurt(w);
            }
        }

        private static void Hurt(Writhe w)
        {
            RagdollDrag.Live live = w.Live;
            float age = Time.time - w.Born;
            // Severity is 0 until 0.4 s, then reaches 1 at 1.6 s. Fade stays 1 until the last 3 s,
            // then falls linearly; 1.5 s before the end it is 0.5.
            float severity = Mathf.Clamp01((age - StartAfter) / RampSeconds);
            float fade = Mathf.Clamp01((w.Until - Time.time) / WeakenSeconds);
            float force = severity * fade;
            float scale = Mathf.Clamp(ClonesMod.PainStrength.Value, 0.25f, 3f);

            // --- the physics drives: re-aim the whole curl every third fixed step, weaken them at the end ---
            if (w.Step++ % 3 == 0)
            {
                for (int i = 1; i < live.T.Length; i++)
                {
                    var joint = live.Joint[i];
                    if (joint == null) continue;
                    // the thrash is noise: a slow lift and shove, with the legs jerking a little faster
                    float amount = Mathf.Lerp(0.55f, 1f, Mathf.PerlinNoise(age * (i >= 7 ? 1.1f : 0.6f), w.Seed + i * 3.1f));
                    int p = live.ParentOf[i];
                    Quaternion rest = Quaternion.Inverse(live.RestRot[p]) * live.RestRot[i];
                    Quaternion want = Quaternion.Slerp(rest, w.Curl[i], amount * severity);
                    // Slerp from the rest pose toward the curl by a noisy 55–100% of severity. The
                    // offset from the rest pose is then re-expressed in the joint frame.
                    joint.targetRotation = Quaternion.Inverse(w.ToJoint[i]) * (Quaternion.Inverse(want) * rest) * w.ToJoint[i];
                }
                // During the fade the drives are rebuilt every third step. The 0.01 floor keeps
                // the spring from ever reaching zero.
                if (fade < 1f) Drives(w, Mathf.Max(fade, 0.01f));
            }

            if (Time.time >= w.NextGroan)
            {
                Transform head = live.T[2] != null ? live.T[2] : live.T[1];
                // Groans come from the head, or from the chest if it is missing, and drop in
                // pitch by up to 7% as the fade goes on.
                w.Voice = GoreAudio.Groan(head, w.Pitch * Mathf.Lerp(0.93f, 1f, fade));
                // The next groan waits for the clip to finish at its playback speed, with pitch
                // floored at 0.5. Without a clip it waits 2 s, plus a random 0.4–1.8 s gap.
                float length = w.Voice != null && w.Voice.clip != null ? w.Voice.clip.length / Mathf.Max(w.Voice.pitch, 0.5f) : 2f;
                w.NextGroan = Time.time + length + Random.Range(StartAfter, 1.8f);
            }

            // Groans continue before severity rises, but no forces are applied until force is
            // above zero.
            if (force <= 0f || live.T[0] == null || live.T[1] == null) return;

            Vector3 axis = (live.T[1].position - live.T[0].position).normalized;
            // The noise offset is multiplied by five and clipped, so the roll mostly sits at its
            // full ±22 rad/s² times strength and force, and switches direction quickly.
            float push = Mathf.Clamp((Mathf.PerlinNoise(age * 0.7f, w.Seed) - 0.5f) * 5f, -1f, 1f) * RollAcceleration * scale * force;
            if (Time.time >= w.NextHeave)
            {
                w.NextHeave = Time.time + Random.Range(1.1f, 2.6f);
                w.Heave = Random.value < 0.5f ? -1f : 1f;
                w.HeaveUntil = Time.time + Random.Range(0.35f, 0.6f);
            }
            // Every 1.1–2.6 s, a 0.35–0.6 s heave adds another 1.8 × 22 = 39.6 rad/s² in a random
            // direction.
            if (Time.time < w.HeaveUntil) push += w.Heave * RollAcceleration * 1.8f * scale * force;
            foreach (int i in Rolling)
                if (live.Rb[i] != null) live.Rb[i].AddTorque(axis * push, ForceMode.Acceleration);

            // the legs kicking against each other
            if (live.T[7] != null && live.T[9] != null)
            {
                Vector3 kick = (live.T[9].position - live.T[7].position).normalized;
                float pull = (Mathf.PerlinNoise(age * 1.7f, w.Seed + 9f) - 0.5f) * 2f * KickAcceleration * scale * force;
                if (live.Rb[7] != null) live.Rb[7].AddTorque(kick * pull, ForceMode.Acceleration);
                // Equal and opposite torques about the line between the thighs scissor the legs
                // without adding net spin.
                if (live.Rb[9] != null) live.Rb[9].AddTorque(-kick * pull, ForceMode.Acceleration);
            }

            // --- the wound: each arm that was not hit itself reaches for it ---
            Rigidbody woundRb = live.Rb[w.Wound];
            if (woundRb == null || live.T[w.Wound] == null) return;
            Vector3 spot = live.T[w.Wound].TransformPoint(w.WoundLocal);
            // An arm whose own upper or lower part was struck does not reach.
            if (w.Wound != 3 && w.Wound != 4) Cover(live.Rb[4], w.Body.LeftHand, spot, woundRb, scale * force);
            if (w.Wound != 5 && w.Wound != 6) Cover(live.Rb[6], w.Body.RightHand, spot, woundRb, scale * force);
        }

        // The hand is pulled toward the wound, and the same force goes back out the other way at the wound
        // itself - so the arm has to drag its own body with it.
        private static void Cover(Rigidbody arm, Transform hand, Vector3 wound, Rigidbody woundRb, float power)
        {
            if (arm == null || hand == null) return;
            Vector3 at = hand.position;
            // The damping uses the hand's speed relative to the wound, so a body rolling as a
            // whole is not slowed down.
            Vector3 relative = arm.GetPointVelocity(at) - woundRb.GetPointVelocity(wound);
            // Example: a hand 0.3 m from the wound, with no relative motion, gets 0.3 × 70 = 21
            // m/s². Anything over 45 is cut back to 45 before power is applied.
            Vector3 acceleration = Vector3.ClampMagnitude((wound - at) * HandPull - relative * HandDamping, HandMaxAcceleration) * power;
            // A non-finite result is dropped rather than pushed into the physics.
            if (!Wiggles.Safe.Finite(acceleration)) return;
            Vector3 force = acceleration * arm.mass;
            arm.AddForceAtPosition(force, at);
            // The equal and opposite push at the wound cancels the net force, so the body curls
            // around the wound instead of drifting.
            woundRb.AddForceAtPosition(-force, wound);
        }
    }
}
