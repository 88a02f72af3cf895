/*
 * Runs the client half of a networked character simulation. Update waits for the server's welcome
 * and checks it; after that it turns the held input into fixed-step commands, sends them and
 * applies them to a locally predicted body. PollSnapshots drains the transport into capped
 * per-type queues, two tables and a tick-ordered snapshot history. Once the welcome is accepted,
 * it also reconciles the prediction against the newest snapshot and adjusts the command clock's
 * pace from the backlog the server reports. Render queries blend the local body between its last
 * two predicted steps, and other characters and entities between the two history snapshots around
 * a remote clock that trails the newest tick. UI code reads the queues through the TryDequeue
 * methods, and player actions go straight to the transport.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Owns one transport and one content set for its whole life, both fixed in the constructor.
/// Outgoing actions pass to the transport unchanged, except that chat text is sanitised first.
/// </summary>
public sealed class WorldClient
{
    private readonly IClientTransport _transport;
    private readonly WorldContent _content;
    /// <summary>
    /// A null defs argument is replaced by ContentDefs.Empty, so _defs itself is never null.
    /// </summary>
    private readonly ContentDefs _defs;
    /// <summary>
    /// Created on the first read of Unlocks and reused after that.
    /// </summary>
    private SkillUnlocks? _unlocks;
    /// <summary>
    /// Set once a welcome passes CheckWelcome. It gates prediction, reconciliation, backlog pacing
    /// and local rendering.
    /// </summary>
    private bool _ready;
    private int _characterId;
    /// <summary>
    /// Unconsumed simulated time in seconds, already scaled by _clockScale. After each Update it is
    /// below one tick delta, and TryGetLocalRenderState uses its fraction of a tick as the blend
    /// factor.
    /// </summary>
    private double _accumulator;
    /// <summary>
    /// Held input from SetMoveInput, SetYaw and SetPitch. Every fixed step copies the current
    /// values into its command, so one setting applies to each step until it is changed.
    /// </summary>
    private float _moveX;
    private float _moveZ;
    private float _yawRadians;
    private float _pitchRadians;
    /// <summary>
    /// Set by LatchJump and cleared as soon as one command carries the jump.
    /// </summary>
    private bool _jumpLatched;
    private bool _ascendHeld;
    private bool _descendHeld;
    /// <summary>
    /// The predicted body before and after the latest fixed step. Rendering blends between the two,
    /// so they must move together: Update shifts current into previous before each step.
    /// </summary>
    private CharacterState _predictedPrevious;
    private CharacterState _predictedCurrent;
    /// <summary>
    /// Locally predicted fatigue, reset to 0 on the welcome and advanced once per fixed step.
    /// </summary>
    private int _fatigueTicks;
    private const int MaxPendingInputs = 256; // ~12.8 s of 20 Hz input; enough to absorb one very bad snapshot without growing forever.
    /// <summary>
    /// How many of the three _recentInputs slots are filled. It rises from 0 to 3 over the first
    /// three commands and stays at 3 after that.
    /// </summary>
    private int _recentInputCount;
    /// <summary>A sped-up clock returns to normal once the server reports at least this many queued command frames.</summary>
    public const int PacingHoldMinBacklog = 1;
    /// <summary>Backlogs above this count as high; a slowed clock returns to normal once the backlog is back at or below it.</summary>
    public const int PacingHoldMaxBacklog = 2;
    /// <summary>How far the clock scale moves away from 1 when pacing steps in.</summary>
    public const double PacingRate = 0.05;
    /// <summary>Consecutive snapshots with a high (or empty) backlog before the clock is slowed (or sped up).</summary>
    public const int PacingPatienceSnapshots = 10;
    /// <summary>
    /// Counts of consecutive observed backlogs that were above PacingHoldMaxBacklog, or exactly
    /// zero. Each kind resets the other, and a backlog of 1 or 2 resets both.
    /// </summary>
    private int _backlogHighStreak;
    private int _backlogStarvedStreak;
    /// <summary>
    /// History holds at most this many snapshots; adding one past the cap drops the oldest.
    /// </summary>
    private const int MaxHistory = 64;
    /// <summary>
    /// Caps for the message queues. When a queue is full, its oldest message is dequeued before the
    /// new one is added, so a slow reader sees the newest messages.
    /// </summary>
    private const int MaxQueuedChat = 64;
    private const int MaxQueuedParties = 16;
    private const int MaxQueuedPartyInvites = 8;
    private const int MaxQueuedSkills = 16;
    private const int MaxQueuedQuestLogs = 8;
    private const int MaxQueuedCollections = 8;
    private const int MaxQueuedXpGains = 64;
    private const int MaxQueuedInteractions = 16;
    private const int MaxQueuedDialogues = 8;
    private const int MaxQueuedShops = 8;
    private const int MaxQueuedCraftings = 8;
    private const int MaxQueuedWardrobes = 4;
    private const int MaxQueuedBanks = 4;
    private const int MaxQueuedTrades = 8;
    private const int MaxQueuedTradeRequests = 4;
    private const int MaxQueuedFishings = 8;
    private const int MaxQueuedStationStorages = 4;
    private const int MaxQueuedCarried = 2;
    private const int MaxQueuedBlessings = 2;
    private const int MaxQueuedOutfitters = 4;
    private const int MaxQueuedStationKits = 256;
    private const int MaxQueuedStationFills = 256;
    private const int MaxQueuedFishingPoses = 32;
    private const int MaxQueuedGatherPoses = 32;
    private const int MaxQueuedFishes = 128;
    private const int MaxQueuedAppearances = 64;
    private const int MaxQueuedInventories = 4;
    private const int MaxQueuedEquipment = 4;
    private const int MaxQueuedSwings = 64;
    private const int MaxQueuedEntitySwings = 16;
    private const int MaxQueuedEntityStrikes = 16;
    private const int MaxQueuedEntityImpacts = 16;
    private const int MaxQueuedCampClears = 8;
    private const int MaxQueuedPlayerCasts = 16;
    private const int MaxQueuedGroundEffects = 16;
    private const int MaxQueuedAbilityStrikes = 16;
    private const int MaxQueuedPlayerEmotes = 32;
    private const int MaxQueuedPlayerLevelUps = 32;
    /// <summary>
    /// Only the newest server-imposed facing, in wire yaw units. _hasPendingFacing marks whether it
    /// is still unread.
    /// </summary>
    private ushort _pendingFacing;
    private bool _hasPendingFacing;
    /// <summary>
    /// One cap shared by the entity spawn, despawn and health queues; each queue applies it
    /// separately.
    /// </summary>
    private const int MaxQueuedEntityChurn = 64;
    /// <summary>
    /// One cap shared by the ground item spawn and despawn queues; each queue applies it
    /// separately.
    /// </summary>
    private const int MaxQueuedGroundItemChurn = 64;
    /// <summary>
    /// The remote clock snaps to its target whenever the gap grows past this many ticks, as a last resort for a genuinely lost stretch of packets. A snap, when it happens, is itself a hitch; it should be rare.
    /// </summary>
    private const double RemoteClockSnapThresholdTicks = 5.0;
    /// <summary>
    /// Remote render clock in tick units, trailing the newest snapshot by two ticks. NaN until the first snapshot arrives.
    /// </summary>
    private double _remoteClockTicks = double.NaN;

    /// <summary>
    /// Overwritten by each feedback-points message, so only the last one in a poll counts. It is
    /// reset to 0 when the welcome is accepted.
    /// </summary>
    public int FeedbackPoints { get; private set; }
    /// <summary>
    /// The command built by the most recent fixed step.
    /// </summary>
    public InputCommand LatestInput { get; private set; }
    /// <summary>
    /// Each TryDequeue method hands out one queued message, oldest first. On an empty queue it
    /// returns false with a default message.
    /// </summary>
    public bool TryDequeuePlayerMana(out PlayerManaMessage message) { if (_playerMana.Count > 0) { message = _playerMana.Dequeue(); return true; } message = default; return false; }
    public bool TryDequeuePlayerEnergy(out PlayerEnergyMessage message) { if (_playerEnergy.Count > 0) { message = _playerEnergy.Dequeue(); return true; } message = default; return false; }
    /// <summary>
    /// Starts at 1 and rises by one per command. Reconcile drops pending commands from the front
    /// while their sequence is at or below the server's last applied one, which relies on this
    /// strict order.
    /// </summary>
    private uint _nextSequence = 1;
    /// <summary>
    /// Commands sent but not yet confirmed, oldest first. Reconcile replays them on top of each
    /// confirmed state.
    /// </summary>
    private readonly List<InputCommand> _pendingInputs = new();
    /// <summary>
    /// The last three commands sent, oldest first. Every input message carries all of them, so a single lost datagram
    /// does not lose a command.
    /// </summary>
    private readonly InputCommand[] _recentInputs = new InputCommand[3];
    /// <summary>The backlog the server reported with the newest snapshot applied: how many command frames it
    /// had left to run when it read that tick. -1 until a snapshot arrives. The command-frame loop reads it to pace
    /// against the server; see <see cref="PacingHoldMinBacklog"/>.</summary>
    private int _inputBacklog = -1;
    /// <summary>The command-frame loop's pacing factor: 1 normally, moved by <see cref="PacingRate"/> either way while
    /// the server's backlog is out of band.</summary>
    private double _clockScale = 1.0;
    /// <summary>
    /// Accepted snapshots in strictly rising tick order, because PollSnapshots skips any tick that
    /// is not newer than the last one held.
    /// </summary>
    private readonly List<SnapshotMessage> _history = new();
    /// <summary>
    /// Maps character id to name. Each roster message rebuilds it from scratch.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();
    private readonly Queue<ChatMessage> _chat = new();
    private readonly Queue<PartyMessage> _parties = new();
    private readonly Queue<PartyInviteMessage> _partyInvites = new();
    private readonly Queue<SkillsMessage> _skills = new();
    private readonly Queue<QuestLogMessage> _questLogs = new();
    private readonly Queue<CollectionMessage> _collections = new();
    private readonly Queue<XpGainMessage> _xpGains = new();
    private readonly Queue<InteractionMessage> _interactions = new();
    private readonly Queue<DialogueMessage> _dialogues = new();
    private readonly Queue<ShopMessage> _shops = new();
    private readonly Queue<CraftingMessage> _craftings = new();
    private readonly Queue<WardrobeMessage> _wardrobes = new();
    private readonly Queue<BankMessage> _banks = new();
    private readonly Queue<TradeMessage> _trades = new();
    private readonly Queue<TradeRequestMessage> _tradeRequests = new();
    private readonly Queue<FishingMessage> _fishings = new();
    private readonly Queue<StationStorageMessage> _stationStorages = new();
    private readonly Queue<CarriedMessage> _carried = new();
    private readonly Queue<BlessingMessage> _blessings = new();
    private readonly Queue<OutfitterMessage> _outfitters = new();
    private readonly Queue<StationKitMessage> _stationKits = new();
    private readonly Queue<StationFillMessage> _stationFills = new();
    private readonly Queue<FishingPoseMessage> _fishingPoses = new();
    private readonly Queue<GatherPoseMessage> _gatherPoses = new();
    private readonly Queue<FishMessage> _fishes = new();
    private readonly Queue<AppearanceMessage> _appearances = new();
    private readonly Queue<InventoryMessage> _inventories = new();
    private readonly Queue<EquipmentMessage> _equipment = new();
    private readonly Queue<EntitySpawnMessage> _entitySpawns = new();
    private readonly Queue<EntityDespawnMessage> _entityDespawns = new();
    private readonly Queue<EntityHealthMessage> _entityHealth = new();
    private readonly Queue<CombatMessage> _combat = new();
    private readonly Queue<SwingMessage> _swings = new();
    private readonly Queue<EntitySwingMessage> _entitySwings = new();
    private readonly Queue<EntityStrikeMessage> _entityStrikes = new();
    private readonly Queue<EntityImpactMessage> _entityImpacts = new();
    private readonly Queue<CampClearedMessage> _campClears = new();
    private readonly Queue<PlayerCastMessage> _playerCasts = new();
    private readonly Queue<GroundEffectMessage> _groundEffects = new();
    private readonly Queue<AbilityStrikeMessage> _abilityStrikes = new();
    private readonly Queue<PlayerEmoteMessage> _playerEmotes = new();
    private readonly Queue<PlayerLevelUpMessage> _playerLevelUps = new();
    private readonly Queue<PlayerHealthMessage> _playerHealth = new();
    /// <summary>
    /// Channels and Veins are tables that their messages update in place, rather than queues.
    /// </summary>
    public ChannelTable Channels { get; } = new();
    public VeinTable Veins { get; } = new();
    private readonly Queue<PlayerEnergyMessage> _playerEnergy = new();
    private readonly Queue<PlayerManaMessage> _playerMana = new();
    private readonly Queue<AbilityCooldownMessage> _abilityCooldowns = new();
    private readonly Queue<NextBlowMessage> _nextBlows = new();
    private readonly Queue<GroundItemSpawnMessage> _groundItemSpawns = new();
    private readonly Queue<GroundItemDespawnMessage> _groundItemDespawns = new();

    /// <summary>
    /// Throws ArgumentNullException for a null transport or content. A null defs becomes
    /// ContentDefs.Empty.
    /// </summary>
    public WorldClient(IClientTransport transport, WorldContent content, ContentDefs? defs = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _defs = defs ?? ContentDefs.Empty;
    }

    public bool IsReady => _ready;
    public CharacterState PredictedState => _predictedCurrent;
    /// <summary>
    /// The last CheckWelcome result. A refused welcome leaves _ready false and ends that Update
    /// call early.
    /// </summary>
    public RefusalReason Mismatch { get; private set; }

    /// <summary>How the post-connect checks refused the server that greeted us - ProtocolMismatch, ContentMismatch or BuildMismatch - or None when the greeting is acceptable.</summary>
    public static RefusalReason CheckWelcome(in WelcomeMessage welcome, ulong contentHash)
    {
        // The checks run in order (protocol version, content hash, tuning hash), and the first
        // failure is the one returned. A greeting that is wrong in several ways therefore reports
        // ProtocolMismatch.
        if (welcome.ProtocolVersion != 58) return RefusalReason.ProtocolMismatch;
        if (welcome.ContentHash != contentHash) return RefusalReason.ContentMismatch;
        // Protocol version guards the wire layout and the content hash guards the catalogue, but simulation constants are
        // neither - a host built from a different tuning would speak to us happily and predict a world nobody else runs.
        if (welcome.TuningHash != SimConstants.TuningHash) return RefusalReason.BuildMismatch;
        return RefusalReason.None;
    }
    public int CharacterId => _characterId;
    public float SpawnYawRadians { get; private set; }
    /// <summary>
    /// 0 while history is empty; otherwise the newest accepted tick.
    /// </summary>
    public uint LatestServerTick => _history.Count == 0 ? 0u : _history[^1].Tick;
    /// <summary>
    /// NaN until the first snapshot arrives; from then on it is moved by AdvanceRemoteClock.
    /// </summary>
    public double RemoteRenderTick => _remoteClockTicks;
    public uint CorrectionCount { get; private set; }    // Times the server disagreed with the prediction; with a deterministic simulation this should stay at zero.

    /// <summary>
    /// Stays -1 until a snapshot is observed after the welcome, because ObserveBacklog runs only
    /// once the client is ready.
    /// </summary>
    public int InputBacklog => _inputBacklog;
    public double ClockScale => _clockScale;
    public int PendingInputCount => _pendingInputs.Count;  // How far the prediction has run ahead of the last confirmed command.
    public LinkStatistics Link => _transport.Statistics;
    /// <summary>
    /// Counts accepted snapshots only; stale and duplicate ticks are skipped before this count.
    /// </summary>
    public int SnapshotsReceived { get; private set; }
    public double SecondsSinceSnapshot { get; private set; }  // Seconds since the last accepted snapshot; large values mean the connection is stale or dropping packets.

    public float SnapshotLossShare // Share of the ticks spanned by the snapshot history for which no snapshot arrived.
    {
        get
        {
            // The span counts ticks inclusively from the oldest history entry to the newest.
            // Example: 60 snapshots spanning ticks 100 to 163 give 64 ticks and a share of 1 -
            // 60/64 = 0.0625. With fewer than two snapshots there is no span, so the share is 0.
            if (_history.Count < 2) return 0f;
            double sent = _history[^1].Tick - _history[0].Tick + 1.0;
            return (float)Math.Max(0.0, 1.0 - _history.Count / sent);
        }
    }

    public void Connect() => _transport.Connect();

    /// <summary>
    /// Only stores the values; they reach the simulation when Update builds the next command.
    /// </summary>
    public void SetMoveInput(float moveX, float moveZ)
    {
        _moveX = moveX;
        _moveZ = moveZ;
    }

    public void SetYaw(float yawRadians)
    {
        _yawRadians = yawRadians;
    }

    public void SetPitch(float pitchRadians)
    {
        _pitchRadians = pitchRadians;
    }

    public void LatchJump() => _jumpLatched = true;   // Latched rather than read live so a press between fixed steps is neither lost nor doubled.

    /// <summary>
    /// Ascend and descend are read at every fixed step, so a held button appears in each command
    /// built while it is held.
    /// </summary>
    public void SetAscend(bool held) => _ascendHeld = held;
    public void SetDescend(bool held) => _descendHeld = held;

    /// <summary>
    /// Advances client time by elapsedSeconds. It accepts the welcome if the client is not yet
    /// ready, then runs as many fixed prediction steps as the scaled accumulator allows, sending
    /// one input message per step.
    /// </summary>
    public void Update(double elapsedSeconds)
    {
        // Until the client is ready, each call only polls for the welcome. No command is built or
        // sent, and the remote clock does not advance.
        if (!_ready)
        {
            if (!_transport.TryReceiveWelcome(out WelcomeMessage welcome))
            {
                return;
            }

            // The welcome is checked against this client's content hash. On refusal, the character
            // id, predicted state and fatigue are left as they were.
            Mismatch = CheckWelcome(in welcome, _content.ContentHash);
            if (Mismatch != RefusalReason.None)
            {
                return;
            }

            _characterId = welcome.CharacterId;
            // Previous and current start equal, so the first rendered frame does not blend from a
            // default position.
            _predictedCurrent = welcome.State;
            _fatigueTicks = 0;
            _predictedPrevious = welcome.State;
            SpawnYawRadians = welcome.State.Yaw * 9.58738e-05f;   // one yaw unit: a full turn over 65536
            // The spawn yaw also seeds the held yaw, so the first commands face the way the server
            // spawned the body until SetYaw is called.
            _yawRadians = SpawnYawRadians;
            _ready = true;
            FeedbackPoints = 0;
        }

        // The remote clock runs on unscaled time; only the command accumulator below is paced by
        // _clockScale.
        AdvanceRemoteClock(elapsedSeconds);
        // Reset to 0 whenever PollSnapshots accepts a snapshot.
        SecondsSinceSnapshot += elapsedSeconds;
        // Example: at clock scale 0.95, a 0.1 s frame adds 0.095 s of simulated time, so commands
        // come slightly slower than real time.
        _accumulator += elapsedSeconds * _clockScale;
        // The cap stops a long stall from producing a burst of steps. Time beyond
        // MaxCatchUpSeconds is discarded, not deferred.
        if (_accumulator > SimConstants.MaxCatchUpSeconds)
        {
            _accumulator = SimConstants.MaxCatchUpSeconds;
        }

        // Each pass consumes one tick delta. If the tick delta were 0.05 s and the accumulator
        // held 0.12 s, two steps would run and 0.02 s would carry over to the next frame.
        while (_accumulator >= SimConstants.TickDelta)
        {
            InputButtons buttons = InputButtons.None;
            if (_jumpLatched)
            {
                buttons |= InputButtons.Jump;
            }

            if (_ascendHeld)
            {
                buttons |= InputButtons.Ascend;
            }

            if (_descendHeld)
            {
                buttons |= InputButtons.Descend;
            }

            // The sequence is read before the increment, so the first command is numbered 1.
            InputCommand command = InputCommand.Create(_nextSequence++, _moveX, _moveZ, _yawRadians, _pitchRadians, buttons);
            // Cleared after the first command, so one press puts Jump in exactly one command even
            // when several steps run in the same frame.
            _jumpLatched = false;
            LatestInput = command;

            // Once prediction runs MaxPendingInputs ahead of the last confirmation, the oldest
            // unconfirmed command is dropped to keep the list bounded, and replay then starts from
            // the next one.
            if (_pendingInputs.Count >= MaxPendingInputs)
            {
                _pendingInputs.RemoveAt(0);
            }

            _pendingInputs.Add(command);
            // Each message carries up to three of the most recent commands, through RememberSent.
            _transport.SendInput(new InputMessage { CharacterId = _characterId, Commands = RememberSent(command) });
            // The current state is shifted into previous before stepping, so rendering can blend
            // from the old state to the new one.
            _predictedPrevious = _predictedCurrent;
            // The same per-frame integration the host runs for this body, so prediction and server converge when they agree.
            _predictedCurrent = Movement.Step(_predictedCurrent, command, SimConstants.TickDelta, _content.Collision, BodySize.Player);
            // Fatigue advances by the same rule the server runs, on the state this step just predicted.
            _fatigueTicks = FatigueRules.Advance(_fatigueTicks, _content.IsWithinBounds(_predictedCurrent.Position.X, _predictedCurrent.Position.Z));

            _accumulator -= SimConstants.TickDelta;
        }
    }

    /// <summary>
    /// A whisper is refused with an exception here. Text that sanitises to nothing is silently not
    /// sent, and other channels pass target 0.
    /// </summary>
    public void SendChat(string text, ChatChannel channel)
    {
        if (channel == ChatChannel.Whisper) throw new ArgumentException("A whisper needs a target; use SendWhisper.", nameof(channel));
        string cleaned = PlayerText.SanitizeMessage(text);
        if (cleaned.Length == 0) return;
        _transport.SendChat(cleaned, channel, 0);
    }

    /// <summary>
    /// Silently drops the whisper when the sanitised text is empty or the target is 0.
    /// </summary>
    public void SendWhisper(string text, int targetId)
    {
        string cleaned = PlayerText.SanitizeMessage(text);
        if (cleaned.Length == 0 || targetId == 0) return;
        _transport.SendChat(cleaned, ChatChannel.Whisper, targetId);
    }

    /// <summary>One consent action; <paramref name="characterId"/> matters only for invitations. The reply is the board, which also says why an action had no effect.</summary>
    public void SendPartyAction(PartyAction action, int characterId = 0) => _transport.SendPartyAction(action, characterId);

    public bool TryDequeueParty(out PartyMessage message)
    {
        if (_parties.Count > 0) { message = _parties.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeuePartyInvite(out PartyInviteMessage message)
    {
        if (_partyInvites.Count > 0) { message = _partyInvites.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueChat(out ChatMessage message)
    {
        if (_chat.Count > 0) { message = _chat.Dequeue(); return true; }
        message = default;
        return false;
    }

    /// <summary>The name behind a character id, once the roster has named it; absent while unknown.</summary>
    public bool TryGetName(int characterId, out string name) => _names.TryGetValue(characterId, out name!);

    /// <summary>A console convenience: looks a character up by its roster name, ignoring case.</summary>
    public bool TryGetCharacterId(string name, out int characterId)
    {
        // characterId is 0 whenever false is returned. The query is trimmed but roster names are
        // compared as stored. If two names differ only in case, whichever the dictionary
        // enumerates first is returned.
        characterId = 0;
        if (string.IsNullOrWhiteSpace(name)) return false;
        string wanted = name.Trim();
        foreach (KeyValuePair<int, string> pair in _names)
        {
            if (string.Equals(pair.Value, wanted, StringComparison.OrdinalIgnoreCase))
            {
                characterId = pair.Key;
                return true;
            }
        }

        return false;
    }

    public void RequestSkills(int characterId) => _transport.RequestSkills(characterId);

    public bool TryDequeueSkills(out SkillsMessage message)
    {
        if (_skills.Count > 0) { message = _skills.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueQuestLog(out QuestLogMessage message)
    {
        if (_questLogs.Count > 0) { message = _questLogs.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueCollection(out CollectionMessage message)
    {
        if (_collections.Count > 0) { message = _collections.Dequeue(); return true; }
        message = default;
        return false;
    }

    /// <summary>Experience grants since the last drain, oldest first.</summary>
    public bool TryDequeueXpGain(out XpGainMessage message)
    {
        if (_xpGains.Count > 0) { message = _xpGains.Dequeue(); return true; }
        message = default;
        return false;
    }

    public InteractableSet Interactables => _content.Interactables;  // The same table the server answers from, read-only here.
    public int FatigueTicks => _fatigueTicks;   // Fatigue as predicted locally by the rule the server runs.
    /// <summary>False until the content holds world bounds.</summary>
    public bool HasWorldBounds => _content.HasBounds;

    public InteractableDefSet Defs => _defs.Interactables;   // The shared module's interaction defs: which definition a given entry id refers to.

    /// <summary>The definition behind an entry. False for entries outside the table, and for an ore field with nothing workable to offer.</summary>
    public bool TryGetPlacementDef(int placementId, out Interactable placement, out InteractableDef def)
    {
        // def is cleared first so that every false path leaves it null.
        def = null!;
        // Both the placement and its own def must exist. For any behaviour other than an ore
        // field, the placement's own def is returned as is.
        if (!_content.Interactables.TryGet(placementId, out placement) || !_defs.Interactables.TryGet(placement.DefId, out def)) return false;
        if (def.Behaviour != InteractableBehaviour.OreField) return true;   // the placement's own

        // An ore field draws the def of whatever it currently offers to work, as the vein table last reported it.
        def = null!;
        // False when the vein table reports nothing workable for this placement, or when the
        // reported def id is not in the defs.
        return Veins.TryGetWorkable(placementId, out int workableDefId) && _defs.Interactables.TryGet(workableDefId, out def);
    }

    /// <summary>
    /// Built on the first read and reused afterwards, so every later read returns the same
    /// instance.
    /// </summary>
    public SkillUnlocks Unlocks => _unlocks ??= new SkillUnlocks(_defs);
    public ItemDefSet Items => _defs.Items;
    public EntityDefSet EntityDefs => _defs.Entities;
    public DialogueDefSet Dialogues => _defs.Dialogues;
    public QuestDefSet Quests => _defs.Quests;
    public ShopDefSet Shops => _defs.Shops;
    public RecipeDefSet Recipes => _defs.Recipes;

    /// <summary>
    /// The option is recorded in LastAskedOption only for a non-empty target. An empty target is
    /// still forwarded to the transport but leaves the earlier option in place.
    /// </summary>
    public void Interact(in InteractTarget target, InteractionOption option)
    {
        if (!target.IsEmpty)
        {
            LastAskedOption = option;
        }

        _transport.Interact(in target, option);
    }

    public InteractionOption LastAskedOption { get; private set; }

    /// <summary>
    /// This overload sends ground coordinates of zero.
    /// </summary>
    public void ActivateAbility(int abilityId, in InteractTarget target) => _transport.ActivateAbility(abilityId, in target, 0f, 0f);

    public void ActivateAbility(int abilityId, in InteractTarget target, float groundX, float groundZ) => _transport.ActivateAbility(abilityId, in target, groundX, groundZ);

    public void ChooseDialogue(int nodeId, uint optionId) => _transport.ChooseDialogue(nodeId, optionId);

    public bool TryDequeueDialogue(out DialogueMessage message)
    {
        if (_dialogues.Count > 0) { message = _dialogues.Dequeue(); return true; }
        message = default;
        return false;
    }

    /// <summary>
    /// These actions forward their arguments unchanged to the transport, with no local checks.
    /// </summary>
    public void BuyFromShop(int itemId) => _transport.BuyFromShop(itemId);
    public void SellToShop(int bagSlot) => _transport.SellToShop(bagSlot);
    public void CloseShop() => _transport.CloseShop();
    public void Craft(int recipeId, int count) => _transport.Craft(recipeId, count);
    public void CloseCrafting() => _transport.CloseCrafting();
    public void SetPiece(AppearanceSlot slot, int pieceId) => _transport.SetPiece(slot, pieceId);
    public void SetSkinTone(SkinTone tone) => _transport.SetSkinTone(tone);
    public void SetHairTone(HairTone tone) => _transport.SetHairTone(tone);
    public void SetBodyType(BodyType body) => _transport.SetBodyType(body);
    public AppearancePieceDefSet Pieces => _defs.Pieces;
    public void CloseWardrobe() => _transport.CloseWardrobe();

    public bool TryDequeueWardrobe(out WardrobeMessage message)
    {
        if (_wardrobes.Count > 0) { message = _wardrobes.Dequeue(); return true; }
        message = default;
        return false;
    }

    public StationPartDefSet StationParts => _defs.StationParts;
    public void SetStationPart(StationPartSlot slot, int partId) => _transport.SetStationPart(slot, partId);
    public void CloseOutfitter() => _transport.CloseOutfitter();

    public bool TryDequeueOutfitter(out OutfitterMessage message)
    {
        if (_outfitters.Count > 0) { message = _outfitters.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueStationKit(out StationKitMessage message)
    {
        if (_stationKits.Count > 0) { message = _stationKits.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueStationFill(out StationFillMessage message)
    {
        if (_stationFills.Count > 0) { message = _stationFills.Dequeue(); return true; }
        message = default;
        return false;
    }

    public void DepositToBank(int bagSlot, int quantity) => _transport.DepositToBank(bagSlot, quantity);
    public void WithdrawFromBank(int bankSlot, int quantity) => _transport.WithdrawFromBank(bankSlot, quantity);
    public void CloseBank() => _transport.CloseBank();
    public void DepositBagToBank() => _transport.DepositBagToBank();
    public void DepositWornToBank() => _transport.DepositWornToBank();
    public void RewindQuest(int questId, uint stepId) => _transport.RewindQuest(questId, stepId);
    public void CastLine() => _transport.CastLine();
    public void PutDown() => _transport.PutDown();
    public void TakeFromStation(int slot, int quantity) => _transport.TakeFromStation(slot, quantity);
    public void CloseStationStorage() => _transport.CloseStationStorage();

    public bool TryDequeueStationStorage(out StationStorageMessage message)
    {
        if (_stationStorages.Count > 0) { message = _stationStorages.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueBlessing(out BlessingMessage message)
    {
        if (_blessings.Count > 0) { message = _blessings.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueCarried(out CarriedMessage message)
    {
        if (_carried.Count > 0) { message = _carried.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueBank(out BankMessage message)
    {
        if (_banks.Count > 0) { message = _banks.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueTrade(out TradeMessage message)
    {
        if (_trades.Count > 0) { message = _trades.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueTradeRequest(out TradeRequestMessage message)
    {
        if (_tradeRequests.Count > 0) { message = _tradeRequests.Dequeue(); return true; }
        message = default;
        return false;
    }

    public void SendTradeAction(TradeAction action, int characterId = 0) => _transport.SendTradeAction(action, characterId);
    public void OfferForTrade(int bagSlot, int quantity) => _transport.SendTradeOffer(bagSlot, quantity);
    public void RetractFromTrade(int bagSlot) => _transport.SendTradeRetract(bagSlot);

    public bool TryDequeueFishing(out FishingMessage message)
    {
        if (_fishings.Count > 0) { message = _fishings.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueFishingPose(out FishingPoseMessage message)
    {
        if (_fishingPoses.Count > 0) { message = _fishingPoses.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueGatherPose(out GatherPoseMessage message)
    {
        if (_gatherPoses.Count > 0) { message = _gatherPoses.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueFish(out FishMessage message)
    {
        if (_fishes.Count > 0) { message = _fishes.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueAppearance(out AppearanceMessage message)
    {
        if (_appearances.Count > 0) { message = _appearances.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueShop(out ShopMessage message)
    {
        if (_shops.Count > 0) { message = _shops.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueCrafting(out CraftingMessage message)
    {
        if (_craftings.Count > 0) { message = _craftings.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueInteraction(out InteractionMessage message)
    {
        if (_interactions.Count > 0) { message = _interactions.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntitySpawn(out EntitySpawnMessage message)
    {
        if (_entitySpawns.Count > 0) { message = _entitySpawns.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntityDespawn(out EntityDespawnMessage message)
    {
        if (_entityDespawns.Count > 0) { message = _entityDespawns.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntityHealth(out EntityHealthMessage message)
    {
        if (_entityHealth.Count > 0) { message = _entityHealth.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueCombat(out CombatMessage message)
    {
        if (_combat.Count > 0) { message = _combat.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueSwing(out SwingMessage message)
    {
        if (_swings.Count > 0) { message = _swings.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntitySwing(out EntitySwingMessage message)
    {
        if (_entitySwings.Count > 0) { message = _entitySwings.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntityStrike(out EntityStrikeMessage message)
    {
        if (_entityStrikes.Count > 0) { message = _entityStrikes.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueEntityImpact(out EntityImpactMessage message)
    {
        if (_entityImpacts.Count > 0) { message = _entityImpacts.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueCampCleared(out CampClearedMessage message)
    {
        if (_campClears.Count > 0) { message = _campClears.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeuePlayerCast(out PlayerCastMessage message)
    {
        if (_playerCasts.Count > 0) { message = _playerCasts.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueGroundEffect(out GroundEffectMessage message)
    {
        if (_groundEffects.Count > 0) { message = _groundEffects.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueAbilityStrike(out AbilityStrikeMessage message)
    {
        if (_abilityStrikes.Count > 0) { message = _abilityStrikes.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeuePlayerEmote(out PlayerEmoteMessage message)
    {
        if (_playerEmotes.Count > 0) { message = _playerEmotes.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeuePlayerLevelUp(out PlayerLevelUpMessage message)
    {
        if (_playerLevelUps.Count > 0) { message = _playerLevelUps.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueAbilityCooldown(out AbilityCooldownMessage message)
    {
        if (_abilityCooldowns.Count > 0) { message = _abilityCooldowns.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueNextBlow(out NextBlowMessage message)
    {
        if (_nextBlows.Count > 0) { message = _nextBlows.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeuePlayerHealth(out PlayerHealthMessage message)
    {
        if (_playerHealth.Count > 0) { message = _playerHealth.Dequeue(); return true; }
        message = default;
        return false;
    }

    /// <summary>The newest facing the server imposed on the local character, once; older ones are superseded.</summary>
    public bool TryDequeuePlayerFacing(out float yawRadians)
    {
        if (_hasPendingFacing)
        {
            // The flag clears on read, so a second call before another facing message arrives
            // returns false.
            _hasPendingFacing = false;
            // Converts wire yaw to radians with the same factor as the spawn yaw. For example, a
            // raw value of 16384 gives about 1.571 radians.
            yawRadians = _pendingFacing * 9.58738e-05f;
            return true;
        }

        yawRadians = 0f;
        return false;
    }

    public bool TryDequeueGroundItemSpawn(out GroundItemSpawnMessage message)
    {
        if (_groundItemSpawns.Count > 0) { message = _groundItemSpawns.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueGroundItemDespawn(out GroundItemDespawnMessage message)
    {
        if (_groundItemDespawns.Count > 0) { message = _groundItemDespawns.Dequeue(); return true; }
        message = default;
        return false;
    }

    public bool TryDequeueInventory(out InventoryMessage message)
    {
        if (_inventories.Count > 0) { message = _inventories.Dequeue(); return true; }
        message = default;
        return false;
    }

    public void UseItem(int fromSlot, int onSlot) => _transport.UseItem(fromSlot, onSlot);

    public bool TryDequeueEquipment(out EquipmentMessage message)
    {
        if (_equipment.Count > 0) { message = _equipment.Dequeue(); return true; }
        message = default;
        return false;
    }

    public void Equip(int bagSlot) => _transport.Equip(bagSlot);
    public void Unequip(EquipSlot slot) => _transport.Unequip(slot);
    public void DropItem(int bagSlot) => _transport.DropItem(bagSlot);
    public void MoveItem(int fromSlot, int toSlot) => _transport.MoveItem(fromSlot, toSlot);
    public void EatItem(int bagSlot) => _transport.EatItem(bagSlot);
    public void ReadItem(int bagSlot) => _transport.ReadItem(bagSlot);
    public void Emote(EmoteId emote) => _transport.Emote(emote);
    public void ShowLevelUp(SkillId skill, int level) => _transport.ShowLevelUp(skill, level);

    /// <summary>Drains everything the transport has received into the client's queues and tables, then reconciles the prediction against the newest snapshot.</summary>
    public void PollSnapshots()
    {
        // Each roster replaces the whole name table, so if several arrive in one poll only the
        // last survives. A null entry array leaves the table empty, and a null name is stored as
        // an empty string.
        while (_transport.TryReceiveRoster(out RosterMessage roster))
        {
            _names.Clear();
            RosterEntry[] entries = roster.Entries;
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    _names[entries[i].CharacterId] = entries[i].Name ?? string.Empty;
                }
            }
        }

        // The capped queues below all follow one rule. When a queue is full, the oldest message is
        // removed before the new one is added. For example, a cap-64 queue that receives 70
        // messages in one poll keeps the last 64.
        while (_transport.TryReceiveChat(out ChatMessage chat))
        {
            if (_chat.Count >= MaxQueuedChat) _chat.Dequeue();
            _chat.Enqueue(chat);
        }

        while (_transport.TryReceiveParty(out PartyMessage party))
        {
            if (_parties.Count >= MaxQueuedParties) _parties.Dequeue();
            _parties.Enqueue(party);
        }

        while (_transport.TryReceivePartyInvite(out PartyInviteMessage invite))
        {
            if (_partyInvites.Count >= MaxQueuedPartyInvites) _partyInvites.Dequeue();
            _partyInvites.Enqueue(invite);
        }

        while (_transport.TryReceiveSkills(out SkillsMessage skills))
        {
            if (_skills.Count >= MaxQueuedSkills) _skills.Dequeue();
            _skills.Enqueue(skills);
        }

        while (_transport.TryReceiveQuestLog(out QuestLogMessage questLog))
        {
            if (_questLogs.Count >= MaxQueuedQuestLogs) _questLogs.Dequeue();
            _questLogs.Enqueue(questLog);
        }

        while (_transport.TryReceiveCollection(out CollectionMessage collection))
        {
            if (_collections.Count >= MaxQueuedCollections) _collections.Dequeue();
            _collections.Enqueue(collection);
        }

        while (_transport.TryReceiveXpGain(out XpGainMessage xpGain))
        {
            if (_xpGains.Count >= MaxQueuedXpGains) _xpGains.Dequeue();
            _xpGains.Enqueue(xpGain);
        }

        while (_transport.TryReceiveInteraction(out InteractionMessage interaction))
        {
            if (_interactions.Count >= MaxQueuedInteractions) _interactions.Dequeue();
            _interactions.Enqueue(interaction);
        }

        while (_transport.TryReceiveDialogue(out DialogueMessage dialogue))
        {
            if (_dialogues.Count >= MaxQueuedDialogues) _dialogues.Dequeue();
            _dialogues.Enqueue(dialogue);
        }

        while (_transport.TryReceiveShop(out ShopMessage shop))
        {
            if (_shops.Count >= MaxQueuedShops) _shops.Dequeue();
            _shops.Enqueue(shop);
        }

        while (_transport.TryReceiveCrafting(out CraftingMessage crafting))
        {
            if (_craftings.Count >= MaxQueuedCraftings) _craftings.Dequeue();
            _craftings.Enqueue(crafting);
        }

        while (_transport.TryReceiveWardrobe(out WardrobeMessage wardrobe))
        {
            if (_wardrobes.Count >= MaxQueuedWardrobes) _wardrobes.Dequeue();
            _wardrobes.Enqueue(wardrobe);
        }

        while (_transport.TryReceiveOutfitter(out OutfitterMessage outfitter))
        {
            if (_outfitters.Count >= MaxQueuedOutfitters) _outfitters.Dequeue();
            _outfitters.Enqueue(outfitter);
        }

        while (_transport.TryReceiveStationKit(out StationKitMessage stationKit))
        {
            if (_stationKits.Count >= MaxQueuedStationKits) _stationKits.Dequeue();
            _stationKits.Enqueue(stationKit);
        }

        while (_transport.TryReceiveStationFill(out StationFillMessage stationFill))
        {
            if (_stationFills.Count >= MaxQueuedStationFills) _stationFills.Dequeue();
            _stationFills.Enqueue(stationFill);
        }

        while (_transport.TryReceiveBank(out BankMessage bank))
        {
            if (_banks.Count >= MaxQueuedBanks) _banks.Dequeue();
            _banks.Enqueue(bank);
        }

        while (_transport.TryReceiveTrade(out TradeMessage trade))
        {
            if (_trades.Count >= MaxQueuedTrades) _trades.Dequeue();
            _trades.Enqueue(trade);
        }

        while (_transport.TryReceiveTradeRequest(out TradeRequestMessage tradeRequest))
        {
            if (_tradeRequests.Count >= MaxQueuedTradeRequests) _tradeRequests.Dequeue();
            _tradeRequests.Enqueue(tradeRequest);
        }

        while (_transport.TryReceiveFishing(out FishingMessage fishing))
        {
            if (_fishings.Count >= MaxQueuedFishings) _fishings.Dequeue();
            _fishings.Enqueue(fishing);
        }

        while (_transport.TryReceiveStationStorage(out StationStorageMessage stationStorage))
        {
            if (_stationStorages.Count >= MaxQueuedStationStorages) _stationStorages.Dequeue();
            _stationStorages.Enqueue(stationStorage);
        }

        while (_transport.TryReceiveCarried(out CarriedMessage carried))
        {
            if (_carried.Count >= MaxQueuedCarried) _carried.Dequeue();
            _carried.Enqueue(carried);
        }

        while (_transport.TryReceiveBlessing(out BlessingMessage blessing))
        {
            if (_blessings.Count >= MaxQueuedBlessings) _blessings.Dequeue();
            _blessings.Enqueue(blessing);
        }

        while (_transport.TryReceiveFishingPose(out FishingPoseMessage fishingPose))
        {
            if (_fishingPoses.Count >= MaxQueuedFishingPoses) _fishingPoses.Dequeue();
            _fishingPoses.Enqueue(fishingPose);
        }

        while (_transport.TryReceiveGatherPose(out GatherPoseMessage gatherPose))
        {
            if (_gatherPoses.Count >= MaxQueuedGatherPoses) _gatherPoses.Dequeue();
            _gatherPoses.Enqueue(gatherPose);
        }

        while (_transport.TryReceiveFish(out FishMessage fish))
        {
            if (_fishes.Count >= MaxQueuedFishes) _fishes.Dequeue();
            _fishes.Enqueue(fish);
        }

        while (_transport.TryReceiveAppearance(out AppearanceMessage appearance))
        {
            if (_appearances.Count >= MaxQueuedAppearances) _appearances.Dequeue();
            _appearances.Enqueue(appearance);
        }

        while (_transport.TryReceiveInventory(out InventoryMessage inventory))
        {
            if (_inventories.Count >= MaxQueuedInventories) _inventories.Dequeue();
            _inventories.Enqueue(inventory);
        }

        while (_transport.TryReceiveEquipment(out EquipmentMessage equipment))
        {
            if (_equipment.Count >= MaxQueuedEquipment) _equipment.Dequeue();
            _equipment.Enqueue(equipment);
        }

        // Spawn, despawn and health each apply MaxQueuedEntityChurn to their own queue, so each
        // can drop old messages independently of the others.
        while (_transport.TryReceiveEntitySpawn(out EntitySpawnMessage entitySpawn))
        {
            if (_entitySpawns.Count >= MaxQueuedEntityChurn) _entitySpawns.Dequeue();
            _entitySpawns.Enqueue(entitySpawn);
        }

        while (_transport.TryReceiveEntityDespawn(out EntityDespawnMessage entityDespawn))
        {
            if (_entityDespawns.Count >= MaxQueuedEntityChurn) _entityDespawns.Dequeue();
            _entityDespawns.Enqueue(entityDespawn);
        }

        while (_transport.TryReceiveEntityHealth(out EntityHealthMessage entityHealth))
        {
            if (_entityHealth.Count >= MaxQueuedEntityChurn) _entityHealth.Dequeue();
            _entityHealth.Enqueue(entityHealth);
        }

        // Combat messages have no cap here; each one stays queued until TryDequeueCombat takes it.
        while (_transport.TryReceiveCombat(out CombatMessage combat))
        {
            _combat.Enqueue(combat);
        }

        while (_transport.TryReceiveSwing(out SwingMessage swing))
        {
            if (_swings.Count >= MaxQueuedSwings) _swings.Dequeue();
            _swings.Enqueue(swing);
        }

        while (_transport.TryReceiveEntitySwing(out EntitySwingMessage entitySwing))
        {
            if (_entitySwings.Count >= MaxQueuedEntitySwings) _entitySwings.Dequeue();
            _entitySwings.Enqueue(entitySwing);
        }

        while (_transport.TryReceiveEntityStrike(out EntityStrikeMessage entityStrike))
        {
            if (_entityStrikes.Count >= MaxQueuedEntityStrikes) _entityStrikes.Dequeue();
            _entityStrikes.Enqueue(entityStrike);
        }

        while (_transport.TryReceiveEntityImpact(out EntityImpactMessage entityImpact))
        {
            if (_entityImpacts.Count >= MaxQueuedEntityImpacts) _entityImpacts.Dequeue();
            _entityImpacts.Enqueue(entityImpact);
        }

        while (_transport.TryReceiveCampCleared(out CampClearedMessage campCleared))
        {
            if (_campClears.Count >= MaxQueuedCampClears) _campClears.Dequeue();
            _campClears.Enqueue(campCleared);
        }

        while (_transport.TryReceivePlayerCast(out PlayerCastMessage playerCast))
        {
            if (_playerCasts.Count >= MaxQueuedPlayerCasts) _playerCasts.Dequeue();
            _playerCasts.Enqueue(playerCast);
        }

        while (_transport.TryReceiveGroundEffect(out GroundEffectMessage groundEffect))
        {
            if (_groundEffects.Count >= MaxQueuedGroundEffects) _groundEffects.Dequeue();
            _groundEffects.Enqueue(groundEffect);
        }

        while (_transport.TryReceiveAbilityStrike(out AbilityStrikeMessage abilityStrike))
        {
            if (_abilityStrikes.Count >= MaxQueuedAbilityStrikes) _abilityStrikes.Dequeue();
            _abilityStrikes.Enqueue(abilityStrike);
        }

        // Each channel message is applied in place with LatestServerTick. At this point that is
        // the newest tick from earlier polls, because this poll's snapshots are read further down.
        while (_transport.TryReceivePlayerChannel(out PlayerChannelMessage channel))
        {
            Channels.Apply(in channel, LatestServerTick);
        }

        // Vein updates are applied in place. TryGetPlacementDef reads the result back for ore
        // fields.
        while (_transport.TryReceiveVein(out VeinMessage vein))
        {
            Veins.Apply(in vein);
        }

        while (_transport.TryReceivePlayerEmote(out PlayerEmoteMessage playerEmote))
        {
            if (_playerEmotes.Count >= MaxQueuedPlayerEmotes) _playerEmotes.Dequeue();
            _playerEmotes.Enqueue(playerEmote);
        }

        while (_transport.TryReceivePlayerLevelUp(out PlayerLevelUpMessage playerLevelUp))
        {
            if (_playerLevelUps.Count >= MaxQueuedPlayerLevelUps) _playerLevelUps.Dequeue();
            _playerLevelUps.Enqueue(playerLevelUp);
        }

        // Player health, energy, mana, ability cooldown and next-blow messages are likewise queued
        // without a cap.
        while (_transport.TryReceivePlayerHealth(out PlayerHealthMessage playerHealth))
        {
            _playerHealth.Enqueue(playerHealth);
        }

        // Only the last feedback total in a poll is kept.
        while (_transport.TryReceivePlayerFeedbackPoints(out PlayerFeedbackPointsMessage feedbackPoints))
        {
            FeedbackPoints = feedbackPoints.Points;
        }

        while (_transport.TryReceivePlayerEnergy(out PlayerEnergyMessage playerEnergy))
        {
            _playerEnergy.Enqueue(playerEnergy);
        }

        while (_transport.TryReceivePlayerMana(out PlayerManaMessage playerMana))
        {
            _playerMana.Enqueue(playerMana);
        }

        // Only the newest facing is kept. It overwrites any earlier one from this poll, or one not
        // yet read.
        while (_transport.TryReceivePlayerFacing(out PlayerFacingMessage playerFacing))
        {
            _pendingFacing = playerFacing.Yaw;
            _hasPendingFacing = true;
        }

        while (_transport.TryReceiveAbilityCooldown(out AbilityCooldownMessage abilityCooldown))
        {
            _abilityCooldowns.Enqueue(abilityCooldown);
        }

        while (_transport.TryReceiveNextBlow(out NextBlowMessage nextBlow))
        {
            _nextBlows.Enqueue(nextBlow);
        }

        while (_transport.TryReceiveGroundItemSpawn(out GroundItemSpawnMessage groundItemSpawn))
        {
            if (_groundItemSpawns.Count >= MaxQueuedGroundItemChurn) _groundItemSpawns.Dequeue();
            _groundItemSpawns.Enqueue(groundItemSpawn);
        }

        while (_transport.TryReceiveGroundItemDespawn(out GroundItemDespawnMessage groundItemDespawn))
        {
            if (_groundItemDespawns.Count >= MaxQueuedGroundItemChurn) _groundItemDespawns.Dequeue();
            _groundItemDespawns.Enqueue(groundItemDespawn);
        }

        // Snapshots are read last, after every other message of this poll has been queued.
        bool receivedSnapshot = false;
        while (_transport.TryReceiveSnapshot(out SnapshotMessage snapshot))
        {
            // Any tick at or below the newest accepted one is skipped, which keeps history
            // strictly rising. Example: with 120 as the newest, arrivals 118, 121 and 121 keep
            // only the first 121.
            if (_history.Count > 0 && snapshot.Tick <= _history[^1].Tick)
            {
                continue;   // stale or duplicate
            }

            _history.Add(snapshot);
            // The oldest entry leaves once more than MaxHistory are held.
            if (_history.Count > MaxHistory)
            {
                _history.RemoveAt(0);
            }

            receivedSnapshot = true;
            SnapshotsReceived++;
            SecondsSinceSnapshot = 0.0;
            // The first snapshot seeds the remote clock InterpolationDelayTicks behind its tick;
            // AdvanceRemoteClock moves it from then on.
            if (double.IsNaN(_remoteClockTicks))
            {
                _remoteClockTicks = snapshot.Tick - (double)SimConstants.InterpolationDelayTicks;
            }
        }

        // Only the newest snapshot is reconciled, once per poll, and only after the welcome.
        // Snapshots that arrive earlier still enter history and start the remote clock.
        if (receivedSnapshot && _ready)
        {
            SnapshotMessage newest = _history[^1];
            Reconcile(in newest);
            // The pacing streaks advance once for each poll that brought at least one new
            // snapshot, using the newest snapshot's backlog.
            ObserveBacklog(newest.InputBacklog);
        }
    }

    /// <summary>
    /// Keeps a sliding window of the last three commands and returns a copy of it, oldest first.
    /// Example: after commands 1, 2 and 3, sending 4 shifts the window to 2, 3, 4. The first two
    /// sends return arrays of length one and two.
    /// </summary>
    private InputCommand[] RememberSent(in InputCommand command)
    {
        if (_recentInputCount < _recentInputs.Length)
        {
            _recentInputs[_recentInputCount++] = command;
        }
        else
        {
            Array.Copy(_recentInputs, 1, _recentInputs, 0, _recentInputs.Length - 1);
            _recentInputs[_recentInputs.Length - 1] = command;
        }

        // A new array is made on every call, so a message already handed to the transport is not
        // changed by later shifts of the window.
        InputCommand[] sent = new InputCommand[_recentInputCount];
        Array.Copy(_recentInputs, 0, sent, 0, _recentInputCount);
        return sent;
    }

    /// <summary>
    /// Records the server's backlog, updates the streaks, then decides the clock scale. Example:
    /// ten observations in a row with backlog 3 set the scale to 0.95, and ten in a row with
    /// backlog 0 set it to 1.05.
    /// </summary>
    private void ObserveBacklog(int backlog)
    {
        _inputBacklog = backlog;
        if (backlog > PacingHoldMaxBacklog)
        {
            _backlogHighStreak++;
            _backlogStarvedStreak = 0;
        }
        else if (backlog == 0)
        {
            _backlogStarvedStreak++;
            _backlogHighStreak = 0;
        }
        else
        {
            _backlogHighStreak = 0;
            _backlogStarvedStreak = 0;
        }

        // A moved scale returns to 1 as soon as the backlog is back in range: a slowed clock at a
        // backlog of 2 or less, a sped-up clock at 1 or more. The patience checks run only when
        // the scale entered this call at 1, so no call both restores the scale and moves it.
        if (_clockScale < 1.0)
        {
            if (backlog <= PacingHoldMaxBacklog)
            {
                _clockScale = 1.0;
            }
        }
        else if (_clockScale > 1.0)
        {
            if (backlog >= PacingHoldMinBacklog)
            {
                _clockScale = 1.0;
            }
        }
        else if (_backlogHighStreak >= PacingPatienceSnapshots)
        {
            // Slower command production lets the server work through its backlog; at 0.95 about
            // one step in twenty is skipped until the backlog falls to 2 or less.
            _clockScale = 1.0 - PacingRate;
        }
        else if (_backlogStarvedStreak >= PacingPatienceSnapshots)
        {
            // Faster command production refills an empty server backlog. It stays at 1.05 until a
            // snapshot reports at least one queued frame.
            _clockScale = 1.0 + PacingRate;
        }
    }

    /// <summary>
    /// Rebuilds the prediction from the server's confirmed state. It drops the commands the server
    /// has applied, replays the rest from the confirmed state with Movement.Replay, and counts a
    /// correction when the result differs from what was predicted.
    /// </summary>
    private void Reconcile(in SnapshotMessage snapshot)
    {
        // Nothing changes when the snapshot does not list the local character.
        if (!TryFind(in snapshot, _characterId, out CharacterState confirmed, out uint lastApplied))
        {
            return;
        }

        // Relies on pending commands being in rising sequence order. Example: with 41 to 45
        // pending and a last applied sequence of 43, only 44 and 45 are replayed.
        while (_pendingInputs.Count > 0 && _pendingInputs[0].Sequence <= lastApplied)
        {
            _pendingInputs.RemoveAt(0);
        }

        CharacterState replayed = Movement.Replay(confirmed, _pendingInputs, _content.Collision, BodySize.Player);
        // A replay that ApproximatelyEquals the prediction within 0.01 still replaces it, but is
        // not counted as a correction.
        bool corrected = !replayed.ApproximatelyEquals(in _predictedCurrent, 0.01f);
        _predictedCurrent = replayed;
        if (corrected)
        {
            // On a correction the previous state is reset too, so the render blend jumps straight
            // to the corrected position instead of sliding from the stale one.
            _predictedPrevious = replayed;
            CorrectionCount++;
        }
    }

    public bool TryGetLocalRenderPosition(out Vector3 position) => TryGetLocalRenderState(out position, out _);

    /// <summary>
    /// Returns false before the welcome. The blend factor is the accumulator's fraction of a tick:
    /// for example, 0.02 s left over at a 0.05 s tick gives 0.4, which is 40% of the way from the
    /// previous state to the current one.
    /// </summary>
    public bool TryGetLocalRenderState(out Vector3 position, out AirState air)
    {
        if (!_ready)
        {
            position = default;
            air = AirState.Grounded;
            return false;
        }

        float alpha = (float)(_accumulator / SimConstants.TickDelta);
        position = Vector3.Lerp(_predictedPrevious.Position, _predictedCurrent.Position, alpha);
        // The air state comes from the current state alone and is not blended.
        air = AirState.Of(in _predictedCurrent);
        return true;
    }

    /// <summary>
    /// Clears the list, then fills it with the ids in the newest snapshot other than the local
    /// character. An empty history gives an empty list.
    /// </summary>
    public void GetRemoteCharacterIds(List<int> results)
    {
        results.Clear();
        if (_history.Count == 0) return;
        CharacterSnapshot[] characters = _history[^1].Characters;
        for (int i = 0; i < characters.Length; i++)
        {
            if (characters[i].CharacterId != _characterId)
            {
                results.Add(characters[i].CharacterId);
            }
        }
    }

    /// <summary>
    /// Moves the remote clock forward in tick units, then pulls it toward the newest tick minus
    /// InterpolationDelayTicks.
    /// </summary>
    private void AdvanceRemoteClock(double elapsedSeconds)
    {
        if (double.IsNaN(_remoteClockTicks) || _history.Count == 0) return;

        // Seconds become ticks: if the tick delta were 0.05 s, a 0.016 s frame would add 0.32
        // ticks.
        _remoteClockTicks += elapsedSeconds / SimConstants.TickDelta;
        double target = _history[^1].Tick - (double)SimConstants.InterpolationDelayTicks;
        double gap = target - _remoteClockTicks;
        // A gap larger than RemoteClockSnapThresholdTicks, in either direction, makes the clock
        // jump straight to the target.
        if (Math.Abs(gap) > RemoteClockSnapThresholdTicks)
        {
            _remoteClockTicks = target;
            return;
        }

        // Smaller gaps close by a fraction equal to the frame time in seconds, capped at the whole
        // gap. A 1-tick gap and a 0.016 s frame move the clock an extra 0.016 ticks; a frame of
        // one second or more closes the gap completely.
        _remoteClockTicks += gap * Math.Min(1.0, elapsedSeconds);
    }

    public bool TryGetRemoteRenderState(int characterId, out Vector3 position, out float yawRadians) => TryGetRemoteRenderState(characterId, out position, out yawRadians, out _);

    /// <summary>
    /// Interpolates a remote character between the two history snapshots around the remote clock.
    /// If only one of them lists the character, it holds still at that state; if neither does, the
    /// method returns false.
    /// </summary>
    public bool TryGetRemoteRenderState(int characterId, out Vector3 position, out float yawRadians, out AirState air)
    {
        position = default;
        yawRadians = 0f;
        air = AirState.Grounded;
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out float t)) return false;

        bool inOlder = TryFind(in older, characterId, out CharacterState from, out _);
        bool inNewer = TryFind(in newer, characterId, out CharacterState to, out _);
        if (!inOlder && !inNewer) return false;
        if (!inOlder) from = to;
        if (!inNewer) to = from;

        position = Vector3.Lerp(from.Position, to.Position, t);
        yawRadians = LerpYaw(from.Yaw, to.Yaw, t);
        // The air state is not blended; it comes from whichever snapshot t is nearer.
        CharacterState nearest = t < 0.5f ? from : to;
        air = AirState.Of(in nearest);
        return true;
    }

    /// <summary>
    /// Uses the same bracketing and fallback as the remote character query, but for entities and
    /// without an air state.
    /// </summary>
    public bool TryGetEntityRenderState(int entityId, out Vector3 position, out float yawRadians)
    {
        position = default;
        yawRadians = 0f;
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out float t)) return false;

        bool inOlder = TryFindEntity(in older, entityId, out EntitySnapshot from);
        bool inNewer = TryFindEntity(in newer, entityId, out EntitySnapshot to);
        if (!inOlder && !inNewer) return false;
        if (!inOlder) from = to;
        if (!inNewer) to = from;

        position = Vector3.Lerp(from.Position, to.Position, t);
        yawRadians = LerpYaw(from.Yaw, to.Yaw, t);
        return true;
    }

    /// <summary>
    /// This query and the flag queries after it read the newer bracket snapshot first. They fall
    /// back to the older one only when the newer one lacks the entity.
    /// </summary>
    public bool IsEntityEngagedWithLocal(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.EngagedWithViewer;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.EngagedWithViewer;
    }

    /// <summary>
    /// Looks only at the newer bracket snapshot, so an entity engaged only in the older one does
    /// not count.
    /// </summary>
    public bool IsAnyEntityEngagedWithLocal()
    {
        if (!TryBracket(out _, out SnapshotMessage newer, out _)) return false;
        EntitySnapshot[] entities = newer.Entities;
        if (entities == null) return false;
        for (int i = 0; i < entities.Length; i++)
        {
            if (entities[i].EngagedWithViewer) return true;
        }

        return false;
    }

    public bool IsEntityStunned(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.Stunned;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.Stunned;
    }

    public bool IsEntityProvoked(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.Provoked;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.Provoked;
    }

    public bool IsEntityBleeding(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.Bleeding;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.Bleeding;
    }

    public bool IsEntityEvading(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.Evading;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.Evading;
    }

    public bool IsEntityOpenedForLocal(int entityId)
    {
        if (!TryBracket(out SnapshotMessage older, out SnapshotMessage newer, out _)) return false;
        if (TryFindEntity(in newer, entityId, out EntitySnapshot latest)) return latest.OpenedForViewer;
        return TryFindEntity(in older, entityId, out EntitySnapshot earlier) && earlier.OpenedForViewer;
    }

    /// <summary>The two history snapshots around the remote render clock, and how far between them it sits (0 to 1).</summary>
    private bool TryBracket(out SnapshotMessage olderSnapshot, out SnapshotMessage newerSnapshot, out float t)
    {
        olderSnapshot = default;
        newerSnapshot = default;
        t = 0f;
        if (_history.Count == 0 || double.IsNaN(_remoteClockTicks)) return false;

        double renderTick = _remoteClockTicks;
        int olderIndex = -1;
        int newerIndex = -1;
        // The scan stops at the first tick past the render clock. Because history rises strictly,
        // olderIndex is then the last tick at or before the clock.
        for (int i = 0; i < _history.Count; i++)
        {
            if (_history[i].Tick <= renderTick)
            {
                olderIndex = i;
            }
            else
            {
                newerIndex = i;
                break;
            }
        }

        // If the clock is before all history, both sides are the oldest snapshot; if it is past
        // the newest, both are the newest. Either way one snapshot is used twice.
        if (olderIndex < 0) olderIndex = newerIndex;
        if (newerIndex < 0) newerIndex = olderIndex;

        olderSnapshot = _history[olderIndex];
        newerSnapshot = _history[newerIndex];
        double olderTick = olderSnapshot.Tick;
        double newerTick = newerSnapshot.Tick;
        // Equal ticks give t = 1. Example: snapshots at ticks 100 and 102 with the clock at 100.5
        // give t = 0.25.
        t = newerTick > olderTick ? (float)((renderTick - olderTick) / (newerTick - olderTick)) : 1f;
        if (t < 0f)
        {
            t = 0f;
        }
        else if (t > 1f)
        {
            t = 1f;
        }

        return true;
    }

    /// <summary>
    /// A linear scan that returns the first match; a null entity array counts as not found.
    /// </summary>
    private static bool TryFindEntity(in SnapshotMessage snapshot, int entityId, out EntitySnapshot found)
    {
        EntitySnapshot[] entities = snapshot.Entities;
        if (entities != null)
        {
            for (int i = 0; i < entities.Length; i++)
            {
                if (entities[i].EntityId == entityId)
                {
                    found = entities[i];
                    return true;
                }
            }
        }

        found = default;
        return false;
    }

    /// <summary>Interpolates two wire yaws along the shorter way round and converts the result to radians.</summary>
    private static float LerpYaw(ushort from, ushort to, float t)
    {
        // Casting the difference to short wraps it into the range −32768 to 32767, which is the
        // shorter way round. Example: from 65000 to 500 gives an int difference of −64500, which
        // wraps to +1036, so t = 0.5 lands at 65518. The sum is not wrapped back, so the result
        // can go past a full turn or below zero radians.
        short delta = (short)(to - from);
        return (from + delta * t) * 9.58738e-05f;
    }

    /// <summary>
    /// A linear scan for the first entry with the given character id. When the id is absent or the
    /// array is null, it returns false with a default state and sequence 0.
    /// </summary>
    private static bool TryFind(in SnapshotMessage snapshot, int characterId, out CharacterState state, out uint lastAppliedSequence)
    {
        CharacterSnapshot[] characters = snapshot.Characters;
        if (characters != null)
        {
            for (int i = 0; i < characters.Length; i++)
            {
                if (characters[i].CharacterId == characterId)
                {
                    state = characters[i].State;
                    lastAppliedSequence = characters[i].LastAppliedSequence;
                    return true;
                }
            }
        }

        state = default;
        lastAppliedSequence = 0u;
        return false;
    }
}
