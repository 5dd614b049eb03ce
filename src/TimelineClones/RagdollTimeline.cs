/*
 * Records the bone poses of dragged ragdolls on the timeline and plays them back onto the replayed
 * avatar that has the same rig id. Install registers RagdollRecorder by reflection and patches
 * RigmanagerRecorder.Playback, so that a rig's own playback is skipped while its drag is live or a
 * playing RagdollRecorder owns its id. Tick creates a recorder once recording runs and a drag is
 * live. It also notes when each live drag began, so a rewind to before that point reverts the
 * drag. Playing holds the recorders that are in playback, so that IsRagdolled and DeadInReplay can
 * query them at the current playhead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.VRMK;
using MelonLoader;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TimelineClones;

internal static class RagdollTimeline
{
    internal const byte RecorderId = 234;
    /// <summary>
    /// Filled by OnInitializedPlayback and Playback, emptied by OnPlaybackCompleted.
    /// </summary>
    internal static readonly List<RagdollRecorder> Playing = new();
    private static bool _wasRecording;
    /// <summary>
    /// The playhead at which Tick first saw each live drag id.
    /// </summary>
    private static readonly Dictionary<ushort, float> LiveStarts = new();
    private static RagdollRecorder _current;

    internal static void Install(HarmonyLib.Harmony harmony)
    {
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry != null) registry[RecorderId] = typeof(RagdollRecorder);

        MethodInfo pb = AccessTools.Method(typeof(RigmanagerRecorder), "Playback");
        Wiggles.Patches.Prefix("clones-ragdoll-playback", pb, typeof(RagdollTimeline),
            nameof(PlaybackPrefix));

        CloneGuns.Install(harmony);
    }

    // While a replay owns this clone's bones, the recorder that checkpointed the same rig id can
    // no longer park it at the start() pose — which is what made a replayed ragdoll fall apart
    // while the live player was nowhere near it.
    private static bool PlaybackPrefix(RigmanagerRecorder __instance)
    {
        try
        {
            ushort id = __instance.recorderID;
            // Returning false makes Harmony skip the rig's own Playback, which leaves the bones to
            // the live drag or to the replay.
            if (RagdollDrag.IsLive(id)) return false;
            float ph = WorldPlayer.playHead;
            foreach (RagdollRecorder r in Playing)
                if (r.Owns(id, ph)) return false;
        }
        catch {}
        // Reached after any exception too, so a failure in the checks lets the original Playback
        // run.
        return true;
    }

    internal static float PlayHead => WorldPlayer.playHead;

    private static FieldInfo _voiceField;

    internal static void SetVoiceMuted(ushort id, bool muted)
    {
        WorldPlayer wp = WorldPlayer.Instance;
        if (wp == null) return;
        if (wp.GetObjectRecorder(id) is not RigmanagerRecorder r) return;
        // The field is looked up once and cached; if it isn't found, or holds no AudioSource,
        // nothing changes.
        _voiceField ??= typeof(RigmanagerRecorder).GetField("voiceSource",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (_voiceField?.GetValue(r) is AudioSource voice && voice != null && voice.mute != muted)
            voice.mute = muted;

    }

    // A rigmanager already carries Marrow's limb-severing Ragdoll, so it can't reuse that flag
    // for drag detection — the time must come off a dragged track instead.
    internal static bool IsRagdolled(ushort id)
    {
        if (RagdollDrag.IsLive(id)) return true;
        float ph = WorldPlayer.playHead;
        foreach (RagdollRecorder r in Playing)
            if (r.Owns(id, ph)) return true;
        return false;
    }

    internal static bool DeadInReplay(ushort id)
    {
        // True when any playing track for this id has a death time at or before the playhead.
        float ph = WorldPlayer.playHead;
        foreach (RagdollRecorder r in Playing)
            if (r.DeadBy(id, ph)) return true;
        return false;
    }

    internal static void Tick()
    {
        if (!WorldPlayer.recording)
        {
            _current = null; _wasRecording = false;
        }
        else
        {
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            // A recorder is created only once some drag is live, so a session without drags adds
            // none.
            if (_current == null && RagdollDrag.LiveById.Count > 0)
            {
                WorldPlayer wp = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;
                if (wp != null)
                {
                    RagdollRecorder r = new() { recording = true, initTime = WorldPlayer.playHead };
                    r.OnInitializedRecording(null);
                    wp.AddRecorderToRecord(r);
                    _current = r;
                }
            }
        }

        // With no stamped starts and no live drags, there is nothing to revert or stamp.
        if (LiveStarts.Count == 0 && RagdollDrag.LiveById.Count == 0) return;

        // A playhead moved back before a live drag began reverts that drag.
        foreach (KeyValuePair<ushort, float> kvp in new List<KeyValuePair<ushort, float>>(LiveStarts))
        {
            if (WorldPlayer.playHead < kvp.Value - 0.1f)
            {
                RagdollDrag.Revert(kvp.Key);
                LiveStarts.Remove(kvp.Key);
            }
        }
        // Newly live drags are stamped at the current playhead; starts already stamped are kept.
        foreach (ushort id in RagdollDrag.LiveById.Keys)
            if (!LiveStarts.ContainsKey(id)) LiveStarts[id] = WorldPlayer.playHead;
    }

    internal static void Clear() => LiveStarts.Clear();
}

public class RagdollRecorder : ObjectRecorder
{
    public override byte SerializeableID => RagdollTimeline.RecorderId;

    public override string GetName() => "Ragdoll Drags";

    /// <summary>
    /// The number of bones per sample; index 0 is the root, whose world position and rotation are
    /// stored.
    /// </summary>
    private const int B = 11;

    private class Track
    {
        public readonly List<float> Times = new();
        public readonly List<Vector3> HipPos = new();
        /// <summary>
        /// Holds B entries per sample: entry 0 is the root's world rotation and entries 1 to B-1
        /// are local rotations, so sample k starts at k * B.
        /// </summary>
        public readonly List<Quaternion> Rots = new();
        // The time the clone reads dead on this track, or -1.
        public float DeadAt = -1f;
    }

    private readonly Dictionary<ushort, Track> _tracks = new();
    private float _lastCapture = float.MinValue;

    internal bool DeadBy(ushort id, float t) => _tracks.TryGetValue(id, out Track tr) && tr.DeadAt >= 0f && t >= tr.DeadAt;

    internal bool Owns(ushort id, float t) => _tracks.TryGetValue(id, out Track tr) && tr.Times.Count > 0 && t >= tr.Times[0];

    public override void OnInitializedRecording(Object obj) => _tracks.Clear();

    public override void Capture(float time)
    {
        // Limits capture to about 30 samples a second. After a capture at 1.000, a call at 1.020
        // is skipped and one at 1.034 is taken.
        if (time - _lastCapture < 1f / 30f) return;
        _lastCapture = time;

        foreach (RagdollDrag.Live l in RagdollDrag.LiveById.Values)
        {
            // Drags without a root transform are skipped; a missing non-root bone records
            // identity, so every sample still holds B rotations.
            if (l.T[0] == null) continue;
            if (!_tracks.TryGetValue(l.Id, out Track tr)) _tracks[l.Id] = tr = new Track();
            // The death time is stamped once, at the first capture where the body is dead with Hp
            // at or below 0.5.
            if (tr.DeadAt < 0f && l.Body != null && l.Body.Dead && l.Body.Hp <= 0.5f) tr.DeadAt = time;
            tr.Times.Add(time);
            tr.HipPos.Add(l.T[0].position);
            tr.Rots.Add(l.T[0].rotation);
            for (int i = 1; i < B; i++)
                tr.Rots.Add(l.T[i] != null ? l.T[i].localRotation : Quaternion.identity);
        }
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
    }

    private readonly Transform[] _bones = new Transform[B];

    public override void Playback(float time)
    {
        // Also adds itself here, so it is in Playing even if OnInitializedPlayback has not run.
        if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
        WorldPlayer wp = WorldPlayer.Instance;
        if (wp == null) return;
        foreach (KeyValuePair<ushort, Track> kvp in _tracks)
        {
            Track tr = kvp.Value;
            if (tr.Times.Count == 0 || time < tr.Times[0]) continue;
            if (RagdollDrag.IsLive(kvp.Key)) continue;

            var rig = wp.GetObjectRecorder(kvp.Key) as RigmanagerRecorder;
            Il2CppSLZ.VRMK.Avatar av = rig != null ? rig.currentPlaybackAvatar : null;
            Animator anim = av != null ? av.animator : null;
            if (anim == null) continue;

            for (int i = 0; i < B; i++)
                _bones[i] = anim.GetBoneTransform(RagdollDrag.Bones[i]);
            // A missing second bone falls back to Spine; without the root, this track is not
            // posed.
            if (_bones[1] == null) _bones[1] = anim.GetBoneTransform(HumanBodyBones.Spine);
            if (_bones[0] == null) continue;

            // Binary search for the last sample at or before time, which exists because time >=
            // Times[0] was checked above. Example: Times [0, 1, 2] and time 1.5 give lo 1, b 2, f
            // 0.5; at or past the last sample, b equals lo and f is 0.
            int lo = 0, hi = tr.Times.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (tr.Times[mid] <= time) lo = mid; else hi = mid - 1;
            }
            int b = Mathf.Min(lo + 1, tr.Times.Count - 1);
            float f = b == lo ? 0f : Mathf.InverseLerp(tr.Times[lo], tr.Times[b], time);

            _bones[0].SetPositionAndRotation(
                Vector3.Lerp(tr.HipPos[lo], tr.HipPos[b], f),
                Quaternion.Slerp(tr.Rots[lo * B], tr.Rots[b * B], f));
            for (int i = 1; i < B; i++)
            {
                if (_bones[i] != null)
                    _bones[i].localRotation = Quaternion.Slerp(tr.Rots[lo * B + i], tr.Rots[b * B + i], f);
            }
        }
    }

    public override void OnPlaybackCompleted() => RagdollTimeline.Playing.Remove(this);

    public override void OnHide(bool hide) { }

    public override int GetSize()
    {
        // The track count takes 4 bytes. Each track adds 10 (2-byte id, 4-byte count, 4-byte death
        // time) plus 192 per sample: 4 for the time, 12 for the position and 11 quaternions of 16.
        int s = base.GetSize() + 4;
        foreach (Track tr in _tracks.Values)
            s += 10 + tr.Times.Count * (4 + 12 + B * 16);
        return s;
    }

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_tracks.Count);
        foreach (KeyValuePair<ushort, Track> kvp in _tracks)
        {
            Track tr = kvp.Value;
            s.WriteUInt16(kvp.Key);
            // A negative count marks that the death time follows.
            s.WriteInt32(-tr.Times.Count - 1);
            s.WriteSingle(tr.DeadAt);
            for (int i = 0; i < tr.Times.Count; i++)
            {
                s.WriteSingle(tr.Times[i]);
                s.WriteVector3(tr.HipPos[i]);
                for (int j = 0; j < B; j++) s.WriteQuaternion(tr.Rots[i * B + j]);
            }
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            ushort id = s.ReadUInt16();
            Track tr = new();
            int rawCount = s.ReadInt32();
            // A non-negative count carries no death time, and such a track gets DeadAt set to its
            // first sample time below, so DeadBy reports it dead wherever it is owned.
            bool legacy = rawCount >= 0;
            if (!legacy)
            {
                // Undoes the -count - 1 encoding, so -4 becomes 3.
                rawCount = -rawCount - 1;
                tr.DeadAt = s.ReadSingle();
            }
            for (int j = 0; j < rawCount; j++)
            {
                tr.Times.Add(s.ReadSingle());
                tr.HipPos.Add(s.ReadVector3());
                for (int k = 0; k < B; k++) tr.Rots.Add(s.ReadQuaternion());
            }
            if (legacy && tr.Times.Count > 0) tr.DeadAt = tr.Times[0];
            _tracks[id] = tr;
        }
    }
}
