namespace GameCore;

/// <summary>
/// One slot in the collection catalogue: the section it belongs to, the item it stands for and
/// (Fish only) the def it is caught at. A live struct: nothing in here is saved.
/// </summary>
public readonly struct CollectionSlot
{
    public CollectionSlot(CollectionSection section, int itemId, int placeDefId)
    {
        Section = section;
        ItemId = itemId;
        PlaceDefId = placeDefId;
    }

    /// <summary>Which section the slot lives in and is counted against.</summary>
    public CollectionSection Section { get; }

    /// <summary>The item the slot stands for — one slot per item.</summary>
    public int ItemId { get; }

    /// <summary>
    /// The def the slot's item is caught at. <b>Fish only</b>; always 0 for the Rods section,
    /// which has no place.
    /// </summary>
    public int PlaceDefId { get; }
}

/// <summary>
/// The fixed catalogue the board renders — one slot per distinct collectable item, walked once from
/// the def sets. It, not the save, decides which cells exist and in what order.
/// </summary>
/// <remarks>
/// One slot per <i>item</i>, in def order: the first def that mints an item wins, later ones are
/// skipped. Not pre-sorted; an index here only has to be stable for the life of the process.
/// </remarks>
public sealed class CollectionCatalogue
{
    /// <summary>The shared empty catalogue: no slots.</summary>
    public static readonly CollectionCatalogue Empty = new(System.Array.Empty<CollectionSlot>());

    readonly CollectionSlot[] _slots;
    readonly System.Collections.Generic.Dictionary<int, int> _indexByItem = new();

    CollectionCatalogue(CollectionSlot[] slots)
    {
        _slots = slots;
        // A later duplicate item id would overwrite the earlier index, but Build never passes
        // duplicates because TryAdd dedups on the item id.
        for (int i = 0; i < slots.Length; i++) _indexByItem[slots[i].ItemId] = i;
    }

    /// <summary>Slot count — the palette the renderer allocates cells against. 0 when nothing builds.</summary>
    public int Count => _slots.Length;

    /// <summary>The slot at a palette index.</summary>
    public CollectionSlot At(int index) => _slots[index];

    /// <summary>The catalogue slot for one caught item — how the strip marks a cell from an item id.</summary>
    public bool TryGet(int itemId, out CollectionSlot slot)
    {
        // Unknown ids yield a default slot, whose Section is the enum's zero value and ItemId is
        // 0, so callers must check the return value.
        if (_indexByItem.TryGetValue(itemId, out int index)) { slot = _slots[index]; return true; }
        slot = default;
        return false;
    }

    /// <summary>
    /// Walk the def sets and mint one slot per distinct collectable item, in this order:
    ///
    /// <list type="number">
    /// <item>Fish — for each <c>FishingDef</c>: its <c>ItemId</c>, then each non-inert catch tier in
    /// <c>CatchTable</c> order.</item>
    /// <item>Fish — each <c>GatherDef</c> that <see cref="IsCatch"/> accepts.</item>
    /// <item>Rods — every fishing-rod <c>GearDef</c> in ItemSet order.</item>
    /// </list>
    ///
    /// Items with id 0 or unknown to the item set are skipped.
    /// </summary>
    public static CollectionCatalogue Build(ContentDefs defs)
    {
        // A null def set yields the shared empty catalogue, so the renderer allocates no cells
        // instead of failing.
        if (defs == null) return Empty;

        var slots = new System.Collections.Generic.List<CollectionSlot>();
        var seen = new System.Collections.Generic.HashSet<int>();

        InteractableDefSet interactables = defs.Interactables;

        for (int i = 0; i < interactables.Count; i++)
        {
            // FishingDefs go first over the whole set, so an item also paid by a GatherDef takes
            // the fishing def as its place.
            if (interactables.At(i) is not FishingDef fishing) continue;

            TryAdd(CollectionSection.Fish, fishing.ItemId, fishing.Id);

            CatchTable catches = fishing.Catches;
            // A fishing def with no catch table still contributes its own ItemId; the null check
            // guards only the tier walk.
            for (int k = 0; catches != null && k < catches.Count; k++)
            {
                CatchTier tier = catches.At(k);
                // Inert tiers are skipped here, so an item reachable only through inert tiers gets
                // no slot from this def.
                if (!tier.IsInert) TryAdd(CollectionSection.Fish, tier.ItemId, fishing.Id);
            }
        }

        // This is a second full pass, not merged with the first, so gather catches always rank
        // after every fishing-def catch.
        for (int i = 0; i < interactables.Count; i++)
        {
            if (interactables.At(i) is not GatherDef gather) continue;
            if (!IsCatch(gather)) continue;

            TryAdd(CollectionSection.Fish, gather.ItemId, gather.Id);
        }
        // Rods: every rod ItemDef, in ItemSet order.
        ItemDefSet items = defs.Items;
        // Rods come last, so an item already minted as a Fish keeps that section and never appears
        // under Rods.
        for (int i = 0; i < items.Count; i++)
            if (items.At(i) is GearDef gear && gear.IsFishingRod)
                TryAdd(CollectionSection.Rods, gear.Id, placeDefId: 0);

        return new CollectionCatalogue(slots.ToArray());

        void TryAdd(CollectionSection section, int itemId, int placeDefId)
        {
            // A tier with no item binds nothing; an item the item set doesn't know is skipped.
            if (itemId == 0 || !defs.Items.TryGet(itemId, out _)) return;
            if (!seen.Add(itemId)) return;   // one slot per item, def order — the first minter wins
            // PlaceDefId is forced to 0 outside Fish, keeping the rule that rod slots carry no
            // place.
            slots.Add(new CollectionSlot(section, itemId, section == CollectionSection.Fish ? placeDefId : 0));
        }
    }

    /// <summary>A gather def that pays a catch into the Fish section: <see cref="SkillId.Fishing"/> skill.</summary>
    public static bool IsCatch(GatherDef gather) =>
        gather != null && gather.Skill == SkillId.Fishing && gather.ItemId != 0;
}
