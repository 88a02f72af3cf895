namespace GameCore;

/// <summary>One stack offered into a trade from a bag slot.</summary>
public struct TradeEntry
{
    public int BagSlot;

    public int ItemId;

    public int Quantity;

    /// <summary>
    /// A negative quantity counts as empty as well as zero.
    /// </summary>
    public bool IsEmpty => ItemId == 0 || !(Quantity > 0);

    public static TradeEntry Of(int bagSlot, int itemId, int quantity)
    {
        return new TradeEntry { BagSlot = bagSlot, ItemId = itemId, Quantity = quantity };
    }
}
