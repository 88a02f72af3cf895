namespace GameCore;

/// <summary>
/// What the session holds of its own worn gear and what it adds up to.
/// </summary>
public sealed class Loadout
{
    /// <summary>
    /// Bumps once per applied message.
    /// </summary>
    public int Version { get; private set; }

    private WorldClient? _drainedFor;

    /// <summary>
    /// Empty until the first message.
    /// </summary>
    public Equipment Worn { get; private set; } = new Equipment();

    /// <summary>
    /// Drains the client's equipment queue, applying each message in turn.
    /// </summary>
    public void Update(WorldClient? client)
    {
        // Remembers which client was last drained; applying does not depend on it.
        if (client != _drainedFor) _drainedFor = client;
        if (client is null) return;

        while (client.TryDequeueEquipment(out var message)) Apply(in message);
    }

    /// <summary>
    /// <paramref name="itemId"/> 0 means the slot is bare. An id the catalogue
    /// does not know comes back with a null <paramref name="def"/>.
    /// Returns true exactly when the slot holds something.
    /// </summary>
    public bool TryGetWorn(WorldClient? client, EquipSlot slot, out int itemId, out ItemDef? def)
    {
        def = null;
        itemId = Worn.ItemIdAt(slot);
        if (itemId == 0) return false;

        // With no client, def stays null while the id is still returned.
        client?.Items.TryGet(itemId, out def);
        return true;
    }

    public EquipmentStats Totals(WorldClient? client)
        => client is null ? default : Worn.Totals(client.Items);

    public bool CanUnequip(WorldClient? client, Inventory bag, EquipSlot slot)
        => client is not null && Worn.CanUnequip(bag, slot, client.Items);

    private void Apply(in EquipmentMessage message)
    {
        // Slots a message leaves out come out bare rather than keeping old gear.
        var worn = new Equipment();

        var slots = message.Slots;
        if (slots is not null)
        {
            for (var i = 0; i < slots.Length; i++) worn.Load(slots[i].Slot, slots[i].ItemId);
        }

        Worn = worn;
        // Callers can compare Version to spot a change without diffing slots.
        Version++;
    }
}
