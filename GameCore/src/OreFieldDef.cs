namespace GameCore;

/// <summary>
/// One entry of an ore field's vein table: which vein, how likely to be rolled,
/// and the share of the field's spots it occupies. <see cref="Weight"/> decides
/// which vein a live spot is rolled to; <see cref="Share"/> is how much of the
/// field the vein is meant to cover. The two are independent on purpose.
/// </summary>
public readonly struct OreFieldVein
{
    /// <param name="veinDefId">The vein's id in the same placement registry — the wire speaks ids.</param>
    /// <param name="weight">The relative weight for rolling a LIVE slot to this vein; at or below zero is never rolled.</param>
    /// <param name="share">This vein's share of the field's spots, as a percentage.</param>
    public OreFieldVein(int veinDefId, int weight, int share)
    {
        VeinDefId = veinDefId;
        Weight = weight;
        Share = share;
    }

    /// <summary>The vein's id in the same placement registry — the wire speaks ids.</summary>
    public int VeinDefId { get; }

    /// <summary>The relative weight for rolling a LIVE slot to this vein; at or below zero is never rolled.</summary>
    public int Weight { get; }

    /// <summary>This vein's share of the field's spots, as a percentage.</summary>
    public int Share { get; }
}

/// <summary>
/// An ore field — the <see cref="InteractableBehaviour.OreField"/> definition
/// family: one placement, a LIVE COUNT of spots within it, and a vein TABLE
/// that decides what runs at a spot.
/// </summary>
public sealed class OreFieldDef : InteractableDef
{
    private readonly OreFieldVein[] _veins;

    /// <summary>Creates an ore field definition with no options of its own.</summary>
    /// <param name="id">The definition id assigned by the registry — nonzero once registered.</param>
    /// <param name="key">The asset key the placement registry keys this by.</param>
    /// <param name="displayName">The human word a bubble speaks — never matched on.</param>
    /// <param name="veins">The vein table; null is read as an empty one.</param>
    /// <param name="liveCount">How many of the field's spots are LIVE at once.</param>
    /// <param name="stayTicks">Ticks a vein stays before it empties; zero keeps a field's veins for ever.</param>
    public OreFieldDef(int id, string key, string displayName, OreFieldVein[] veins, int liveCount, int stayTicks)
        : base(id, key, displayName, InteractableBehaviour.OreField, System.Array.Empty<InteractionOption>())
    {
        _veins = veins ?? System.Array.Empty<OreFieldVein>();
        LiveCount = liveCount;
        StayTicks = stayTicks;
    }

    /// <summary>The field's vein table.</summary>
    public System.Collections.Generic.IReadOnlyList<OreFieldVein> Veins => _veins;

    /// <summary>How many of the field's spots are LIVE at once.</summary>
    public int LiveCount { get; }

    /// <summary>
    /// Ticks a vein stays before it empties — drawn per spot, not assigned
    /// (<see cref="OreFieldRules"/> has the spread). Zero stays a field's veins for ever.
    /// </summary>
    public int StayTicks { get; }
}

/// <summary>
/// The pure ore-field rules: how long a vein stays, which vein a live spot is
/// rolled into, what a spot shows, and which free spot a new vein takes. No
/// world, no wire — numbers in, numbers out, and nothing is mutated apart from
/// the generator handed in.
/// </summary>
public static class OreFieldRules
{
    /// <summary>
    /// The ± fraction of a vein's authored StayTicks each spot is DRAWN
    /// between when a vein lands. A drawn stay lies within a quarter of the
    /// authored value either way and is never below one.
    /// </summary>
    public const int StaySpreadPercent = 25;

    /// <summary>
    /// The draw a vein's stay is drawn from, one inclusive range, bottom
    /// floored at one (<see cref="StaySpreadPercent"/> has the shape).
    /// </summary>
    /// <param name="authored">The def's StayTicks; one or less authors no spread.</param>
    /// <param name="rng">The stream's generator; advances one draw when there is a spread.</param>
    /// <returns>How many ticks this vein stays; at least one.</returns>
    public static int StayTicks(int authored, ref Xorshift32 rng)
    {
        if (authored <= 1) return 1;
        // The product is taken as a long so a large authored value cannot overflow before the
        // division. For example, 10 gives a spread of 2 and a draw between 8 and 12 inclusive; 3
        // gives a spread of 0, so the stay is always 3.
        int spread = (int)(authored * (long)StaySpreadPercent / 100);
        int drawn = rng.NextInclusive(authored - spread, authored + spread);
        // Keeps the promise of at least one tick should the lower bound ever fall below one.
        return drawn < 1 ? 1 : drawn;
    }

    /// <summary>
    /// Rolls one vein from the table, in proportion to its weight. Entries at or
    /// below zero weight are skipped entirely (a vein weighted zero means
    /// "never"); if every weight is zero or the table is empty, returns -1.
    /// One draw only, however many entries there are.
    /// </summary>
    /// <param name="veins">The field's table, in declaration order.</param>
    /// <param name="rng">The stream's generator; advances one draw.</param>
    /// <returns>The chosen entry's index into <paramref name="veins"/>, or -1 for an empty or all-zero table.</returns>
    public static int PickVein(
        System.Collections.Generic.IReadOnlyList<OreFieldVein> veins,
        ref Xorshift32 rng)
    {
        // Summing as a long lets many large weights add up without overflowing an int.
        long total = 0;
        for (int i = 0; i < veins.Count; i++)
            if (veins[i].Weight > 0) total += veins[i].Weight;
        if (total <= 0) return -1;

        // The modulo carries a slight bias toward low values whenever the total does not divide
        // the generator's range.
        long r = (long)(rng.Next() % (ulong)total);
        for (int i = 0; i < veins.Count; i++)
        {
            if (veins[i].Weight <= 0) continue;
            r -= veins[i].Weight;
            // Walks the cumulative weights. For example, with weights 3 and 1, r from 0 to 2 picks
            // index 0 and r = 3 picks index 1.
            if (r < 0) return i;
        }
        // Cannot happen with total > 0 and r < total; the last entry stands in.
        return veins.Count - 1;
    }

    /// <summary>
    /// What a spot shows: its vein while dealt and not mined out, otherwise the
    /// rock it stands on, otherwise its emptied look when dealt and one exists,
    /// otherwise nothing.
    /// </summary>
    public static SpotPicture WhatASpotShows(
        bool dealt, bool minedOut, bool standsOnRock, bool hasEmptiedLook) =>
        dealt && !minedOut ? SpotPicture.Vein
            : standsOnRock ? SpotPicture.Rock
            : dealt && hasEmptiedLook ? SpotPicture.Emptied
            : SpotPicture.Nothing;

    /// <summary>
    /// The look a vein wears for its state: its own look while not mined out,
    /// its emptied look afterwards — and false when that emptied look is blank.
    /// </summary>
    public static bool TryGetLook(InteractableDef vein, bool minedOut, out string lookKey)
    {
        if (vein == null)
        {
            lookKey = string.Empty;
            return false;
        }
        if (!minedOut)
        {
            lookKey = vein.LookKey;
            return true;
        }
        lookKey = vein.EmptiedLookKey;
        // An empty emptied-look key means there is no emptied look, so this reports false.
        return lookKey.Length > 0;
    }

    /// <summary>
    /// Which free spot a newly-set vein goes to: picked uniformly among the
    /// free spots EXCLUDING the one that just cleared — unless that one is the
    /// only free spot, in which case it is taken again.
    /// </summary>
    /// <param name="free">The free spots' indexes, ascending.</param>
    /// <param name="vacated">The spot index that just cleared; -1 when nothing cleared this tick.</param>
    /// <param name="rng">The stream's generator; one uniform draw over the candidates.</param>
    /// <returns>The chosen index into <paramref name="free"/>, 0..Length; -1 only when the list is empty.</returns>
    public static int ChooseSpot(
        System.Collections.Generic.IReadOnlyList<int> free, int vacated, ref Xorshift32 rng)
    {
        if (free.Count == 0) return -1;

        // The candidate count excludes ONLY the vacated spot; the draw ranks
        // among the candidates, so the pick is uniform whatever the list size.
        int candidates = 0;
        for (int i = 0; i < free.Count; i++)
            if (free[i] != vacated) candidates++;
        // Returns index 0 into the list, which is the vacated spot itself because it is the only
        // entry.
        if (candidates == 0) return 0; // the vacated spot is the only free one.

        // One draw ranks the chosen spot among the candidates. For example, with free spots {2, 5,
        // 7} and vacated 5, r = 1 returns index 2, which is spot 7.
        int r = rng.NextInclusive(0, candidates - 1);
        for (int i = 0; i < free.Count; i++)
        {
            if (free[i] == vacated) continue;
            if (r-- == 0) return i;
        }
        return 0; // unreachable: candidates ≥ 1 guarantees a hit above.
    }
}
