// Stand-in for a world server: the server's half of the wire codec, in the layout of the table at
// the top of GameCore's Protocol.Messages.cs. Every message is its kind byte and then its public
// fields in declaration order, so one writer (server to client) and one reader (client to server)
// walk any message's fields; Appearance and StationKit go by their slots, as the table says.
using System;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text;
using GameCore;

namespace WorldServer;

public static class ServerCodec
{
    public static int Write(byte[] buffer, byte kind, object message)
    {
        int position = 0;
        WriteByte(buffer, ref position, kind);
        WriteValue(buffer, ref position, message.GetType(), message);
        return position;
    }

    /// <summary>
    /// The event a client's message makes, its kind being the <see cref="ServerEventType"/>; false
    /// for a short, foreign or over-long payload. Chat carries its fields on the event itself.
    /// </summary>
    public static bool TryReadEvent(byte[] data, int peerId, out ServerEvent evt)
    {
        evt = new ServerEvent { Type = (ServerEventType)data[0], PeerId = peerId };
        if (evt.Type <= ServerEventType.PeerDisconnected || !Enum.IsDefined(evt.Type)) return false;
        int position = 1;
        try
        {
            if (evt.Type == ServerEventType.Chat)
            {
                evt.Text = ReadString(data, ref position);
                evt.Channel = (ChatChannel)ReadByte(data, ref position);
                evt.TargetId = Protocol.ReadInt32(data, ref position);
                return true;
            }
            // The event's field of the kind's name holds the message; kinds without one carry nothing.
            FieldInfo field = typeof(ServerEvent).GetField(evt.Type.ToString());
            if (field == null) return position == data.Length;
            object boxed = evt;
            field.SetValue(boxed, ReadValue(data, ref position, field.FieldType));
            evt = (ServerEvent)boxed;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static void WriteValue(byte[] buffer, ref int position, Type type, object value)
    {
        if (type == typeof(string)) WriteString(buffer, ref position, (string)value);
        else if (type.IsArray)
        {
            var items = (Array)value ?? Array.CreateInstance(type.GetElementType(), 0);
            Protocol.WriteUInt16(buffer, ref position, (ushort)items.Length);
            foreach (object item in items) WriteValue(buffer, ref position, type.GetElementType(), item);
        }
        else if (type.IsEnum) WriteByte(buffer, ref position, (byte)Convert.ToInt64(value));
        else if (type == typeof(bool)) WriteByte(buffer, ref position, (bool)value ? (byte)1 : (byte)0);
        else if (type == typeof(byte)) WriteByte(buffer, ref position, (byte)value);
        else if (type == typeof(sbyte)) WriteByte(buffer, ref position, (byte)(sbyte)value);
        else if (type == typeof(ushort)) Protocol.WriteUInt16(buffer, ref position, (ushort)value);
        else if (type == typeof(int)) Protocol.WriteInt32(buffer, ref position, (int)value);
        else if (type == typeof(uint)) Protocol.WriteUInt32(buffer, ref position, (uint)value);
        else if (type == typeof(float)) Protocol.WriteSingle(buffer, ref position, (float)value);
        else if (type == typeof(ulong))
        {
            // Low u32, then high u32.
            Protocol.WriteUInt32(buffer, ref position, (uint)(ulong)value);
            Protocol.WriteUInt32(buffer, ref position, (uint)((ulong)value >> 32));
        }
        else if (type == typeof(Vector3))
        {
            var vector = (Vector3)value;
            Protocol.WriteSingle(buffer, ref position, vector.X);
            Protocol.WriteSingle(buffer, ref position, vector.Y);
            Protocol.WriteSingle(buffer, ref position, vector.Z);
        }
        else
        {
            foreach (FieldInfo field in Fields(type)) WriteValue(buffer, ref position, field.FieldType, field.GetValue(value));
            if (value is Appearance appearance)
                foreach (AppearanceSlot slot in AppearanceSlots.All) Protocol.WriteInt32(buffer, ref position, appearance.PieceOf(slot));
            else if (value is StationKit kit)
                foreach (StationPartSlot slot in StationPartSlots.All) Protocol.WriteInt32(buffer, ref position, kit.PartOf(slot));
        }
    }

    private static object ReadValue(byte[] data, ref int position, Type type)
    {
        if (type == typeof(string)) return ReadString(data, ref position);
        if (type.IsArray)
        {
            int count = Protocol.ReadUInt16(data, ref position);
            if (count > data.Length - position) throw new InvalidDataException("More elements than bytes left.");
            var items = Array.CreateInstance(type.GetElementType(), count);
            for (int i = 0; i < count; i++) items.SetValue(ReadValue(data, ref position, type.GetElementType()), i);
            return items;
        }
        if (type.IsEnum) return Enum.ToObject(type, ReadByte(data, ref position));
        if (type == typeof(bool)) return ReadByte(data, ref position) != 0;
        if (type == typeof(byte)) return ReadByte(data, ref position);
        if (type == typeof(sbyte)) return (sbyte)ReadByte(data, ref position);
        if (type == typeof(ushort)) return Protocol.ReadUInt16(data, ref position);
        if (type == typeof(int)) return Protocol.ReadInt32(data, ref position);
        if (type == typeof(uint)) return Protocol.ReadUInt32(data, ref position);
        if (type == typeof(float)) return Protocol.ReadSingle(data, ref position);
        if (type == typeof(Vector3))
            return new Vector3(Protocol.ReadSingle(data, ref position), Protocol.ReadSingle(data, ref position), Protocol.ReadSingle(data, ref position));
        object value = Activator.CreateInstance(type);
        foreach (FieldInfo field in Fields(type)) field.SetValue(value, ReadValue(data, ref position, field.FieldType));
        return value;
    }

    private static FieldInfo[] Fields(Type type) => type.GetFields(BindingFlags.Public | BindingFlags.Instance);

    private static void WriteByte(byte[] buffer, ref int position, byte value) => buffer[position++] = value;

    /// <summary>A u16 byte length, then the UTF-8 bytes; null goes as empty.</summary>
    private static void WriteString(byte[] buffer, ref int position, string value)
    {
        value ??= string.Empty;
        int length = Encoding.UTF8.GetBytes(value, 0, value.Length, buffer, position + sizeof(ushort));
        Protocol.WriteUInt16(buffer, ref position, (ushort)length);
        position += length;
    }

    private static byte ReadByte(byte[] data, ref int position)
    {
        if (position >= data.Length) throw new InvalidDataException("Data ends before the value being read.");
        return data[position++];
    }

    /// <summary>The only string a client sends is a chat line, so none may be longer than one.</summary>
    private static string ReadString(byte[] data, ref int position)
    {
        int length = Protocol.ReadUInt16(data, ref position);
        if (length > PlayerText.MaxMessageBytes || length > data.Length - position) throw new InvalidDataException("String too long.");
        string value = Encoding.UTF8.GetString(data, position, length);
        position += length;
        return value;
    }
}
