using System.Collections.Generic;

namespace GameCore;

/// <summary>One character's half of a trade: what they offer and whether they accepted.</summary>
public sealed class TradeSide
{
    private readonly List<TradeEntry> _offered = new();

    internal TradeSide(int characterId)
    {
        CharacterId = characterId;
    }

    public int CharacterId { get; }

    public IReadOnlyList<TradeEntry> Offered => _offered;

    public bool Accepted { get; internal set; }

    /// <summary>
    /// Writable only inside the assembly, so offers change through Trade, which resets acceptance.
    /// </summary>
    internal List<TradeEntry> Entries => _offered;
}
