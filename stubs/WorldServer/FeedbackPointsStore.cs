// Stand-in for the account database's feedback points: a character store that answers
// FeedbackPointsOf with the points the --feedback-points setting gives a player's name, and hands
// every other call on to a MemoryCharacterStore.
using System;
using System.Collections.Generic;
using GameCore;

namespace WorldServer;

public sealed class FeedbackPointsStore : ICharacterStore
{
    private readonly MemoryCharacterStore _inner = new MemoryCharacterStore();
    private readonly IReadOnlyDictionary<string, int> _pointsByName;
    private readonly Dictionary<int, int> _pointsById = new Dictionary<int, int>();

    /// <summary>Names match as the account service matches them, case aside; a name not given has 0.</summary>
    public FeedbackPointsStore(IReadOnlyDictionary<string, int> pointsByName)
    {
        _pointsByName = new Dictionary<string, int>(pointsByName ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
    }

    public CheckOutResult CheckOut(string name, out int characterId, out CharacterRecord record)
    {
        CheckOutResult result = _inner.CheckOut(name, out characterId, out record);
        if (result == CheckOutResult.Ok && name != null && _pointsByName.TryGetValue(name, out int points))
        {
            _pointsById[characterId] = points;
        }
        return result;
    }

    public FlushResult Flush(int characterId, CharacterRecord record) => _inner.Flush(characterId, record);

    public bool FlushPair(int firstId, CharacterRecord first, int secondId, CharacterRecord second)
        => _inner.FlushPair(firstId, first, secondId, second);

    public void CheckIn(int characterId, CharacterRecord record) => _inner.CheckIn(characterId, record);

    public UserRole RoleOf(int characterId) => _inner.RoleOf(characterId);

    public int FeedbackPointsOf(int characterId) => _pointsById.TryGetValue(characterId, out int points) ? points : 0;
}
