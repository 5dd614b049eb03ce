/*
 * Records blood hits on the timeline while the world player is recording and re-fires them during
 * playback. Record creates one BloodRecorder per recording session on the first hit and adds it to
 * the world player. Tick must run every frame so that a stopped or restarted recording drops the
 * old recorder. The recorder keeps hits in a list, replays those whose time falls in the span just
 * played, and serializes them as fixed-size records.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TimelineClones;

internal static class BloodTimeline
{
    /// <summary>
    /// The key under which the recorder type goes into the registry, and the byte every
    /// BloodRecorder reports as its SerializeableID.
    /// </summary>
    internal const byte RecorderId = 238;
    private static bool _wasRecording;
    private static BloodRecorder _current;

    internal static void Register()
    {
        // Reads the registry's private static dictionary by reflection and maps RecorderId to
        // BloodRecorder; if the field is missing, the cast yields null and nothing is registered.
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry != null) registry[RecorderId] = typeof(BloodRecorder);
    }

    internal static void Tick()
    {
        if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
        // When recording starts again after a stop, any recorder from the earlier session is
        // dropped, so the next hit starts a fresh one.
        if (!_wasRecording) _current = null;
        _wasRecording = true;
    }

    internal static void Record(Vector3 point, Vector3 dir, Vector3 normal, float amount)
    {
        if (!WorldPlayer.recording) return;
        // The first hit of a session builds the recorder at the current playhead and adds it to
        // the holder's world player, or to the static instance when there is no holder.
        if (_current == null)
        {
            WorldPlayer wp = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (wp == null) return;
            Register();
            _current = new BloodRecorder { recording = true, initTime = WorldPlayer.playHead };
            _current.OnInitializedRecording(null);
            wp.AddRecorderToRecord(_current);
        }
        _current.Add(WorldPlayer.playHead, point, dir, normal, amount);
    }
}

public class BloodRecorder : ObjectRecorder
{
    public override byte SerializeableID => BloodTimeline.RecorderId;

    public override string GetName() => "Clone Blood";

    private struct Hit
    {
        public float Time;
        public Vector3 Point;
        public Vector3 Dir;
        public Vector3 Normal;
        public float Amount;
    }

    private readonly List<Hit> _hits = new();
    /// <summary>
    /// float.MinValue means there is no playback position yet; Playback treats it like a seek.
    /// </summary>
    private float _last = float.MinValue;

    internal void Add(float time, Vector3 p, Vector3 d, Vector3 n, float a)
        => _hits.Add(new Hit { Time = time, Point = p, Dir = d, Normal = n, Amount = a });

    public override void OnInitializedRecording(Object obj) => _hits.Clear();

    public override void Capture(float time) { }
    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() => _last = float.MinValue;

    public override void Playback(float time)
    {
        // Only a forward step of at most one second replays hits. Example: with _last at 10.0,
        // time 10.4 fires each hit timed in (10.0, 10.4], while time 12.0 or 9.0 only moves _last.
        if (_last == float.MinValue || time < _last || time - _last > 1f)
        {
            _last = time; // first seek or a jump: skip, don't replay the whole history
            return;
        }
        foreach (Hit h in _hits)
        {
            if (h.Time <= _last || h.Time > time) continue;
            BloodFx.Replaying = true;
            // The finally clears the flag even when the effect throws, so later live hits aren't
            // treated as replays.
            try { BloodFx.Hit(h.Point, h.Dir, h.Normal, h.Amount); }
            finally { BloodFx.Replaying = false; }
        }
        _last = time;
    }

    public override void OnPlaybackCompleted() => _last = float.MinValue;
    public override void OnHide(bool hide) { if (hide) _last = float.MinValue; }

    /// <summary>
    /// Each hit takes 44 bytes, two floats (8) plus three Vector3s (36), and the count adds 4 more.
    /// </summary>
    public override int GetSize() => base.GetSize() + 4 + _hits.Count * 44;

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_hits.Count);
        foreach (Hit h in _hits)
        {
            s.WriteSingle(h.Time);
            s.WriteVector3(h.Point); s.WriteVector3(h.Dir); s.WriteVector3(h.Normal);
            s.WriteSingle(h.Amount);
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        // Fields are read in the order WriteToStream writes them, and the list is cleared first so
        // a repeated read replaces the hits instead of appending to them.
        _hits.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
            _hits.Add(new Hit
            {
                Time = s.ReadSingle(), Point = s.ReadVector3(), Dir = s.ReadVector3(), Normal = s.ReadVector3(),
                Amount = s.ReadSingle()
            });
    }
}
