using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// The places a spawn area's village roams between: every place within the area's radius that a
/// character can stand on and reach from the centre.
/// </summary>
public static class SpawnPlaces
{
    /// <summary>Below this radius a spawn area is a single spot rather than an area.</summary>
    public const float SpotRadius = 1.0f;

    /// <summary>
    /// A sanity bound on the number of places: a find that reaches it stops and reports
    /// <see cref="Result.Truncated"/>.
    /// </summary>
    public const int MaxPlaces = 250_000;

    /// <summary>How far above a floor it looks for cave air.</summary>
    private const float CaveProbe = 0.1f;

    /// <summary><b>True when the spawn area is a spot</b> rather than an area to walk around.</summary>
    public static bool IsSpot(in EntitySpawner spawner) => spawner.Radius < SpotRadius;

    /// <summary>
    /// <b>Finds the places a spawn area's village roams between</b>: a flood from the cell under the
    /// centre, across neighbouring cells within the radius, up only what can be stepped up, and
    /// staying in a cave or out of one as the centre is.
    /// <para>
    /// The flood goes on from a cell that cannot be stood on only when it was reached by a drop, so
    /// the ground at the bottom of a drop is still found.
    /// </para>
    /// </summary>
    public static Result Find(CollisionWorld collision, in EntitySpawner spawner, in BodySize body)
    {
        if (collision == null) { throw new ArgumentNullException(nameof(collision)); }

        var places = new List<Vector3>();
        // A spot has no places to roam. The result is an empty list, not a cave, and not
        // truncated.
        if (IsSpot(in spawner)) { return new Result(places, false, false); }

        float reachSquared = spawner.Radius * spawner.Radius;
        var centre = spawner.Position;
        float narrowest = 0.4f;

        // The flood begins at the cell of the centre and the floor under it.
        int startX = NavGrid.CellOf(centre.X);
        int startZ = NavGrid.CellOf(centre.Z);
        float startFloor = collision.SupportHeightAt(NavGrid.CentreOf(startX), NavGrid.CentreOf(startZ), centre.Y);
        bool inCave = IsInCave(collision, NavGrid.CentreOf(startX), NavGrid.CentreOf(startZ), startFloor);
        var queue = new Queue<(int X, int Z, float Floor, bool Exact)>();
        var seen = new HashSet<long>();
        queue.Enqueue((startX, startZ, startFloor, true));
        // The floor is part of the key, so floors stacked in one column are each visited once.
        seen.Add(Key(startX, startZ, startFloor));

        // Truncation is reported, not logged; see Result.Truncated.
        bool truncated = false;
        while (queue.Count > 0)
        {
            var (cellX, cellZ, floor, exact) = queue.Dequeue();
            float x = NavGrid.CentreOf(cellX);
            float z = NavGrid.CentreOf(cellZ);

            bool standingHere = NavGrid.IsStandable(collision, in body, x, z, floor);
            if (standingHere)
            {
                // The limit is checked before adding, so the list never holds more than MaxPlaces.
                if (places.Count >= MaxPlaces) { truncated = true; break; }
                places.Add(new Vector3(x, floor, z));
            }

            // From a place it can stand on, and from one it cannot when that was reached by a drop.
            bool expand = standingHere || exact;
            if (expand)
            {
                bool floorSmooth = NavGrid.IsSmooth(collision, x, z, floor);
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = cellX + (dir == 0 ? 1 : dir == 1 ? -1 : 0);
                    int nz = cellZ + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                    float candidateX = NavGrid.CentreOf(nx);
                    float candidateZ = NavGrid.CentreOf(nz);
                    float offsetX = candidateX - centre.X;
                    float offsetZ = candidateZ - centre.Z;
                    // Range is measured across the ground from the area centre to the neighbour
                    // cell's centre, not from the cell being expanded.
                    if ((offsetX * offsetX) + (offsetZ * offsetZ) > reachSquared) { continue; }

                    // The floor is looked up from the current floor's height, so it follows the
                    // surface this flood is on rather than another level.
                    float candidateFloor = collision.SupportHeightAt(candidateX, candidateZ, floor);
                    bool candidateSmooth = NavGrid.IsSmooth(collision, candidateX, candidateZ, candidateFloor);

                    // Up only what it can step up.
                    if (candidateFloor > floor && !Navigation.CanStep(floor, floorSmooth, candidateFloor,
                        candidateSmooth, 0.5f, narrowest))
                    {
                        continue;
                    }

                    // The flood never crosses between cave and open air. The side it stays on is
                    // set by the start cell.
                    if (IsInCave(collision, candidateX, candidateZ, candidateFloor) != inCave) { continue; }
                    if (!seen.Add(Key(nx, nz, candidateFloor))) { continue; }
                    // A drop of more than 0.5 marks the cell so the flood carries on from it even
                    // when it cannot be stood on.
                    bool candidateExact = candidateFloor < floor - 0.5f;
                    queue.Enqueue((nx, nz, candidateFloor, candidateExact));
                }
            }
        }

        return new Result(places, inCave, truncated);
    }

    /// <summary>Whether there is cave air just above this floor. False everywhere when there are no
    /// caves.</summary>
    private static bool IsInCave(CollisionWorld collision, float x, float z, float floor) =>
        collision.CaveCount > 0 && collision.TryGetCaveAir(x, floor + CaveProbe, z, out _, out _);

    internal static long Key(int cellX, int cellZ, float floor)
    {
        // Twenty bits for each cell and twenty-four for the floor; a column far enough out
        // aliases with another.
        long x = (cellX + (1 << 19)) & ((1 << 20) - 1);
        long z = (cellZ + (1 << 19)) & ((1 << 20) - 1);
        // The floor is stored in steps of 0.05. Floors within about 0.025 of each other share a
        // key.
        long f = unchecked((long)MathF.Round(floor * 20.0f) + (1L << 23)) & ((1L << 24) - 1);
        // Cells fit in ±2^19 and floors in ±2^23 steps, about ±419,000 units. Values beyond these
        // wrap.
        return (x << 44) | (z << 24) | f;
    }

    /// <summary>
    /// The result of a find: the places an area's village roams between, whether the area is in a
    /// cave, and whether the find was cut short.
    /// </summary>
    public sealed class Result
    {
        internal Result(List<Vector3> places, bool inCave, bool truncated)
        {
            // The list is kept as given, not copied.
            Places = places;
            InCave = inCave;
            Truncated = truncated;
        }

        /// <summary>The places the village roams between, in the order the flood reached them.</summary>
        public IReadOnlyList<Vector3> Places { get; }

        /// <summary>Whether the floor under the spawn area's centre has cave air above it.</summary>
        public bool InCave { get; }

        /// <summary>
        /// Whether the find stopped at <see cref="MaxPlaces"/> before it ran out of ground.
        /// </summary>
        public bool Truncated { get; }
    }
}
