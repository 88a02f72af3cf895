/*
 * Keeps the client's view of one player-to-player trade plus any pending incoming trade request,
 * fed from two WorldClient queues. Update advances a private clock, clears everything when the
 * client instance changes, takes the latest request, then applies each trade snapshot, which
 * overwrites open state, partner, acceptances and both offer lists. A non-None end reason becomes
 * LastEnd for NoticeSeconds and bumps EndSerial. The Try methods check local state and only send
 * actions; the view itself changes only through later snapshots.
 */
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The client's view of one server-validated player-to-player item trade.
///
/// The trade arrives as complete server snapshots, so each one replaces the view
/// as a whole. The last end reason is kept as a short-lived notice.
/// </summary>
public sealed class TradeSession
{
    public const double NoticeSeconds = 3;

    public readonly struct Entry
    {
        public Entry(int bagSlot, int itemId, int quantity, ItemDef? item)
        {
            BagSlot = bagSlot;
            ItemId = itemId;
            Quantity = quantity;
            Item = item;
        }

        public int BagSlot { get; }

        public int ItemId { get; }

        public int Quantity { get; }

        public ItemDef? Item { get; }
    }

    private readonly List<Entry> _yours = new();
    private readonly List<Entry> _theirs = new();

    private WorldClient? _drainedFor;
    private double _clock;
    private double _noticeExpiresAt;

    public bool IsOpen { get; private set; }

    public int OtherCharacterId { get; private set; }

    public string OtherName { get; private set; } = string.Empty;

    public IReadOnlyList<Entry> Yours => _yours;

    public IReadOnlyList<Entry> Theirs => _theirs;

    public bool YouAccepted { get; private set; }

    public bool TheyAccepted { get; private set; }

    public TradeEnd LastEnd { get; private set; }

    /// <summary>Increments when a non-None end is shown, including an identical repeat.</summary>
    public int EndSerial { get; private set; }

    public int RequestedByCharacterId { get; private set; }

    public string RequestedByName { get; private set; } = string.Empty;

    public bool HasRequest => RequestedByCharacterId != 0;

    public void Update(WorldClient? client, double elapsedSeconds)
    {
        // The clock runs on every call, so the notice expires by elapsed time even across idle
        // frames.
        _clock += elapsedSeconds;

        // A new client instance, or a switch to null, discards the old view, request and notice
        // before anything from the new client is read.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            Reset();
        }

        if (client is null)
        {
            return;
        }

        // Requests are drained first and each overwrites the last, so only the most recent
        // requester is kept.
        while (client.TryDequeueTradeRequest(out TradeRequestMessage request))
        {
            RequestedByCharacterId = request.FromCharacterId;
            RequestedByName = request.FromName ?? string.Empty;
        }

        // Snapshots are applied after requests, so an open snapshot in the same call clears a
        // request read just above.
        while (client.TryDequeueTrade(out TradeMessage message))
        {
            Apply(client, message);
        }

        // Expiry is checked after draining so a notice set in this call lasts its full three
        // seconds.
        if (LastEnd != TradeEnd.None && _clock >= _noticeExpiresAt)
        {
            LastEnd = TradeEnd.None;
        }
    }

    private void Apply(WorldClient client, TradeMessage message)
    {
        IsOpen = message.IsOpen;
        OtherCharacterId = message.OtherCharacterId;
        OtherName = message.OtherName ?? string.Empty;
        YouAccepted = message.YouAccepted;
        TheyAccepted = message.TheyAccepted;

        // Every non-None reason counts, so two identical ends in a row still give two EndSerial
        // steps for a display to notice.
        if (message.Reason != TradeEnd.None)
        {
            LastEnd = message.Reason;
            EndSerial++;
            _noticeExpiresAt = _clock + NoticeSeconds;
        }
        else
        {
            LastEnd = TradeEnd.None;
            _noticeExpiresAt = 0;
        }

        // Once a trade is open, any pending request is dropped; a closed snapshot leaves a request
        // in place.
        if (message.IsOpen)
        {
            RequestedByCharacterId = 0;
            RequestedByName = string.Empty;
        }

        // Both lists are refilled from every snapshot, and a null offer array leaves that side
        // empty.
        Fill(client, _yours, message.YourOffer);
        Fill(client, _theirs, message.TheirOffer);
    }

    private static void Fill(WorldClient client, List<Entry> into, TradeOfferSlot[]? from)
    {
        into.Clear();
        if (from is null)
        {
            return;
        }

        for (int i = 0; i < from.Length; i++)
        {
            // The lookup result is ignored, so every offered slot gets a row even when the item
            // lookup fails.
            client.Items.TryGet(from[i].ItemId, out ItemDef? item);
            into.Add(new Entry(from[i].BagSlot, from[i].ItemId, from[i].Quantity, item));
        }
    }

    /// <summary>Offers this many items from a bag slot; the server decides whether it stands.</summary>
    public bool TryOffer(WorldClient? client, int bagSlot, int quantity)
    {
        // Only the slot's lower bound and a positive quantity are checked locally; the server
        // checks the rest.
        if (client is null || !IsOpen || bagSlot < 0 || quantity <= 0)
        {
            return false;
        }

        client.OfferForTrade(bagSlot, quantity);
        return true;
    }

    public bool TryRetract(WorldClient? client, int bagSlot)
    {
        if (client is null || !IsOpen || bagSlot < 0)
        {
            return false;
        }

        client.RetractFromTrade(bagSlot);
        return true;
    }

    /// <summary>
    /// Sends this character's current intent rather than an unmarked toggle.
    /// </summary>
    public bool TrySetAccepted(WorldClient? client, bool accepted)
    {
        if (client is null || !IsOpen)
        {
            return false;
        }

        // Confirm and Unconfirm are sent explicitly, so a repeated call cannot flip the state the
        // wrong way.
        client.SendTradeAction(
            accepted ? TradeAction.Confirm : TradeAction.Unconfirm, 0);
        return true;
    }

    public bool TryCancel(WorldClient? client)
    {
        if (client is null || !IsOpen)
        {
            return false;
        }

        client.SendTradeAction(TradeAction.Cancel, 0);
        return true;
    }

    public bool TryAcceptRequest(WorldClient? client)
    {
        // Accept and Decline need a pending request; they do not clear it here, leaving that to
        // later snapshots or requests.
        if (client is null || !HasRequest)
        {
            return false;
        }

        client.SendTradeAction(TradeAction.Accept, 0);
        return true;
    }

    public bool TryDeclineRequest(WorldClient? client)
    {
        if (client is null || !HasRequest)
        {
            return false;
        }

        client.SendTradeAction(TradeAction.Decline, 0);
        return true;
    }

    /// <summary>Asks the given character to trade.</summary>
    public static void Request(WorldClient? client, int characterId)
    {
        // A zero character id is treated as no target and nothing is sent.
        if (client is not null && characterId != 0)
        {
            client.SendTradeAction(TradeAction.Request, characterId);
        }
    }

    /// <summary>
    /// The clock and EndSerial are left as they are; everything else returns to a closed, empty
    /// view.
    /// </summary>
    private void Reset()
    {
        IsOpen = false;
        OtherCharacterId = 0;
        OtherName = string.Empty;
        YouAccepted = false;
        TheyAccepted = false;
        LastEnd = TradeEnd.None;
        RequestedByCharacterId = 0;
        RequestedByName = string.Empty;
        _noticeExpiresAt = 0;
        _yours.Clear();
        _theirs.Clear();
    }
}
