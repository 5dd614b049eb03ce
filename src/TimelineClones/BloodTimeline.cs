/*
 * Records blood hits on clones as timed events in an extra take track and fires them again through
 * BloodFx during playback. BloodTimeline creates one BloodRecorder per take on the first Record
 * call, and Tick drops it when recording stops or a new take begins. BloodRecorder merges rapid
 * hits at one spot and keeps hits sorted by time. On playback it fires every hit between the
 * previous and current play head, and treats big jumps as seeks that fire nothing.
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

namespace TimelineClones
{
    //bullets happen again, with blood
    internal static class BloodTimeline
    {
        internal const byte RecorderId = 238;
        private static bool _wasRecording;
        private static BloodRecorder? _current;

        internal static void Register()
        {
            var field = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (field?.GetValue(null) is Dictionary<byte, Type> reg)
                reg[RecorderId] = typeof(BloodRecorder);
        }

        internal static void Tick()
        {
            // Tick only tracks take boundaries; the recorder itself is made on demand in Record.
            if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
        }

        internal static void Record(Vector3 point, Vector3 dir, Vector3 normal, float amount)
        {
            if (!WorldPlayer.recording) return;
            // No recorder exists until the first hit of a take. Register runs first so the ID is
            // mapped before the recorder joins the take.
            if (_current == null)
            {
                var wp = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (wp == null) return;
                Register();
                _current = new BloodRecorder();
                _current.OnInitializedRecording(null);
                _current.recording = true;
                _current.initTime = WorldPlayer.playHead;
                wp.AddRecorderToRecord(_current);
            }
            // The time stamp is the world play head, the same clock Playback later receives.
            _current.Add(WorldPlayer.playHead, point, dir, normal, amount);
        }
    }

    public class BloodRecorder : ObjectRecorder
    {
        public override byte SerializeableID => BloodTimeline.RecorderId;
        public override string GetName() { return "Clone Blood"; }

        private struct Hit
        {
            public float Time;
            public Vector3 Point, Dir, Normal;
            public float Amount; //0 = impact puff only
        }

        private readonly List<Hit> _hits = new List<Hit>();

        internal void Add(float time, Vector3 p, Vector3 d, Vector3 n, float a)
        {
            //a quick burst in one spot collapses into one stronger hit
            var last = _hits.Count - 1;
            // Merges only two real blood hits that are under 0.06 s apart and within about 5.5 cm
            // (squared distance 0.003). Half the new amount is added, capped at 3. Example:
            // amounts 1 and 1 at 2.00 and 2.03 become one hit of 1.5 that keeps the first hit's
            // time, point and direction.
            if (a > 0f && last >= 0 && _hits[last].Amount > 0f && time - _hits[last].Time < 0.06f &&
                (_hits[last].Point - p).sqrMagnitude < 0.003f)
            {
                var h = _hits[last];
                h.Amount = Mathf.Min(h.Amount + a * 0.5f, 3f);
                _hits[last] = h;
                return;
            }
            _hits.Add(new Hit { Time = time, Point = p, Dir = d, Normal = n, Amount = a });
        }

        public override void OnInitializedRecording(UnityEngine.Object obj)
        {
            _hits.Clear();
        }

        public override void Capture(float time) { }

        public override void OnRecordingCompleted()
        {
            // Playback walks hits with a forward cursor, so they must be in time order.
            _hits.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// _next indexes the first hit not yet passed. _last is the play head of the previous
        /// Playback call, and float.MinValue means there was none.
        /// </summary>
        private int _next;
        private const int MaxPerFrame = 4;
        private float _last = float.MinValue;

        public override void OnInitializedPlayback()
        {
            _last = float.MinValue;
            _next = 0;
        }

        public override void Playback(float time)
        {
            //sharply earlier or more than a second on is a seek or a loop
            if (_last == float.MinValue || time < _last || time - _last > 1f)
            {
                // On a seek the cursor skips every hit at or before time without firing, so
                // scrubbing does not replay a burst of old blood.
                _last = time;
                _next = 0;
                while (_next < _hits.Count && _hits[_next].Time <= time) _next++;
                return;
            }
            var fired = 0;
            while (_next < _hits.Count && _hits[_next].Time <= time)
            {
                var h = _hits[_next++];
                // Hits at or before the previous play head already fired.
                if (h.Time <= _last) continue;
                //cap how many blood hits fire in any one frame
                if (h.Amount > 0f && fired >= MaxPerFrame) continue;
                // Puffs with Amount 0 ignore the cap but still count toward it. Blood hits over
                // the cap are dropped for good, since the cursor has already moved past them.
                fired++;
                // Replaying is raised only for this call and is reset in finally even if Hit
                // throws.
                BloodFx.Replaying = true;
                try { BloodFx.Hit(h.Point, h.Dir, h.Normal, h.Amount); }
                finally { BloodFx.Replaying = false; }
            }
            _last = time;
        }

        public override void OnPlaybackCompleted()
        {
            // Resetting _last makes the next Playback act as a seek.
            _last = float.MinValue;
        }

        public override void OnHide(bool hide)
        {
            if (hide) _last = float.MinValue;
        }

        public override int GetSize()
        {
            // 48 bytes per hit (time, three Vector3 and amount), matching WriteToStream.
            return base.GetSize() + 4 + _hits.Count * (4 + 12 + 12 + 12 + 4);
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteInt32(_hits.Count);
            for (var i = 0; i < _hits.Count; i++)
            {
                var h = _hits[i];
                stream.WriteSingle(h.Time);
                stream.WriteVector3(h.Point);
                stream.WriteVector3(h.Dir);
                stream.WriteVector3(h.Normal);
                stream.WriteSingle(h.Amount);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _hits.Clear();
            var n = stream.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var h = new Hit();
                h.Time = stream.ReadSingle();
                h.Point = stream.ReadVector3();
                h.Dir = stream.ReadVector3();
                h.Normal = stream.ReadVector3();
                h.Amount = stream.ReadSingle();
                _hits.Add(h);
            }
            // Sorted after loading too, because the Playback cursor depends on time order.
            _hits.Sort((a, b) => a.Time.CompareTo(b.Time));
        }
    }
}
