using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The catch log — a per-player <b>map</b> (item id to <see cref="CollectionProgress"/>): every catch
/// records its total and heaviest weight, and a never-caught item is not a key. A map so a change that
/// renumbers or retires an item cannot corrupt a position.
///
/// The <b>Rods</b> section keys the very same map: <see cref="Note"/> records "the player has used this
/// rod" (count set to 1).
/// </summary>
public sealed class CollectionLog
{
    readonly Dictionary<int, CollectionProgress> _items;

    /// <summary>A fresh, empty log.</summary>
    public CollectionLog() => _items = new Dictionary<int, CollectionProgress>();

    CollectionLog(Dictionary<int, CollectionProgress> items, bool dirty)
    {
        _items = items;
        IsDirty = dirty;
    }

    /// <summary>Whether anything changed since the flag was last cleared.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Number of distinct keys holding a total (items never caught are not keys).</summary>
    public int Count => _items.Count;

    /// <summary>Restore a recorded entry from saved data — does not dirty. A count of 0 or less removes the key.</summary>
    public void Load(int itemId, int count, int biggestGrams)
    {
        if (itemId <= 0) return;
        // Zero or negative counts drop the key, keeping the rule that a never-caught item is not a
        // key, so Has stays false.
        if (count <= 0) { _items.Remove(itemId); return; }
        // Negative saved weights are clamped to 0, which Weight then shows as the no-weight glyph.
        _items[itemId] = new CollectionProgress { Count = count, BiggestGrams = biggestGrams > 0 ? biggestGrams : 0 };
    }

    /// <summary>Record a catch — bumps the key's count and widens its heaviest weight; dirties.</summary>
    public bool RecordCatch(int itemId, int quantity, int weightGrams = 0)
    {
        if (itemId <= 0 || quantity <= 0) return false;
        // On a miss TryGetValue yields a zeroed progress, so a first catch starts from count 0 and
        // weight 0.
        _items.TryGetValue(itemId, out CollectionProgress progress);
        // The sum is taken in long and clamped to int.MaxValue, so a huge stack saturates instead
        // of wrapping negative.
        long total = (long)progress.Count + quantity;
        progress.Count = total > int.MaxValue ? int.MaxValue : (int)total;
        // Weight only widens; a 0 or negative weight never lowers the record, and a catch with no
        // weight keeps any earlier one.
        if (weightGrams > progress.BiggestGrams) progress.BiggestGrams = weightGrams;
        _items[itemId] = progress;
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// Record a rod <i>used</i> — the Rods section's key. First-noting sets the key's count to 1 and a
    /// re-note is a no-op: no dirty flag. Returns whether anything changed.
    /// </summary>
    public bool Note(int itemId)
    {
        // A rod key already present, including one created by RecordCatch, is left as is, so its
        // count is never reset to 1.
        if (itemId <= 0 || _items.ContainsKey(itemId)) return false;
        _items[itemId] = new CollectionProgress { Count = 1 };
        IsDirty = true;
        return true;
    }

    /// <summary>Whether a key holds any catch — the "caught / not yet" switch.</summary>
    public bool Has(int itemId) => _items.ContainsKey(itemId);

    /// <summary>A key's recorded progress, if it has been caught (<c>false</c> = not yet).</summary>
    public bool TryGet(int itemId, out CollectionProgress progress) => _items.TryGetValue(itemId, out progress);

    /// <summary>A key's total catches, or 0 if never caught.</summary>
    public int CountOf(int itemId) => _items.TryGetValue(itemId, out CollectionProgress progress) ? progress.Count : 0;

    /// <summary>
    /// Every recorded entry, ordered by item id. <paramref name="into"/> is cleared first.
    /// </summary>
    public void CopyTo(List<CollectionLogEntry> into)
    {
        into.Clear();
        foreach (KeyValuePair<int, CollectionProgress> e in _items)
            into.Add(new CollectionLogEntry { ItemId = e.Key, Count = e.Value.Count, BiggestGrams = e.Value.BiggestGrams });
        // Dictionary order is not defined, so the sort gives save output a stable order by item
        // id.
        into.Sort(static (a, b) => a.ItemId.CompareTo(b.ItemId));
    }

    /// <summary>Clear the dirty flag.</summary>
    public void MarkClean() => IsDirty = false;

    /// <summary>An independent copy with the same entries and dirty flag.</summary>
    public CollectionLog Clone() => new(new Dictionary<int, CollectionProgress>(_items), IsDirty);
}
