/*
 * Indexes open trades by trade id and by each of the two characters in them, so a character can be
 * in at most one trade. TryOpen assigns the next id and adds all three entries; Close removes
 * them.
 */
using System.Collections.Generic;

namespace GameCore;

/// <summary>The open trades, by id and by each character in them.</summary>
public sealed class TradeTable
{
    private readonly Dictionary<int, Trade> _trades = new();
    private readonly Dictionary<int, Trade> _byCharacter = new();
    /// <summary>
    /// Ids start at 1 and only increase, so a closed trade's id is not handed out again by this
    /// table.
    /// </summary>
    private int _nextId = 1;

    public int Count => _trades.Count;

    public bool TryGetForCharacter(int characterId, out Trade? trade)
    {
        return _byCharacter.TryGetValue(characterId, out trade);
    }

    public bool IsTrading(int characterId)
    {
        return _byCharacter.ContainsKey(characterId);
    }

    /// <summary>Opens a trade between two distinct characters, neither of whom is already trading.</summary>
    public bool TryOpen(int firstCharacterId, int secondCharacterId, out Trade? trade)
    {
        trade = null;
        // A zero id or a character already in a trade refuses the open and leaves trade null.
        if (firstCharacterId == secondCharacterId || firstCharacterId == 0 || secondCharacterId == 0
            || _byCharacter.ContainsKey(firstCharacterId) || _byCharacter.ContainsKey(secondCharacterId))
        {
            return false;
        }

        trade = new Trade(_nextId++, firstCharacterId, secondCharacterId);
        _trades[trade.Id] = trade;
        _byCharacter[firstCharacterId] = trade;
        _byCharacter[secondCharacterId] = trade;
        return true;
    }

    public void Close(Trade? trade)
    {
        if (trade is null)
        {
            return;
        }

        // Each character mapping is removed only if it still points to this trade, so closing an
        // already closed trade cannot remove a character's newer trade.
        if (_byCharacter.TryGetValue(trade.First.CharacterId, out var firstTrade) && ReferenceEquals(firstTrade, trade))
            _byCharacter.Remove(trade.First.CharacterId);
        if (_byCharacter.TryGetValue(trade.Second.CharacterId, out var secondTrade) && ReferenceEquals(secondTrade, trade))
            _byCharacter.Remove(trade.Second.CharacterId);
        _trades.Remove(trade.Id);
    }
}
