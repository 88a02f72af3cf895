namespace GameCore;

/// <summary>
/// Everything the player can do, as raw experience.
///
/// Levels are derived: <see cref="XpCurve"/> turns a total back into a level,
/// so the tuning lives in one place and every reader agrees on what a level is.
/// </summary>
public sealed class SkillSet
{
    /// <summary>
    /// Indexed by the skill's byte id, sized so every id up to Skill.MaxId has a slot.
    /// </summary>
    private readonly int[] _xp;

    public SkillSet()
    {
        _xp = new int[Skill.MaxId + 1];
    }

    private SkillSet(int[] xp, bool dirty)
    {
        _xp = xp;
        IsDirty = dirty;
    }

    public bool IsDirty { get; private set; }

    public int GetXp(SkillId skill)
    {
        // An undefined id reads as zero XP rather than indexing past the array.
        return Skill.IsDefined((byte)skill) ? _xp[(byte)skill] : 0;
    }

    public int LevelOf(SkillId skill)
    {
        return XpCurve.LevelForXp(GetXp(skill));
    }

    /// <summary>Sum of <see cref="LevelOf"/> over every skill.</summary>
    public int TotalLevel
    {
        get
        {
            int total = 0;
            for (int i = 0; i < Skill.All.Length; i++)
            {
                total += LevelOf(Skill.All[i]);
            }

            return total;
        }
    }

    public long TotalXp
    {
        get
        {
            // A long, because summing many skills at the cap can pass int.MaxValue.
            long total = 0;
            for (int i = 0; i < Skill.All.Length; i++)
            {
                total += GetXp(Skill.All[i]);
            }

            return total;
        }
    }

    /// <summary>Sets a stored amount. One below zero or past the cap is clamped.</summary>
    public void Load(SkillId skill, int xp)
    {
        // Undefined skills are ignored silently, matching GetXp's zero.
        if (!Skill.IsDefined((byte)skill))
        {
            return;
        }

        if (xp < 0)
        {
            xp = 0;
        }
        else if (xp > XpCurve.MaxXp)
        {
            xp = XpCurve.MaxXp;
        }

        // Load does not mark the set dirty: it restores stored state rather than changing it.
        _xp[(byte)skill] = xp;
    }

    /// <summary>
    /// Returns <c>false</c> when the skill is full, so a caller can say so instead of
    /// silently granting nothing.
    /// </summary>
    public bool Add(SkillId skill, int amount, out int applied, out int newXp)
    {
        applied = 0;
        newXp = 0;
        if (!Skill.IsDefined((byte)skill) || amount <= 0)
        {
            return false;
        }

        int current = _xp[(byte)skill];
        // A full skill reports newXp as its current total so the caller can still show it.
        if (current >= XpCurve.MaxXp)
        {
            newXp = current;
            return false;
        }

        // Summed in long so a large grant cannot wrap before the cap is applied.
        long total = (long)current + amount;
        if (total > XpCurve.MaxXp)
        {
            total = XpCurve.MaxXp;
        }

        newXp = (int)total;
        applied = newXp - current;
        _xp[(byte)skill] = newXp;
        IsDirty = true;
        return true;
    }

    public void MarkClean()
    {
        IsDirty = false;
    }

    public SkillSet Clone()
    {
        // The array is copied, so the clone and the original change independently.
        return new SkillSet((int[])_xp.Clone(), IsDirty);
    }
}
