using System;
using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Strike a clone hard enough and a bone breaks. A ragdolled limb has its joint loosened,
/// a posed limb is bent in place, and a break low enough on a standing clone fells it.
/// Whatever was broken stays broken until the clone is rewound.
/// </summary>
internal static class CloneBreak
{
  internal const int ArmBits = 80;

  private static readonly List<(CloneBody, int, Vector3)> _pending = new();
  private static readonly List<CloneBody> _tmp = new();

  /// <summary>The part the break wish aims at, falling back to the left arm for anything the enum cannot name.</summary>
  internal static BonePart Chosen => Enum.TryParse(ClonesMod.BreakChoice.Value, out BonePart part) ? part : BonePart.LeftArm;

  /// <summary>A blow onto a limp clone's bone. Queued here and broken on the next tick.</summary>
  internal static void OnImpact(CloneBody body, CloneHitbox box, float speed, Vector3 at)
  {
    // Only limp clones break from impact; standing clones break only through the wish.
    if (!body.Limp || !ClonesMod.BreakBones.Value || speed < ClonesMod.BreakSpeed.Value)
      return;
    int part = CloneGore.WoundOf(body, box.Bone);
    // Parts below 3 are never broken by impact.
    if (part < 3)
      return;
    // The wound part is mapped to its lower bone before the duplicate check, so repeat hits on one
    // limb queue once.
    part = BrokenBones.Lower(part);
    if ((body.Broken & (1 << part)) == 0)
      _pending.Add((body, part, at));
  }

  /// <summary>Breaks everything queued since the last tick, for clones that still have an avatar.</summary>
  internal static void Tick()
  {
    if (_pending.Count == 0)
      return;
    // The queue is drained on the tick rather than inside the collision, and clones that lost
    // their avatar meanwhile are skipped.
    foreach (var (body, part, at) in _pending)
      if (body != null && body.Avatar != null)
        Break(body, part, at);
    _pending.Clear();
  }

  /// <summary>The break wish for the chosen part, on the body nearest to the player's head.</summary>
  internal static void BreakNearest()
  {
    Transform head = BoneLib.Player.Head;
    if (head == null)
      return;
    ClonesMod.CollectBodies(_tmp);
    CloneBody best = null;
    float bestDistance = float.MaxValue;
    foreach (CloneBody it in _tmp)
    {
      if (it.HipsBone == null)
        continue;
      float d = (it.HipsBone.position - head.position).sqrMagnitude;
      if (d < bestDistance) { bestDistance = d; best = it; }
    }
    if (best == null || best.Anim == null)
      return;
    // Chosen falls back to the left arm, so an unparsable setting still breaks something.
    int part = BrokenBones.PartOf(Chosen);
    Transform bone = best.Anim.GetBoneTransform(RagdollDrag.Bones[part]);
    // Without a bone transform for the part, the snap sounds at the hips.
    Break(best, part, bone != null ? bone.position : best.HipsBone.position);
  }

  /// <summary>Snaps a clone's bone. Fired once per part, and never on a part that was cut.</summary>
  internal static void Break(CloneBody body, int part, Vector3 at)
  {
    int bit = 1 << part;
    if ((body.Broken & bit) != 0 || CloneGore.IsCut(body, part))
      return;
    Mark(body, part);
    GoreAudio.Snap(at);
    // Breaks travel on the gore channel offset by 32, keeping them apart from wound codes on the
    // same stream.
    ClonesMod.OnGore(body.RecorderId, BrokenBones.BreakFlag + part, Vector3.zero, null);
    if (RagdollDrag.LiveById.TryGetValue(body.RecorderId, out var live))
      Loosen(live, part);
    else if (part >= 7 && !body.Dead)
    {
      // Breaking a low part on a standing clone tries to fell it; Kill may refuse, and then the
      // break leaves the clone standing and unbent.
      body.Dead = RagdollDrag.Kill(body, null, Vector3.zero, at, false);
      if (body.Dead)
      {
        ClonesMod.OnCloneDied(body);
        // Kill can create a live ragdoll for this clone, so the lookup is repeated and the fresh
        // joint loosened too.
        if (RagdollDrag.LiveById.TryGetValue(body.RecorderId, out live))
          Loosen(live, part);
        CloneWrithe.Start(body, part, at);
        // Hp drops to zero only when no writhe took over the dying clone.
        if (!CloneWrithe.Is(body))
          body.Hp = 0f;
      }
    }
    else if (part < 7)
      BrokenBones.Bend(body.Anim, part, float.MaxValue);
    CloneWrithe.Wounded(body, part, at);
  }

  /// <summary>Repeats a recorded break during playback: the mark, the sound and the bend.</summary>
  internal static void Replay(CloneBody body, int part)
  {
    if ((body.Broken & (1 << part)) != 0)
      return;
    Mark(body, part);
    Transform bone = body.Anim != null ? body.Anim.GetBoneTransform(RagdollDrag.Bones[part]) : null;
    if (bone != null)
      GoreAudio.Snap(bone.position);
    if (part < 7)
      BrokenBones.Bend(body.Anim, part, float.MaxValue);
  }

  /// <summary>Winds every break of the clone back and straightens its bones.</summary>
  internal static void Forget(CloneBody body)
  {
    body.Broken = 0;
    // MaxValue marks no break, so the next Math.Min takes the first break time.
    body.BrokenTime = float.MaxValue;
    BrokenBones.Straighten(body.Anim);
  }

  /// <summary>Sets the part's bit and keeps the earliest break time on the timeline.</summary>
  private static void Mark(CloneBody body, int part)
  {
    body.Broken |= 1 << part;
    // BrokenTime keeps the earliest break, e.g. breaks at 4.2 and 1.5 leave 1.5, so rewinding past
    // it clears all.
    body.BrokenTime = Math.Min(body.BrokenTime, RagdollTimeline.PlayHead);
  }

  /// <summary>Widens the part's joint limits, drops its spring and gives it a random twist.</summary>
  private static void Loosen(RagdollDrag.Live live, int part)
  {
    var joint = live.Joint[part];
    var rb = live.Rb[part];
    if (joint == null || rb == null)
      return;
    joint.lowAngularXLimit = new SoftJointLimit { limit = -150f };
    joint.highAngularXLimit = new SoftJointLimit { limit = 150f };
    joint.angularYLimit = new SoftJointLimit { limit = 120f };
    joint.angularZLimit = new SoftJointLimit { limit = 120f };
    // With zero spring the limb no longer holds a pose; damping at half the mass keeps it from
    // flailing.
    joint.slerpDrive = new JointDrive { positionSpring = 0f, positionDamper = rb.mass * 0.5f, maximumForce = float.MaxValue };
    rb.AddTorque(UnityEngine.Random.onUnitSphere * 14f, ForceMode.VelocityChange);
  }
}
