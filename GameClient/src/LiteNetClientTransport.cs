/*
 * Connects a game client to one server through LiteNetLib and turns the link into typed message
 * queues. The constructor wires listener callbacks that track the server peer and the connection
 * state. For each received packet, a callback reads the first byte to pick a Protocol reader and
 * enqueues the result in the matching queue; these callbacks run when Poll pumps the manager.
 * Callers start with Connect, call Poll regularly, then drain the queues with the TryReceive
 * methods, oldest message first. Every outgoing call encodes into one shared buffer through a
 * Protocol writer and sends it to the stored peer, doing nothing while no peer is set.
 */
using System;
using System.Collections.Generic;
using GameCore;
using LiteNetLib;
using LiteNetLib.Utils;

namespace GameClient
{
    /// <summary>
    /// The game client's end of the link, over LiteNetLib: it dials the server, sends
    /// the game tag and its credential as the handshake, and then exchanges movement for
    /// state, with movement sent sequenced and everything else reliable and ordered. It
    /// never learns how the server simulates — only what it says about the world.
    /// </summary>
    public sealed class LiteNetClientTransport : IClientTransport
    {
        /// <summary>
        /// Target host and port handed to NetManager.Connect on each Connect call; they are fixed
        /// for the object's lifetime, so reaching another server needs a new instance.
        /// </summary>
        private readonly string _address;
        private readonly int _port;
        /// <summary>
        /// Sent as the second string of the handshake. The constructor turns null into an empty
        /// string, so the handshake always carries both fields.
        /// </summary>
        private readonly string _credential;

        /// <summary>
        /// Owns the socket and the listener callbacks. It is created once in the constructor,
        /// started by Connect and stopped by Stop.
        /// </summary>
        private readonly NetManager _manager;
        /// <summary>
        /// Set by the connect callback and cleared by the disconnect callback and by Stop. Every
        /// send method, IsConnected and Statistics test this field against null, so it is the real
        /// gate for traffic, not State.
        /// </summary>
        private NetPeer _server;

        /// <summary>
        /// One first-in-first-out queue per inbound message type. The receive callback fills them
        /// and the matching TryReceive method empties them. Nothing else removes entries, so a
        /// message stays queued until taken, even across Stop and a later Connect.
        /// </summary>
        private readonly Queue<WelcomeMessage> _welcomes = new Queue<WelcomeMessage>();
        private readonly Queue<SnapshotMessage> _snapshots = new Queue<SnapshotMessage>();
        private readonly Queue<ChatMessage> _chats = new Queue<ChatMessage>();
        private readonly Queue<RosterMessage> _rosters = new Queue<RosterMessage>();
        private readonly Queue<PartyMessage> _parties = new Queue<PartyMessage>();
        private readonly Queue<PartyInviteMessage> _partyInvites = new Queue<PartyInviteMessage>();
        private readonly Queue<SkillsMessage> _skills = new Queue<SkillsMessage>();
        private readonly Queue<QuestLogMessage> _questLogs = new Queue<QuestLogMessage>();
        private readonly Queue<XpGainMessage> _xpGains = new Queue<XpGainMessage>();
        private readonly Queue<InteractionMessage> _interactions = new Queue<InteractionMessage>();
        private readonly Queue<DialogueMessage> _dialogues = new Queue<DialogueMessage>();
        private readonly Queue<ShopMessage> _shops = new Queue<ShopMessage>();
        private readonly Queue<CraftingMessage> _craftings = new Queue<CraftingMessage>();
        private readonly Queue<WardrobeMessage> _wardrobes = new Queue<WardrobeMessage>();
        private readonly Queue<OutfitterMessage> _outfitters = new Queue<OutfitterMessage>();
        private readonly Queue<StationKitMessage> _stationKits = new Queue<StationKitMessage>();
        private readonly Queue<StationFillMessage> _stationFills = new Queue<StationFillMessage>();
        private readonly Queue<CollectionMessage> _collections = new Queue<CollectionMessage>();
        private readonly Queue<BankMessage> _banks = new Queue<BankMessage>();
        private readonly Queue<TradeMessage> _trades = new Queue<TradeMessage>();
        private readonly Queue<TradeRequestMessage> _tradeRequests = new Queue<TradeRequestMessage>();
        private readonly Queue<StationStorageMessage> _stationStorages = new Queue<StationStorageMessage>();
        private readonly Queue<CarriedMessage> _carried = new Queue<CarriedMessage>();
        private readonly Queue<BlessingMessage> _blessings = new Queue<BlessingMessage>();
        private readonly Queue<FishingMessage> _fishings = new Queue<FishingMessage>();
        private readonly Queue<FishingPoseMessage> _fishingPoses = new Queue<FishingPoseMessage>();
        private readonly Queue<GatherPoseMessage> _gatherPoses = new Queue<GatherPoseMessage>();
        private readonly Queue<VeinMessage> _veins = new Queue<VeinMessage>();
        private readonly Queue<FishMessage> _fishes = new Queue<FishMessage>();
        private readonly Queue<AppearanceMessage> _appearances = new Queue<AppearanceMessage>();
        private readonly Queue<EntitySpawnMessage> _entitySpawns = new Queue<EntitySpawnMessage>();
        private readonly Queue<EntityDespawnMessage> _entityDespawns = new Queue<EntityDespawnMessage>();
        private readonly Queue<EntityHealthMessage> _entityHealth = new Queue<EntityHealthMessage>();
        private readonly Queue<CombatMessage> _combat = new Queue<CombatMessage>();
        private readonly Queue<SwingMessage> _swings = new Queue<SwingMessage>();
        private readonly Queue<EntitySwingMessage> _entitySwings = new Queue<EntitySwingMessage>();
        private readonly Queue<EntityStrikeMessage> _entityStrikes = new Queue<EntityStrikeMessage>();
        private readonly Queue<EntityImpactMessage> _entityImpacts = new Queue<EntityImpactMessage>();
        private readonly Queue<CampClearedMessage> _campClears = new Queue<CampClearedMessage>();
        private readonly Queue<PlayerCastMessage> _playerCasts = new Queue<PlayerCastMessage>();
        private readonly Queue<GroundEffectMessage> _groundEffects = new Queue<GroundEffectMessage>();
        private readonly Queue<PlayerChannelMessage> _playerChannels = new Queue<PlayerChannelMessage>();
        private readonly Queue<AbilityStrikeMessage> _abilityStrikes = new Queue<AbilityStrikeMessage>();
        private readonly Queue<PlayerEmoteMessage> _playerEmotes = new Queue<PlayerEmoteMessage>();
        private readonly Queue<PlayerLevelUpMessage> _playerLevelUps = new Queue<PlayerLevelUpMessage>();
        private readonly Queue<AbilityCooldownMessage> _abilityCooldowns = new Queue<AbilityCooldownMessage>();
        private readonly Queue<NextBlowMessage> _nextBlows = new Queue<NextBlowMessage>();
        private readonly Queue<PlayerHealthMessage> _playerHealth = new Queue<PlayerHealthMessage>();
        private readonly Queue<PlayerFeedbackPointsMessage> _playerFeedbackPoints = new Queue<PlayerFeedbackPointsMessage>();
        private readonly Queue<PlayerEnergyMessage> _playerEnergy = new Queue<PlayerEnergyMessage>();
        private readonly Queue<PlayerManaMessage> _playerMana = new Queue<PlayerManaMessage>();
        private readonly Queue<PlayerFacingMessage> _playerFacing = new Queue<PlayerFacingMessage>();
        private readonly Queue<GroundItemSpawnMessage> _groundItemSpawns = new Queue<GroundItemSpawnMessage>();
        private readonly Queue<GroundItemDespawnMessage> _groundItemDespawns = new Queue<GroundItemDespawnMessage>();
        private readonly Queue<InventoryMessage> _inventories = new Queue<InventoryMessage>();
        private readonly Queue<EquipmentMessage> _equipment = new Queue<EquipmentMessage>();
        /// <summary>
        /// Scratch buffer shared by every send method and sized to the protocol maximum. Each send
        /// writes from offset 0 and passes only the written length, so the bytes past that length
        /// are never sent. Because the buffer is shared, sends must not run at the same time from
        /// different threads.
        /// </summary>
        private readonly byte[] _sendBuffer = new byte[Protocol.MaxPacketBytes];

        /// <summary>
        /// Becomes Connecting in Connect, Connected in the connect callback, and Disconnected in
        /// the disconnect callback or in Stop. It is not the same test as IsConnected, which looks
        /// only at the peer.
        /// </summary>
        public ClientConnectionState State { get; private set; }

        /// <summary>Why the last connection was refused, or <see cref="RefusalReason.None"/> if it was not.</summary>
        public RefusalReason LastRefusal { get; private set; }

        /// <summary>Transport-wide counters for this session's one link.</summary>
        public LinkStatistics Statistics
        {
            // Builds a fresh value on each read, so the caller holds a snapshot of the counters
            // rather than a live view.
            get
            {
                // Copies the field to a local so that the null check and the reads below all use
                // one peer, even if the disconnect callback clears _server in between.
                NetPeer peer = _server;
                // With no peer, all counters are default rather than an exception, so Statistics
                // can be read before Connect or after Stop.
                if (peer == null) return new LinkStatistics();
                // These counters are filled only because the constructor turns on
                // EnableStatistics. The library's PacketLoss value is reported as PacketsLost.
                NetStatistics s = peer.Statistics;
                return new LinkStatistics
                {
                    RoundTripMilliseconds = peer.RoundTripTime,
                    BytesSent = s.BytesSent,
                    BytesReceived = s.BytesReceived,
                    PacketsSent = s.PacketsSent,
                    PacketsReceived = s.PacketsReceived,
                    PacketsLost = s.PacketLoss,
                };
            }
        }

        /// <summary>
        /// Goes false as soon as the disconnect callback or Stop runs, and is still false while
        /// State is Connecting, because the peer is stored only on success.
        /// </summary>
        public bool IsConnected => _server != null;

        /// <summary>
        /// Builds the listener and the manager but opens no socket; Connect must be called before
        /// anything can be sent or received.
        /// </summary>
        public LiteNetClientTransport(string address, int port, string credential)
        {
            _address = address;
            _port = port;
            _credential = credential ?? string.Empty;

            var listener = new EventBasedNetListener();
            // Raised during Poll once the server accepts the handshake. Storing the peer here is
            // what lets every send method go through.
            listener.PeerConnectedEvent += (NetPeer peer) =>
            {
                _server = peer;
                State = ClientConnectionState.Connected;
            };
            // Raised during Poll for a refusal, a timeout or a drop. Clearing the peer makes later
            // sends into no-ops.
            listener.PeerDisconnectedEvent += (NetPeer peer, DisconnectInfo info) =>
            {
                _server = null;
                State = ClientConnectionState.Disconnected;
                // A refusal carries its reason as the first byte of the extra data, which is cast
                // to RefusalReason. Without that byte LastRefusal keeps its earlier value, which
                // Connect resets to None, so a plain drop reports no refusal.
                if (info.AdditionalData != null && info.AdditionalData.AvailableBytes >= 1)
                    LastRefusal = (RefusalReason)info.AdditionalData.GetByte();
            };
            // The first byte of each packet is its message tag. The switch hands the whole array,
            // tag included, to the matching Protocol reader. For example, a packet starting with 7
            // goes to TryReadSkills and, if it parses, joins _skills.
            listener.NetworkReceiveEvent += (peer, reader, channel, deliveryMethod) =>
            {
                try
                {
                    byte[] data = reader.GetRemainingBytes();
                    // An empty packet has no tag to switch on, so it is ignored. The finally block
                    // still recycles the reader.
                    if (data.Length == 0) return;
                    switch (data[0])
                    {
                        // Welcome and snapshot use plain readers with no success flag. If one of
                        // them throws, the exception leaves the handler after the finally block
                        // recycles the reader, and nothing is enqueued.
                        case 3:
                            _welcomes.Enqueue(Protocol.ReadWelcome(data));
                            break;
                        case 2:
                            _snapshots.Enqueue(Protocol.ReadSnapshot(data));
                            break;
                        // From here on each case uses a Try reader: a packet that fails to parse
                        // is dropped without effect. A tag with no case falls out of the switch
                        // and is dropped too. The order of the cases has no meaning; only the tag
                        // value selects the reader.
                        case 5:
                            if (Protocol.TryReadChat(data, out ChatMessage chat)) _chats.Enqueue(chat);
                            break;
                        case 6:
                            if (Protocol.TryReadRoster(data, out RosterMessage roster)) _rosters.Enqueue(roster);
                            break;
                        case 44:
                            if (Protocol.TryReadParty(data, out PartyMessage party)) _parties.Enqueue(party);
                            break;
                        case 45:
                            if (Protocol.TryReadPartyInvite(data, out PartyInviteMessage partyInvite)) _partyInvites.Enqueue(partyInvite);
                            break;
                        case 7:
                            if (Protocol.TryReadSkills(data, out SkillsMessage skills)) _skills.Enqueue(skills);
                            break;
                        case 74:
                            if (Protocol.TryReadQuestLog(data, out QuestLogMessage questLog)) _questLogs.Enqueue(questLog);
                            break;
                        case 8:
                            if (Protocol.TryReadXpGain(data, out XpGainMessage xpGain)) _xpGains.Enqueue(xpGain);
                            break;
                        case 11:
                            if (Protocol.TryReadInteraction(data, out InteractionMessage interaction)) _interactions.Enqueue(interaction);
                            break;
                        case 12:
                            if (Protocol.TryReadInventory(data, out InventoryMessage inventory)) _inventories.Enqueue(inventory);
                            break;
                        case 14:
                            if (Protocol.TryReadEquipment(data, out EquipmentMessage equipment)) _equipment.Enqueue(equipment);
                            break;
                        case 17:
                            if (Protocol.TryReadEntitySpawn(data, out EntitySpawnMessage entitySpawn)) _entitySpawns.Enqueue(entitySpawn);
                            break;
                        case 18:
                            if (Protocol.TryReadEntityDespawn(data, out EntityDespawnMessage entityDespawn)) _entityDespawns.Enqueue(entityDespawn);
                            break;
                        case 25:
                            if (Protocol.TryReadEntityHealth(data, out EntityHealthMessage entityHealth)) _entityHealth.Enqueue(entityHealth);
                            break;
                        case 24:
                            if (Protocol.TryReadCombat(data, out CombatMessage combat)) _combat.Enqueue(combat);
                            break;
                        case 33:
                            if (Protocol.TryReadSwing(data, out SwingMessage swing)) _swings.Enqueue(swing);
                            break;
                        case 36:
                            if (Protocol.TryReadEntitySwing(data, out EntitySwingMessage entitySwing)) _entitySwings.Enqueue(entitySwing);
                            break;
                        case 61:
                            if (Protocol.TryReadEntityStrike(data, out EntityStrikeMessage entityStrike)) _entityStrikes.Enqueue(entityStrike);
                            break;
                        case 87:
                            if (Protocol.TryReadEntityImpact(data, out EntityImpactMessage entityImpact)) _entityImpacts.Enqueue(entityImpact);
                            break;
                        case 88:
                            if (Protocol.TryReadCampCleared(data, out CampClearedMessage campCleared)) _campClears.Enqueue(campCleared);
                            break;
                        case 62:
                            if (Protocol.TryReadPlayerCast(data, out PlayerCastMessage playerCast)) _playerCasts.Enqueue(playerCast);
                            break;
                        case 81:
                            if (Protocol.TryReadGroundEffect(data, out GroundEffectMessage groundEffect)) _groundEffects.Enqueue(groundEffect);
                            break;
                        case 85:
                            if (Protocol.TryReadPlayerChannel(data, out PlayerChannelMessage playerChannel)) _playerChannels.Enqueue(playerChannel);
                            break;
                        case 86:
                            if (Protocol.TryReadAbilityStrike(data, out AbilityStrikeMessage abilityStrike)) _abilityStrikes.Enqueue(abilityStrike);
                            break;
                        case 83:
                            if (Protocol.TryReadPlayerEmote(data, out PlayerEmoteMessage playerEmote)) _playerEmotes.Enqueue(playerEmote);
                            break;
                        case 90:
                            if (Protocol.TryReadPlayerLevelUp(data, out PlayerLevelUpMessage playerLevelUp)) _playerLevelUps.Enqueue(playerLevelUp);
                            break;
                        case 26:
                            if (Protocol.TryReadPlayerHealth(data, out PlayerHealthMessage playerHealth)) _playerHealth.Enqueue(playerHealth);
                            break;
                        case 84:
                            if (Protocol.TryReadPlayerFeedbackPoints(data, out PlayerFeedbackPointsMessage playerFeedbackPoints)) _playerFeedbackPoints.Enqueue(playerFeedbackPoints);
                            break;
                        case 79:
                            if (Protocol.TryReadPlayerEnergy(data, out PlayerEnergyMessage playerEnergy)) _playerEnergy.Enqueue(playerEnergy);
                            break;
                        case 80:
                            if (Protocol.TryReadPlayerMana(data, out PlayerManaMessage playerMana)) _playerMana.Enqueue(playerMana);
                            break;
                        case 34:
                            if (Protocol.TryReadPlayerFacing(data, out PlayerFacingMessage playerFacing)) _playerFacing.Enqueue(playerFacing);
                            break;
                        case 28:
                            if (Protocol.TryReadAbilityCooldown(data, out AbilityCooldownMessage abilityCooldown)) _abilityCooldowns.Enqueue(abilityCooldown);
                            break;
                        case 37:
                            if (Protocol.TryReadNextBlow(data, out NextBlowMessage nextBlow)) _nextBlows.Enqueue(nextBlow);
                            break;
                        case 19:
                            if (Protocol.TryReadDialogue(data, out DialogueMessage dialogue)) _dialogues.Enqueue(dialogue);
                            break;
                        case 29:
                            if (Protocol.TryReadShop(data, out ShopMessage shop)) _shops.Enqueue(shop);
                            break;
                        case 95:
                            if (Protocol.TryReadCrafting(data, out CraftingMessage crafting)) _craftings.Enqueue(crafting);
                            break;
                        case 39:
                            if (Protocol.TryReadWardrobe(data, out WardrobeMessage wardrobe)) _wardrobes.Enqueue(wardrobe);
                            break;
                        case 70:
                            if (Protocol.TryReadOutfitter(data, out OutfitterMessage outfitter)) _outfitters.Enqueue(outfitter);
                            break;
                        case 73:
                            if (Protocol.TryReadStationKit(data, out StationKitMessage stationKit)) _stationKits.Enqueue(stationKit);
                            break;
                        case 92:
                            if (Protocol.TryReadStationFill(data, out StationFillMessage stationFill)) _stationFills.Enqueue(stationFill);
                            break;
                        case 94:
                            if (Protocol.TryReadCollection(data, out CollectionMessage collection)) _collections.Enqueue(collection);
                            break;
                        case 47:
                            if (Protocol.TryReadBank(data, out BankMessage bank)) _banks.Enqueue(bank);
                            break;
                        case 65:
                            if (Protocol.TryReadTrade(data, out TradeMessage trade)) _trades.Enqueue(trade);
                            break;
                        case 64:
                            if (Protocol.TryReadTradeRequest(data, out TradeRequestMessage tradeRequest)) _tradeRequests.Enqueue(tradeRequest);
                            break;
                        case 55:
                            if (Protocol.TryReadStationStorage(data, out StationStorageMessage stationStorage)) _stationStorages.Enqueue(stationStorage);
                            break;
                        case 58:
                            if (Protocol.TryReadCarried(data, out CarriedMessage carried)) _carried.Enqueue(carried);
                            break;
                        case 69:
                            if (Protocol.TryReadBlessing(data, out BlessingMessage blessing)) _blessings.Enqueue(blessing);
                            break;
                        case 51:
                            if (Protocol.TryReadFishing(data, out FishingMessage fishing)) _fishings.Enqueue(fishing);
                            break;
                        case 54:
                            if (Protocol.TryReadFishingPose(data, out FishingPoseMessage fishingPose)) _fishingPoses.Enqueue(fishingPose);
                            break;
                        case 98:
                            if (Protocol.TryReadGatherPose(data, out GatherPoseMessage gatherPose)) _gatherPoses.Enqueue(gatherPose);
                            break;
                        case 99:
                            if (Protocol.TryReadVein(data, out VeinMessage vein)) _veins.Enqueue(vein);
                            break;
                        case 91:
                            if (Protocol.TryReadFish(data, out FishMessage fish)) _fishes.Enqueue(fish);
                            break;
                        case 42:
                            if (Protocol.TryReadAppearance(data, out AppearanceMessage appearance)) _appearances.Enqueue(appearance);
                            break;
                        case 22:
                            if (Protocol.TryReadGroundItemSpawn(data, out GroundItemSpawnMessage groundItemSpawn)) _groundItemSpawns.Enqueue(groundItemSpawn);
                            break;
                        case 23:
                            if (Protocol.TryReadGroundItemDespawn(data, out GroundItemDespawnMessage groundItemDespawn)) _groundItemDespawns.Enqueue(groundItemDespawn);
                            break;
                    }
                }
                finally
                {
                    // Always return the peer's reference to its pool, even if reading throws.
                    reader.Recycle();
                }
            };

            // The manager is tied to the listener above, so every callback, including receives,
            // runs inside Poll on the thread that calls it.
            _manager = new NetManager(listener);
            // Measures the link so Statistics has numbers to report.
            _manager.EnableStatistics = true;
        }

        /// <summary>
        /// Returns before the server answers. Success shows up later as Connected state and a peer,
        /// and failure as Disconnected, possibly with a LastRefusal; both appear only after Poll
        /// runs.
        /// </summary>
        public void Connect()
        {
            // Resetting the state and the refusal first means a refusal arriving for this attempt
            // replaces a clean None, not a value left from an older attempt.
            State = ClientConnectionState.Connecting;
            LastRefusal = RefusalReason.None;
            // The manager has to be running before the connect request, since the request goes out
            // over its socket.
            _manager.Start();
            var handshake = new NetDataWriter();
            // The game tag is written first and the credential second; whoever reads the handshake
            // must take the strings in this same order.
            handshake.Put("glimgoria");
            handshake.Put(_credential);
            _manager.Connect(_address, _port, handshake);
        }

        /// <summary>
        /// Same as Stop. No goodbye is sent separately from what the manager does when it stops.
        /// </summary>
        public void Disconnect() => Stop();

        /// <summary>
        /// Delivers pending network events on the calling thread. Without regular calls, the
        /// connection state, the peer and every inbound queue stay unchanged.
        /// </summary>
        public void Poll() => _manager.PollEvents();

        /// <summary>
        /// Sets Disconnected directly instead of waiting for a callback. It leaves LastRefusal and
        /// all queued messages untouched, so anything not yet drained can still be read.
        /// </summary>
        public void Stop()
        {
            _manager.Stop();
            _server = null;
            State = ClientConnectionState.Disconnected;
        }

        /// <summary>
        /// Movement is the only message sent Sequenced: delivery is not guaranteed, and a packet
        /// older than one already delivered is discarded, so a late movement never overrides a
        /// newer one.
        /// </summary>
        public void SendInput(in InputMessage message)
        {
            // Every send method opens with this guard: with no peer, the call does nothing and the
            // message is not kept for a later connection.
            if (_server == null) return;
            int length = Protocol.WriteInput(_sendBuffer, message);
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.Sequenced);
        }

        /// <summary>
        /// Each TryReceive method has the same shape: it returns false with a default message when
        /// its queue is empty, and otherwise the oldest message, removed from the queue.
        /// </summary>
        public bool TryReceiveWelcome(out WelcomeMessage message) => _welcomes.TryDequeue(out message);

        /// <summary>
        /// Snapshots pile up if not drained each frame. A caller that wants only the latest state
        /// has to loop until this returns false.
        /// </summary>
        public bool TryReceiveSnapshot(out SnapshotMessage snapshot) => _snapshots.TryDequeue(out snapshot);

        /// <summary>
        /// Chat and every other request below go ReliableOrdered, so they arrive once and in the
        /// order they were sent, unlike movement. The text, channel and target are all encoded by
        /// WriteChatSend.
        /// </summary>
        public void SendChat(string text, ChatChannel channel, int targetId)
        {
            if (_server == null) return;
            int length = Protocol.WriteChatSend(_sendBuffer, text, channel, targetId);
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Pairs a party action with the character it concerns. The party state that comes back
        /// arrives separately through TryReceiveParty and TryReceivePartyInvite.
        /// </summary>
        public void SendPartyAction(PartyAction action, int characterId)
        {
            if (_server == null) return;
            int length = Protocol.WritePartyAction(_sendBuffer, new PartyActionMessage { Action = action, CharacterId = characterId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Same shape as the party call, for trade actions. Trade state comes back through
        /// TryReceiveTrade and TryReceiveTradeRequest.
        /// </summary>
        public void SendTradeAction(TradeAction action, int characterId)
        {
            if (_server == null) return;
            int length = Protocol.WriteTradeAction(_sendBuffer, new TradeActionMessage { Action = action, CharacterId = characterId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Offers an amount from one bag slot into the trade. TradeRetract takes only the slot, so
        /// the whole offer from that slot is named, not an amount.
        /// </summary>
        public void SendTradeOffer(int bagSlot, int quantity)
        {
            if (_server == null) return;
            int length = Protocol.WriteTradeOffer(_sendBuffer, new TradeOfferMessage { BagSlot = bagSlot, Quantity = quantity });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void SendTradeRetract(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteTradeRetract(_sendBuffer, new TradeRetractMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveTrade(out TradeMessage message) => _trades.TryDequeue(out message);

        public bool TryReceiveTradeRequest(out TradeRequestMessage message) => _tradeRequests.TryDequeue(out message);

        public bool TryReceiveParty(out PartyMessage message) => _parties.TryDequeue(out message);

        public bool TryReceivePartyInvite(out PartyInviteMessage message) => _partyInvites.TryDequeue(out message);

        public bool TryReceiveChat(out ChatMessage message) => _chats.TryDequeue(out message);

        public bool TryReceiveRoster(out RosterMessage roster) => _rosters.TryDequeue(out roster);

        /// <summary>
        /// Sends only the character id. Nothing here waits for a reply; any skills data the server
        /// sends is read later from the skills queue.
        /// </summary>
        public void RequestSkills(int characterId)
        {
            if (_server == null) return;
            int length = Protocol.WriteSkillsRequest(_sendBuffer, new SkillsRequestMessage { CharacterId = characterId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveSkills(out SkillsMessage message) => _skills.TryDequeue(out message);

        public bool TryReceiveQuestLog(out QuestLogMessage message) => _questLogs.TryDequeue(out message);

        public bool TryReceiveXpGain(out XpGainMessage message) => _xpGains.TryDequeue(out message);

        /// <summary>
        /// Sends the target and the chosen option together. Any result arrives independently
        /// through the interaction queue.
        /// </summary>
        public void Interact(in InteractTarget target, InteractionOption option)
        {
            if (_server == null) return;
            int length = Protocol.WriteInteract(_sendBuffer, new InteractMessage { Target = target, Option = option });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveInteraction(out InteractionMessage message) => _interactions.TryDequeue(out message);

        /// <summary>
        /// Names both the dialogue node and the option within it, so the server gets the full
        /// choice in one message.
        /// </summary>
        public void ChooseDialogue(int nodeId, uint optionId)
        {
            if (_server == null) return;
            int length = Protocol.WriteDialogueChoose(_sendBuffer, new DialogueChooseMessage { NodeId = nodeId, OptionId = optionId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveDialogue(out DialogueMessage message) => _dialogues.TryDequeue(out message);

        /// <summary>
        /// Buying names an item id while selling names a bag slot: what to buy comes from the shop,
        /// what to sell comes from the player's own bag.
        /// </summary>
        public void BuyFromShop(int itemId)
        {
            if (_server == null) return;
            int length = Protocol.WriteShopBuy(_sendBuffer, new ShopBuyMessage { ItemId = itemId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void SellToShop(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteShopSell(_sendBuffer, new ShopSellMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Close messages carry no fields; the tag written by WriteShopClose is the whole request.
        /// The other Close methods below work the same way.
        /// </summary>
        public void CloseShop()
        {
            if (_server == null) return;
            int length = Protocol.WriteShopClose(_sendBuffer, new ShopCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveShop(out ShopMessage message) => _shops.TryDequeue(out message);

        /// <summary>
        /// Count is sent as a single byte, so it is clamped to 0 through 255 before the cast.
        /// </summary>
        public void Craft(int recipeId, int count)
        {
            if (_server == null) return;
            // Examples: 300 becomes 255, -5 becomes 0, and 12 stays 12. Without the clamp,
            // (byte)300 would wrap to 44 and ask for a different amount.
            int clamped = count < 0 ? 0 : count > byte.MaxValue ? byte.MaxValue : count;
            int length = Protocol.WriteCraft(_sendBuffer, new CraftMessage { RecipeId = recipeId, Count = (byte)clamped });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void CloseCrafting()
        {
            if (_server == null) return;
            int length = Protocol.WriteCraftClose(_sendBuffer, new CraftCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveCrafting(out CraftingMessage message) => _craftings.TryDequeue(out message);

        /// <summary>
        /// Each wardrobe setter sends one change per message, so changing several looks means
        /// several sends, delivered in call order.
        /// </summary>
        public void SetPiece(AppearanceSlot slot, int pieceId)
        {
            if (_server == null) return;
            int length = Protocol.WriteSetPiece(_sendBuffer, new SetPieceMessage { Slot = slot, PieceId = pieceId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void SetSkinTone(SkinTone tone)
        {
            if (_server == null) return;
            int length = Protocol.WriteSetSkinTone(_sendBuffer, new SetSkinToneMessage { Tone = tone });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void SetHairTone(HairTone tone)
        {
            if (_server == null) return;
            int length = Protocol.WriteSetHairTone(_sendBuffer, new SetHairToneMessage { Tone = tone });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void SetBodyType(BodyType body)
        {
            if (_server == null) return;
            int length = Protocol.WriteSetBodyType(_sendBuffer, new SetBodyTypeMessage { Body = body });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void CloseWardrobe()
        {
            if (_server == null) return;
            int length = Protocol.WriteWardrobeClose(_sendBuffer, new WardrobeCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveWardrobe(out WardrobeMessage message) => _wardrobes.TryDequeue(out message);

        /// <summary>
        /// Station parts are set one slot at a time, like the wardrobe pieces above.
        /// </summary>
        public void SetStationPart(StationPartSlot slot, int partId)
        {
            if (_server == null) return;
            int length = Protocol.WriteSetStationPart(_sendBuffer, new SetStationPartMessage { Slot = slot, PartId = partId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void CloseOutfitter()
        {
            if (_server == null) return;
            int length = Protocol.WriteOutfitterClose(_sendBuffer, new OutfitterCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveOutfitter(out OutfitterMessage message) => _outfitters.TryDequeue(out message);

        public bool TryReceiveStationKit(out StationKitMessage message) => _stationKits.TryDequeue(out message);

        public bool TryReceiveStationFill(out StationFillMessage message) => _stationFills.TryDequeue(out message);

        public bool TryReceiveCollection(out CollectionMessage message) => _collections.TryDequeue(out message);

        /// <summary>
        /// Deposit is addressed by bag slot and withdraw by bank slot. The two slot numbers belong
        /// to different containers and must not be swapped.
        /// </summary>
        public void DepositToBank(int bagSlot, int quantity)
        {
            if (_server == null) return;
            int length = Protocol.WriteBankDeposit(_sendBuffer, new BankDepositMessage { BagSlot = bagSlot, Quantity = quantity });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void WithdrawFromBank(int bankSlot, int quantity)
        {
            if (_server == null) return;
            int length = Protocol.WriteBankWithdraw(_sendBuffer, new BankWithdrawMessage { BankSlot = bankSlot, Quantity = quantity });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void CloseBank()
        {
            if (_server == null) return;
            int length = Protocol.WriteBankClose(_sendBuffer, new BankCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Bag and worn deposits carry no slot or amount; the tag alone names the bulk action.
        /// </summary>
        public void DepositBagToBank()
        {
            if (_server == null) return;
            int length = Protocol.WriteBankDepositBag(_sendBuffer, new BankDepositBagMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void DepositWornToBank()
        {
            if (_server == null) return;
            int length = Protocol.WriteBankDepositWorn(_sendBuffer, new BankDepositWornMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveBank(out BankMessage message) => _banks.TryDequeue(out message);

        /// <summary>
        /// Sends the quest together with the step to return to. Quest state comes back through
        /// TryReceiveQuestLog.
        /// </summary>
        public void RewindQuest(int questId, uint stepId)
        {
            if (_server == null) return;
            int length = Protocol.WriteQuestRewind(_sendBuffer, new QuestRewindMessage { QuestId = questId, StepId = stepId });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Carries no fields. Fishing progress comes back through the fishing, fishing-pose and
        /// fish queues.
        /// </summary>
        public void CastLine()
        {
            if (_server == null) return;
            int length = Protocol.WriteFishingCast(_sendBuffer, new FishingCastMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void PutDown()
        {
            if (_server == null) return;
            int length = Protocol.WritePutDown(_sendBuffer, new PutDownMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Takes an amount from a station slot, the storage counterpart of WithdrawFromBank.
        /// </summary>
        public void TakeFromStation(int slot, int quantity)
        {
            if (_server == null) return;
            int length = Protocol.WriteStationTake(_sendBuffer, new StationTakeMessage { Slot = slot, Quantity = quantity });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void CloseStationStorage()
        {
            if (_server == null) return;
            int length = Protocol.WriteStationStorageClose(_sendBuffer, new StationStorageCloseMessage());
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveStationStorage(out StationStorageMessage message) => _stationStorages.TryDequeue(out message);

        public bool TryReceiveCarried(out CarriedMessage message) => _carried.TryDequeue(out message);

        public bool TryReceiveBlessing(out BlessingMessage message) => _blessings.TryDequeue(out message);

        public bool TryReceiveFishing(out FishingMessage message) => _fishings.TryDequeue(out message);

        public bool TryReceiveFishingPose(out FishingPoseMessage message) => _fishingPoses.TryDequeue(out message);

        public bool TryReceiveVein(out VeinMessage message) => _veins.TryDequeue(out message);

        public bool TryReceiveGatherPose(out GatherPoseMessage message) => _gatherPoses.TryDequeue(out message);

        public bool TryReceiveFish(out FishMessage message) => _fishes.TryDequeue(out message);

        public bool TryReceiveAppearance(out AppearanceMessage message) => _appearances.TryDequeue(out message);

        public bool TryReceiveEntitySpawn(out EntitySpawnMessage message) => _entitySpawns.TryDequeue(out message);

        public bool TryReceiveEntityDespawn(out EntityDespawnMessage message) => _entityDespawns.TryDequeue(out message);

        public bool TryReceiveEntityHealth(out EntityHealthMessage message) => _entityHealth.TryDequeue(out message);

        public bool TryReceiveCombat(out CombatMessage message) => _combat.TryDequeue(out message);

        public bool TryReceiveSwing(out SwingMessage message) => _swings.TryDequeue(out message);

        public bool TryReceiveEntitySwing(out EntitySwingMessage message) => _entitySwings.TryDequeue(out message);

        public bool TryReceiveEntityStrike(out EntityStrikeMessage message) => _entityStrikes.TryDequeue(out message);

        public bool TryReceiveEntityImpact(out EntityImpactMessage message) => _entityImpacts.TryDequeue(out message);

        public bool TryReceiveCampCleared(out CampClearedMessage message) => _campClears.TryDequeue(out message);

        public bool TryReceivePlayerCast(out PlayerCastMessage message) => _playerCasts.TryDequeue(out message);

        public bool TryReceiveGroundEffect(out GroundEffectMessage message) => _groundEffects.TryDequeue(out message);

        public bool TryReceivePlayerChannel(out PlayerChannelMessage message) => _playerChannels.TryDequeue(out message);

        public bool TryReceiveAbilityStrike(out AbilityStrikeMessage message) => _abilityStrikes.TryDequeue(out message);

        public bool TryReceivePlayerEmote(out PlayerEmoteMessage message) => _playerEmotes.TryDequeue(out message);

        public bool TryReceivePlayerLevelUp(out PlayerLevelUpMessage message) => _playerLevelUps.TryDequeue(out message);

        /// <summary>
        /// Both the target and the ground point are always written, whether or not the ability uses
        /// them; the encoding does not depend on the ability.
        /// </summary>
        public void ActivateAbility(int abilityId, in InteractTarget target, float groundX, float groundZ)
        {
            if (_server == null) return;
            int length = Protocol.WriteActivateAbility(_sendBuffer,
                new ActivateAbilityMessage { AbilityId = abilityId, Target = target, GroundX = groundX, GroundZ = groundZ });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveAbilityCooldown(out AbilityCooldownMessage message) => _abilityCooldowns.TryDequeue(out message);

        public bool TryReceiveNextBlow(out NextBlowMessage message) => _nextBlows.TryDequeue(out message);

        public bool TryReceivePlayerHealth(out PlayerHealthMessage message) => _playerHealth.TryDequeue(out message);

        public bool TryReceivePlayerFeedbackPoints(out PlayerFeedbackPointsMessage message) => _playerFeedbackPoints.TryDequeue(out message);

        public bool TryReceivePlayerEnergy(out PlayerEnergyMessage message) => _playerEnergy.TryDequeue(out message);

        public bool TryReceivePlayerMana(out PlayerManaMessage message) => _playerMana.TryDequeue(out message);

        public bool TryReceivePlayerFacing(out PlayerFacingMessage message) => _playerFacing.TryDequeue(out message);

        public bool TryReceiveInventory(out InventoryMessage message) => _inventories.TryDequeue(out message);

        /// <summary>
        /// Uses the item in one bag slot on the item in another; both slots go in one message.
        /// </summary>
        public void UseItem(int fromSlot, int onSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteUseItem(_sendBuffer, new UseItemMessage { FromSlot = fromSlot, OnSlot = onSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public bool TryReceiveEquipment(out EquipmentMessage message) => _equipment.TryDequeue(out message);

        public void Equip(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteEquip(_sendBuffer, new EquipMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void Unequip(EquipSlot slot)
        {
            if (_server == null) return;
            int length = Protocol.WriteUnequip(_sendBuffer, new UnequipMessage { Slot = slot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void DropItem(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteDropItem(_sendBuffer, new DropItemMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Sends a source and a destination slot. Both are passed through as given, with no check
        /// on the client side.
        /// </summary>
        public void MoveItem(int fromSlot, int toSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteMoveItem(_sendBuffer, new MoveItemMessage { FromSlot = fromSlot, ToSlot = toSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void EatItem(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteEatItem(_sendBuffer, new EatItemMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void ReadItem(int bagSlot)
        {
            if (_server == null) return;
            int length = Protocol.WriteReadItem(_sendBuffer, new ReadItemMessage { BagSlot = bagSlot });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        public void Emote(EmoteId emote)
        {
            if (_server == null) return;
            int length = Protocol.WriteEmote(_sendBuffer, new EmoteMessage { Emote = emote });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Sends the skill and level to the server as a LevelUp message. Level-ups coming in are
        /// read through TryReceivePlayerLevelUp, which is a different message type.
        /// </summary>
        public void ShowLevelUp(SkillId skill, int level)
        {
            if (_server == null) return;
            int length = Protocol.WriteLevelUp(_sendBuffer, new LevelUpMessage { Skill = skill, Level = level });
            _server.Send(_sendBuffer, 0, length, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Ground item spawns and despawns sit in separate queues. A caller draining only one of
        /// them can see an item's despawn before its spawn has been taken.
        /// </summary>
        public bool TryReceiveGroundItemSpawn(out GroundItemSpawnMessage message) => _groundItemSpawns.TryDequeue(out message);

        public bool TryReceiveGroundItemDespawn(out GroundItemDespawnMessage message) => _groundItemDespawns.TryDequeue(out message);
    }
}
