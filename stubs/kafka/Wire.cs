// A small stand-in for a Kafka broker, written for SensorHub's tests and local runs.
// It speaks just enough of the Kafka wire protocol for a librdkafka producer.
// This file: big-endian / varint readers and writers for the Kafka wire format.
using System.Buffers.Binary;
using System.Text;

namespace KafkaBroker;

sealed class WireReader(byte[] buf, int pos = 0, int end = -1)
{
    public int Pos = pos;
    readonly int _end = end < 0 ? buf.Length : end;
    public bool AtEnd => Pos >= _end;

    ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || Pos + n > _end) throw new FormatException("truncated");
        var s = buf.AsSpan(Pos, n); Pos += n; return s;
    }
    public byte Int8() => Take(1)[0];
    public short Int16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));
    public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
    public string? NullableString() { int n = Int16(); return n < 0 ? null : Encoding.UTF8.GetString(Take(n)); }
    public string String() => NullableString() ?? "";
    public byte[]? Bytes(int n) => n < 0 ? null : Take(n).ToArray();
    public WireReader Sub(int n) { Take(n); return new WireReader(buf, Pos - n, Pos); }

    public ulong UVarLong()
    {
        ulong v = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte b = Int8();
            v |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return v;
        }
        throw new FormatException("bad varint");
    }
    public long VarLong() { ulong u = UVarLong(); return (long)(u >> 1) ^ -(long)(u & 1); } // zigzag
    /// <summary>
    /// Takes up to ten varint bytes and throws OverflowException only when the decoded value does
    /// not fit an int, unlike Kafka's own readers, which reject an int varint longer than five
    /// bytes.
    /// </summary>
    public int VarInt() => checked((int)VarLong());
}

sealed class WireWriter
{
    readonly MemoryStream _ms = new();
    public byte[] ToArray() => _ms.ToArray();
    public WireWriter Int8(byte v) { _ms.WriteByte(v); return this; }
    public WireWriter Int16(short v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, v); _ms.Write(b); return this; }
    public WireWriter Int32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); _ms.Write(b); return this; }
    public WireWriter Int64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); _ms.Write(b); return this; }
    public WireWriter String(string? s)
    {
        if (s == null) return Int16(-1);
        var b = Encoding.UTF8.GetBytes(s);
        Int16((short)b.Length); _ms.Write(b); return this;
    }
    public WireWriter UVarInt(uint v)
    {
        while (v >= 0x80) { _ms.WriteByte((byte)(v | 0x80)); v >>= 7; }
        _ms.WriteByte((byte)v); return this;
    }
}
