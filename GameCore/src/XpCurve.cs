namespace GameCore;

/// <summary>
/// The experience curve, and the reason XP is stored rather than levels.
///
/// Reaching level 2 costs <see cref="FirstLevelCost"/> XP, and every level after it
/// costs a tenth more than the one before. The running cost is kept in fixed point
/// (<see cref="Scale"/>) so the fractions of each step are not lost; the thresholds
/// are truncated to whole XP.
/// </summary>
public static class XpCurve
{
    public const int MaxLevel = 100;

    /// <summary>The cost of reaching level 2.</summary>
    public const int FirstLevelCost = 500;

    /// <summary>The cap on a skill's stored XP, and the only place it is spelled out.</summary>
    public const int MaxXp = 200_000_000;

    // Fixed-point scale of the running cost.
    private const long Scale = 1_000_000L;

    private static readonly long[] Thresholds = BuildThresholds();

    /// <summary>
    /// Total XP a character must hold to *be* <paramref name="level"/>.
    /// Level 1 is 0; anything at or past <see cref="MaxLevel"/> is the top threshold.
    /// </summary>
    public static long XpForLevel(int level)
    {
        if (level <= 1)
        {
            return 0;
        }

        // Thresholds has MaxLevel + 1 entries, so levels past the cap read the top one.
        return level >= MaxLevel ? Thresholds[MaxLevel] : Thresholds[level];
    }

    /// <summary>The inverse of <see cref="XpForLevel"/>. Never below 1, never above <see cref="MaxLevel"/>.</summary>
    public static int LevelForXp(long xp)
    {
        if (xp <= 0)
        {
            return 1;
        }

        int low = 1;
        int high = MaxLevel;
        while (low < high)
        {
            // Rounding up keeps mid above low, so setting low = mid always narrows the range.
            int mid = (low + high + 1) / 2;
            // Finds the highest level whose threshold the XP has reached; for example 500 XP is
            // level 2 and 499 is level 1.
            if (Thresholds[mid] <= xp)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return low;
    }

    /// <summary>XP earned <i>within</i> the current level - the numerator of a progress bar.</summary>
    public static long XpIntoLevel(long xp)
    {
        int level = LevelForXp(xp);
        // At the cap there is no next level, so the bar shows nothing in progress.
        return level >= MaxLevel ? 0 : xp - XpForLevel(level);
    }

    /// <summary>XP from the current level to the next - the denominator of a progress bar. Zero at the cap.</summary>
    public static long XpToNextLevel(long xp)
    {
        int level = LevelForXp(xp);
        return level >= MaxLevel ? 0 : XpForLevel(level + 1) - XpForLevel(level);
    }

    private static long[] BuildThresholds()
    {
        var thresholds = new long[MaxLevel + 1];
        // The first cost in fixed point: 500 XP is 500,000,000 units.
        long cost = FirstLevelCost * Scale;
        long total = 0;
        for (int level = 2; level <= MaxLevel; level++)
        {
            total += cost;

            // The total at which this level begins, back in whole XP.
            thresholds[level] = total / Scale;

            // Multiply before dividing so the tenth is kept: 500,000,000 becomes 550,000,000, then
            // 605,000,000.
            cost = cost * 11 / 10;
        }

        return thresholds;
    }
}
