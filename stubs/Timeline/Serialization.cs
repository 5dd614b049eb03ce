// Stand-in for Timeline: the binary stream takes are written with, and the registry mapping a recorder's
// SerializeableID byte to its type (Timeline's own recorders plus whatever other mods add by reflection).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Timeline.Serialization.Binary
{
    /// <summary>Little-endian reads and writes over a memory stream.</summary>
    public class BinaryStream
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public BinaryStream() : this(new MemoryStream()) { }

        public BinaryStream(byte[] data) : this(new MemoryStream(data ?? Array.Empty<byte>(), false)) { }

        private BinaryStream(MemoryStream stream)
        {
            _stream = stream;
            _writer = stream.CanWrite ? new BinaryWriter(stream, Encoding.UTF8, true) : null;
            _reader = new BinaryReader(stream, Encoding.UTF8, true);
        }

        internal long Position => _stream.Position;
        internal long Length => _stream.Length;

        public byte[] ToArray() => _stream.ToArray();

        public void WriteInt32(int value) => _writer.Write(value);
        public void WriteSingle(float value) => _writer.Write(value);
        public void WriteUInt16(ushort value) => _writer.Write(value);
        public void WriteByte(byte value) => _writer.Write(value);
        internal void WriteBytes(byte[] value) => _writer.Write(value);

        public void WriteVector3(Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        public void WriteQuaternion(Quaternion value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
            _writer.Write(value.w);
        }

        /// <summary>A UTF-8 string behind its byte count.</summary>
        internal void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        internal static int StringSize(string value) => 4 + Encoding.UTF8.GetByteCount(value ?? "");

        public int ReadInt32() => _reader.ReadInt32();
        public float ReadSingle() => _reader.ReadSingle();
        public ushort ReadUInt16() => _reader.ReadUInt16();
        public byte ReadByte() => _reader.ReadByte();
        internal byte[] ReadBytes(int count) => Read(count);

        public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

        public Quaternion ReadQuaternion() =>
            new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

        internal string ReadString()
        {
            int n = _reader.ReadInt32();
            if (n < 0 || n > _stream.Length - _stream.Position) throw new InvalidDataException("Bad string length " + n);
            return Encoding.UTF8.GetString(Read(n));
        }

        private byte[] Read(int count)
        {
            byte[] bytes = _reader.ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException();
            return bytes;
        }
    }
}

namespace Timeline.Serialization.Registry
{
    /// <summary>Which recorder type a saved SerializeableID byte stands for.</summary>
    public static class SerializableRegistry
    {
        private static readonly Dictionary<byte, Type> recorderTypeRegistry = new()
        {
            [RigmanagerRecorder.Id] = typeof(RigmanagerRecorder),
            [MarrowEntityRecorder.Id] = typeof(MarrowEntityRecorder),
            [GunRecorder.GunId] = typeof(GunRecorder),
            [ATVRecorder.AtvId] = typeof(ATVRecorder),
            [SimpleSpawnRecorder.Id] = typeof(SimpleSpawnRecorder),
        };

        /// <summary>A new recorder for the id, or null when no type is registered under it.</summary>
        internal static ObjectRecorder CreateRecorder(byte id)
        {
            if (!recorderTypeRegistry.TryGetValue(id, out Type type) || type == null) return null;
            return (ObjectRecorder)Activator.CreateInstance(type, true);
        }
    }
}
