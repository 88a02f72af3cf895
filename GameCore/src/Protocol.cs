using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;

namespace GameCore;

/// <summary>
/// The wire codec shared by the client and the servers: little-endian primitives that write or read
/// a value at a position and advance it by the value's size, and (in Protocol.Messages.cs) the
/// message readers and writers built on them. Floats go by their IEEE bit pattern.
/// </summary>
public static partial class Protocol
{
    /// <summary>
    /// The send buffer's size: the longest message written in one piece. A chat line
    /// (<see cref="PlayerText.MaxMessageBytes"/> of text) takes about 520 bytes of it.
    /// </summary>
    public const int MaxPacketBytes = 8192;

    public static void WriteUInt16(byte[] buffer, ref int position, ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(position), value);
        position += sizeof(ushort);
    }

    public static void WriteUInt32(byte[] buffer, ref int position, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(position), value);
        position += sizeof(uint);
    }

    public static void WriteInt32(byte[] buffer, ref int position, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(position), value);
        position += sizeof(int);
    }

    public static void WriteSingle(byte[] buffer, ref int position, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(position), value);
        position += sizeof(float);
    }

    /// <summary>
    /// The readers throw <see cref="InvalidDataException"/> when the value runs past the end, so a
    /// truncated file or datagram fails closed as bad data.
    /// </summary>
    public static ushort ReadUInt16(byte[] data, ref int position)
    {
        Need(data, position, sizeof(ushort));
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position));
        position += sizeof(ushort);
        return value;
    }

    public static uint ReadUInt32(byte[] data, ref int position)
    {
        Need(data, position, sizeof(uint));
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
        position += sizeof(uint);
        return value;
    }

    public static int ReadInt32(byte[] data, ref int position)
    {
        Need(data, position, sizeof(int));
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
        position += sizeof(int);
        return value;
    }

    public static float ReadSingle(byte[] data, ref int position)
    {
        Need(data, position, sizeof(float));
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(position));
        position += sizeof(float);
        return value;
    }

    private static void Need(byte[] data, int position, int size)
    {
        if (position < 0 || position > data.Length - size)
        {
            throw new InvalidDataException("Data ends before the value being read.");
        }
    }

    private static void WriteByte(byte[] buffer, ref int position, byte value) => buffer[position++] = value;

    /// <summary>A u16 byte length, then the UTF-8 bytes; null goes as empty.</summary>
    private static void WriteString(byte[] buffer, ref int position, string value)
    {
        value ??= string.Empty;
        int length = Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, position + sizeof(ushort));
        WriteUInt16(buffer, ref position, (ushort)length);
        position += length;
    }

    /// <summary>
    /// Reads one message without ever reading past its end: each read that would run over clears
    /// <see cref="Ok"/> and gives a default value, as does a wrong kind byte, so a reader reads its
    /// fields straight through and checks <see cref="Ok"/> once at the end.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _position = 1;

        public bool Ok { get; private set; }

        public Reader(byte[] data, byte kind)
        {
            _data = data;
            Ok = data != null && data.Length > 0 && data[0] == kind;
        }

        private bool Has(long size)
        {
            if (Ok && size <= _data.Length - _position) return true;
            Ok = false;
            return false;
        }

        public byte Byte() => Has(1) ? _data[_position++] : (byte)0;
        public bool Bool() => Byte() != 0;
        public ushort UInt16() => Has(2) ? ReadUInt16(_data, ref _position) : (ushort)0;
        public uint UInt32() => Has(4) ? ReadUInt32(_data, ref _position) : 0u;
        public int Int32() => Has(4) ? ReadInt32(_data, ref _position) : 0;
        public float Single() => Has(4) ? ReadSingle(_data, ref _position) : 0f;
        public ulong UInt64() => UInt32() | ((ulong)UInt32() << 32);
        public Vector3 Vector3() => new Vector3(Single(), Single(), Single());

        /// <summary>Refused when longer than <paramref name="maxBytes"/> or than what is left.</summary>
        public string String(int maxBytes)
        {
            int length = UInt16();
            if (length > maxBytes) Ok = false;
            if (!Has(length)) return null;
            string value = Encoding.UTF8.GetString(_data, _position, length);
            _position += length;
            return value;
        }

        /// <summary>
        /// A u16 count, then that many elements of at least <paramref name="minElementBytes"/>
        /// each; a count the rest of the message cannot hold is refused before anything is
        /// allocated.
        /// </summary>
        public T[] Array<T>(int minElementBytes, Func<Reader, T> readElement)
        {
            int count = UInt16();
            if (!Has((long)count * minElementBytes)) return null;
            var items = new T[count];
            for (int i = 0; i < count && Ok; i++) items[i] = readElement(this);
            return items;
        }

        public bool Finish<T>(T read, out T message)
        {
            message = Ok ? read : default;
            return Ok;
        }
    }
}
