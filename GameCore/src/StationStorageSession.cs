/*
 * Mirrors the station-storage view that a WorldClient delivers as queued messages. Update is meant
 * to be called every frame with the elapsed time: it advances a private clock, clears the view
 * when the client instance changes, drains the queue through Apply, then expires the end notice
 * once NoticeSeconds have passed. Each Apply overwrites open state, station, sharers and entries
 * as a whole. TryTake and TryClose only send requests through the client, so the view changes only
 * when a later message arrives.
 */
using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Tracks the server's station-storage view and keeps the reason it last ended
/// as a short-lived notice.
/// </summary>
public sealed class StationStorageSession
{
    public const double NoticeSeconds = 3;

    private readonly List<Entry> _entries = new();
    private WorldClient? _drainedFor;
    private double _clock;
    private double _noticeExpiresAt;

    public bool IsOpen { get; private set; }

    public InteractTarget Station { get; private set; }

    public IReadOnlyList<Entry> Entries => _entries;

    public int UsedSlots => _entries.Count;

    public int Sharers { get; private set; } = 1;

    public InteractionEnd LastEnd { get; private set; }

    public void Update(WorldClient? client, double elapsedSeconds)
    {
        // The clock advances on every call, including calls with no client, so notice expiry is
        // measured in real elapsed time.
        _clock += elapsedSeconds;

        // A different client instance, including a switch to or from null, means the old view
        // belongs to another connection, so it is cleared before any of the new client's messages
        // are applied.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            Reset();
        }

        if (client is null)
        {
            return;
        }

        // Every queued message is applied in order, and each overwrites the whole view, so only
        // the last one's state survives this call.
        while (client.TryDequeueStationStorage(out StationStorageMessage message))
        {
            Apply(client, message);
        }

        // Checked after draining, so a notice set in this call is not expired at once. Example: a
        // reason arriving at clock 10.0 sets expiry 13.0, and the first Update at clock 13.0 or
        // later clears it.
        if (LastEnd != InteractionEnd.None && _clock >= _noticeExpiresAt)
        {
            LastEnd = InteractionEnd.None;
        }
    }

    private void Apply(WorldClient client, StationStorageMessage message)
    {
        IsOpen = message.IsOpen;
        Station = message.Station;
        // A reported sharer count of zero or below is shown as 1.
        Sharers = message.Sharers > 0 ? message.Sharers : 1;

        // Stopped is handled like None and raises no notice; any other reason becomes the notice.
        // A message without a reason also clears an earlier notice.
        if (message.Reason != InteractionEnd.None
            && message.Reason != InteractionEnd.Stopped)
        {
            LastEnd = message.Reason;
            _noticeExpiresAt = _clock + NoticeSeconds;
        }
        else
        {
            LastEnd = InteractionEnd.None;
            _noticeExpiresAt = 0;
        }

        // Cleared before the null check, so a message with no slot array leaves an empty view.
        _entries.Clear();
        StorageSlot[]? slots = message.Slots;
        if (slots is null)
        {
            return;
        }

        for (int i = 0; i < slots.Length; i++)
        {
            // The lookup result is ignored, so a row is added for every slot even when the item
            // lookup fails.
            client.Items.TryGet(slots[i].ItemId, out ItemDef? item);
            _entries.Add(new Entry(slots[i].Slot, slots[i].ItemId, slots[i].Quantity, item));
        }

        // Entries are kept ascending by slot whatever order the message lists them in.
        _entries.Sort((left, right) => left.Slot.CompareTo(right.Slot));
    }

    /// <summary>
    /// The clock is left running; only the view and notice are cleared.
    /// </summary>
    private void Reset()
    {
        IsOpen = false;
        Station = InteractTarget.None;
        LastEnd = InteractionEnd.None;
        _entries.Clear();
        _noticeExpiresAt = 0;
        Sharers = 1;
    }

    /// <summary>
    /// Removes one whole stack through the server guard. False means there is no applied
    /// view row or no live session; the server remains the authority.
    /// </summary>
    public bool TryTake(WorldClient? client, int slot)
    {
        // The whole-stack quantity comes from the applied row, and the three-argument overload
        // re-checks the client and open state.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Slot == slot)
            {
                return TryTake(client, slot, _entries[i].Quantity);
            }
        }

        return false;
    }

    public bool TryTake(WorldClient? client, int slot, int quantity)
    {
        if (client is null || !IsOpen || quantity <= 0)
        {
            return false;
        }

        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Slot == slot)
            {
                // Clamped to the applied row's quantity: asking for 50 from a row of 20 sends 20.
                int amount = quantity > _entries[i].Quantity
                    ? _entries[i].Quantity
                    : quantity;
                // True means the request was sent, not that it succeeded; the entries stay as they
                // are until the next message.
                client.TakeFromStation(slot, amount);
                return true;
            }
        }

        return false;
    }

    public bool TryClose(WorldClient? client)
    {
        if (client is null || !IsOpen)
        {
            return false;
        }

        // IsOpen stays true here; only a later message from the server closes the view.
        client.CloseStationStorage();
        return true;
    }

    /// <summary>
    /// One applied slot row; Item is whatever the client's item lookup gave and may be null.
    /// </summary>
    public readonly struct Entry
    {
        public Entry(int slot, int itemId, int quantity, ItemDef? item)
        {
            Slot = slot;
            ItemId = itemId;
            Quantity = quantity;
            Item = item;
        }

        public readonly int Slot;

        public readonly int ItemId;

        public readonly int Quantity;

        public readonly ItemDef? Item;
    }
}
