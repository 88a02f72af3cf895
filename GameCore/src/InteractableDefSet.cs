using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The placement definitions, indexed by id. A placement names its definition
/// by id, and the id is the address; the set also keeps them ordered by id.
/// </summary>
public sealed class InteractableDefSet
{
    /// <summary>The definition set with no registry behind it — every lookup declines.</summary>
    public static readonly InteractableDefSet Empty = new(System.Array.Empty<InteractableDef>());

    /// <summary>
    /// Every id seen is held here, so a duplicate is caught before it can silently replace the
    /// first definition.
    /// </summary>
    private readonly Dictionary<int, InteractableDef> _byId;
    private readonly InteractableDef[] _ordered;

    /// <summary>Index orders the set; the id is the address.</summary>
    public InteractableDefSet(InteractableDef[] defs)
    {
        // A null array reads as an empty set rather than failing, the same way Empty is built.
        defs ??= System.Array.Empty<InteractableDef>();
        _byId = new Dictionary<int, InteractableDef>(defs.Length);
        foreach (InteractableDef def in defs)
        {
            if (def == null)
                throw new System.ArgumentException("Definition set holds a null definition.", nameof(defs));
            if (def.Id <= 0)
                throw new System.ArgumentException(
                    $"Definition '{def.Key}' has id {def.Id}; ids are assigned by the registry and start at 1.",
                    nameof(defs));
            // Checked before Add so the message can name both definitions; Add alone would throw
            // without either key.
            if (_byId.ContainsKey(def.Id))
                throw new System.ArgumentException(
                    $"Definitions '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                    "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                    nameof(defs));
            _byId.Add(def.Id, def);
        }
        // The copy is sorted, never the caller's array, so At follows id order whatever order the
        // caller passed in.
        _ordered = new InteractableDef[defs.Length];
        System.Array.Copy(defs, _ordered, defs.Length);
        // Ids are unique by this point, so the sort has no ties and the sweep order is fully
        // decided.
        System.Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));
    }

    /// <summary>How many definitions the set holds.</summary>
    public int Count => _ordered.Length;

    /// <summary>The i-th definition by index, 0..Count. Index orders a sweep; the id is the address.</summary>
    public InteractableDef At(int index) => _ordered[index];

    /// <summary>The definition a wire id names, ordinary failure when it names nothing here.</summary>
    public bool TryGet(int defId, out InteractableDef def) => _byId.TryGetValue(defId, out def);
}
