/*
 * Records the hip position and bone rotations of clones being dragged as ragdolls into an extra
 * take track, and replays them by posing the playback avatar's animator bones. RagdollTimeline
 * holds the shared state: Tick attaches one RagdollRecorder to a take once a drag is live, and
 * reverts live drags when the play head moves back. Its Playing list lets the patched stock
 * RigmanagerRecorder.Playback and the IsRagdolled and DeadInReplay queries see which recorded
 * tracks have started. RagdollRecorder samples at up to 30 Hz, interpolates between samples on
 * playback, and writes a binary layout whose count sign tells whether a dead-at mark follows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using TimelineClones;
using UnityEngine;

namespace TimelineClones
{
    //record the drag, not because raw poses suck but because the drag IS the move
    //used ragdolled bodies should stay where they were dropped, not snap home
    internal static class RagdollTimeline
    {
        /// <summary>
        /// Byte key this recorder is registered under. Registering overwrites whatever type the key
        /// already held, so it must not collide with another recorder's ID.
        /// </summary>
        internal const byte RecorderId = 234;

        /// <summary>
        /// Holds the previous Tick's recording state, so the first Tick of a new take can drop the
        /// recorder left over from the last one.
        /// </summary>
        private static bool _wasRecording;
        /// <summary>
        /// The recorder attached to the current take. It stays null until a drag is seen while
        /// recording.
        /// </summary>
        private static RagdollRecorder? _current;

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Reaches the registry's private static map through reflection. If the field is
            // missing or is not a Dictionary<byte, Type>, registration is skipped quietly and the
            // patching below still runs.
            var field = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (field?.GetValue(null) is Dictionary<byte, Type> registry)
                registry[RecorderId] = typeof(RagdollRecorder);

            // The prefix is attached to RigmanagerRecorder's stock Playback under the key
            // clones-ragdoll-playback.
            var playback = AccessTools.Method(typeof(RigmanagerRecorder), "Playback");
            Wiggles.Patches.Prefix("clones-ragdoll-playback", playback, typeof(RagdollTimeline), nameof(PlaybackPrefix));

            CloneGuns.Install(harmony);
        }

        //stock playback stands down for a clone that is dragged live
        // or whose recorded drag track has already started
        private static bool PlaybackPrefix(RigmanagerRecorder __instance)
        {
            // Any exception falls through to true, so a failure leaves stock playback running for
            // that rig.
            try
            {
                // Uses the same rule as IsRagdolled: a live drag, or a playing track whose first
                // sample is at or before the play head. As a Harmony prefix, returning false skips
                // the stock Playback.
                ushort id = __instance.recorderID;
                if (RagdollDrag.IsLive(id)) return false;
                float head = WorldPlayer.playHead;
                foreach (var rec in Playing)
                    if (rec.Owns(id, head)) return false;
            }
            catch { }
            return true;
        }

        internal static float PlayHead => WorldPlayer.playHead;

        //mutes the playback recorder's own voice source directly
        private static FieldInfo? _voiceField;
        /// <summary>
        /// Ids with no recorder, or whose recorder is not a RigmanagerRecorder, are ignored. The
        /// FieldInfo is looked up once and cached, and mute is only assigned when it differs, so
        /// calling this every frame writes nothing once the state matches.
        /// </summary>
        internal static void SetVoiceMuted(ushort id, bool muted)
        {
            var player = WorldPlayer.Instance;
            if (player == null) return;
            if (!(player.GetObjectRecorder(id) is RigmanagerRecorder rr)) return;
            if (_voiceField == null)
                _voiceField = typeof(RigmanagerRecorder).GetField("voiceSource",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var src = _voiceField?.GetValue(rr) as AudioSource;
            if (src != null && src.mute != muted) src.mute = muted;
        }

        /// <summary>
        /// Tracks never end, so a body stays ragdolled from its first recorded sample onward for
        /// the rest of the replay.
        /// </summary>
        internal static bool IsRagdolled(ushort id)
        {
            if (RagdollDrag.IsLive(id)) return true;
            float head = WorldPlayer.playHead;
            foreach (var rec in Playing)
                if (rec.Owns(id, head)) return true;
            return false;
        }

        //dies because the replay said so: read the recording's own dead-at mark
        //instead of the shared stock health state
        internal static bool DeadInReplay(ushort id)
        {
            // True once the play head reaches the DeadAt of any playing track for this id. Tracks
            // whose DeadAt is still -1 never count.
            float head = WorldPlayer.playHead;
            foreach (var rec in Playing)
                if (rec.DeadBy(id, head)) return true;
            return false;
        }

        internal static void Tick()
        {
            // Outside recording both fields reset, so the next take starts without a recorder.
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
            }
            else
            {
                // First Tick of a take: drop the previous take's recorder so a fresh one is made
                // for this take.
                if (!_wasRecording) _current = null;
                _wasRecording = true;

                //attach a drag recorder to the take once a clone is being dragged
                if (_current == null && RagdollDrag.LiveById.Count > 0)
                {
                    // Prefers the holder's world player and falls back to the static instance.
                    // With neither, no recorder is made and the next Tick tries again.
                    var wp = TimelineMainClass.timelineHolder != null
                        ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                    if (wp != null)
                    {
                        var rec = new RagdollRecorder();
                        // Sets the recorder up as a take member: clear its tracks, mark it
                        // recording, stamp the current play head as its start, then hand it to the
                        // world player.
                        rec.OnInitializedRecording(null);
                        rec.recording = true;
                        rec.initTime = WorldPlayer.playHead;
                        wp.AddRecorderToRecord(rec);
                        _current = rec;
                    }
                }
            }

            //a live drag is reverted once the play head moves back before where it started
            if (LiveStarts.Count == 0 && RagdollDrag.LiveById.Count == 0) return;
            // Iterates a copy because entries are removed inside the loop. For example, a drag
            // first seen at play head 12.0 is reverted once the head drops below 11.9; the 0.1 s
            // slack keeps small backward jitter from reverting it.
            foreach (var kv in new List<KeyValuePair<ushort, float>>(LiveStarts))
            {
                if (WorldPlayer.playHead < kv.Value - 0.1f)
                {
                    RagdollDrag.Revert(kv.Key);
                    LiveStarts.Remove(kv.Key);
                }
            }
            // New live drags get the current play head as their start. An entry stays until it is
            // reverted or Clear runs, even after the drag ends.
            foreach (var id in RagdollDrag.LiveById.Keys)
                if (!LiveStarts.ContainsKey(id)) LiveStarts[id] = WorldPlayer.playHead;
        }

        /// <summary>
        /// Recorders that have begun playback. It is filled from OnInitializedPlayback and Playback
        /// and emptied in OnPlaybackCompleted.
        /// </summary>
        internal static readonly List<RagdollRecorder> Playing = new List<RagdollRecorder>();
        private static readonly Dictionary<ushort, float> LiveStarts = new Dictionary<ushort, float>();
        internal static void Clear() { LiveStarts.Clear(); }
    }

    public class RagdollRecorder : ObjectRecorder
    {
        public override byte SerializeableID => RagdollTimeline.RecorderId;
        public override string GetName() { return "Ragdoll Drags"; }

        /// <summary>
        /// One dragged body's samples. The three lists grow together: sample i has Times[i],
        /// HipPos[i] and the B rotations Rots[i*B] through Rots[i*B+B-1].
        /// </summary>
        private class Track
        {
            public readonly List<float> Times = new List<float>();
            public readonly List<Vector3> HipPos = new List<Vector3>(); //world
            public readonly List<Quaternion> Rots = new List<Quaternion>(); //hip world rotation, then local ones, per frame
            public float DeadAt = -1f; //first time the body reads dead off its own health
        }

        internal bool DeadBy(ushort id, float t)
        {
            return _tracks.TryGetValue(id, out var tr) && tr.DeadAt >= 0f && t >= tr.DeadAt;
        }

        /// <summary>
        /// An empty track owns nothing. A track with samples owns its body from the first sample
        /// time onward.
        /// </summary>
        internal bool Owns(ushort id, float t)
        {
            return _tracks.TryGetValue(id, out var tr) && tr.Times.Count > 0 && t >= tr.Times[0];
        }

        public override void OnInitializedRecording(UnityEngine.Object obj)
        {
            _tracks.Clear();
        }

        /// <summary>
        /// Number of rotations stored per sample, matching the RagdollDrag.Bones entries read back
        /// in Playback. Index 0 is the hip.
        /// </summary>
        private const int B = 11;
        private float _lastCapture = float.MinValue;

        public override void Capture(float time)
        {
            //sample at most 30 times a second
            if (time - _lastCapture < 1f / 30f) return;
            _lastCapture = time;
            foreach (var dr in RagdollDrag.LiveById.Values)
            {
                // Drags without a first transform are skipped entirely, so no empty track is
                // created for them.
                if (dr.T[0] == null) continue;
                if (!_tracks.TryGetValue(dr.Id, out var tr)) _tracks[dr.Id] = tr = new Track();
                // DeadAt is set once, at the first sample where the body reads dead, and never
                // moves afterward.
                if (tr.DeadAt < 0f && dr.Body != null && dr.Body.Dead && dr.Body.Hp <= 0.5f) tr.DeadAt = time;
                tr.Times.Add(time);
                tr.HipPos.Add(dr.T[0].position);
                tr.Rots.Add(dr.T[0].rotation);
                // Missing bones store identity, so every sample keeps exactly B rotations and the
                // index math in Playback stays aligned.
                for (var i = 1; i < B; i++)
                    tr.Rots.Add(dr.T[i] != null ? dr.T[i].localRotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Scratch buffer reused across tracks and frames to hold one avatar's bones.
        /// </summary>
        private readonly Transform[] _bones = new Transform[B];

        public override void OnRecordingCompleted()
        {
        }

        public override void OnInitializedPlayback()
        {
            if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
        }

        public override void Playback(float time)
        {
            // Re-adding on every call keeps this recorder listed even when playback reaches it
            // without OnInitializedPlayback. The Contains check stops duplicates.
            if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
            var player = Timeline.WorldRecording.WorldPlayer.Instance;
            if (player == null) return;
            foreach (var kv in _tracks)
            {
                var tr = kv.Value;
                if (tr.Times.Count == 0 || time < tr.Times[0]) continue;
                //stand down rather than race the clone's own timeline while it's carrying
                if (RagdollDrag.IsLive(kv.Key)) continue;
                // The pose is written onto the avatar that the rig's own stock recorder is playing
                // back. Without one, this track is skipped for the frame.
                var rr = player.GetObjectRecorder(kv.Key) as RigmanagerRecorder;
                var avatar = rr != null ? rr.currentPlaybackAvatar : null;
                var animator = avatar != null ? avatar.animator : null;
                if (animator == null) continue;

                for (var i = 0; i < B; i++)
                    _bones[i] = animator.GetBoneTransform(RagdollDrag.Bones[i]);
                // Falls back to Spine when the second bone is not mapped on this avatar.
                if (_bones[1] == null) _bones[1] = animator.GetBoneTransform(HumanBodyBones.Spine);
                var hips = _bones[0];
                if (hips == null) continue;

                //binary search for the segment
                int lo = 0, hi = tr.Times.Count - 1;
                while (lo < hi)
                {
                    var mid = (lo + hi + 1) / 2;
                    if (tr.Times[mid] <= time) lo = mid; else hi = mid - 1;
                }
                // Past the last sample, next equals lo and t is 0, so the body holds its final
                // pose.
                var next = Mathf.Min(lo + 1, tr.Times.Count - 1);
                var t = next == lo ? 0f : Mathf.InverseLerp(tr.Times[lo], tr.Times[next], time);

                // The hip gets world position and rotation. The other bones get local rotations,
                // so they follow the hip.
                hips.SetPositionAndRotation(Vector3.Lerp(tr.HipPos[lo], tr.HipPos[next], t),
                    Quaternion.Slerp(tr.Rots[lo * B], tr.Rots[next * B], t));
                for (var i = 1; i < B; i++)
                    if (_bones[i] != null)
                        _bones[i].localRotation = Quaternion.Slerp(tr.Rots[lo * B + i], tr.Rots[next * B + i], t);
            }
        }

        public override void OnPlaybackCompleted()
        {
            RagdollTimeline.Playing.Remove(this);
        }

        public override void OnHide(bool hide)
        {
        }

        public override int GetSize()
        {
            // Must match WriteToStream: 4 bytes for the track count, then 10 per track (ushort id,
            // int count, float DeadAt) and 4 + 12 + 11*16 = 192 per sample. Example: one track of
            // 30 samples adds 10 + 5760 = 5770 bytes.
            var size = base.GetSize() + 4;
            foreach (var tr in _tracks.Values) size += 10 + tr.Times.Count * (4 + 12 + B * 16);
            return size;
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteInt32(_tracks.Count);
            foreach (var kv in _tracks)
            {
                var tr = kv.Value;
                stream.WriteUInt16(kv.Key);
                // Example: 3 samples are written as -4 and 0 samples as -1, so a written count is
                // always negative.
                stream.WriteInt32(-tr.Times.Count - 1); //negative flags the dead-at field
                stream.WriteSingle(tr.DeadAt);
                for (var i = 0; i < tr.Times.Count; i++)
                {
                    stream.WriteSingle(tr.Times[i]);
                    stream.WriteVector3(tr.HipPos[i]);
                    for (var b = 0; b < B; b++) stream.WriteQuaternion(tr.Rots[i * B + b]);
                }
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _tracks.Clear();
            var n = stream.ReadInt32();
            for (var e = 0; e < n; e++)
            {
                var id = stream.ReadUInt16();
                var tr = new Track();
                var count = stream.ReadInt32();
                // A non-negative count marks the older layout, which has no DeadAt field. Those
                // tracks get DeadAt at their first sample, so their body counts as dead in replay
                // from where the drag starts.
                var legacy = count >= 0;
                if (!legacy) { count = -count - 1; tr.DeadAt = stream.ReadSingle(); }
                for (var i = 0; i < count; i++)
                {
                    tr.Times.Add(stream.ReadSingle());
                    tr.HipPos.Add(stream.ReadVector3());
                    for (var b = 0; b < B; b++) tr.Rots.Add(stream.ReadQuaternion());
                }
                if (legacy && tr.Times.Count > 0) tr.DeadAt = tr.Times[0];
                _tracks[id] = tr;
            }
        }

        /// <summary>
        /// Keyed by rig recorder id, with one track per dragged body.
        /// </summary>
        private readonly Dictionary<ushort, Track> _tracks = new Dictionary<ushort, Track>();
    }
}
