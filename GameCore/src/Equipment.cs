using System;

namespace GameCore;

/// <summary>
/// The gear slots a character wears or carries.
/// </summary>
public enum EquipSlot : byte
{
    /// <summary>Nothing.</summary>
    None = 0,
    Helmet,
    Chestplate,
    Leggings,
    Weapon,
    OffHand,
}

/// <summary>
/// The worn slots, in order, and what each is called.
/// </summary>
public static class EquipSlots
{
    public static int Count => All.Length;

    /// <summary>Whether a raw value names one of the worn slots.</summary>
    public static bool IsDefined(byte value) => value >= 1 && value <= 5;

    /// <summary>The slot's index into a worn array, or <c>-1</c> for a value that is not a worn slot.</summary>
    public static int IndexOf(EquipSlot slot) => IsDefined((byte)slot) ? (byte)slot - 1 : -1;

    /// <summary>Whether the slot is held in a hand rather than worn on the body.</summary>
    public static bool IsHeld(EquipSlot slot) => slot == EquipSlot.Weapon || slot == EquipSlot.OffHand;

    public static string Label(EquipSlot slot) => slot switch
    {
        EquipSlot.Helmet => "Helmet",
        EquipSlot.Chestplate => "Chestplate",
        EquipSlot.Leggings => "Leggings",
        EquipSlot.Weapon => "Weapon",
        EquipSlot.OffHand => "Off hand",
        _ => string.Empty,
    };

    public static readonly EquipSlot[] All =
    {
        EquipSlot.Helmet,
        EquipSlot.Chestplate,
        EquipSlot.Leggings,
        EquipSlot.Weapon,
        EquipSlot.OffHand,
    };
}

/// <summary>
/// The eight stats gear carries, as one value.
/// </summary>
public struct EquipmentStats
{
    public int Strength;
    public int MagicDamage;
    public int Accuracy;
    public int Agility;
    public int Defence;
    public int Protection;
    public int MagicResist;
    public int Constitution;

    public int this[StatId stat]
    {
        get => stat switch
        {
            StatId.Strength => Strength,
            StatId.MagicDamage => MagicDamage,
            StatId.Accuracy => Accuracy,
            StatId.Agility => Agility,
            StatId.Defence => Defence,
            StatId.Protection => Protection,
            StatId.MagicResist => MagicResist,
            StatId.Constitution => Constitution,
            _ => 0,
        };
        set
        {
            switch (stat)
            {
                case StatId.Strength: Strength = value; break;
                case StatId.MagicDamage: MagicDamage = value; break;
                case StatId.Accuracy: Accuracy = value; break;
                case StatId.Agility: Agility = value; break;
                case StatId.Defence: Defence = value; break;
                case StatId.Protection: Protection = value; break;
                case StatId.MagicResist: MagicResist = value; break;
                case StatId.Constitution: Constitution = value; break;
            }
        }
    }

    public static EquipmentStats operator +(EquipmentStats a, EquipmentStats b)
    {
        EquipmentStats sum = default;
        // Sums stat by stat through the indexer, so only stats listed in Stats.All are carried
        // over.
        foreach (StatId stat in Stats.All) sum[stat] = a[stat] + b[stat];
        return sum;
    }
}

/// <summary>
/// A character's worn gear: one item id per worn slot, zero for an empty one.
/// </summary>
public sealed class Equipment
{
    private readonly int[] _worn;

    public Equipment()
    {
        _worn = new int[EquipSlots.Count];
    }

    private Equipment(int[] worn, bool dirty)
    {
        _worn = worn;
        IsDirty = dirty;
    }

    /// <summary>True after anything the save needs has changed.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Whatever is worn in the slot, or zero for an empty slot.</summary>
    public int ItemIdAt(EquipSlot slot)
    {
        int index = EquipSlots.IndexOf(slot);
        return index < 0 ? 0 : _worn[index];
    }

    /// <summary>Whether this item is worn in any slot.</summary>
    public bool IsWearing(int itemId)
    {
        if (itemId == 0) return false;
        for (int i = 0; i < _worn.Length; i++) if (_worn[i] == itemId) return true;
        return false;
    }

    /// <summary>How many slots have something in them.</summary>
    public int UsedSlots { get { int n = 0; for (int i = 0; i < _worn.Length; i++) if (_worn[i] != 0) n++; return n; } }

    /// <summary><b>Restore</b> path — puts back what our own earlier save wrote, by id; a non-positive id is an empty hand.</summary>
    public void Load(EquipSlot slot, int itemId)
    {
        int index = EquipSlots.IndexOf(slot);
        if (index < 0) return;

        _worn[index] = itemId > 0 ? itemId : 0;
    }

    /// <summary>
    /// Equips the single item in a bag slot, putting whatever was worn there back into the bag. Returns false for an
    /// empty or stacked bag slot, an item that is not gear, or requirements the wearer does not meet.
    /// </summary>
    public bool TryEquip(Inventory bag, int bagSlot, ItemDefSet defs, SkillSet skills)
    {
        if (bag == null || defs == null) return false;

        ItemStack stack = bag.At(bagSlot);
        // Only a single item can be worn, so a stack of more than one is refused rather than
        // split.
        if (stack.IsEmpty || stack.Quantity != 1) return false;
        if (!defs.TryGet(stack.ItemId, out ItemDef item) || !(item is GearDef gear)) return false;
        if (!CanEquip(gear, skills)) return false;

        int slot = EquipSlots.IndexOf(gear.Slot);
        if (slot < 0) return false;

        ItemDef displaced = null;
        // The displaced item's def is looked up before anything moves, so an unknown worn id
        // refuses the swap with nothing changed.
        if (_worn[slot] != 0 && !defs.TryGet(_worn[slot], out displaced)) return false;

        // The bag slot is emptied before the old piece goes back, which frees room for the swap to
        // land.
        if (!bag.TryRemoveAt(bagSlot, out _)) return false;
        _worn[slot] = gear.Id;
        if (displaced != null) bag.TryAdd(displaced, 1, out _);
        IsDirty = true;
        return true;
    }

    /// <summary>The unequip a player asked for — worn into the bag; returns false when there is nothing there to take off or no room for it.</summary>
    public bool TryUnequip(Inventory bag, EquipSlot slot, ItemDefSet defs)
    {
        if (!CanUnequip(bag, slot, defs, out ItemDef item)) return false;

        // CanUnequip has already checked that something is worn and the bag has room, so the slot
        // index is valid here.
        _worn[EquipSlots.IndexOf(slot)] = 0;
        bag.TryAdd(item, 1, out _);
        IsDirty = true;
        return true;
    }

    /// <summary>Takes whatever is worn off without placing it anywhere. Returns what was worn, or false for an empty hand.</summary>
    public bool TryTakeOff(EquipSlot slot, out int itemId)
    {
        itemId = 0;

        int index = EquipSlots.IndexOf(slot);
        if (index < 0 || _worn[index] == 0) return false;

        itemId = _worn[index];
        _worn[index] = 0;
        IsDirty = true;
        return true;
    }

    /// <summary>Whether an unequip would land — something is worn there and the bag has room for it.</summary>
    public bool CanUnequip(Inventory bag, EquipSlot slot, ItemDefSet defs)
        => CanUnequip(bag, slot, defs, out _);

    /// <summary>Whether the gear's requirements are all met by the wearer's skills — a character may always take gear off, so <i>unequip</i>
    /// never asks this, and only wielding does.</summary>
    public static bool CanEquip(GearDef gear, SkillSet skills) => gear != null && gear.Requires.IsMet(skills);

    private bool CanUnequip(Inventory bag, EquipSlot slot, ItemDefSet defs, out ItemDef def)
    {
        def = null;
        if (bag == null || defs == null) return false;

        int worn = ItemIdAt(slot);
        if (worn == 0) return false;

        // Unequip fails when the bag is full, leaving the piece worn.
        return defs.TryGet(worn, out def) && bag.HasRoomFor(def, 1);
    }

    /// <summary>The summed stats of everything worn.</summary>
    public EquipmentStats Totals(ItemDefSet defs)
    {
        EquipmentStats stats = default;
        if (defs == null) return stats;

        for (int i = 0; i < _worn.Length; i++)
        {
            if (_worn[i] == 0 || !defs.TryGet(_worn[i], out ItemDef item) || !(item is GearDef gear)) continue;

            // Adds each worn piece's stats; entries whose id is unknown or not gear contribute
            // nothing.
            foreach (StatId stat in Stats.All) stats[stat] += gear.Stats[stat];
        }

        return stats;
    }

    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// The same worn items and the same dirty flag.
    /// </summary>
    public Equipment Clone() => new Equipment((int[])_worn.Clone(), IsDirty);
}
