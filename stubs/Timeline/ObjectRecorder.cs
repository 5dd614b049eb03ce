// Stand-in for Timeline: the base of every recorder in a take (Timeline's own and other mods'): its id, start time,
// linked recorders, the callbacks the world player drives, and the common header of its saved form.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Timeline.Serialization.Binary;

namespace Timeline.WorldRecording.Recorders
{
    public abstract class ObjectRecorder
    {
        /// <summary>True while the recorder is part of a take being recorded.</summary>
        public bool recording;
        /// <summary>Playhead time at which the recorder joined the take.</summary>
        public float initTime;
        /// <summary>Id within the take, given by the world player when the recorder is added.</summary>
        public ushort recorderID;
        /// <summary>Ids of recorders that belong with this one (a rig and the entities it held).</summary>
        public List<ushort> associatedRecorders = new();

        /// <summary>Set by the world player: the recorder has had OnInitializedPlayback in the current pass.</summary>
        internal bool playbackStarted;
        /// <summary>Set by the world player: the recorder has had OnHide(true) and not yet OnHide(false).</summary>
        internal bool hidden;

        protected ObjectRecorder() { }

        public abstract byte SerializeableID { get; }
        public abstract string GetName();
        public abstract void OnInitializedRecording(UnityEngine.Object obj);
        public abstract void Capture(float time);
        public abstract void OnRecordingCompleted();
        public abstract void OnInitializedPlayback();
        public abstract void Playback(float time);
        public abstract void OnPlaybackCompleted();
        public abstract void OnHide(bool hide);

        /// <summary>Bytes WriteToStream writes: the header (id, start time, linked ids).</summary>
        public virtual int GetSize() => 2 + 4 + 4 + 2 * (associatedRecorders?.Count ?? 0);

        public virtual void WriteToStream(BinaryStream stream)
        {
            stream.WriteUInt16(recorderID);
            stream.WriteSingle(initTime);
            int n = associatedRecorders?.Count ?? 0;
            stream.WriteInt32(n);
            for (int i = 0; i < n; i++) stream.WriteUInt16(associatedRecorders[i]);
        }

        public virtual void ReadFromStream(BinaryStream stream)
        {
            recorderID = stream.ReadUInt16();
            initTime = stream.ReadSingle();
            int n = stream.ReadInt32();
            if (n < 0 || n > ushort.MaxValue) throw new System.IO.InvalidDataException("Bad linked-recorder count " + n);
            associatedRecorders = new List<ushort>(n);
            for (int i = 0; i < n; i++) associatedRecorders.Add(stream.ReadUInt16());
        }

        /// <summary>Runs the recorder's timed events whose time lies in (from, to].</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckAndRunEvents(float from, float to)
        {
            if (to > from) RunEvents(from, to);
        }

        /// <summary>The events of this recorder in (from, to]; none by default.</summary>
        protected virtual void RunEvents(float from, float to) { }

        /// <summary>Called after every recorder of the take has played the frame.</summary>
        internal virtual void LatePlayback() { }

        /// <summary>Destroys what the recorder made for playback when the replay is stopped.</summary>
        internal virtual void ReleasePlayback() { }

        /// <summary>The recorder's start follows its object into the world: started when the playhead reaches initTime.</summary>
        internal virtual bool StartsAtInitTime => false;
    }
}
