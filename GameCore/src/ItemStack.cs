namespace GameCore;

// A stack in one inventory slot. ItemId 0 is an empty slot.
public struct ItemStack
{
    public int ItemId;
    public int Quantity;

    /// <summary>
    /// A slot counts as empty if either field is unset, whichever one is non-zero.
    /// </summary>
    public bool IsEmpty => ItemId == 0 || Quantity <= 0;

    public static ItemStack Of(int itemId, int quantity) => new() { ItemId = itemId, Quantity = quantity };
}
