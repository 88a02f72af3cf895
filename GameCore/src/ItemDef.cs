/*
 * Defines the base catalog entry for an item, with null strings turned into empty ones and a
 * negative value clamped to zero, and ItemDefSet, which indexes a list of entries by id and by key
 * and also keeps them in id order. The set's constructor throws on a null entry, a non-positive
 * id, a repeated id or a repeated key, so a built set holds only unique positive ids and keys.
 */
using System;
using System.Collections.Generic;

namespace GameCore;

public class ItemDef
{
    public ItemDef(int id, string key, string displayName, bool stackable,
        string? iconKey = null, string? inspectText = null, string? groundPrefabKey = null,
        int value = 0)
    {
        Id = id;
        Key = key ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        Stackable = stackable;
        IconKey = iconKey ?? string.Empty;
        InspectText = inspectText ?? string.Empty;
        GroundPrefabKey = groundPrefabKey ?? string.Empty;
        Value = value > 0 ? value : 0;
    }

    public int Id { get; }

    /// <summary>
    /// Subclasses override this to report their own kind.
    /// </summary>
    public virtual ItemKind Kind => ItemKind.Plain;
    public string Key { get; }
    public string DisplayName { get; }
    public bool Stackable { get; }
    public int Value { get; }
    public string IconKey { get; }
    public string InspectText { get; }
    public string GroundPrefabKey { get; }
}

public sealed class ItemDefSet
{
    private readonly Dictionary<int, ItemDef> _byId;
    private readonly Dictionary<string, ItemDef> _byKey;
    private readonly ItemDef[] _ordered;

    public ItemDefSet(ItemDef[] items)
    {
        // A null array builds an empty set.
        items ??= [];

        _byId = new Dictionary<int, ItemDef>(items.Length);
        // Keys are compared ordinally ignoring case, so "Ore" and "ore" count as the same key and
        // throw.
        _byKey = new Dictionary<string, ItemDef>(items.Length, StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (item is null) throw new ArgumentException("Item set holds a null item.", nameof(items));

            if (item.Id <= 0)
            {
                throw new ArgumentException(
                    $"Item '{item.Key}' has id {item.Id}; ids are assigned by the registry and start at 1.",
                    nameof(items));
            }

            if (_byId.ContainsKey(item.Id))
            {
                throw new ArgumentException(
                    $"Items '{_byId[item.Id].Key}' and '{item.Key}' share id {item.Id}. " +
                    "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                    nameof(items));
            }

            // The id is stored before the key is checked, but a key clash throws and abandons the
            // whole set anyway.
            _byId.Add(item.Id, item);

            if (_byKey.ContainsKey(item.Key))
            {
                throw new ArgumentException(
                    $"Items {_byKey[item.Key].Id} and {item.Id} share the key '{item.Key}'.",
                    nameof(items));
            }

            _byKey.Add(item.Key, item);
        }

        _ordered = new ItemDef[items.Length];
        Array.Copy(items, _ordered, items.Length);
        // The ordered copy is sorted by id, so At walks ids upward: ids 5, 2, 9 give At(0) with id
        // 2.
        Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));
    }

    public int Count => _ordered.Length;

    /// <summary>
    /// An index outside 0 to Count - 1 throws from the array access.
    /// </summary>
    public ItemDef At(int index) => _ordered[index];

    /// <summary>
    /// On a miss the out value is null despite its non-null type.
    /// </summary>
    public bool TryGet(int itemId, out ItemDef item) => _byId.TryGetValue(itemId, out item!);

    public bool TryGetByKey(string key, out ItemDef item)
    {
        // A null or empty key is answered without a lookup, since Dictionary throws on a null key.
        if (string.IsNullOrEmpty(key))
        {
            item = null!;
            return false;
        }

        return _byKey.TryGetValue(key, out item!);
    }

    /// <summary>
    /// One shared empty set.
    /// </summary>
    public static readonly ItemDefSet Empty = new([]);
}
