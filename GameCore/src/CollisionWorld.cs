using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Every piece of collidable geometry in a place: one heightfield, the authored volumes, the baked span maps, the
/// caves, and the water.
/// </summary>
public sealed class CollisionWorld
{
    /// <summary>A world that never blocks anything and has no ground but the origin.</summary>
    public static readonly CollisionWorld Flat = new(Heightmap.Flat(0f), System.Array.Empty<CollisionVolume>());

    /// <summary>Meaning "the shallowest water under here" to <see cref="IsGroundUnderWater"/>.</summary>
    public const int AnyWater = -1;

    // Side of one cell of the culling grids, in world units.
    private const float CellSize = 4f;

    /// <summary>
    /// The terrain, on its own, because the common queries — standing on it, reaching up to find where that is — are
    /// about the ground rather than about collision in general.
    /// </summary>
    public readonly Heightmap Terrain;

    private readonly CollisionVolume[] _volumes;
    private readonly CollisionVolume[] _water;
    private readonly SpanMap[] _spanMaps;
    private readonly SpanInstance[] _spanInstances;
    private readonly SpanMap[] _caves;

    private readonly float _gridMinX, _gridMinZ;
    private readonly int   _gridCols, _gridRows;
    private readonly int[] _cellStart;                // [cell] .. [cell + 1]
    private readonly int[] _cellVolumes;              // volume indices, grouped by the cell they overlap

    private readonly float _spanMinX, _spanMinZ;
    private readonly int   _spanCols, _spanRows;
    private readonly int[] _spanCellStart;
    private readonly int[] _spanCellItems;            // span-instance indices, grouped by the cell they overlap

    private readonly float _caveMinX, _caveMinZ;
    private readonly int   _caveCols, _caveRows;
    private readonly int[] _caveCellStart;
    private readonly int[] _caveCellItems;            // cave indices, grouped by the cell their footprint overlaps

    public CollisionWorld(Heightmap terrain, CollisionVolume[] volumes)
        : this(terrain, volumes, System.Array.Empty<CollisionVolume>()) { }

    public CollisionWorld(Heightmap terrain, CollisionVolume[] volumes, CollisionVolume[] water)
        : this(terrain, volumes, water, System.Array.Empty<SpanMap>(), System.Array.Empty<SpanInstance>()) { }

    public CollisionWorld(Heightmap terrain, CollisionVolume[] volumes, CollisionVolume[] water,
                          SpanMap[] spanMaps, SpanInstance[] spanInstances)
        : this(terrain, volumes, water, spanMaps, spanInstances, System.Array.Empty<SpanMap>()) { }

    public CollisionWorld(Heightmap terrain, CollisionVolume[] volumes, CollisionVolume[] water,
                          SpanMap[] spanMaps, SpanInstance[] spanInstances, SpanMap[] caves)
    {
        // Only the terrain is required; any other missing array becomes empty, so the later loops
        // and grid builds never see null.
        Terrain        = terrain ?? throw new System.ArgumentNullException(nameof(terrain));
        _volumes       = volumes       ?? System.Array.Empty<CollisionVolume>();
        _water         = water         ?? System.Array.Empty<CollisionVolume>();
        _spanMaps      = spanMaps      ?? System.Array.Empty<SpanMap>();
        _spanInstances = spanInstances ?? System.Array.Empty<SpanInstance>();
        _caves         = caves         ?? System.Array.Empty<SpanMap>();

        // Overlapping caves would measure the same ground twice. Caves that share ground are authored as one map,
        // with `SpanMap.Union`.
        for (int i = 0; i < _caves.Length; i++)
            for (int j = i + 1; j < _caves.Length; j++)
                if (_caves[i].Overlaps(_caves[j]))
                    throw new System.ArgumentException(
                        $"Caves {i} and {j} overlap. Caves that share ground are one map — " +
                        $"see SpanMap.Union.", nameof(caves));

        var cx = new float[_volumes.Length]; var cz = new float[_volumes.Length]; var rad = new float[_volumes.Length];
        for (int i = 0; i < _volumes.Length; i++)
        {
            cx[i]  = _volumes[i].Center.X;
            cz[i]  = _volumes[i].Center.Z;
            rad[i] = _volumes[i].FootprintRadius;
        }
        BuildGrid(cx, cz, rad, out _gridMinX, out _gridMinZ, out _gridCols, out _gridRows, out _cellStart, out _cellVolumes);

        var tx = new float[_spanInstances.Length]; var tz = new float[_spanInstances.Length]; var tr = new float[_spanInstances.Length];
        for (int i = 0; i < _spanInstances.Length; i++)
            _spanInstances[i].WorldFootprint(_spanMaps[_spanInstances[i].Map], out tx[i], out tz[i], out tr[i]);
        BuildGrid(tx, tz, tr, out _spanMinX, out _spanMinZ, out _spanCols, out _spanRows, out _spanCellStart, out _spanCellItems);

        // Each cave's footprint as the centre of its rectangle and the rectangle's circumradius.
        var ccx = new float[_caves.Length]; var ccz = new float[_caves.Length]; var crr = new float[_caves.Length];
        for (int i = 0; i < _caves.Length; i++)
        {
            SpanMap c = _caves[i];
            // The footprint is the rectangle's circumcircle, so the grid is conservative. For
            // example, a 6 by 8 cave gives half-extents 3 and 4 and a radius of 5.
            float hx = (c.MaxX - c.OriginX) * 0.5f, hz = (c.MaxZ - c.OriginZ) * 0.5f;
            ccx[i] = c.OriginX + hx; ccz[i] = c.OriginZ + hz; crr[i] = MathF.Sqrt(hx * hx + hz * hz);
        }
        BuildGrid(ccx, ccz, crr, out _caveMinX, out _caveMinZ, out _caveCols, out _caveRows, out _caveCellStart, out _caveCellItems);
    }

    /// <summary>How many caves this world holds.</summary>
    public int CaveCount => _caves.Length;

    /// <summary>Cave <paramref name="index"/>.</summary>
    public SpanMap GetCave(int index) => _caves[index];

    /// <summary>How many span instances this world holds.</summary>
    public int SpanInstanceCount => _spanInstances.Length;

    /// <summary>How many span maps it holds, which is one per distinct shape rather than one per placement.</summary>
    public int SpanMapCount => _spanMaps.Length;

    /// <summary>Instance <paramref name="index"/>.</summary>
    public SpanInstance GetSpanInstance(int index) => _spanInstances[index];

    /// <summary>Map <paramref name="index"/>.</summary>
    public SpanMap GetSpanMap(int index) => _spanMaps[index];

    /// <summary>How many authored volumes this world holds — the collider count, for a game that reports one.</summary>
    public int VolumeCount => _volumes.Length;

    /// <summary>Volume <paramref name="index"/>.</summary>
    public CollisionVolume GetVolume(int index) => _volumes[index];

    /// <summary>How many bodies of water this world holds.</summary>
    public int WaterCount => _water.Length;

    /// <summary>Water body <paramref name="index"/>.</summary>
    public CollisionVolume GetWater(int index) => _water[index];

    /// <summary>Body <paramref name="body"/>'s surface at <paramref name="x"/>/<paramref name="z"/>, if it is there.</summary>
    public bool TryGetSurfaceOf(int body, float x, float z, out float surfaceY)
    {
        // An out-of-range body reports no surface rather than throwing.
        if (body < 0 || body >= _water.Length)
        {
            surfaceY = 0f;
            return false;
        }
        return _water[body].TryGetSurface(x, z, out surfaceY);
    }

    // ---------------------------------------------------------------- water

    /// <summary>
    /// The surface of the highest body of water at this point whose span covers <paramref name="y"/>, if any.
    /// </summary>
    public bool TryGetWaterSurface(float x, float y, float z, out float surfaceY)
    {
        surfaceY = 0f;
        bool found = false;
        for (int i = 0; i < _water.Length; i++)
        {
            CollisionVolume w = _water[i];
            // This coarse slab test runs before the per-column surface lookup.
            if (y > w.TopY || y < w.BottomY)
                continue;

            // False means this body of water has no column at this point.
            if (!w.TryGetWaterColumn(x, z, out float surface, out float bottom))
                continue;
            if (y > surface || y < bottom)
                continue;

            // When several bodies hold y, the highest surface wins.
            if (!found || surface > surfaceY)
            {
                surfaceY = surface;
                found = true;
            }
        }
        return found;
    }

    // ---------------------------------------------------------------- standing

    /// <summary>
    /// Whether the ground under <paramref name="x"/>/<paramref name="z"/> at <paramref name="feetY"/> is lower than
    /// some surface of water — the test that says whether water is there for a body's feet.
    /// </summary>
    /// <remarks>
    /// Water is measured against the ground the body stands on rather than against the volume it sits in.
    /// </remarks>
    public bool IsGroundUnderWater(float x, float z, float feetY)
    {
        if (_water.Length == 0) return false;

        // The ground is what the feet stand on, cave floors, volumes and spans included, not just
        // the terrain.
        float ground = SupportHeightAt(x, z, feetY);
        for (int i = 0; i < _water.Length; i++)
        {
            CollisionVolume w = _water[i];
            if (w.TryGetSurface(x, z, out float surface) && surface > ground)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Which body of water the body at <paramref name="x"/>/<paramref name="z"/> is in — the smallest footprint holding
    /// the point — or <see cref="AnyWater"/>.
    /// </summary>
    public int FindWaterBody(float x, float z)
    {
        int best = AnyWater;
        float bestFootprint = float.MaxValue;
        for (int i = 0; i < _water.Length; i++)
        {
            CollisionVolume w = _water[i];
            float footprint = w.FootprintArea;
            // The area is compared first, so the point test only runs for smaller bodies. On equal
            // areas the earlier body is kept.
            if (footprint < bestFootprint && w.ContainsPoint(x, z))
            {
                bestFootprint = footprint;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Whether the ground under <paramref name="x"/>/<paramref name="z"/> at <paramref name="feetY"/> is lower than
    /// body <paramref name="body"/>'s own surface.
    ///
    /// A specific body rather than any of them; an index outside the range falls back to
    /// <see cref="IsGroundUnderWater(float,float,float)"/>.
    /// </summary>
    public bool IsGroundUnderWater(int body, float x, float z, float feetY)
    {
        // An out-of-range index, AnyWater included, falls back to testing every body.
        if (body < 0 || body >= _water.Length)
            return IsGroundUnderWater(x, z, feetY);

        CollisionVolume w = _water[body];
        return w.TryGetSurface(x, z, out float surface) && surface > SupportHeightAt(x, z, feetY);
    }

    /// <summary>
    /// The top of whatever holds a body standing on the ground at (<paramref name="x"/>, <paramref name="z"/>).
    ///
    /// The terrain, unless a cave floor, a volume or a span instance reaching no more than half a unit above
    /// <paramref name="feetY"/> is higher there.
    /// </summary>
    public float SupportHeightAt(float x, float z, float feetY) => SupportAt(x, z, feetY, out _);

    /// <summary>
    /// Holds up a body that is on the ground — <paramref name="onTerrain"/> says whether the answer is the terrain
    /// itself.
    /// </summary>
    private float SupportAt(float x, float z, float feetY, out bool onTerrain)
    {
        // Anything topping out within half a unit above the feet can hold the body up.
        float best = Terrain.SampleHeight(x, z);
        // This is the step reach. A surface up to half a unit above the feet is stepped onto,
        // while anything taller is a wall left to Resolve.
        float body = feetY + 0.5f; // half a unit above the feet
        onTerrain = true;

        // A cave covering the column replaces the terrain with the floor of the air the body stands in.
        if (_caves.Length != 0 && TryCaveColumn(x, z, out SpanMap gripCave, out int gripColumn)
            && TryHoldingAir(gripCave, gripColumn, feetY, body, out float caveFloor, out float caveCeiling))
        {
            best = caveFloor;
            onTerrain = false;
        }

        if (_volumes.Length != 0)
        {
            int col = ColumnOf(x, _gridMinX, _gridCols);
            int cell = ColumnOf(z, _gridMinZ, _gridRows) * _gridCols + col;
            for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
            {
                CollisionVolume v = _volumes[_cellVolumes[k]];
                // Volumes are tested against the best height so far, which may already be a cave
                // floor or a taller volume.
                if (v.TopY > body || v.TopY <= best)                                // must be within reach, and be the highest such
                    continue;
                if (v.ContainsPoint(x, z))
                {
                    best = v.TopY;
                    onTerrain = false;
                }
            }
        }

        if (_spanInstances.Length != 0)
        {
            // The span surface is capped at the same reach, so a tall instance does not lift the
            // body onto its top.
            float surface = SpanSurfaceAt(x, z, body);
            if (surface > best)
            {
                best = surface;
                onTerrain = false;
            }
        }
        return best;
    }

    /// <summary>The cave covering this column, and which column of it.</summary>
    private bool TryCaveColumn(float x, float z, out SpanMap cave, out int column)
    {
        int col = ColumnOf(x, _caveMinX, _caveCols);
        int cell = ColumnOf(z, _caveMinZ, _caveRows) * _caveCols + col;
        for (int k = _caveCellStart[cell]; k < _caveCellStart[cell + 1]; k++)
        {
            SpanMap map = _caves[_caveCellItems[k]];
            // A negative column means the point lies outside this cave. The constructor's overlap
            // check leaves at most one cave owning any column.
            int c = map.ColumnAt(x, z);
            if (c >= 0)
            {
                cave = map;
                column = c;
                return true;
            }
        }

        // With false, callers must not read cave.
        cave = null!;
        column = -1;
        return false;
    }

    /// <summary>
    /// The air span of this column that a body with its feet at <paramref name="feetY"/> stands in, if any: one whose
    /// floor is at or under <paramref name="reach"/> and whose ceiling is above the feet, the highest such floor winning.
    /// </summary>
    private static bool TryHoldingAir(SpanMap cave, int column, float feetY, float reach,
                                      out float floorY, out float ceilingY)
    {
        floorY   = float.NegativeInfinity;
        ceilingY = float.PositiveInfinity;
        bool found = false;

        for (int i = cave.SpanStart(column); i < cave.SpanEnd(column); i++)
        {
            SolidSpan span = cave.GetSpan(i);
            // In a cave map the spans are air. BottomY is a floor and TopY a ceiling.
            if (span.BottomY > reach || span.TopY <= feetY)   // must be one the body fits into, and one whose air it is in
                continue;
            // When several air spans qualify, the highest floor wins.
            if (!found || span.BottomY > floorY)               // the highest such floor wins, which is the one being stood on
            {
                floorY   = span.BottomY;
                ceilingY = span.TopY;
                found    = true;
            }
        }

        return found;
    }

    /// <summary>The floor and ceiling of the cave air that holds <paramref name="y"/> at this column, if any.</summary>
    public bool TryGetCaveAir(float x, float y, float z, out float floorY, out float ceilingY)
    {
        floorY = float.NegativeInfinity;
        ceilingY = float.PositiveInfinity;

        if (_caves.Length == 0 || !TryCaveColumn(x, z, out SpanMap cave, out int column))
            return false;

        for (int i = cave.SpanStart(column); i < cave.SpanEnd(column); i++)
        {
            SolidSpan span = cave.GetSpan(i);
            // The bounds are strict, so a point exactly on a floor or ceiling is not in the air.
            // IsSolidAt then treats it as terrain if it is below the ground.
            if (span.BottomY < y && y < span.TopY)
            {
                floorY = span.BottomY;
                ceilingY = span.TopY;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The floor a body at <paramref name="x"/>/<paramref name="z"/>, with its centre at <paramref name="y"/>, would land
    /// on — measured from the body, because the cave air it is in may not be the one over this column's ground.
    /// </summary>
    /// <remarks>
    /// In a cave column this is the floor of the air holding <paramref name="y"/>, else the lowest cave floor at or
    /// above it; otherwise the terrain.
    /// </remarks>
    public float FloorHeightAt(float x, float y, float z)
    {
        if (_caves.Length != 0 && TryCaveColumn(x, z, out SpanMap cave, out int column))
        {
            float lowest = float.PositiveInfinity;
            for (int i = cave.SpanStart(column); i < cave.SpanEnd(column); i++)
            {
                SolidSpan span = cave.GetSpan(i);
                if (span.BottomY < y && y < span.TopY)
                    return span.BottomY;                        // the body is *in* this one
                if (span.BottomY >= y && span.BottomY < lowest)
                    lowest = span.BottomY;                      // nothing contains it: this column's lowest floor at or above it
            }
            // With no cave floor at or above y, the body falls to the terrain.
            if (!float.IsPositiveInfinity(lowest))
                return lowest;
        }
        return Terrain.SampleHeight(x, z);
    }

    /// <summary>
    /// The highest span-instance surface at or under <paramref name="ceiling"/> at this point, or negative infinity.
    /// </summary>
    private float SpanSurfaceAt(float x, float z, float ceiling)
    {
        float best = float.NegativeInfinity;

        int col  = ColumnOf(x, _spanMinX, _spanCols);
        int cell = ColumnOf(z, _spanMinZ, _spanRows) * _spanCols + col;
        for (int k = _spanCellStart[cell]; k < _spanCellStart[cell + 1]; k++)
        {
            SpanInstance instance = _spanInstances[_spanCellItems[k]];
            SpanMap map = _spanMaps[instance.Map];

            instance.ToLocalXZ(x, z, out float lx, out float lz);
            // The ceiling is converted into the instance's frame so the map can cap its own
            // surfaces.
            float surface = map.SurfaceAt(lx, lz, instance.ToLocalY(ceiling));
            // Negative infinity means this instance has no surface under the ceiling here.
            if (float.IsNegativeInfinity(surface))
                continue;

            float world = instance.ToWorldY(surface);
            if (world > best)
                best = world;
        }

        return best;
    }

    /// <summary>
    /// The support height under the point between <paramref name="fromX"/>/<paramref name="fromZ"/> and
    /// <paramref name="x"/>/<paramref name="z"/>, as a stepping player would actually meet it.
    ///
    /// Same answer as <see cref="SupportHeightAt"/> on flat ground, but where a volume's footprint lies between the two
    /// points the height is raised to its top from wherever along that path the footprint begins — so a wall names its
    /// own height before the toe reaches its face, not only once the feet are over it, which is the difference between
    /// blocked and stepped over.
    /// </summary>
    public float SupportHeightAlong(float fromX, float fromZ, float x, float z, float feetY)
    {
        float best = SupportHeightAt(x, z, feetY);

        if (_volumes.Length == 0)
            return best;

        float body = feetY + 0.5f;
        // Every grid cell in the rectangle spanned by the two points is a candidate, since the
        // path may cross cells that neither end is in.
        int c0 = ColumnOf(MathF.Min(fromX, x), _gridMinX, _gridCols);
        int c1 = ColumnOf(MathF.Max(fromX, x), _gridMinX, _gridCols);
        int r0 = ColumnOf(MathF.Min(fromZ, z), _gridMinZ, _gridRows);
        int r1 = ColumnOf(MathF.Max(fromZ, z), _gridMinZ, _gridRows);

        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                int cell = r * _gridCols + c;
                for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                {
                    CollisionVolume v = _volumes[_cellVolumes[k]];
                    if (v.TopY > body || v.TopY <= best)
                        continue;
                    // A volume counts if the segment between the points crosses its footprint, not
                    // only if the end point is inside it.
                    if (v.CrossesFootprint(fromX, fromZ, x, z))
                        best = v.TopY;
                }
            }
        }

        return best;
    }

    /// <summary>The horizontal gradient of the terrain under a body standing at this point, or zero if something else holds it.</summary>
    public Vector2 SupportGradientAt(float x, float z, float feetY)
    {
        // Only the terrain has a gradient to follow.
        _ = SupportAt(x, z, feetY, out bool onTerrain);
        // Any other support is treated as flat, so a body on a slab or in a cave is never slid.
        return onTerrain ? Terrain.GradientAt(x, z) : Vector2.Zero;
    }

    /// <summary>
    /// The lowest ceiling at or above <paramref name="headY"/> at this point, which is what a body standing exactly
    /// there would strike its head on, or <see cref="float.PositiveInfinity"/> if nothing does.
    /// </summary>
    /// <remarks>
    /// A volume whose underside is at or above the head is overhead; one the head has already passed is not.
    /// </remarks>
    public float CeilingHeightAt(float x, float z, float headY)
    {
        float best = float.PositiveInfinity;

        // In a cave, the top of the air the head is in is a ceiling.
        if (_caves.Length != 0 && TryCaveColumn(x, z, out SpanMap capCave, out int capColumn))
        {
            for (int i = capCave.SpanStart(capColumn); i < capCave.SpanEnd(capColumn); i++)
            {
                SolidSpan span = capCave.GetSpan(i);
                // A head exactly at a span's top counts as under that ceiling.
                if (span.BottomY < headY && headY <= span.TopY && span.TopY < best)
                    best = span.TopY;
            }
        }

        if (_volumes.Length != 0)
        {
            int col = ColumnOf(x, _gridMinX, _gridCols);
            int cell = ColumnOf(z, _gridMinZ, _gridRows) * _gridCols + col;
            for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
            {
                CollisionVolume v = _volumes[_cellVolumes[k]];
                // The slab's underside is at or above the head, and lower than anything found so far.
                if (v.BottomY >= headY && v.BottomY < best && v.ContainsPoint(x, z))
                    best = v.BottomY;
            }
        }

        if (_spanInstances.Length != 0)
        {
            int col = ColumnOf(x, _spanMinX, _spanCols);
            int cell = ColumnOf(z, _spanMinZ, _spanRows) * _spanCols + col;
            for (int k = _spanCellStart[cell]; k < _spanCellStart[cell + 1]; k++)
            {
                SpanInstance instance = _spanInstances[_spanCellItems[k]];
                SpanMap map = _spanMaps[instance.Map];

                instance.ToLocalXZ(x, z, out float lx, out float lz);
                // Positive infinity means nothing of this instance is over the head here.
                float underside = map.UndersideAt(lx, lz, instance.ToLocalY(headY));
                if (float.IsPositiveInfinity(underside))
                    continue;

                float world = instance.ToWorldY(underside);
                if (world < best)
                    best = world;
            }
        }

        return best;
    }

    /// <summary>
    /// Push a body's horizontal position clear of every volume, span instance and cave wall that overlaps its
    /// standing band, using where the step came from to choose the way out.
    /// </summary>
    /// <remarks>
    /// Starts from (<paramref name="x"/>, <paramref name="z"/>) — the position one step was clipped to.
    /// </remarks>
    public void ResolveHorizontal(float fromX, float fromZ, ref float x, ref float z, float feetY, in BodySize body)
        => Resolve(fromX, fromZ, hasOrigin: true, ref x, ref z, feetY, body);

    /// <summary>
    /// The same push-out for a body being put somewhere rather than walked there, with no origin to push back toward.
    /// </summary>
    public void ResolvePlacement(ref float x, ref float z, float feetY, in BodySize body)
        => Resolve(0f, 0f, hasOrigin: false, ref x, ref z, feetY, body);

    private void Resolve(float fromX, float fromZ, bool hasOrigin, ref float x, ref float z, float feetY, in BodySize body)
    {
        // With nothing but terrain there is nothing to push against, since terrain is handled by
        // support height.
        if (_volumes.Length == 0 && _spanInstances.Length == 0 && _caves.Length == 0)
            return;

        // The half-unit lift matches the reach in SupportAt. Anything topping out within it is
        // stood on, not pushed against.
        float bodyMin = feetY + 0.5f;            // above the exact floor top, so a slab resting on that floor is not a wall
        float bodyMax = feetY + body.Height;
        float radius  = body.Radius;

        // Resolving one volume can push out across the edge of the next, so go round again until nothing moves.
        for (int pass = 0; pass < 3; pass++)
        {
            bool moved = false;

            int col0 = ColumnOf(x - radius, _gridMinX, _gridCols);
            int col1 = ColumnOf(x + radius, _gridMinX, _gridCols);
            int row0 = ColumnOf(z - radius, _gridMinZ, _gridRows);
            int row1 = ColumnOf(z + radius, _gridMinZ, _gridRows);

            for (int r = row0; r <= row1; r++)
            {
                for (int c = col0; c <= col1; c++)
                {
                    int cell = r * _gridCols + c;
                    for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
                    {
                        CollisionVolume v = _volumes[_cellVolumes[k]];
                        // Both tests are strict. A volume ending exactly at the band's edge does
                        // not block.
                        if (v.TopY <= bodyMin || v.BottomY >= bodyMax)               // neither standing on it nor ducking under it
                            continue;

                        bool resolved = hasOrigin
                            ? v.ResolveCircleFrom(fromX, fromZ, x, z, radius, out float newX, out float newZ)
                            : v.ResolveCircle(x, z, radius, out newX, out newZ);
                        if (resolved)
                        {
                            x = newX;
                            z = newZ;
                            moved = true;
                        }
                    }
                }
            }

            // The order within each pass is volumes, then span instances, then cave walls. Each
            // step starts from the position the one before left.
            if (ResolveAgainstSpans(fromX, fromZ, hasOrigin, ref x, ref z, bodyMin, bodyMax, radius))
                moved = true;

            if (ResolveAgainstCave(fromX, fromZ, hasOrigin, ref x, ref z, feetY, bodyMin, bodyMax, radius))
                moved = true;

            if (!moved)
                break;
        }
    }

    /// <summary>
    /// Push a body's position clear of every span instance whose heights overlap its band. Returns true if it moved.
    /// </summary>
    private bool ResolveAgainstSpans(float fromX, float fromZ, bool hasOrigin, ref float x, ref float z,
                                     float bodyMin, float bodyMax, float radius)
    {
        if (_spanInstances.Length == 0)
            return false;

        bool moved = false;

        int col0 = ColumnOf(x - radius, _spanMinX, _spanCols);
        int col1 = ColumnOf(x + radius, _spanMinX, _spanCols);
        int row0 = ColumnOf(z - radius, _spanMinZ, _spanRows);
        int row1 = ColumnOf(z + radius, _spanMinZ, _spanRows);

        for (int r = row0; r <= row1; r++)
        {
            for (int c = col0; c <= col1; c++)
            {
                int cell = r * _spanCols + c;
                for (int k = _spanCellStart[cell]; k < _spanCellStart[cell + 1]; k++)
                {
                    SpanInstance instance = _spanInstances[_spanCellItems[k]];
                    SpanMap map = _spanMaps[instance.Map];

                    instance.WorldHeights(map, out float bottom, out float top);
                    // The instance's overall height range is checked first, so the per-column work
                    // only runs for instances that reach the band.
                    if (top <= bodyMin || bottom >= bodyMax)
                        continue;

                    if (ResolveAgainstInstance(in instance, map, fromX, fromZ, hasOrigin, ref x, ref z, bodyMin, bodyMax, radius))
                        moved = true;
                }
            }
        }

        return moved;
    }

    /// <summary>One instance's push-out, measured against its columns in the instance's own frame.</summary>
    private bool ResolveAgainstInstance(in SpanInstance instance, SpanMap map,
                                        float fromX, float fromZ, bool hasOrigin,
                                        ref float x, ref float z, float bodyMin, float bodyMax, float radius)
    {
        // A zero scale on either axis would divide by zero below. Such an instance is skipped
        // entirely.
        float ax = MathF.Abs(instance.Scale.X), az = MathF.Abs(instance.Scale.Z);
        if (ax <= 0f || az <= 0f)
            return false;

        // The body moves in world space and measures in the map's: the circle (radius, radius) is an ellipse in the
        // columns' own plane when the instance is scaled, and a circle when it is not.
        instance.ToLocalXZ(x, z, out float lx, out float lz);
        // The radii are in map units. For example, a radius of 1 on an instance scaled by 2 is 0.5
        // columns' worth of map units.
        float radiusX = radius / ax, radiusZ = radius / az;

        int x0 = CellIndex(lx - radiusX, map.OriginX, map.CellSize, map.Columns);
        int x1 = CellIndex(lx + radiusX, map.OriginX, map.CellSize, map.Columns);
        int z0 = CellIndex(lz - radiusZ, map.OriginZ, map.CellSize, map.Rows);
        int z1 = CellIndex(lz + radiusZ, map.OriginZ, map.CellSize, map.Rows);

        float sumX = 0f, sumZ = 0f, deepest = 0f;
        bool grazed = false, buried = false;

        for (int cz = z0; cz <= z1; cz++)
        {
            float minZ = map.OriginZ + cz * map.CellSize, maxZ = minZ + map.CellSize;
            for (int cx = x0; cx <= x1; cx++)
            {
                int column = cz * map.Columns + cx;
                // A column counts only if one of its own spans overlaps the band in world heights.
                if (!SpanBlocks(map, in instance, column, bodyMin, bodyMax))
                    continue;

                float minX = map.OriginX + cx * map.CellSize, maxX = minX + map.CellSize;

                // This is the point of the cell's rectangle nearest the body's centre.
                float nx = (lx < minX) ? minX : (lx > maxX) ? maxX : lx;
                float nz = (lz < minZ) ? minZ : (lz > maxZ) ? maxZ : lz;
                // Offsets are divided by the per-axis radii, so the ellipse becomes a unit circle
                // and d2 < 1 means the body overlaps this cell.
                float px = (lx - nx) / radiusX, pz = (lz - nz) / radiusZ;

                float d2 = px * px + pz * pz;
                if (d2 >= 1f)
                    continue;

                grazed = true;

                float d = MathF.Sqrt(d2);
                // The centre is inside the cell, so it gives no direction. Its contact is recorded
                // for the fallback in PushOut.
                if (d <= 1e-6f) { buried = true; continue; }     // centre inside the cell: no direction of its own

                float depth = 1f - d;
                // Each contact adds its outward unit direction weighted by its depth, so deeper
                // contacts steer the push more.
                sumX += px / d * depth;
                sumZ += pz / d * depth;
                if (depth > deepest)
                    deepest = depth;
            }
        }

        // The summed pushes give the direction; the deepest overlap gives the distance.
        if (!grazed)
            return false;

        // The origin must be in the same local frame as the point for PushOut's back direction to
        // mean anything.
        instance.ToLocalXZ(fromX, fromZ, out float ox, out float oz);
        PushOut(sumX, sumZ, deepest, buried, hasOrigin, ox, oz, radiusX, radiusZ, ref lx, ref lz);

        instance.ToWorldXZ(lx, lz, out x, out z);
        return true;
    }

    /// <summary>
    /// Moves a point by <paramref name="deepest"/> along the summed push, scaled by the radii — toward the origin
    /// instead when the push would carry it away from where it came from.
    /// </summary>
    private static void PushOut(float sumX, float sumZ, float deepest, bool buried, bool hasOrigin,
                                float originX, float originZ, float radiusX, float radiusZ,
                                ref float localX, ref float localZ)
    {
        float dirX = sumX, dirZ = sumZ;
        float length = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        // Contacts that cancel each other, or only buried contacts, leave no usable direction.
        if (length <= 1e-6f)
        {
            // No direction from the contacts: back toward the origin, or along +X without one.
            dirX = hasOrigin ? (originX - localX) / radiusX : 1f;
            dirZ = hasOrigin ? (originZ - localZ) / radiusZ : 0f;
            length = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
            // The origin coincides with the point, so +X is the last resort.
            if (length <= 1e-6f) { dirX = 1f; dirZ = 0f; length = 1f; }
            // A buried-only contact has zero depth, so the push becomes one full radius.
            if (buried && deepest <= 0f)
                deepest = 1f;
        }

        float nx = dirX / length, nz = dirZ / length;
        if (hasOrigin)
        {
            float backX = (originX - localX) / radiusX, backZ = (originZ - localZ) / radiusZ;
            // A push that leads away from where the step came from is replaced by one straight
            // back toward the origin.
            if (nx * backX + nz * backZ < 0f)
            {
                float back = MathF.Sqrt(backX * backX + backZ * backZ);
                if (back > 1e-6f) { nx = backX / back; nz = backZ / back; }
            }
        }

        // The depth is in radius units, so it is scaled back by each axis's radius. In world space
        // this is a circle's depth.
        localX += nx * deepest * radiusX;
        localZ += nz * deepest * radiusZ;
    }

    /// <summary>
    /// Pushes a body standing in cave air clear of the surrounding columns whose ground rises into its band where no
    /// air covers it.
    ///
    /// Returns true if it had to be pushed anywhere at all.
    /// </summary>
    private bool ResolveAgainstCave(float fromX, float fromZ, bool hasOrigin, ref float x, ref float z,
                                    float feetY, float bodyMin, float bodyMax, float radius)
    {
        if (_caves.Length == 0)
            return false;

        // The cave air is chosen at the origin (or at the point itself for a placement), not at
        // the destination. A step that ends in rock is still measured against the air the body
        // came from.
        float ox = hasOrigin ? fromX : x, oz = hasOrigin ? fromZ : z;
        if (!TryCaveColumn(ox, oz, out SpanMap cave, out int column)
            || !TryHoldingAir(cave, column, feetY, bodyMin, out float floorY, out float ceilingY))
            return false;

        float cell = cave.CellSize;
        // These indices are not clamped. Cells beyond the map are visited too and fall through to
        // the terrain test below.
        int x0 = (int)MathF.Floor((x - radius - cave.OriginX) / cell);
        int x1 = (int)MathF.Floor((x + radius - cave.OriginX) / cell);
        int z0 = (int)MathF.Floor((z - radius - cave.OriginZ) / cell);
        int z1 = (int)MathF.Floor((z + radius - cave.OriginZ) / cell);

        float sumX = 0, sumZ = 0, deepest = 0;
        bool moved = false, degenerate = false;

        for (int cz = z0; cz <= z1; cz++)
        {
            float minZ = cave.OriginZ + cz * cell, maxZ = minZ + cell;
            for (int cx = x0; cx <= x1; cx++)
            {
                float minX = cave.OriginX + cx * cell, maxX = minX + cell;
                // Ground is sampled once, at the cell's centre, and stands for the whole cell.
                float ground = Terrain.SampleHeight(minX + cell * 0.5f, minZ + cell * 0.5f);

                if (bodyMin >= ground)                       // the ground here is below the body's band
                    continue;
                // A cell outside the map has no air, so rising terrain there always blocks.
                if (cx >= 0 && cx < cave.Columns && cz >= 0 && cz < cave.Rows
                    && AirCovers(cave, cz * cave.Columns + cx, bodyMin, Math.Min(bodyMax, ground)))
                    continue;                                // cave air covers the body's band here

                float nx = (x < minX) ? minX : (x > maxX) ? maxX : x;
                float nz = (z < minZ) ? minZ : (z > maxZ) ? maxZ : z;
                // The offset is divided by the radius, so d2 < 1 means overlap and depth is a
                // fraction of the radius.
                float pushX = (x - nx) / radius, pushZ = (z - nz) / radius;
                float d2 = pushX * pushX + pushZ * pushZ;
                if (d2 >= 1f)
                    continue;
                moved = true;

                float d = MathF.Sqrt(d2);
                // The centre is inside the cell, so it gives no direction. It only marks that a
                // fallback push is needed.
                if (d <= 1e-6f) { degenerate = true; continue; }
                float depth = 1f - d;
                sumX += pushX / d * depth;
                sumZ += pushZ / d * depth;
                if (depth > deepest)
                    deepest = depth;
            }
        }

        if (!moved)
            return false;

        // Cave pushes are in world units, so both radii are the body's own radius.
        PushOut(sumX, sumZ, deepest, degenerate, hasOrigin, ox, oz, radius, radius, ref x, ref z);
        return true;
    }

    /// <summary>Whether some air span of this column covers the band from <paramref name="bodyMin"/> up to <paramref name="top"/>.</summary>
    private static bool AirCovers(SpanMap cave, int column, float bodyMin, float top)
    {
        for (int i = cave.SpanStart(column); i < cave.SpanEnd(column); i++)
        {
            SolidSpan s = cave.GetSpan(i);
            if (s.BottomY <= bodyMin && s.TopY >= top)
                return true;
        }
        return false;
    }

    /// <summary>Whether this column has a span overlapping the body's band, in world heights.</summary>
    private static bool SpanBlocks(SpanMap map, in SpanInstance instance, int column, float bodyMin, float bodyMax)
    {
        for (int i = map.SpanStart(column); i < map.SpanEnd(column); i++)
        {
            SolidSpan span = map.GetSpan(i);
            // Heights are converted one span at a time, since the band is in world units and the
            // spans are in the map's.
            if (instance.ToWorldY(span.TopY) > bodyMin && instance.ToWorldY(span.BottomY) < bodyMax)
                return true;
        }
        return false;
    }

    private static int CellIndex(float local, float origin, float cellSize, int count)
    {
        int cell = (int)MathF.Floor((local - origin) / cellSize);
        // This clamps into the map's columns, so a body reaching past the map's edge is tested
        // against its edge columns, not outside them.
        return cell < 0 ? 0 : cell >= count ? count - 1 : cell;
    }

    /// <summary>Whether a world point lies inside any solid: the terrain outside cave air, any volume's slab, or any span instance.</summary>
    public bool IsSolidAt(float x, float y, float z)
    {
        // Ground at or below the terrain is solid unless cave air holds this exact height.
        if (y <= Terrain.SampleHeight(x, z)
            && !(TryGetCaveAir(x, y, z, out _, out _)))
            return true;

        // The volume grid is read without a length check. An empty grid's single cell has an empty
        // range.
        int col = ColumnOf(x, _gridMinX, _gridCols);
        int cell = ColumnOf(z, _gridMinZ, _gridRows) * _gridCols + col;

        for (int k = _cellStart[cell]; k < _cellStart[cell + 1]; k++)
        {
            CollisionVolume v = _volumes[_cellVolumes[k]];
            // Bounds are inclusive, so a point exactly on a volume's top or bottom is solid.
            if (y >= v.BottomY && y <= v.TopY && v.ContainsPoint(x, z))
                return true;
        }

        if (_spanInstances.Length != 0)
        {
            int scol = ColumnOf(x, _spanMinX, _spanCols);
            int scell = ColumnOf(z, _spanMinZ, _spanRows) * _spanCols + scol;
            for (int k = _spanCellStart[scell]; k < _spanCellStart[scell + 1]; k++)
            {
                SpanInstance instance = _spanInstances[_spanCellItems[k]];
                SpanMap map = _spanMaps[instance.Map];

                instance.ToLocalXZ(x, z, out float lx, out float lz);
                if (map.IsSolidAt(lx, instance.ToLocalY(y), lz))
                    return true;
            }
        }

        return false;
    }

    // The grids are a *culling* structure, not a semantic one: cell size is only how many candidates a query looks at,
    // and a volume clamped into a cell that does not quite reach it just gets looked at where there is nothing to find.
    private static int ColumnOf(float world, float min, int count)
    {
        // Clamping sends every point outside the grid to the nearest edge cell rather than out of
        // range, so queries anywhere in the world index the arrays without bounds checks.
        int cell = (int)MathF.Floor((world - min) / CellSize);
        return cell < 0 ? 0 : cell >= count ? count - 1 : cell;
    }

    private static void BuildGrid(float[] centreX, float[] centreZ, float[] radius,
                                  out float minX, out float minZ, out int cols, out int rows,
                                  out int[] cellStart, out int[] cellItems)
    {
        int n = centreX.Length;
        if (n == 0)
        {
            // An empty grid is one cell whose range is [0, 0), so every query loop over it runs
            // zero times and needs no separate length check.
            minX = minZ = 0f; cols = rows = 1; cellStart = new int[2]; cellItems = System.Array.Empty<int>();
            return;
        }

        float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        minX = minZ = float.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            float r = radius[i];
            if (centreX[i] - r < minX) minX = centreX[i] - r;
            if (centreX[i] + r > maxX) maxX = centreX[i] + r;
            if (centreZ[i] - r < minZ) minZ = centreZ[i] - r;
            if (centreZ[i] + r > maxZ) maxZ = centreZ[i] + r;
        }

        cols = CellSpan(minX, maxX);
        rows = CellSpan(minZ, maxZ);

        // Counting sort: tally, prefix-sum into ranges, then fill.
        var counts = new int[cols * rows + 1];
        // Each item's cell range is kept so that the fill pass visits exactly the cells the tally
        // counted, and the cursors end exactly at each range's end.
        var cellRanges = new (int c0, int c1, int r0, int r1)[n];

        for (int i = 0; i < n; i++)
        {
            float r = radius[i];
            cellRanges[i] = (ColumnOf(centreX[i] - r, minX, cols), ColumnOf(centreX[i] + r, minX, cols),
                        ColumnOf(centreZ[i] - r, minZ, rows), ColumnOf(centreZ[i] + r, minZ, rows));

            for (int rr = cellRanges[i].r0; rr <= cellRanges[i].r1; rr++)
                for (int cc = cellRanges[i].c0; cc <= cellRanges[i].c1; cc++)
                    counts[rr * cols + cc + 1]++;
        }

        for (int i = 1; i < counts.Length; i++)
            counts[i] += counts[i - 1];

        cellStart = counts;
        // An item overlapping several cells is listed once in each, so this total can exceed the
        // item count.
        cellItems = new int[counts[^1]];
        var cursor = new int[cols * rows];
        for (int i = 0; i < n; i++)
        {
            for (int rr = cellRanges[i].r0; rr <= cellRanges[i].r1; rr++)
            {
                for (int cc = cellRanges[i].c0; cc <= cellRanges[i].c1; cc++)
                {
                    int cell = rr * cols + cc;
                    // The cursor is the next free slot within this cell's range.
                    cellItems[cellStart[cell] + cursor[cell]++] = i;
                }
            }
        }
    }

    /// <summary>How many cells a span needs so that a volume is never found outside them.</summary>
    private static int CellSpan(float min, float max)
    {
        // The +1 gives an extent ending exactly on a cell boundary its own last cell. For example,
        // 0 to 8 with cells of 4 gives 3 cells.
        int n = (int)MathF.Floor((max - min) / CellSize) + 1;
        return n < 1 ? 1 : n;
    }
}
