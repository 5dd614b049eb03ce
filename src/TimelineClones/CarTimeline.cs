using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using BoneLib;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Properties;
using Timeline.WorldRecording.Recorders;
using Timeline.WorldRecording.Utils;
using Wiggles;
using Patches = Wiggles.Patches;
using UnityEngine;

namespace TimelineClones
{
    /// <summary>A recorded car, which moves the way the car moved where it was driven, not the way the body inside it did.</summary>
    internal static class CarTimeline
    {
        /// <summary>
        /// This is the id the car recorder is registered under and writes as its SerializeableID;
        /// changing it stops recordings saved earlier from reading back as car recorders.
        /// </summary>
        internal const byte RecorderId = 0xEF;

        private const float SearchRadius = 12f;      // how far out to look for a car's other parts
        private const int MaxParts = 24;             // what it won't go past, whatever its joints say

        private static Seat _lastSeat;
        /// <summary>
        /// Instance ids of entity-less rigidbodies already given to a car recorder in this take, so
        /// sitting in the same car again doesn't record those parts twice.
        /// </summary>
        private static readonly HashSet<int> _recordedThisTake = new HashSet<int>();

        /// <summary>What's still waiting for its entity to arrive.</summary>
        private static readonly Dictionary<RigmanagerRecorder, MarrowEntityRecorder> _lateAnchors
            = new Dictionary<RigmanagerRecorder, MarrowEntityRecorder>();
        private static readonly List<RigmanagerRecorder> _tmp = new List<RigmanagerRecorder>();
        private static float _lastHead;

        /// <summary>Timeline records cars itself, and when a clone's record starts with a car around it, it asks that car for its entity and records it.</summary>
        internal static void Install()
        {
            // Put the car recorder under its own id, so a recording that includes one still reads with any build of this.
            var registry = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Type>;
            // If the field can't be found, the registry is left alone and Install goes on to the
            // patches.
            if (registry != null) registry[RecorderId] = typeof(CarRecorder);

            var t = typeof(CarTimeline);
            Patches.Postfix("clones-car-anchor", AccessTools.Method(typeof(RigmanagerRecorder),
                nameof(RigmanagerRecorder.SetMarrowRecorderAnchor)), t, nameof(AfterMarrowAnchor));
            Patches.Postfix("clones-car-unanchor", AccessTools.Method(typeof(RigmanagerRecorder),
                nameof(RigmanagerRecorder.SetPositionalAnchor)), t, nameof(AfterPositionalAnchor));
        }

        internal static void Clear()
        {
            _lastSeat = null;
            _recordedThisTake.Clear();
            _lateAnchors.Clear();
        }

        // ----------------------------------------------------------------------
        // When a clone wants to be in a car that hasn't loaded yet.
        // ----------------------------------------------------------------------

        // A clone anchored to a car whose object isn't there yet is remembered, and anchored again once the car has loaded.

        private static void AfterMarrowAnchor(RigmanagerRecorder __instance, MarrowEntityRecorder __0)
        {
            if (__instance == null || __0 == null) return;

            // This replaces any earlier pending anchor for the same clone; a clone anchored to an
            // entity that has already loaded is no longer pending.
            if (__0.targetObject == null) _lateAnchors[__instance] = __0;
            else _lateAnchors.Remove(__instance);
        }

        private static void AfterPositionalAnchor(RigmanagerRecorder __instance, GameObject __0)
        {
            // Anchoring to no object drops the pending anchor, while anchoring to an actual object
            // keeps it.
            if (__0 == null) _lateAnchors.Remove(__instance);
        }

        private static void TickAnchors()
        {
            // Only in a playback, and never after the head has gone back.
            float head = WorldPlayer.playHead;
            // Only a drop of more than 0.05 counts as a rewind, so small jitter doesn't clear
            // anything. For example, 10.00 to 9.97 is not a rewind, but 10.00 to 9.90 is.
            bool rewound = head < _lastHead - 0.05f;
            // This is stored before the early returns, so the next tick compares against this one
            // even when nothing is pending.
            _lastHead = head;

            if (_lateAnchors.Count == 0) return;
            if (rewound || (!WorldPlayer.playing && !WorldPlayer.paused)) { _lateAnchors.Clear(); return; }

            _tmp.Clear();
            // The keys are copied out first because the loop removes entries, and a dictionary
            // can't change while it's being enumerated.
            _tmp.AddRange(_lateAnchors.Keys);
            foreach (RigmanagerRecorder clone in _tmp)
            {
                MarrowEntityRecorder entity = _lateAnchors[clone];
                if (entity == null) { _lateAnchors.Remove(clone); continue; }

                // Still not there.
                if (entity.targetObject == null) continue;

                // The entry is removed before the call, so an anchor that throws isn't retried on
                // every tick.
                _lateAnchors.Remove(clone);
                try
                {
                    clone.SetMarrowRecorderAnchor(entity);
                    ClonesMod.Log.Msg("Timeline: a clone got in before " + entity.targetObject.name + " had loaded; it's attached now");
                }
                catch (Exception ex) { ClonesMod.Log.Warning("Timeline: couldn't attach a clone to its car: " + ex.Message); }
            }
        }

        // ----------------------------------------------------------------------
        // When you sit in one.
        // ----------------------------------------------------------------------

        /// <summary>Records the car you're in when you sit in one, while a record is running.</summary>
        internal static void Tick()
        {
            // This runs before the recording check, because pending anchors belong to playback,
            // whether or not a record is running.
            TickAnchors();

            if (!WorldPlayer.recording)
            {
                _lastSeat = null;
                _recordedThisTake.Clear();
                return;
            }

            // While paused you're not playing, and moving the car then would be a scene the player didn't ask for.
            if (WorldPlayer.paused) return;

            RigManager rm = Player.RigManager;
            Seat seat = rm != null ? rm.activeSeat : null;

            if (seat == null) { _lastSeat = null; return; }
            // Only a change of seat leads to a look, so each car is examined once per sit and not
            // every frame.
            if (_lastSeat != null && seat == _lastSeat) return;   // Still in the same one.

            // The seat is stored before OnSatDown, so a car that throws is not looked at again
            // each frame.
            _lastSeat = seat;
            try { OnSatDown(seat); }
            catch (Exception e) { ClonesMod.Log.Warning("Timeline: couldn't look at that car: " + e.Message); }
        }

        private static void OnSatDown(Seat seat)
        {
            // The nearest rigidbody above the seat is taken as the car's root.
            Rigidbody root = seat.GetComponentInParent<Rigidbody>();
            if (root == null) { ClonesMod.Log.Msg("Timeline: you sat in " + seat.name + ", which doesn't move (nothing to record)"); return; }

            List<Rigidbody> bodies = Cluster(root);
            HashSet<int> haveEntity = new HashSet<int>();
            List<string> byTimeline = new List<string>();
            List<Rigidbody> mine = new List<Rigidbody>();

            foreach (Rigidbody rb in bodies)
            {
                MarrowEntity entity = rb.GetComponentInParent<MarrowEntity>(true);

                // No entity: Timeline would follow the body inside, so keep it for a recorder that moves the whole thing.
                if (entity == null)
                {
                    // Add returns false for an id already taken this take, so each entity-less
                    // body goes to only one recorder.
                    if (_recordedThisTake.Add(rb.GetInstanceID())) mine.Add(rb);
                    continue;
                }

                // One entity can own several bodies, and only the first of them is passed on.
                if (!haveEntity.Add(entity.GetInstanceID())) continue;

                byTimeline.Add(entity.name);
                // This is called for its effect with the flag set to true; the returned recorder
                // isn't used here.
                RecordingUtils.GetMarrowEntityRecorderFromGameObject<MarrowEntityRecorder>(rb.gameObject, true);
            }

            ClonesMod.Log.Msg($"Timeline: you sat in {root.name}: {bodies.Count} moving part(s), "
                + $"recorded by Timeline: {(byTimeline.Count > 0 ? string.Join(", ", byTimeline) : "nothing")}; "
                + $"no entity (recorded by IxvaVel): {mine.Count}");

            if (mine.Count == 0) return;

            WorldPlayer player = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (player == null) return;

            CarRecorder rec = new CarRecorder();
            // The recorder is started, marked as recording and timed at the current head before
            // it's handed over, so its frames line up with the take.
            rec.OnInitializedRecording(null);
            rec.Begin(mine, root.GetComponentInParent<Poolee>());
            rec.recording = true;
            rec.initTime = WorldPlayer.playHead;
            player.AddRecorderToRecord(rec);

        }

        /// <summary>The car's own rigidbody, and whatever moves along with it.</summary>
        /// <remarks>
        /// Only joints between rigidbodies are parts. A joint to anything that isn't one is something holding the car down, like the stands it sits in, and those don't belong in a car.
        /// </remarks>
        private static List<Rigidbody> Cluster(Rigidbody first)
        {
            // Joint links as (owner, connected body) pairs, which are used afterwards to grow the
            // set of parts.
            var links = new List<(Rigidbody a, Rigidbody b)>();
            // Each rigidbody's joints are read at most once.
            var looked = new HashSet<int>();

            void Look(Rigidbody rb)
            {
                if (rb == null || !looked.Add(rb.GetInstanceID())) return;

                foreach (Joint joint in rb.GetComponents<Joint>())
                    if (joint != null && joint.connectedBody != null) links.Add((rb, joint.connectedBody));
            }

            List<Rigidbody> parts = new List<Rigidbody> { first };
            HashSet<int> have = new HashSet<int> { first.GetInstanceID() };
            Look(first);

            // The car's own parts: its doors, wheels, and anything parented up off it.
            foreach (Rigidbody rb in first.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null || Skip(rb)) continue;

                Look(rb);
                if (have.Add(rb.GetInstanceID())) parts.Add(rb);
            }

            // And whatever drove up beside it, and isn't parented to it.
            foreach (Collider c in Physics.OverlapSphere(first.worldCenterOfMass, SearchRadius,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = c != null ? c.attachedRigidbody : null;
                if (rb != null) Look(rb);
            }

            // Grow through the joints between those.
            for (int i = 0; i < parts.Count && parts.Count < MaxParts; i++)
            {
                foreach ((Rigidbody a, Rigidbody b) in links)
                {
                    // A link counts whichever way round it was found.
                    Rigidbody other = a == parts[i] ? b : b == parts[i] ? a : null;
                    if (other == null || Skip(other)) continue;

                    if (!have.Add(other.GetInstanceID())) continue;
                    parts.Add(other);
                    if (parts.Count >= MaxParts) break;
                }
            }

            return parts;
        }

        private static bool Skip(Rigidbody rb)
        {
            // Layer 12 is what this code treats as a player's own body.
            return rb.gameObject.layer == 12                                      // a player's own body
                || rb.GetComponentInParent<RigManager>() != null;                  // a rig and everything it's wearing
        }
    }

    /// <summary>Records rigidbodies that have no entity of their own, and replays them as one machine.</summary>
    public class CarRecorder : ObjectRecorder
    {
        public override byte SerializeableID => CarTimeline.RecorderId;

        /// <summary>
        /// An empty barcode means there's no crate, and playback then looks the parts up by their
        /// scene paths.
        /// </summary>
        private string _barcode = "";
        private readonly List<string> _paths = new List<string>();

        /// <summary>
        /// Frames are stored flat: part i of frame f is at index f*n+i, where n is the part count,
        /// so _pos and _rot grow by n for every time added.
        /// </summary>
        private readonly List<float> _times = new List<float>();
        private readonly List<Vector3> _pos = new List<Vector3>();
        private readonly List<Quaternion> _rot = new List<Quaternion>();

        // For a car that isn't there: the root is where the crate would have been, and the parts are at their paths from there.
        private Transform _root;
        private Transform[] _parts;
        private Rigidbody[] _rbs;
        private (bool kinematic, RigidbodyInterpolation interp)[] _was;
        private GameObject _copy;
        private bool _took;
        private bool _wantCopy;

        public CarRecorder() { }

        public override string GetName() => "Car (no entity)";

        public override void OnInitializedRecording(UnityEngine.Object obj) { }

        // ------------------------------------------------------------------
        // Recording
        // ------------------------------------------------------------------

        internal void Begin(List<Rigidbody> bodies, Poolee poolee)
        {
            // Take the root first, or none of the paths mean anything.
            _root = poolee != null ? poolee.transform : null;
            try
            {
                if (poolee != null && poolee.SpawnableCrate != null)
                    _barcode = poolee.SpawnableCrate.Barcode.ID;
            }
            catch { /* no barcode, so playback looks for the car in the scene */ }

            // Without a barcode, paths run from the scene root, so GameObject.Find can resolve
            // them on playback.
            if (_barcode.Length == 0) _root = null;

            // Every part under the root, in a fixed order, so a frame is the same shape throughout.
            var parts = new List<Transform>();
            foreach (Rigidbody rb in bodies) if (rb != null) parts.Add(rb.transform);
            // The root is included with an empty path, so a spawned copy can place its root as
            // well.
            if (_root != null && !parts.Any(t => t == _root)) parts.Add(_root);
            // Shallow parts come first, so a parent is posed before its children when a frame is
            // applied.
            parts = parts.OrderBy(Depth).ToList();

            int n = parts.Count;

            _parts = parts.ToArray();
            _rbs = new Rigidbody[n];
            for (int i = 0; i < n; i++)
            {
                _rbs[i] = _parts[i].GetComponent<Rigidbody>();
                _paths.Add(PathOf(_parts[i], _root));
            }
        }

        private static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p != null; p = p.parent) d++;
            return d;
        }

        private static string PathOf(Transform t, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform p = t; p != null && p != root; p = p.parent) names.Add(p.name);
            names.Reverse();
            return string.Join("/", names);
        }

        public override void Capture(float time)
        {
            if (_parts == null) return;

            int n = _parts.Length;
            int last = _times.Count - 1;

            _times.Add(time);
            for (int i = 0; i < n; i++)
            {
                Transform tr = _parts[i];
                bool gone = tr == null;
                // A destroyed part repeats its last pose, or zero and identity on the first frame,
                // so every frame keeps n entries. For example, with n=3, part 1 of frame 1 is read
                // at index 1*3+1=4.
                _pos.Add(gone ? (last >= 0 ? _pos[last * n + i] : Vector3.zero) : tr.position);
                _rot.Add(gone ? (last >= 0 ? _rot[last * n + i] : Quaternion.identity) : tr.rotation);
            }
        }

        public override void OnRecordingCompleted() { }

        // ------------------------------------------------------------------
        // Playback
        // ------------------------------------------------------------------

        public override void OnInitializedPlayback()
        {
            _took = false;
            if (_times.Count == 0 || _paths.Count == 0) return;
            // If any recorded part is still alive in the scene, it is moved directly and nothing
            // is spawned or searched for.
            if (AnyAlive()) return;   // The recorded parts are still here.

            _parts = null;

            if (_barcode.Length > 0)
            {
                // This is cleared when playback completes, so a crate that finishes loading after
                // that spawns no copy.
                _wantCopy = true;
                bool started = false;
                try { started = CrateAsset.Load(_barcode, OnCrateLoaded); }
                catch (Exception e) { ClonesMod.Log.Warning("Timeline: car replay: " + e.Message); }
                if (!started) ClonesMod.Log.Msg("Timeline: the recorded car's crate isn't installed (" + _barcode + ")");
                return;
            }

            int n = _paths.Count;
            Transform[] parts = new Transform[n];
            Rigidbody[] rbs = new Rigidbody[n];
            int found = 0;
            for (int i = 0; i < n; i++)
            {
                // A leading slash makes Find match from the scene root only, which is what
                // root-less paths were built for.
                GameObject g = GameObject.Find("/" + _paths[i]);
                if (g == null) continue;

                parts[i] = g.transform;
                rbs[i] = g.GetComponent<Rigidbody>();
                found++;
            }

            // Parts that weren't found stay null and are skipped during playback.
            if (found == 0) { ClonesMod.Log.Msg("Timeline: the recorded car isn't in this map"); return; }

            _parts = parts;
            _rbs = rbs;
        }

        private bool AnyAlive()
        {
            if (_parts == null) return false;
            foreach (Transform t in _parts) if (t != null) return true;
            return false;
        }

        private void OnCrateLoaded(GameObject prefab)
        {
            // At most one copy is made per playback.
            if (prefab == null || _copy != null || !_wantCopy) return;

            _copy = UnityEngine.Object.Instantiate(prefab);

            // The copy's poolee loses its crate, so it isn't taken for a spawned one.
            try
            {
                Poolee poolee = _copy.GetComponentInChildren<Poolee>();
                if (poolee != null) poolee.SpawnableCrate = null;
            }
            catch { /* left alone, which only matters in that one case */ }

            int n = _paths.Count;
            Transform[] parts = new Transform[n];
            Rigidbody[] rbs = new Rigidbody[n];
            Transform root = _copy.transform;

            for (int i = 0; i < n; i++)
            {
                // An empty path stands for the root itself.
                parts[i] = _paths[i].Length == 0 ? root : root.Find(_paths[i]);
                if (parts[i] != null) rbs[i] = parts[i].GetComponent<Rigidbody>();
            }

            _root = root;
            _parts = parts;
            _rbs = rbs;
            _took = false;
        }

        public override void Playback(float time)
        {
            int n = _paths.Count;
            // Nothing plays until the parts line up with the paths, for example while the crate is
            // still loading.
            if (_parts == null || _parts.Length != n || _times.Count == 0) return;

            // While the player is in it, it stops being a replay: this is a car, and it's theirs now.
            // The rigidbodies are released rather than left as they are: simply not writing the poses again would leave them kinematic where they stood, so the player would be sitting in a dead car.
            if (PlayerIsIn()) { Release(); return; }

            // The rigidbodies are taken once per playback, before the first pose is written.
            if (!_took) TakeOver();

            // Clamped, so a head that's run past the end holds the last pose rather than going empty.
            // The pose between the two frames either side is blended rather than taken from either one, so a head between frames gets somewhere between the two cars rather than the nearer one.
            int lo = 0;
            int hi = _times.Count - 1;
            // This finds the last frame whose time is at or before the head; a head before the
            // first frame leaves lo at 0. For example, with times 0, 1, 2 and a head of 1.5, lo is
            // 1, b is 2 and f is 0.5.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_times[mid] <= time) lo = mid;
                else hi = mid - 1;
            }

            int a = lo;
            int b = Mathf.Min(lo + 1, _times.Count - 1);
            // At the last frame a equals b, so f is 0 and that pose holds.
            float f = b == a ? 0f : Mathf.InverseLerp(_times[a], _times[b], time);

            for (int i = 0; i < n; i++)
            {
                Transform tr = _parts[i];
                if (tr == null) continue;

                tr.SetPositionAndRotation(
                    Vector3.Lerp(_pos[a * n + i], _pos[b * n + i], f),
                    Quaternion.Slerp(_rot[a * n + i], _rot[b * n + i], f));
            }
        }

        private bool PlayerIsIn()
        {
            RigManager rm = Player.RigManager;
            Seat seat = rm != null ? rm.activeSeat : null;
            if (seat == null || _parts == null) return false;

            Transform tr = seat.transform;
            // IsChildOf is also true for the part itself.
            foreach (Transform part in _parts)
                if (part != null && tr.IsChildOf(part)) return true;

            return false;
        }

        private void TakeOver()
        {
            _took = true;

            int n = _rbs.Length;
            _was = new (bool, RigidbodyInterpolation)[n];
            for (int i = 0; i < n; i++)
            {
                var rb = _rbs[i];
                if (rb == null) continue;

                // The original state is kept, so Release can put it back.
                _was[i] = (rb.isKinematic, rb.interpolation);

                // Standing still otherwise, not tumbling, and still to be hit by the player while it plays.
                if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }

                // The bodies are made kinematic so physics doesn't fight the written poses, and
                // interpolation is turned off so each pose shows exactly where it was written.
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
            }
        }

        private void Release()
        {
            // This only restores state after TakeOver has run, and only once.
            if (!_took || _was == null) return;
            _took = false;

            for (int i = 0; i < _rbs.Length; i++)
            {
                var rb = _rbs[i];
                if (rb == null) continue;

                rb.isKinematic = _was[i].kinematic;
                rb.interpolation = _was[i].interp;
            }
        }

        public override void OnPlaybackCompleted()
        {
            _wantCopy = false;

            // The copy goes away.
            // Leaving it put where the player stood it is not a car where the recording was, it is a car in the player's way, so it goes away instead.
            try
            {
                // The copy is destroyed; returning here skips the reset, since there is nothing
                // left to pose.
                if (_copy != null) { UnityEngine.Object.Destroy(_copy); _copy = null; _parts = null; _took = false; return; }

                // Back to where the recording started, and the rigidbodies as they were.
                if (_took && _times.Count > 0) Playback(_times[0]);
                Release();
            }
            catch (Exception e) { ClonesMod.Log.Warning("Timeline: car replay ending: " + e.Message); }
        }

        public override void OnHide(bool hide)
        {
            try { if (_copy != null) _copy.SetActive(!hide); }
            catch { /* the car already went away, which is what was asked for */ }
        }

        // ------------------------------------------------------------------
        // Save / load
        // ------------------------------------------------------------------

        private static void WriteText(BinaryStream s, string text)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            // The length prefix counts bytes, not characters.
            s.WriteInt32(data.Length);
            foreach (byte b in data) s.WriteByte(b);
        }

        private static string ReadText(BinaryStream s)
        {
            int length = s.ReadInt32();
            // A negative length is rejected rather than read.
            if (length < 0) throw new System.IO.InvalidDataException("Text length out of range: " + length);

            // Grown as the bytes arrive, so the storage follows what the stream actually holds.
            List<byte> data = new List<byte>(Math.Min(length, 256));
            for (int i = 0; i < length; i++) data.Add(s.ReadByte());
            return System.Text.Encoding.UTF8.GetString(data.ToArray());
        }

        public override int GetSize()
        {
            int n = base.GetSize();
            // Each text takes a 4-byte length plus its UTF-8 bytes, and the 4+4 covers the path
            // count and the frame count. Each frame then takes 4 bytes for its time plus 28 per
            // part, counted as 3 and 4 floats. For example, 2 parts over 10 frames take
            // 10*(4+2*28)=600 bytes.
            n += 4 + System.Text.Encoding.UTF8.GetByteCount(_barcode);
            n += 4 + 4;
            foreach (string p in _paths) n += 4 + System.Text.Encoding.UTF8.GetByteCount(p);
            n += _times.Count * (4 + _paths.Count * (3 * 4 + 4 * 4));
            return n;
        }

        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);

            WriteText(s, _barcode);
            s.WriteInt32(_paths.Count);
            foreach (string p in _paths) WriteText(s, p);

            int n = _paths.Count;
            s.WriteInt32(_times.Count);
            for (int f = 0; f < _times.Count; f++)
            {
                s.WriteSingle(_times[f]);
                for (int i = 0; i < n; i++)
                {
                    s.WriteVector3(_pos[f * n + i]);
                    s.WriteQuaternion(_rot[f * n + i]);
                }
            }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);

            _barcode = ReadText(s);
            // Fields are read in the same order WriteToStream writes them.
            _paths.Clear();
            int pathc = s.ReadInt32();
            for (int i = 0; i < pathc; i++) _paths.Add(ReadText(s));

            _times.Clear();
            _pos.Clear();
            _rot.Clear();

            int frames = s.ReadInt32();
            for (int f = 0; f < frames; f++)
            {
                _times.Add(s.ReadSingle());
                // Each frame reads pathc parts, which keeps the f*n+i layout used by Playback.
                for (int i = 0; i < pathc; i++)
                {
                    _pos.Add(s.ReadVector3());
                    _rot.Add(s.ReadQuaternion());
                }
            }

            // Parts are dropped, so a loaded recording finds its parts again at playback.
            _parts = null;
        }
    }
}
