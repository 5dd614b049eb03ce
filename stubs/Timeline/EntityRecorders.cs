// Stand-in for Timeline: recorders of entities in the world: an entity's pose (in the world or in the hand holding it),
// a gun's shots as timed events, an ATV, and objects spawned from crates; on playback each shows a copy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Extras.Visual;
using Timeline.WorldRecording.Serializables;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Timeline.WorldRecording.Recorders
{
    /// <summary>An entity's pose over the take; while a hand held it, the pose is kept in that hand's space.</summary>
    public class MarrowEntityRecorder : ObjectRecorder
    {
        internal const byte Id = 2;

        /// <summary>The entity recorded (or, for a loaded take, the one found for it).</summary>
        public GameObject targetObject;
        /// <summary>The copy shown while the take plays.</summary>
        public GameObject playbackObject;

        private string _targetPath = "";
        private string _barcode = "";
        private string _targetName = "";

        private readonly List<float> _times = new();
        private readonly List<byte> _slots = new();
        private readonly List<SerializableTransform> _world = new();
        private readonly List<SerializableTransform> _inAnchor = new();

        /// <summary>What the entity's pose is taken against: the holding hand while recording, the clone's on playback.</summary>
        private Transform _anchor;
        private byte _slot;

        public MarrowEntityRecorder() { }

        public override byte SerializeableID => Id;
        public override string GetName() => "Entity " + (_targetName.Length > 0 ? _targetName : recorderID.ToString());

        internal override bool StartsAtInitTime => true;

        public override void OnInitializedRecording(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null && obj is Component c) go = c.gameObject;
            _times.Clear(); _slots.Clear(); _world.Clear(); _inAnchor.Clear();
            _anchor = null;
            _slot = RigmanagerRecorder.SlotWorld;
            if (go == null) return;
            MarrowEntity entity = go.GetComponentInParent<MarrowEntity>(true);
            targetObject = entity != null ? entity.gameObject : go;
            _targetName = targetObject.name;
            _targetPath = PathOf(targetObject.transform);
            Poolee poolee = targetObject.GetComponentInParent<Poolee>(true);
            _barcode = poolee != null && poolee.SpawnableCrate != null && poolee.SpawnableCrate.Barcode != null
                ? poolee.SpawnableCrate.Barcode.ID : "";
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        /// <summary>Held in a hand slot (0: not held) against that anchor; set by the world player while recording.</summary>
        internal void SetHeld(byte slot, Transform anchor)
        {
            _slot = anchor != null ? slot : RigmanagerRecorder.SlotWorld;
            SetAllCaptureAnchors(anchor);
        }

        /// <summary>The transform the entity's pose is taken against (null: the world).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAllCaptureAnchors(Transform transform)
        {
            _anchor = transform;
        }

        public override void Capture(float time)
        {
            if (targetObject == null) return;
            Transform t = targetObject.transform;
            bool held = _slot != RigmanagerRecorder.SlotWorld && _anchor != null;
            _times.Add(time);
            _slots.Add(held ? _slot : RigmanagerRecorder.SlotWorld);
            _world.Add(SerializableTransform.World(t));
            _inAnchor.Add(held ? SerializableTransform.RelativeTo(_anchor, t.position, t.rotation)
                : new SerializableTransform(Vector3.zero, Quaternion.identity));
        }

        public override void OnRecordingCompleted() => SetHeld(RigmanagerRecorder.SlotWorld, null);

        /// <summary>Which hand held the entity at that time (0: none).</summary>
        internal byte SlotAt(float time)
        {
            if (_times.Count == 0) return RigmanagerRecorder.SlotWorld;
            return _slots[Frames(time, out _, out _)];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnInitializedPlayback()
        {
            _anchor = null;
            if (playbackObject != null)
            {
                PlaybackVisuals.SetShown(playbackObject, true);
                return;
            }
            MakeCopy();
        }

        private void MakeCopy()
        {
            if (targetObject == null) FindTarget();
            if (targetObject == null) return;
            playbackObject = Object.Instantiate(targetObject);
            playbackObject.name = _targetName + " (Timeline)";
            playbackObject.SetActive(true);
            PlaybackVisuals.MakeReplica(playbackObject);
            OnCopyMade();
        }

        internal virtual void OnCopyMade() { }

        // A loaded take finds its entity in the level by path, else loads it from its crate.
        private void FindTarget()
        {
            if (_targetPath.Length > 0)
            {
                GameObject found = GameObject.Find("/" + _targetPath);
                if (found != null) { targetObject = found; return; }
            }
            AssetWarehouse warehouse = AssetWarehouse.Instance;
            if (_barcode.Length == 0 || warehouse == null) return;
            if (!warehouse.TryGetCrate(new Barcode(_barcode), out Crate crate)) return;
            SpawnableCrate spawnable = crate != null ? crate.TryCast<SpawnableCrate>() : null;
            spawnable?.LoadAsset(asset => { if (asset != null && targetObject == null) targetObject = asset; });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Playback(float time)
        {
            // An entity not there when playback reached it is looked for again until it is.
            if (playbackObject == null) MakeCopy();
            if (playbackObject == null || _times.Count == 0) return;
            int a = Frames(time, out int b, out float f);
            Transform t = playbackObject.transform;
            if (_slots[a] != RigmanagerRecorder.SlotWorld && _anchor != null)
            {
                SerializableTransform pose = _slots[b] == _slots[a]
                    ? SerializableTransform.Lerp(_inAnchor[a], _inAnchor[b], f) : _inAnchor[a];
                if (t.parent != _anchor) t.SetParent(_anchor, false);
                pose.ApplyLocal(t);
            }
            else
            {
                if (t.parent != null) t.SetParent(null, true);
                SerializableTransform.Lerp(_world[a], _world[b], f).ApplyWorld(t);
            }
        }

        /// <summary>The sample at or before <paramref name="time"/>, the next one and the blend (held at the ends).</summary>
        private int Frames(float time, out int b, out float f)
        {
            int lo = 0, hi = _times.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_times[mid] <= time) lo = mid; else hi = mid - 1;
            }
            b = Mathf.Min(lo + 1, _times.Count - 1);
            f = b == lo ? 0f : Mathf.InverseLerp(_times[lo], _times[b], time);
            return lo;
        }

        public override void OnPlaybackCompleted() => _anchor = null;

        public override void OnHide(bool hide) => PlaybackVisuals.SetShown(playbackObject, !hide);

        internal override void ReleasePlayback()
        {
            if (playbackObject != null) Object.Destroy(playbackObject);
            playbackObject = null;
            _anchor = null;
        }

        public override int GetSize() =>
            base.GetSize() + BinaryStream.StringSize(_targetName) + BinaryStream.StringSize(_targetPath)
            + BinaryStream.StringSize(_barcode) + 4 + _times.Count * (4 + 1 + 2 * SerializableTransform.Size);

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteString(_targetName);
            stream.WriteString(_targetPath);
            stream.WriteString(_barcode);
            stream.WriteInt32(_times.Count);
            for (int i = 0; i < _times.Count; i++)
            {
                stream.WriteSingle(_times[i]);
                stream.WriteByte(_slots[i]);
                _world[i].Write(stream);
                _inAnchor[i].Write(stream);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            targetObject = null;
            _targetName = stream.ReadString();
            _targetPath = stream.ReadString();
            _barcode = stream.ReadString();
            _times.Clear(); _slots.Clear(); _world.Clear(); _inAnchor.Clear();
            int n = RigmanagerRecorder.Count(stream.ReadInt32());
            for (int i = 0; i < n; i++)
            {
                _times.Add(stream.ReadSingle());
                _slots.Add(stream.ReadByte());
                _world.Add(SerializableTransform.Read(stream));
                _inAnchor.Add(SerializableTransform.Read(stream));
            }
        }
    }

    /// <summary>A gun: its pose as an entity, and every shot it fired, replayed by firing the copy.</summary>
    public class GunRecorder : MarrowEntityRecorder
    {
        internal const byte GunId = 3;

        /// <summary>Recorded guns and playback copies, by the gun's instance id.</summary>
        private static readonly Dictionary<int, (Gun gun, GunRecorder recorder)> Cache = new();

        private readonly List<float> _shots = new();

        public override byte SerializeableID => GunId;
        public override string GetName() => "Gun " + (targetObject != null ? targetObject.name : recorderID.ToString());

        internal int ShotCount => _shots.Count;

        /// <summary>The recorder of a recorded gun or of a gun shown by a playback.</summary>
        public static bool TryGetRecorderFromCache(Gun gun, out GunRecorder recorder)
        {
            recorder = null;
            if (gun == null || !Cache.TryGetValue(gun.GetInstanceID(), out var entry)) return false;
            if (entry.gun == null || !ReferenceEquals(entry.gun, gun))
            {
                Cache.Remove(gun.GetInstanceID());
                return false;
            }
            recorder = entry.recorder;
            return recorder != null;
        }

        internal static void ClearCache() => Cache.Clear();

        private void CacheGuns(GameObject root)
        {
            if (root == null) return;
            foreach (Gun gun in root.GetComponentsInChildren<Gun>(true))
                if (gun != null) Cache[gun.GetInstanceID()] = (gun, this);
        }

        public override void OnInitializedRecording(Object obj)
        {
            base.OnInitializedRecording(obj);
            _shots.Clear();
            CacheGuns(targetObject);
        }

        internal override void OnCopyMade() => CacheGuns(playbackObject);

        /// <summary>Whether the gun is part of the recorded entity (not of a playback copy).</summary>
        internal bool IsRecordedGun(Gun gun) => targetObject != null && gun != null && gun.transform.IsChildOf(targetObject.transform);

        internal void AddShot(float time) => _shots.Add(time);

        protected override void RunEvents(float from, float to)
        {
            if (playbackObject == null) return;
            Gun gun = playbackObject.GetComponentInChildren<Gun>(true);
            if (gun == null) return;
            foreach (float shot in _shots)
                if (shot > from && shot <= to) gun.Fire();
        }

        public override int GetSize() => base.GetSize() + 4 + 4 * _shots.Count;

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteInt32(_shots.Count);
            foreach (float shot in _shots) stream.WriteSingle(shot);
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _shots.Clear();
            int n = RigmanagerRecorder.Count(stream.ReadInt32());
            for (int i = 0; i < n; i++) _shots.Add(stream.ReadSingle());
        }
    }

    /// <summary>An all-terrain vehicle recorded as an entity.</summary>
    public class ATVRecorder : MarrowEntityRecorder
    {
        internal const byte AtvId = 4;
        public override byte SerializeableID => AtvId;
        public override string GetName() => "ATV " + (targetObject != null ? targetObject.name : recorderID.ToString());
    }

    /// <summary>An object spawned from a crate during the take: spawned again from that crate where it appeared.</summary>
    public class SimpleSpawnRecorder : ObjectRecorder
    {
        internal const byte Id = 5;

        public Barcode barcode;
        public Vector3 position;
        private Quaternion _rotation = Quaternion.identity;
        private GameObject _spawned;

        public override byte SerializeableID => Id;
        public override string GetName() => "Spawn " + barcode;

        internal override bool StartsAtInitTime => true;

        public override void OnInitializedRecording(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null && obj is Component c) go = c.gameObject;
            if (go == null) return;
            Poolee poolee = go.GetComponentInParent<Poolee>(true);
            barcode = poolee != null && poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode : null;
            position = go.transform.position;
            _rotation = go.transform.rotation;
        }

        public override void Capture(float time) { }
        public override void OnRecordingCompleted() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnInitializedPlayback()
        {
            Despawn();
            AssetWarehouse warehouse = AssetWarehouse.Instance;
            if (barcode == null || warehouse == null || !warehouse.TryGetCrate(barcode, out Crate crate)) return;
            SpawnableCrate spawnable = crate != null ? crate.TryCast<SpawnableCrate>() : null;
            spawnable?.LoadAsset(prefab =>
            {
                if (prefab == null) return;
                GameObject root = Object.Instantiate(prefab);
                root.SetActive(true);
                root.transform.SetPositionAndRotation(position, _rotation);
                _spawned = root;
                AttemptModifyParticleSystem(root);
            });
        }

        /// <summary>A spawned effect's particle systems play once from the start, as the spawn did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptModifyParticleSystem(GameObject root)
        {
            if (root == null) return;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                main.loop = false;
                ps.Clear();
                ps.Play();
            }
        }

        public override void Playback(float time) { }

        public override void OnPlaybackCompleted() => Despawn();

        public override void OnHide(bool hide) => PlaybackVisuals.SetShown(_spawned, !hide);

        internal override void ReleasePlayback() => Despawn();

        private void Despawn()
        {
            if (_spawned != null) Object.Destroy(_spawned);
            _spawned = null;
        }

        public override int GetSize() => base.GetSize() + BinaryStream.StringSize(barcode?.ID) + 12 + 16;

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteString(barcode?.ID);
            stream.WriteVector3(position);
            stream.WriteQuaternion(_rotation);
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            string id = stream.ReadString();
            barcode = id.Length > 0 ? new Barcode(id) : null;
            position = stream.ReadVector3();
            _rotation = stream.ReadQuaternion();
        }
    }
}
