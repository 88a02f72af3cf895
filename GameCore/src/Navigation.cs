using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// One world's walkability: which cells of the <see cref="NavGrid"/> each body can stand in (worked out
/// from the collision as they are first asked about, then kept), how one may be walked to from another,
/// and the state every creature's search shares within a tick — the budget of search nodes and the
/// cells creatures have claimed by standing in them.
/// </summary>
public sealed class Navigation
{
    /// <summary>Search nodes all creatures together may expand in one tick; a search that runs out carries on next tick.</summary>
    private const int NodesPerTick = 1024;

    private readonly CollisionWorld _collision;

    /// <summary>Standability of every cell asked about so far, one grid per body size.</summary>
    private readonly Dictionary<(float Radius, float Height), Dictionary<long, bool>> _grids = new();

    /// <summary>The creature standing in each cell this tick, first come first served.</summary>
    private readonly Dictionary<long, PathFollower> _claims = new();

    private int _budget = NodesPerTick;

    public Navigation(CollisionWorld collision)
    {
        _collision = collision ?? throw new ArgumentNullException(nameof(collision));
    }

    internal CollisionWorld Collision => _collision;

    /// <summary>Refills the search budget and forgets last tick's claims.</summary>
    public void BeginTick()
    {
        _budget = NodesPerTick;
        _claims.Clear();
    }

    /// <summary>Takes one node from this tick's budget; false once it is spent.</summary>
    internal bool TrySpend()
    {
        if (_budget <= 0) return false;
        _budget--;
        return true;
    }

    /// <summary>
    /// Whether a body may go up from a floor at <paramref name="fromFloor"/> to a neighbouring one at
    /// <paramref name="toFloor"/>. A ledge is climbed within one stride, so no higher than a step nor than
    /// the slope limit allows over the <paramref name="narrowest"/> stride; continuous ground on both
    /// sides climbs at its own slope across a cell.
    /// </summary>
    public static bool CanStep(float fromFloor, bool fromSmooth, float toFloor, bool toSmooth, float stepHeight, float narrowest)
    {
        float rise = toFloor - fromFloor;
        if (rise <= MathF.Min(stepHeight, narrowest * SimConstants.MaxSlopeRatio)) return true;
        return fromSmooth && toSmooth && rise <= NavGrid.CellSize * 1.4142135f * SimConstants.MaxSlopeRatio;
    }

    /// <summary>
    /// Whether a body can walk straight from <paramref name="from"/> to <paramref name="to"/>: sampled along
    /// the line, each rise one it can step, nothing solid in its way, and every cell past the first one it
    /// can stand in.
    /// </summary>
    public bool IsWalkableLine(BodySize body, Vector3 from, Vector3 to, float narrowest)
    {
        float dx = to.X - from.X, dz = to.Z - from.Z;
        int samples = Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) / MathF.Min(narrowest, NavGrid.CellSize * 0.5f)));
        int startX = NavGrid.CellOf(from.X), startZ = NavGrid.CellOf(from.Z);
        float floor = _collision.SupportHeightAt(from.X, from.Z, from.Y);
        bool smooth = NavGrid.IsSmooth(_collision, from.X, from.Z, floor);

        for (int i = 1; i <= samples; i++)
        {
            float t = (float)i / samples;
            float x = from.X + dx * t, z = from.Z + dz * t;
            float next = _collision.SupportHeightAt(x, z, floor);
            bool nextSmooth = NavGrid.IsSmooth(_collision, x, z, next);
            if (!CanStep(floor, smooth, next, nextSmooth, SimConstants.StepHeight, narrowest)) return false;
            if (!NavGrid.IsClear(_collision, x, z, next, body.Height, 0f)) return false;

            int cellX = NavGrid.CellOf(x), cellZ = NavGrid.CellOf(z);
            if ((cellX != startX || cellZ != startZ) && !IsStandable(body, cellX, cellZ,
                    _collision.SupportHeightAt(NavGrid.CentreOf(cellX), NavGrid.CentreOf(cellZ), next)))
                return false;

            floor = next;
            smooth = nextSmooth;
        }

        return true;
    }

    /// <summary>Whether a body can stand at the centre of a cell on this floor, worked out once and kept.</summary>
    internal bool IsStandable(in BodySize body, int cellX, int cellZ, float floor)
    {
        if (!_grids.TryGetValue((body.Radius, body.Height), out var grid))
        {
            grid = new Dictionary<long, bool>();
            _grids.Add((body.Radius, body.Height), grid);
        }

        long key = SpawnPlaces.Key(cellX, cellZ, floor);
        if (!grid.TryGetValue(key, out bool standable))
        {
            standable = NavGrid.IsStandable(_collision, in body, NavGrid.CentreOf(cellX), NavGrid.CentreOf(cellZ), floor);
            grid.Add(key, standable);
        }

        return standable;
    }

    /// <summary>
    /// One move of a search, from a cell's centre to a neighbour's: the floor it lands on there, and
    /// whether the body can step up to it, pass between the two and stand there.
    /// </summary>
    internal bool TryStep(in BodySize body, int fromX, int fromZ, float floor, bool smooth, int toX, int toZ,
        float narrowest, out float toFloor, out bool toSmooth)
    {
        float x = NavGrid.CentreOf(toX), z = NavGrid.CentreOf(toZ);
        // The floor found from the one stood on follows that level, into a cave or over a bridge.
        toFloor = _collision.SupportHeightAt(x, z, floor);
        toSmooth = NavGrid.IsSmooth(_collision, x, z, toFloor);
        if (!CanStep(floor, smooth, toFloor, toSmooth, SimConstants.StepHeight, narrowest)) return false;

        // A wall thinner than a cell can stand between two centres that are each clear.
        float midX = (NavGrid.CentreOf(fromX) + x) * 0.5f, midZ = (NavGrid.CentreOf(fromZ) + z) * 0.5f;
        return NavGrid.IsClear(_collision, midX, midZ, MathF.Max(floor, toFloor), body.Height, 0f)
            && IsStandable(in body, toX, toZ, toFloor);
    }

    /// <summary>Marks a cell as stood in by <paramref name="follower"/> this tick, unless another got there first.</summary>
    internal void Claim(int cellX, int cellZ, PathFollower follower) => _claims.TryAdd(SpawnPlaces.Key(cellX, cellZ, 0f), follower);

    /// <summary>Whether another creature stands in this cell this tick.</summary>
    internal bool IsClaimedByOther(int cellX, int cellZ, PathFollower follower) =>
        _claims.TryGetValue(SpawnPlaces.Key(cellX, cellZ, 0f), out var claimant) && claimant != follower;
}
