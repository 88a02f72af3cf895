// Stand-in for a world server: GameCore's IServerTransport over LiteNetLib peers on 127.0.0.1.
// Checks the handshake LiteNetClientTransport.Connect writes, turns what the clients send into
// ServerEvents, writes every message WorldHost sends with the kind the client reads it by, and
// answers WorldQuery pings.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using GameCore;
using LiteNetLib;

namespace WorldServer;

public sealed class NetServerTransport : IServerTransport
{
    /// <summary>FNV-1a of the tag LiteNetClientTransport.Connect writes first in its handshake.</summary>
    private const ulong GameTagHash = 0x99c8a8fdc18aecbaUL;

    /// <summary>The kind byte of each message the server sends, as LiteNetClientTransport reads them.</summary>
    private static readonly Dictionary<Type, byte> s_kinds = new Dictionary<Type, byte>
    {
        [typeof(SnapshotMessage)] = 2, [typeof(WelcomeMessage)] = 3, [typeof(ChatMessage)] = 5,
        [typeof(RosterMessage)] = 6, [typeof(SkillsMessage)] = 7, [typeof(XpGainMessage)] = 8,
        [typeof(InteractionMessage)] = 11, [typeof(InventoryMessage)] = 12, [typeof(EquipmentMessage)] = 14,
        [typeof(EntitySpawnMessage)] = 17, [typeof(EntityDespawnMessage)] = 18, [typeof(DialogueMessage)] = 19,
        [typeof(GroundItemSpawnMessage)] = 22, [typeof(GroundItemDespawnMessage)] = 23, [typeof(CombatMessage)] = 24,
        [typeof(EntityHealthMessage)] = 25, [typeof(PlayerHealthMessage)] = 26, [typeof(AbilityCooldownMessage)] = 28,
        [typeof(ShopMessage)] = 29, [typeof(SwingMessage)] = 33, [typeof(PlayerFacingMessage)] = 34,
        [typeof(EntitySwingMessage)] = 36, [typeof(NextBlowMessage)] = 37, [typeof(WardrobeMessage)] = 39,
        [typeof(AppearanceMessage)] = 42, [typeof(PartyMessage)] = 44, [typeof(PartyInviteMessage)] = 45,
        [typeof(BankMessage)] = 47, [typeof(FishingMessage)] = 51, [typeof(FishingPoseMessage)] = 54,
        [typeof(StationStorageMessage)] = 55, [typeof(CarriedMessage)] = 58, [typeof(EntityStrikeMessage)] = 61,
        [typeof(PlayerCastMessage)] = 62, [typeof(TradeRequestMessage)] = 64, [typeof(TradeMessage)] = 65,
        [typeof(BlessingMessage)] = 69, [typeof(OutfitterMessage)] = 70, [typeof(StationKitMessage)] = 73,
        [typeof(QuestLogMessage)] = 74, [typeof(PlayerEnergyMessage)] = 79, [typeof(PlayerManaMessage)] = 80,
        [typeof(GroundEffectMessage)] = 81, [typeof(PlayerEmoteMessage)] = 83, [typeof(PlayerFeedbackPointsMessage)] = 84,
        [typeof(PlayerChannelMessage)] = 85, [typeof(AbilityStrikeMessage)] = 86, [typeof(EntityImpactMessage)] = 87,
        [typeof(CampClearedMessage)] = 88, [typeof(PlayerLevelUpMessage)] = 90, [typeof(FishMessage)] = 91,
        [typeof(StationFillMessage)] = 92, [typeof(CollectionMessage)] = 94, [typeof(CraftingMessage)] = 95,
        [typeof(GatherPoseMessage)] = 98, [typeof(VeinMessage)] = 99,
    };

    private readonly string _secret;
    private readonly NetManager _manager;
    private readonly Dictionary<int, NetPeer> _peers = new Dictionary<int, NetPeer>();
    private readonly Queue<ServerEvent> _events = new Queue<ServerEvent>();
    // Large enough for a snapshot or a bank; LiteNetLib splits what a datagram can't hold.
    private readonly byte[] _buffer = new byte[ushort.MaxValue];
    private readonly byte[] _answer = new byte[WorldQuery.AnswerBytes];
    private int _nextPeerId = 1;

    /// <summary>
    /// With a secret the handshake credential must be a ticket signed with it; without one (null
    /// or empty) the credential is taken as the player's bare name.
    /// </summary>
    public NetServerTransport(string secret)
    {
        _secret = string.IsNullOrEmpty(secret) ? null : secret;
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += OnConnectionRequest;
        listener.PeerConnectedEvent += peer =>
        {
            // The name the handshake gave stays on the event; the peer is known by its id from now on.
            int peerId = _nextPeerId++;
            _events.Enqueue(new ServerEvent { Type = ServerEventType.PeerConnected, PeerId = peerId, Name = peer.Tag as string });
            peer.Tag = peerId;
            _peers.Add(peerId, peer);
        };
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (peer.Tag is int peerId && _peers.Remove(peerId))
                _events.Enqueue(new ServerEvent { Type = ServerEventType.PeerDisconnected, PeerId = peerId });
        };
        listener.NetworkReceiveEvent += (peer, reader, channel, deliveryMethod) =>
        {
            byte[] data = reader.GetRemainingBytes();
            reader.Recycle();
            if (data.Length > 0 && peer.Tag is int peerId && ServerCodec.TryReadEvent(data, peerId, out ServerEvent evt))
                _events.Enqueue(evt);
        };
        listener.NetworkReceiveUnconnectedEvent += OnUnconnected;
        _manager = new NetManager(listener) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
    }

    public int Port => _manager.LocalPort;

    /// <summary>Players connected.</summary>
    public int Population => _peers.Count;

    /// <summary>Port 0 takes any free port; <see cref="Port"/> then tells which.</summary>
    public bool Start(int port) => _manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);

    /// <summary>Receives what has arrived; the events wait for <see cref="TryDequeueEvent"/>.</summary>
    public void PollEvents() => _manager.PollEvents();

    public void Stop() => _manager.Stop();

    public bool TryDequeueEvent(out ServerEvent evt) => _events.TryDequeue(out evt);

    public void Disconnect(int peerId, RefusalReason reason)
    {
        if (_peers.TryGetValue(peerId, out NetPeer peer)) peer.Disconnect(new[] { (byte)reason });
    }

    private void OnConnectionRequest(ConnectionRequest request)
    {
        // The handshake is the game tag, then the credential, in the order the client writes them.
        if (!request.Data.TryGetString(out string tag) || Fnv1a.Hash(Encoding.UTF8.GetBytes(tag)) != GameTagHash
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

    private void OnUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
        if (messageType == UnconnectedMessageType.BasicMessage
            && WorldQuery.TryAnswer(reader.RawData, reader.Position, reader.AvailableBytes, _peers.Count, _answer, out int length))
            _manager.SendUnconnectedMessage(_answer, 0, length, endPoint);
        reader.Recycle();
    }

    private void Send<T>(int peerId, in T message) where T : struct
    {
        if (_peers.TryGetValue(peerId, out NetPeer peer))
            peer.Send(_buffer, 0, ServerCodec.Write(_buffer, s_kinds[typeof(T)], message), DeliveryMethod.ReliableOrdered);
    }

    private void Broadcast<T>(in T message) where T : struct
    {
        int length = ServerCodec.Write(_buffer, s_kinds[typeof(T)], message);
        foreach (NetPeer peer in _peers.Values) peer.Send(_buffer, 0, length, DeliveryMethod.ReliableOrdered);
    }

    public void SendWelcome(int peerId, in WelcomeMessage message) => Send(peerId, message);
    public void SendSnapshot(int peerId, in SnapshotMessage snapshot) => Send(peerId, snapshot);
    public void BroadcastChat(in ChatMessage message) => Broadcast(message);
    public void SendChat(int peerId, in ChatMessage message) => Send(peerId, message);
    public void BroadcastRoster(in RosterMessage roster) => Broadcast(roster);
    public void SendParty(int peerId, in PartyMessage message) => Send(peerId, message);
    public void SendPartyInvite(int peerId, in PartyInviteMessage message) => Send(peerId, message);
    public void SendSkills(int peerId, in SkillsMessage message) => Send(peerId, message);
    public void SendXpGain(int peerId, in XpGainMessage message) => Send(peerId, message);
    public void SendQuestLog(int peerId, in QuestLogMessage message) => Send(peerId, message);
    public void SendInteraction(int peerId, in InteractionMessage message) => Send(peerId, message);
    public void SendInventory(int peerId, in InventoryMessage message) => Send(peerId, message);
    public void SendEquipment(int peerId, in EquipmentMessage message) => Send(peerId, message);
    public void SendEntitySpawn(int peerId, in EntitySpawnMessage message) => Send(peerId, message);
    public void SendEntityDespawn(int peerId, in EntityDespawnMessage message) => Send(peerId, message);
    public void SendEntityHealth(int peerId, in EntityHealthMessage message) => Send(peerId, message);
    public void SendCombat(int peerId, in CombatMessage message) => Send(peerId, message);
    public void BroadcastSwing(in SwingMessage message) => Broadcast(message);
    public void SendEntitySwing(int peerId, in EntitySwingMessage message) => Send(peerId, message);
    public void SendEntityStrike(int peerId, in EntityStrikeMessage message) => Send(peerId, message);
    public void SendEntityImpact(int peerId, in EntityImpactMessage message) => Send(peerId, message);
    public void SendCampCleared(int peerId, in CampClearedMessage message) => Send(peerId, message);
    public void BroadcastPlayerCast(in PlayerCastMessage message) => Broadcast(message);
    public void BroadcastGroundEffect(in GroundEffectMessage message) => Broadcast(message);
    public void BroadcastPlayerChannel(in PlayerChannelMessage message) => Broadcast(message);
    public void BroadcastAbilityStrike(in AbilityStrikeMessage message) => Broadcast(message);
    public void BroadcastPlayerEmote(in PlayerEmoteMessage message) => Broadcast(message);
    public void BroadcastPlayerLevelUp(in PlayerLevelUpMessage message) => Broadcast(message);
    public void SendPlayerHealth(int peerId, in PlayerHealthMessage message) => Send(peerId, message);
    public void SendPlayerFeedbackPoints(int peerId, in PlayerFeedbackPointsMessage message) => Send(peerId, message);
    public void SendPlayerEnergy(int peerId, in PlayerEnergyMessage message) => Send(peerId, message);
    public void SendPlayerMana(int peerId, in PlayerManaMessage message) => Send(peerId, message);
    public void SendPlayerFacing(int peerId, in PlayerFacingMessage message) => Send(peerId, message);
    public void SendDialogue(int peerId, in DialogueMessage message) => Send(peerId, message);
    public void SendShop(int peerId, in ShopMessage message) => Send(peerId, message);
    public void SendCrafting(int peerId, in CraftingMessage message) => Send(peerId, message);
    public void SendWardrobe(int peerId, in WardrobeMessage message) => Send(peerId, message);
    public void SendBank(int peerId, in BankMessage message) => Send(peerId, message);
    public void SendTrade(int peerId, in TradeMessage message) => Send(peerId, message);
    public void SendTradeRequest(int peerId, in TradeRequestMessage message) => Send(peerId, message);
    public void SendFishing(int peerId, in FishingMessage message) => Send(peerId, message);
    public void BroadcastFishingPose(in FishingPoseMessage message) => Broadcast(message);
    public void SendFishingPose(int peerId, in FishingPoseMessage message) => Send(peerId, message);
    public void BroadcastGatherPose(in GatherPoseMessage message) => Broadcast(message);
    public void SendGatherPose(int peerId, in GatherPoseMessage message) => Send(peerId, message);
    public void BroadcastVein(in VeinMessage message) => Broadcast(message);
    public void SendVein(int peerId, in VeinMessage message) => Send(peerId, message);
    public void BroadcastFish(in FishMessage message) => Broadcast(message);
    public void SendStationStorage(int peerId, in StationStorageMessage message) => Send(peerId, message);
    public void SendCarried(int peerId, in CarriedMessage message) => Send(peerId, message);
    public void SendBlessing(int peerId, in BlessingMessage message) => Send(peerId, message);
    public void SendOutfitter(int peerId, in OutfitterMessage message) => Send(peerId, message);
    public void SendStationKit(int peerId, in StationKitMessage message) => Send(peerId, message);
    public void SendStationFill(int peerId, in StationFillMessage message) => Send(peerId, message);
    public void SendCollection(int peerId, in CollectionMessage message) => Send(peerId, message);
    public void BroadcastAppearance(in AppearanceMessage message) => Broadcast(message);
    public void SendAppearance(int peerId, in AppearanceMessage message) => Send(peerId, message);
    public void SendGroundItemSpawn(int peerId, in GroundItemSpawnMessage message) => Send(peerId, message);
    public void SendGroundItemDespawn(int peerId, in GroundItemDespawnMessage message) => Send(peerId, message);
    public void SendAbilityCooldown(int peerId, in AbilityCooldownMessage message) => Send(peerId, message);
    public void SendNextBlow(int peerId, in NextBlowMessage message) => Send(peerId, message);
}
