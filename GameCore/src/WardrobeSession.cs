namespace GameCore;

/// <summary>
/// Client-side wardrobe window state.
/// </summary>
public sealed class WardrobeSession
{
    /// <summary>
    /// How long a refusal stays in LastEnd after it arrives, measured on the clock that Update
    /// advances.
    /// </summary>
    public const double NoticeSeconds = 3.0;

    /// <summary>
    /// The connection whose queue was drained last. A different reference here means the window
    /// state belongs to another connection.
    /// </summary>
    WorldClient _drainedFor;
    double _clock;
    double _noticeExpiresAt;

    public bool IsOpen { get; private set; }

    /// <summary>The tailor the open window belongs to.</summary>
    public InteractTarget Tailor { get; private set; }

    public WardrobeEnd LastEnd { get; private set; }

    /// <summary>
    /// Drain and apply wardrobe messages; `elapsedSeconds` ages the notice.
    /// </summary>
    public void Update(WorldClient client, double elapsedSeconds)
    {
        // The clock advances before anything else, so a refusal applied in this call expires three
        // seconds after this call's clock.
        _clock += elapsedSeconds;

        if (!ReferenceEquals(client, _drainedFor))
        {
            // A different connection (fresh login, or none) shares nothing with
            // the last one.
            _drainedFor = client;
            // This clears the open state, the tailor and any notice, so nothing from the old
            // connection leaks into the new one.
            Reset();
        }

        if (client is null)
        {
            return;
        }

        // Every queued message is applied in order, so only the last one decides IsOpen and
        // Tailor.
        while (client.TryDequeueWardrobe(out var message))
        {
            Apply(message);
        }

        // A refusal is shown briefly and then goes: it says something once
        // rather than lingering next to the button it was about.
        if (LastEnd != WardrobeEnd.None && _clock >= _noticeExpiresAt)
        {
            LastEnd = WardrobeEnd.None;
        }
    }

    void Apply(in WardrobeMessage message)
    {
        IsOpen = message.IsOpen;
        Tailor = message.Tailor;

        // Opening or closing clears any pending notice. Every other reason starts a fresh
        // three-second notice.
        if (message.Reason == WardrobeEnd.None || message.Reason == WardrobeEnd.Closed)
        {
            // Opening, or stepping away: nothing to complain about.
            LastEnd = WardrobeEnd.None;
            _noticeExpiresAt = 0.0;
            return;
        }

        LastEnd = message.Reason;
        _noticeExpiresAt = _clock + NoticeSeconds;
    }

    void Reset()
    {
        IsOpen = false;
        Tailor = InteractTarget.None;
        LastEnd = WardrobeEnd.None;
        _noticeExpiresAt = 0.0;
    }

    /// <summary>
    /// How many slot values the wardrobe offers for this body: the pieces cut
    /// for it plus the empty option.
    /// </summary>
    public static int OptionCount(WorldClient client, AppearanceSlot slot, BodyType body)
    {
        // The 1 counts the empty option at index 0. With 3 pieces cut for the body, there are 4
        // options.
        return 1 + CountCutFor(client, slot, body);
    }

    static int CountCutFor(WorldClient client, AppearanceSlot slot, BodyType body)
    {
        if (client is null)
        {
            return 0;
        }

        var pieces = client.Pieces.OfferedForSlot(slot);
        var count = 0;
        for (var i = 0; i < pieces.Length; i++)
        {
            if (pieces[i].IsCutFor(body))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Index `0` is the empty option, piece id `0`.</summary>
    public static int OptionAt(WorldClient client, AppearanceSlot slot, BodyType body, int index)
    {
        // Index 0, and any negative index, maps to the empty piece id 0.
        if (client is null || index <= 0)
        {
            return 0;
        }

        var pieces = client.Pieces.OfferedForSlot(slot);
        var cut = 0;
        for (var i = 0; i < pieces.Length; i++)
        {
            if (!pieces[i].IsCutFor(body))
            {
                continue;
            }

            cut++;
            // Options are numbered from 1 in the order OfferedForSlot returns them, counting only
            // pieces cut for this body.
            if (cut == index)
            {
                return pieces[i].Id;
            }
        }

        // An index past the last cut piece falls back to the empty option.
        return 0;
    }

    /// <summary>The option a piece is shown as, or 0 for a piece this body is not cut for.</summary>
    public static int IndexOf(WorldClient client, AppearanceSlot slot, BodyType body, int pieceId)
    {
        if (client is null || pieceId == 0)
        {
            return 0;
        }

        var pieces = client.Pieces.OfferedForSlot(slot);
        var cut = 0;
        for (var i = 0; i < pieces.Length; i++)
        {
            if (!pieces[i].IsCutFor(body))
            {
                continue;
            }

            cut++;
            // An id that is offered but not cut for this body is never matched, because such
            // pieces are skipped above. The result is then 0.
            if (pieces[i].Id == pieceId)
            {
                return cut;
            }
        }

        return 0;
    }

    /// <summary>Asks the server for the next or previous option in a slot.</summary>
    public bool TryCycle(WorldClient client, AppearanceSlot slot, in Appearance current, int direction)
    {
        if (client is null || !IsOpen || direction == 0)
        {
            return false;
        }

        var body = current.BodyType;
        var count = OptionCount(client, slot, body);
        // With only the empty option there is nothing to cycle to.
        if (count <= 1)
        {
            return false;
        }

        // A piece on a body the current one is not cut for is shown as the
        // start of the cycle, so the first step off it goes somewhere.
        var index = IndexOf(client, slot, body, current.PieceOf(slot));
        var step = direction > 0 ? 1 : -1;
        // The result wraps at both ends. With count 4 and index 0, stepping back gives (0 - 1 + 4)
        // % 4 = 3, the last piece. Stepping forward from 3 gives 0, the empty option.
        var next = (index + step % count + count) % count;

        client.SetPiece(slot, OptionAt(client, slot, body, next));
        return true;
    }

    public bool TryCycleSkinTone(WorldClient client, SkinTone current, int direction)
    {
        if (client is null || !IsOpen || direction == 0)
        {
            return false;
        }

        var tones = SkinTones.All;
        // A tone missing from the list is treated as index 0, so the cycle starts from the first
        // tone.
        var index = 0;
        for (var i = 0; i < tones.Length; i++)
        {
            if (tones[i] == current)
            {
                index = i;
                break;
            }
        }

        var step = direction > 0 ? 1 : -1;
        // With 5 tones and index 0, stepping back gives (0 - 1 + 5) % 5 = 4.
        var next = (index + step % tones.Length + tones.Length) % tones.Length;

        client.SetSkinTone(tones[next]);
        return true;
    }

    public bool TryCycleHairTone(WorldClient client, HairTone current, int direction)
    {
        if (client is null || !IsOpen || direction == 0)
        {
            return false;
        }

        var tones = HairTones.All;
        var index = 0;
        for (var i = 0; i < tones.Length; i++)
        {
            if (tones[i] == current)
            {
                index = i;
                break;
            }
        }

        var step = direction > 0 ? 1 : -1;
        var next = (index + step % tones.Length + tones.Length) % tones.Length;

        client.SetHairTone(tones[next]);
        return true;
    }

    public bool TryCycleBodyType(WorldClient client, BodyType current, int direction)
    {
        if (client is null || !IsOpen || direction == 0)
        {
            return false;
        }

        var varieties = BodyTypes.All;
        // A body type missing from the list is treated as index 0.
        var index = 0;
        for (var i = 0; i < varieties.Length; i++)
        {
            if (varieties[i] == current)
            {
                index = i;
                break;
            }
        }

        var step = direction > 0 ? 1 : -1;
        var next = (index + step % varieties.Length + varieties.Length) % varieties.Length;

        client.SetBodyType(varieties[next]);
        return true;
    }

    public static string LabelFor(WorldClient client, AppearanceSlot slot, in Appearance current)
    {
        var pieceId = current.PieceOf(slot);
        // A piece id whose catalogue entry belongs to a different slot is shown as "None", the
        // same as no piece at all.
        if (client is not null && pieceId != 0 &&
            client.Pieces.TryGet(pieceId, out var piece) && piece.Slot == slot)
        {
            return piece.DisplayName;
        }

        return "None";
    }

    public bool TryClose(WorldClient client)
    {
        if (client is null || !IsOpen)
        {
            return false;
        }

        // The window stays open here. IsOpen only changes when the server's reply arrives in
        // Update.
        client.CloseWardrobe();
        return true;
    }
}
