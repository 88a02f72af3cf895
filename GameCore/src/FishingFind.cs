namespace GameCore;

/// <summary>
/// What one hook-and-dig strike brought up instead of a fish, as <see cref="FishingMessage"/>
/// carries it: the item, how many, and whether it went to the ground because the bag was full.
/// </summary>
public readonly struct FishingFind
{
    public FishingFind(int itemId, int quantity, bool onGround)
    {
        ItemId = itemId;
        Quantity = quantity;
        OnGround = onGround;
    }

    public int ItemId { get; }

    public int Quantity { get; }

    public bool OnGround { get; }
}
