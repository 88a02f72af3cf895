// Stand-in for a world server: the server's half of the wire codec (Welcome, Snapshot and Chat
// written, Input and ChatSend read), built on Protocol's public primitives in the layout of the
// table at the top of GameCore's Protocol.Messages.cs.
using System;
using System.IO;
using System.Numerics;
using System.Text;
using GameCore;

namespace WorldServer;

public static class ServerCodec
{
    private const int CommandBytes = 11;

    public static int WriteWelcome(byte[] buffer, in WelcomeMessage message)
    {
        int position = 0;
        WriteByte(buffer, ref position, 3);
        Protocol.WriteUInt16(buffer, ref position, message.ProtocolVersion);
        Protocol.WriteInt32(buffer, ref position, message.CharacterId);
        Protocol.WriteUInt32(buffer, ref position, message.Tick);
        WriteState(buffer, ref position, message.State);
        WriteUInt64(buffer, ref position, message.ContentHash);
        WriteUInt64(buffer, ref position, message.TuningHash);
        return position;
    }

    /// <summary>The stand-in has no entities, so the entity list always goes out empty.</summary>
    public static int WriteSnapshot(byte[] buffer, in SnapshotMessage message)
    {
        int position = 0;
        WriteByte(buffer, ref position, 2);
        Protocol.WriteUInt32(buffer, ref position, message.Tick);
        WriteByte(buffer, ref position, message.InputBacklog);
        Protocol.WriteUInt16(buffer, ref position, (ushort)message.Characters.Length);
        foreach (CharacterSnapshot character in message.Characters)
        {
            Protocol.WriteInt32(buffer, ref position, character.CharacterId);
            WriteState(buffer, ref position, character.State);
            Protocol.WriteUInt32(buffer, ref position, character.LastAppliedSequence);
        }
        Protocol.WriteUInt16(buffer, ref position, 0);
        return position;
    }

    public static int WriteChat(byte[] buffer, in ChatMessage message)
    {
        int position = 0;
        WriteByte(buffer, ref position, 5);
        Protocol.WriteInt32(buffer, ref position, message.CharacterId);
        WriteString(buffer, ref position, message.Name);
        WriteString(buffer, ref position, message.Text);
        WriteByte(buffer, ref position, (byte)message.Channel);
        WriteString(buffer, ref position, message.Target);
        return position;
    }

    public static bool TryReadInput(byte[] data, out InputMessage message)
    {
        message = default;
        try
        {
            int position = Start(data, ServerEventType.Input);
            message.CharacterId = Protocol.ReadInt32(data, ref position);
            int count = Protocol.ReadUInt16(data, ref position);
            if (count * CommandBytes > data.Length - position) return false;
            message.Commands = new InputCommand[count];
            for (int i = 0; i < count; i++)
            {
                message.Commands[i] = new InputCommand
                {
                    Sequence = Protocol.ReadUInt32(data, ref position),
                    MoveX = (sbyte)ReadByte(data, ref position),
                    MoveZ = (sbyte)ReadByte(data, ref position),
                    Yaw = Protocol.ReadUInt16(data, ref position),
                    Pitch = Protocol.ReadUInt16(data, ref position),
                    Buttons = (InputButtons)ReadByte(data, ref position),
                };
            }
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public static bool TryReadChatSend(byte[] data, out string text, out ChatChannel channel, out int targetId)
    {
        text = null;
        channel = default;
        targetId = 0;
        try
        {
            int position = Start(data, ServerEventType.Chat);
            text = ReadString(data, ref position, PlayerText.MaxMessageBytes);
            channel = (ChatChannel)ReadByte(data, ref position);
            targetId = Protocol.ReadInt32(data, ref position);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static int Start(byte[] data, ServerEventType kind)
    {
        if (data.Length == 0 || data[0] != (byte)kind) throw new InvalidDataException("Another kind of message.");
        return 1;
    }

    private static void WriteState(byte[] buffer, ref int position, in CharacterState state)
    {
        WriteVector(buffer, ref position, state.Position);
        WriteVector(buffer, ref position, state.Velocity);
        Protocol.WriteUInt16(buffer, ref position, state.Yaw);
        WriteByte(buffer, ref position, state.OnGround ? (byte)1 : (byte)0);
        WriteByte(buffer, ref position, state.CoyoteRemaining);
        WriteByte(buffer, ref position, state.JumpBufferRemaining);
        WriteByte(buffer, ref position, state.Swimming ? (byte)1 : (byte)0);
        Protocol.WriteUInt16(buffer, ref position, state.BreathTicks);
        WriteByte(buffer, ref position, state.LeapTicks);
    }

    private static void WriteVector(byte[] buffer, ref int position, Vector3 value)
    {
        Protocol.WriteSingle(buffer, ref position, value.X);
        Protocol.WriteSingle(buffer, ref position, value.Y);
        Protocol.WriteSingle(buffer, ref position, value.Z);
    }

    /// <summary>Low u32, then high u32.</summary>
    private static void WriteUInt64(byte[] buffer, ref int position, ulong value)
    {
        Protocol.WriteUInt32(buffer, ref position, (uint)value);
        Protocol.WriteUInt32(buffer, ref position, (uint)(value >> 32));
    }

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

    private static string ReadString(byte[] data, ref int position, int maxBytes)
    {
        int length = Protocol.ReadUInt16(data, ref position);
        if (length > maxBytes || length > data.Length - position) throw new InvalidDataException("String too long.");
        string value = Encoding.UTF8.GetString(data, position, length);
        position += length;
        return value;
    }
}
