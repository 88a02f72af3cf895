namespace GameCore;

/// <summary>
/// Fatigue: a counter that grows while a player stays out of bounds and is cleared once they are back inside. Past a grace
/// window, a charge lands once every `ChargeIntervalTicks`.
/// </summary>
public static class FatigueRules
{
    /// <summary>Whether fatigue is on at all.</summary>
    public static readonly bool Enabled = true;

    /// <summary>How long a player may stay out of bounds before fatigue starts to charge.</summary>
    public const float GraceSeconds = 20f;
    /// <summary>`GraceSeconds`, in ticks.</summary>
    public const int GraceTicks = 400;
    /// <summary>How often an exhausted player is charged, in ticks.</summary>
    public const int ChargeIntervalTicks = 20;
    /// <summary>How many charges kill.</summary>
    public const int ChargesToKill = 10;

    /// <summary>The new total after a tick — cleared inside bounds, otherwise one more, held within one interval past the grace.</summary>
    public static int Advance(int fatigueTicks, bool withinBounds)
    {
        // Back inside bounds, or with fatigue off, the counter resets to zero at once.
        if (withinBounds || !Enabled) return 0;
        int grown = fatigueTicks + 1;
        // Past one interval after the grace, the count steps back an interval, so it loops between
        // GraceTicks + 1 and GraceTicks + 20. That keeps it bounded while `ChargesOn` still fires
        // every 20 ticks.
        if (grown > GraceTicks + ChargeIntervalTicks) return grown - ChargeIntervalTicks;
        return grown;
    }

    /// <summary>Has the grace window run out.</summary>
    public static bool IsExhausted(int fatigueTicks) => fatigueTicks > GraceTicks;

    /// <summary>
    /// Whether this tick is one a charge lands on — the first exhausted tick, and every `ChargeIntervalTicks` after it.
    /// </summary>
    public static bool ChargesOn(int fatigueTicks) => fatigueTicks > GraceTicks && (fatigueTicks - GraceTicks - 1) % ChargeIntervalTicks == 0;

    /// <summary>What one charge is worth to this health pool — a tenth of it, rounded up, so `ChargesToKill` of them is a kill.</summary>
    public static int ChargeFor(int maxHealth)
    {
        // Integer division that rounds up: a pool of 145 gives (145 + 9) / 10 = 15, and 10 × 15
        // covers it.
        int charge = (maxHealth + ChargesToKill - 1) / ChargesToKill;
        // A zero or negative pool still costs one point per charge.
        return charge < 1 ? 1 : charge;
    }

    /// <summary>Ticks of grace left before charges start.</summary>
    public static int GraceRemaining(int fatigueTicks) => fatigueTicks < GraceTicks ? GraceTicks - fatigueTicks : 0;
}
