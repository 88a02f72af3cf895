/*
 * Checks raw bytes against the item kind range and chooses the menu options for an item by the
 * runtime type of its definition.
 */
namespace GameCore;

public static class ItemKinds
{
    /// <summary>
    /// Any byte from zero up to this value counts as defined.
    /// </summary>
    private const byte Highest = (byte)ItemKind.Readable;

    public static bool IsDefined(byte value) => value <= Highest;
}

// The menu an item offers: every item says Use and Drop.
public static class ItemOptions
{
    /// <summary>
    /// The same array instance is returned to every caller for that menu, so writing into a
    /// returned array changes it for all callers.
    /// </summary>
    private static readonly ItemOption[] Standard = [ItemOption.Use, ItemOption.Drop];
    private static readonly ItemOption[] Wearable = [ItemOption.Equip, ItemOption.Use, ItemOption.Drop];
    private static readonly ItemOption[] Edible = [ItemOption.Eat, ItemOption.Use, ItemOption.Drop];
    private static readonly ItemOption[] Legible = [ItemOption.Read, ItemOption.Use, ItemOption.Drop];

    /// <summary>
    /// Type patterns are tried in order, so a definition matches the first listed type it derives
    /// from; a null definition gets a new empty array.
    /// </summary>
    public static ItemOption[] For(ItemDef? def) => def switch
    {
        null => [],
        GearDef => Wearable,
        ConsumableDef => Edible,
        ReadableDef => Legible,
        _ => Standard,
    };

    // An option without a caption gets an empty one.
    public static string Label(ItemOption option) => option switch
    {
        ItemOption.Use => "Use",
        ItemOption.Drop => "Drop",
        ItemOption.Equip => "Equip",
        ItemOption.Eat => "Eat",
        ItemOption.Read => "Read",
        _ => string.Empty,
    };
}
