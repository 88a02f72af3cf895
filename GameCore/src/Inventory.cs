/*
 * Keeps a fixed row of thirty item stacks and the operations that add, remove, move and count
 * them. Adding fills existing stacks of a stackable item first, then empty slots, while an
 * unstackable item takes one slot per unit. Each mutation that succeeds sets IsDirty, which stays
 * set until MarkClean; Load writes a slot without setting it. Clone copies the slot array of
 * structs and carries the dirty flag across.
 */
namespace GameCore;

public sealed class Inventory
{
    public const int SlotCount = 30;

    /// <summary>
    /// The per-stack ceiling equals int.MaxValue, so sums across stacks are taken in long before
    /// being clamped back to it.
    /// </summary>
    public const int MaxStack = int.MaxValue;

    private readonly ItemStack[] _slots;

    public Inventory()
    {
        _slots = new ItemStack[SlotCount];
    }

    private Inventory(ItemStack[] slots, bool dirty)
    {
        _slots = slots;
        IsDirty = dirty;
    }

    public bool IsDirty { get; private set; }

    public ItemStack At(int slot)
    {
        // An out-of-range slot reads as the default, empty stack rather than throwing.
        return slot is < 0 or >= SlotCount ? default : _slots[slot];
    }

    public int UsedSlots
    {
        get
        {
            var used = 0;
            for (var i = 0; i < _slots.Length; i++)
            {
                if (!_slots[i].IsEmpty) used++;
            }

            return used;
        }
    }

    /// <summary>
    /// Counts occupied slots only, so a full inventory can still take more of a stackable item that
    /// already has a stack.
    /// </summary>
    public bool IsFull => UsedSlots >= SlotCount;

    public int CountOf(int itemId)
    {
        if (itemId <= 0) return 0;

        // Several stacks near int.MaxValue would overflow an int; two stacks of 2,000,000,000 sum
        // to 4,000,000,000 and come back as int.MaxValue.
        long total = 0;
        for (var i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].ItemId == itemId && _slots[i].Quantity > 0) total += _slots[i].Quantity;
        }

        return total <= MaxStack ? (int)total : MaxStack;
    }

    // Writes one slot as given.
    public void Load(int slot, int itemId, int quantity)
    {
        if (slot is < 0 or >= SlotCount) return;
        // A non-positive id or quantity clears the slot instead of storing a bad stack.
        if (itemId <= 0 || quantity <= 0) { _slots[slot] = default; return; }

        _slots[slot] = ItemStack.Of(itemId, quantity);
    }

    public bool HasRoomFor(ItemDef def, int quantity)
    {
        if (def is null || def.Id <= 0 || quantity <= 0) return false;
        // RoomFor stops counting at MaxStack, so the comparison holds even when free space exceeds
        // an int.
        return RoomFor(def) >= quantity;
    }

    public bool TryAdd(ItemDef def, int quantity, out int added)
    {
        added = 0;
        if (def is null || def.Id <= 0 || quantity <= 0) return false;

        var left = quantity;

        // First pass tops up existing stacks of the same id, lowest slot first, before any empty
        // slot is used.
        if (def.Stackable)
        {
            for (var i = 0; i < _slots.Length && left > 0; i++)
            {
                if (_slots[i].ItemId != def.Id || _slots[i].Quantity <= 0) continue;

                var room = (long)Inventory.MaxStack - _slots[i].Quantity;
                if (room <= 0) continue;

                // Takes whatever is less, the headroom or what is still left; headroom 10 with 25
                // left adds 10 and leaves 15.
                var add = room < left ? (int)room : left;
                _slots[i].Quantity += add;
                left -= add;
            }
        }

        // Second pass places the rest in empty slots; a stackable remainder goes whole into the
        // first one.
        for (var i = 0; i < _slots.Length && left > 0; i++)
        {
            if (!_slots[i].IsEmpty) continue;

            // An unstackable item takes a slot each.
            var take = def.Stackable ? left : 1;
            _slots[i] = ItemStack.Of(def.Id, take);
            left -= take;
        }

        // Partial adds count as success: three unstackable items with two empty slots give added 2
        // and true.
        added = quantity - left;
        // Nothing placed leaves the inventory and its dirty flag untouched.
        if (added <= 0) return false;

        IsDirty = true;
        return true;
    }

    public bool TryRemoveAt(int slot, out ItemStack removed)
    {
        removed = default;
        if (slot is < 0 or >= SlotCount || _slots[slot].IsEmpty) return false;

        removed = _slots[slot];
        _slots[slot] = default;
        IsDirty = true;
        return true;
    }

    /// <summary>Removes one item from the stack in this slot; the item id comes back out.</summary>
    public bool TryRemoveOne(int slot, out int itemId)
    {
        itemId = 0;
        if (slot is < 0 or >= SlotCount || _slots[slot].IsEmpty) return false;

        itemId = _slots[slot].ItemId;
        _slots[slot].Quantity--;
        // Removing the last unit resets the slot to an empty stack.
        if (_slots[slot].Quantity <= 0) _slots[slot] = default;

        IsDirty = true;
        return true;
    }

    public bool TryRemove(int itemId, int quantity)
    {
        // The total is checked first so removal is all or nothing; a short supply changes no slot.
        if (itemId <= 0 || quantity <= 0 || CountOf(itemId) < quantity) return false;

        var left = quantity;
        // Drains matching stacks from the lowest slot upward, clearing each one it empties.
        for (var i = 0; i < _slots.Length && left > 0; i++)
        {
            if (_slots[i].ItemId != itemId || _slots[i].Quantity <= 0) continue;

            var take = _slots[i].Quantity < left ? _slots[i].Quantity : left;
            _slots[i].Quantity -= take;
            left -= take;
            if (_slots[i].Quantity <= 0) _slots[i] = default;
        }

        IsDirty = true;
        return true;
    }

    public bool TryMove(int fromSlot, int toSlot)
    {
        if (fromSlot is < 0 or >= SlotCount || toSlot is < 0 or >= SlotCount) return false;
        // Moving an empty slot is refused; moving onto an empty slot is a plain move through the
        // swap.
        if (fromSlot == toSlot || _slots[fromSlot].IsEmpty) return false;

        // Swap, never stack-merge.
        (_slots[fromSlot], _slots[toSlot]) = (_slots[toSlot], _slots[fromSlot]);
        IsDirty = true;
        return true;
    }

    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// The slot array is cloned, so the copy's slots change independently of this one's.
    /// </summary>
    public Inventory Clone() => new((ItemStack[])_slots.Clone(), IsDirty);

    /// <summary>
    /// Each empty slot offers MaxStack for a stackable item or 1 for an unstackable one, and each
    /// same-id stack of a stackable item adds its headroom; an unstackable item with four empty
    /// slots gets 4.
    /// </summary>
    private long RoomFor(ItemDef def)
    {
        long room = 0;
        for (var i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].IsEmpty)
            {
                room += def.Stackable ? MaxStack : 1;
            }
            else if (def.Stackable && _slots[i].ItemId == def.Id)
            {
                room += MaxStack - _slots[i].Quantity;
            }

            // Returning as soon as MaxStack is reached caps the result at int.MaxValue.
            if (room >= MaxStack) return MaxStack;
        }

        return room;
    }
}
