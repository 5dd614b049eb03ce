// Stand-in for Timeline: records the player's avatar (root world pose and every bone's local pose per frame, the items
// hung on its bones, the seat entity it rode) and replays it as a clone: a copy of the avatar posed from the take, with
// a voice AudioSource kept in step with the playhead.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Extras;
using Timeline.WorldRecording.Extras.Visual;
using Timeline.WorldRecording.Serializables;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace Timeline.WorldRecording.Recorders
{
    public class RigmanagerRecorder : ObjectRecorder
    {
        internal const byte Id = 1;
        internal const ushort NoAnchor = ushort.MaxValue;
        internal const byte SlotWorld = 0, SlotLeft = 1, SlotRight = 2;
        /// <summary>Sample rate of the voice clip made for a clone.</summary>
        private const int VoiceFrequency = 8000;

        /// <summary>The clone's avatar while the take plays.</summary>
        public Avatar currentPlaybackAvatar;
        /// <summary>The items the recorded rig carried on its bones, and their copies on the clone.</summary>
        public RigmanagerExtrasTracker rigmanagerExtrasTracker = new();
        /// <summary>The clone's voice; its clip is as long as the take.</summary>
        private AudioSource voiceSource;

        // recording
        private Avatar _sourceAvatar;
        private readonly List<Transform> _bones = new();
        private readonly List<string> _bonePaths = new();
        /// <summary>The entity whose seat the player sits in, set by the world player each frame.</summary>
        internal MarrowEntityRecorder recordingAnchor;

        // frames: frame f, bone i at _locals[f * bones + i]
        private readonly List<float> _times = new();
        private readonly List<SerializableTransform> _roots = new();
        private readonly List<ushort> _anchorIds = new();
        private readonly List<SerializableTransform> _anchoredRoots = new();
        private readonly List<SerializableTransform> _locals = new();

        // playback
        private Transform[] _cloneBones;
        private Transform _positionalAnchor;
        private SerializableTransform _anchorPoseWhenSet;
        private ushort _playingAnchorId = NoAnchor;
        private (int a, int b, float f) _rootFrame;
        private bool _rootPending;

        public override byte SerializeableID => Id;
        public override string GetName() => "Player Rig";

        internal int FrameCount => _times.Count;
        internal float LastFrameTime => _times.Count > 0 ? _times[^1] : initTime;

        /// <summary>The recorded avatar's hand bone for a hand slot (the anchor held items are recorded against).</summary>
        internal Transform RecordingHand(byte slot) => HandOf(_sourceAvatar, slot);

        private static Transform HandOf(Avatar avatar, byte slot)
        {
            if (avatar == null || avatar.animator == null || slot == SlotWorld) return null;
            return avatar.animator.GetBoneTransform(slot == SlotLeft ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
        }

        public override void OnInitializedRecording(Object obj)
        {
            RigManager rig = obj as RigManager;
            if (rig == null && obj is Component c) rig = c.GetComponentInParent<RigManager>();
            if (rig == null && obj is GameObject g) rig = g.GetComponentInParent<RigManager>();
            if (rig == null) rig = Player.RigManager;

            _times.Clear(); _roots.Clear(); _anchorIds.Clear(); _anchoredRoots.Clear(); _locals.Clear();
            _bones.Clear(); _bonePaths.Clear();
            rigmanagerExtrasTracker.items.Clear();
            _sourceAvatar = rig != null ? rig.avatar : null;
            if (_sourceAvatar == null) return;
            Collect(_sourceAvatar.transform, "");
        }

        // Every transform under the avatar is a bone, except items with an entity hung on it: those are extras.
        private void Collect(Transform parent, string path)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                string childPath = path.Length == 0 ? child.name : path + "/" + child.name;
                if (child.GetComponent<MarrowEntity>() != null)
                {
                    rigmanagerExtrasTracker.items.Add(new RigmanagerExtrasTracker.Item
                    {
                        bonePath = path, name = child.name, localPose = SerializableTransform.Local(child),
                        source = child.gameObject,
                    });
                    continue;
                }
                _bones.Add(child);
                _bonePaths.Add(childPath);
                Collect(child, childPath);
            }
        }

        public override void Capture(float time)
        {
            if (_sourceAvatar == null) return;
            int n = _bones.Count, last = _times.Count - 1;
            Transform root = _sourceAvatar.transform;
            _times.Add(time);
            _roots.Add(SerializableTransform.World(root));
            GameObject anchor = recordingAnchor != null ? recordingAnchor.targetObject : null;
            if (anchor != null)
            {
                _anchorIds.Add(recordingAnchor.recorderID);
                _anchoredRoots.Add(SerializableTransform.RelativeTo(anchor.transform, root.position, root.rotation));
            }
            else
            {
                _anchorIds.Add(NoAnchor);
                _anchoredRoots.Add(new SerializableTransform(Vector3.zero, Quaternion.identity));
            }
            for (int i = 0; i < n; i++)
            {
                Transform b = _bones[i];
                // A bone that is gone keeps its last pose, so every frame has one pose per bone.
                _locals.Add(b != null ? SerializableTransform.Local(b)
                    : last >= 0 ? _locals[last * n + i] : new SerializableTransform(Vector3.zero, Quaternion.identity));
            }
        }

        public override void OnRecordingCompleted() => recordingAnchor = null;

        public override void OnInitializedPlayback()
        {
            ResetAnchors();
            if (currentPlaybackAvatar != null)
            {
                PlaybackVisuals.SetShown(currentPlaybackAvatar.gameObject, true);
                StartVoice();
                return;
            }
            // A loaded take has no recorded avatar: the player's own is copied instead.
            Avatar source = _sourceAvatar != null ? _sourceAvatar : Player.RigManager != null ? Player.RigManager.avatar : null;
            if (source == null)
            {
                WorldPlayer.Log.Warning($"Rig recorder {recorderID}: no avatar to copy for the clone");
                return;
            }
            GameObject copy = Object.Instantiate(source.gameObject);
            copy.name = "Timeline Clone " + recorderID;
            copy.SetActive(true);
            // The items carried now are the player's, not the take's: the take's come from the tracker.
            foreach (MarrowEntity item in copy.GetComponentsInChildren<MarrowEntity>(true))
                if (item != null) Object.DestroyImmediate(item.gameObject);
            PlaybackVisuals.MakeReplica(copy);
            currentPlaybackAvatar = copy.GetComponent<Avatar>();

            _cloneBones = new Transform[_bonePaths.Count];
            for (int i = 0; i < _bonePaths.Count; i++) _cloneBones[i] = copy.transform.Find(_bonePaths[i]);

            Transform head = currentPlaybackAvatar.animator != null
                ? currentPlaybackAvatar.animator.GetBoneTransform(HumanBodyBones.Head) : null;
            voiceSource = (head != null ? head.gameObject : copy).AddComponent<AudioSource>();
            float length = Mathf.Max(WorldPlayer.Instance != null ? WorldPlayer.Instance.TakeLength : 0f, LastFrameTime) - initTime;
            voiceSource.clip = AudioClip.Create("Timeline Voice " + recorderID,
                Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(length, 0f) * VoiceFrequency)), 1, VoiceFrequency, false);
            voiceSource.spatialBlend = 1f;
            voiceSource.rolloffMode = AudioRolloffMode.Logarithmic;
            SpawnExtras(copy.transform);
            StartVoice();
        }

        private void StartVoice()
        {
            if (voiceSource == null) return;
            voiceSource.Play();
            voiceSource.time = Mathf.Max(0f, WorldPlayer.playHead - initTime);
        }

        private void SpawnExtras(Transform cloneRoot)
        {
            rigmanagerExtrasTracker.DestroySpawned();
            Transform playerAvatar = Player.RigManager != null && Player.RigManager.avatar != null
                ? Player.RigManager.avatar.transform : null;
            foreach (RigmanagerExtrasTracker.Item item in rigmanagerExtrasTracker.items)
            {
                // A loaded take finds the item by its place on the player's avatar.
                GameObject source = item.source;
                if (source == null && playerAvatar != null)
                {
                    Transform found = playerAvatar.Find(item.bonePath.Length == 0 ? item.name : item.bonePath + "/" + item.name);
                    source = found != null ? found.gameObject : null;
                }
                Transform bone = item.bonePath.Length == 0 ? cloneRoot : cloneRoot.Find(item.bonePath);
                if (source == null || bone == null) continue;
                GameObject copy = Object.Instantiate(source);
                copy.name = item.name;
                copy.transform.SetParent(bone, false);
                item.localPose.ApplyLocal(copy.transform);
                PlaybackVisuals.MakeReplica(copy);
                rigmanagerExtrasTracker.spawnedObjects.Add(copy);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Playback(float time)
        {
            if (currentPlaybackAvatar == null || _times.Count == 0) return;
            Frames(time, out int a, out int b, out float f);

            ushort anchorId = _anchorIds[a];
            if (anchorId != _playingAnchorId)
            {
                _playingAnchorId = anchorId;
                MarrowEntityRecorder entity = anchorId == NoAnchor || WorldPlayer.Instance == null
                    ? null : WorldPlayer.Instance.GetObjectRecorder(anchorId) as MarrowEntityRecorder;
                if (entity != null) SetMarrowRecorderAnchor(entity);
                else SetPositionalAnchor(null);
            }

            _rootFrame = (a, b, f);
            _rootPending = true;
            PlaceRoot();

            int n = _bonePaths.Count;
            for (int i = 0; i < n && i < _cloneBones.Length; i++)
            {
                Transform bone = _cloneBones[i];
                if (bone == null) continue;
                SerializableTransform.Lerp(_locals[a * n + i], _locals[b * n + i], f).ApplyLocal(bone);
            }

            AnchorHeldEntities(time);
            UpdateVoiceSource();
        }

        // Where the clone stands: in the world, or in the space of the entity or object it is anchored to.
        private void PlaceRoot()
        {
            var (a, b, f) = _rootFrame;
            ushort anchorId = _anchorIds[a];
            Transform root = currentPlaybackAvatar.transform;
            SerializableTransform world = SerializableTransform.Lerp(_roots[a], _roots[b], f);
            if (_positionalAnchor != null && anchorId != NoAnchor)
            {
                // Recorded in that entity's space: the clone rides wherever the entity is now.
                SerializableTransform rel = _anchorIds[b] == anchorId
                    ? SerializableTransform.Lerp(_anchoredRoots[a], _anchoredRoots[b], f) : _anchoredRoots[a];
                root.SetPositionAndRotation(_positionalAnchor.TransformPoint(rel.position), _positionalAnchor.rotation * rel.rotation);
            }
            else if (_positionalAnchor != null)
            {
                // Anchored from outside the take: the recorded motion is carried along by the anchor's own since then.
                Quaternion turn = _positionalAnchor.rotation * Quaternion.Inverse(_anchorPoseWhenSet.rotation);
                root.SetPositionAndRotation(_positionalAnchor.position + turn * (world.position - _anchorPoseWhenSet.position),
                    turn * world.rotation);
            }
            else world.ApplyWorld(root);
        }

        /// <summary>After every recorder has played the frame: an anchored clone is placed again on where its anchor went.</summary>
        internal override void LatePlayback()
        {
            if (!_rootPending) return;
            _rootPending = false;
            if (_positionalAnchor != null && currentPlaybackAvatar != null && _times.Count > 0) PlaceRoot();
        }

        // Items this rig held follow the clone's hand that held them then.
        private void AnchorHeldEntities(float time)
        {
            WorldPlayer player = WorldPlayer.Instance;
            if (player == null || associatedRecorders == null) return;
            foreach (ushort id in associatedRecorders)
            {
                if (player.GetObjectRecorder(id) is not MarrowEntityRecorder entity || !entity.playbackStarted) continue;
                if (!entity.associatedRecorders.Contains(recorderID)) continue;
                entity.SetAllCaptureAnchors(HandOf(currentPlaybackAvatar, entity.SlotAt(time)));
            }
        }

        /// <summary>Keeps the voice on the playhead: a drift of more than a tenth of a second jumps it back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateVoiceSource()
        {
            if (voiceSource == null || !voiceSource.isPlaying) return;
            float expected = WorldPlayer.playHead - initTime;
            if (Math.Abs((double)voiceSource.time - (double)expected) > 0.1)
                voiceSource.time = expected;
        }

        /// <summary>The clone rides the entity that recorder plays (its copy, else its object); none while it has neither.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMarrowRecorderAnchor(MarrowEntityRecorder recorder)
        {
            GameObject target = null;
            if (recorder != null)
                target = recorder.playbackObject != null ? recorder.playbackObject : recorder.targetObject;
            SetPositionalAnchor(target);
        }

        /// <summary>The clone's pose is taken relative to <paramref name="anchor"/> from now on; null puts it back in the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPositionalAnchor(GameObject anchor)
        {
            _positionalAnchor = anchor != null ? anchor.transform : null;
            if (_positionalAnchor != null) _anchorPoseWhenSet = SerializableTransform.World(_positionalAnchor);
        }

        private void ResetAnchors()
        {
            _positionalAnchor = null;
            _playingAnchorId = NoAnchor;
        }

        /// <summary>The frames either side of <paramref name="time"/> and the blend between them (held at the ends).</summary>
        private void Frames(float time, out int a, out int b, out float f)
        {
            int lo = 0, hi = _times.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_times[mid] <= time) lo = mid; else hi = mid - 1;
            }
            a = lo;
            b = Math.Min(lo + 1, _times.Count - 1);
            f = b == a ? 0f : Mathf.InverseLerp(_times[a], _times[b], time);
        }

        public override void OnPlaybackCompleted()
        {
            if (voiceSource != null) voiceSource.Stop();
            ResetAnchors();
        }

        public override void OnHide(bool hide)
        {
            if (currentPlaybackAvatar != null) PlaybackVisuals.SetShown(currentPlaybackAvatar.gameObject, !hide);
            if (hide && voiceSource != null) voiceSource.Stop();
        }

        internal override void ReleasePlayback()
        {
            rigmanagerExtrasTracker.DestroySpawned();
            if (currentPlaybackAvatar != null) Object.Destroy(currentPlaybackAvatar.gameObject);
            currentPlaybackAvatar = null;
            voiceSource = null;
            _cloneBones = null;
            ResetAnchors();
        }

        public override int GetSize()
        {
            int size = base.GetSize() + 4;
            foreach (string p in _bonePaths) size += BinaryStream.StringSize(p);
            size += 4;
            foreach (RigmanagerExtrasTracker.Item item in rigmanagerExtrasTracker.items)
                size += BinaryStream.StringSize(item.bonePath) + BinaryStream.StringSize(item.name) + SerializableTransform.Size;
            size += 4 + _times.Count * (4 + SerializableTransform.Size + 2 + SerializableTransform.Size
                                        + _bonePaths.Count * SerializableTransform.Size);
            return size;
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteInt32(_bonePaths.Count);
            foreach (string p in _bonePaths) stream.WriteString(p);
            stream.WriteInt32(rigmanagerExtrasTracker.items.Count);
            foreach (RigmanagerExtrasTracker.Item item in rigmanagerExtrasTracker.items)
            {
                stream.WriteString(item.bonePath);
                stream.WriteString(item.name);
                item.localPose.Write(stream);
            }
            int n = _bonePaths.Count;
            stream.WriteInt32(_times.Count);
            for (int f = 0; f < _times.Count; f++)
            {
                stream.WriteSingle(_times[f]);
                _roots[f].Write(stream);
                stream.WriteUInt16(_anchorIds[f]);
                _anchoredRoots[f].Write(stream);
                for (int i = 0; i < n; i++) _locals[f * n + i].Write(stream);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _sourceAvatar = null;
            _bones.Clear(); _bonePaths.Clear();
            _times.Clear(); _roots.Clear(); _anchorIds.Clear(); _anchoredRoots.Clear(); _locals.Clear();
            rigmanagerExtrasTracker.items.Clear();
            int n = Count(stream.ReadInt32());
            for (int i = 0; i < n; i++) _bonePaths.Add(stream.ReadString());
            int extras = Count(stream.ReadInt32());
            for (int i = 0; i < extras; i++)
                rigmanagerExtrasTracker.items.Add(new RigmanagerExtrasTracker.Item
                {
                    bonePath = stream.ReadString(), name = stream.ReadString(), localPose = SerializableTransform.Read(stream),
                });
            int frames = Count(stream.ReadInt32());
            for (int f = 0; f < frames; f++)
            {
                _times.Add(stream.ReadSingle());
                _roots.Add(SerializableTransform.Read(stream));
                _anchorIds.Add(stream.ReadUInt16());
                _anchoredRoots.Add(SerializableTransform.Read(stream));
                for (int i = 0; i < n; i++) _locals.Add(SerializableTransform.Read(stream));
            }
        }

        internal static int Count(int n) =>
            n >= 0 && n <= 1 << 24 ? n : throw new System.IO.InvalidDataException("Bad count " + n);
    }
}
