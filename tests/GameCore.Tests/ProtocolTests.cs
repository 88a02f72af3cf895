/*
 * Checks byte layouts in the wire protocol: chat and input writes are read back field by field,
 * hand-built welcome and snapshot payloads are parsed, and truncated, mislabelled or overlong
 * payloads are refused. One buffer of the largest packet size serves every test, and WriteState
 * lays down the character state block that welcome and snapshot both carry.
 */
using System.Numerics;
using System.Text;

namespace GameCore.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Each test writes from offset 0 and reads only as far as it wrote.
    /// </summary>
    private readonly byte[] _buffer = new byte[Protocol.MaxPacketBytes];

    [Fact]
    public void ChatSendCarriesKindTextChannelAndTargetInOrder()
    {
        // "hé" is 3 UTF-8 bytes, as é takes two, so the length field must read 3 and not the 2
        // characters.
        int length = Protocol.WriteChatSend(_buffer, "hé", ChatChannel.Whisper, 42);

        int p = 0;
        Assert.Equal((byte)ServerEventType.Chat, _buffer[p++]);
        Assert.Equal(3, Protocol.ReadUInt16(_buffer, ref p));
        Assert.Equal("hé", Encoding.UTF8.GetString(_buffer, p, 3));
        p += 3;
        Assert.Equal((byte)ChatChannel.Whisper, _buffer[p++]);
        // The whisper target follows the channel as a 4-byte int, and the returned length ends
        // right after it.
        Assert.Equal(42, Protocol.ReadInt32(_buffer, ref p));
        Assert.Equal(length, p);
    }

    [Fact]
    public void InputCarriesKindCharacterAndEachCommandInOrder()
    {
        // Move axes go out as signed bytes, yaw and pitch as 16-bit values, and the buttons as one
        // byte.
        var command = new InputCommand { Sequence = 7, MoveX = -127, MoveZ = 64, Yaw = 49152, Pitch = 300, Buttons = InputButtons.Jump };
        int length = Protocol.WriteInput(_buffer, new InputMessage { CharacterId = 5, Commands = new[] { command } });

        int p = 0;
        Assert.Equal((byte)ServerEventType.Input, _buffer[p++]);
        Assert.Equal(5, Protocol.ReadInt32(_buffer, ref p));
        // A 16-bit command count comes before the commands.
        Assert.Equal(1, Protocol.ReadUInt16(_buffer, ref p));
        Assert.Equal(7u, Protocol.ReadUInt32(_buffer, ref p));
        Assert.Equal(-127, (sbyte)_buffer[p++]);
        Assert.Equal(64, (sbyte)_buffer[p++]);
        Assert.Equal(49152, Protocol.ReadUInt16(_buffer, ref p));
        Assert.Equal(300, Protocol.ReadUInt16(_buffer, ref p));
        Assert.Equal((byte)InputButtons.Jump, _buffer[p++]);
        Assert.Equal(length, p);
    }

    private static void WriteState(byte[] b, ref int p, float x)
    {
        // Position, then velocity, three floats each.
        foreach (float f in new[] { x, 2f, 3f, 0.5f, -9.8f, 0f }) Protocol.WriteSingle(b, ref p, f);
        Protocol.WriteUInt16(b, ref p, 16384); // yaw
        b[p++] = 1; b[p++] = 2; b[p++] = 3; b[p++] = 0; // ground, coyote, jump buffer, swimming
        Protocol.WriteUInt16(b, ref p, 1200); // breath
        b[p++] = 4; // leap
    }

    [Fact]
    public void WelcomeReadsBackWhatWasWritten()
    {
        int p = 0;
        _buffer[p++] = 3;
        Protocol.WriteUInt16(_buffer, ref p, 58);
        Protocol.WriteInt32(_buffer, ref p, 9);
        Protocol.WriteUInt32(_buffer, ref p, 100);
        WriteState(_buffer, ref p, 1.25f);
        // The 64-bit content hash is written as two 32-bit halves, low first, so they read back as
        // 0x0123456789ABCDEF; the tuning hash follows the same way as 5 and 0.
        Protocol.WriteUInt32(_buffer, ref p, 0x89ABCDEF); // content hash, low half first
        Protocol.WriteUInt32(_buffer, ref p, 0x01234567);
        Protocol.WriteUInt32(_buffer, ref p, 5);
        Protocol.WriteUInt32(_buffer, ref p, 0);

        // Slicing to p hands the reader exactly the bytes written.
        WelcomeMessage w = Protocol.ReadWelcome(_buffer[..p]);

        Assert.Equal((58, 9, 100u), (w.ProtocolVersion, w.CharacterId, w.Tick));
        Assert.Equal(new Vector3(1.25f, 2f, 3f), w.State.Position);
        Assert.Equal(new Vector3(0.5f, -9.8f, 0f), w.State.Velocity);
        // The ground byte 1 reads as true and the swimming byte 0 as false.
        Assert.Equal((16384, true, 2, 3, false, 1200, 4),
            (w.State.Yaw, w.State.OnGround, w.State.CoyoteRemaining, w.State.JumpBufferRemaining, w.State.Swimming, w.State.BreathTicks, w.State.LeapTicks));
        Assert.Equal((0x0123456789ABCDEFUL, 5UL), (w.ContentHash, w.TuningHash));
    }

    [Fact]
    public void SnapshotReadsBackWhatWasWritten()
    {
        int p = 0;
        _buffer[p++] = 2;
        Protocol.WriteUInt32(_buffer, ref p, 77);
        // The input backlog byte, then a 16-bit character count of 1.
        _buffer[p++] = 2; // input backlog
        Protocol.WriteUInt16(_buffer, ref p, 1);
        Protocol.WriteInt32(_buffer, ref p, 9);
        WriteState(_buffer, ref p, -4f);
        // The character's last applied input sequence, then a 16-bit entity count.
        Protocol.WriteUInt32(_buffer, ref p, 31);
        Protocol.WriteUInt16(_buffer, ref p, 1);
        Protocol.WriteInt32(_buffer, ref p, 500);
        foreach (float f in new[] { 1f, 2f, 3f }) Protocol.WriteSingle(_buffer, ref p, f);
        Protocol.WriteUInt16(_buffer, ref p, 90);
        // Six flag bytes end each entity; the assertion below expects engaged and bleeding back as
        // true and stunned as false.
        foreach (byte flag in new byte[] { 1, 0, 0, 1, 0, 0 }) _buffer[p++] = flag;

        SnapshotMessage s = Protocol.ReadSnapshot(_buffer[..p]);

        Assert.Equal((77u, (byte)2), (s.Tick, s.InputBacklog));
        CharacterSnapshot c = Assert.Single(s.Characters);
        Assert.Equal((9, -4f, 1200, 31u), (c.CharacterId, c.State.Position.X, c.State.BreathTicks, c.LastAppliedSequence));
        EntitySnapshot e = Assert.Single(s.Entities);
        Assert.Equal((500, new Vector3(1f, 2f, 3f), 90), (e.EntityId, e.Position, e.Yaw));
        Assert.Equal((true, false, true), (e.EngagedWithViewer, e.Stunned, e.Bleeding));
    }

    [Fact]
    public void ATruncatedPayloadOrAWrongKindIsRefused()
    {
        // Ten bytes: a kind byte, placement id 1 and vein def id 2 as little-endian 4-byte ints,
        // then the mined-out byte.
        byte[] vein = { 99, 1, 0, 0, 0, 2, 0, 0, 0, 1 };
        Assert.True(Protocol.TryReadVein(vein, out VeinMessage ok));
        Assert.Equal((1, 2, true), (ok.PlacementId, ok.VeinDefId, ok.MinedOut));

        // Dropping the last byte fails the read and leaves the output at its default.
        Assert.False(Protocol.TryReadVein(vein[..^1], out VeinMessage cut));
        Assert.Equal(default, cut);
        // Changing only the kind byte is refused too.
        vein[0] = 98;
        Assert.False(Protocol.TryReadVein(vein, out _));
    }

    [Fact]
    public void ANameLongerThanANameMayBeIsRefused()
    {
        // Room for the kind byte, a 4-byte id, the 16-bit length and a name one byte over the
        // limit, so the buffer is long enough and only the declared length can be what is refused.
        byte[] invite = new byte[1 + 4 + 2 + PlayerText.MaxNameBytes + 1];
        invite[0] = 45;
        // The length field starts after the kind byte and the 4-byte id.
        int p = 5;
        Protocol.WriteUInt16(invite, ref p, PlayerText.MaxNameBytes + 1);
        Assert.False(Protocol.TryReadPartyInvite(invite, out _));
    }
}
