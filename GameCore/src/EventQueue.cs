/*
 * Describes one item taken from the server's incoming queue: ServerEventType names what happened
 * and ServerEvent carries its payload. ServerEvent is a flat struct with a separate field for each
 * payload kind rather than one shared field, so a reader switches on Type and reads the field that
 * matches it.
 */
namespace GameCore;

/// <summary>
/// Byte-backed with an explicit value on every member, so each kind's number stays fixed whatever
/// the declaration order; CraftClose = 42 is the highest in use.
/// </summary>
public enum ServerEventType : byte
{
    PeerConnected = 0,
    PeerDisconnected = 1,
    Input = 2,
    Chat = 3,
    SkillsRequest = 4,
    Interact = 5,
    UseItem = 6,
    Equip = 7,
    Unequip = 8,
    DialogueChoose = 9,
    DropItem = 10,
    ActivateAbility = 11,
    ShopBuy = 12,
    ShopSell = 13,
    ShopClose = 14,
    MoveItem = 15,
    EatItem = 16,
    SetPiece = 17,
    SetSkinTone = 18,
    SetHairTone = 19,
    SetBodyType = 20,
    WardrobeClose = 21,
    PartyAction = 22,
    BankDeposit = 23,
    BankWithdraw = 24,
    BankClose = 25,
    BankDepositBag = 26,
    BankDepositWorn = 27,
    FishingCast = 28,
    StationTake = 29,
    StationStorageClose = 30,
    TradeAction = 31,
    TradeOffer = 32,
    TradeRetract = 33,
    SetStationPart = 34,
    OutfitterClose = 35,
    QuestRewind = 36,
    ReadItem = 37,
    Emote = 38,
    LevelUp = 39,
    PutDown = 40,
    Craft = 41,
    CraftClose = 42,
}

public struct ServerEvent
{
    /// <summary>
    /// Some kinds, such as PeerDisconnected, StationStorageClose and CraftClose, have no payload
    /// field in this struct, so for them the event carries only Type and PeerId.
    /// </summary>
    public ServerEventType Type;
    /// <summary>
    /// PeerId is the same kind of int peer id that the IServerTransport Send methods and Disconnect
    /// take.
    /// </summary>
    public int PeerId;
    public string Name;       // PeerConnected only
    public InputMessage Input;
    public string Text;       // Chat only
    public ChatChannel Channel;
    public int TargetId;      // Chat only
    public SkillsRequestMessage SkillsRequest;
    public InteractMessage Interact;
    public UseItemMessage UseItem;
    public EquipMessage Equip;
    public UnequipMessage Unequip;
    public DialogueChooseMessage DialogueChoose;
    public DropItemMessage DropItem;
    public MoveItemMessage MoveItem;
    public EatItemMessage EatItem;
    public ReadItemMessage ReadItem;
    public EmoteMessage Emote;
    public LevelUpMessage LevelUp;
    public ActivateAbilityMessage ActivateAbility;
    public ShopBuyMessage ShopBuy;
    public ShopSellMessage ShopSell;
    public ShopCloseMessage ShopClose;
    public CraftMessage Craft;
    public SetPieceMessage SetPiece;
    public SetSkinToneMessage SetSkinTone;
    public SetHairToneMessage SetHairTone;
    public SetBodyTypeMessage SetBodyType;
    public WardrobeCloseMessage WardrobeClose;
    public PartyActionMessage PartyAction;
    public TradeActionMessage TradeAction;
    public TradeOfferMessage TradeOffer;
    public TradeRetractMessage TradeRetract;
    public BankDepositMessage BankDeposit;
    public BankWithdrawMessage BankWithdraw;
    public BankCloseMessage BankClose;
    public BankDepositBagMessage BankDepositBag;
    public BankDepositWornMessage BankDepositWorn;
    public FishingCastMessage FishingCast;
    public StationTakeMessage StationTake;
    public SetStationPartMessage SetStationPart;
    public OutfitterCloseMessage OutfitterClose;
    public QuestRewindMessage QuestRewind;
}
