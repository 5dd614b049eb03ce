namespace TimelineClones
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// What a clone does when it dies hurt: its joints are driven toward a curled pose built from the
    /// rest pose captured at death (the torso leans, the head nods, the arms fold in, the legs bend),
    /// it rolls about the spine and its free hands are pulled to the wound. Near the end the drives
    /// weaken, and then the body relaxes.
    /// </summary>
    internal static class CloneWrithe
    {
        /// <summary>
        /// At most this many bodies writhe together; further deaths while full do not writhe at
        /// all.
        /// </summary>
        private const int MaxAtOnce = 6;
        /// <summary>
        /// Timings in seconds: the curl waits StartAfter, builds over RampSeconds, and all drives
        /// fade over the last WeakenSeconds before Until.
        /// </summary>
        private const float StartAfter = 0.4f;
        private const float RampSeconds = 1.2f;
        private const float WeakenSeconds = 3f;
        /// <summary>
        /// The remaining constants are accelerations and gains, multiplied by each rigidbody's mass
        /// when applied, so they act the same on light and heavy parts.
        /// </summary>
        private const float RollAcceleration = 10f;
        private const float HandPull = 70f;
        private const float HandDamping = 9f;
        private const float HandMaxAcceleration = 45f;
        private static readonly List<Writhe> _all = new();

        /// <summary>The parts the roll about the spine is applied to.</summary>
        private static readonly int[] Rolling = { 0, 1, 2, 7, 9 };   // hips, torso, head and both thighs

        internal static void Remember(RagdollDrag.Live live)
        {
            // Captures the rest pose in world space; RestDir is each bone's direction toward the
            // next bone, or, where none exists, from the torso to this bone.
            for (int i = 0; i < live.T.Length; i++)
            {
                Transform? t = live.T[i];
                if (t == null) continue;
                live.RestRot[i] = t.rotation;
                live.RestPos[i] = t.position;
                Transform? end = EndOf(live, i);
                if (end != null) live.RestDir[i] = end.position - t.position;
                else if (live.T[1] != null) live.RestDir[i] = t.position - live.T[1].position;
            }
        }

        private static Transform? EndOf(RagdollDrag.Live live, int i)
            => i switch { 0 => live.T[1], 1 => live.T[2], 3 => live.T[4], 4 => live.Body.LeftHand,
                          5 => live.T[6], 6 => live.Body.RightHand,
                          7 => live.T[8], 8 => live.Body.Anim != null ? live.Body.Anim.GetBoneTransform(HumanBodyBones.LeftFoot) : null,
                          9 => live.T[10], 10 => live.Body.Anim != null ? live.Body.Anim.GetBoneTransform(HumanBodyBones.RightFoot) : null, _ => null };

        private class Writhe
        {
            public CloneBody Body = null!;
            public RagdollDrag.Live Live = null!;
            public int Wound;
            public Vector3 WoundLocal;          // where on the wounded bone, in that bone's space
            public readonly Quaternion[] Curl = new Quaternion[RagdollDrag.Bones.Length];
            public readonly Quaternion[] ToJoint = new Quaternion[RagdollDrag.Bones.Length];
            /// <summary>
            /// Seed offsets the Perlin noise so writhing clones do not move in step.
            /// </summary>
            public float Born, Until, Seed;
            public int Step;
        }

        private static Writhe? Find(CloneBody body)
        {
            foreach (Writhe w in _all) if (w.Body == body) return w;
            return null;
        }

        internal static bool Is(CloneBody body) => _all.Count > 0 && Find(body) != null;

        internal static void Start(CloneBody body, int part, Vector3 at)
        {
            // Only one writhe per body: a second call just moves the wound.
            if (body == null || !ClonesMod.Injuries.Value) return;
            Writhe? w = Find(body);
            if (w != null)
            {
                SetWound(w, part, at);
                return;
            }
            // A body without a live ragdoll entry cannot writhe, since every drive goes through
            // its joints.
            if (_all.Count >= MaxAtOnce || !RagdollDrag.LiveById.TryGetValue(body.RecorderId, out RagdollDrag.Live live)) return;

            w = new Writhe
            {
                Body = body,
                Live = live,
                Born = Time.time,
                Until = Time.time + Mathf.Clamp(ClonesMod.PainSeconds.Value, 1f, 300f),
                Seed = Random.value * 100f
            };
            SetWound(w, part, at);
            BuildCurl(w);
            Drives(w, 1f);
            _all.Add(w);
        }

        /// <summary>A new wound on a body that is already writhing: the hands go to the latest one.</summary>
        internal static void Wounded(CloneBody body, int part, Vector3 at)
        {
            Writhe? w = Find(body);
            if (w != null) SetWound(w, part, at);
        }

        /// <summary>Ends the writhe and relaxes the body.</summary>
        internal static void Stop(CloneBody body)
        {
            Writhe? w = Find(body);
            if (w == null) return;
            _all.Remove(w);
            Relax(w);
        }

        internal static void Clear() => _all.Clear();

        // --- where it hurts ------------------------------------------------------------

        private static void SetWound(Writhe w, int part, Vector3 at)
        {
            RagdollDrag.Live live = w.Live;
            while (part > 0 && live.Rb[part] == null) part = RagdollDrag.Parent[part];   // up to a part with a body
            // A negative part, or a missing transform, leaves the previous wound in place.
            if (part < 0 || live.T[part] == null) return;
            w.Wound = part;
            // Stored in the bone's local space so the target follows the bone as it moves.
            w.WoundLocal = live.T[part]!.InverseTransformPoint(at);
        }

        // --- the pose it curls into ----------------------------------------------------

        private static void BuildCurl(Writhe w)
        {
            RagdollDrag.Live live = w.Live;
            Vector3 axis = (live.RestPos[1] - live.RestPos[0]).normalized;            // hips -> chest: the spine
            Vector3 shoulders = Vector3.ProjectOnPlane(live.RestPos[9] - live.RestPos[7], axis);
            // If the thighs line up with the spine, the cross product would be zero, so a fallback
            // from the hips' rotation is used.
            shoulders = shoulders.sqrMagnitude > 1e-6f ? shoulders.normalized
                : Vector3.ProjectOnPlane(live.RestRot[0] * Vector3.right, axis).normalized;            // degenerate rig: the hips' own right
            Vector3 fwd = Vector3.Cross(shoulders, axis).normalized;          // the body's own front
            var sink = new Vector3[live.T.Length];
            sink[1] = Toward(axis, fwd, 40f);                                 // chest folds toward the front (~40 deg)
            sink[2] = Toward(axis, fwd, 70f);                                 // head nods further
            sink[3] = -axis * 0.5f + fwd * 0.8f + shoulders * 0.3f;             // left upper arm goes out and forward
            sink[4] = axis * 0.6f + fwd * 0.2f + shoulders * 0.7f;             // left forearm folds back up
            sink[5] = -axis * 0.5f + fwd * 0.8f - shoulders * 0.3f;            // the same on the right
            sink[6] = axis * 0.6f + fwd * 0.2f - shoulders * 0.7f;
            sink[7] = Toward(-axis, fwd, 95f) - shoulders * 0.15f;              // thighs drawn up, a hand's width apart
            sink[8] = Toward(-axis, fwd, -20f);                               // shins hang under them
            sink[9] = Toward(-axis, fwd, 95f) + shoulders * 0.15f;
            sink[10] = Toward(-axis, fwd, -20f);

            // the rotation that turns each bone's rest direction onto its curl direction; the joint's
            // curled target is then the parent-relative rotation between the two turned bones
            var pose = new Quaternion[live.T.Length];
            pose[0] = Quaternion.identity;
            for (int i = 1; i < live.T.Length; i++)
                pose[i] = live.T[i] != null && live.RestDir[i].sqrMagnitude > 1e-8f
                    ? Quaternion.FromToRotation(live.RestDir[i], sink[i]) : Quaternion.identity;

            for (int i = 1; i < live.T.Length; i++)
            {
                ConfigurableJoint? j = live.Joint[i];
                if (j == null) continue;
                int p = live.ParentOf[i];
                // The curl target is the parent-relative rotation after both the child and the
                // parent have been turned to their curled directions.
                w.Curl[i] = Quaternion.Inverse(pose[p] * live.RestRot[p]) * (pose[i] * live.RestRot[i]);
                Vector3 hinge = j.axis;
                Vector3 third = Vector3.Cross(hinge, j.secondaryAxis).normalized;
                // Converts between joint space (axis, secondaryAxis) and the bone's local space;
                // targetRotation is expressed in joint space.
                w.ToJoint[i] = Quaternion.LookRotation(third, Vector3.Cross(third, hinge).normalized);
                // The arms need wider limits than a standing body has, or the curled arm pose is
                // clamped away.
                if (i >= 3 && i <= 6)
                {
                    j.lowAngularXLimit = new SoftJointLimit { limit = -150f };
                    j.highAngularXLimit = new SoftJointLimit { limit = 150f };
                    j.angularYLimit = new SoftJointLimit { limit = 120f };
                    j.angularZLimit = new SoftJointLimit { limit = 120f };
                }
            }
        }

        private static Vector3 Toward(Vector3 from, Vector3 to, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            return from * Mathf.Cos(r) + to * Mathf.Sin(r);
        }

        private static void Drives(Writhe w, float power)
        {
            RagdollDrag.Live live = w.Live;
            // Strength is clamped to 0.25–3, so a setting of 10 drives as 3.
            float strength = Mathf.Clamp(ClonesMod.PainStrength.Value, 0.25f, 3f) * power;
            for (int i = 1; i < live.T.Length; i++)
            {
                ConfigurableJoint? joint = live.Joint[i];
                Rigidbody? rb = live.Rb[i];
                if (joint == null || rb == null) continue;
                bool limb = i >= 3 && i <= 6;   // the arms get soft drives, the rest stiff ones
                float mass = rb.mass;           // accelerations -> each body's own drive
                joint.slerpDrive = new JointDrive
                {
                    positionSpring = (limb ? 6f : 45f) * mass * strength,
                    positionDamper = (limb ? 1.5f : 8f) * mass,
                    maximumForce = (limb ? 30f : 60f) * mass * strength
                };
            }
        }

        private static void Relax(Writhe w)
        {
            // Relaxing marks the body as fully dead with zero HP.
            if (w.Body != null) w.Body.Hp = 0f;
            RagdollDrag.Live live = w.Live;
            for (int i = 1; i < live.T.Length; i++)
                if (live.Joint[i] != null) live.Joint[i]!.targetRotation = Quaternion.identity;
            RagdollDrag.ApplyStiffness(live);   // settles it back under the ragdoll's own stiffness
        }

        // --- per body FixedUpdate: the hurt ----------------------------------------------

        internal static void FixedTick()
        {
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                Writhe w = _all[i];
                if (w.Body == null || w.Body.Avatar == null || !w.Body.Dead
                    || !RagdollDrag.LiveById.TryGetValue(w.Body.RecorderId, out RagdollDrag.Live live) || live != w.Live)
                { _all.RemoveAt(i); continue; }
                if (Time.time >= w.Until) { _all.RemoveAt(i); Relax(w); continue; }
                Hurt(w);
            }
        }

        private static void Hurt(Writhe w)
        {
            RagdollDrag.Live live = w.Live;
            float t = Time.time - w.Born;
            // With t = 1 s: ramp = (1 − 0.4) / 1.2 = 0.5; weaken reaches 0 at Until.
            float ramp = Mathf.Clamp01((t - StartAfter) / RampSeconds);
            float weaken = Mathf.Clamp01((w.Until - Time.time) / WeakenSeconds);   // fades over the last seconds
            float power = ramp * weaken;
            float strength = Mathf.Clamp(ClonesMod.PainStrength.Value, 0.25f, 3f);

            // Drive strength is updated only on these steps as well, and only while weakening; at
            // least 0.01 is kept so drives never drop to zero before Relax.
            if (w.Step++ % 3 == 0)   // joint targets are updated every third physics step
            {
                for (int i = 1; i < live.T.Length; i++)
                {
                    ConfigurableJoint? joint = live.Joint[i];
                    if (joint == null) continue;
                    // Out of phase per part: each part goes its own way.
                    float wave = Mathf.Lerp(0.55f, 1f, Mathf.PerlinNoise(t * (i >= 7 ? 1.1f : 0.6f), w.Seed + i * 3.1f));
                    Quaternion rest = Quaternion.Inverse(live.RestRot[live.ParentOf[i]]) * live.RestRot[i];
                    Quaternion goal = Quaternion.Slerp(rest, w.Curl[i], wave * ramp);
                    // Joint targetRotation is the inverse of the local rotation from rest, moved
                    // into joint space.
                    joint.targetRotation = Quaternion.Inverse(w.ToJoint[i]) * (Quaternion.Inverse(goal) * rest) * w.ToJoint[i];
                }
                if (weaken < 1f) Drives(w, Mathf.Max(weaken, 0.01f));
            }

            if (power <= 0f || live.T[0] == null || live.T[1] == null) return;

            // And a turn about the hips -> chest axis.
            Vector3 body = (live.T[1].position - live.T[0].position).normalized;
            // The noise is centred and scaled by 4, then clamped, so the roll often saturates at
            // either full direction.
            float roll = Mathf.Clamp((Mathf.PerlinNoise(t * 0.45f, w.Seed) - 0.5f) * 4f, -1f, 1f)
                * RollAcceleration * strength * power;
            foreach (int i in Rolling)
                if (live.Rb[i] != null) live.Rb[i]!.AddTorque(body * roll, ForceMode.Acceleration);

            // The hands go to the wound, each unless its own arm is the wounded part.
            Rigidbody? wound = live.Rb[w.Wound];
            if (wound == null || live.T[w.Wound] == null) return;
            Vector3 point = live.T[w.Wound]!.TransformPoint(w.WoundLocal);
            // Each hand's force is applied back on the wounded body in reverse, so the pull leaves
            // the body's total momentum unchanged.
            if (w.Wound != 3 && w.Wound != 4) Cover(live.Rb[4], w.Body.LeftHand, point, wound, power * strength);
            if (w.Wound != 5 && w.Wound != 6) Cover(live.Rb[6], w.Body.RightHand, point, wound, power * strength);
        }

        private static void Cover(Rigidbody? arm, Transform? hand, Vector3 wound, Rigidbody woundRb, float power)
        {
            if (arm == null || hand == null) return;
            Vector3 at = hand.position;
            Vector3 relative = arm.GetPointVelocity(at) - woundRb.GetPointVelocity(wound);
            // A damped spring toward the wound, with velocity taken relative to the wound, capped
            // at 45 m/s² before the power scaling.
            Vector3 accel = Vector3.ClampMagnitude((wound - at) * HandPull - relative * HandDamping, HandMaxAcceleration) * power;
            if (!Wiggles.Safe.Finite(accel)) return;
            Vector3 force = accel * arm.mass;
            arm.AddForceAtPosition(force, at);
            woundRb.AddForceAtPosition(-force, wound);
        }
    }
}
