using System;

namespace GameCore;

/// <summary>
/// The deposit box: a grid of item stacks, either fixed at its size or grown as it is deposited into, up to a ceiling.
/// </summary>
public sealed class Bank
{
    /// <summary>The default number of slots.</summary>
    public const int SlotCount = 120;

    /// <summary>A slot's quantity ceiling — the word is a 32-bit int, and so is this.</summary>
    public const int MaxStack = int.MaxValue;

    /// <summary>
    /// Grown cases start empty and lengthen one slot per fresh deposit; fixed cases are allocated
    /// at their ceiling and never resized.
    /// </summary>
    private ItemStack[] _slots;
    private readonly bool _grows;

    public int Capacity => _slots.Length;

    /// <summary>The most slots this case can hold.</summary>
    public int Ceiling { get; }

    /// <summary>True after anything the save needs has changed.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>The stack in a slot, or an empty stack for a slot that is not there.</summary>
    public ItemStack At(int slot) => slot < 0 || slot >= Capacity ? default : _slots[slot];

    /// <summary>
    /// Clears the flag, for the caller that has just written this bank somewhere — meaning that copy is
    /// honest again, not that there is nothing left to write anywhere.
    /// </summary>
    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// <b>Restore</b> path — places a stack already known to be valid, from our own earlier save. A non-positive
    /// id or quantity empties the slot.
    /// </summary>
    public void Load(int slot, int itemId, int quantity)
    {
        // A restore may name any slot below the ceiling, so a grown case is first lengthened to
        // reach it; on a fixed case the slot is already there.
        if (slot < 0 || slot >= Ceiling) return;
        GrowTo(slot + 1);
        if (itemId <= 0 || quantity <= 0)
        {
            _slots[slot] = default;
            return;
        }
        _slots[slot] = ItemStack.Of(itemId, quantity);
    }

    /// <summary>
    /// Counts non-empty slots across the current array, so a grown case that has not reached its
    /// ceiling can never report full.
    /// </summary>
    public int UsedSlots { get { int n = 0; for (int i = 0; i < _slots.Length; i++) if (!_slots[i].IsEmpty) n++; return n; } }
    public bool IsFull => UsedSlots >= Ceiling;

    /// <summary>How many the account is holding of this item — the whole case counted, not a stack.</summary>
    public int CountOf(int itemId)
    {
        if (itemId <= 0) return 0;
        long sum = 0L;
        // Summed in a long because several stacks of one item could together pass int.MaxValue;
        // the result is clamped to MaxStack rather than wrapping.
        for (int i = 0; i < _slots.Length; i++) if (_slots[i].ItemId == itemId && _slots[i].Quantity > 0) sum += _slots[i].Quantity;
        return sum <= int.MaxValue ? (int)sum : MaxStack;
    }

    /// <summary>The slot holding the item, or <c>-1</c>.</summary>
    public int SlotOf(int itemId)
    {
        if (itemId <= 0) return -1;
        for (int i = 0; i < _slots.Length; i++) if (_slots[i].ItemId == itemId && _slots[i].Quantity > 0) return i;
        return -1;
    }

    /// <summary>
    /// Whether the case can take this much <b>without refusing</b> — the check the deposit asks before it
    /// commits, so a refused deposit has not half-emptied the bag.
    ///
    /// It answers against the whole <b>ceiling</b>, not against the stacks that exist, because the box grows to it.
    /// </summary>
    public bool HasRoomFor(int itemId, int quantity)
    {
        if (itemId <= 0 || quantity <= 0) return false;
        int existing = SlotOf(itemId);
        // Compared in long so the headroom test cannot overflow; with 2,147,483,000 held, only 647
        // more fit.
        if (existing >= 0) return (long)MaxStack - _slots[existing].Quantity >= quantity;
        // A new item needs a whole slot, counted against the ceiling; this can say yes for a fixed
        // case whose free slots are all beyond nothing, since a fixed case's capacity equals its
        // ceiling.
        return !IsFull;
    }

    /// <summary>
    /// Deposit one item's whole stack — first by matching a stack already in the box, then an empty slot,
    /// then a fresh one. Refused outright until <see cref="HasRoomFor"/> says it fits, so a half-deposit
    /// cannot land.
    /// </summary>
    public bool TryDeposit(int itemId, int quantity)
    {
        // The room check runs before any slot is touched, so every later branch here is expected
        // to succeed.
        if (itemId <= 0 || quantity <= 0 || !HasRoomFor(itemId, quantity)) return false;
        int slot = SlotOf(itemId);
        // Merges into the existing stack; HasRoomFor has already guaranteed the addition stays
        // within int.MaxValue.
        if (slot >= 0) { _slots[slot].Quantity += quantity; IsDirty = true; return true; }
        // Reuses a slot emptied by a withdrawal before growing, so a grown case only lengthens
        // when every existing slot is used.
        for (int i = 0; i < _slots.Length; i++) if (_slots[i].IsEmpty) { _slots[i] = ItemStack.Of(itemId, quantity); IsDirty = true; return true; }
        if (_grows && _slots.Length < Ceiling)
        {
            GrowTo(_slots.Length + 1);
            int fresh = _slots.Length - 1;
            _slots[fresh] = ItemStack.Of(itemId, quantity);
            IsDirty = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Grows the case to <paramref name="wanted"/> slots, at most its ceiling. A <b>grown</b> case only — a fixed
    /// case is built at its size and a slot past the end simply is not there.
    /// </summary>
    private void GrowTo(int wanted)
    {
        if (!_grows || wanted <= _slots.Length) return;
        // Clamped so a restore or growth can never push the array past the ceiling.
        if (wanted > Ceiling) wanted = Ceiling;

        Array.Resize(ref _slots, wanted);
    }

    /// <summary>Take some of a stack out; the item id taken is handed back to the caller.</summary>
    public bool TryWithdraw(int slot, int quantity, out int itemId)
    {
        itemId = 0;
        if (slot < 0 || slot >= Capacity || quantity <= 0 || _slots[slot].IsEmpty || _slots[slot].Quantity < quantity) return false;
        itemId = _slots[slot].ItemId;
        _slots[slot].Quantity -= quantity;
        // A stack drawn down to zero is reset to the default so it reads as empty and can be
        // reused by a later deposit.
        if (_slots[slot].Quantity <= 0) _slots[slot] = default;
        IsDirty = true;
        return true;
    }

    /// <summary>Rearrange within the case — swaps two slots.</summary>
    public bool TryMove(int fromSlot, int toSlot)
    {
        // Only the source has to hold something; moving onto an empty slot is a plain swap with an
        // empty stack.
        if (fromSlot < 0 || fromSlot >= Capacity || toSlot < 0 || toSlot >= Capacity || fromSlot == toSlot || _slots[fromSlot].IsEmpty) return false;
        (_slots[fromSlot], _slots[toSlot]) = (_slots[toSlot], _slots[fromSlot]);
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// The same grid and the same slots — and the same ceiling and growth rule.
    /// </summary>
    public Bank Clone() => new Bank((ItemStack[])_slots.Clone(), Ceiling, IsDirty, _grows);

    /// <summary>A fixed case of <see cref="SlotCount"/> slots.</summary>
    public Bank() : this(SlotCount) { }

    /// <summary>A fixed case of the given size, at least one slot.</summary>
    public Bank(int capacity)
    {
        // A capacity below one is raised to one, so a fixed case always has at least one slot.
        Ceiling = capacity < 1 ? 1 : capacity;
        _slots = new ItemStack[Ceiling];
        _grows = false;
    }

    /// <summary>
    /// A box that starts empty and <b>grows as it is deposited into</b>, up to <paramref name="ceiling"/>.
    /// </summary>
    public static Bank Growing(int ceiling) => new Bank(System.Array.Empty<ItemStack>(), ceiling < 1 ? 1 : ceiling, dirty: false, grows: true);

    /// <summary>
    /// Used by Clone and Growing; the array is taken as given, so Clone passes its own copy.
    /// </summary>
    private Bank(ItemStack[] slots, int ceiling, bool dirty, bool grows)
    {
        _slots = slots;
        Ceiling = ceiling;
        IsDirty = dirty;
        _grows = grows;
    }
}
