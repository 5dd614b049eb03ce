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
}
