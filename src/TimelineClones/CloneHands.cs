using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Relaxes the clone's fingers once its guns are down.
///
/// What each bone eases toward is its <em>rest</em> rotation — the pose the
/// avatar is authored in — read from the skinned meshes' bind matrices, once per body.
/// A bone without one falls back to straightening along its parent.
/// </summary>
internal static class CloneHands
{
    /// <summary>
    /// Five fingers, three joints each, two hands. The three joints must stay in order, since
    /// Straight relies on i % 3.
    /// </summary>
    private const int Count = 30;

    /// <summary>How far each target is from the current pose toward the rest pose, 0..1:
    /// most of the way, never past it.</summary>
    private const float Openness = 0.9f;

    internal static void LateUpdate(List<CloneBody> bodies)
    {
        // Independent of the framerate.
        float rate = 1f - Mathf.Exp(-8f * Time.deltaTime);

        foreach (var body in bodies)
        {
            if (body == null || body.Anim == null) continue;

            bool down = body.GunsDown;
            if (!_hands.TryGetValue(body, out var hands))
            {
                // Bodies are only tracked once they first lower their guns.
                if (!down) continue;
                _hands[body] = hands = new Hands();
            }

            if (!down)
            {
                hands.Relaxing = false;
                continue;
            }

            if (!hands.Built)
            {
                Build(body, hands);
                hands.Built = true;
            }

            if (!hands.Relaxing)
            {
                // Targets are fixed once when relaxing begins, so each lowering eases from the
                // pose at that moment.
                Aim(hands);
                hands.Relaxing = true;
            }

            for (int i = 0; i < Count; i++)
            {
                var t = hands.Bone[i];
                if (t == null) continue;
                t.localRotation = Quaternion.Slerp(t.localRotation, hands.Target[i], rate);
            }
        }

        // Forget bodies that are gone.
        if (_hands.Count <= bodies.Count) return;
        _gone.Clear();
        foreach (var body in _hands.Keys)
            if (body == null || body.Avatar == null || !bodies.Contains(body)) _gone.Add(body);
        foreach (var body in _gone) _hands.Remove(body);
    }

    internal static void Clear()
    {
        _hands.Clear();
    }

    private static void Build(CloneBody body, Hands h)
    {
        for (int i = 0; i < Count; i++)
        {
            try { h.Bone[i] = body.Anim.GetBoneTransform(Fingers[i]); }
            catch { h.Bone[i] = null; }
        }

        // Each bone's rest pose relative to its parent, from the skinned meshes' bind matrices.
        try
        {
            foreach (var skin in body.Avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = skin != null ? skin.sharedMesh : null;
                var bones = skin != null ? skin.bones : null;
                if (mesh == null || bones == null) continue;

                var binds = mesh.bindposes;
                if (binds == null || binds.Length == 0) continue;

                var index = new Dictionary<System.IntPtr, int>();
                for (int b = 0; b < bones.Length && b < binds.Length; b++)
                    if (bones[b] != null) index[bones[b].Pointer] = b;

                for (int i = 0; i < Count; i++)
                {
                    var t = h.Bone[i];
                    // The first skin with a bind for the bone wins.
                    if (h.HasRest[i] || t == null || t.parent == null) continue;
                    if (!index.TryGetValue(t.Pointer, out int ib) || !index.TryGetValue(t.parent.Pointer, out int ip)) continue;

                    // The bone's bind relative to its parent's, which is its rest local transform.
                    var m = binds[ip] * binds[ib].inverse;

                    // Only the directions of the columns: they also carry the bind's scale.
                    Vector3 fwd = m.GetColumn(2), up = m.GetColumn(1);
                    if (fwd.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) continue;

                    h.Rest[i] = Quaternion.LookRotation(fwd, up);
                    h.HasRest[i] = true;
                }
            }
        }
        catch (System.Exception e)
        {
            ClonesMod.Log.Msg($"Clone hands: no bind pose ({e.Message}), straightening instead");
        }
    }

    /// <summary>Where each bone eases to from where it is now.</summary>
    private static void Aim(Hands h)
    {
        for (int i = 0; i < Count; i++)
        {
            var t = h.Bone[i];
            if (t == null) continue;
            Quaternion now = t.localRotation;
            Quaternion rest = h.HasRest[i] ? h.Rest[i] : Straight(h, i, now);
            h.Target[i] = Quaternion.Slerp(now, rest, Openness);
        }
    }

    /// <summary>The local rotation that lines a finger bone up with the one before it.</summary>
    private static Quaternion Straight(Hands h, int i, Quaternion now)
    {
        Transform bone = h.Bone[i];
        Transform parent = bone.parent;
        int joint = i % 3;
        Transform next = joint < 2 ? h.Bone[i + 1] : bone.childCount > 0 ? bone.GetChild(0) : null;

        // A fingertip with nothing beyond it turns as the joint before it does.
        if (next == null && joint == 2 && h.Bone[i - 1] != null)
        {
            Transform prev = h.Bone[i - 1];
            return h.Target[i - 1] * Quaternion.Inverse(prev.localRotation) * now;
        }
        if (parent == null || next == null) return now;

        Vector3 into = bone.position - parent.position;
        Vector3 along = next.position - bone.position;
        if (into.sqrMagnitude < 1e-8f || along.sqrMagnitude < 1e-8f) return now;

        // Turns the bone so its next segment points along the one going into it.
        Quaternion world = Quaternion.FromToRotation(along, into) * bone.rotation;
        return Quaternion.Inverse(parent.rotation) * world;
    }

    private static readonly HumanBodyBones[] Fingers =
    {
        HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal,
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal,
    };

    private static readonly Dictionary<CloneBody, Hands> _hands = new();
    private static readonly List<CloneBody> _gone = new();

    private class Hands
    {
        public bool Built;
        public bool Relaxing;
        public readonly Transform[] Bone = new Transform[Count];
        public readonly Quaternion[] Rest = new Quaternion[Count];
        public readonly bool[] HasRest = new bool[Count];
        public readonly Quaternion[] Target = new Quaternion[Count];
    }
}
