/*
 * Defines the payload types exchanged between client and server, plus structs holding parsed
 * dialogue and quest content. Every type here is data only: the structs expose public fields and
 * no methods, so any range or consistency checks happen where they are built or read. Every enum
 * is byte-backed with explicit values, and many put None at 0, so a zero-initialised field reads
 * as no value or no reason. Messages that report a window or interaction ending pair an open flag
 * or a target with one of these end-reason enums.
 */
using System.Numerics;

namespace GameCore;

/// <summary>
/// Carries the joining character's id and starting state with the server tick, together with a
/// protocol version and two 64-bit hash values for content and tuning.
/// </summary>
public struct WelcomeMessage
{
    public ushort ProtocolVersion;
    public int CharacterId;
    public uint Tick;
    public CharacterState State;
    public ulong ContentHash;
    public ulong TuningHash;
}

public struct SnapshotMessage
{
    public uint Tick;
    /// <summary>
    /// A byte, so the reported backlog is limited to 0 through 255.
    /// </summary>
    public byte InputBacklog;
    /// <summary>
    /// Both arrays are null in a default-constructed struct until they are assigned.
    /// </summary>
    public CharacterSnapshot[] Characters;
    public EntitySnapshot[] Entities;
}

public struct InteractMessage
{
    public InteractTarget Target;
    public InteractionOption Option;
}

public enum InteractableBehaviour : byte
{
    None = 0,
    Gather = 1,
    Fish = 2,
    Collect = 3,
    Quest = 4,
    Door = 5,
    Craft = 6,
    OreField = 7,
}

/// <summary>
/// None (0) is what a fresh field holds; the other values give why an interaction ended or was
/// refused.
/// </summary>
public enum InteractionEnd : byte
{
    None = 0,
    Stopped = 1,
    OutOfRange = 2,
    Unavailable = 3,
    InventoryFull = 4,
    AlreadyBuilt = 5,
    NotYours = 6,
    NeedsTool = 7,
    StorageFull = 8,
    HandsFull = 9,
    NothingToTake = 10,
    NeedsLevel = 11,
    NeedsQuest = 12,
    NoShare = 13,
    NoWater = 14,
    SpotMoved = 15,
    TurnedAway = 16,
    MinedOut = 17,
}

/// <summary>
/// Carries back the same Target and Option fields that an InteractMessage sends, plus the Reason it
/// ended.
/// </summary>
public struct InteractionMessage
{
    public InteractTarget Target;
    public InteractionOption Option;
    public InteractionEnd Reason;
}

public enum InteractionOption : byte
{
    None = 0,
    Use = 1,
    Gather = 2,
    Talk = 3,
    Trade = 4,
    Open = 5,
    Close = 6,
    Enter = 7,
    Examine = 8,
    PickUp = 9,
    Attack = 10,
    Fish = 11,
    SetUp = 12,
    Check = 13,
    PackUp = 14,
    Haul = 15,
    Deliver = 16,
    Mine = 17,
}

public struct InventoryMessage
{
    public InventorySlot[] Slots;
}

/// <summary>
/// Slot is stored with each entry instead of being implied by array position, so a Slots array can
/// hold any subset of slots in any order.
/// </summary>
public struct InventorySlot
{
    public int Slot;
    public int ItemId;
    public int Quantity;
}

public enum ItemKind : byte
{
    Plain = 0,
    Gear = 1,
    Consumable = 2,
    Quarry = 3,
    Readable = 4,
}

public enum XpSource : byte
{
    Debug = 0,
    Combat = 1,
    Gathering = 2,
    Quest = 3,
    Crafting = 4,
}

public enum ItemSource : byte
{
    Debug = 0,
    Gathering = 1,
    Loot = 2,
    Quest = 3,
    Shop = 4,
}

/// <summary>
/// No member has value 2: Use is 1 and Drop is 3, so casting the byte 2 yields an unnamed
/// ItemOption.
/// </summary>
public enum ItemOption : byte
{
    None = 0,
    Use = 1,
    Drop = 3,
    Equip = 4,
    Move = 5,
    Eat = 6,
    Read = 7,
    HandOver = 8,
}

/// <summary>
/// Each Parsed struct keeps an int Line alongside its parsed values.
/// </summary>
public struct ParsedReward
{
    public QuestRewardKind Kind;
    public SkillId Skill;
    public string ItemKey;
    public int Amount;
    public int Line;
}

/// <summary>
/// The condition is stored flat, as a ConditionKind plus one field per possible argument (skill,
/// item key, amount, quest key and quest state), and TargetNodeId names the node the rule leads to.
/// </summary>
public struct ParsedEntryRule
{
    public int Line;
    public DialogueConditionKind ConditionKind;
    public SkillId ConditionSkill;
    public string ConditionItemKey;
    public int ConditionAmount;
    public string ConditionQuestKey;
    public string ConditionQuestState;
    public int TargetNodeId;
}

public struct ParsedNode
{
    public string Label;
    public string Text;
    public int Line;
    public ParsedOption[] Options;
    public bool Shared;
}

/// <summary>
/// Holds a flat condition group matching ParsedEntryRule's fields and a flat outcome group of
/// OutcomeKind plus its possible arguments, including shop, quest step and quest exit keys.
/// </summary>
public struct ParsedOption
{
    public string Text;
    public int Line;
    public int TargetNodeId;
    public DialogueConditionKind ConditionKind;
    public SkillId ConditionSkill;
    public string ConditionItemKey;
    public int ConditionAmount;
    public string ConditionQuestKey;
    public string ConditionQuestState;
    public DialogueOutcomeKind OutcomeKind;
    public SkillId OutcomeSkill;
    public string OutcomeItemKey;
    public string OutcomeShopKey;
    public int OutcomeAmount;
    public string OutcomeQuestKey;
    public string OutcomeQuestStep;
    public string OutcomeQuestExit;
}

/// <summary>
/// The array fields (WearKeys, HideKeys, Exits, Rewards) are null until assigned, so readers of a
/// default step must allow for null as well as empty arrays.
/// </summary>
public struct ParsedStep
{
    public string Label;
    public int Line;
    public string Journal;
    public QuestObjectiveKind Objective;
    public string TargetKey;
    public int Count;
    public string AmbushKey;
    public string[] WearKeys;
    public string CarryKey;
    public int CarryCount;
    public string SummonKey;
    public string SummonAtKey;
    public string[] HideKeys;
    public string[] Exits;
    public ParsedReward[] Rewards;
}

public struct LevelUpMessage
{
    public SkillId Skill;
    public int Level;
}

/// <summary>
/// Round trip is an int in milliseconds, while the byte and packet counters are 64-bit longs.
/// </summary>
public struct LinkStatistics
{
    public int RoundTripMilliseconds;
    public long BytesSent;
    public long BytesReceived;
    public long PacketsSent;
    public long PacketsReceived;
    public long PacketsLost;
}

public enum MarginBand : byte
{
    NotSolo = 0,
    Hard = 1,
    PlayIt = 2,
    Normal = 3,
    StandThere = 4,
}

public struct MoveItemMessage
{
    public int FromSlot;
    public int ToSlot;
}

/// <summary>
/// Reached is 0, so a default-initialised NavResult reads as Reached rather than NoPath.
/// </summary>
public enum NavResult : byte
{
    Reached = 0,
    Partial = 1,
    NoPath = 2,
    Deferred = 3,
}

/// <summary>
/// The tick counts are ushort, so each is limited to 65535 ticks; Armed is an int array that is
/// null until assigned.
/// </summary>
public struct NextBlowMessage
{
    public ushort Ticks;
    public ushort IntervalTicks;
    public ushort QuickenedTicks;
    public int[] Armed;
}

public enum OutfitterEnd : byte
{
    None = 0,
    Closed = 1,
    OutOfRange = 2,
    NeedsLevel = 3,
}

public struct OutfitterMessage
{
    public bool IsOpen;
    public OutfitterEnd Reason;
    public InteractTarget Outfitter;
    public StationKit Kit;
}

/// <summary>
/// A separate type from the ServerEventType.PartyAction member and the ServerEvent.PartyAction
/// field that share its name.
/// </summary>
public enum PartyAction : byte
{
    Invite = 0,
    Accept = 1,
    Decline = 2,
    Leave = 3,
    Kick = 4,
    Disband = 5,
    Promote = 6,
    LootFreeForAll = 7,
    LootTakeTurns = 8,
}

/// <summary>
/// One shape serves every party action, and CharacterId is the only argument any action gets.
/// </summary>
public struct PartyActionMessage
{
    public PartyAction Action;
    public int CharacterId;
}

public struct PartyInviteMessage
{
    public int FromCharacterId;
    public string FromName;
}

public enum PartyLootMode : byte
{
    FreeForAll = 0,
    TakeTurns = 1,
}

public struct PartyMember
{
    public int CharacterId;
    public string Name;
    public int Health;
    public int MaxHealth;
    public PartyQuestPosition[] Quests;
}

/// <summary>
/// Result defaults to Ok (0), so a default PartyMessage reports success; each PartyMember carries
/// its own Quests array of quest id and step pairs.
/// </summary>
public struct PartyMessage
{
    public PartyResult Result;
    public int PartyId;
    public int LeaderCharacterId;
    public PartyLootMode LootMode;
    public uint LootTurns;
    public int LastLootCharacterId;
    public PartyMember[] Members;
}

public struct PartyQuestPosition
{
    public int QuestId;
    public uint Step;
}

public enum PartyResult : byte
{
    Ok = 0,
    NoSuchCharacter = 1,
    AlreadyInAParty = 2,
    PartyFull = 3,
    NotInAParty = 4,
    NotTheLeader = 5,
    NoInvite = 6,
    ThatIsYou = 7,
}

public enum PieceCut : byte
{
    Unisex = 0,
    Male = 1,
    Female = 2,
}

public struct PlayerCastMessage
{
    public int CharacterId;
    public byte Ability;
    public ushort CastTicks;
    public float Reach;
}

public struct PlayerChannelMessage
{
    public int CharacterId;
    public byte Ability;
    public int TargetId;
    public ushort DurationTicks;
}

public struct PlayerEmoteMessage
{
    public int CharacterId;
    public EmoteId Emote;
    public int Value;
}

public struct PlayerEnergyMessage
{
    public byte Value;
}

public struct PlayerFacingMessage
{
    public ushort Yaw;
}

public struct PlayerFeedbackPointsMessage
{
    public int Points;
}

public struct PlayerHealthMessage
{
    public int Health;
}

public struct PlayerLevelUpMessage
{
    public int CharacterId;
    public SkillId Skill;
    public int Level;
}

public struct PlayerManaMessage
{
    public ushort Mana;
}

public enum PlayerOption : byte
{
    None = 0,
    Invite = 1,
    ViewSkills = 2,
    Trade = 3,
    Whisper = 4,
}

/// <summary>
/// Step and Reached are unsigned, matching the uint step ids used by QuestRewindMessage and
/// PartyQuestPosition.
/// </summary>
public struct QuestLogEntry
{
    public int QuestId;
    public uint Step;
    public int Count;
    public uint Reached;
}

public struct QuestLogMessage
{
    public QuestLogEntry[] Entries;
}

public enum QuestObjectiveKind : byte
{
    None = 0,
    Kill = 1,
    Need = 2,
    Use = 3,
    Deliver = 4,
    Ambush = 5,
    Read = 6,
    Reach = 7,
}

/// <summary>
/// Highest repeats the largest QuestObjectiveKind value, Reach = 7, as a separate byte constant. It
/// is not derived from the enum, so a kind added after Reach leaves it stale unless it is changed
/// as well.
/// </summary>
public static class QuestObjectiveKinds
{
    public const byte Highest = 7;
}

public enum QuestRewardKind : byte
{
    None = 0,
    Xp = 1,
    Item = 2,
}

public struct QuestRewindMessage
{
    public int QuestId;
    public uint StepId;
}

/// <summary>
/// This is a const, so every assembly compiled against it embeds the value 8 at build time, and
/// changing it means rebuilding those users.
/// </summary>
public static class QuestRules
{
    public const int MaxAmbushSize = 8;
}

public struct ReadItemMessage
{
    public int BagSlot;
}

/// <summary>
/// None (0) is the default; each other value names one reason a connection was refused.
/// </summary>
public enum RefusalReason : byte
{
    None = 0,
    CharacterBusy = 1,
    AlreadyInWorld = 2,
    ContentMismatch = 3,
    BuildMismatch = 4,
    AuthenticationFailed = 5,
    ProtocolMismatch = 6,
    Banned = 7,
}

public struct RosterEntry
{
    public int CharacterId;
    public string Name;
}

public struct RosterMessage
{
    public RosterEntry[] Entries;
}

public struct SetBodyTypeMessage
{
    public BodyType Body;
}

public struct SetHairToneMessage
{
    public HairTone Tone;
}

public struct SetPieceMessage
{
    public AppearanceSlot Slot;
    public int PieceId;
}

public struct SetSkinToneMessage
{
    public SkinTone Tone;
}

public struct SetStationPartMessage
{
    public StationPartSlot Slot;
    public int PartId;
}

public struct ShopBuyMessage
{
    public int ItemId;
}

public enum ShopEnd : byte
{
    None = 0,
    Closed = 1,
    OutOfRange = 2,
    Unavailable = 3,
    InventoryFull = 4,
    CannotAfford = 5,
}

public struct ShopMessage
{
    public int ShopId;
    public ShopEnd Reason;
    public InteractTarget Keeper;
}

public struct ShopSellMessage
{
    public int BagSlot;
}

public struct SkillEntry
{
    public SkillId Skill;
    public int Xp;
}

/// <summary>
/// None (0) is not a skill; the named skills run from 1 through 10.
/// </summary>
public enum SkillId : byte
{
    None = 0,
    Constitution = 1,
    Arcana = 2,
    Attack = 3,
    Fishing = 4,
    Wayfaring = 5,
    Mining = 6,
    Tending = 7,
    Cooking = 8,
    Artifice = 9,
    Alchemy = 10,
}

public struct SkillsMessage
{
    public int CharacterId;
    public SkillEntry[] Entries;
}

public struct SkillsRequestMessage
{
    public int CharacterId;
}

public enum SkinTone : byte
{
    Porcelain = 0,
    Pale = 1,
    Fair = 2,
    Tan = 3,
    Olive = 4,
    Brown = 5,
    Deep = 6,
}

public enum SpotPicture : byte
{
    Nothing = 0,
    Rock = 1,
    Vein = 2,
    Emptied = 3,
}

public struct StationFillMessage
{
    public int EntityId;
    public ushort Count;
    public ushort Capacity;
}

public struct StationKitMessage
{
    public int EntityId;
    public StationKit Kit;
}

public enum StationKitRefusal : byte
{
    None = 0,
    NoSuchSlot = 1,
    NoSuchPart = 2,
    NeedsLevel = 3,
}

public enum StationPartSlot : byte
{
    Floor = 0,
    Flag = 1,
    Barrel = 2,
}

/// <summary>
/// Reason reuses InteractionEnd rather than a storage-specific enum, so it can report values such
/// as StorageFull or NothingToTake; Slots is null until assigned.
/// </summary>
public struct StationStorageMessage
{
    public bool IsOpen;
    public InteractionEnd Reason;
    public InteractTarget Station;
    public StorageSlot[] Slots;
    public int Sharers;
}

public struct StationTakeMessage
{
    public int Slot;
    public int Quantity;
}

public struct StorageSlot
{
    public int Slot;
    public int ItemId;
    public int Quantity;
}

public struct SwingMessage
{
    public int CharacterId;
    public AttackAnimation Animation;
    public InteractTarget Target;
    public ushort TravelTicks;
    public BlowKind Kind;
}

/// <summary>
/// Shares its name with ServerEventType.TradeAction; None is 0, so a default TradeActionMessage
/// carries no action.
/// </summary>
public enum TradeAction : byte
{
    None = 0,
    Request = 1,
    Accept = 2,
    Decline = 3,
    Confirm = 4,
    Unconfirm = 5,
    Cancel = 6,
}

public struct TradeActionMessage
{
    public TradeAction Action;
    public int CharacterId;
}

public enum TradeEnd : byte
{
    None = 0,
    Completed = 1,
    Declined = 2,
    Cancelled = 3,
    Closed = 4,
    Busy = 5,
    NoSuchCharacter = 6,
    ThatIsYou = 7,
    OutOfRange = 8,
    Full = 9,
    Changed = 10,
    Failed = 11,
}

/// <summary>
/// Offers and acceptance are split into Your and Their halves relative to the recipient, and both
/// offer arrays are null until assigned.
/// </summary>
public struct TradeMessage
{
    public bool IsOpen;
    public TradeEnd Reason;
    public int OtherCharacterId;
    public string OtherName;
    public TradeOfferSlot[] YourOffer;
    public TradeOfferSlot[] TheirOffer;
    public bool YouAccepted;
    public bool TheyAccepted;
}

public struct TradeOfferMessage
{
    public int BagSlot;
    public int Quantity;
}

public struct TradeOfferSlot
{
    public int BagSlot;
    public int ItemId;
    public int Quantity;
}

public struct TradeRequestMessage
{
    public int FromCharacterId;
    public string FromName;
}

public struct TradeRetractMessage
{
    public int BagSlot;
}

public struct UnequipMessage
{
    public EquipSlot Slot;
}

/// <summary>
/// Carries two bag slot indexes: FromSlot for the item being used and OnSlot for the slot it is
/// used on.
/// </summary>
public struct UseItemMessage
{
    public int FromSlot;
    public int OnSlot;
}

public struct VeinMessage
{
    public int PlacementId;
    public int VeinDefId;
    public bool MinedOut;
}

public enum VolumeShape : byte
{
    Box = 0,
    Cylinder = 1,
    Prism = 2,
    River = 3,
}

public enum WardrobeEnd : byte
{
    None = 0,
    Closed = 1,
    OutOfRange = 2,
}

public struct WardrobeMessage
{
    public bool IsOpen;
    public WardrobeEnd Reason;
    public InteractTarget Tailor;
}

/// <summary>
/// Carries both the gain and the resulting NewXp total, so a receiver can set the skill's value
/// directly instead of adding up gains.
/// </summary>
public struct XpGainMessage
{
    public SkillId Skill;
    public int Amount;
    public int NewXp;
}
