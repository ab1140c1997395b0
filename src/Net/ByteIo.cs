/*
 * Packs values into a growable little-endian byte buffer (PWriter) and unpacks them from an array
 * segment (PReader), with lossy compact forms for directions, rotations, half floats and 0..1
 * values. Each PReader method mirrors a PWriter method and consumes the bytes it wrote, so a
 * message must be read back with the same calls in the same order. Strings carry a 16-bit
 * byte-length prefix ahead of their UTF-8 bytes. Reading past the segment end throws
 * EndOfStreamException.
 */
using System;
using UnityEngine;

namespace ValsaVan.Net;

public sealed class PWriter
{
    private byte[] _b = new byte[1500];
    private int _n;
    public int Length => _n;
    /// <summary>
    /// Views the live internal buffer, so a later Reset and further writes overwrite bytes a caller
    /// still holds through an earlier segment.
    /// </summary>
    public ArraySegment<byte> Segment => new(_b, 0, _n);
    public PWriter Reset() { _n = 0; return this; }
    /// <summary>
    /// Grows to double the size or to the exact need, whichever is larger: with 1499 of 1500 bytes
    /// used, adding 4 gives 3000.
    /// </summary>
    private void Ensure(int add) { if (_n + add > _b.Length) Array.Resize(ref _b, Math.Max(_b.Length * 2, _n + add)); }
    public void U8(byte v) { Ensure(1); _b[_n++] = v; }
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void U16(ushort v) { Ensure(2); _b[_n++] = (byte)v; _b[_n++] = (byte)(v >> 8); }
    public void I16(short v) => U16((ushort)v);
    public void I32(int v) { Ensure(4); _b[_n++] = (byte)v; _b[_n++] = (byte)(v >> 8); _b[_n++] = (byte)(v >> 16); _b[_n++] = (byte)(v >> 24); }
    public void U64(ulong v) { Ensure(8); for (int i = 0; i < 8; i++) _b[_n++] = (byte)(v >> (8 * i)); }
    /// <summary>
    /// Sends the float's raw bit pattern through I32, so F32 on the reader rebuilds the identical
    /// value.
    /// </summary>
    public unsafe void F32(float v) { I32(*(int*)&v); }
    public void Half(float v) => U16(Mathf.FloatToHalf(v));
    public void Str(string s, int maxBytes = 1024)
    {
        byte[] d = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
        // The prefix holds the clipped byte count, so the reader's length always matches the bytes
        // copied.
        int len = Math.Min(d.Length, maxBytes);
        U16((ushort)len);
        Ensure(len);
        Buffer.BlockCopy(d, 0, _b, _n, len);
        _n += len;
    }
    public void V3(Vector3 v) { F32(v.x); F32(v.y); F32(v.z); }
    public void V3H(Vector3 v) { Half(v.x); Half(v.y); Half(v.z); }
    public void Dir(Vector3 d)
    {
        // A near-zero vector has no direction and is sent as forward.
        if (d.sqrMagnitude < 1e-8f) d = Vector3.forward; else d.Normalize();
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Yaw spans ±180° and pitch ±90° over the short range: a direction along +x has yaw 90°,
        // giving 90/180*32767 = 16383.5, rounded to 16384, which reads back as about 90.003°.
        I16((short)Mathf.Clamp(Mathf.RoundToInt(yaw / 180f * 32767f), -32767, 32767));
        I16((short)Mathf.Clamp(Mathf.RoundToInt(pitch / 90f * 32767f), -32767, 32767));
    }
    public void Quat(Quaternion q)
    {
        // Sign of w fixed positive, then all four components sent as 16-bit values, 8 bytes.
        if (q.w < 0f) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }
        I16(Q(q.x)); I16(Q(q.y)); I16(Q(q.z)); I16(Q(q.w));
    }
    private static short Q(float f) => (short)Mathf.Clamp(Mathf.RoundToInt(f * 32767f), -32767, 32767);
    public void Raw(ArraySegment<byte> s) { Ensure(s.Count); Buffer.BlockCopy(s.Array, s.Offset, _b, _n, s.Count); _n += s.Count; }
    /// <summary>
    /// 0.5 becomes 127.5, rounded to 128 and read back as about 0.502; inputs outside 0..1 are
    /// clamped.
    /// </summary>
    public void Unit(float v01) => U8((byte)Mathf.Clamp(Mathf.RoundToInt(v01 * 255f), 0, 255));
}

public struct PReader
{
    private readonly byte[] _b;
    private int _p;
    private readonly int _end;
    /// <summary>
    /// A struct, so callers pass it by ref to keep the advanced read position.
    /// </summary>
    public PReader(ArraySegment<byte> s) { _b = s.Array; _p = s.Offset; _end = s.Offset + s.Count; }
    public int Remaining => _end - _p;
    /// <summary>
    /// Returns the unread tail and marks everything as consumed.
    /// </summary>
    public ArraySegment<byte> Rest() { var r = new ArraySegment<byte>(_b, _p, _end - _p); _p = _end; return r; }
    private void Need(int n) { if (_b == null || _p + n > _end) throw new System.IO.EndOfStreamException("ValsaVan packet truncated"); }
    public byte U8() { Need(1); return _b[_p++]; }
    public bool Bool() => U8() != 0;
    public ushort U16() { Need(2); ushort v = (ushort)(_b[_p] | (_b[_p + 1] << 8)); _p += 2; return v; }
    public short I16() => (short)U16();
    public int I32() { Need(4); int v = _b[_p] | (_b[_p + 1] << 8) | (_b[_p + 2] << 16) | (_b[_p + 3] << 24); _p += 4; return v; }
    /// <summary>
    /// Builds from the last byte down so byte 0 ends up lowest, matching U64's write order.
    /// </summary>
    public ulong U64() { Need(8); ulong v = 0; for (int i = 7; i >= 0; i--) v = (v << 8) | _b[_p + i]; _p += 8; return v; }
    public unsafe float F32() { int t = I32(); return *(float*)&t; }
    public float Half() => Mathf.HalfToFloat(U16());
    public string Str()
    {
        int len = U16();
        Need(len);
        string s = System.Text.Encoding.UTF8.GetString(_b, _p, len);
        _p += len;
        return s;
    }
    public Vector3 V3() => new(F32(), F32(), F32());
    public Vector3 V3H() => new(Half(), Half(), Half());
    public Vector3 Dir()
    {
        float yaw = I16() / 32767f * 180f * Mathf.Deg2Rad;
        float pitch = I16() / 32767f * 90f * Mathf.Deg2Rad;
        float cp = Mathf.Cos(pitch);
        return new Vector3(Mathf.Sin(yaw) * cp, Mathf.Sin(pitch), Mathf.Cos(yaw) * cp);
    }
    public Quaternion Quat()
    {
        var q = new Quaternion(I16() / 32767f, I16() / 32767f, I16() / 32767f, I16() / 32767f);
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        // Dividing by the length undoes quantization error; an all-near-zero input yields identity
        // instead of dividing by zero.
        return m < 1e-4f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }
    public float Unit() => U8() / 255f;
}
