using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// XP granted to characters since the tally was last cleared, one row per
/// character and skill.
/// </summary>
public sealed class XpTally
{
    public readonly struct Row
    {
        public Row(int characterId, SkillId skill, int xp)
        {
            CharacterId = characterId;
            Skill = skill;
            Xp = xp;
        }

        public int CharacterId { get; }

        public SkillId Skill { get; }

        public int Xp { get; }
    }

    /// <summary>
    /// Created on the first real row, so an unused tally allocates no list.
    /// </summary>
    private List<Row>? _rows;

    public int Count => _rows?.Count ?? 0;

    /// <summary>
    /// Throws when nothing has been added yet; check Count first.
    /// </summary>
    public Row this[int index] => _rows![index];

    /// <summary>
    /// Adds <paramref name="xp"/> - the amount the server <i>granted</i>, never an amount
    /// a packet asked for. A zero character id is not worth a row, and a
    /// non-positive amount is the server saying it added nothing.
    /// </summary>
    public void Add(int characterId, SkillId skill, int xp)
    {
        if (xp <= 0 || characterId == 0)
        {
            return;
        }

        _rows ??= [];
        // A linear search, enough for few rows; it keeps one row per character and skill.
        for (int i = 0; i < _rows.Count; i++)
        {
            Row row = _rows[i];
            if (row.CharacterId == characterId && row.Skill == skill)
            {
                long sum = (long)row.Xp + xp;
                // Saturates at int.MaxValue instead of wrapping negative.
                _rows[i] = new Row(characterId, skill, sum > int.MaxValue ? int.MaxValue : (int)sum);
                return;
            }
        }

        _rows.Add(new Row(characterId, skill, xp));
    }

    public int Of(int characterId, SkillId skill)
    {
        for (int i = 0; i < Count; i++)
        {
            Row row = _rows![i];
            if (row.CharacterId == characterId && row.Skill == skill)
            {
                return row.Xp;
            }
        }

        return 0;
    }

    public void Clear()
        => _rows?.Clear();
}
