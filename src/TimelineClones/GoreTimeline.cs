/*
 * Records gore events into a GoreRecorder attached to the current take; each event holds a rig, a
 * part number, a throw velocity and a GoreKit.Gib. GoreTimeline registers the recorder ID and
 * drops the recorder at take boundaries in Tick. It creates the recorder on the first Record call
 * made while recording.
 */
using System;
using System.Collections.Generic;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using TimelineClones;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TimelineClones
{
    //bodies fly apart, again. the recorded velocity is the throw itself
    internal static class GoreTimeline
    {
        /// <summary>
        /// Registering overwrites any type already stored under this key, so it must differ from
        /// the other recorders' IDs.
        /// </summary>
        internal const byte RecorderId = 242;
        private static bool _wasRecording;
        private static GoreRecorder? _current;

        internal static void Register()
        {
            var field = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (field?.GetValue(null) is Dictionary<byte, Type> reg)
                reg[RecorderId] = typeof(GoreRecorder);
        }

        internal static void Tick()
        {
            if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
        }

        internal static void Record(ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
        {
            // Calls made outside recording are dropped. Without a world player nothing is stored,
            // and a later call tries again.
            if (!WorldPlayer.recording) return;
            if (_current == null)
            {
                var wp = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (wp == null) return;
                Register();
                _current = new GoreRecorder();
                _current.OnInitializedRecording(null);
                _current.recording = true;
                _current.initTime = WorldPlayer.playHead;
                wp.AddRecorderToRecord(_current);
            }
            // The velocity is stored exactly as given, stamped with the current play head.
            _current.Add(WorldPlayer.playHead, rig, part, velocity, gib);
        }
    }

    public class GoreRecorder : ObjectRecorder
    {
        public override byte SerializeableID => GoreTimeline.RecorderId;

        public override string GetName() => "Clone Gore";

        private class Evt
        {
            public float Time;
            public ushort Rig;
            public byte Part;          // BreakFlag and up: a break, not a cut
            public Vector3 Velocity;
            public GoreKit.Gib Source;                       // live handle, only valid while recording
            public readonly List<float> T = new();
            public readonly List<Vector3> P = new();
            public readonly List<Quaternion> R = new();
            public readonly List<Quaternion> Bend = new();   // the child's rotation
        }

        private readonly List<Evt> _events = new();

        internal void Add(float time, ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
            => _events.Add(new Evt { Time = time, Rig = rig, Part = (byte)part, Velocity = velocity, Source = gib });

        public override void OnInitializedRecording(Object obj) => _events.Clear();

        /// <summary>
        /// Samples every tracked gib's piece while recording. Gibs that are gone are skipped.
        /// </summary>
        public override void Capture(float time)
        {
            foreach (Evt e in _events)
            {
                GoreKit.Gib g = e.Source;
                if (g == null || g.Go == null) continue;
                // A sleeping gib adds no sample once it has one.
                if (g.Rb.IsSleeping() && e.T.Count > 0) continue;
                e.T.Add(time);
                e.P.Add(g.Root.position);
                e.R.Add(g.Root.rotation);
                e.Bend.Add(g.Child != null ? g.Child.rotation : Quaternion.identity);
            }
        }

        /// <summary>
        /// Drops the live handles so the finished recording doesn't hold scene objects.
        /// </summary>
        public override void OnRecordingCompleted() { foreach (Evt e in _events) e.Source = null; }
        public override void OnInitializedPlayback() { }

        public override void Playback(float time)
        {
            if (_hidden) return;
            foreach (Evt e in _events)
            {
                // Events fire once the playhead reaches them. The checks below keep repeated calls
                // from cutting again.
                if (e.Time > time) continue;
                CloneBody body = ClonesMod.BodyOf(e.Rig);
                if (body == null) continue;
                if (e.Part >= BrokenBones.BreakFlag)
                {
                    // Breaks are replayed every frame from the event time onward, with the part offset
                    // by BreakFlag removed.
                    CloneBreak.Replay(body, e.Part - BrokenBones.BreakFlag);
                    continue;
                }
                CloneGore.Cut cut = CloneGore.Find(body, e.Part);
                if (cut == null)
                {
                    if (CloneGore.IsCut(body, e.Part)) continue; // sawed off by another timeline's event
                    cut = CloneGore.Replay(body, e.Part, e.Velocity, e.Time, e.T.Count > 0, e);
                    if (cut == null) continue;
                }
                // Only the recording that created the piece moves it — a piece cut again by another
                // timeline must not be yanked onto this one's track.
                if (ReferenceEquals(cut.Owner, e) && cut.Gib != null && cut.Gib.Go != null && cut.Gib.Follows)
                    Follow(e, cut.Gib, time);
            }
        }

        private static void Follow(Evt e, GoreKit.Gib piece, float time)
        {
            // Same last-sample-at-or-before search as the ragdoll track. It needs at least one sample,
            // and Replay is told whether any exist.
            int lo = 0, hi = e.T.Count - 1;
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (e.T[mid] <= time) lo = mid; else hi = mid - 1; }
            int b = Mathf.Min(lo + 1, e.T.Count - 1);
            float f = b == lo ? 0f : Mathf.InverseLerp(e.T[lo], e.T[b], time);
            piece.Root.SetPositionAndRotation(Vector3.Lerp(e.P[lo], e.P[b], f),
                Quaternion.Slerp(e.R[lo], e.R[b], f));
            // A bend equal to identity (w == 1), as filled in for old recordings, leaves the child's
            // own rotation untouched.
            if (piece.Child != null && e.Bend.Count > b && e.Bend[lo].w != 1f)
                piece.Child.rotation = Quaternion.Slerp(e.Bend[lo], e.Bend[b], f);
        }

        public override void OnPlaybackCompleted() { }

        private bool _hidden;

        public override void OnHide(bool hide)
        {
            _hidden = hide;
            if (!hide) return;
            // Give back only what this timeline still owns.
            foreach (Evt e in _events) CloneGore.RestoreOwned(e);
        }

        public override int GetSize()
        {
            int s = base.GetSize() + 4;
            // 23 covers time, rig, part, velocity and the sample count
            foreach (Evt e in _events)
                s += 23 + e.T.Count * 48;
            return s;
        }

        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            // A negative count marks that each sample carries a bend.
            s.WriteInt32(-_events.Count);
            foreach (Evt e in _events)
            {
                s.WriteSingle(e.Time); s.WriteUInt16(e.Rig); s.WriteByte(e.Part); s.WriteVector3(e.Velocity);
                s.WriteInt32(e.T.Count);
                for (int i = 0; i < e.T.Count; i++)
                {
                    s.WriteSingle(e.T[i]); s.WriteVector3(e.P[i]); s.WriteQuaternion(e.R[i]);
                    s.WriteQuaternion(e.Bend[i]);
                }
            }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);
            _events.Clear();
            int count = s.ReadInt32();
            // A negative count means each sample carries a bend quaternion.
            bool withBend = count < 0;
            if (withBend) count = -count;
            for (int i = 0; i < count; i++)
            {
                Evt e = new() { Time = s.ReadSingle(), Rig = s.ReadUInt16(), Part = s.ReadByte(), Velocity = s.ReadVector3() };
                int n = s.ReadInt32();
                for (int j = 0; j < n; j++)
                {
                    e.T.Add(s.ReadSingle()); e.P.Add(s.ReadVector3()); e.R.Add(s.ReadQuaternion());
                    // Recordings without a bend get identity.
                    e.Bend.Add(withBend ? s.ReadQuaternion() : Quaternion.identity);
                }
                _events.Add(e);
            }
        }
    }
}
