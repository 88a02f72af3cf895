using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Trading between two characters, and their appearance.
///
/// A trade completes atomically: both inventories are cloned, the whole exchange is
/// performed on the clones, and nothing is written back to either character or to the
/// store unless every step succeeded.
/// The record the store sees is refreshed from the character's live state first.
/// </summary>
public sealed partial class WorldHost
{
    private void RequestTrade(Peer peer, int characterId)
    {
        if (characterId == peer.CharacterId) { SendTradeTo(peer, TradeEnd.ThatIsYou); return; }
        if (!_peersByCharacter.TryGetValue(characterId, out var other)) { SendTradeTo(peer, TradeEnd.NoSuchCharacter); return; }
        if (_trades.TryGetForCharacter(peer.CharacterId, out var own))
        {
            // They are already in a trade. Send the trade that is actually open
            // along with Busy, or a client that lost the first open is stuck with
            // a button that will never answer.
            SendSideOfTrade(own, own.SideOf(peer.CharacterId), own.OtherSideOf(peer.CharacterId), TradeEnd.Busy);
            return;
        }
        if (_trades.IsTrading(characterId)) { SendTradeTo(peer, TradeEnd.Busy); return; }
        if (!InTradeRange(peer, other)) { SendTradeTo(peer, TradeEnd.OutOfRange); return; }
        // Credit is spent only after every cheaper check passes, so refused requests cost nothing.
        // When credit runs out, the request is dropped without any reply.
        if (!TrySpendCredit(ref peer.TradeRequestPaidThrough, TradeRequestCostTicks, TradeRequestBurst)) return;

        other.TradeRequestedByCharacterId = peer.CharacterId;
        // The request overwrites any earlier pending request to the same character, so only the
        // latest asker can be accepted.
        other.TradeRequestExpiresAtTick = _world.Tick + (uint)TradeRequestExpiryTicks;
        _transport.SendTradeRequest(other.PeerId, new TradeRequestMessage { FromCharacterId = peer.CharacterId, FromName = peer.Name });
    }

    private void AcceptTradeRequest(Peer peer)
    {
        var asker = peer.TradeRequestedByCharacterId;
        // A request lives 200 ticks from when it was made, and the tick equal to the expiry still
        // counts as live. A cleared request has asker 0 and is treated as missing.
        var expired = _world.Tick > peer.TradeRequestExpiresAtTick;
        if (asker == 0 || expired) { ClearTradeRequest(peer); SendTradeTo(peer, TradeEnd.NoSuchCharacter); return; }

        // The request is consumed before the remaining checks, so a failed accept cannot be
        // retried against the same request.
        ClearTradeRequest(peer);

        if (!_peersByCharacter.TryGetValue(asker, out var other)) { SendTradeTo(peer, TradeEnd.NoSuchCharacter); return; }
        if (_trades.IsTrading(peer.CharacterId) || _trades.IsTrading(asker)) { SendTradeTo(peer, TradeEnd.Busy); return; }
        if (!InTradeRange(peer, other)) { SendTradeTo(peer, TradeEnd.OutOfRange); return; }
        // TryOpen is the last guard. It can still refuse, for instance if either side began
        // trading in between, and that refusal is reported as Busy.
        if (!_trades.TryOpen(asker, peer.CharacterId, out var trade)) { SendTradeTo(peer, TradeEnd.Busy); return; }
        SendTrade(trade, TradeEnd.None);
    }

    private void DeclineTradeRequest(Peer peer)
    {
        var asker = peer.TradeRequestedByCharacterId;
        ClearTradeRequest(peer);
        if (asker != 0 && _peersByCharacter.ContainsKey(asker))
            SendClosedTradeTo(asker, peer.CharacterId, TradeEnd.Declined);
    }

    private void OnTradeOffer(int peerId, int bagSlot, int quantity)
    {
        if (!TryBeginTrading(peerId, out var peer, out var trade)) return;
        var stack = peer.Inventory.At(bagSlot);
        if (stack.IsEmpty || quantity <= 0) { SendTrade(trade, TradeEnd.None); return; }
        if (!_defs.Items.TryGet(stack.ItemId, out _)) { SendTrade(trade, TradeEnd.None); return; }

        // The offer is capped at what the stack holds, so asking for 8 from a stack of 5 offers 5.
        // A later sale or drop is caught again when the trade completes.
        var offered = quantity < stack.Quantity ? quantity : stack.Quantity;
        trade.Offer(peer.CharacterId, bagSlot, stack.ItemId, offered);
        SendTrade(trade, TradeEnd.None);
    }

    private void OnTradeRetract(int peerId, int bagSlot)
    {
        if (!TryBeginTrading(peerId, out var peer, out var trade)) return;
        trade.Retract(peer.CharacterId, bagSlot);
        SendTrade(trade, TradeEnd.None);
    }

    private void SetTradeAccepted(Peer peer, bool accepted)
    {
        if (!TryBeginTrading(peer.PeerId, out _, out var trade)) return;
        if (!trade.SetAccepted(peer.CharacterId, accepted)) return;

        if (trade.BothAccepted) CompleteTrade(trade);
        else SendTrade(trade, TradeEnd.None);
    }

    private void CompleteTrade(Trade trade)
    {
        if (!_peersByCharacter.TryGetValue(trade.First.CharacterId, out var first)
            || !_peersByCharacter.TryGetValue(trade.Second.CharacterId, out var second))
        {
            // Their leaving would have cancelled already; this is a belt for the one
            // window between a disconnect and the sweep that ends the trade.
            CancelTrade(trade.First.CharacterId, TradeEnd.Cancelled);
            return;
        }

        // Range is checked again at the moment of completion, at the stricter opening distance of
        // 4, not the 5 that keeps an open trade alive.
        if (!InTradeRange(first, second)) { EndTrade(trade, TradeEnd.OutOfRange, TradeEnd.OutOfRange); return; }

        // The exchange runs on clones so that a failure part-way through cannot leave
        // one side short of what the other side was given.
        var firstAfter = first.Inventory.Clone();
        var secondAfter = second.Inventory.Clone();

        // Short-circuit: if the first side's items cannot be taken, the second side is never
        // touched. Both clones are thrown away on any failure.
        if (!TryTakeOffered(trade.First, firstAfter, _tradeGivingScratch)
            || !TryTakeOffered(trade.Second, secondAfter, _tradeReceivingScratch))
        {
            // An item left the bag after it was offered — sold, dropped, traded away
            // some other way. Making it good would hand over an item that is no longer
            // there, so the offer is void and both traders are told why.
            EndTrade(trade, TradeEnd.Changed, TradeEnd.Changed);
            return;
        }

        if (!TryGiveAll(_tradeGivingScratch, secondAfter) || !TryGiveAll(_tradeReceivingScratch, firstAfter))
        {
            // Not all of what would change hands fits. One side would lose what the
            // other side would never receive, so the trade does not happen at all.
            EndTrade(trade, TradeEnd.Full, TradeEnd.Full);
            return;
        }

        // Swap rather than copy, keeping the bags as they were so a failed save can
        // put them back.
        var firstBefore = first.Record.Inventory;
        var secondBefore = second.Record.Inventory;
        // The records now point at the clones. The old bags are held in locals until the save
        // answers.
        first.Record.Inventory = firstAfter;
        second.Record.Inventory = secondAfter;

        if (!SavePair(first, second))
        {
            // Not considered exchanged. Put the records back and tell the traders.
            first.Record.Inventory = firstBefore;
            second.Record.Inventory = secondBefore;
            EndTrade(trade, TradeEnd.Failed, TradeEnd.Failed);
            return;
        }

        SendInventory(first);
        SendInventory(second);
        EndTrade(trade, TradeEnd.Completed, TradeEnd.Completed);
    }

    /// <summary>Removes everything one side offered from its clone bag, or fails.</summary>
    private bool TryTakeOffered(TradeSide side, Inventory bag, List<(ItemDef item, int quantity)> taken)
    {
        // The scratch lists are shared fields reused across calls, so they are emptied on entry
        // and never carry items from an earlier trade.
        taken.Clear();
        foreach (var entry in side.Offered)
        {
            var stack = bag.At(entry.BagSlot);
            // The slot must still hold the same item in at least the offered amount. The bag may
            // have changed since the offer, because offers record a slot and not a reservation.
            if (stack.ItemId != entry.ItemId || stack.Quantity < entry.Quantity) return false;
            if (!_defs.Items.TryGet(entry.ItemId, out var def)) return false;

            bag.Load(entry.BagSlot, entry.ItemId, stack.Quantity - entry.Quantity);
            taken.Add((def, entry.Quantity));
        }
        return true;
    }

    private static bool TryGiveAll(List<(ItemDef item, int quantity)> giving, Inventory bag)
    {
        foreach (var (def, quantity) in giving)
        {
            // Every entry must pass, and TryAdd must report added equal to the quantity asked for.
            // Anything else voids the whole exchange rather than giving part of it.
            if (!bag.TryAdd(def, quantity, out var added) || added != quantity) return false;
        }
        return true;
    }

    private bool SavePair(Peer first, Peer second)
    {
        if (!_world.TryGetState(first.CharacterId, out var firstState)
            || !_world.TryGetState(second.CharacterId, out var secondState))
            return false;
        // The stored record takes the live world state before flushing, so position and health go
        // out together with the new bags. A character with no state fails the whole save.
        first.Record.State = firstState;
        second.Record.State = secondState;
        ResolveHealthForStorage(first);
        ResolveHealthForStorage(second);
        // Both records go to the store in one call. When it fails, the caller restores both bags,
        // so neither side keeps a half-finished exchange.
        return _store.FlushPair(first.CharacterId, first.Record, second.CharacterId, second.Record);
    }

    /// <summary>
    /// Ends the trade a character is part of, naming each side. That character is
    /// given their own reason when one is passed, and the other side the other reason.
    /// </summary>
    private void CancelTrade(int characterId, TradeEnd otherReason, TradeEnd ownReason = TradeEnd.None)
    {
        if (!_trades.TryGetForCharacter(characterId, out var trade)) return;

        var firstGone = trade.First.CharacterId == characterId;
        // Worked case: when the given character is Second and ownReason is passed, First gets
        // otherReason and Second gets ownReason. With ownReason None, both get otherReason.
        var firstReason = firstGone && ownReason != TradeEnd.None ? ownReason : otherReason;
        var secondReason = firstGone || ownReason == TradeEnd.None ? otherReason : ownReason;
        EndTrade(trade, firstReason, secondReason);
    }

    private void EndTrade(Trade trade, TradeEnd firstReason, TradeEnd secondReason)
    {
        _trades.Close(trade);
        SendClosedTradeTo(trade.First.CharacterId, trade.Second.CharacterId, firstReason);
        SendClosedTradeTo(trade.Second.CharacterId, trade.First.CharacterId, secondReason);
    }

    private void ClearTradeRequest(Peer peer)
    {
        peer.TradeRequestedByCharacterId = 0;
        peer.TradeRequestExpiresAtTick = 0;
        // Sending asker 0 with an empty name tells the client there is no pending request any
        // more.
        _transport.SendTradeRequest(peer.PeerId, new TradeRequestMessage { FromCharacterId = 0, FromName = string.Empty });
    }

    /// <summary>
    /// The check every trade action makes first, shared so that no message path can
    /// skip it. Answers false when the peer is unknown, out of credit or not trading.
    /// </summary>
    private bool TryBeginTrading(int peerId, out Peer peer, out Trade trade)
    {
        trade = null!;
        if (!_peers.TryGetValue(peerId, out peer)) return false;
        // Trade actions share one credit pool per peer. An unknown peer or an exhausted pool is
        // refused before the trade lookup.
        if (!TrySpendCredit(ref peer.TradePaidThrough, TradeCostTicks, TradeBurst)) return false;
        return _trades.TryGetForCharacter(peer.CharacterId, out trade);
    }

    /// <summary>
    /// Ends a trade when a trader wanders out of range or the other side is gone.
    /// </summary>
    private void StepTrades()
    {
        // With no open trades, the per-peer walk is skipped entirely.
        if (_trades.Count == 0) return;

        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            // Each open trade can be reached from both of its traders. Either one may end it.
            if (!_trades.TryGetForCharacter(peer.CharacterId, out var trade)) continue;

            var otherId = trade.OtherCharacterId(peer.CharacterId);
            if (!_peersByCharacter.TryGetValue(otherId, out var other))
            {
                // The partner is no longer connected, so the trade ends as cancelled for both.
                EndTrade(trade, TradeEnd.Cancelled, TradeEnd.Cancelled);
                continue;
            }
            // A trade opens only within 4 units but stays open up to 5. A trader standing near the
            // edge can shuffle a little without the trade being torn down each step. The check
            // compares against 25, the square of 5.
            if (WithinRange(peer, other, 5f)) continue;

            EndTrade(trade, TradeEnd.OutOfRange, TradeEnd.OutOfRange);
        }
    }

    /// <summary>
    /// Withdraws a request that lost its premise: an expired one, or one whose asker
    /// left, is mid-trade or out of range.
    /// </summary>
    private void StepTradeRequests()
    {
        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            var asker = peer.TradeRequestedByCharacterId;
            if (asker == 0) continue;

            var expired = _world.Tick > peer.TradeRequestExpiresAtTick;
            var gone = !_peersByCharacter.TryGetValue(asker, out var other);
            // other is non-null here because gone is false. A request is kept only while it is
            // unexpired, both sides are free, and they stand within 5 units.
            if (!expired && !gone && !_trades.IsTrading(peer.CharacterId) && !_trades.IsTrading(asker)
                && WithinRange(peer, other!, 5f))
                continue;

            ClearTradeRequest(peer);
        }
    }

    private bool InTradeRange(Peer peer, Peer other) => WithinRange(peer, other, 4f);

    private bool WithinRange(Peer peer, Peer other, float range)
    {
        if (!_world.TryGetState(peer.CharacterId, out var mine) || !_world.TryGetState(other.CharacterId, out var theirs))
            return false;
        // Squared distances are compared, so range 4 becomes 16 and no square root is taken. If
        // either character has no world state, the answer is "out of range".
        return Vector3.DistanceSquared(mine.Position, theirs.Position) <= range * range;
    }

    /// <summary>Each trader is told the same facts from their own side of the <see cref="TradeMessage"/>.</summary>
    private void SendTrade(Trade trade, TradeEnd reason)
    {
        SendSideOfTrade(trade, trade.First, trade.Second, reason);
        SendSideOfTrade(trade, trade.Second, trade.First, reason);
    }

    private void SendSideOfTrade(Trade trade, TradeSide mine, TradeSide theirs, TradeEnd reason)
    {
        if (!_peersByCharacter.TryGetValue(mine.CharacterId, out var to)) return;
        // The other trader may have left; the name is then sent empty rather than the message
        // being skipped.
        _peersByCharacter.TryGetValue(theirs.CharacterId, out var other);
        _transport.SendTrade(to.PeerId, new TradeMessage
        {
            IsOpen = true,
            Reason = reason,
            OtherCharacterId = theirs.CharacterId,
            OtherName = other?.Name ?? string.Empty,
            YourOffer = ToOfferSlots(mine),
            TheirOffer = ToOfferSlots(theirs),
            YouAccepted = mine.Accepted,
            TheyAccepted = theirs.Accepted,
        });
    }

    private void SendClosedTradeTo(int characterId, int otherCharacterId, TradeEnd reason)
    {
        if (!_peersByCharacter.TryGetValue(characterId, out var to)) return;
        _peersByCharacter.TryGetValue(otherCharacterId, out var other);
        _transport.SendTrade(to.PeerId, new TradeMessage
        {
            IsOpen = false,
            Reason = reason,
            OtherCharacterId = otherCharacterId,
            OtherName = other?.Name ?? string.Empty,
            YourOffer = Array.Empty<TradeOfferSlot>(),
            TheirOffer = Array.Empty<TradeOfferSlot>(),
        });
    }

    private void SendTradeTo(Peer peer, TradeEnd reason)
    {
        _transport.SendTrade(peer.PeerId, new TradeMessage
        {
            IsOpen = false,
            Reason = reason,
            YourOffer = Array.Empty<TradeOfferSlot>(),
            TheirOffer = Array.Empty<TradeOfferSlot>(),
        });
    }

    private static TradeOfferSlot[] ToOfferSlots(TradeSide side)
    {
        var entries = side.Offered;
        var slots = new TradeOfferSlot[entries.Count];
        for (var i = 0; i < entries.Count; i++)
            slots[i] = new TradeOfferSlot
            {
                BagSlot = entries[i].BagSlot,
                ItemId = entries[i].ItemId,
                Quantity = entries[i].Quantity,
            };
        return slots;
    }

    /// <summary>
    /// Tailoring. Opening the wardrobe ends the conversation with the tailor and
    /// remembers which one it was; edits are accepted only while it is open, and
    /// every change is broadcast to everyone, so a character who changes what they
    /// wear while someone is watching is seen doing it.
    /// </summary>
    private void OpenWardrobe(Peer peer)
    {
        var tailor = peer.TalkingTo;
        // The tailor is read before the dialogue is ended and is then kept as the one being
        // dressed by.
        EndDialogue(peer, DialogueEnd.Ended);

        peer.Dressing = tailor;
        peer.WardrobeOpen = true;
        SendWardrobe(peer, WardrobeEnd.None);
    }

    private void OnSetPiece(int peerId, AppearanceSlot slot, int pieceId)
    {
        if (!TryBeginChange(peerId, out var peer)) return;
        ApplyAppearance(peer, peer.Record.Appearance.WithChosenPiece(slot, pieceId, _defs.Pieces));
    }

    private void OnSetSkinTone(int peerId, SkinTone tone)
    {
        if (!TryBeginChange(peerId, out var peer)) return;
        ApplyAppearance(peer, peer.Record.Appearance.WithSkinTone(tone));
    }

    private void OnSetHairTone(int peerId, HairTone tone)
    {
        if (!TryBeginChange(peerId, out var peer)) return;
        ApplyAppearance(peer, peer.Record.Appearance.WithHairTone(tone));
    }

    private void OnSetBodyType(int peerId, BodyType body)
    {
        if (!TryBeginChange(peerId, out var peer)) return;
        ApplyAppearance(peer, peer.Record.Appearance.WithChosenBodyType(body, _defs.Pieces));
    }

    /// <summary>
    /// The check every wardrobe action makes first, and the one thing that stops an
    /// edit arriving while no tailor is waiting for one. An edit while the wardrobe
    /// is not open tells the client it is closed.
    /// </summary>
    private bool TryBeginChange(int peerId, out Peer peer)
    {
        if (!_peers.TryGetValue(peerId, out peer)) return false;
        if (!TrySpendCredit(ref peer.AppearancePaidThrough, AppearanceCostTicks, AppearanceBurst)) return false;
        // Credit is spent even for an edit that arrives while the wardrobe is closed. That edit
        // then gets a Closed reply instead of being applied.
        if (peer.WardrobeOpen) return true;
        EndWardrobe(peer, WardrobeEnd.Closed);
        return false;
    }

    /// <summary>
    /// Stores the edited design and sends it, with the gear drawn over it, to everyone.
    /// Nothing is sent when the edit changed nothing, so a repeated payload costs
    /// nobody a redraw.
    /// </summary>
    private void ApplyAppearance(Peer peer, in Appearance changed)
    {
        var next = changed;
        // An edit that yields an equal appearance is neither stored nor broadcast.
        if (next.Matches(peer.Record.Appearance)) return;

        peer.Record.Appearance = changed;
        BroadcastAppearance(peer);
    }

    private void OnWardrobeClose(int peerId)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return;
        if (!TrySpendCredit(ref peer.AppearancePaidThrough, AppearanceCostTicks, AppearanceBurst)) return;
        EndWardrobe(peer, WardrobeEnd.Closed);
    }

    private void SendWardrobe(Peer peer, WardrobeEnd reason) =>
        _transport.SendWardrobe(peer.PeerId, new WardrobeMessage { IsOpen = peer.WardrobeOpen, Reason = reason, Tailor = peer.Dressing });

    private void EndWardrobe(Peer peer, WardrobeEnd reason)
    {
        peer.Dressing = InteractTarget.None;
        peer.WardrobeOpen = false;
        _transport.SendWardrobe(peer.PeerId, new WardrobeMessage { IsOpen = false, Reason = reason, Tailor = InteractTarget.None });
    }

    private void BroadcastAppearance(Peer peer) => _transport.BroadcastAppearance(new AppearanceMessage
    {
        CharacterId = peer.CharacterId,
        Appearance = peer.Record.Appearance,
        Gear = GearAppearance(peer),
    });

    /// <summary>
    /// What the character's current gear draws, and only that.
    ///
    /// Each worn piece of gear contributes here: the hair it covers and the face it
    /// hides, and — for gear that has one — the piece it draws, but only on the body
    /// that piece was cut for. The stored design never moves when gear does.
    /// </summary>
    private Appearance GearAppearance(Peer peer)
    {
        var gear = default(Appearance);

        foreach (var slot in EquipSlots.All)
        {
            var itemId = peer.Equipment.ItemIdAt(slot);
            // Empty slots, unknown items and items that are not gear add nothing.
            if (itemId == 0 || !_defs.Items.TryGet(itemId, out var itemDef) || itemDef is not GearDef gearDef) continue;

            AppearancePieceDef? piece = null;
            if (gearDef.AppearancePieceId != 0) _defs.Pieces.TryGet(gearDef.AppearancePieceId, out piece);

            // A worn piece whose cloth the wearer's body was not cut for adds nothing.
            if (piece is not null && !piece.IsCutFor(peer.Record.Appearance.BodyType)) continue;

            // The first piece worn in a slot is the one drawn there.
            if (gearDef.HidesHair) gear.HidesHair = true;
            if (gearDef.HidesFace) gear.HidesFace = true;
            // Once a slot holds a piece, later gear wanting that slot is ignored. Hiding hair or
            // face still applies from every piece worn.
            if (piece is not null && gear.PieceOf(piece.Slot) == 0)
                gear = gear.WithPiece(piece.Slot, gearDef.AppearancePieceId, _defs.Pieces);
        }

        // Held tools and the carried load are applied after worn gear without checking whether the
        // slot is taken, so they replace whatever worn piece is drawn there.
        gear = DrawnFromBag(gear, peer, peer.FishingRodItemId);
        gear = DrawnFromBag(gear, peer, peer.GatherToolItemId);
        // The carried load is drawn as recorded.
        if (peer.CarryingPieceId != 0) gear = gear.WithPiece(AppearanceSlot.Carried, peer.CarryingPieceId, _defs.Pieces);
        return gear;
    }

    /// <summary>
    /// One held tool's overlay, by the same rule wearing it is: only when its piece
    /// was cut for the wearer's body. <paramref name="itemId"/> is 0 for an empty hand.
    /// </summary>
    private Appearance DrawnFromBag(Appearance gear, Peer peer, int itemId)
    {
        if (itemId != 0 && _defs.Items.TryGet(itemId, out var itemDef)
            && itemDef is GearDef gearDef && gearDef.AppearancePieceId != 0
            && _defs.Pieces.TryGet(gearDef.AppearancePieceId, out var piece)
            && piece.IsCutFor(peer.Record.Appearance.BodyType))
            return gear.WithPiece(piece.Slot, gearDef.AppearancePieceId, _defs.Pieces);
        return gear;
    }

    /// <summary>Everyone else to a joiner; defaults go nowhere near the wire.</summary>
    private void SendAppearanceSet(Peer joiner)
    {
        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            if (peer.CharacterId == joiner.CharacterId) continue;

            var gear = GearAppearance(peer);
            // A character whose design and gear are both default sends nothing to the joiner, who
            // draws the default anyway.
            if (peer.Record.Appearance.IsDefault && gear.IsDefault) continue;

            _transport.SendAppearance(joiner.PeerId, new AppearanceMessage
            {
                CharacterId = peer.CharacterId,
                Appearance = peer.Record.Appearance,
                Gear = gear,
            });
        }
    }

    /// <summary>
    /// Closes the wardrobe when the tailor is gone or no longer within talk range.
    /// </summary>
    private void StepWardrobes()
    {
        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            if (!peer.WardrobeOpen) continue;

            // A tailor who no longer exists closes the wardrobe, reported with the same OutOfRange
            // reason as a tailor who is too far away.
            if (!_entities.TryGet(peer.Dressing.Id, out var tailor))
            {
                EndWardrobe(peer, WardrobeEnd.OutOfRange);
                continue;
            }
            // Without world state the character's position is unknown, so the wardrobe closes.
            if (!_world.TryGetState(peer.CharacterId, out var hero))
            {
                EndWardrobe(peer, WardrobeEnd.OutOfRange);
                continue;
            }
            if (WithinTalkRange(tailor, hero.Position, 5f)) continue;

            EndWardrobe(peer, WardrobeEnd.OutOfRange);
        }
    }
}
