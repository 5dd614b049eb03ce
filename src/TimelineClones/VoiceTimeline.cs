/*
 * Records clone voice reactions, each with a position, clip number and pitch, as timed events in
 * an extra take track, and plays them again through GoreAudio.Replay. VoiceTimeline creates one
 * VoiceRecorder per take on the first Record call, and Tick drops it at take boundaries. Playback
 * moves a forward cursor over time-sorted events and fires those between the previous and current
 * play head. A backward step or a jump of more than a second counts as a seek and fires nothing.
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
    //reactions stay, and they keep their clip's own pitch
    internal static class VoiceTimeline
    {
        internal const byte RecorderId = 243;
        private static bool _wasRecording;
        private static VoiceRecorder? _current;

        internal static void Register()
        {
            var field = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (field?.GetValue(null) is Dictionary<byte, Type> reg)
                reg[RecorderId] = typeof(VoiceRecorder);
        }

        internal static void Tick()
        {
            // Only take boundaries are handled here; the recorder is made on demand in Record.
            if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
        }

        internal static void Record(Vector3 at, int clip, float pitch)
        {
            if (!WorldPlayer.recording) return;
            // The first reaction of a take creates and registers the recorder. With no world
            // player, nothing is recorded and a later call tries again.
            if (_current == null)
            {
                var wp = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (wp == null) return;
                Register();
                _current = new VoiceRecorder();
                _current.OnInitializedRecording(null);
                _current.recording = true;
                _current.initTime = WorldPlayer.playHead;
                wp.AddRecorderToRecord(_current);
            }
            _current.Add(WorldPlayer.playHead, at, clip, pitch);
        }
    }

    public class VoiceRecorder : ObjectRecorder
    {
        public override byte SerializeableID => VoiceTimeline.RecorderId;
        public override string GetName() { return "Clone Voices"; }

        private struct Say
        {
            public float Time;
            public Vector3 At;
            public int Clip;
            public float Pitch;
        }

        private readonly List<Say> _says = new List<Say>();

        internal void Add(float time, Vector3 at, int clip, float pitch)
        {
            // Events are appended unsorted; OnRecordingCompleted and ReadFromStream sort them.
            _says.Add(new Say { Time = time, At = at, Clip = clip, Pitch = pitch });
        }

        public override void OnInitializedRecording(UnityEngine.Object obj)
        {
            _says.Clear();
        }

        public override void Capture(float time) { }

        public override void OnRecordingCompleted()
        {
            _says.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        private int _next;
        /// <summary>
        /// Play head of the previous Playback call, or float.MinValue when the next call must act
        /// as a seek.
        /// </summary>
        private float _last = float.MinValue;

        public override void OnInitializedPlayback()
        {
            _last = float.MinValue;
            _next = 0;
        }

        public override void Playback(float time)
        {
            // Example: with the previous call at 10.0, a call at 10.5 fires events in (10.0,
            // 10.5]. A call at 12.0 or 9.0 only moves the cursor past events at or before the new
            // time.
            if (_last == float.MinValue || time < _last || time - _last > 1f)
            {
                _last = time;
                _next = 0;
                while (_next < _says.Count && _says[_next].Time <= time) _next++;
                return;
            }
            while (_next < _says.Count && _says[_next].Time <= time)
            {
                var s = _says[_next++];
                // Already fired in an earlier frame.
                if (s.Time <= _last) continue;
                GoreAudio.Replay(s.At, s.Clip, s.Pitch);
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
            // 24 bytes per event: time, position, clip and pitch.
            return base.GetSize() + 4 + _says.Count * (4 + 12 + 4 + 4);
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteInt32(_says.Count);
            foreach (var s in _says)
            {
                stream.WriteSingle(s.Time);
                stream.WriteVector3(s.At);
                stream.WriteInt32(s.Clip);
                stream.WriteSingle(s.Pitch);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _says.Clear();
            var n = stream.ReadInt32();
            for (var i = 0; i < n; i++)
                _says.Add(new Say { Time = stream.ReadSingle(), At = stream.ReadVector3(), Clip = stream.ReadInt32(), Pitch = stream.ReadSingle() });
            _says.Sort((a, b) => a.Time.CompareTo(b.Time));
        }
    }
}
