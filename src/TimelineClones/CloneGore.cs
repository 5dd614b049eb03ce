using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Hurting a clone in the right place takes a limb off.
///
/// Per-clone on purpose: one clone can lose its right arm while another still has both.
///
/// Each part's own triangles are severed on the mesh by <see cref="GoreKit.Sever"/>.
/// A cut is undone again when the playhead goes back before it.
/// </summary>
internal static class CloneGore
{
    /// <summary>The head's part index.</summary>
    internal const int Head = 2;

    /// <summary>
    /// The slowest blade speed (m/s) that OnBlade counts as a swing.
    /// </summary>
    private const float CutSpeed = 3.5f;

    /// <summary>
    /// Only the first gore failure is logged, so a fault that repeats every frame can't flood the
    /// log.
    /// </summary>
    private static bool _warned;

    // ---------------------------------------------------------------- amputation

    /// <summary>The part a shot through this bone wounds. Bones that belong to no part
    /// count as the torso: the hips as one part, anything else as the other.</summary>
    internal static int WoundOf(CloneBody body, Transform bone)
    {
        int part = PartOf(body, bone);
        if (part >= 0) return part;
        // No part and not the hips gives 1. The hips give 0.
        if (bone != body.HipsBone) return 1;
        return 0;
    }

    /// <summary>The part a bone belongs to, or -1 if it can't be taken off.</summary>
    private static int PartOf(CloneBody body, Transform bone)
    {
        if (body.Anim == null || bone == null) return -1;
        // Starts at Head, so the bones before it are never counted as parts that come off.
        for (int i = Head; i < RagdollDrag.Bones.Length; i++)
        {
            if (body.Anim.GetBoneTransform(RagdollDrag.Bones[i]) == bone) return i;
        }
        // Hands go with their forearms.
        if (bone == body.LeftHand) return 4;
        if (bone == body.RightHand) return 6;
        return -1;
    }

    /// <summary>A shot to part of the body: enough shots to a limb or the head take it off.
    /// How many is configurable, separately for the head and the limbs.</summary>
    internal static void OnShot(CloneHitbox box, Vector3 dir, Vector3 at, float multiplier)
    {
        if (!ClonesMod.Gore.Value) return;
        try
        {
            var body = box.Body;
            int part = PartOf(body, box.Bone);
            if (part < 0) return;

            // Hits stay counted after an attempt that fails, so the next shot tries again.
            body.PartHits[part] += multiplier;
            float hitsNeeded = part == Head ? ClonesMod.GoreHeadShots.Value : ClonesMod.GoreLimbShots.Value;
            if (body.PartHits[part] < Mathf.Round(hitsNeeded)) return;

            TakeOff(body, part, dir.normalized * 5f + Vector3.up * 1.5f);
        }
        catch (System.Exception e) { Warn(e); }
    }

    /// <summary>A blade swing on a limb takes it off at once — a shot goes through, a swing
    /// has to bite.</summary>
    internal static void OnBlade(CloneHitbox box, Vector3 v, Vector3 at)
    {
        if (!ClonesMod.GoreCuts || v.sqrMagnitude < CutSpeed * CutSpeed) return;  // Less than 3.5 m/s isn't a swing.
        try
        {
            var body = box.Body;
            int part = PartOf(body, box.Bone);

            // A swing that landed on no part but right beside the head counts as the head.
            // Scaled with the body's height.
            float headR = 0.13f * Mathf.Clamp(body.Height / 1.76f, .3f, 4f);
            if (part < 0 && body.HeadBone != null && Vector3.Distance(at, body.HeadBone.position) < headR)
                part = Head;

            if (part >= 0) TakeOff(body, part, v * 0.4f + Vector3.up * 1f);
        }
        catch (System.Exception e) { Warn(e); }
    }

    /// <summary>Something tore the limb off itself.</summary>
    internal static void OnTorn(CloneBody body, int part, Vector3 pull)
    {
        try { TakeOff(body, part, pull); }
        catch (System.Exception e) { Warn(e); }
    }

    /// <summary>
    /// A blast takes limbs off with it. Odds rise with how close it was to the centre
    /// (<c>power</c>): a dead-centre hit takes the head and all four limbs, a strong one one or
    /// two random limbs, a weak one none.
    /// </summary>
    internal static void OnBlast(CloneBody body, Vector3 from, float power)
    {
        if (!ClonesMod.Gore.Value || !ClonesMod.GoreBlast.Value || power < .5f) return;
        try
        {
            float fly = Mathf.Lerp(6f, 14f, Mathf.Clamp01(power - .5f));

            if (power >= 1f)
            {
                // Dead centre: the whole lot, every time.
                foreach (int p in new[] { 2, 3, 5, 7, 9 }) Blow(body, p, from, fly);
                return;
            }

            // Random.Range on ints leaves out the upper bound, so this gives 1 or 2. The next one
            // gives parts 3 to 10, and a repeat or a part already off does nothing.
            int parts = UnityEngine.Random.Range(1, 3); // 1..2 limbs
            for (int i = 0; i < parts; i++) Blow(body, UnityEngine.Random.Range(3, 11), from, fly);
        }
        catch (System.Exception e) { Warn(e); }
    }

    private static void Blow(CloneBody body, int part, Vector3 from, float speed)
    {
        var t = body.Anim != null ? body.Anim.GetBoneTransform(RagdollDrag.Bones[part]) : null;
        if (t == null) return;

        TakeOff(body, part, (t.position - from).normalized * speed + Vector3.up * 2f);
    }

    /// <summary>Takes a part off live: the clone writhes from the stump, and losing the head
    /// or a leg brings it down.</summary>
    private static void TakeOff(CloneBody body, int part, Vector3 velocity)
    {
        var cut = Sever(body, part, velocity, RagdollTimeline.PlayHead, false, false, null);
        if (cut == null) return;

        if (part == Head) CloneWrithe.Stop(body);
        else CloneWrithe.Wounded(body, RagdollDrag.Parent[part], cut.Root.position);

        // Parts 3 to 6 (and below 7) only maim. The head and parts from 7 upward bring a living
        // clone down.
        if (body.Dead || part < 7 && part != Head) return;

        // HP is kept at 1 or more, so the writhe has something to finish off. Losing the head, or
        // having injuries off, leaves none.
        body.Hp = part == Head || !ClonesMod.Injuries.Value ? 0f : Mathf.Max(body.Hp, 1f);
        body.Dead = RagdollDrag.Kill(body, null, Vector3.zero, cut.Root.position, false);
        if (!body.Dead) return;

        ClonesMod.OnCloneDied(body);
        if (part != Head) CloneWrithe.Start(body, RagdollDrag.Parent[part], cut.Root.position);
        if (!CloneWrithe.Is(body)) body.Hp = 0f;
    }

    /// <summary>Re-applies a recorded cut during playback.</summary>
    internal static Cut Replay(CloneBody body, int part, Vector3 velocity, float time, bool follows, object owner)
    {
        try { return Sever(body, part, velocity, time, true, follows, owner); }
        catch (System.Exception e) { Warn(e); return null; }
    }

    /// <summary>The cut that took this part off this body, if any.</summary>
    internal static Cut Find(CloneBody body, int part)
    {
        foreach (var c in _cuts) if (ReferenceEquals(c.Body, body) && c.Part == part) return c;
        return null;
    }

    /// <summary>Whether this part of the body is off, or any part above it.</summary>
    internal static bool IsCut(CloneBody body, int part)
    {
        if (_cuts.Count == 0) return false;
        // Walks up through the parents and stops at 0, so a hand whose forearm is off counts as
        // cut.
        for (int p = part; p > 0; p = RagdollDrag.Parent[p])
            if (Find(body, p) != null) return true;
        return false;
    }

    /// <summary>Whether any part of either arm is off.</summary>
    internal static bool ArmOff(CloneBody body)
    {
        foreach (var c in _cuts) if (ReferenceEquals(c.Body, body) && c.Part >= 3 && c.Part <= 6) return true;
        return false;
    }

    /// <summary>Restores every cut that belongs to one owner.</summary>
    internal static void RestoreOwned(object owner)
    {
        // Backwards, because Restore removes by index.
        for (int i = _cuts.Count - 1; i >= 0; i--) if (ReferenceEquals(_cuts[i].Owner, owner)) Restore(i);
    }

    private static Cut Sever(CloneBody body, int part, Vector3 velocity, float time, bool replay, bool follows, object owner)
    {
        // A part that is already off, or under a part that is off, is never cut twice.
        if (body.Anim == null || IsCut(body, part)) return null;

        var kit = GoreKit.Sever(body.Avatar, body.Anim, body.Height, part, velocity,
            true, follows, !replay, p => IsCut(body, p),
            // A cut piece must stop colliding with the body it was cut from, or it just
            // sits inside it.
            col => { foreach (var h in body.Boxes) if (h != null && h.Col != null) Physics.IgnoreCollision(col, h.Col, true); });
        if (kit == null) return null;

        var cut = new Cut { Body = body, Part = part, Time = time, Made = UnityEngine.Time.time, Kit = kit,
                            Boxes = new List<CloneHitbox>(), Owner = owner };

        // Hitboxes under the cut stop counting as the body and go with the piece.
        for (int i = body.Boxes.Count - 1; i >= 0; i--)
        {
            var box = body.Boxes[i];
            if (box == null || box.Bone == null) continue;
            // Only boxes under the piece are moved. Walking backwards lets RemoveAt go safely.
            if (!box.Bone.IsChildOf(kit.Root)) continue;

            body.Boxes.RemoveAt(i);
            cut.Boxes.Add(box);
            box.gameObject.SetActive(false);
        }

        // Gets a rigidbody only when the gib doesn't follow.
        RagdollDrag.DetachLimb(body, part, kit.Gib is { Follows: false } g ? g.Rb : null);

        _cuts.Add(cut);
        // Only live cuts are recorded, so playback doesn't record them again.
        if (!replay) ClonesMod.OnGore(body.RecorderId, part, velocity, kit.Gib);
        return cut;
    }

    private static void Restore(int index)
    {
        var cut = _cuts[index];
        _cuts.RemoveAt(index);

        var body = cut.Body;
        // Puts the live ragdoll back before the mesh is restored.
        if (body != null && RagdollDrag.IsLive(body.RecorderId)) RagdollDrag.Revert(body.RecorderId);

        GoreKit.Undo(cut.Kit, false);
        // The kit is undone even when the body is gone, which leaves nothing to put the boxes back
        // on.
        if (body == null || cut.Root == null) return;

        foreach (var box in cut.Boxes)
        {
            if (box == null) continue;
            box.gameObject.SetActive(true);
            body.Boxes.Add(box);
            if (box.GetComponent<Rigidbody>() == null)
            {
                // The body's boxes are always rigidbodies.
                var rb = box.gameObject.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                box.Rb = rb;
            }
        }

        body.PartHits[cut.Part] = 0; // It's on again, and takes as many hits as before.
    }

    /// <summary>Puts this clone's limbs back on if the playhead has gone back before them, or,
    /// with Limbs Regrow on, once a live cut is Regrow After seconds old, healed over with a ring
    /// of scars; drops cuts whose clone is gone.</summary>
    internal static void Tick(float playhead)
    {
        for (int i = _cuts.Count - 1; i >= 0; i--)
        {
            var cut = _cuts[i];
            if (cut.Body == null || cut.Body.Avatar == null || cut.Root == null)
            { GoreKit.Drop(cut.Kit); _cuts.RemoveAt(i); continue; }

            // 50 ms of slack, so a playhead sitting right on the cut doesn't restore and then cut
            // it again.
            if (playhead < cut.Time - .05f) Restore(i);
            // A cut replayed from a take stays the take's.
            else if (cut.Owner == null && ClonesMod.RegrowLimbs.Value
                     && UnityEngine.Time.time >= cut.Made + ClonesMod.RegrowSeconds.Value)
            {
                Restore(i);
                Scars.Ring(cut.Root.position, cut.Root.position - cut.Root.parent.position);
            }
        }

        GoreKit.Tick();
    }

    internal static void LateTick() => GoreKit.LateTick();

    internal static void Clear()
    {
        _cuts.Clear();
        GoreKit.Clear();
    }

    private static void Warn(System.Exception e)
    {
        if (_warned) return;
        _warned = true;
        ClonesMod.Log.Warning($"Clone gore: {e.Message}");
    }

    private static readonly List<Cut> _cuts = new();

    internal class Cut
    {
        /// <summary>The clone it was taken from. Null once the clone is gone.</summary>
        public CloneBody Body;
        public int Part;
        public float Time;
        /// <summary>Game time when it was cut, for Limbs Regrow.</summary>
        public float Made;
        public GoreKit.Cut Kit;
        public List<CloneHitbox> Boxes;

        public Transform Root => Kit.Root;
        public GoreKit.Gib Gib => Kit.Gib;

        /// <summary>What is responsible for this cut, if anything.</summary>
        public object Owner;
    }
}
