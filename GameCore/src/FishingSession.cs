namespace GameCore;

/// <summary>
/// The local player's own fishing, as the server's fishing messages tell it: where they fish,
/// which phase the cast is in, why it last ended, and what the hook last brought up.
/// </summary>
public sealed class FishingSession
{
    /// <summary>
    /// How long before a fish takes the lure it is seen nibbling at it: the last second of the
    /// wait the bite's seed sets.
    /// </summary>
    private const int NibbleTicks = SimConstants.TickRate;

    private WorldClient _drainedFor;
    private uint _waitFrom;
    private uint _now;

    /// <summary>The station or spot fished at; none while not fishing.</summary>
    public InteractTarget Station { get; private set; }

    /// <summary>The last station fished at, kept after the session ends.</summary>
    public InteractTarget LastStation { get; private set; }

    public FishingPhase Phase { get; private set; }

    /// <summary>The bite's seed; a new one is a new bite, 0 while nothing is cast.</summary>
    public uint Seed { get; private set; }

    /// <summary>Why the session last ended; None while it runs.</summary>
    public InteractionEnd LastEnd { get; private set; }

    /// <summary>How many finds the hook has brought up with this client; read for changes.</summary>
    public int Finds { get; private set; }

    public FishingFind LastFind { get; private set; }

    public bool IsFishing => !Station.IsEmpty;

    /// <summary>
    /// A fish is at the lure: the line waits for a bite, and the bite is due within
    /// <see cref="NibbleTicks"/>.
    /// </summary>
    public bool Nibbling
        => Phase == FishingPhase.Bite && Seed != 0u
            && _now - _waitFrom + NibbleTicks >= (uint)FishingRules.BiteDelayTicks(Seed);

    /// <summary>Drains the fishing messages. A different client starts with no session.</summary>
    public void Update(WorldClient client)
    {
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            Station = InteractTarget.None;
            Phase = FishingPhase.None;
            Seed = 0u;
            LastEnd = InteractionEnd.None;
        }

        if (client == null) return;

        _now = client.LatestServerTick;
        while (client.TryDequeueFishing(out FishingMessage message))
        {
            // The wait for a bite runs from when its seed was heard; a recast or a missed take
            // rolls a new seed and starts it again.
            if (message.Phase == FishingPhase.Bite && (Phase != FishingPhase.Bite || message.Seed != Seed))
            {
                _waitFrom = _now;
            }

            Station = message.Station;
            if (!message.Station.IsEmpty) LastStation = message.Station;
            Phase = message.Phase;
            Seed = message.Seed;
            LastEnd = message.Reason;

            if (message.FoundItemId != 0)
            {
                LastFind = new FishingFind(message.FoundItemId, message.FoundQuantity, message.FoundOnGround);
                Finds++;
            }
        }
    }
}
