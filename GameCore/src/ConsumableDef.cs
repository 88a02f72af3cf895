namespace GameCore;

/// <summary>
/// A consumable item: heals the holder on use and is removed from the inventory.
/// </summary>
public sealed class ConsumableDef : ItemDef
{
    public ConsumableDef(int id, string key, string displayName, bool stackable, int healAmount,
        string iconKey = null, string inspectText = null, string groundPrefabKey = null, int value = 0)
        : base(id, key, displayName, stackable, iconKey, inspectText, groundPrefabKey, value)
    {
        // A negative or zero heal amount is stored as zero.
        HealAmount = healAmount > 0 ? healAmount : 0;
    }

    public override ItemKind Kind => ItemKind.Consumable;

    /// <summary>
    /// How much health using it restores — a fixed amount, never negative.
    /// </summary>
    public int HealAmount { get; }
}
