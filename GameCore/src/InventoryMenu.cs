namespace GameCore;

/// <summary>
/// One chosen inventory action, as plain data for the surface to send: the
/// verb, the bag slot it acts on, and for a two-slot verb the second slot.
/// </summary>
public readonly struct ItemRequest
{
    /// <summary>Packs the choice; <paramref name="toSlot"/> defaults to -1, a verb with no second slot.</summary>
    internal ItemRequest(ItemOption verb, int bagSlot, int toSlot = -1)
    {
        Verb = verb;
        BagSlot = bagSlot;
        ToSlot = toSlot;
    }

    /// <summary>The verb the player chose.</summary>
    public ItemOption Verb { get; }

    /// <summary>The bag slot the verb acts on.</summary>
    public int BagSlot { get; }

    /// <summary>
    /// The destination slot of a <see cref="ItemOption.Use"/> or
    /// <see cref="ItemOption.Move"/>; -1 for every other verb.
    /// </summary>
    public int ToSlot { get; }

    /// <summary>Nothing was chosen — the answer for every "nothing happened" path.</summary>
    public static ItemRequest None => new(ItemOption.None, -1, -1);
}

/// <summary>
/// The verb menu an opened slot carries, the one armed "Use" sequence in
/// flight, and the one slot being dragged. A slot's menu exists exactly as
/// long as the slot is open (<see cref="OpenSlot"/>) and its item is still
/// there, because the menu is read from that slot and from nothing else.
///
/// One menu open at a time: opening another slot's menu closes this one's.
/// Every resolution method only describes an <see cref="ItemRequest"/> and
/// writes nothing to the bag of its own.
/// </summary>
public sealed class InventoryMenu
{
    /// <summary>The "no slot" value of <see cref="OpenSlot"/>, <see cref="ArmedSlot"/> and <see cref="DraggedSlot"/>.</summary>
    public const int NoSlot = -1;

    /// <summary>The client the last <see cref="Update"/> call refreshed against; a different one resets this menu.</summary>
    private WorldClient _shownFor;

    /// <summary>Whether a verb menu is open at all.</summary>
    public bool IsOpen => OpenSlot != NoSlot;

    /// <summary>Whether a <see cref="ItemOption.Use"/> sequence is waiting on its second click.</summary>
    public bool IsArmed => ArmedSlot != NoSlot;

    /// <summary>Whether a slot is being dragged.</summary>
    public bool IsDragging => DraggedSlot != NoSlot;

    /// <summary>The bag slot the open menu was toggled on, or <c>-1</c>.</summary>
    public int OpenSlot { get; private set; } = -1;

    /// <summary>The bag slot a first <see cref="ItemOption.Use"/> click landed on, or <c>-1</c>.</summary>
    public int ArmedSlot { get; private set; } = -1;

    /// <summary>The bag slot being dragged, or <c>-1</c>.</summary>
    public int DraggedSlot { get; private set; } = -1;

    /// <summary>
    /// Re-derives this class's own picture against the current client and bag:
    /// a client change resets it outright, and a slot that has since become
    /// empty is let go of.
    /// </summary>
    public void Update(WorldClient client, Inventory bag)
    {
        // A new client resets and returns without checking slots, so the bag is not read on that
        // call.
        if (!ReferenceEquals(client, _shownFor))
        {
            _shownFor = client;
            Reset();
            return;
        }

        if (client == null)
        {
            Reset();
            return;
        }

        // A slot is only ever set after an in-range check, so these reads stay within bounds.
        // Emptied slots are let go of so that no menu or sequence outlives its item.
        if (OpenSlot != NoSlot && bag.At(OpenSlot).IsEmpty) OpenSlot = -1;
        if (ArmedSlot != NoSlot && bag.At(ArmedSlot).IsEmpty) ArmedSlot = -1;
        if (DraggedSlot != NoSlot && bag.At(DraggedSlot).IsEmpty) DraggedSlot = -1;
    }

    /// <summary>
    /// Opens <paramref name="slot"/>'s menu, or closes it when it is the SAME
    /// slot — opening a DIFFERENT slot while another is open closes the other,
    /// never stacks two menus.
    /// </summary>
    /// <remarks>A slot out of range or without an item closes any open menu.</remarks>
    public void ToggleMenu(Inventory bag, int slot)
    {
        // The bag holds 30 slots here, 0 to 29; the same bound appears in every slot check below.
        if (slot < 0 || slot >= Inventory.SlotCount || bag.At(slot).IsEmpty)
        {
            OpenSlot = -1;
            return;
        }
        OpenSlot = OpenSlot == slot ? -1 : slot;
    }

    /// <summary>Closes the open verb menu, leaving any <i>armed</i> Use state alone.</summary>
    public void CloseMenu() => OpenSlot = -1;

    /// <summary>Abandons whatever this class is in the middle of — an open menu, an armed sequence and a drag. The bag itself is never touched: dismissing is not consuming.</summary>
    public void Dismiss()
    {
        OpenSlot = -1;
        ArmedSlot = -1;
        DraggedSlot = -1;
    }

    /// <summary>Starts dragging <paramref name="slot"/>, closing any open menu; false for a slot out of range or without an item.</summary>
    public bool BeginDrag(Inventory bag, int slot)
    {
        // The menu closes even when the drag is refused.
        CloseMenu();
        if (slot < 0 || slot >= Inventory.SlotCount || bag.At(slot).IsEmpty)
        {
            DraggedSlot = -1;
            return false;
        }
        DraggedSlot = slot;
        return true;
    }

    /// <summary>Drops the drag without any request.</summary>
    public void CancelDrag() => DraggedSlot = -1;

    /// <summary>
    /// Ends the drag where it was released: onto another slot it moves there,
    /// onto the window itself it does nothing, onto an open counter it hands
    /// the item over, and anywhere else it drops the item.
    /// </summary>
    public bool TryResolveDrag(Inventory bag, int overSlot, bool overWindow, bool overCounter, out ItemRequest request)
    {
        request = ItemRequest.None;
        CloseMenu();
        int fromSlot = DraggedSlot;
        // The drag and any armed Use are both cleared before validation, so every release ends
        // them, including a rejected one.
        DraggedSlot = NoSlot;
        ArmedSlot = NoSlot;
        if (fromSlot == NoSlot || bag.At(fromSlot).IsEmpty)
            return false;

        if (overSlot != NoSlot)
        {
            // Dropping onto its own slot or an out-of-range slot produces nothing. The destination
            // slot may be empty, which makes a move into a free slot.
            if (overSlot == fromSlot || overSlot < 0 || overSlot >= Inventory.SlotCount)
                return false;
            request = new ItemRequest(ItemOption.Move, fromSlot, overSlot);
            return true;
        }

        // The window is checked before the counter, so a release over both does nothing.
        if (overWindow)
            return false;

        if (overCounter)
        {
            request = new ItemRequest(ItemOption.HandOver, fromSlot);
            return true;
        }

        request = new ItemRequest(ItemOption.Drop, fromSlot);
        return true;
    }

    /// <summary>Resolves a menu row's own click, closing the menu: only a choice the def actually supports resolves into a request.</summary>
    /// <returns>
    /// Whether a request was produced. <see cref="ItemOption.Use"/> produces none;
    /// it arms (or disarms) the two-click sequence instead.
    /// </returns>
    public bool TryChoose(ItemOption option, int slot, ItemDef def, out ItemRequest request)
    {
        request = ItemRequest.None;
        CloseMenu();
        switch (option)
        {
            case ItemOption.Equip when def is GearDef:
                request = new ItemRequest(ItemOption.Equip, slot);
                return true;

            // Drop needs only some definition; Equip, Eat and Read also need the matching
            // definition type.
            case ItemOption.Drop when def != null:
                request = new ItemRequest(ItemOption.Drop, slot);
                return true;

            case ItemOption.Eat when def is ConsumableDef:
                request = new ItemRequest(ItemOption.Eat, slot);
                return true;

            case ItemOption.Read when def is ReadableDef:
                request = new ItemRequest(ItemOption.Read, slot);
                return true;

            case ItemOption.Use:
                // The armed sequence completes on the next slot click.
                ArmedSlot = ArmedSlot == slot ? NoSlot : slot;
                return false;
        }
        return false;
    }

    /// <summary>
    /// A direct click on a slot. With a <see cref="ItemOption.Use"/> armed, the
    /// click is its destination. Otherwise, with a counter open, any nonempty
    /// slot is handed over; without one, gear is equipped and a consumable eaten.
    /// </summary>
    public bool TrySlotClicked(Inventory bag, int slot, ItemDef def, bool counterOpen, out ItemRequest request)
    {
        request = ItemRequest.None;

        // With an armed sequence in flight, the SECOND click is the Use's destination.
        if (IsArmed)
        {
            CloseMenu();
            int fromSlot = ArmedSlot;
            ArmedSlot = NoSlot;
            // The armed slot is used up whether or not this click is valid; a self-click, an
            // out-of-range slot or an empty slot cancels the sequence.
            if (slot == fromSlot || slot < 0 || slot >= Inventory.SlotCount || bag.At(slot).IsEmpty)
                return false;

            request = new ItemRequest(ItemOption.Use, fromSlot, slot);
            return true;
        }

        CloseMenu();
        if (counterOpen)
        {
            // With a counter open, any item is handed over whatever its definition, and gear is
            // not equipped.
            if (slot < 0 || slot >= Inventory.SlotCount || bag.At(slot).IsEmpty)
                return false;
            request = new ItemRequest(ItemOption.HandOver, slot);
            return true;
        }

        if (def is GearDef)
            return TryChoose(ItemOption.Equip, slot, def, out request);

        // Any other definition, or null, gives no request.
        return def is ConsumableDef && TryChoose(ItemOption.Eat, slot, def, out request);
    }

    /// <summary>Drops this class's own pieces of state.</summary>
    private void Reset()
    {
        OpenSlot = -1;
        ArmedSlot = -1;
        DraggedSlot = -1;
    }
}
