// Stand-in for FishNet (FishNet.Serializing): Writer and Reader over a byte buffer, and the per-type
// delegates that GenericWriter<T>/GenericReader<T> hold (set by the plug-in's RvSerializers).
using System;
using System.Buffers.Binary;
using System.IO;

namespace FishNet.Serializing
{
    public class Writer
    {
        private byte[] _buffer = new byte[64];
        private int _length;

        internal Writer() { }

        private void Ensure(int more)
        {
            if (_length + more > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_length + more, _buffer.Length * 2));
        }

        public void WriteUInt8Unpacked(byte value)
        {
            Ensure(1);
            _buffer[_length++] = value;
        }

        internal void WriteUInt16(ushort value)
        {
            Ensure(2);
            BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(_length), value);
            _length += 2;
        }

        public void WriteInt32(int value)
        {
            Ensure(4);
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_length), value);
            _length += 4;
        }

        // The count, then the bytes; a segment with no array is written as empty.
        public void WriteArraySegmentAndSize(ArraySegment<byte> value)
        {
            int count = value.Array == null ? 0 : value.Count;
            WriteInt32(count);
            Ensure(count);
            if (count > 0) Buffer.BlockCopy(value.Array, value.Offset, _buffer, _length, count);
            _length += count;
        }

        internal void Write<T>(T value)
        {
            var write = GenericWriter<T>.Write
                ?? throw new InvalidOperationException("FishNet: no writer for " + typeof(T).FullName
                    + "; set one with GenericWriter<T>.SetWrite first (RvSerializers.RegisterOnce).");
            write(this, value);
        }

        internal ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, _length);
    }

    // Reads from a segment it does not own; ReadArraySegmentAndSize returns a part of that same segment.
    public class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _end;
        private int _position;

        internal Reader(ArraySegment<byte> data)
        {
            _buffer = data.Array ?? Array.Empty<byte>();
            _position = data.Offset;
            _end = data.Offset + data.Count;
        }

        private int Take(int count)
        {
            if (count < 0 || count > _end - _position)
                throw new EndOfStreamException("FishNet Reader: " + count + " bytes wanted, " + (_end - _position) + " left.");
            int at = _position;
            _position += count;
            return at;
        }

        public byte ReadUInt8Unpacked() => _buffer[Take(1)];

        internal ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(Take(2), 2));

        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(Take(4), 4));

        public ArraySegment<byte> ReadArraySegmentAndSize()
        {
            int count = ReadInt32();
            return new ArraySegment<byte>(_buffer, Take(count), count);
        }

        internal T Read<T>()
        {
            var read = GenericReader<T>.Read
                ?? throw new InvalidOperationException("FishNet: no reader for " + typeof(T).FullName
                    + "; set one with GenericReader<T>.SetRead first (RvSerializers.RegisterOnce).");
            return read(this);
        }
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write;

        public static void SetWrite(Action<Writer, T> value) => Write = value;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read;

        public static void SetRead(Func<Reader, T> value) => Read = value;
    }
}
