// Stand-in for Netcode's serialisation (INetworkSerializable, BufferSerializer, FastBufferWriter/Reader): the value kinds the scripts write, over a byte stream.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsWriter { get; }
        FastBufferWriter GetFastBufferWriter();
        FastBufferReader GetFastBufferReader();
    }

    public sealed class FastBufferWriter : IReaderWriter
    {
        internal readonly BinaryWriter writer = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        public bool IsWriter => true;
        public FastBufferWriter GetFastBufferWriter() => this;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Writing");
        /// <summary>
        /// oneByteChars is ignored: BinaryWriter writes a 7-bit encoded length and UTF-8 bytes,
        /// whereas Netcode writes a uint length and then two bytes per char, or one with
        /// oneByteChars.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => writer.Write(s ?? "");
    }

    public sealed class FastBufferReader : IReaderWriter
    {
        internal readonly BinaryReader reader;
        public FastBufferReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public bool IsWriter => false;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Reading");
        public FastBufferReader GetFastBufferReader() => this;
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = reader.ReadString();
    }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter _impl;
        public BufferSerializer(TReaderWriter impl) { _impl = impl; }

        public bool IsWriter => _impl.IsWriter;
        public FastBufferWriter GetFastBufferWriter() => _impl.GetFastBufferWriter();
        public FastBufferReader GetFastBufferReader() => _impl.GetFastBufferReader();

        public void SerializeValue(ref string s, bool oneByteChars = false)
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(s, oneByteChars); else GetFastBufferReader().ReadValueSafe(out s, oneByteChars);
        }

        public void SerializeValue(ref bool b)
        {
            if (IsWriter) GetFastBufferWriter().writer.Write(b); else b = GetFastBufferReader().reader.ReadBoolean();
        }

        public void SerializeValue(ref Vector3 v)
        {
            float[] f = { v.x, v.y, v.z };
            Floats(f);
            v = new Vector3(f[0], f[1], f[2]);
        }

        public void SerializeValue(ref Color c)
        {
            float[] f = { c.r, c.g, c.b, c.a };
            Floats(f);
            c = new Color(f[0], f[1], f[2], f[3]);
        }

        public void SerializeValue<TEnum>(ref TEnum e) where TEnum : struct, Enum
        {
            // Always eight bytes here; Netcode writes an enum at the size of its underlying type.
            if (IsWriter) GetFastBufferWriter().writer.Write(Convert.ToInt64(e));
            else e = (TEnum)Enum.ToObject(typeof(TEnum), GetFastBufferReader().reader.ReadInt64());
        }

        void Floats(float[] f)
        {
            for (int i = 0; i < f.Length; i++)
                if (IsWriter) GetFastBufferWriter().writer.Write(f[i]); else f[i] = GetFastBufferReader().reader.ReadSingle();
        }
    }
}
