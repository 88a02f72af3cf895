namespace GameCore;

/// <summary>
/// One entry in a <see cref="DropTable"/>: an item and how often it comes up.
/// </summary>
public struct DropTableEntry
{
    /// <param name="itemId">The dropped item; zero yields nothing, which is one way of being inert.</param>
    /// <param name="chance">Thousandths, so 1 is one in a thousand and 1000 is every time.</param>
    /// <param name="maxQuantity">How many it drops at most; zero likewise yields nothing.</param>
    /// <param name="minQuantity">How many it drops at least — zero means exactly the maximum.</param>
    public DropTableEntry(int itemId, int chance, int maxQuantity, int minQuantity = 0)
    {
        // Negative ids and quantities are floored to zero and the chance is clamped to 0–1000, so
        // every entry is within range after construction.
        ItemId = itemId < 0 ? 0 : itemId;
        Chance = chance < 0 ? 0 : chance > DropTable.ChanceDenominator ? DropTable.ChanceDenominator : chance;
        MaxQuantity = maxQuantity < 0 ? 0 : maxQuantity;
        // The minimum is clamped after MaxQuantity is set, so it can never exceed the maximum.
        MinQuantity = minQuantity < 0 ? 0 : minQuantity > MaxQuantity ? MaxQuantity : minQuantity;
    }

    public int ItemId { get; }

    /// <summary>The chance, in thousandths.</summary>
    public int Chance { get; }

    public int MaxQuantity { get; }

    /// <summary>
    /// The smallest the roll can be, as stated; zero when not stated. Bounded by the maximum.
    /// </summary>
    public int MinQuantity { get; }

    /// <summary>The floor the roll actually uses: the stated one, or the maximum when none is.</summary>
    public int ResolvedMinQuantity => MinQuantity > 0 ? MinQuantity : MaxQuantity;

    /// <summary>Whether this entry can never produce anything.</summary>
    public bool IsInert => ItemId == 0 || MaxQuantity <= 0 || Chance <= 0;
}

/// <summary>
/// What an individual spawned copy brings with it: an ordered set of entries.
/// </summary>
public sealed class DropTable
{
    /// <summary>The denominator behind <see cref="DropTableEntry.Chance"/> — one thousand.</summary>
    public const int ChanceDenominator = 1000;

    private readonly DropTableEntry[] _entries;

    /// <param name="entries">The table, in the order its draws are taken; null counts as empty.</param>
    public DropTable(DropTableEntry[] entries)
    {
        _entries = entries ?? System.Array.Empty<DropTableEntry>();
    }

    public int Count => _entries.Length;

    /// <summary>
    /// Entry <c>index</c>, for the settings to show.
    /// </summary>
    public DropTableEntry At(int index) => _entries[index];

    /// <summary>
    /// Takes the draws — each entry pulls a chance roll and then, on success, a quantity, in the table's order.
    /// An entry that always drops spends no chance roll, and entries that could never produce anything are
    /// passed over without spending a draw.
    /// </summary>
    public void Roll(ref Xorshift32 rng, System.Collections.Generic.List<ItemStack> results)
    {
        if (results == null) throw new System.ArgumentNullException(nameof(results));

        for (int i = 0; i < _entries.Length; i++)
        {
            DropTableEntry entry = _entries[i];
            if (entry.IsInert) continue;
            // A roll of 1–1000 succeeds when at most the chance; at 1000 or more no roll is drawn,
            // so the sequence of draws depends on which entries are certain.
            if (entry.Chance < ChanceDenominator && rng.NextInclusive(1, ChanceDenominator) > entry.Chance) continue;
            // The quantity draw is always taken, even when minimum and maximum are equal.
            results.Add(ItemStack.Of(entry.ItemId, rng.NextInclusive(entry.ResolvedMinQuantity, entry.MaxQuantity)));
        }
    }

    /// <summary>A table that yields nothing.</summary>
    public static readonly DropTable Empty = new DropTable(System.Array.Empty<DropTableEntry>());
}
