// Stand-in for a world server: accepts the client's LiteNetLib link on 127.0.0.1, checks the
// handshake, welcomes each player into a GameCore World, steps it from their inputs, sends
// snapshots, relays world chat and answers WorldQuery pings. Nothing else a world does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Numerics;
using GameCore;
using LiteNetLib;

namespace WorldServer;

public sealed class WorldServerHost
{
    /// <summary>FNV-1a of the tag LiteNetClientTransport.Connect writes first in its handshake.</summary>
    private const ulong GameTagHash = 0x99c8a8fdc18aecbaUL;

    private readonly string _secret;
    private readonly WorldContent _content;
    private readonly World _world;
    private readonly NetManager _manager;
    private readonly Dictionary<NetPeer, Player> _players = new Dictionary<NetPeer, Player>();
    private readonly byte[] _buffer = new byte[Protocol.MaxPacketBytes];
    private readonly byte[] _answer = new byte[WorldQuery.AnswerBytes];
    private int _nextCharacterId = 1;

    private sealed class Player
    {
        public NetPeer Peer;
        public int CharacterId;
        public string Name;
    }

    /// <summary>
    /// With a secret the handshake credential must be a ticket signed with it; without one (null
    /// or empty) the credential is taken as the player's bare name.
    /// </summary>
    public WorldServerHost(string secret, WorldContent content)
    {
        _secret = string.IsNullOrEmpty(secret) ? null : secret;
        _content = content ?? WorldContent.Empty;
        _world = new World(_content.Collision);
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += OnConnectionRequest;
        listener.PeerConnectedEvent += OnPeerConnected;
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (_players.Remove(peer, out Player player)) _world.RemoveCharacter(player.CharacterId);
        };
        listener.NetworkReceiveEvent += OnReceive;
        listener.NetworkReceiveUnconnectedEvent += OnUnconnected;
        _manager = new NetManager(listener) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
    }

    public int Port => _manager.LocalPort;

    /// <summary>Players welcomed and still connected.</summary>
    public int Population => _players.Count;

    public ulong ContentHash => _content.ContentHash;

    /// <summary>Port 0 takes any free port; <see cref="Port"/> then tells which.</summary>
    public bool Start(int port) => _manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);

    public void PollEvents() => _manager.PollEvents();

    /// <summary>One fixed step of the world, then a snapshot of every character to every player.</summary>
    public void Tick()
    {
        _world.Step();
        SnapshotMessage snapshot = _world.CreateSnapshot();
        foreach (Player player in _players.Values)
        {
            snapshot.InputBacklog = (byte)Math.Min(255, _world.InputBacklogOf(player.CharacterId));
            Send(player.Peer, ServerCodec.WriteSnapshot(_buffer, snapshot));
        }
    }

    public void Stop() => _manager.Stop();

    /// <summary>The world.collision at <paramref name="path"/>, or WorldContent.Empty when there is none.</summary>
    public static WorldContent LoadContent(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return WorldContent.Empty;
        using FileStream stream = File.OpenRead(path);
        return CollisionData.Read(stream);
    }

    private void OnConnectionRequest(ConnectionRequest request)
    {
        // The handshake is the game tag, then the credential, in the order the client writes them.
        if (!request.Data.TryGetString(out string tag) || Fnv1a.Hash(System.Text.Encoding.UTF8.GetBytes(tag)) != GameTagHash
            || !request.Data.TryGetString(out string credential))
        {
            request.Reject(new[] { (byte)RefusalReason.ProtocolMismatch });
            return;
        }
        string name = credential;
        if (_secret != null && !AuthTicket.TryValidate(_secret, credential, out name))
        {
            request.Reject(new[] { (byte)RefusalReason.AuthenticationFailed });
            return;
        }
        request.Accept().Tag = name;
    }

    private void OnPeerConnected(NetPeer peer)
    {
        var player = new Player { Peer = peer, CharacterId = _nextCharacterId++, Name = PlayerText.SanitizeName(peer.Tag as string) };
        // Stood on the floor beneath the map's arrival point, facing yaw 0, as WorldHost stands a
        // new character.
        Vector3 spawn = _content.PlayerSpawn ?? Vector3.Zero;
        CharacterState state = CharacterState.Spawn(
            new Vector3(spawn.X, _world.Collision.SupportHeightAt(spawn.X, spawn.Z, spawn.Y), spawn.Z), 0, true);
        _world.AddCharacter(player.CharacterId, in state);
        _players.Add(peer, player);
        Send(peer, ServerCodec.WriteWelcome(_buffer, new WelcomeMessage
        {
            ProtocolVersion = 58,
            CharacterId = player.CharacterId,
            Tick = _world.Tick,
            State = state,
            ContentHash = _content.ContentHash,
            TuningHash = SimConstants.TuningHash,
        }));
    }

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        byte[] data = reader.GetRemainingBytes();
        reader.Recycle();
        if (data.Length == 0 || !_players.TryGetValue(peer, out Player player)) return;
        switch ((ServerEventType)data[0])
        {
            case ServerEventType.Input:
                // Whatever id the client names, a peer only ever moves its own character.
                if (ServerCodec.TryReadInput(data, out InputMessage input))
                    foreach (InputCommand command in input.Commands) _world.SubmitInput(player.CharacterId, command);
                break;
            case ServerEventType.Chat:
                // Only the world channel is relayed; parties and whispers have no routing here.
                if (ServerCodec.TryReadChatSend(data, out string text, out ChatChannel chatChannel, out _)
                    && chatChannel == ChatChannel.World)
                    BroadcastChat(player, PlayerText.SanitizeMessage(text));
                break;
            // Every other message is received and ignored.
        }
    }

    private void BroadcastChat(Player from, string text)
    {
        if (text.Length == 0) return;
        int length = ServerCodec.WriteChat(_buffer, new ChatMessage
        {
            CharacterId = from.CharacterId,
            Name = from.Name,
            Text = text,
            Channel = ChatChannel.World,
        });
        foreach (Player player in _players.Values) Send(player.Peer, length);
    }

    private void OnUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
        if (messageType == UnconnectedMessageType.BasicMessage
            && WorldQuery.TryAnswer(reader.RawData, reader.Position, reader.AvailableBytes, _players.Count, _answer, out int length))
            _manager.SendUnconnectedMessage(_answer, 0, length, endPoint);
        reader.Recycle();
    }

    private void Send(NetPeer peer, int length) => peer.Send(_buffer, 0, length, DeliveryMethod.ReliableOrdered);
}
