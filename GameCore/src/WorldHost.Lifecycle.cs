using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Binds a simulated <see cref="World"/> to a server transport. Runs on the
    /// main thread because a network thread re-entering simulation state is a
    /// data race, and ECS world code is not safe to call concurrently.
    ///
    /// Each connection gets its own character. Packets that arrive during a
    /// step sit in the transport's queue until the next frame.
    /// </summary>
    public sealed partial class WorldHost
    {
        /// Check-outs awaiting their store's answer, keyed by token. The
        /// answer comes back through <see cref="StoreCompletion"/>; this is
        /// where the token goes.
        readonly Dictionary<int, PendingCheckOut> _pendingCheckOuts = new Dictionary<int, PendingCheckOut>();

        /// peer → token, so a disconnect arriving while the check-out is still
        /// in flight can reach the record it belongs to.
        readonly Dictionary<int, int> _checkOutTokensByPeer = new Dictionary<int, int>();
        int _nextCheckOutToken = 1;
        /// <summary>
        /// Definition ids named by spawners that this build does not have, collected
        /// when the constructor populates the entity world and listed by
        /// <see cref="ReportDanglingDefinitions"/>.
        /// </summary>
        readonly List<int> _danglingSpawners = new List<int>();
        readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        readonly Dictionary<int, Peer> _peersByCharacter = new Dictionary<int, Peer>();
        readonly PartyTable _parties = new PartyTable();
        readonly TradeTable _trades = new TradeTable();

        /// <summary>
        /// Where a character without a placed position lands. Defaults to the
        /// content's player spawn, or the origin when the content has none.
        /// </summary>
        public Vector3 RespawnPoint { get; set; } = Vector3.Zero;

        // ---- scratch, reused across steps so a tick does not allocate ----
        readonly List<AbilityCooldown> _cooldownScratch = new List<AbilityCooldown>();
        readonly List<int> _bleedingScratch = new List<int>();
        readonly Dictionary<int, HashSet<int>> _campTookPart = new Dictionary<int, HashSet<int>>();
        readonly Dictionary<int, CampChest> _campChests = new Dictionary<int, CampChest>();
        readonly List<int> _campsCleared = new List<int>();
        readonly List<int> _campsRestocked = new List<int>();
        readonly List<int> _campPresent = new List<int>();
        readonly List<int> _campChestScratch = new List<int>();
        readonly List<ItemStack> _chestLootScratch = new List<ItemStack>();
        readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        readonly List<int> _channelScratch = new List<int>();
        readonly List<int> _drainHealScratch = new List<int>();
        readonly List<CollectionEntry> _collectionEntries = new List<CollectionEntry>();
        /// <summary>
        /// Each stream gets its own seed constant, so combat, fishing and ore draws do not share a
        /// sequence.
        /// </summary>
        Xorshift32 _combatRng = new Xorshift32(NextRngSeed(0x85EBCA6Bu));
        readonly List<int> _attackingScratch = new List<int>();
        readonly List<DeathDrop> _deathDropScratch = new List<DeathDrop>();
        readonly List<ItemStack> _lootScratch = new List<ItemStack>();
        readonly List<Peer> _lootPresentScratch = new List<Peer>();
        readonly List<int> _lootPresentIds = new List<int>();
        readonly List<int> _armedScratch = new List<int>();
        readonly List<SkillXp> _earnedByDelivery = new List<SkillXp>();
        readonly List<int> _spawnedThisTick = new List<int>();
        readonly List<int> _despawnedThisTick = new List<int>();
        readonly List<int> _healthChangedThisTick = new List<int>();
        readonly List<int> _entityIdScratch = new List<int>();
        readonly HashSet<int> _visibleNowScratch = new HashSet<int>();
        readonly List<EntitySpawn> _entitySpawnScratch = new List<EntitySpawn>();
        readonly List<int> _entityDespawnScratch = new List<int>();
        readonly List<StationKitMessage> _stationKitScratch = new List<StationKitMessage>();
        readonly List<StationFillMessage> _stationFillScratch = new List<StationFillMessage>();
        readonly List<EntityHealth> _entityHealthScratch = new List<EntityHealth>();
        readonly List<EntityBolt> _entityBolts = new List<EntityBolt>();
        readonly Dictionary<int, FishingStation> _stations = new Dictionary<int, FishingStation>();
        Xorshift32 _fishingRng = new Xorshift32(NextRngSeed(0x9E3779B9u));
        readonly Dictionary<int, FishingSpot> _fishingSpots = new Dictionary<int, FishingSpot>();
        readonly List<GroundEffect> _groundEffects = new List<GroundEffect>();
        readonly List<int> _pulseScratch = new List<int>();
        readonly List<int> _groundSpawnedThisTick = new List<int>();
        readonly List<int> _groundDespawnedThisTick = new List<int>();
        readonly List<int> _groundWentPublicThisTick = new List<int>();
        readonly List<GroundItemSpawn> _groundSpawnScratch = new List<GroundItemSpawn>();
        readonly List<int> _groundIdScratch = new List<int>();
        readonly HashSet<int> _groundVisibleNowScratch = new HashSet<int>();
        readonly List<int> _groundDespawnScratch = new List<int>();
        readonly List<Peer> _haulEventsDue = new List<Peer>();
        readonly List<HaulEventTier> _firableHaulEvents = new List<HaulEventTier>();
        readonly List<int> _regenScratch = new List<int>();
        readonly List<Impact> _impacts = new List<Impact>();
        readonly List<Peer> _underImpact = new List<Peer>();
        readonly List<EntityWorld.WindUpCut> _cutScratch = new List<EntityWorld.WindUpCut>();
        readonly List<int> _rockScratch = new List<int>();
        readonly List<OreField> _oreFields = new List<OreField>();
        readonly Dictionary<int, DealtVein> _dealtVeins = new Dictionary<int, DealtVein>();
        Xorshift32 _oreRng = new Xorshift32(NextRngSeed(0x27D4EB2Fu));
        readonly List<int> _freeSpots = new List<int>();
        readonly List<int> _partyNotifyScratch = new List<int>();
        readonly List<PartyMember> _partyMemberScratch = new List<PartyMember>();
        readonly List<QuestLogEntry> _partyQuestScratch = new List<QuestLogEntry>();
        readonly List<QuestSpawn> _questSpawns = new List<QuestSpawn>();
        readonly List<QuestSpawnDue> _questSpawnsDue = new List<QuestSpawnDue>();
        readonly List<int> _replacedScratch = new List<int>();
        readonly List<QuestArrival> _questArrivals = new List<QuestArrival>();
        readonly List<QuestLogEntry> _questEntries = new List<QuestLogEntry>();
        readonly List<QuestLogEntry> _questWalk = new List<QuestLogEntry>();
        readonly List<Peer> _questPresent = new List<Peer>();
        readonly List<Peer> _questListeners = new List<Peer>();
        readonly HashSet<int> _roamVeinSpots = new HashSet<int>();
        readonly List<Vector3> _roamAttractions = new List<Vector3>();
        readonly List<int> _sharers = new List<int>();
        readonly List<int> _quotedSharers = new List<int>();
        readonly List<int> _sustainScratch = new List<int>();
        readonly List<Peer> _insideSpin = new List<Peer>();
        readonly List<(ItemDef Item, int Free)> _tradeGivingScratch = new List<(ItemDef, int)>();
        readonly List<(ItemDef Item, int Free)> _tradeReceivingScratch = new List<(ItemDef, int)>();

        public WorldHost(World world, IServerTransport transport, ICharacterStore store, WorldContent content, ContentDefs defs = null, bool debugCommands = false, IWorldLogger logger = null)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // A store without async support is wrapped, so the rest of the host can always use the
            // begin-and-complete style.
            _asyncStore = store as IAsyncCharacterStore ?? new InlineAsyncCharacterStore(store);
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _defs = defs ?? ContentDefs.Empty;
            _logger = logger ?? NullWorldLogger.Instance;
            // Checked by reference, not contents. The world's collision must be the very object
            // the content holds, so that spawn placement and floor heights below agree with what
            // the simulation steps.
            if (!ReferenceEquals(world.Collision, content.Collision))
                throw new ArgumentException("The world is simulating different geometry than this content describes. Build the World from content.Collision.", nameof(content));
            DebugCommands = debugCommands;
            RespawnPoint = content.PlayerSpawn ?? Vector3.Zero;
            // The entity world uses a fixed seed, so spawner population is the same on every start
            // with the same content.
            _entities = new EntityWorld(content.Collision, 0x5EED1E55u);
            // Spawners that name unknown definitions are recorded into the dangling list instead
            // of failing construction.
            _entities.Populate(content.Spawners, _defs.Entities, _danglingSpawners, content.Camps);
            _groundItems = new GroundItemWorld(content.Collision);
            // Drains the churn that populating produced, so the first step's spawn, despawn and
            // health lists start empty.
            _entities.DrainChurn(_spawnedThisTick, _despawnedThisTick, _healthChangedThisTick);
        }

        /// <summary>
        /// Describes what the loaded content names but this build cannot resolve,
        /// or returns null when everything resolves.
        /// </summary>
        public string ReportDanglingDefinitions()
        {
            var missingInteractables = new List<int>();
            for (int i = 0; i < _content.Interactables.Count; i++)
            {
                var defId = _content.Interactables.At(i).DefId;
                // Duplicates are collapsed, so each missing id is listed once however many
                // placements use it.
                if (!_defs.Interactables.TryGet(defId, out InteractableDef _) && !missingInteractables.Contains(defId))
                    missingInteractables.Add(defId);
            }

            var missingDialogues = new List<int>();
            for (int i = 0; i < _defs.Entities.Count; i++)
            {
                var entity = _defs.Entities.At(i);
                // A dialogue id of zero means none and is not reported.
                if (entity.DialogueId != 0 && !_defs.Dialogues.TryGet(entity.DialogueId, out DialogueDef _) && !missingDialogues.Contains(entity.DialogueId))
                    missingDialogues.Add(entity.DialogueId);
            }

            var fishing = ReportUnplaceableFishingSpots();
            var ore = ReportCrowdedOreFields();
            var standing = ReportSpawnersWithNowhereToStand();

            // Null is returned only when every check comes back empty.
            if (missingInteractables.Count == 0 && _danglingSpawners.Count == 0 && missingDialogues.Count == 0
                && fishing == null && ore == null && standing == null)
                return null;

            var parts = new List<string>();
            if (standing != null) parts.Add(standing);
            if (fishing != null) parts.Add(fishing);
            if (ore != null) parts.Add(ore);
            if (missingInteractables.Count > 0)
                parts.Add($"{_content.Interactables.Count} placement(s) in this world name "
                    + $"{missingInteractables.Count} definition(s) this build does not have: "
                    + string.Join(", ", missingInteractables) + ". Those objects will do nothing.");
            if (_danglingSpawners.Count > 0)
                parts.Add($"{_danglingSpawners.Count} entity spawner(s) name definition(s) this "
                    + "build does not have: " + string.Join(", ", _danglingSpawners) + ". Those spawners produce nothing.");
            if (missingDialogues.Count > 0)
                parts.Add($"{missingDialogues.Count} entity definition(s) name dialogue(s) this "
                    + "build does not have: " + string.Join(", ", missingDialogues) + ". Those NPCs cannot be talked to.");
            // All findings are joined into one message that ends with the same instruction.
            return string.Join(" ", parts) + " Re-bake content.";
        }

        public World World { get { return _world; } }

        public int PeerCount { get { return _peers.Count; } }
        public EntityWorld Entities { get { return _entities; } }
        public PartyTable Parties { get { return _parties; } }
        public GroundItemWorld GroundItems { get { return _groundItems; } }

        public bool DebugCommands { get; }

        /// <summary>
        /// Where a new character is placed: at the respawn point, standing on the floor.
        /// </summary>
        CharacterState StandAtSpawn(ushort yaw)
        {
            var p = RespawnPoint;
            // The spawn point's own height is passed as the reference for finding the floor below
            // it.
            return CharacterState.Spawn(new Vector3(p.X, _world.Collision.SupportHeightAt(p.X, p.Z, p.Y), p.Z), yaw, true);
        }

        /// <summary>
        /// Pumps transport events (connects, disconnects, input) and then runs the
        /// simulation for however much wall time has accumulated, in fixed steps.
        /// Call once per main-loop iteration with elapsed seconds.
        /// </summary>
        public void Update(double elapsedSeconds)
        {
            // 1. Drain network events into per-peer input queues. They are tagged
            //    with the upcoming tick, not applied here.
            while (_transport.TryDequeueEvent(out var ev))
            {
                switch (ev.Type)
                {
                    case ServerEventType.PeerConnected:
                        OnPeerConnected(ev.PeerId, ev.Name);
                        break;
                    case ServerEventType.PeerDisconnected:
                        OnPeerDisconnected(ev.PeerId);
                        break;
                    case ServerEventType.Input:
                        // Input from a peer that is not yet live, or is gone, is discarded.
                        if (_peers.TryGetValue(ev.PeerId, out var peer))
                        {
                            var cmds = ev.Input.Commands;
                            // A message with no command array carries nothing to apply.
                            if (cmds is null) break;
                            for (int i = 0; i < cmds.Length; i++)
                                _world.SubmitInput(peer.CharacterId, in cmds[i]);
                        }
                        break;
                    case ServerEventType.Chat:
                        OnChat(ev.PeerId, ev.Text, ev.Channel, ev.TargetId);
                        break;
                    case ServerEventType.PartyAction:
                        OnPartyAction(ev.PeerId, in ev.PartyAction);
                        break;
                    case ServerEventType.SkillsRequest:
                        OnSkillsRequest(ev.PeerId, ev.SkillsRequest.CharacterId);
                        break;
                    case ServerEventType.Interact:
                        OnInteract(ev.PeerId, in ev.Interact.Target, ev.Interact.Option);
                        break;
                    case ServerEventType.UseItem:
                        OnUseItem(ev.PeerId, ev.UseItem.FromSlot, ev.UseItem.OnSlot);
                        break;
                    case ServerEventType.Equip:
                        OnEquip(ev.PeerId, ev.Equip.BagSlot);
                        break;
                    case ServerEventType.Unequip:
                        OnUnequip(ev.PeerId, ev.Unequip.Slot);
                        break;
                    case ServerEventType.DialogueChoose:
                        OnDialogueChoose(ev.PeerId, ev.DialogueChoose.NodeId, ev.DialogueChoose.OptionId);
                        break;
                    case ServerEventType.DropItem:
                        OnDropItem(ev.PeerId, ev.DropItem.BagSlot);
                        break;
                    case ServerEventType.EatItem:
                        OnEatItem(ev.PeerId, ev.EatItem.BagSlot);
                        break;
                    case ServerEventType.ReadItem:
                        OnReadItem(ev.PeerId, ev.ReadItem.BagSlot);
                        break;
                    case ServerEventType.Emote:
                        OnEmote(ev.PeerId, ev.Emote.Emote);
                        break;
                    case ServerEventType.LevelUp:
                        OnLevelUp(ev.PeerId, ev.LevelUp.Skill, ev.LevelUp.Level);
                        break;
                    case ServerEventType.MoveItem:
                        OnMoveItem(ev.PeerId, ev.MoveItem.FromSlot, ev.MoveItem.ToSlot);
                        break;
                    case ServerEventType.ActivateAbility:
                        OnActivateAbility(ev.PeerId, ev.ActivateAbility.AbilityId, in ev.ActivateAbility.Target, ev.ActivateAbility.GroundX, ev.ActivateAbility.GroundZ);
                        break;
                    case ServerEventType.ShopBuy:
                        OnShopBuy(ev.PeerId, ev.ShopBuy.ItemId);
                        break;
                    case ServerEventType.ShopSell:
                        OnShopSell(ev.PeerId, ev.ShopSell.BagSlot);
                        break;
                    case ServerEventType.ShopClose:
                        OnShopClose(ev.PeerId);
                        break;
                    case ServerEventType.Craft:
                        OnCraft(ev.PeerId, ev.Craft.RecipeId, ev.Craft.Count);
                        break;
                    case ServerEventType.CraftClose:
                        OnCraftClose(ev.PeerId);
                        break;
                    case ServerEventType.SetPiece:
                        OnSetPiece(ev.PeerId, ev.SetPiece.Slot, ev.SetPiece.PieceId);
                        break;
                    case ServerEventType.SetSkinTone:
                        OnSetSkinTone(ev.PeerId, ev.SetSkinTone.Tone);
                        break;
                    case ServerEventType.SetHairTone:
                        OnSetHairTone(ev.PeerId, ev.SetHairTone.Tone);
                        break;
                    case ServerEventType.SetBodyType:
                        OnSetBodyType(ev.PeerId, ev.SetBodyType.Body);
                        break;
                    case ServerEventType.WardrobeClose:
                        OnWardrobeClose(ev.PeerId);
                        break;
                    case ServerEventType.SetStationPart:
                        OnSetStationPart(ev.PeerId, ev.SetStationPart.Slot, ev.SetStationPart.PartId);
                        break;
                    case ServerEventType.OutfitterClose:
                        OnOutfitterClose(ev.PeerId);
                        break;
                    case ServerEventType.BankDeposit:
                        OnBankDeposit(ev.PeerId, ev.BankDeposit.BagSlot, ev.BankDeposit.Quantity);
                        break;
                    case ServerEventType.BankWithdraw:
                        OnBankWithdraw(ev.PeerId, ev.BankWithdraw.BankSlot, ev.BankWithdraw.Quantity);
                        break;
                    case ServerEventType.BankClose:
                        OnBankClose(ev.PeerId);
                        break;
                    case ServerEventType.BankDepositBag:
                        OnBankDepositBag(ev.PeerId);
                        break;
                    case ServerEventType.BankDepositWorn:
                        OnBankDepositWorn(ev.PeerId);
                        break;
                    case ServerEventType.QuestRewind:
                        OnQuestRewind(ev.PeerId, in ev.QuestRewind);
                        break;
                    case ServerEventType.PutDown:
                        OnPutDown(ev.PeerId);
                        break;
                    case ServerEventType.FishingCast:
                        OnFishCast(ev.PeerId);
                        break;
                    case ServerEventType.StationTake:
                        OnStationTake(ev.PeerId, ev.StationTake.Slot, ev.StationTake.Quantity);
                        break;
                    case ServerEventType.StationStorageClose:
                        OnStationStorageClose(ev.PeerId);
                        break;
                    case ServerEventType.TradeAction:
                        OnTradeAction(ev.PeerId, in ev.TradeAction);
                        break;
                    case ServerEventType.TradeOffer:
                        OnTradeOffer(ev.PeerId, ev.TradeOffer.BagSlot, ev.TradeOffer.Quantity);
                        break;
                    case ServerEventType.TradeRetract:
                        OnTradeRetract(ev.PeerId, ev.TradeRetract.BagSlot);
                        break;
                }
            }

            // Check-outs finished before this frame's steps join now, so their first snapshot
            // comes from this frame.
            DrainStoreCompletions();

            // 2. Fixed-step integration. Cap the number of steps per call so a long
            //    stall (debugger, window drag) doesn't trigger a spiral of death.
            _accumulator += elapsedSeconds;
            // Wall time beyond the cap is discarded, not deferred, so after a long stall the
            // simulation falls behind wall time for good rather than racing to catch up.
            if (_accumulator > MaxCatchUpSeconds) _accumulator = MaxCatchUpSeconds;

            // This count is taken once, after the cap, and counts down one per step. Example: with
            // 0.27 s accumulated it is 5, and after each step's decrement it reads 4, 3, 2, 1, 0,
            // so only the last three steps snapshot. Float rounding can let the loop run once more
            // than counted; the count then goes negative and that step still snapshots.
            int steps = (int)(_accumulator / SimConstants.TickDelta);
            while (_accumulator >= SimConstants.TickDelta)
            {
                // Fall speeds are recorded before the world steps, so fall damage can compare them
                // with the landing that follows.
                RecordFallSpeeds();
                _world.Step();
                StepFallDamage();
                StepFatigue();
                _entities.Step(_world);
                _groundItems.Step(_world.Tick);
                StepInteractions();
                StepDialogues();
                StepShops();
                StepWardrobes();
                StepOutfitters();
                StepBanks();
                StepCrafting();
                StepTrades();
                StepTradeRequests();
                StepFishingSessions();
                StepStationStorages();
                StepStations();
                StepFishingSpots();
                StepOreFields();
                UpdateRoamAttractions();
                StepHaulEvents();
                StepQuestSpawns();
                StepBlessingTouch();
                StepCasts();
                StepGroundEffects();
                StepLeaps();
                StepBleeds();
                StepChannels();
                StepPendingBlows();
                StepCombat();
                StepEntityBolts();
                StepImpacts();
                StepSustained();
                StepEntityAttacks();
                BroadcastInterruptions();
                StepResources();
                StepHealthRegen();
                StepCampChests();
                UpdateEntityVisibility();
                UpdateGroundItemVisibility();
                // The subtraction uses the same float step as the count, keeping the loop and the
                // count in step with each other.
                _accumulator -= SimConstants.TickDelta;
                steps--;

                // Snapshot only the last couple of steps of a big catch-up batch; the
                // client keeps several frames buffered and interpolates from those.
                if (steps < 3)
                {
                    var snap = _world.CreateSnapshot();
                    foreach (var kvp in _peers)
                    {
                        // The visibility filter is a property of who is being
                        // sent to, which is why this loop exists at all: everything
                        // above it is shared state, this is the first per-peer
                        // thing that happens to a snapshot.
                        snap.Entities = CreateEntitySnapshotFor(kvp.Value);
                        // The backlog is clamped to 255 because it travels as a byte.
                        snap.InputBacklog = (byte)Math.Min(255, _world.InputBacklogOf(kvp.Value.CharacterId));
                        _transport.SendSnapshot(kvp.Key, in snap);
                    }
                }
            }

            // 3. Periodically write characters back to disk.
            TellFeedbackPoints();

            // At 0.05 s per step, 200 ticks is a periodic flush every 10 seconds of simulated
            // time.
            if (_world.Tick - _lastFlushTick >= (uint)FlushIntervalTicks)
            {
                _lastFlushTick = _world.Tick;
                FlushAll();

                // Async stores complete the previous cycle's flushes here.
                DrainStoreCompletions();
            }
        }

        /// <summary>
        /// Applies whatever the store has finished since the last call, in the order
        /// it finished. This is the only place those completions turn into simulation
        /// state, and it always runs on the main thread.
        /// </summary>
        void DrainStoreCompletions()
        {
            while (_asyncStore.TryDequeueCompletion(out var completion))
            {
                switch (completion.Kind)
                {
                    case StoreCompletionKind.CheckOut:
                        FinishCheckOut(in completion);
                        break;
                    case StoreCompletionKind.Flush:
                        // Only a Banned result acts here. A flush whose character has already left
                        // finds no peer and is ignored.
                        if (completion.Flush == FlushResult.Banned
                            && _peersByCharacter.TryGetValue(completion.CharacterId, out var peer))
                            EvictPeer(peer.PeerId, RefusalReason.Banned);
                        break;
                }
            }
        }

        public int PendingCheckOutCount { get { return _pendingCheckOuts.Count; } }

        /// <summary>
        /// Checks every connected character back into the store and empties the host.
        /// </summary>
        public void Shutdown()
        {
            // Completions are applied first so finished check-outs are not lost. Any check-outs
            // still pending afterwards are simply forgotten.
            DrainStoreCompletions();
            foreach (var kvp in _peers)
            {
                // Shutdown saves synchronously through the plain store, so each write has finished
                // before the next character is removed.
                Save(kvp.Value, true);
                _world.RemoveCharacter(kvp.Value.CharacterId);
            }
            _peers.Clear();
            _peersByCharacter.Clear();
            _pendingCheckOuts.Clear();
            _checkOutTokensByPeer.Clear();
        }

        void FlushAll()
        {
            foreach (var kvp in _peers)
                BeginFlush(kvp.Value);
        }

        /// <summary>
        /// Drops a peer the way the operator did: a plain disconnect, then the
        /// reason. Used when a store finding the same thing forty minutes in
        /// needs to look like it happened at the door.
        /// </summary>
        void EvictPeer(int peerId, RefusalReason reason)
        {
            // Presence is torn down first, so the character is checked back in before the
            // transport drops the connection with the reason.
            OnPeerDisconnected(peerId);
            _transport.Disconnect(peerId, reason);
        }

        /// <inheritdoc cref="ICharacterStore.RoleOf"/>
        public UserRole RoleOf(int characterId) => _store.RoleOf(characterId);

        /// <summary>
        /// <paramref name="checkIn"/> also writes the claim back as free; without it
        /// the record is only flushed.
        /// </summary>
        FlushResult Save(Peer peer, bool checkIn)
        {
            // If the character is no longer in the world there is nothing current to write, and
            // the store is not touched.
            if (!RefreshRecord(peer)) return FlushResult.NotOwned;
            // A check-in writes the record as it stands. The health resolution below is applied
            // only on a plain flush.
            if (checkIn) { _store.CheckIn(peer.CharacterId, peer.Record); return FlushResult.Saved; }
            ResolveHealthForStorage(peer);
            return _store.Flush(peer.CharacterId, peer.Record);
        }

        /// <summary>
        /// Fire-and-forget flush for the periodic cycle. On an async store the file
        /// write happens off the main thread; the outcome arrives as a completion.
        /// </summary>
        void BeginFlush(Peer peer)
        {
            // This mirrors Save without check-in, except that the outcome arrives later as a
            // completion instead of being returned.
            if (!RefreshRecord(peer)) return;
            ResolveHealthForStorage(peer);
            _asyncStore.BeginFlush(peer.CharacterId, peer.Record);
        }

        void BeginCheckIn(Peer peer)
        {
            if (!RefreshRecord(peer)) return;
            _asyncStore.BeginCheckIn(peer.CharacterId, peer.Record);
        }

        /// <summary>
        /// Pulls the character's state out of the world and into the record, so that anything
        /// reading the record (the periodic flush, the eventual logout save) sees where the
        /// character is actually standing rather than where they last warped.
        /// </summary>
        bool RefreshRecord(Peer peer)
        {
            // The world's state is authoritative; the record only mirrors it after this call.
            if (!_world.TryGetState(peer.CharacterId, out var state)) return false;
            peer.Record.State = state;
            return true;
        }

        void OnPeerConnected(int peerId, string name)
        {
            // A peer id counts as present both when it is live and when its
            // check-out is still in flight.
            if (_peers.ContainsKey(peerId) || _checkOutTokensByPeer.ContainsKey(peerId)) return;

            // Tokens only increase, so a late answer for a departed peer can never match a newer
            // check-out.
            var token = _nextCheckOutToken++;
            // A null name is stored and sent to the store as an empty string.
            _pendingCheckOuts.Add(token, new PendingCheckOut { PeerId = peerId, Name = name ?? string.Empty });
            _checkOutTokensByPeer.Add(peerId, token);
            _asyncStore.BeginCheckOut(token, name ?? string.Empty);
        }

        /// <summary>
        /// The host half of the check-out commit phase. Every failure mode
        /// lands here as a disconnect instead of throwing into the frame
        /// loop - and the disconnect carries the reason, so a member who got
        /// this far can act on it rather than guess.
        /// </summary>
        void FinishCheckOut(in StoreCompletion completion)
        {
            var result = completion.CheckOut;
            var characterId = completion.CharacterId;
            var record = completion.Record;

            // A missing token means the peer disconnected while the store was working; the
            // disconnect already removed the pending record.
            if (!_pendingCheckOuts.Remove(completion.Token, out var pending))
            {
                // The peer left while the store was working. If the store had
                // it checked out, take claim back before anyone forgets.
                if (result == CheckOutResult.Ok) _asyncStore.BeginCheckIn(characterId, record);
                return;
            }

            var peerId = pending.PeerId;
            var name = pending.Name;
            // From here the peer is no longer in flight. Every return below disconnects it, and
            // nothing stays pending.
            _checkOutTokensByPeer.Remove(peerId);

            if (result != CheckOutResult.Ok)
            {
                _transport.Disconnect(peerId, result == CheckOutResult.Banned
                    ? RefusalReason.Banned
                    : RefusalReason.CharacterBusy);
                return;
            }
            // A character already simulated, for example one held by another peer, is refused
            // rather than added twice.
            if (_world.TryGetState(characterId, out _))
            {
                _transport.Disconnect(peerId, RefusalReason.AlreadyInWorld);
                return;
            }

            if (CharacterState.IsUnplaced(in record.State.Position))
            {
                // An unplaced character keeps only its saved facing and is stood at the respawn
                // point.
                record.State = StandAtSpawn(record.State.Yaw);
            }
            else
            {
                // A saved position is kept horizontally but dropped onto the floor found beneath
                // it. Velocity is zeroed and the character marked grounded, so a character saved
                // mid-fall or mid-jump resumes standing still rather than carrying the old motion.
                record.State.Position = new Vector3(record.State.Position.X, _world.Collision.SupportHeightAt(record.State.Position.X, record.State.Position.Z, record.State.Position.Y), record.State.Position.Z);
                record.State.Velocity = Vector3.Zero;
                record.State.OnGround = true;
            }

            _world.AddCharacter(characterId, in record.State);

            // Every rate-limit clock starts at the current tick, so a fresh peer has its full
            // burst available.
            var peer = new Peer
            {
                PeerId = peerId,
                CharacterId = characterId,
                Name = PlayerText.SanitizeName(name),
                Record = record,
                ChatPaidThrough = _world.Tick,
                InspectPaidThrough = _world.Tick,
                InvitePaidThrough = _world.Tick,
                InteractPaidThrough = _world.Tick,
                UseItemPaidThrough = _world.Tick,
                EquipPaidThrough = _world.Tick,
                DropPaidThrough = _world.Tick,
                EatPaidThrough = _world.Tick,
                ReadPaidThrough = _world.Tick,
                EmotePaidThrough = _world.Tick,
                LevelUpPaidThrough = _world.Tick,
                AppearancePaidThrough = _world.Tick,
                OutfitterPaidThrough = _world.Tick,
            };
            SeedLevelsShown(peer);
            // The two peer maps are always added to and removed from together, so a character id
            // lookup and a peer id lookup agree.
            _peers.Add(peerId, peer);
            _peersByCharacter.Add(characterId, peer);
            // Mana is not carried in the record here; it starts full at the maximum the
            // character's skills allow.
            peer.Mana.Fill(CombatRules.MaxManaFor(peer.Skills));
            _logger.InfoFields("player.connected", new WorldLogField("characterId", peer.CharacterId.ToString()), new WorldLogField("name", peer.Name));

            _transport.SendWelcome(peerId, new WelcomeMessage
            {
                ProtocolVersion = 58,
                CharacterId = characterId,
                Tick = _world.Tick,
                State = record.State,
                ContentHash = _content.ContentHash,
                TuningHash = SimConstants.TuningHash,
            });
            _transport.SendSkills(peerId, BuildSkills(peer));
            SendInventoryAndEquipment(peer);
            RepairQuestLog(peer);
            SendQuestLog(peer);
            NoteHeldCollectibles(peer, true);
            SendCollection(peer);
            SendPlayerHealth(peer);
            SendMana(peer);
            SendFeedbackPoints(peer);
            SendEntitySet(peer);
            SendGroundItemSet(peer);
            SendAppearanceSet(peer);
            if (!peer.Record.Appearance.IsDefault) BroadcastAppearance(peer);
            SendFishingPoseSet(peer);
            SendGatherPoseSet(peer);
            SendVeinSet(peer);
            // The roster goes to everyone, including the newcomer, after the newcomer's own state
            // has been sent.
            BroadcastRoster();
        }

        void OnPeerDisconnected(int peerId)
        {
            // A disconnect while the store is still deciding: the answer will find
            // no peer and return a checked-out claim, or owe nothing. Either way
            // there is no presence to drop and no record to save yet.
            if (_checkOutTokensByPeer.Remove(peerId, out var token))
            {
                _pendingCheckOuts.Remove(token);
                return;
            }

            if (!_peers.TryGetValue(peerId, out var peer)) return;

            _logger.InfoFields("player.disconnected", new WorldLogField("characterId", peer.CharacterId.ToString()), new WorldLogField("name", peer.Name));
            // Removed from both maps first, so nothing later in this teardown, or a completion
            // drained afterwards, finds the peer again.
            _peers.Remove(peerId);
            _peersByCharacter.Remove(peer.CharacterId);
            EndQuestSpawnsOf(peer);
            LeaveParty(peer.CharacterId);
            CancelTrade(peer.CharacterId, TradeEnd.Cancelled, TradeEnd.None);
            EndHaulEvent(peer);
            // Off the main thread when the store supports it: disconnecting is
            // a burst of exactly the I/O the throttling exists to spread out,
            // and it costs nothing to queue since the disk is about to be
            // written anyway. A synchronous store answers inline.
            BeginCheckIn(peer);

            // The character leaves the world only after its state has been copied into the record.
            _world.RemoveCharacter(peer.CharacterId);
            BroadcastRoster();
        }

        /// <summary>
        /// How often a peer's rate-limited messages actually go out, given how many
        /// it can be charged at once. Each message spends <paramref name="costTicks"/>
        /// of credit; once that credit would pass the burst window the rest are
        /// dropped until enough ticks have gone by.
        ///
        /// A sustained rate higher than 1/<paramref name="costTicks"/> therefore cannot
        /// be reached by sending faster: the excess is refused rather than queued,
        /// because a queue is just a slower flood. The first messages always fit.
        /// </summary>
        bool TrySpendCredit(ref uint paidThrough, int costTicks, int burst)
        {
            var now = _world.Tick;
            // Credit unused in the past is not banked: an idle peer restarts from the current
            // tick, so idling never buys more than one burst.
            if (paidThrough < now) paidThrough = now;
            // The widening to long keeps the sum from wrapping as a uint near the top of the tick
            // range. The check runs before the charge, so burst + 1 messages fit at once. Example:
            // cost 10, burst 3, tick 100. Sends go through with paidThrough at 100, 110, 120 and
            // 130. The next is refused at 140 > 130, and after that one send gets through every 10
            // ticks.
            if (paidThrough > (long)now + burst * costTicks) return false;
            paidThrough += (uint)costTicks;
            return true;
        }

        void BroadcastRoster()
        {
            // The roster array is sized from the live map, so in-flight check-outs never appear on
            // it.
            var entries = new RosterEntry[_peers.Count];
            int i = 0;
            foreach (var kvp in _peers)
                entries[i++] = new RosterEntry { CharacterId = kvp.Value.CharacterId, Name = kvp.Value.Name };
            _transport.BroadcastRoster(new RosterMessage { Entries = entries });
        }
    }
}
