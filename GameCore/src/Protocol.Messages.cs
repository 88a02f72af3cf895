/*
 * Turns the game's messages into byte arrays and back. Each server-to-client reader builds a
 * Reader over the payload, passing the message's kind number, and pulls the fields in the order
 * the table sets out. Welcome and Snapshot then check Ok and throw InvalidDataException; every
 * TryRead method instead hands the built message to Finish and returns its answer. Shared helpers
 * read the compound pieces (state, appearance, station kit, targets, storage and offer slots), so
 * each of those layouts is written in one place. Client-to-server writers put the kind byte at
 * index 0 through Start, chain small writers that advance one position, and return the number of
 * bytes the message took.
 */
namespace GameCore;

// The message codec. Every message starts with its kind byte; then its fields in declaration order,
// little-endian: int/uint/float 4 bytes, ushort 2, bool, byte and enums 1; u64 = low u32 then high
// u32; Vector3 = 3 floats; InteractTarget = kind byte + int id; array = u16 count + elements;
// string = u16 byte length + UTF-8 (names at most PlayerText.MaxNameBytes, chat text at most
// PlayerText.MaxMessageBytes). Client-to-server kinds are the ServerEventType values.
//
// | kind | message   | fields after the kind byte                                                    |
// |------|-----------|-------------------------------------------------------------------------------|
// | 3    | Welcome   | u16 ProtocolVersion, i32 CharacterId, u32 Tick, State, u64 ContentHash,       |
// |      |           | u64 TuningHash                                                                |
// | 2    | Snapshot  | u32 Tick, u8 InputBacklog, u16 n × { i32 CharacterId, State,                  |
// |      |           | u32 LastAppliedSequence }, u16 n × { i32 EntityId, Vector3 Position, u16 Yaw, |
// |      |           | bool EngagedWithViewer, Stunned, Provoked, Bleeding, Evading, OpenedForViewer }|
// | 5    | Chat      | i32 CharacterId, str Name, str Text, u8 Channel, str Target                   |
// | 2 ↑  | Input     | i32 CharacterId, u16 n × { u32 Sequence, i8 MoveX, i8 MoveZ, u16 Yaw,          |
// |      |           | u16 Pitch, u8 Buttons }                                                       |
// | 3 ↑  | ChatSend  | str Text, u8 Channel, i32 TargetId                                            |
//
// Appearance: u8 BodyType, u8 SkinTone, u8 HairTone, bool HidesHair, bool HidesFace, then the piece
// of each AppearanceSlots.All slot as i32. StationKit: the Floor, Flag and Barrel parts as i32.
// State (CharacterState, 33 bytes): Vector3 Position, Vector3 Velocity, u16 Yaw, bool OnGround,
// u8 CoyoteRemaining, u8 JumpBufferRemaining, bool Swimming, u16 BreathTicks, u8 LeapTicks.
// ↑ = client to server.
public static partial class Protocol
{
    /// <summary>
    /// Reads an Appearance in the order the header gives: three one-byte enums cast straight from
    /// their bytes, two bools, then the pieces.
    /// </summary>
    private static Appearance ReadAppearance(Reader r)
    {
        var appearance = new Appearance
        {
            BodyType = (BodyType)r.Byte(),
            SkinTone = (SkinTone)r.Byte(),
            HairTone = (HairTone)r.Byte(),
            HidesHair = r.Bool(),
            HidesFace = r.Bool(),
        };
        // One i32 per slot, in the order AppearanceSlots.All yields the slots, so that list's
        // order is the wire order; reordering or adding a slot there changes the layout on both
        // sides.
        foreach (var slot in AppearanceSlots.All) appearance.SetPiece(slot, r.Int32());
        return appearance;
    }

    /// <summary>
    /// Builds a kit from the parts in the payload, one i32 per entry of StationPartSlots.All, whose
    /// order is the wire order.
    /// </summary>
    private static StationKit ReadKit(Reader r)
    {
        // Starts from the default kit so that anything SetPart does not touch keeps its default
        // value.
        var kit = StationKit.Default;
        foreach (var slot in StationPartSlots.All) kit.SetPart(slot, r.Int32());
        return kit;
    }

    /// <summary>
    /// Mirrors WriteTarget: the kind byte first, then the i32 id, five bytes in all.
    /// </summary>
    private static InteractTarget ReadTarget(Reader r) => new InteractTarget { Kind = (TargetKind)r.Byte(), Id = r.Int32() };

    /// <summary>
    /// This field order is the 33-byte state layout: 12 + 12 for the two vectors, 2 for Yaw, 1 each
    /// for OnGround, CoyoteRemaining, JumpBufferRemaining and Swimming, 2 for BreathTicks and 1 for
    /// LeapTicks. Welcome and every Snapshot character entry both rely on it.
    /// </summary>
    private static CharacterState ReadState(Reader r) => new CharacterState
    {
        Position = r.Vector3(),
        Velocity = r.Vector3(),
        Yaw = r.UInt16(),
        OnGround = r.Bool(),
        CoyoteRemaining = r.Byte(),
        JumpBufferRemaining = r.Byte(),
        Swimming = r.Bool(),
        BreathTicks = r.UInt16(),
        LeapTicks = r.Byte(),
    };

    /// <summary>
    /// A storage slot is three i32s, 12 bytes, which is why the storage and carried arrays pass 12
    /// to Array.
    /// </summary>
    private static StorageSlot ReadStorageSlot(Reader r) => new StorageSlot { Slot = r.Int32(), ItemId = r.Int32(), Quantity = r.Int32() };

    /// <summary>
    /// An offer slot is also three i32s (bag slot, item, quantity), so both trade offer arrays pass
    /// 12.
    /// </summary>
    private static TradeOfferSlot ReadOfferSlot(Reader r) => new TradeOfferSlot { BagSlot = r.Int32(), ItemId = r.Int32(), Quantity = r.Int32() };

    // ---- server to client ------------------------------------------------------------------------

    /// <summary>Throws <see cref="System.IO.InvalidDataException"/> on a short or foreign payload.</summary>
    public static WelcomeMessage ReadWelcome(byte[] data)
    {
        // 3 is Welcome's kind byte in the table. Every field below is read before Ok is looked at,
        // so that one check covers the whole message.
        var r = new Reader(data, 3);
        var message = new WelcomeMessage
        {
            ProtocolVersion = r.UInt16(),
            CharacterId = r.Int32(),
            Tick = r.UInt32(),
            State = ReadState(r),
            ContentHash = r.UInt64(),
            TuningHash = r.UInt64(),
        };
        // A payload that fails the reader's checks raises InvalidDataException instead of
        // returning a half-filled message.
        return r.Ok ? message : throw new System.IO.InvalidDataException("Malformed welcome.");
    }

    /// <summary>Throws <see cref="System.IO.InvalidDataException"/> on a short or foreign payload.</summary>
    public static SnapshotMessage ReadSnapshot(byte[] data)
    {
        // 2 is Snapshot's kind byte.
        var r = new Reader(data, 2);
        // Each Array call is given the fewest bytes one element takes. A character is 4 + 33 + 4 =
        // 41 (id, state, sequence) and an entity is 4 + 12 + 2 + 6 × 1 = 24, so adding a field to
        // either element also changes its number.
        var message = new SnapshotMessage
        {
            Tick = r.UInt32(),
            InputBacklog = r.Byte(),
            Characters = r.Array(41, x => new CharacterSnapshot
            {
                CharacterId = x.Int32(),
                State = ReadState(x),
                LastAppliedSequence = x.UInt32(),
            }),
            Entities = r.Array(24, x => new EntitySnapshot
            {
                EntityId = x.Int32(),
                Position = x.Vector3(),
                Yaw = x.UInt16(),
                EngagedWithViewer = x.Bool(),
                Stunned = x.Bool(),
                Provoked = x.Bool(),
                Bleeding = x.Bool(),
                Evading = x.Bool(),
                OpenedForViewer = x.Bool(),
            }),
        };
        // Same rule as for Welcome, with its own text so the two failures can be told apart.
        return r.Ok ? message : throw new System.IO.InvalidDataException("Malformed snapshot.");
    }

    public static bool TryReadChat(byte[] data, out ChatMessage message)
    {
        // 5 is Chat's kind byte. Name and Target are read with the name cap and Text with the
        // message cap, the same limits the header states.
        var r = new Reader(data, 5);
        // Finish gets the message only after every field has been read in order, and its bool is
        // what this method returns; each TryRead below follows this shape.
        return r.Finish(new ChatMessage
        {
            CharacterId = r.Int32(),
            Name = r.String(PlayerText.MaxNameBytes),
            Text = r.String(PlayerText.MaxMessageBytes),
            Channel = (ChatChannel)r.Byte(),
            Target = r.String(PlayerText.MaxNameBytes),
        }, out message);
    }

    public static bool TryReadRoster(byte[] data, out RosterMessage message)
    {
        var r = new Reader(data, 6);
        // A roster entry takes at least 6 bytes: an i32 id and the u16 length of an empty name.
        return r.Finish(new RosterMessage
        {
            Entries = r.Array(6, x => new RosterEntry { CharacterId = x.Int32(), Name = x.String(PlayerText.MaxNameBytes) }),
        }, out message);
    }

    public static bool TryReadSkills(byte[] data, out SkillsMessage message)
    {
        var r = new Reader(data, 7);
        // A skill entry is one SkillId byte and an i32 of XP, hence the element size of 5.
        return r.Finish(new SkillsMessage
        {
            CharacterId = r.Int32(),
            Entries = r.Array(5, x => new SkillEntry { Skill = (SkillId)x.Byte(), Xp = x.Int32() }),
        }, out message);
    }

    public static bool TryReadXpGain(byte[] data, out XpGainMessage message)
    {
        var r = new Reader(data, 8);
        // No array: Skill as a byte, then Amount and NewXp as i32s, nine bytes after the kind.
        return r.Finish(new XpGainMessage { Skill = (SkillId)r.Byte(), Amount = r.Int32(), NewXp = r.Int32() }, out message);
    }

    public static bool TryReadInteraction(byte[] data, out InteractionMessage message)
    {
        var r = new Reader(data, 11);
        // The target is read through ReadTarget, then two one-byte enums, Option before Reason.
        return r.Finish(new InteractionMessage
        {
            Target = ReadTarget(r),
            Option = (InteractionOption)r.Byte(),
            Reason = (InteractionEnd)r.Byte(),
        }, out message);
    }

    public static bool TryReadInventory(byte[] data, out InventoryMessage message)
    {
        var r = new Reader(data, 12);
        // Inventory slots are three i32s, 12 bytes each.
        return r.Finish(new InventoryMessage
        {
            Slots = r.Array(12, x => new InventorySlot { Slot = x.Int32(), ItemId = x.Int32(), Quantity = x.Int32() }),
        }, out message);
    }

    public static bool TryReadEquipment(byte[] data, out EquipmentMessage message)
    {
        var r = new Reader(data, 14);
        // An equipment entry is an EquipSlot byte plus an i32 item id, 5 bytes.
        return r.Finish(new EquipmentMessage
        {
            Slots = r.Array(5, x => new EquipmentEntry { Slot = (EquipSlot)x.Byte(), ItemId = x.Int32() }),
        }, out message);
    }

    public static bool TryReadEntitySpawn(byte[] data, out EntitySpawnMessage message)
    {
        var r = new Reader(data, 17);
        // An entity spawn is 4 + 4 + 12 + 2 + 4 = 26 bytes: id, definition id, position, yaw and
        // health.
        return r.Finish(new EntitySpawnMessage
        {
            Entities = r.Array(26, x => new EntitySpawn
            {
                EntityId = x.Int32(),
                DefId = x.Int32(),
                Position = x.Vector3(),
                Yaw = x.UInt16(),
                Health = x.Int32(),
            }),
        }, out message);
    }

    public static bool TryReadEntityDespawn(byte[] data, out EntityDespawnMessage message)
    {
        var r = new Reader(data, 18);
        // The list is bare i32 ids, so each element is 4 bytes.
        return r.Finish(new EntityDespawnMessage { EntityIds = r.Array(4, x => x.Int32()) }, out message);
    }

    public static bool TryReadDialogue(byte[] data, out DialogueMessage message)
    {
        var r = new Reader(data, 19);
        return r.Finish(new DialogueMessage
        {
            DialogueId = r.Int32(),
            NodeId = r.Int32(),
            Reason = (DialogueEnd)r.Byte(),
            Speaker = ReadTarget(r),
            Chooser = r.Int32(),
        }, out message);
    }

    public static bool TryReadGroundItemSpawn(byte[] data, out GroundItemSpawnMessage message)
    {
        var r = new Reader(data, 22);
        // A ground-item spawn is three i32s and then a Vector3: 4 + 4 + 4 + 12 = 24.
        return r.Finish(new GroundItemSpawnMessage
        {
            Items = r.Array(24, x => new GroundItemSpawn
            {
                GroundItemId = x.Int32(),
                ItemId = x.Int32(),
                Quantity = x.Int32(),
                Position = x.Vector3(),
            }),
        }, out message);
    }

    public static bool TryReadGroundItemDespawn(byte[] data, out GroundItemDespawnMessage message)
    {
        var r = new Reader(data, 23);
        // Like the entity despawn list, bare i32 ids of 4 bytes each.
        return r.Finish(new GroundItemDespawnMessage { GroundItemIds = r.Array(4, x => x.Int32()) }, out message);
    }

    public static bool TryReadCombat(byte[] data, out CombatMessage message)
    {
        var r = new Reader(data, 24);
        // Five bytes of target, then one byte of CombatEnd, six after the kind.
        return r.Finish(new CombatMessage { Target = ReadTarget(r), Reason = (CombatEnd)r.Byte() }, out message);
    }

    public static bool TryReadEntityHealth(byte[] data, out EntityHealthMessage message)
    {
        var r = new Reader(data, 25);
        // Each entry is two i32s, the entity id and its health, so 8 bytes.
        return r.Finish(new EntityHealthMessage
        {
            Entities = r.Array(8, x => new EntityHealth { EntityId = x.Int32(), Health = x.Int32() }),
        }, out message);
    }

    public static bool TryReadPlayerHealth(byte[] data, out PlayerHealthMessage message)
    {
        var r = new Reader(data, 26);
        return r.Finish(new PlayerHealthMessage { Health = r.Int32() }, out message);
    }

    public static bool TryReadAbilityCooldown(byte[] data, out AbilityCooldownMessage message)
    {
        var r = new Reader(data, 28);
        // The cooldown array comes first and the two u16 global values follow it, so their place
        // in the payload depends on the array's count.
        return r.Finish(new AbilityCooldownMessage
        {
            Active = r.Array(8, x => new AbilityCooldown { AbilityId = x.Int32(), RemainingTicks = x.Int32() }),
            GlobalTicks = r.UInt16(),
            GlobalLengthTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadShop(byte[] data, out ShopMessage message)
    {
        var r = new Reader(data, 29);
        // ShopId, the reason byte, then the keeper's five-byte target, ten bytes after the kind.
        return r.Finish(new ShopMessage { ShopId = r.Int32(), Reason = (ShopEnd)r.Byte(), Keeper = ReadTarget(r) }, out message);
    }

    public static bool TryReadSwing(byte[] data, out SwingMessage message)
    {
        var r = new Reader(data, 33);
        // Id, animation byte, five-byte target, u16 TravelTicks, BlowKind byte: 4 + 1 + 5 + 2 + 1
        // = 13 bytes.
        return r.Finish(new SwingMessage
        {
            CharacterId = r.Int32(),
            Animation = (AttackAnimation)r.Byte(),
            Target = ReadTarget(r),
            TravelTicks = r.UInt16(),
            Kind = (BlowKind)r.Byte(),
        }, out message);
    }

    public static bool TryReadPlayerFacing(byte[] data, out PlayerFacingMessage message)
    {
        var r = new Reader(data, 34);
        // Only a u16 yaw, two bytes after the kind.
        return r.Finish(new PlayerFacingMessage { Yaw = r.UInt16() }, out message);
    }

    public static bool TryReadEntitySwing(byte[] data, out EntitySwingMessage message)
    {
        var r = new Reader(data, 36);
        // Reach is a four-byte float placed between the u16 wind-up and the i32 target: 4 + 1 + 2
        // + 4 + 4 = 15 bytes.
        return r.Finish(new EntitySwingMessage
        {
            EntityId = r.Int32(),
            Special = r.Byte(),
            WindUpTicks = r.UInt16(),
            Reach = r.Single(),
            Target = r.Int32(),
        }, out message);
    }

    public static bool TryReadNextBlow(byte[] data, out NextBlowMessage message)
    {
        var r = new Reader(data, 37);
        // Three u16 tick counts, then an array of i32 ids with an element size of 4.
        return r.Finish(new NextBlowMessage
        {
            Ticks = r.UInt16(),
            IntervalTicks = r.UInt16(),
            QuickenedTicks = r.UInt16(),
            Armed = r.Array(4, x => x.Int32()),
        }, out message);
    }

    public static bool TryReadWardrobe(byte[] data, out WardrobeMessage message)
    {
        var r = new Reader(data, 39);
        // IsOpen, the reason byte and the tailor's target: 1 + 1 + 5 = 7 bytes.
        return r.Finish(new WardrobeMessage { IsOpen = r.Bool(), Reason = (WardrobeEnd)r.Byte(), Tailor = ReadTarget(r) }, out message);
    }

    public static bool TryReadAppearance(byte[] data, out AppearanceMessage message)
    {
        var r = new Reader(data, 42);
        // Two Appearance blocks follow the id, the character's own first and Gear second, each
        // laid out by ReadAppearance.
        return r.Finish(new AppearanceMessage
        {
            CharacterId = r.Int32(),
            Appearance = ReadAppearance(r),
            Gear = ReadAppearance(r),
        }, out message);
    }

    public static bool TryReadParty(byte[] data, out PartyMessage message)
    {
        var r = new Reader(data, 44);
        // A member takes at least 16 bytes: id 4, empty name 2, health 4, max health 4, and 2 for
        // the count of its quest array. Each quest position is 8 (i32 id, u32 step), read through
        // the nested reader q.
        return r.Finish(new PartyMessage
        {
            Result = (PartyResult)r.Byte(),
            PartyId = r.Int32(),
            LeaderCharacterId = r.Int32(),
            LootMode = (PartyLootMode)r.Byte(),
            LootTurns = r.UInt32(),
            LastLootCharacterId = r.Int32(),
            Members = r.Array(16, x => new PartyMember
            {
                CharacterId = x.Int32(),
                Name = x.String(PlayerText.MaxNameBytes),
                Health = x.Int32(),
                MaxHealth = x.Int32(),
                Quests = x.Array(8, q => new PartyQuestPosition { QuestId = q.Int32(), Step = q.UInt32() }),
            }),
        }, out message);
    }

    public static bool TryReadPartyInvite(byte[] data, out PartyInviteMessage message)
    {
        var r = new Reader(data, 45);
        // The sender's i32 id, then their name capped at MaxNameBytes; the trade request below has
        // the same shape under kind 64.
        return r.Finish(new PartyInviteMessage
        {
            FromCharacterId = r.Int32(),
            FromName = r.String(PlayerText.MaxNameBytes),
        }, out message);
    }

    public static bool TryReadBank(byte[] data, out BankMessage message)
    {
        var r = new Reader(data, 47);
        // The slots array comes after the IsOpen flag, the reason byte and the banker's target, at
        // 12 bytes per slot.
        return r.Finish(new BankMessage
        {
            IsOpen = r.Bool(),
            Reason = (BankEnd)r.Byte(),
            Banker = ReadTarget(r),
            Slots = r.Array(12, x => new BankSlot { Slot = x.Int32(), ItemId = x.Int32(), Quantity = x.Int32() }),
        }, out message);
    }

    public static bool TryReadFishing(byte[] data, out FishingMessage message)
    {
        var r = new Reader(data, 51);
        // A fixed layout with no arrays: target 5, three single bytes, u32 seed, two floats, two
        // i32s, a byte and a bool, 30 bytes after the kind.
        return r.Finish(new FishingMessage
        {
            Station = ReadTarget(r),
            Reason = (InteractionEnd)r.Byte(),
            Phase = (FishingPhase)r.Byte(),
            Luck = r.Byte(),
            Seed = r.UInt32(),
            CircleX = r.Single(),
            CircleZ = r.Single(),
            CatchItemId = r.Int32(),
            FoundItemId = r.Int32(),
            FoundQuantity = r.Byte(),
            FoundOnGround = r.Bool(),
        }, out message);
    }

    public static bool TryReadFishingPose(byte[] data, out FishingPoseMessage message)
    {
        var r = new Reader(data, 54);
        // 4 + 1 + 4 + 4 = 13 bytes: the character id, the phase and the hook's X and Z.
        return r.Finish(new FishingPoseMessage
        {
            CharacterId = r.Int32(),
            Phase = (FishingPhase)r.Byte(),
            HookX = r.Single(),
            HookZ = r.Single(),
        }, out message);
    }

    public static bool TryReadStationStorage(byte[] data, out StationStorageMessage message)
    {
        var r = new Reader(data, 55);
        // Sharers is an i32 read after the slot array, so where it sits depends on how many slots
        // came before it.
        return r.Finish(new StationStorageMessage
        {
            IsOpen = r.Bool(),
            Reason = (InteractionEnd)r.Byte(),
            Station = ReadTarget(r),
            Slots = r.Array(12, ReadStorageSlot),
            Sharers = r.Int32(),
        }, out message);
    }

    public static bool TryReadCarried(byte[] data, out CarriedMessage message)
    {
        var r = new Reader(data, 58);
        // Uses the same slot reader as station storage, followed by Sharers, BonusPermille, a
        // BonusKind byte and the GoesBack bool.
        return r.Finish(new CarriedMessage
        {
            Slots = r.Array(12, ReadStorageSlot),
            Sharers = r.Int32(),
            BonusPermille = r.Int32(),
            BonusKind = r.Byte(),
            GoesBack = r.Bool(),
        }, out message);
    }

    public static bool TryReadEntityStrike(byte[] data, out EntityStrikeMessage message)
    {
        var r = new Reader(data, 61);
        // Id, animation byte, the target's i32 id and a u16 travel time: 11 bytes.
        return r.Finish(new EntityStrikeMessage
        {
            EntityId = r.Int32(),
            Animation = (AttackAnimation)r.Byte(),
            Target = r.Int32(),
            TravelTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadPlayerCast(byte[] data, out PlayerCastMessage message)
    {
        var r = new Reader(data, 62);
        // Id, ability byte, u16 cast time and a float reach, also 11 bytes.
        return r.Finish(new PlayerCastMessage
        {
            CharacterId = r.Int32(),
            Ability = r.Byte(),
            CastTicks = r.UInt16(),
            Reach = r.Single(),
        }, out message);
    }

    public static bool TryReadTradeRequest(byte[] data, out TradeRequestMessage message)
    {
        var r = new Reader(data, 64);
        return r.Finish(new TradeRequestMessage
        {
            FromCharacterId = r.Int32(),
            FromName = r.String(PlayerText.MaxNameBytes),
        }, out message);
    }

    public static bool TryReadTrade(byte[] data, out TradeMessage message)
    {
        var r = new Reader(data, 65);
        // Two offer arrays, YourOffer then TheirOffer, at 12 bytes per slot. Both accept flags
        // come after them, so their position depends on both counts.
        return r.Finish(new TradeMessage
        {
            IsOpen = r.Bool(),
            Reason = (TradeEnd)r.Byte(),
            OtherCharacterId = r.Int32(),
            OtherName = r.String(PlayerText.MaxNameBytes),
            YourOffer = r.Array(12, ReadOfferSlot),
            TheirOffer = r.Array(12, ReadOfferSlot),
            YouAccepted = r.Bool(),
            TheyAccepted = r.Bool(),
        }, out message);
    }

    public static bool TryReadBlessing(byte[] data, out BlessingMessage message)
    {
        var r = new Reader(data, 69);
        // A bool and two floats, nine bytes.
        return r.Finish(new BlessingMessage { Active = r.Bool(), X = r.Single(), Z = r.Single() }, out message);
    }

    public static bool TryReadOutfitter(byte[] data, out OutfitterMessage message)
    {
        var r = new Reader(data, 70);
        // The kit is read through ReadKit, which lays the parts over StationKit.Default.
        return r.Finish(new OutfitterMessage
        {
            IsOpen = r.Bool(),
            Reason = (OutfitterEnd)r.Byte(),
            Outfitter = ReadTarget(r),
            Kit = ReadKit(r),
        }, out message);
    }

    public static bool TryReadStationKit(byte[] data, out StationKitMessage message)
    {
        var r = new Reader(data, 73);
        // An entity id followed by the kit's parts, one i32 each.
        return r.Finish(new StationKitMessage { EntityId = r.Int32(), Kit = ReadKit(r) }, out message);
    }

    public static bool TryReadQuestLog(byte[] data, out QuestLogMessage message)
    {
        var r = new Reader(data, 74);
        // A quest log entry is 4 + 4 + 4 + 4 = 16 bytes: i32 quest, u32 step, i32 count and u32
        // reached.
        return r.Finish(new QuestLogMessage
        {
            Entries = r.Array(16, x => new QuestLogEntry
            {
                QuestId = x.Int32(),
                Step = x.UInt32(),
                Count = x.Int32(),
                Reached = x.UInt32(),
            }),
        }, out message);
    }

    public static bool TryReadPlayerEnergy(byte[] data, out PlayerEnergyMessage message)
    {
        var r = new Reader(data, 79);
        // Energy travels as a single byte, so its value on the wire runs from 0 to 255.
        return r.Finish(new PlayerEnergyMessage { Value = r.Byte() }, out message);
    }

    public static bool TryReadPlayerMana(byte[] data, out PlayerManaMessage message)
    {
        var r = new Reader(data, 80);
        // Mana is a u16, from 0 to 65535 on the wire.
        return r.Finish(new PlayerManaMessage { Mana = r.UInt16() }, out message);
    }

    public static bool TryReadGroundEffect(byte[] data, out GroundEffectMessage message)
    {
        var r = new Reader(data, 81);
        // The position comes as three separate floats X, Y, Z (twelve bytes), between the ability
        // byte and the u16 duration.
        return r.Finish(new GroundEffectMessage
        {
            CharacterId = r.Int32(),
            Ability = r.Byte(),
            X = r.Single(),
            Y = r.Single(),
            Z = r.Single(),
            DurationTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadPlayerEmote(byte[] data, out PlayerEmoteMessage message)
    {
        var r = new Reader(data, 83);
        // Character id, emote byte and an i32 value: 9 bytes.
        return r.Finish(new PlayerEmoteMessage { CharacterId = r.Int32(), Emote = (EmoteId)r.Byte(), Value = r.Int32() }, out message);
    }

    public static bool TryReadPlayerFeedbackPoints(byte[] data, out PlayerFeedbackPointsMessage message)
    {
        var r = new Reader(data, 84);
        return r.Finish(new PlayerFeedbackPointsMessage { Points = r.Int32() }, out message);
    }

    public static bool TryReadPlayerChannel(byte[] data, out PlayerChannelMessage message)
    {
        var r = new Reader(data, 85);
        // Id, ability byte, target id and u16 duration: 4 + 1 + 4 + 2 = 11 bytes.
        return r.Finish(new PlayerChannelMessage
        {
            CharacterId = r.Int32(),
            Ability = r.Byte(),
            TargetId = r.Int32(),
            DurationTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadAbilityStrike(byte[] data, out AbilityStrikeMessage message)
    {
        var r = new Reader(data, 86);
        // The same 11-byte shape as PlayerChannel, with the last u16 read as LandsInTicks.
        return r.Finish(new AbilityStrikeMessage
        {
            CharacterId = r.Int32(),
            Ability = r.Byte(),
            TargetId = r.Int32(),
            LandsInTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadEntityImpact(byte[] data, out EntityImpactMessage message)
    {
        var r = new Reader(data, 87);
        // Id 4, special 1, position 12, radius 4 and fall ticks 2, 23 bytes in all.
        return r.Finish(new EntityImpactMessage
        {
            EntityId = r.Int32(),
            Special = r.Byte(),
            Position = r.Vector3(),
            Radius = r.Single(),
            FallTicks = r.UInt16(),
        }, out message);
    }

    public static bool TryReadCampCleared(byte[] data, out CampClearedMessage message)
    {
        var r = new Reader(data, 88);
        // A bool and two bytes, three after the kind.
        return r.Finish(new CampClearedMessage { Share = r.Bool(), TookPart = r.Byte(), Shares = r.Byte() }, out message);
    }

    public static bool TryReadPlayerLevelUp(byte[] data, out PlayerLevelUpMessage message)
    {
        var r = new Reader(data, 90);
        // Id, skill byte and an i32 level, 9 bytes.
        return r.Finish(new PlayerLevelUpMessage { CharacterId = r.Int32(), Skill = (SkillId)r.Byte(), Level = r.Int32() }, out message);
    }

    public static bool TryReadFish(byte[] data, out FishMessage message)
    {
        var r = new Reader(data, 91);
        // The longest fixed layout here, at 42 bytes after the kind: tick, id, mode byte, u16 mode
        // ticks, two floats, u16 heading, two target floats, three bytes, item id, two bytes and
        // grams.
        return r.Finish(new FishMessage
        {
            Tick = r.UInt32(),
            CharacterId = r.Int32(),
            Mode = (FishMode)r.Byte(),
            ModeTicks = r.UInt16(),
            X = r.Single(),
            Z = r.Single(),
            Heading = r.UInt16(),
            TargetX = r.Single(),
            TargetZ = r.Single(),
            Progress = r.Byte(),
            RunsLeft = r.Byte(),
            RunsTotal = r.Byte(),
            ItemId = r.Int32(),
            Tension = r.Byte(),
            Turning = r.Byte(),
            Grams = r.Int32(),
        }, out message);
    }

    public static bool TryReadStationFill(byte[] data, out StationFillMessage message)
    {
        var r = new Reader(data, 92);
        // An i32 entity id then two u16s, Count before Capacity, 8 bytes.
        return r.Finish(new StationFillMessage { EntityId = r.Int32(), Count = r.UInt16(), Capacity = r.UInt16() }, out message);
    }

    public static bool TryReadCollection(byte[] data, out CollectionMessage message)
    {
        var r = new Reader(data, 94);
        // A collection entry is a section byte plus four i32s: 1 + 4 × 4 = 17.
        return r.Finish(new CollectionMessage
        {
            Entries = r.Array(17, x => new CollectionEntry
            {
                Section = (CollectionSection)x.Byte(),
                ItemId = x.Int32(),
                PlaceDefId = x.Int32(),
                Count = x.Int32(),
                BiggestGrams = x.Int32(),
            }),
        }, out message);
    }

    public static bool TryReadCrafting(byte[] data, out CraftingMessage message)
    {
        var r = new Reader(data, 95);
        // Station definition id, reason byte and the station's five-byte target: 10 bytes.
        return r.Finish(new CraftingMessage
        {
            StationDefId = r.Int32(),
            Reason = (CraftEnd)r.Byte(),
            Station = ReadTarget(r),
        }, out message);
    }

    public static bool TryReadGatherPose(byte[] data, out GatherPoseMessage message)
    {
        var r = new Reader(data, 98);
        // Character id and skill byte, 5 bytes.
        return r.Finish(new GatherPoseMessage { CharacterId = r.Int32(), Skill = (SkillId)r.Byte() }, out message);
    }

    public static bool TryReadVein(byte[] data, out VeinMessage message)
    {
        var r = new Reader(data, 99);
        // Two i32s and a bool, 9 bytes.
        return r.Finish(new VeinMessage { PlacementId = r.Int32(), VeinDefId = r.Int32(), MinedOut = r.Bool() }, out message);
    }

    // ---- client to server ------------------------------------------------------------------------

    private static int Start(byte[] buffer, ServerEventType kind)
    {
        // The kind always goes at index 0, so every writer begins with this call.
        buffer[0] = (byte)kind;
        // 1 is the first free position, which each writer carries forward by ref; a message with
        // no fields ends here.
        return 1;
    }

    private static int WriteInts(byte[] buffer, ServerEventType kind, int first)
    {
        // Kind plus one i32 makes 5 bytes.
        int position = Start(buffer, kind);
        WriteInt32(buffer, ref position, first);
        return position;
    }

    private static int WriteInts(byte[] buffer, ServerEventType kind, int first, int second)
    {
        // Built on the one-int form, so a two-int message is kind, first, second: 9 bytes.
        int position = WriteInts(buffer, kind, first);
        WriteInt32(buffer, ref position, second);
        return position;
    }

    /// <summary>A byte (an enum) and then an int.</summary>
    private static int WriteByteInt(byte[] buffer, ServerEventType kind, byte first, int second)
    {
        // 1 + 1 + 4 = 6 bytes; callers cast their enum to byte before passing it.
        int position = Start(buffer, kind);
        WriteByte(buffer, ref position, first);
        WriteInt32(buffer, ref position, second);
        return position;
    }

    private static int WriteOneByte(byte[] buffer, ServerEventType kind, byte value)
    {
        // Kind and one value byte, 2 bytes.
        int position = Start(buffer, kind);
        WriteByte(buffer, ref position, value);
        return position;
    }

    /// <summary>
    /// Mirrors ReadTarget: the one-byte kind, then the four-byte id.
    /// </summary>
    private static void WriteTarget(byte[] buffer, ref int position, in InteractTarget target)
    {
        WriteByte(buffer, ref position, (byte)target.Kind);
        WriteInt32(buffer, ref position, target.Id);
    }

    public static int WriteInput(byte[] buffer, in InputMessage message)
    {
        // The kind and CharacterId go first through WriteInts, which leaves position at 5.
        int position = WriteInts(buffer, ServerEventType.Input, message.CharacterId);
        // A null Commands array goes out as a count of zero, so the message is then 1 + 4 + 2 = 7
        // bytes.
        InputCommand[] commands = message.Commands ?? System.Array.Empty<InputCommand>();
        // Each command after this count takes 4 + 1 + 1 + 2 + 2 + 1 = 11 bytes, so three commands
        // make 7 + 33 = 40 in all.
        WriteUInt16(buffer, ref position, (ushort)commands.Length);
        foreach (InputCommand command in commands)
        {
            WriteUInt32(buffer, ref position, command.Sequence);
            // The byte cast keeps the value's two's-complement bits for the i8 field, so a move of
            // -1 goes out as 255.
            WriteByte(buffer, ref position, (byte)command.MoveX);
            WriteByte(buffer, ref position, (byte)command.MoveZ);
            WriteUInt16(buffer, ref position, command.Yaw);
            WriteUInt16(buffer, ref position, command.Pitch);
            // Buttons is squeezed into one byte, the last field of each command.
            WriteByte(buffer, ref position, (byte)command.Buttons);
        }
        // Writing began at 0, so the final position is the number of bytes to send.
        return position;
    }

    public static int WriteChatSend(byte[] buffer, string text, ChatChannel channel, int targetId)
    {
        // ChatSend uses the Chat kind; the text string comes first, then the channel byte and the
        // target id.
        int position = Start(buffer, ServerEventType.Chat);
        WriteString(buffer, ref position, text);
        WriteByte(buffer, ref position, (byte)channel);
        WriteInt32(buffer, ref position, targetId);
        return position;
    }

    public static int WriteSkillsRequest(byte[] buffer, in SkillsRequestMessage message)
        => WriteInts(buffer, ServerEventType.SkillsRequest, message.CharacterId);

    public static int WriteInteract(byte[] buffer, in InteractMessage message)
    {
        // Kind, five-byte target and option byte: 7 bytes.
        int position = Start(buffer, ServerEventType.Interact);
        WriteTarget(buffer, ref position, message.Target);
        WriteByte(buffer, ref position, (byte)message.Option);
        return position;
    }

    public static int WriteUseItem(byte[] buffer, in UseItemMessage message)
        => WriteInts(buffer, ServerEventType.UseItem, message.FromSlot, message.OnSlot);

    public static int WriteEquip(byte[] buffer, in EquipMessage message)
        => WriteInts(buffer, ServerEventType.Equip, message.BagSlot);

    public static int WriteUnequip(byte[] buffer, in UnequipMessage message)
        => WriteOneByte(buffer, ServerEventType.Unequip, (byte)message.Slot);

    /// <summary>
    /// OptionId is cast to int so it travels as the second i32 of an ordinary two-int message.
    /// </summary>
    public static int WriteDialogueChoose(byte[] buffer, in DialogueChooseMessage message)
        => WriteInts(buffer, ServerEventType.DialogueChoose, message.NodeId, (int)message.OptionId);

    public static int WriteDropItem(byte[] buffer, in DropItemMessage message)
        => WriteInts(buffer, ServerEventType.DropItem, message.BagSlot);

    public static int WriteActivateAbility(byte[] buffer, in ActivateAbilityMessage message)
    {
        // The ability id goes through WriteInts, then the five-byte target and two ground floats:
        // 1 + 4 + 5 + 4 + 4 = 18 bytes.
        int position = WriteInts(buffer, ServerEventType.ActivateAbility, message.AbilityId);
        WriteTarget(buffer, ref position, message.Target);
        WriteSingle(buffer, ref position, message.GroundX);
        WriteSingle(buffer, ref position, message.GroundZ);
        return position;
    }

    public static int WriteShopBuy(byte[] buffer, in ShopBuyMessage message)
        => WriteInts(buffer, ServerEventType.ShopBuy, message.ItemId);

    public static int WriteShopSell(byte[] buffer, in ShopSellMessage message)
        => WriteInts(buffer, ServerEventType.ShopSell, message.BagSlot);

    /// <summary>
    /// A message with no fields is the kind byte alone, so Start's 1 is the whole length; the
    /// message argument is not read.
    /// </summary>
    public static int WriteShopClose(byte[] buffer, in ShopCloseMessage message)
        => Start(buffer, ServerEventType.ShopClose);

    public static int WriteMoveItem(byte[] buffer, in MoveItemMessage message)
        => WriteInts(buffer, ServerEventType.MoveItem, message.FromSlot, message.ToSlot);

    public static int WriteEatItem(byte[] buffer, in EatItemMessage message)
        => WriteInts(buffer, ServerEventType.EatItem, message.BagSlot);

    /// <summary>
    /// The slot enum goes as one byte, then the piece id as an i32.
    /// </summary>
    public static int WriteSetPiece(byte[] buffer, in SetPieceMessage message)
        => WriteByteInt(buffer, ServerEventType.SetPiece, (byte)message.Slot, message.PieceId);

    public static int WriteSetSkinTone(byte[] buffer, in SetSkinToneMessage message)
        => WriteOneByte(buffer, ServerEventType.SetSkinTone, (byte)message.Tone);

    public static int WriteSetHairTone(byte[] buffer, in SetHairToneMessage message)
        => WriteOneByte(buffer, ServerEventType.SetHairTone, (byte)message.Tone);

    public static int WriteSetBodyType(byte[] buffer, in SetBodyTypeMessage message)
        => WriteOneByte(buffer, ServerEventType.SetBodyType, (byte)message.Body);

    public static int WriteWardrobeClose(byte[] buffer, in WardrobeCloseMessage message)
        => Start(buffer, ServerEventType.WardrobeClose);

    public static int WritePartyAction(byte[] buffer, in PartyActionMessage message)
        => WriteByteInt(buffer, ServerEventType.PartyAction, (byte)message.Action, message.CharacterId);

    public static int WriteBankDeposit(byte[] buffer, in BankDepositMessage message)
        => WriteInts(buffer, ServerEventType.BankDeposit, message.BagSlot, message.Quantity);

    public static int WriteBankWithdraw(byte[] buffer, in BankWithdrawMessage message)
        => WriteInts(buffer, ServerEventType.BankWithdraw, message.BankSlot, message.Quantity);

    public static int WriteBankClose(byte[] buffer, in BankCloseMessage message)
        => Start(buffer, ServerEventType.BankClose);

    public static int WriteBankDepositBag(byte[] buffer, in BankDepositBagMessage message)
        => Start(buffer, ServerEventType.BankDepositBag);

    public static int WriteBankDepositWorn(byte[] buffer, in BankDepositWornMessage message)
        => Start(buffer, ServerEventType.BankDepositWorn);

    public static int WriteFishingCast(byte[] buffer, in FishingCastMessage message)
        => Start(buffer, ServerEventType.FishingCast);

    public static int WriteStationTake(byte[] buffer, in StationTakeMessage message)
        => WriteInts(buffer, ServerEventType.StationTake, message.Slot, message.Quantity);

    public static int WriteStationStorageClose(byte[] buffer, in StationStorageCloseMessage message)
        => Start(buffer, ServerEventType.StationStorageClose);

    public static int WriteTradeAction(byte[] buffer, in TradeActionMessage message)
        => WriteByteInt(buffer, ServerEventType.TradeAction, (byte)message.Action, message.CharacterId);

    public static int WriteTradeOffer(byte[] buffer, in TradeOfferMessage message)
        => WriteInts(buffer, ServerEventType.TradeOffer, message.BagSlot, message.Quantity);

    public static int WriteTradeRetract(byte[] buffer, in TradeRetractMessage message)
        => WriteInts(buffer, ServerEventType.TradeRetract, message.BagSlot);

    public static int WriteSetStationPart(byte[] buffer, in SetStationPartMessage message)
        => WriteByteInt(buffer, ServerEventType.SetStationPart, (byte)message.Slot, message.PartId);

    public static int WriteOutfitterClose(byte[] buffer, in OutfitterCloseMessage message)
        => Start(buffer, ServerEventType.OutfitterClose);

    /// <summary>
    /// StepId is cast to int so it fills the second i32 of the pair.
    /// </summary>
    public static int WriteQuestRewind(byte[] buffer, in QuestRewindMessage message)
        => WriteInts(buffer, ServerEventType.QuestRewind, message.QuestId, (int)message.StepId);

    public static int WriteReadItem(byte[] buffer, in ReadItemMessage message)
        => WriteInts(buffer, ServerEventType.ReadItem, message.BagSlot);

    public static int WriteEmote(byte[] buffer, in EmoteMessage message)
        => WriteOneByte(buffer, ServerEventType.Emote, (byte)message.Emote);

    public static int WriteLevelUp(byte[] buffer, in LevelUpMessage message)
        => WriteByteInt(buffer, ServerEventType.LevelUp, (byte)message.Skill, message.Level);

    public static int WritePutDown(byte[] buffer, in PutDownMessage message)
        => Start(buffer, ServerEventType.PutDown);

    public static int WriteCraft(byte[] buffer, in CraftMessage message)
    {
        // The recipe id comes first as an i32, right after the kind.
        int position = WriteInts(buffer, ServerEventType.Craft, message.RecipeId);
        // Count takes one byte, so the message is 1 + 4 + 1 = 6 bytes.
        WriteByte(buffer, ref position, message.Count);
        return position;
    }

    public static int WriteCraftClose(byte[] buffer, in CraftCloseMessage message)
        => Start(buffer, ServerEventType.CraftClose);
}
