// Stand-in for Timeline: the world player: records a take (the player's rig, held entities, guns' shots, spawns and
// whatever recorders other mods add), also over a playing take that plays along, plays it back in a loop on game time,
// seeks, and saves and loads takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using MelonLoader.Utils;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording.Properties;
using Timeline.WorldRecording.Recorders;
using Timeline.WorldRecording.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Timeline.WorldRecording
{
    public class WorldPlayer
    {
        private const int FileMagic = 0x4B544C54; // "TLTK"
        private const float NoEventsBefore = -1f;

        internal static readonly MelonLogger.Instance Log = new("Timeline");

        public static WorldPlayer Instance;
        public static bool recording;
        public static bool playing;
        /// <summary>While set, the playhead holds still (recording captures nothing, playback holds its pose).</summary>
        public static bool paused;
        public static float playHead;

        /// <summary>The take's recorders while it plays (null otherwise).</summary>
        public List<ObjectRecorder> playbackRecorders;
        /// <summary>A track (music) played along with the take and kept on the playhead.</summary>
        public AudioSource referenceTrack;

        private readonly List<ObjectRecorder> _take = new();
        private readonly TakeProperties _properties = new();
        private ushort _nextId = 1;
        private RigmanagerRecorder _rig;
        private readonly HashSet<MarrowEntityRecorder> _heldLastFrame = new();
        private readonly HashSet<int> _knownPoolees = new();
        private readonly HashSet<ObjectRecorder> _failed = new();

        public WorldPlayer()
        {
            Instance = this;
            recording = playing = paused = false;
            playHead = 0f;
            Unhook();
            GunRecorder.ClearCache();
        }

        /// <summary>The recorders of the current take (recorded or loaded).</summary>
        public IReadOnlyList<ObjectRecorder> Take => _take;
        /// <summary>Length of the current take in seconds.</summary>
        public float TakeLength => _properties.length;
        public static string DefaultTakePath => Path.Combine(MelonEnvironment.UserDataDirectory, "Timeline", "take.bin");

        public void AddRecorderToRecord(ObjectRecorder recorder)
        {
            if (recorder == null || _take.Contains(recorder)) return;
            if (!recording) Log.Warning($"{recorder.GetName()} was added to a take that is not recording");
            recorder.recorderID = _nextId++;
            if (!recorder.recording)
            {
                recorder.OnInitializedRecording(null);
                recorder.recording = recording;
                recorder.initTime = playHead;
            }
            _take.Add(recorder);
            _properties.recorderCount = _take.Count;
        }

        public ObjectRecorder GetObjectRecorder(ushort id)
        {
            foreach (ObjectRecorder rec in _take)
                if (rec.recorderID == id) return rec;
            return null;
        }

        /// <summary>Called every frame: moves the playhead on game time and records or plays the frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!recording && !playing) return;
            float step = paused ? 0f : Time.deltaTime;
            if (step < 0f) step = 0f;
            // A long frame (a hitch, a load) moves the playhead by at most a tenth of a second.
            step = Mathf.Min(step, 0.1f);

            if (recording)
            {
                if (step <= 0f) return;
                float was = playHead;
                playHead += step;
                CaptureFrame();
                // Recording over a take: its recorders play along (holding at their ends, no loop); what they spawn
                // is theirs, not a spawn of the new recording.
                if (playing)
                {
                    PlayFrame(was, playHead);
                    KnowPoolees();
                }
                return;
            }

            float from = playHead, to = from + step;
            if (to > _properties.length)
            {
                playHead = _properties.length;
                PlayFrame(from, playHead);
                Loop();
                return;
            }
            playHead = to;
            PlayFrame(from, to);

            // The reference track jumps back to the playhead when it has drifted more than a tenth of a second.
            if (referenceTrack != null && referenceTrack.isPlaying && Mathf.Abs(referenceTrack.time - playHead) > 0.1f)
                referenceTrack.time = playHead;
        }

        // ---- the user's commands ------------------------------------------------------------------------------

        /// <summary>
        /// Starts a new take from 0 with the player's rig (stops whatever ran). Pressed while a take plays, it records
        /// over that take instead: the take plays from 0 along with the recording, and the new recorders join it.
        /// </summary>
        public void Record()
        {
            bool over = playing && !recording;
            if (over)
            {
                Loop();
                _failed.Clear();
            }
            else
            {
                Stop();
                _take.Clear();
                _failed.Clear();
                _nextId = 1;
                _properties.length = 0f;
                _properties.recorderCount = 0;
            }
            _heldLastFrame.Clear();
            playHead = 0f;
            paused = false;
            recording = true;

            RigManager rig = Player.RigManager;
            _rig = null;
            if (rig != null)
            {
                _rig = new RigmanagerRecorder();
                _rig.OnInitializedRecording(rig);
                _rig.recording = true;
                _rig.initTime = 0f;
                AddRecorderToRecord(_rig);
            }
            else Log.Warning("Recording without a player rig");

            _knownPoolees.Clear();
            KnowPoolees();
            Hook();
            CaptureFrame();
            Log.Msg("Recording");
        }

        /// <summary>Ends the recording or the playback, whichever runs.</summary>
        public void Stop()
        {
            if (recording) StopRecording();
            if (playing) StopPlayback();
        }

        /// <summary>Plays the current take from 0, looping; false when there is none.</summary>
        public bool Play()
        {
            Stop();
            if (_take.Count == 0)
            {
                Log.Msg("Nothing to play: record or load a take first");
                return false;
            }
            playbackRecorders = new List<ObjectRecorder>(_take);
            foreach (ObjectRecorder rec in playbackRecorders) rec.playbackStarted = false;
            _failed.Clear();
            playing = true;
            paused = false;
            playHead = 0f;
            Log.Msg($"Playing {_properties.length:0.00} s, {_take.Count} recorder(s)");
            PlayFrame(NoEventsBefore, 0f);
            if (referenceTrack != null) referenceTrack.Play();
            return true;
        }

        /// <summary>Moves the playhead of a playing take to <paramref name="time"/> without running the events passed over.</summary>
        public void Seek(float time)
        {
            if (recording) return;
            if (!playing)
            {
                playHead = Mathf.Max(0f, time);
                return;
            }
            time = Mathf.Clamp(time, 0f, _properties.length);
            foreach (ObjectRecorder rec in playbackRecorders)
            {
                if (!rec.playbackStarted || !rec.StartsAtInitTime || rec.initTime <= time) continue;
                Safe(rec, rec.OnPlaybackCompleted);
                Hide(rec, true);
                rec.playbackStarted = false;
            }
            playHead = time;
            PlayFrame(time, time);
            if (referenceTrack != null && referenceTrack.isPlaying) referenceTrack.time = time;
        }

        /// <summary>Writes the take to <paramref name="path"/> (default: UserData/Timeline/take.bin); false when there is none.</summary>
        public bool Save(string path = null)
        {
            if (recording) StopRecording();
            if (_take.Count == 0)
            {
                Log.Msg("Nothing to save");
                return false;
            }
            path ??= DefaultTakePath;
            var file = new BinaryStream();
            file.WriteInt32(FileMagic);
            file.WriteSingle(_properties.length);
            file.WriteInt32(_take.Count);
            foreach (ObjectRecorder rec in _take)
            {
                var body = new BinaryStream();
                rec.WriteToStream(body);
                byte[] bytes = body.ToArray();
                int size = rec.GetSize();
                if (size != bytes.Length)
                    Log.Warning($"{rec.GetName()}: GetSize says {size} bytes, WriteToStream wrote {bytes.Length}");
                file.WriteByte(rec.SerializeableID);
                file.WriteInt32(bytes.Length);
                file.WriteBytes(bytes);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, file.ToArray());
            Log.Msg($"Saved {_take.Count} recorder(s) to {path}");
            return true;
        }

        /// <summary>Reads a take saved by Save; recorders of unknown ids are skipped. False when there is no such file.</summary>
        public bool Load(string path = null)
        {
            path ??= DefaultTakePath;
            if (!File.Exists(path))
            {
                Log.Msg("No take at " + path);
                return false;
            }
            Stop();
            var file = new BinaryStream(File.ReadAllBytes(path));
            var loaded = new List<ObjectRecorder>();
            float length;
            try
            {
                if (file.ReadInt32() != FileMagic) throw new InvalidDataException("not a take file");
                length = file.ReadSingle();
                int count = RigmanagerRecorder.Count(file.ReadInt32());
                for (int i = 0; i < count; i++)
                {
                    byte id = file.ReadByte();
                    int size = RigmanagerRecorder.Count(file.ReadInt32());
                    byte[] bytes = file.ReadBytes(size);
                    ObjectRecorder rec = SerializableRegistry.CreateRecorder(id);
                    if (rec == null)
                    {
                        Log.Warning($"Skipped a recorder of unknown id {id} ({size} bytes)");
                        continue;
                    }
                    try { rec.ReadFromStream(new BinaryStream(bytes)); }
                    catch (Exception e)
                    {
                        Log.Warning($"Skipped {rec.GetName()} (id {id}): {e.Message}");
                        continue;
                    }
                    loaded.Add(rec);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Couldn't load {path}: {e.Message}");
                return false;
            }

            _take.Clear();
            _take.AddRange(loaded);
            _properties.length = length;
            _properties.recorderCount = _take.Count;
            _nextId = 1;
            _rig = null;
            foreach (ObjectRecorder rec in _take)
            {
                if (rec.recorderID >= _nextId) _nextId = (ushort)Math.Min(rec.recorderID + 1, ushort.MaxValue);
                if (_rig == null && rec is RigmanagerRecorder r) _rig = r;
            }
            playHead = 0f;
            Log.Msg($"Loaded {_take.Count} recorder(s), {length:0.00} s, from {path}");
            return true;
        }

        // ---- recording ----------------------------------------------------------------------------------------

        private void StopRecording()
        {
            recording = false;
            Unhook();
            _properties.length = playing ? Mathf.Max(_properties.length, playHead) : playHead;
            foreach (ObjectRecorder rec in _take.ToArray())
            {
                if (!rec.recording) continue;
                Safe(rec, rec.OnRecordingCompleted);
                rec.recording = false;
            }
            _heldLastFrame.Clear();
            Log.Msg($"Recorded {_properties.length:0.00} s, {_take.Count} recorder(s)");
        }

        private void CaptureFrame()
        {
            ScanPlayer();
            ScanSpawns();
            for (int i = 0; i < _take.Count; i++)
            {
                ObjectRecorder rec = _take[i];
                if (rec.recording) Safe(rec, () => rec.Capture(playHead));
            }
        }

        // What the player holds in each hand, and the entity whose seat they sit in.
        private void ScanPlayer()
        {
            RigManager rig = Player.RigManager;
            if (rig == null || _rig == null) return;
            var heldNow = new HashSet<MarrowEntityRecorder>();
            foreach (byte slot in new[] { RigmanagerRecorder.SlotLeft, RigmanagerRecorder.SlotRight })
            {
                Hand hand = slot == RigmanagerRecorder.SlotLeft ? Player.LeftHand : Player.RightHand;
                GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
                MarrowEntity entity = held != null ? held.GetComponentInParent<MarrowEntity>(true) : null;
                if (entity == null || hand.transform.IsChildOf(entity.transform)) continue;
                var rec = RecordingUtils.GetMarrowEntityRecorderFromGameObject<MarrowEntityRecorder>(entity.gameObject, true);
                if (rec == null || !rec.recording) continue;
                Link(_rig, rec);
                rec.SetHeld(slot, _rig.RecordingHand(slot) ?? hand.transform);
                heldNow.Add(rec);
            }
            foreach (MarrowEntityRecorder rec in _heldLastFrame)
                if (!heldNow.Contains(rec)) rec.SetHeld(RigmanagerRecorder.SlotWorld, null);
            _heldLastFrame.Clear();
            _heldLastFrame.UnionWith(heldNow);

            Seat seat = rig.activeSeat;
            MarrowEntity ride = seat != null ? seat.GetComponentInParent<MarrowEntity>(true) : null;
            _rig.recordingAnchor = ride != null && !rig.transform.IsChildOf(ride.transform)
                ? RecordingUtils.GetMarrowEntityRecorderFromGameObject<MarrowEntityRecorder>(ride.gameObject, true)
                : null;
        }

        private static void Link(ObjectRecorder a, ObjectRecorder b)
        {
            if (!a.associatedRecorders.Contains(b.recorderID)) a.associatedRecorders.Add(b.recorderID);
            if (!b.associatedRecorders.Contains(a.recorderID)) b.associatedRecorders.Add(a.recorderID);
        }

        private void KnowPoolees()
        {
            foreach (Poolee poolee in Object.FindObjectsOfType<Poolee>()) _knownPoolees.Add(poolee.GetInstanceID());
        }

        // Objects spawned from a crate since the recording began.
        private void ScanSpawns()
        {
            Transform rigRoot = Player.RigManager != null ? Player.RigManager.transform : null;
            foreach (Poolee poolee in Object.FindObjectsOfType<Poolee>())
            {
                if (poolee == null || !_knownPoolees.Add(poolee.GetInstanceID())) continue;
                if (poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode == null) continue;
                if (rigRoot != null && poolee.transform.IsChildOf(rigRoot)) continue;
                var rec = new SimpleSpawnRecorder();
                rec.OnInitializedRecording(poolee.gameObject);
                rec.recording = true;
                rec.initTime = playHead;
                AddRecorderToRecord(rec);
            }
        }

        private static void Hook()
        {
            Hooking.OnPostFireGun -= OnGunFired;
            Hooking.OnPostFireGun += OnGunFired;
        }

        private static void Unhook() => Hooking.OnPostFireGun -= OnGunFired;

        // A shot of a recorded gun becomes an event of its recorder.
        private static void OnGunFired(Gun gun)
        {
            WorldPlayer player = Instance;
            if (!recording || player == null || gun == null) return;
            if (!GunRecorder.TryGetRecorderFromCache(gun, out GunRecorder rec) || !rec.recording)
            {
                player.ScanPlayer();
                GunRecorder.TryGetRecorderFromCache(gun, out rec);
            }
            if (rec != null && rec.recording && rec.IsRecordedGun(gun)) rec.AddShot(playHead);
        }

        // ---- playback -----------------------------------------------------------------------------------------

        // Starts the recorders due by `to`, then poses every started one at `to` and runs its events in (from, to].
        private void PlayFrame(float from, float to)
        {
            List<ObjectRecorder> list = playbackRecorders;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                ObjectRecorder rec = list[i];
                if (rec.playbackStarted || (rec.StartsAtInitTime && to < rec.initTime)) continue;
                rec.playbackStarted = true;
                if (rec.hidden) Hide(rec, false);
                Safe(rec, rec.OnInitializedPlayback);
            }
            for (int i = 0; i < list.Count; i++)
            {
                ObjectRecorder rec = list[i];
                if (!rec.playbackStarted) continue;
                Safe(rec, () => rec.Playback(to));
                Safe(rec, () => rec.CheckAndRunEvents(from, to));
            }
            for (int i = 0; i < list.Count; i++)
            {
                ObjectRecorder rec = list[i];
                if (rec.playbackStarted) Safe(rec, rec.LatePlayback);
            }
        }

        // The end of the take: every recorder completes, and the take starts over from 0.
        private void Loop()
        {
            foreach (ObjectRecorder rec in playbackRecorders)
            {
                if (!rec.playbackStarted) continue;
                Safe(rec, rec.OnPlaybackCompleted);
                rec.playbackStarted = false;
                if (rec.StartsAtInitTime && rec.initTime > 0f) Hide(rec, true);
            }
            playHead = 0f;
            PlayFrame(NoEventsBefore, 0f);
            if (referenceTrack != null) referenceTrack.Play();
        }

        private void StopPlayback()
        {
            List<ObjectRecorder> list = playbackRecorders ?? new List<ObjectRecorder>();
            foreach (ObjectRecorder rec in list)
            {
                if (rec.playbackStarted) Safe(rec, rec.OnPlaybackCompleted);
                rec.playbackStarted = false;
                Hide(rec, true);
                Safe(rec, rec.ReleasePlayback);
            }
            playing = false;
            paused = false;
            playbackRecorders = null;
            if (referenceTrack != null) referenceTrack.Stop();
            Log.Msg("Stopped");
        }

        // Hides a recorder's playback, or shows it again when its playback starts again after a hide.
        private void Hide(ObjectRecorder rec, bool hide)
        {
            rec.hidden = hide;
            Safe(rec, () => rec.OnHide(hide));
        }

        // A recorder that throws is reported once and the others go on.
        private void Safe(ObjectRecorder rec, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                if (_failed.Add(rec)) Log.Error($"{SafeName(rec)}: {e.GetType().Name}: {e.Message}");
            }
        }

        private static string SafeName(ObjectRecorder rec)
        {
            try { return rec.GetName(); }
            catch { return rec.GetType().Name; }
        }
    }
}
