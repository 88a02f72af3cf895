/*
 * Holds one trade between two characters as a pair of TradeSide objects and applies the offer
 * rules. SideOf maps a character id to its side and returns null for anyone outside the trade,
 * which every mutation uses to reject outsiders. Offer and Retract edit that side's entry list,
 * keyed by bag slot, and clear both acceptances on each change; SetAccepted changes only the
 * caller's own flag.
 */
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// A trade between two characters. Any change to an offer clears both acceptances.
/// </summary>
public sealed class Trade
{
    /// <summary>
    /// Bounds both the bag-slot index of an offer and the number of entries one side can hold.
    /// </summary>
    private const int BagSlots = Inventory.SlotCount;

    internal Trade(int id, int firstCharacterId, int secondCharacterId)
    {
        Id = id;
        First = new TradeSide(firstCharacterId);
        Second = new TradeSide(secondCharacterId);
    }

    public int Id { get; }

    public TradeSide First { get; }

    public TradeSide Second { get; }

    public bool BothAccepted => First.Accepted && Second.Accepted;

    public bool Involves(int characterId)
    {
        return First.CharacterId == characterId || Second.CharacterId == characterId;
    }

    public TradeSide? SideOf(int characterId)
    {
        if (First.CharacterId == characterId)
        {
            return First;
        }

        return Second.CharacterId == characterId ? Second : null;
    }

    public TradeSide? OtherSideOf(int characterId)
    {
        if (First.CharacterId == characterId)
        {
            return Second;
        }

        return Second.CharacterId == characterId ? First : null;
    }

    public int OtherCharacterId(int characterId)
    {
        // Returns 0 when the given character is not in this trade.
        return OtherSideOf(characterId)?.CharacterId ?? 0;
    }

    /// <summary>Offers a stack from a bag slot, replacing what that slot offered before.</summary>
    public bool Offer(int characterId, int bagSlot, int itemId, int quantity)
    {
        TradeSide? side = SideOf(characterId);
        // Only slot range and positive id and quantity are checked here; nothing compares the
        // offer against the character's bag.
        if (side is null || bagSlot < 0 || bagSlot >= BagSlots || itemId <= 0 || quantity <= 0)
        {
            return false;
        }

        List<TradeEntry> entries = side.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            // An existing offer for the slot is overwritten in place and keeps its list position,
            // so offering slot 3 twice leaves one entry with the second values.
            if (entries[i].BagSlot == bagSlot)
            {
                entries[i] = TradeEntry.Of(bagSlot, itemId, quantity);
                // Acceptances are cleared even when the replacement is identical to the old entry.
                ClearAccepts();
                return true;
            }
        }

        if (entries.Count >= BagSlots)
        {
            return false;
        }

        entries.Add(TradeEntry.Of(bagSlot, itemId, quantity));
        ClearAccepts();
        return true;
    }

    public bool Retract(int characterId, int bagSlot)
    {
        TradeSide? side = SideOf(characterId);
        if (side is null)
        {
            return false;
        }

        List<TradeEntry> entries = side.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].BagSlot == bagSlot)
            {
                // Retracting a slot that was never offered returns false below and leaves both
                // acceptances alone.
                entries.RemoveAt(i);
                ClearAccepts();
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns <c>false</c> when the character is not in the trade or nothing changes.</summary>
    public bool SetAccepted(int characterId, bool accepted)
    {
        TradeSide? side = SideOf(characterId);
        // Setting the flag to its current value reports false so callers can tell nothing changed.
        if (side is null || side.Accepted == accepted)
        {
            return false;
        }

        // Accepting does not touch the other side; only offer changes clear both flags.
        side.Accepted = accepted;
        return true;
    }

    private void ClearAccepts()
    {
        First.Accepted = false;
        Second.Accepted = false;
    }
}
