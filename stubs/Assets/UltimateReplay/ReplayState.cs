// Stand-in for Ultimate Replay (UltimateReplay.ReplayState): the byte stream a recordable behaviour
// writes in OnReplaySerialize and reads back, in the same order, in OnReplayDeserialize.
using System;
using System.IO;
using UnityEngine;

namespace UltimateReplay
{
    /// <summary>
    /// Wraps a memory stream in a binary writer and reader: values written become the bytes ToArray
    /// returns, and a state built from recorded bytes has no writer and must be read back in the
    /// same order and types. Full vectors take four bytes a component, half vectors two.
    /// </summary>
    public sealed class ReplayState
    {
        private readonly MemoryStream m_Stream;
        private readonly BinaryWriter m_Writer;
        private readonly BinaryReader m_Reader;

        // A fresh state to write into.
        internal ReplayState() : this(new MemoryStream()) { }

        // A recorded state to read back.
        internal ReplayState(byte[] data) : this(new MemoryStream(data, false)) { }

        private ReplayState(MemoryStream stream)
        {
            m_Stream = stream;
            if (stream.CanWrite) m_Writer = new BinaryWriter(stream);
            m_Reader = new BinaryReader(stream);
        }

        internal byte[] ToArray() => m_Stream.ToArray();

        public void Write(bool value) => m_Writer.Write(value);
        public void Write(byte value) => m_Writer.Write(value);
        public void Write(ushort value) => m_Writer.Write(value);

        public void Write(Vector2 value)
        {
            m_Writer.Write(value.x);
            m_Writer.Write(value.y);
        }

        public void Write(Vector3 value)
        {
            m_Writer.Write(value.x);
            m_Writer.Write(value.y);
            m_Writer.Write(value.z);
        }

        // Half precision: 2 bytes a component.
        public void WriteHalf(Vector3 value)
        {
            m_Writer.Write((Half)value.x);
            m_Writer.Write((Half)value.y);
            m_Writer.Write((Half)value.z);
        }

        public void WriteHalf(Quaternion value)
        {
            m_Writer.Write((Half)value.x);
            m_Writer.Write((Half)value.y);
            m_Writer.Write((Half)value.z);
            m_Writer.Write((Half)value.w);
        }

        public bool ReadBool() => m_Reader.ReadBoolean();
        public byte ReadByte() => m_Reader.ReadByte();
        public ushort ReadUInt16() => m_Reader.ReadUInt16();

        public Vector2 ReadVector2() => new Vector2(m_Reader.ReadSingle(), m_Reader.ReadSingle());

        public Vector3 ReadVector3() => new Vector3(m_Reader.ReadSingle(), m_Reader.ReadSingle(), m_Reader.ReadSingle());

        public Vector3 ReadVector3Half() => new Vector3(ReadHalf(), ReadHalf(), ReadHalf());

        // Renormalised, since half precision leaves the stored rotation slightly off unit length.
        public Quaternion ReadQuaternionHalf()
        {
            float x = ReadHalf(), y = ReadHalf(), z = ReadHalf(), w = ReadHalf();
            float len = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return len > 1e-6f ? new Quaternion(x / len, y / len, z / len, w / len) : Quaternion.identity;
        }

        private float ReadHalf() => (float)m_Reader.ReadHalf();
    }
}
