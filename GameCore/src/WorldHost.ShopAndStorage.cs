using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;
public sealed partial class WorldHost
{
    InteractionEnd RecordUse(Peer actor, in Interactable placement, InteractableDef def)
    {
        // The actor is always first in the list, so the actor's own outcome is seen even when no
        // other member is present.
        CollectPartyPresentAt(actor, placement.Position, _questPresent);
        QuestAdvance actorOutcome = QuestAdvance.NotOnStep;
        bool anyAdvanced = false;
        for (int i = 0; i < _questPresent.Count; i++)
        {
            QuestAdvance step = AdvanceObjectives(_questPresent[i], QuestObjectiveKind.Use,
                def.Id, 0, actor.Inventory);
            if (ReferenceEquals(_questPresent[i], actor))
                actorOutcome = step;
            anyAdvanced |= step == QuestAdvance.Advanced;
        }
        // The actor's own result decides first; only when the actor isn't on the step does a
        // member's advance still stop the interaction.
        if (actorOutcome == QuestAdvance.Advanced)
            return InteractionEnd.Stopped;
        if (actorOutcome == QuestAdvance.NoRoom)
            return InteractionEnd.InventoryFull;
        return anyAdvanced ? InteractionEnd.Stopped : InteractionEnd.Unavailable;
    }
    /// <summary>The Reach objectives a peer's party meets by arriving at a
    /// placement, told to every member present there.</summary>
    void RecordArrival(Peer arriver, in Interactable place)
    {
        CollectPartyPresentAt(arriver, place.Position, _questPresent);
        for (int i = 0; i < _questPresent.Count; i++)
            AdvanceObjectives(_questPresent[i], QuestObjectiveKind.Reach,
                place.DefId, 0, arriver.Inventory);
    }
    /// <summary>The Read objectives a peer's party meets by reading an item,
    /// told to every member present where the reader stands.</summary>
    void RecordRead(Peer reader, ItemDef def)
    {
        CharacterState state;
        if (!_world.TryGetState(reader.CharacterId, out state))
            return;
        CollectPartyPresentAt(reader, state.Position, _questPresent);
        for (int i = 0; i < _questPresent.Count; i++)
            AdvanceObjectives(_questPresent[i], QuestObjectiveKind.Read,
                def.Id, 0, reader.Inventory);
    }
    /// <summary>The Deliver objectives a delivery meets, credited with
    /// `delivered` against the collector, for every party member present at
    /// the placement.</summary>
    void RecordDelivery(Peer carrier, InteractableDef collector,
        in Interactable placement, int delivered)
    {
        CollectPartyPresentAt(carrier, placement.Position, _questPresent);
        for (int i = 0; i < _questPresent.Count; i++)
            AdvanceObjectives(_questPresent[i], QuestObjectiveKind.Deliver,
                collector.Id, delivered, carrier.Inventory);
    }
    /// <summary>The authored ambush a delivery step calls out, or 0 for none —
    /// looked up across every tracked, unfinished step.</summary>
    int ForcedAmbushFor(Peer peer)
    {
        // The tracked quests are copied into a scratch list first because advancing a step can
        // rewrite peer.Quests while the walk is still going.
        peer.Quests.CopyTo(_questWalk);
        for (int i = 0; i < _questWalk.Count; i++)
        {
            var entry = _questWalk[i];
            // Step uint.MaxValue marks a completed quest (the quest command's "done" sets it), so
            // finished quests never supply an ambush.
            if (entry.Step == uint.MaxValue)
                continue;
            if (!_defs.Quests.TryGet(entry.QuestId, out var quest))
                continue;
            if (!quest.TryGetStep(entry.Step, out var step))
                continue;
            if (step.Objective != QuestObjectiveKind.Deliver || step.AmbushDefId == 0)
                continue;
            // An ambush id that no longer resolves to an entity def is passed over and the search
            // goes on to later steps rather than returning a dead id.
            if (_defs.Entities.TryGet(step.AmbushDefId, out _))
                return step.AmbushDefId;
        }
        return 0;
    }
    /// <summary>Tell the peer's open quest steps of `kind` against `targetId`
    /// what happened.  An advance outranks a full bag.  A step whose worn
    /// items aren't worn, or whose carried item isn't carried in `actorBag`,
    /// is skipped; `actorBag` null counts as carrying nothing.</summary>
    QuestAdvance AdvanceObjectives(Peer peer, QuestObjectiveKind kind,
        int targetId, int amount, Inventory actorBag)
    {
        // The walk runs over a copy, since TryAdvanceQuest and Set below rewrite peer.Quests in
        // the middle of the loop.
        peer.Quests.CopyTo(_questWalk);
        QuestAdvance outcome = QuestAdvance.NotOnStep;
        for (int i = 0; i < _questWalk.Count; i++)
        {
            var entry = _questWalk[i];
            if (entry.Step == uint.MaxValue)
                continue;
            if (!_defs.Quests.TryGet(entry.QuestId, out var quest))
                continue;
            if (!quest.TryGetStep(entry.Step, out var step))
                continue;
            if (step.Objective != kind || step.TargetId != targetId)
                continue;
            if (!DialogueCondition.IsWearingAll(peer.Equipment, step))
                continue;
            // Carrying is checked against the actor's bag, not the member's, so party members
            // present are credited on what the actor holds.
            if (step.RequiresCarrying
                && (actorBag == null
                    || actorBag.CountOf(step.CarriedItemId) < step.CarriedCount))
                continue;
            QuestAdvance step_outcome = QuestAdvance.NotOnStep;
            switch (kind)
            {
                case QuestObjectiveKind.Kill:
                    // A kill short of the step's count is banked on the step
                    int accrued = entry.Count + amount;
                    if (accrued >= step.Count)
                        step_outcome = TryAdvanceQuest(peer, quest, step.Id, false, 0);
                    else
                    {
                        peer.Quests.Set(quest.Id, step.Id, accrued, 0);
                        SendQuestLog(peer);
                        // Banking a partial kill still reports Advanced, so the caller treats
                        // progress as an advance even when the step stays put.
                        step_outcome = QuestAdvance.Advanced;
                    }
                    break;
                case QuestObjectiveKind.Use:
                case QuestObjectiveKind.Read:
                case QuestObjectiveKind.Reach:
                    step_outcome = TryAdvanceQuest(peer, quest, step.Id, false, 0);
                    break;
                case QuestObjectiveKind.Deliver:
                    // A delivery short of the step's count is not banked as kills are; it simply
                    // leaves the step untouched.
                    if (amount < step.Count)
                        break;
                    step_outcome = TryAdvanceQuest(peer, quest, step.Id, false, 0);
                    break;
            }
            // Once any step has advanced, a later NoRoom can't demote the outcome; NoRoom only
            // replaces NotOnStep or another NoRoom.
            if (step_outcome == QuestAdvance.Advanced
                || (outcome != QuestAdvance.Advanced && step_outcome == QuestAdvance.NoRoom))
                outcome = step_outcome;
        }
        return outcome;
    }
    /// <summary>Every peer of the party `actor` is in, `actor` first, that is
    /// online and has `at` in view.</summary>
    void CollectPartyPresentAt(Peer actor, Vector3 at, List<Peer> into)
    {
        into.Clear();
        into.Add(actor);
        if (!_parties.TryGetForCharacter(actor.CharacterId, out var party))
            return;
        var members = party.Members;
        for (int i = 0; i < members.Count; i++)
        {
            int characterId = members[i];
            // A member is counted only if online, with a known world state and `at` in view; the
            // actor is skipped here because it was added first.
            if (characterId != actor.CharacterId
                && _peersByCharacter.TryGetValue(characterId, out var member)
                && _world.TryGetState(member.CharacterId, out var state)
                && InterestRules.IsInView(state.Position, at, false))
                into.Add(member);
        }
    }
    /// <summary>Every peer of the party `actor` is in, `actor` first, that can
    /// see the entity `entityId`.</summary>
    void CollectPartySeeing(Peer actor, int entityId, List<Peer> into)
    {
        into.Clear();
        into.Add(actor);
        if (!_parties.TryGetForCharacter(actor.CharacterId, out var party))
            return;
        var members = party.Members;
        for (int i = 0; i < members.Count; i++)
        {
            int characterId = members[i];
            // Visibility comes from the member's own VisibleEntities set, not from distance,
            // unlike CollectPartyPresentAt.
            if (characterId != actor.CharacterId
                && _peersByCharacter.TryGetValue(characterId, out var member)
                && member.VisibleEntities.Contains(entityId))
                into.Add(member);
        }
    }
    /// <summary>The quest-log slash command:
    ///
    ///   /quest &lt;key&gt; reset          the chronicle before its start
    ///   /quest &lt;key&gt; &lt;step&gt;          on the named step
    ///   /quest &lt;key&gt; done           completed ("complete" also works)
    /// </summary>
    void RunQuestCommand(Peer peer, string key, string what)
    {
        if (!_defs.Quests.TryGetByKey(key, out var quest))
            return;
        // Reset puts the quest on step 0 with no count and no furthest-reached record.
        if (string.Equals(what, "reset", StringComparison.OrdinalIgnoreCase))
            peer.Quests.Set(quest.Id, 0, 0, 0);
        else if (string.Equals(what, "done", StringComparison.OrdinalIgnoreCase)
            || string.Equals(what, "complete", StringComparison.OrdinalIgnoreCase))
            peer.Quests.Set(quest.Id, uint.MaxValue, 0, 0);
        else if (quest.TryGetStep(what, out var step))
        {
            // A step stepped back to keeps the furthest step ever reached
            peer.Quests.TryGet(quest.Id, out var held);
            // Keeping the furthest step lets a step chosen backwards leave earlier progress
            // recorded.
            peer.Quests.Set(quest.Id, step.Id, 0, Furthest(quest, held.Reached, step.Id));
        }
        else
            return;
        SendQuestLog(peer);
    }
    void UpdateRoamAttractions()
    {
        // Attractions are only rebuilt when the set of dealt veins has changed since the last time
        // they were told.
        if (_roamVeinsTold && SameSpots())
            return;
        _roamVeinsTold = true;
        _roamVeinSpots.Clear();
        foreach (int oneBased in _dealtVeins.Keys)
            _roamVeinSpots.Add(oneBased);
        _roamAttractions.Clear();
        foreach (int oneBased in _dealtVeins.Keys)
            if (oneBased >= 1 && oneBased <= _content.Interactables.Count)
                _roamAttractions.Add(_content.Interactables.At(oneBased - 1).Position);
        _entities.SetAttractions(_roamAttractions);
    }
    bool SameSpots()
    {
        if (_dealtVeins.Count != _roamVeinSpots.Count)
            return false;
        foreach (int oneBased in _dealtVeins.Keys)
            if (!_roamVeinSpots.Contains(oneBased))
                return false;
        return true;
    }
    // ---- Keepers ---------------------------------------------------------------
    void OpenShop(Peer peer, int shopId)
    {
        // The keeper is read before EndDialogue, which may clear TalkingTo.
        InteractTarget keeper = peer.TalkingTo;
        EndDialogue(peer, DialogueEnd.Ended);
        if (!_defs.Shops.TryGet(shopId, out var shop))
        {
            EndShop(peer, ShopEnd.Unavailable);
            return;
        }
        peer.Shopping = keeper;
        peer.ShopId = shop.Id;
        SendShop(peer, ShopEnd.None);
    }
    void OnShopBuy(int peerId, int itemId)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
            return;
        // Every shop request spends rate credit first, so a flood of requests is dropped before
        // any shop lookup.
        if (!TrySpendCredit(ref peer.ShopPaidThrough, ShopCostTicks, ShopBurst))
            return;
        if (!TryGetOpenShop(peer, out var shop))
            return;
        if (!_defs.Items.TryGet(itemId, out var item) || !ShopRules.CanBuy(item, shop)
            || !_defs.Items.TryGet(shop.CurrencyItemId, out var currency))
        {
            SendShop(peer, ShopEnd.Unavailable);
            return;
        }
        int price = ShopRules.BuyPrice(item, shop);
        // Affordability and room are checked before any currency is taken, so a refusal leaves the
        // bag untouched.
        if (peer.Inventory.CountOf(currency.Id) < price)
        {
            SendShop(peer, ShopEnd.CannotAfford);
            return;
        }
        if (!peer.Inventory.HasRoomFor(item, 1))
        {
            SendShop(peer, ShopEnd.InventoryFull);
            return;
        }
        if (!TrySpendCurrency(peer, currency, price))
        {
            SendShop(peer, ShopEnd.Unavailable);
            return;
        }
        GrantItem(peer.CharacterId, item.Id, 1, ItemSource.Shop);
        SendInventory(peer);
        SendShop(peer, ShopEnd.None);
    }
    void OnShopSell(int peerId, int bagSlot)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
            return;
        if (!TrySpendCredit(ref peer.ShopPaidThrough, ShopCostTicks, ShopBurst))
            return;
        if (!TryGetOpenShop(peer, out var shop))
            return;
        ItemStack stack = peer.Inventory.At(bagSlot);
        if (stack.IsEmpty || !_defs.Items.TryGet(stack.ItemId, out var item)
            || !ShopRules.CanSell(item)
            || !_defs.Items.TryGet(shop.CurrencyItemId, out var currency))
        {
            SendShop(peer, ShopEnd.Unavailable);
            return;
        }
        long total = ShopRules.SellPrice(item, shop, stack.Quantity);
        // The sell total is clamped to int range, e.g. a long of 3,000,000,000 becomes
        // int.MaxValue.
        int price = total > int.MaxValue ? int.MaxValue : (int)total;
        // A sale worth nothing is refused with the same InventoryFull answer as a bag without room
        // for the currency.
        if (price <= 0 || !peer.Inventory.HasRoomFor(currency, price))
        {
            SendShop(peer, ShopEnd.InventoryFull);
            return;
        }
        if (!peer.Inventory.TryRemoveAt(bagSlot, out var removed))
        {
            SendShop(peer, ShopEnd.Unavailable);
            return;
        }
        if (!GrantItem(peer.CharacterId, currency.Id, price, ItemSource.Shop))
        {
            // If the currency can't be granted the removed stack is put back in its slot, so the
            // sale has no effect.
            peer.Inventory.Load(bagSlot, removed.ItemId, removed.Quantity);
            SendInventory(peer);
            SendShop(peer, ShopEnd.Unavailable);
            return;
        }
        SendInventory(peer);
        SendShop(peer, ShopEnd.None);
    }
    void OnShopClose(int peerId)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
            return;
        if (!TrySpendCredit(ref peer.ShopPaidThrough, ShopCostTicks, ShopBurst))
            return;
        EndShop(peer, ShopEnd.Closed);
    }
    /// <summary>The shop the peer has open, or false with the shop closed
    /// when there is none or its id no longer resolves.</summary>
    bool TryGetOpenShop(Peer peer, out ShopDef shop)
    {
        if (peer.ShopId != 0 && _defs.Shops.TryGet(peer.ShopId, out shop))
            return true;
        shop = null;
        EndShop(peer, ShopEnd.Unavailable);
        return false;
    }
    static bool TrySpendCurrency(Peer peer, ItemDef currency, int amount)
    {
        if (currency == null || amount <= 0 || peer.Inventory.CountOf(currency.Id) < amount)
            return false;
        int left = amount;
        // Only the first 30 bag slots are searched; CountOf above has already confirmed enough
        // currency exists.
        for (int slot = 0; slot < 30 && left > 0; slot++)
        {
            ItemStack stack = peer.Inventory.At(slot);
            if (stack.ItemId != currency.Id || stack.Quantity <= 0)
                continue;
            if (stack.Quantity <= left)
            {
                // A stack no larger than the amount left is removed whole.
                peer.Inventory.TryRemoveAt(slot, out var removed);
                left -= removed.Quantity;
            }
            else
            {
                peer.Inventory.TryRemoveAt(slot, out var removed);
                // A larger stack is removed and reloaded with the remainder, e.g. 50 held, 20 owed
                // leaves 30.
                peer.Inventory.Load(slot, currency.Id, removed.Quantity - left);
                left = 0;
            }
        }
        return left == 0;
    }
    void SendShop(Peer peer, ShopEnd reason)
        => _transport.SendShop(peer.PeerId,
            new ShopMessage { ShopId = peer.ShopId, Reason = reason, Keeper = peer.Shopping });
    void EndShop(Peer peer, ShopEnd reason)
    {
        peer.Shopping = InteractTarget.None;
        peer.ShopId = 0;
        _transport.SendShop(peer.PeerId,
            new ShopMessage { ShopId = 0, Reason = reason, Keeper = InteractTarget.None });
    }
    /// <summary>Each turn, every shop-holder must still be within
    /// `ShopRange` of their keeper, and the keeper must still exist;
    /// otherwise the shop closes.</summary>
    void StepShops()
    {
        // An open shop closes when its keeper entity is gone or the holder stands beyond 5 units
        // of it.
        foreach (var (_, peer) in _peers)
        {
            if (peer.ShopId == 0)
                continue;
            if (!_entities.TryGet(peer.Shopping.Id, out var keeper))
            {
                EndShop(peer, ShopEnd.OutOfRange);
                continue;
            }
            const float ShopRange = 5f;
            if (!_world.TryGetState(peer.CharacterId, out var hero)
                || !WithinTalkRange(keeper, hero.Position, ShopRange))
                EndShop(peer, ShopEnd.OutOfRange);
        }
    }
    /// <summary>
    /// Grants a skill's XP to a character's live peer.  Returns false when the
    /// character isn't online or the skill set refused the grant.  A grant can
    /// cross a level and so refresh the party's HP line (MaxHealthOf is
    /// level-relative).
    /// </summary>
    public bool GrantXp(int characterId, SkillId skill, int amount, XpSource source)
    {
        if (!_peersByCharacter.TryGetValue(characterId, out var peer))
            return false;
        // Max health is read before the grant so a level crossing can be noticed by comparing
        // after.
        int healthBefore = MaxHealthOf(peer);
        if (!peer.Skills.Add(skill, amount, out int granted, out int newXp))
            return false;
        _transport.SendXpGain(peer.PeerId,
            new XpGainMessage { Skill = skill, Amount = granted, NewXp = newXp });
        // The player, and the party with them, are only told when max health changed, not on
        // every grant; at full health the figure rises with the maximum.
        if (MaxHealthOf(peer) != healthBefore)
            SendPlayerHealth(peer);
        return true;
    }
    int FishingSharerCount(Peer earner)
    {
        CollectFishingSharers(earner, _quotedSharers);
        return _quotedSharers.Count;
    }
    void CollectFishingSharers(Peer earner, List<int> into)
    {
        into.Clear();
        into.Add(earner.CharacterId);
        if (!_parties.TryGetForCharacter(earner.CharacterId, out var party))
            return;
        var members = party.Members;
        for (int i = 0; i < members.Count; i++)
        {
            int characterId = members[i];
            if (characterId != earner.CharacterId
                && _peersByCharacter.TryGetValue(characterId, out var member)
                && member.FishingShareUntilTick > _world.Tick)
                into.Add(characterId);
        }
    }
    void GrantSharedXp(Peer earner, SkillId skill, int total, XpSource source)
    {
        CollectFishingSharers(earner, _sharers);
        GrantCollectedShare(skill, total, source);
    }
    /// <summary>Paying an already-collected share list (`_sharers`), each
    /// sharer getting an equal share of `total`.</summary>
    void GrantCollectedShare(SkillId skill, int total, XpSource source)
    {
        // Each sharer, earner included, gets the same share; sharers offline by now simply receive
        // nothing as GrantXp fails.
        int share = ShareRules.ShareOf(total, _sharers.Count);
        for (int i = 0; i < _sharers.Count; i++)
            GrantXp(_sharers[i], skill, share, source);
    }
    static void OweForDamage(Entity entity, int characterId,
        SkillId skill, int damageDealt)
    {
        if (damageDealt <= 0)
            return;
        // Owed combat XP is three per point of damage, e.g. 7 damage owes 21; zero or negative
        // damage owes nothing.
        entity.Owed.Add(characterId, skill, damageDealt * CombatRules.XpPerDamage);
    }
    void PayOwed(Entity entity)
    {
        var owed = entity.Owed;
        for (int i = 0; i < owed.Count; i++)
        {
            var row = owed[i];
            GrantXp(row.CharacterId, row.Skill, row.Xp, XpSource.Combat);
        }
        // The ledger is cleared after paying, even for rows whose character was offline and got
        // nothing.
        owed.Clear();
    }
    public SkillSet SkillsOf(int characterId)
        => _peersByCharacter.TryGetValue(characterId, out var peer) ? peer.Skills : null;
    void OnSkillsRequest(int peerId, int characterId)
    {
        // `peerId` is the asker's own live peer, rate-limited like the other
        // inspect requests
        if (!_peers.TryGetValue(peerId, out var asker) || !TrySpendCredit(ref asker.InspectPaidThrough,
                InspectCostTicks, InspectBurst))
            return;
        if (_peersByCharacter.TryGetValue(characterId, out var peer))
            _transport.SendSkills(peerId, BuildSkills(peer));
    }
    static SkillsMessage BuildSkills(Peer peer)
    {
        var entries = new SkillEntry[Skill.All.Length];
        for (int i = 0; i < Skill.All.Length; i++)
        {
            SkillId skill = Skill.All[i];
            entries[i] = new SkillEntry { Skill = skill, Xp = peer.Skills.GetXp(skill) };
        }
        return new SkillsMessage { CharacterId = peer.CharacterId, Entries = entries };
    }
    // ---- Station storage ---------------------------------------------------
    /// <summary>The storage of a tracked station, or null.  Never creates one.</summary>
    public Bank StorageOf(int stationEntityId)
        => _stations.TryGetValue(stationEntityId, out var station) ? station.Storage : null;
    /// <summary>Opening the storage of a station the asker's party owns and
    /// the asker can reach; a refusal stops the interaction with its reason.</summary>
    void OnCheckStation(Peer peer, in InteractTarget target)
    {
        if (!TryReachStation(peer, target.Id, out var station, 4f, out var refusal))
        {
            Stop(peer, refusal);
            return;
        }
        peer.CheckingStation = target;
        SendStationStorage(peer, InteractionEnd.None);
    }
    /// <summary>Deconstructing a live station: its stock goes into the
    /// taker's bag, and the pack-up is refused if the bag can't hold it all.</summary>
    void OnPackUpStation(Peer peer, in InteractTarget target)
    {
        if (!TryReachStation(peer, target.Id, out var station, 4f, out var refusal))
        {
            Stop(peer, refusal);
            return;
        }
        if (!TryEmptyIntoBag(peer, station))
        {
            Stop(peer, InteractionEnd.InventoryFull);
            return;
        }
        PackUp(station.EntityId);
        Stop(peer, InteractionEnd.Stopped);
    }
    /// <summary>Lifting a live station's stock into carry.  At most one thing
    /// carried per character, so a full hand refuses with its own answer; the
    /// station is left with a fresh, empty bank.</summary>
    void OnHaulStation(Peer peer, in InteractTarget target)
    {
        if (!TryReachStation(peer, target.Id, out var station, 4f, out var refusal))
        {
            Stop(peer, refusal);
            return;
        }
        if (peer.Carrying != null)
        {
            Stop(peer, InteractionEnd.HandsFull);
            return;
        }
        if (station.Storage.UsedSlots == 0)
        {
            Stop(peer, InteractionEnd.NothingToTake);
            return;
        }
        // The bank object itself moves into the peer's hand and the station gets a new growing
        // bank of 120.
        peer.Carrying = station.Storage;
        station.Storage = Bank.Growing(120);
        peer.CarriedFrom = station.EntityId;
        peer.CarryingPieceId = TryResolve(station.ShoalId, out _, out var shoalDef)
            && shoalDef is FishingDef shoal
            ? shoal.CarriedPieceId : 0;
        ScheduleHaulEvent(peer, station);
        // A peer who hauled from the station they were viewing has the storage window closed, as
        // its contents just left.
        if (!peer.CheckingStation.IsEmpty && peer.CheckingStation.Id == station.EntityId)
            CloseStorage(peer, InteractionEnd.Stopped);
        SendStorageToWatchers(station);
        BroadcastAppearance(peer);
        SendCarried(peer);
        Stop(peer, InteractionEnd.Stopped);
    }
    /// <summary>The station's stock must fit into the peer's bag whole — an
    /// item id that won't resolve counts as no room.</summary>
    bool TryEmptyIntoBag(Peer peer, FishingStation station)
    {
        // The first pass only projects the fit on a clone; the real bag is touched only once the
        // whole stock is known to fit.
        Inventory projected = null;
        for (int i = 0; i < station.Storage.Capacity; i++)
        {
            ItemStack stored = station.Storage.At(i);
            if (stored.IsEmpty)
                continue;
            if (!_defs.Items.TryGet(stored.ItemId, out var def))
                return false;
            // The bag is cloned once for the whole pass, not once per slot, so
            // each slot's fit sees the slots projected before it
            projected ??= peer.Inventory.Clone();
            if (!projected.TryAdd(def, stored.Quantity, out _))
                return false;
        }
        // Nothing is cloned only when every slot is empty, so nothing needs moving.
        if (projected == null)
            return true; // nothing stored is nothing to hand back
        for (int i = 0; i < station.Storage.Capacity; i++)
        {
            ItemStack stored = station.Storage.At(i);
            if (stored.IsEmpty)
                continue;
            // A slot that fails to withdraw is skipped and the rest still move.
            if (!station.Storage.TryWithdraw(i, stored.Quantity, out int itemId))
                continue;
            GrantItem(peer.CharacterId, itemId, stored.Quantity, ItemSource.Gathering);
        }
        return true;
    }
    void OnStationTake(int peerId, int slot, int quantity)
    {
        if (!TryBeginStorage(peerId, out var peer, out var station))
            return;
        ItemStack stored = station.Storage.At(slot);
        if (stored.IsEmpty || quantity <= 0 || quantity > stored.Quantity
            || !_defs.Items.TryGet(stored.ItemId, out var def))
        {
            SendStationStorage(peer, InteractionEnd.Unavailable);
            return;
        }
        // Room is checked before withdrawing so a full bag leaves the station stock as it was.
        if (!peer.Inventory.HasRoomFor(def, quantity))
        {
            SendStationStorage(peer, InteractionEnd.InventoryFull);
            return;
        }
        if (!station.Storage.TryWithdraw(slot, quantity, out int itemId))
        {
            SendStationStorage(peer, InteractionEnd.Unavailable);
            return;
        }
        if (!GrantItem(peer.CharacterId, itemId, quantity, ItemSource.Gathering))
        {
            // A failed grant deposits the withdrawn items back into the station.
            station.Storage.TryDeposit(itemId, quantity);
            SendStationStorage(peer, InteractionEnd.Unavailable);
            return;
        }
        SendStorageToWatchers(station);
    }
    void OnStationStorageClose(int peerId)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
            return;
        if (!TrySpendCredit(ref peer.StoragePaidThrough, BankCostTicks,
                BankBurst))
            return;
        CloseStorage(peer, InteractionEnd.Stopped);
    }
    /// <summary>The gate shared by storage requests: the rate limit, an open
    /// storage window, and a station that is still standing, still the
    /// asker's party's and still within reach.</summary>
    bool TryBeginStorage(int peerId, out Peer peer, out FishingStation station)
    {
        station = null;
        if (!_peers.TryGetValue(peerId, out peer))
            return false;
        if (!TrySpendCredit(ref peer.StoragePaidThrough, BankCostTicks,
                BankBurst))
            return false;
        if (peer.CheckingStation.IsEmpty)
            return false;
        // Requests inside an open window use a reach of 5, wider than the 4 needed to open one, so
        // small drift doesn't close it.
        return TryReachStation(peer, peer.CheckingStation.Id, out station,
            5f, out _);
    }
    /// <summary>The standing gate over a station, shared by every call that
    /// acts on one: tracked, still standing, the asker's own party's, and
    /// within reach.</summary>
    bool TryReachStation(Peer peer, int entityId, out FishingStation station,
        float range, out InteractionEnd refusal)
    {
        refusal = InteractionEnd.Unavailable;
        if (!_stations.TryGetValue(entityId, out station)
            || !_entities.TryGet(station.EntityId, out var stationEntity))
        {
            station = null;
            return false;
        }
        // Stations are shared within a party: any member of the owner's party may use them.
        if (!_parties.AreTogether(station.OwnerCharacterId, peer.CharacterId))
        {
            station = null;
            refusal = InteractionEnd.NotYours;
            return false;
        }
        if (!_world.TryGetState(peer.CharacterId, out var hero)
            || !WithinStationRange(in hero.Position, stationEntity, range))
        {
            station = null;
            refusal = InteractionEnd.OutOfRange;
            return false;
        }
        return true;
    }
    /// <summary>The per-tick twin of the shop-holder loop: closes any open
    /// storage whose station can no longer be reached.</summary>
    void StepStationStorages()
    {
        foreach (var (_, peer) in _peers)
        {
            if (!peer.CheckingStation.IsEmpty
                && !TryReachStation(peer, peer.CheckingStation.Id, out _,
                    5f, out var why))
                CloseStorage(peer, why);
        }
    }
    void CloseStorage(Peer peer, InteractionEnd reason)
    {
        // Closing a window that isn't open sends nothing.
        if (peer.CheckingStation.IsEmpty)
            return;
        peer.CheckingStation = InteractTarget.None;
        SendStationStorage(peer, reason);
    }
    void SendStorageToWatchers(FishingStation station)
    {
        foreach (var (_, viewer) in _peers)
            if (!viewer.CheckingStation.IsEmpty
                && viewer.CheckingStation.Id == station.EntityId)
                SendStationStorage(viewer, InteractionEnd.None);
        SendFillToViewers(station);
        SendCarriedToHaulersOf(station.EntityId);
    }
    static int FishIn(Bank barrel)
    {
        int fish = 0;
        for (int i = 0; i < barrel.Capacity; i++)
            fish += barrel.At(i).Quantity;
        return fish;
    }
    static StationFillMessage FillOf(FishingStation station)
    {
        int fish = FishIn(station.Storage);
        return new StationFillMessage
        {
            EntityId = station.EntityId,
            Count = (ushort)Math.Min(fish, ushort.MaxValue),
            Capacity = 8
        };
    }
    /// <summary>A live station's fish count, told to everyone who can see it
    /// as it changes.</summary>
    void SendFillToViewers(FishingStation station)
    {
        var fill = FillOf(station);
        foreach (var (_, viewer) in _peers)
            if (viewer.VisibleEntities.Contains(station.EntityId))
                _transport.SendStationFill(viewer.PeerId, in fill);
    }
    void SendStationStorage(Peer peer, InteractionEnd reason)
    {
        bool open = !peer.CheckingStation.IsEmpty;
        _transport.SendStationStorage(peer.PeerId, new StationStorageMessage
        {
            IsOpen = open,
            Reason = reason,
            Station = peer.CheckingStation,
            Slots = open && _stations.TryGetValue(peer.CheckingStation.Id, out var station)
                ? StorageSlotsOf(station.Storage)
                : Array.Empty<StorageSlot>(),
            Sharers = FishingSharerCount(peer)
        });
    }
    static StorageSlot[] StorageSlotsOf(Bank container)
    {
        // A null bank is treated as having no used slots.
        int used = container?.UsedSlots ?? 0;
        if (used == 0)
            return Array.Empty<StorageSlot>();
        var slots = new StorageSlot[used];
        // The loop stops once every used slot is found, and each entry keeps its real slot index.
        for (int i = 0, k = 0; i < container.Capacity && k < used; i++)
        {
            ItemStack stack = container.At(i);
            if (!stack.IsEmpty)
                slots[k++] = new StorageSlot { Slot = i, ItemId = stack.ItemId, Quantity = stack.Quantity };
        }
        return slots;
    }
    /// <summary>Begin an authored sustained animation on an entity, for as
    /// many ticks as the special lasts.</summary>
    void BeginSustained(Entity entity, EntitySpecial special)
    {
        entity.Sustaining = special;
        entity.SustainTicks = EntitySpecials.SustainTicks(special);
    }
    void StepSustained()
    {
        _entities.CopyIds(_sustainScratch);
        for (int i = 0; i < _sustainScratch.Count; i++)
        {
            if (!_entities.TryGet(_sustainScratch[i], out var entity) || entity.SustainTicks <= 0)
                continue;
            EntitySpecial playing = entity.Sustaining;
            // Ticks count down before the pulse check, so elapsed is 1 on the first step; with a
            // pulse of 4 pulses fall at elapsed 4, 8 and so on.
            int remaining = --entity.SustainTicks;
            int elapsed = EntitySpecials.SustainTicks(playing) - remaining;
            int pulse = EntitySpecials.PulseTicks(playing);
            // A pulse length of 0 or less means the special never pulses.
            if (pulse > 0 && elapsed > 0 && elapsed % pulse == 0)
                PulseSustained(entity, playing);
            if (remaining <= 0)
            {
                EntityWorld.EndSustained(entity);
                // The next swing waits a full swing interval after the special ends
                if (entity.Def.Combat != null)
                {
                    var profile = CombatRules.EnemyProfileFor(entity.Def.Combat);
                    entity.NextSwingTick = _world.Tick + (uint)profile.SwingTicks;
                }
            }
        }
        _sustainScratch.Clear();
    }
    /// <summary>One pulse of a sustained special — the entity's blow, dealt
    /// to every player inside its widened reach.</summary>
    void PulseSustained(Entity entity, EntitySpecial special)
    {
        if (entity.Def.Combat == null)
            return;
        var profile = CombatRules.EnemyProfileFor(entity.Def.Combat);
        float reach = profile.Range * EntitySpecials.ReachMultiplier(special);
        // Targets are gathered first and struck after, so striking can't disturb the walk over
        // live peers.
        _insideSpin.Clear();
        foreach (var peer in _peersByCharacter.Values)
        {
            if (!_world.TryGetState(peer.CharacterId, out var state))
                continue;
            if (CombatRules.IsWithinReach(entity.State.Position, entity.Def.Body,
                state.Position, BodySize.Player, reach))
                _insideSpin.Add(peer);
        }
        for (int i = 0; i < _insideSpin.Count; i++)
        {
            var peer = _insideSpin[i];
            // The rolled blow is multiplied by the special's damage factor before any provoke
            // bonus.
            int damage = profile.Roll(ref _combatRng, DefenceOf(peer),
                out var blowKind) * EntitySpecials.DamageMultiplier(special);
            // A provoked entity's pulses hit its provoker harder too
            if (entity.IsProvokedBy(peer.CharacterId))
                damage = Abilities.ProvokedDamage(damage);
            StrikeCharacter(peer, damage, profile.DealsMagicDamage, entity.Id);
        }
        _insideSpin.Clear();
    }
    /// <summary>Charges swift strike for a fixed window, shortening the wait
    /// to the next swing and the swing interval unless already charging or
    /// taunted.
    /// </summary>
    bool SwiftStrike(Peer peer)
    {
        uint now = _world.Tick;
        // Charging again restarts the window from this moment
        bool wasAlreadyCharging = peer.SwiftStrikeUntilTick > now;
        // A window of 200 ticks from now.
        peer.SwiftStrikeUntilTick = now + (uint)Abilities.SwiftStrikeTicks;
        // A pending taunt keeps its own swing tempo
        if (!wasAlreadyCharging && peer.TauntedSwingsLeft == 0
            && peer.NextSwingTick > now)
        {
            uint due = peer.NextSwingTick;
            // Only reached when the swing is due in the future, so due - now is positive.
            int ticks = (int)(due - now);
            uint shortened = now + (uint)Abilities.SwiftStrikeWait(ticks, Abilities.SwiftStrikeTicks);
            // The shortened swing never lands before a blow already in flight
            for (int i = 0; i < peer.PendingBlows.Count; i++)
            {
                uint arrive = peer.PendingBlows[i].ArriveTick;
                if (arrive > shortened)
                    shortened = arrive;
            }
            // The shortened time is never allowed to push the swing later than it already was.
            peer.NextSwingTick = shortened < due ? shortened : due;
            // A swing interval of zero is left alone.
            if (peer.SwingIntervalTicks > 0)
                peer.SwingIntervalTicks = Abilities.SwiftStrikeWait(
                    peer.SwingIntervalTicks, Abilities.SwiftStrikeTicks);
        }
        SendNextBlow(peer);
        return true;
    }
    /// <summary>Ticks of swift strike's charge left, or 0 when it has lapsed.</summary>
    int SwiftStrikeTicksLeft(Peer peer)
    {
        uint now = _world.Tick;
        if (peer.SwiftStrikeUntilTick <= now)
            return 0;
        return (int)(peer.SwiftStrikeUntilTick - now);
    }
    /// <summary>The charge turned off.  A charge already lapsed produces no
    /// change at all.</summary>
    void EndSwiftStrike(Peer peer)
    {
        if (SwiftStrikeTicksLeft(peer) <= 0)
            return;
        peer.SwiftStrikeUntilTick = 0;
        SendNextBlow(peer);
    }

    /// <summary>
    /// The number of trades currently tracked.
    /// </summary>
    public int TradeCount => _trades.Count;

    void OnTradeAction(int peerId, in TradeActionMessage message)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
            return;
        switch (message.Action)
        {
            case TradeAction.Request:
                RequestTrade(peer, message.CharacterId);
                break;
            case TradeAction.Accept:
                AcceptTradeRequest(peer);
                break;
            case TradeAction.Decline:
                DeclineTradeRequest(peer);
                break;
            case TradeAction.Confirm:
                SetTradeAccepted(peer, true);
                break;
            case TradeAction.Unconfirm:
                SetTradeAccepted(peer, false);
                break;
            case TradeAction.Cancel:
                CancelTrade(peer.CharacterId, TradeEnd.Cancelled, TradeEnd.Closed);
                break;
        }
    }
}
