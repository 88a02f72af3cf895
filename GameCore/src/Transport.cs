/*
 * Network contracts for both ends of a connection. The client interface has no callbacks: requests
 * go out through void methods, and each incoming message type has its own TryReceive method that
 * returns a bool with the message as an out value, so a caller polls every kind it cares about.
 * The server interface funnels every client request into ServerEvent values from a single
 * TryDequeueEvent, and sends replies either to one peer id or through Broadcast methods that take
 * no peer id. Most message parameters use in, which passes the struct by read-only reference
 * instead of copying it.
 */
namespace GameCore;

public interface IClientTransport
{
    void Connect();
    void Disconnect();
    void Poll();
    ClientConnectionState State { get; }
    /// <summary>
    /// LastRefusal holds a RefusalReason, the same enum the server passes to Disconnect along with
    /// a peer id.
    /// </summary>
    RefusalReason LastRefusal { get; }
    LinkStatistics Statistics { get; }
    /// <summary>
    /// The only client send that takes a whole message struct, passed by in reference; the other
    /// sends take the message's fields as separate arguments.
    /// </summary>
    void SendInput(in InputMessage message);
    bool TryReceiveWelcome(out WelcomeMessage message);
    bool TryReceiveSnapshot(out SnapshotMessage snapshot);
    /// <summary>
    /// targetId travels with the channel, and ServerEvent keeps it as TargetId alongside Text and
    /// Channel.
    /// </summary>
    void SendChat(string text, ChatChannel channel, int targetId);
    bool TryReceiveChat(out ChatMessage message);
    bool TryReceiveRoster(out RosterMessage roster);
    void SendPartyAction(PartyAction action, int characterId);
    bool TryReceiveParty(out PartyMessage message);
    bool TryReceivePartyInvite(out PartyInviteMessage message);
    void SendTradeAction(TradeAction action, int characterId);
    void SendTradeOffer(int bagSlot, int quantity);
    void SendTradeRetract(int bagSlot);
    bool TryReceiveTrade(out TradeMessage message);
    bool TryReceiveTradeRequest(out TradeRequestMessage message);
    /// <summary>
    /// Takes a character id, matching SkillsRequestMessage, and SkillsMessage echoes a CharacterId
    /// along with its entries.
    /// </summary>
    void RequestSkills(int characterId);
    bool TryReceiveSkills(out SkillsMessage message);
    bool TryReceiveXpGain(out XpGainMessage message);
    bool TryReceiveQuestLog(out QuestLogMessage message);
    /// <summary>
    /// Sends the same target and option pair that InteractMessage holds; results are read through
    /// TryReceiveInteraction as an InteractionMessage with an InteractionEnd reason.
    /// </summary>
    void Interact(in InteractTarget target, InteractionOption option);
    bool TryReceiveInteraction(out InteractionMessage message);
    bool TryReceiveEntitySpawn(out EntitySpawnMessage message);
    bool TryReceiveEntityDespawn(out EntityDespawnMessage message);
    bool TryReceiveEntityHealth(out EntityHealthMessage message);
    bool TryReceiveCombat(out CombatMessage message);
    bool TryReceiveSwing(out SwingMessage message);
    bool TryReceiveEntitySwing(out EntitySwingMessage message);
    bool TryReceiveEntityStrike(out EntityStrikeMessage message);
    bool TryReceiveEntityImpact(out EntityImpactMessage message);
    bool TryReceiveCampCleared(out CampClearedMessage message);
    bool TryReceivePlayerCast(out PlayerCastMessage message);
    bool TryReceiveGroundEffect(out GroundEffectMessage message);
    bool TryReceivePlayerChannel(out PlayerChannelMessage message);
    bool TryReceiveAbilityStrike(out AbilityStrikeMessage message);
    bool TryReceivePlayerEmote(out PlayerEmoteMessage message);
    bool TryReceivePlayerLevelUp(out PlayerLevelUpMessage message);
    bool TryReceivePlayerHealth(out PlayerHealthMessage message);
    bool TryReceivePlayerFeedbackPoints(out PlayerFeedbackPointsMessage message);
    bool TryReceivePlayerEnergy(out PlayerEnergyMessage message);
    bool TryReceivePlayerMana(out PlayerManaMessage message);
    bool TryReceivePlayerFacing(out PlayerFacingMessage message);
    bool TryReceiveInventory(out InventoryMessage message);
    void UseItem(int fromSlot, int onSlot);
    bool TryReceiveEquipment(out EquipmentMessage message);
    void Equip(int bagSlot);
    void Unequip(EquipSlot slot);
    void ChooseDialogue(int nodeId, uint optionId);
    bool TryReceiveDialogue(out DialogueMessage message);
    void BuyFromShop(int itemId);
    void SellToShop(int bagSlot);
    void CloseShop();
    bool TryReceiveShop(out ShopMessage message);
    void Craft(int recipeId, int count);
    void CloseCrafting();
    bool TryReceiveCrafting(out CraftingMessage message);
    void SetPiece(AppearanceSlot slot, int pieceId);
    void SetSkinTone(SkinTone tone);
    void SetHairTone(HairTone tone);
    void SetBodyType(BodyType body);
    void CloseWardrobe();
    bool TryReceiveWardrobe(out WardrobeMessage message);
    /// <summary>
    /// DepositToBank takes a bag slot while WithdrawFromBank takes a bank slot, so the two indexes
    /// refer to different containers.
    /// </summary>
    void DepositToBank(int bagSlot, int quantity);
    void WithdrawFromBank(int bankSlot, int quantity);
    void CloseBank();
    /// <summary>
    /// The whole-container deposits take no arguments; ServerEventType lists them as BankDepositBag
    /// and BankDepositWorn.
    /// </summary>
    void DepositBagToBank();
    void DepositWornToBank();
    /// <summary>
    /// The arguments mirror QuestRewindMessage's QuestId and StepId fields.
    /// </summary>
    void RewindQuest(int questId, uint stepId);
    bool TryReceiveBank(out BankMessage message);
    void CastLine();
    void PutDown();
    bool TryReceiveFishing(out FishingMessage message);
    bool TryReceiveFishingPose(out FishingPoseMessage message);
    bool TryReceiveGatherPose(out GatherPoseMessage message);
    bool TryReceiveVein(out VeinMessage message);
    bool TryReceiveFish(out FishMessage message);
    /// <summary>
    /// Slot indexes the station's storage, using the same numbering that StorageSlot.Slot carries
    /// in StationStorageMessage.
    /// </summary>
    void TakeFromStation(int slot, int quantity);
    void CloseStationStorage();
    bool TryReceiveStationStorage(out StationStorageMessage message);
    bool TryReceiveCarried(out CarriedMessage message);
    bool TryReceiveBlessing(out BlessingMessage message);
    /// <summary>
    /// Carries the same slot and part id pair as SetStationPartMessage.
    /// </summary>
    void SetStationPart(StationPartSlot slot, int partId);
    void CloseOutfitter();
    bool TryReceiveOutfitter(out OutfitterMessage message);
    bool TryReceiveStationKit(out StationKitMessage message);
    bool TryReceiveStationFill(out StationFillMessage message);
    bool TryReceiveCollection(out CollectionMessage message);
    bool TryReceiveAppearance(out AppearanceMessage message);
    void DropItem(int bagSlot);
    void MoveItem(int fromSlot, int toSlot);
    void EatItem(int bagSlot);
    void ReadItem(int bagSlot);
    void Emote(EmoteId emote);
    /// <summary>
    /// Sends a skill and a level, the two fields of LevelUpMessage; the broadcast form,
    /// PlayerLevelUpMessage, adds a CharacterId.
    /// </summary>
    void ShowLevelUp(SkillId skill, int level);
    bool TryReceiveGroundItemSpawn(out GroundItemSpawnMessage message);
    bool TryReceiveGroundItemDespawn(out GroundItemDespawnMessage message);
    /// <summary>
    /// Takes an ability id, an InteractTarget by in reference, and a ground point given as X and Z
    /// only, with no height value.
    /// </summary>
    void ActivateAbility(int abilityId, in InteractTarget target, float groundX, float groundZ);
    bool TryReceiveAbilityCooldown(out AbilityCooldownMessage message);
    bool TryReceiveNextBlow(out NextBlowMessage message);
}

public interface IServerTransport
{
    /// <summary>
    /// The single entry point for incoming traffic: connections, disconnections and every client
    /// request arrive here as ServerEvent values tagged by Type.
    /// </summary>
    bool TryDequeueEvent(out ServerEvent evt);
    void SendWelcome(int peerId, in WelcomeMessage message);
    void SendSnapshot(int peerId, in SnapshotMessage snapshot);
    /// <summary>
    /// Chat has both forms, BroadcastChat with no peer and SendChat for one peer id, while the
    /// roster goes out only by broadcast.
    /// </summary>
    void BroadcastChat(in ChatMessage message);
    void SendChat(int peerId, in ChatMessage message);
    void BroadcastRoster(in RosterMessage roster);
    void SendParty(int peerId, in PartyMessage message);
    void SendPartyInvite(int peerId, in PartyInviteMessage message);
    void SendSkills(int peerId, in SkillsMessage message);
    void SendXpGain(int peerId, in XpGainMessage message);
    void SendQuestLog(int peerId, in QuestLogMessage message);
    void SendInteraction(int peerId, in InteractionMessage message);
    void SendInventory(int peerId, in InventoryMessage message);
    void SendEquipment(int peerId, in EquipmentMessage message);
    void SendEntitySpawn(int peerId, in EntitySpawnMessage message);
    void SendEntityDespawn(int peerId, in EntityDespawnMessage message);
    void SendEntityHealth(int peerId, in EntityHealthMessage message);
    void SendCombat(int peerId, in CombatMessage message);
    /// <summary>
    /// Fishing pose, gather pose, vein and appearance each have both a Broadcast and a per-peer
    /// Send form. Swing, player cast, ground effect, channel, ability strike, emote, level-up and
    /// fish have only the Broadcast form.
    /// </summary>
    void BroadcastSwing(in SwingMessage message);
    void SendEntitySwing(int peerId, in EntitySwingMessage message);
    void SendEntityStrike(int peerId, in EntityStrikeMessage message);
    void SendEntityImpact(int peerId, in EntityImpactMessage message);
    void SendCampCleared(int peerId, in CampClearedMessage message);
    void BroadcastPlayerCast(in PlayerCastMessage message);
    void BroadcastGroundEffect(in GroundEffectMessage message);
    void BroadcastPlayerChannel(in PlayerChannelMessage message);
    void BroadcastAbilityStrike(in AbilityStrikeMessage message);
    void BroadcastPlayerEmote(in PlayerEmoteMessage message);
    void BroadcastPlayerLevelUp(in PlayerLevelUpMessage message);
    void SendPlayerHealth(int peerId, in PlayerHealthMessage message);
    void SendPlayerFeedbackPoints(int peerId, in PlayerFeedbackPointsMessage message);
    void SendPlayerEnergy(int peerId, in PlayerEnergyMessage message);
    void SendPlayerMana(int peerId, in PlayerManaMessage message);
    void SendPlayerFacing(int peerId, in PlayerFacingMessage message);
    void SendDialogue(int peerId, in DialogueMessage message);
    void SendShop(int peerId, in ShopMessage message);
    void SendCrafting(int peerId, in CraftingMessage message);
    void SendWardrobe(int peerId, in WardrobeMessage message);
    void SendBank(int peerId, in BankMessage message);
    void SendTrade(int peerId, in TradeMessage message);
    void SendTradeRequest(int peerId, in TradeRequestMessage message);
    void SendFishing(int peerId, in FishingMessage message);
    void BroadcastFishingPose(in FishingPoseMessage message);
    void SendFishingPose(int peerId, in FishingPoseMessage message);
    void BroadcastGatherPose(in GatherPoseMessage message);
    void SendGatherPose(int peerId, in GatherPoseMessage message);
    void BroadcastVein(in VeinMessage message);
    void SendVein(int peerId, in VeinMessage message);
    void BroadcastFish(in FishMessage message);
    void SendStationStorage(int peerId, in StationStorageMessage message);
    void SendCarried(int peerId, in CarriedMessage message);
    void SendBlessing(int peerId, in BlessingMessage message);
    void SendOutfitter(int peerId, in OutfitterMessage message);
    void SendStationKit(int peerId, in StationKitMessage message);
    void SendStationFill(int peerId, in StationFillMessage message);
    void SendCollection(int peerId, in CollectionMessage message);
    void BroadcastAppearance(in AppearanceMessage message);
    void SendAppearance(int peerId, in AppearanceMessage message);
    void SendGroundItemSpawn(int peerId, in GroundItemSpawnMessage message);
    void SendGroundItemDespawn(int peerId, in GroundItemDespawnMessage message);
    void SendAbilityCooldown(int peerId, in AbilityCooldownMessage message);
    void SendNextBlow(int peerId, in NextBlowMessage message);
    /// <summary>
    /// Takes a RefusalReason, so a disconnect carries a reason drawn from the same set a client
    /// reports through LastRefusal.
    /// </summary>
    void Disconnect(int peerId, RefusalReason reason);
}
