/*
 * Holds a list of bend entries, one per animator and limb part: Bend adds an entry, while
 * Straighten, Clear, expiry and destroyed bones remove them. LateTick is meant to run once per
 * frame after animation and rotates each entry's lower bone by a fixed angle on top of the
 * animated pose. An entry is skipped when the bone still holds the rotation written last time,
 * which shows animation has not overwritten it, so the bend does not pile up. Part numbers come
 * from PartOf and Lower and index RagdollDrag.Bones, with part − 1 taken as the upper bone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Broken bones as a LateUpdate cosmetic: a broken joint's lower limb is bent to a wrong angle each
/// frame until it expires or is straightened. Arms bend toward the torso's front; legs bend the
/// opposite way.
/// </summary>
internal static class BrokenBones
{
    internal const int BreakFlag = 32;
    private const float ArmAngle = -65f; // elbow: toward the torso's front
    private const float LegAngle = 60f;  // knee: opposite the torso's front (i.e. bent backward)

    /// <summary>
    /// Arms map to 4 and 6, legs to 8 and 10; LateTick treats any part of 7 or more as a leg.
    /// </summary>
    internal static int PartOf(BonePart p) => p switch
    {
        BonePart.LeftArm => 4,
        BonePart.RightArm => 6,
        BonePart.LeftLeg => 8,
        _ => 10,
    };

    /// <summary>The broken limb's own part index: its lower transform swings, everything downstream follows.</summary>
    internal static int Lower(int part) => part % 2 == 1 ? part + 1 : part;

    private class Entry
    {
        public Animator Anim;
        public int Part;
        public float Until;
        public Transform Upper;
        public Transform Lower;
        public Transform Hips;
        public Transform Chest;
        public Transform LeftArm;
        public Transform RightArm;
        /// <summary>
        /// Rotation LateTick last wrote to Lower, used to tell whether animation has changed the
        /// bone since.
        /// </summary>
        public Quaternion Written;
        public bool HasWritten;
    }

    private static readonly List<Entry> _all = new();
    private static int _frame = -1;

    /// <summary>
    /// Linear scan; the list stays small because Bend refuses duplicates.
    /// </summary>
    internal static bool Has(Animator anim, int part)
    {
        foreach (var e in _all)
        {
            if (e.Anim == anim && e.Part == part)
            {
                return true;
            }
        }

        return false;
    }

    internal static void Bend(Animator anim, int part, float seconds)
    {
        // Non-humanoid animators and an already-bent part are ignored, so each animator and part
        // has at most one entry.
        if (anim == null || !anim.isHuman || Has(anim, part))
        {
            return;
        }

        _all.Add(new Entry
        {
            Anim = anim,
            Part = part,
            Until = seconds >= float.MaxValue ? float.MaxValue : Time.time + seconds,
            Upper = anim.GetBoneTransform(RagdollDrag.Bones[part - 1]),
            Lower = anim.GetBoneTransform(RagdollDrag.Bones[part]),
            Hips = anim.GetBoneTransform(HumanBodyBones.Hips),
            Chest = anim.GetBoneTransform(HumanBodyBones.Chest),
            LeftArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm),
            RightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm),
        });
    }

    internal static void Straighten(Animator anim)
    {
        // Walks backward so RemoveAt does not shift entries that have not been visited yet.
        for (var i = _all.Count - 1; i >= 0; i--)
        {
            if (_all[i].Anim == anim)
            {
                _all.RemoveAt(i);
            }
        }
    }

    internal static void Clear() => _all.Clear();

    internal static void LateTick()
    {
        // The frame guard makes a second call in the same frame a no-op, so a limb is bent only
        // once per frame.
        if (_frame == Time.frameCount || _all.Count == 0)
        {
            return;
        }

        _frame = Time.frameCount;
        for (var i = _all.Count - 1; i >= 0; i--)
        {
            var e = _all[i];
            // Destroyed Unity objects compare equal to null, so entries whose animator or bones
            // are gone drop out, as do expired ones.
            if (e.Anim == null || e.Lower == null || e.Upper == null || Time.time > e.Until)
            {
                _all.RemoveAt(i);
                continue;
            }

            if (!e.Anim.isActiveAndEnabled && e.Part >= 0 && !e.Anim.gameObject.activeInHierarchy)
            {
                continue; // inactive rig: skip until it's active again
            }

            if (!e.Anim.enabled)
            {
                continue;
            }

            if (e.HasWritten && e.Lower.rotation == e.Written)
            {
                continue;
            }

            var upper = e.Lower.position - e.Upper.position;
            var torso = e.Chest != null && e.Hips != null ? e.Chest.position - e.Hips.position : Vector3.up;
            var across = e.LeftArm != null && e.RightArm != null ? e.RightArm.position - e.LeftArm.position : Vector3.right;
            // Across × torso gives a front-facing normal; crossing the limb with it gives an axis
            // perpendicular to both, so rotating about it swings the limb forward or back, and the
            // angle's sign picks which way.
            var bendDir = Vector3.Cross(upper, Vector3.Cross(across, torso));
            if (bendDir.sqrMagnitude < 1e-8f)
            {
                // When the limb lies along that normal the cross product vanishes, so the shoulder
                // line is used as the axis instead.
                bendDir = across;
            }

            // The world-space rotation is applied before the current one, so the bend sits on top
            // of whatever pose animation wrote this frame.
            e.Lower.rotation = Quaternion.AngleAxis(e.Part >= 7 ? LegAngle : ArmAngle, bendDir.normalized) * e.Lower.rotation;
            e.Written = e.Lower.rotation;
            e.HasWritten = true;
        }
    }
}
