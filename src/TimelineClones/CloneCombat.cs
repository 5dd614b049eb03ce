using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace TimelineClones;

/// <summary>Damage to clones from shots, blasts, punches and melee hits.</summary>
internal static class CloneDamage
{
    // Damage per zone.
    internal const float HeadDamage = 100f;
    /// <summary>
    /// A body shot takes about a third of a clone's health and a limb shot about a sixth.
    /// </summary>
    internal const float BodyDamage = 34f;
    internal const float LimbDamage = 17f;

    internal enum Part { Head, Body, Limb }

    /// <summary>
    /// Hitboxes with no body or bone count as the body, so they never take the head's damage.
    /// </summary>
    internal static Part PartOf(CloneHitbox box)
    {
        CloneBody body = box.Body;
        if (body == null || box.Bone == null) return Part.Body;
        if (box.Bone == body.HeadBone) return Part.Head;
        if (box.Bone == body.HipsBone || box.Bone == body.ChestBone) return Part.Body;
        return Part.Limb;
    }

    internal static void Shot(CloneHitbox box, Vector3 dir, Vector3 at, float multiplier = 1f)
    {
        if (box?.Body == null || !ClonesMod.Enabled.Value) return;

        float hits;
        switch (PartOf(box))
        {
            case Part.Head: hits = ClonesMod.HeadShotsToKill.Value; break;
            case Part.Body: hits = ClonesMod.BodyShotsToKill.Value; break;
            default: hits = ClonesMod.LimbShotsToKill.Value; break;
        }
        // Rounded and held at one or more, so zero or fractional settings can't divide by zero.
        // With HeadShotsToKill at 3 this is 3 and each shot does 33.34.
        float shots = Mathf.Max(1f, Mathf.Round(hits));
        // The extra 0.01 makes the last of N shots finish the clone, since death needs HP at or
        // under 0.5.
        float dmg = (HeadDamage / shots + 0.01f) * multiplier;

        // Read before Damage, which is what may set Dead, so the three outcomes below can tell a
        // kill, a wounding and a hit on a corpse apart.
        bool wasAlive = !box.Body.Dead;
        Damage(box.Body, dmg, box.Col, dir.normalized * 2f, at, false);

        if (wasAlive && box.Body.Dead) RagdollDrag.Launch(box.Body, ShotLaunch(box.Body, dir));
        else if (wasAlive) Injure(box, dir, at, multiplier);
        else CloneWrithe.Wounded(box.Body, CloneGore.WoundOf(box.Body, box.Bone), at);

        // Flesh and impact, on every shot — it lands the same on a ragdoll as on one walking about.
        GoreAudio.BulletHit(at);
        // The gore count grows with every shot, living or dead, so a corpse can still lose limbs.
        CloneGore.OnShot(box, dir, at, multiplier);
    }

    /// <summary>Enough shots through a non-head part and the clone collapses, writhing
    /// from the wound.</summary>
    private static void Injure(CloneHitbox box, Vector3 dir, Vector3 at, float multiplier)
    {
        var body = box.Body;
        // Head shots never injure: they either kill through Damage or do nothing here.
        if (!ClonesMod.Injuries.Value || PartOf(box) == Part.Head) return;

        // Counts the multiplier rather than one, so a stronger round goes further toward the
        // injury threshold.
        body.Shots += multiplier;
        if (body.Shots < Mathf.Round(ClonesMod.ShotsToInjure.Value)) return;

        // Kill may fail, and then the clone stays alive and keeps its HP.
        body.Dead = RagdollDrag.Kill(body, box.Col, dir.normalized * 2f, at, false);
        if (!body.Dead) return;

        ClonesMod.OnCloneDied(body);
        RagdollDrag.Launch(body, ShotLaunch(body, dir));
        CloneWrithe.Start(body, CloneGore.WoundOf(body, box.Bone), at);
        // A clone that doesn't writhe has no HP left to finish it off with, so it is set dead
        // outright.
        if (!CloneWrithe.Is(body)) body.Hp = 0f;
    }

    /// <summary>How a shot throws a dying clone: back along the shot, plus the momentum
    /// it was already carrying.</summary>
    private static Vector3 ShotLaunch(CloneBody body, Vector3 dir)
    {
        Vector3 velocity = Vector3.zero;

        if (ClonesMod.FlyBackWhenShot.Value)
        {
            Vector3 back = Vector3.ProjectOnPlane(dir, Vector3.up);
            // A shot fired straight down has almost no flat part, so the raw direction is used
            // instead of a near-zero vector.
            back = back.sqrMagnitude > 0.01f ? back.normalized : dir.normalized;
            float speed = Mathf.Clamp(ClonesMod.FlyBackSpeed.Value, 0f, 60f);
            // Lift is a quarter of the speed: at 20 m/s the clone goes 20 back and 5 up.
            velocity += back * speed + Vector3.up * (speed * 0.25f);
        }

        Vector3 flatVelocity = Vector3.ProjectOnPlane(body.Velocity, Vector3.up);
        // Only above 0.5 m/s of flat movement, so a clone standing still doesn't drift.
        if (ClonesMod.KeepMomentum.Value && flatVelocity.sqrMagnitude > 0.25f)
        {
            Vector3 keep = Vector3.ClampMagnitude(flatVelocity * Mathf.Clamp(ClonesMod.MomentumBoost.Value, 0f, 10f), 40f);
            velocity += keep + Vector3.up * Mathf.Min(keep.magnitude * 0.25f, 4f);
        }

        // However the two parts add up, the throw never passes 60 m/s.
        return Vector3.ClampMagnitude(velocity, 60f);
    }

    /// <summary>Hit a clone's collider that came from <see cref="CloneHitbox"/>.</summary>
    internal static void ShotCollider(Collider col, Vector3 dir, Vector3 at, float multiplier = 1f)
    {
        // When the hitbox type isn't injected, the lookup by its Il2Cpp type can't be made, so it
        // isn't tried.
        if (col == null || !CloneHitbox.Injected) return;
        Component comp = col.GetComponent(Il2CppType.Of<CloneHitbox>());
        var box = comp != null ? comp.TryCast<CloneHitbox>() : null;
        if (box != null) Shot(box, dir, at, multiplier);
    }

    /// <summary>Damages and pushes every living clone within the blast's radius.</summary>
    internal static void Blast(Vector3 at, float radius, float centerFraction)
    {
        if (!ClonesMod.Enabled.Value) return;

        try
        {
            // Shared buffer, filled afresh for every blast.
            ClonesMod.CollectBodies(_tmp);
            foreach (var body in _tmp)
            {
                // Dead clones are skipped, so a blast never hurts or throws a corpse.
                if (body == null || body.Dead || body.HipsBone == null) continue;
                // Aims at the chest, or at the hips when there is no chest.
                Vector3 target = body.ChestBone != null ? body.ChestBone.position : body.HipsBone.position;
                float dist = Vector3.Distance(target, at);
                if (dist >= radius) continue;

                // The full round at the centre of the blast, falling to a quarter at the edge.
                float dmg = HeadDamage * centerFraction * Mathf.Lerp(1f, 0.25f, dist / radius);
                // Half a metre of lift throws clones up and away. The push goes from 60 at the
                // centre down to 15 at the edge.
                Vector3 impulse = (target - at + Vector3.up * 0.5f).normalized * Mathf.Lerp(60f, 15f, dist / radius);
                Collider chest = null;
                // The chest collider gets the impulse. With none found, Kill gets a null part.
                foreach (var h in body.Boxes) if (h != null && h.Bone == body.ChestBone) { chest = h.Col; break; }
                Damage(body, dmg, chest, impulse, target, true);
                // Damage as a fraction of a full round, so gore gets centerFraction scaled by
                // distance.
                CloneGore.OnBlast(body, at, dmg / HeadDamage);
            }
        }
        catch (System.Exception e)
        {
            ClonesMod.Log.Warning($"Clone blast failed: {e.Message}");
        }
    }

    /// <summary>A punch.</summary>
    internal static void Punch(CloneHitbox box, Vector3 dir, Vector3 at)
    {
        if (box?.Body == null || !ClonesMod.MeleeCombat.Value) return;
        // Unlike shots, this isn't rounded, so a fractional setting still counts.
        float hits = Mathf.Max(1f, ClonesMod.PunchesToKill.Value);
        Damage(box.Body, HeadDamage / hits + 0.01f, box.Col, dir.normalized * 3f, at, false);
    }

    /// <summary>A blade or an impact.</summary>
    internal static void Melee(CloneHitbox box, Vector3 dir, Vector3 at)
    {
        if (box?.Body == null || !ClonesMod.MeleeCombat.Value) return;
        float hits = Mathf.Max(1f, ClonesMod.MeleeHitsToKill.Value);
        Damage(box.Body, HeadDamage / hits + 0.01f, box.Col, dir.normalized * 4f, at, false);
    }

    /// <summary>
    /// Takes HP off a living clone and kills it when it runs out. A clone that is already
    /// dead is only knocked about at the part that was hit.
    /// </summary>
    private static void Damage(CloneBody body, float dmg, Collider part, Vector3 impulse, Vector3 at, bool wholeBody)
    {
        if (body.Dead)
        {
            var rb = part != null ? part.attachedRigidbody : null;
            // Kinematic bodies can't take forces, so they are left alone.
            if (rb != null && !rb.isKinematic) rb.AddForceAtPosition(impulse * 0.5f, at, ForceMode.Impulse);

            // Hurting a writhing clone finishes it off.
            if (CloneWrithe.Is(body))
            {
                body.Hp -= dmg;
                // 0.5 is the same death line as for the living.
                if (body.Hp <= 0.5f) CloneWrithe.Stop(body);
            }
            return;
        }

        body.Hp -= dmg;
        // Anything at or under 0.5 counts as dead, which absorbs float error from the +0.01
        // damage.
        if (body.Hp > 0.5f) return;

        // HP is zeroed before Kill, so if Kill fails the clone is left alive with no HP and the
        // next hit ends it.
        body.Hp = 0f;
        body.Dead = RagdollDrag.Kill(body, part, impulse, at, wholeBody);
        if (body.Dead) ClonesMod.OnCloneDied(body);
    }

    private static readonly System.Collections.Generic.List<CloneBody> _tmp = new();
}

/// <summary>
/// The player's bare hands hurt clones: each hand checks for a strike landing on a clone's
/// hitbox and, when one does, bleeds and punches the clone there.
/// </summary>
internal static class CloneFists
{
    private const float MinSpeed = 3.0f;   // m/s of the hand — a grab or a nudge does not count
    private const float Reach = 0.09f;     // m past the box counted as a hit
    private const float Cooldown = 0.35f;  // one punch, one reaction

    private static float _nextLeft, _nextRight;

    internal static void Update(System.Collections.Generic.List<CloneBody> bodies)
    {
        if (!ClonesMod.MeleeCombat.Value || bodies.Count == 0) return;
        Check(Player.LeftHand, bodies, ref _nextLeft);
        Check(Player.RightHand, bodies, ref _nextRight);
    }

    private static void Check(Hand hand, System.Collections.Generic.List<CloneBody> bodies, ref float next)
    {
        // A hand holding something is not a fist.
        if (hand == null || Time.time < next || hand.m_CurrentAttachedGO != null) return;
        var rb = hand.rb;
        if (rb == null) return;

        Vector3 v = rb.velocity;
        // Squared, so no square root is needed.
        if (v.sqrMagnitude < MinSpeed * MinSpeed) return;

        Vector3 from = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

        foreach (var body in bodies)
        {
            if (body == null || body.Dead) continue;
            foreach (var box in body.Boxes)
            {
                if (box == null || box.Col == null) continue;
                // ClosestPoint returns the point itself when it lies inside the collider, which
                // makes d about zero.
                Vector3 pt = box.Col.ClosestPoint(from);
                Vector3 d = pt - from;
                // Not within reach of anything: this hand is not punching at a clone.
                if (d.sqrMagnitude > Reach * Reach) continue;
                // Outside the surface and the hand moving away from it is a withdrawal.
                if (d.sqrMagnitude > 1e-6f && Vector3.Dot(v, d) < 0f) continue;

                // The cooldown is per hand, and it starts only when a hit lands.
                next = Time.time + Cooldown;

                // The same blood burst a bullet makes, aimed back at the hand.
                BloodFx.Hit(pt, v, -v.normalized, 0.5f);
                CloneDamage.Punch(box, v, pt);
                // One clone hitbox per strike.
                return;
            }
        }
    }
}
