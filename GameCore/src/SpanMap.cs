using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The source model's vertical blockage over a grid, as columns of solid spans.
    ///
    /// <see cref="KeepGrounded"/> keeps only each column's lowest span, and only where it starts
    /// within a tolerance of the map's lowest point.
    /// </summary>
    public sealed class SpanMap
    {
        /// <summary>
        /// The most spans a built column keeps; any beyond are dropped.
        /// </summary>
        public const int MaxSpansPerColumn = 8;

        /// <summary>One tenth of a world unit.</summary>
        public const float WorldCellSize = 0.1f;

        /// <summary>
        /// Column (0, 0) starts at OriginX and OriginZ, in the same units as the spans' heights.
        /// </summary>
        public readonly float OriginX, OriginZ, CellSize;
        public readonly int Columns, Rows;

        /// <summary>
        /// Outer bounds over all spans; both are 0 for a map with no spans.
        /// </summary>
        public readonly float LowestY, HighestY;

        /// <summary>
        /// Where one column's spans begin. Length <c>Columns * Rows + 1</c>, so the last is the span
        /// count and a column runs from its start to the next's. One array for all of them rather than
        /// a list per column.
        /// </summary>
        readonly int[] _columnStart;

        /// <summary>Sorted bottom to top within each column.</summary>
        readonly SolidSpan[] _spans;

        /// <summary>
        /// The cell size in model space that gives <see cref="WorldCellSize"/> in world units for a
        /// model at the given scale.
        /// </summary>
        public static float CellSizeFor(float modelToWorldScale)
        {
            // Infinity passes as positive and NaN fails every comparison, so both are ruled out here.
            if (!(modelToWorldScale > 0) || float.IsInfinity(modelToWorldScale))
                throw new ArgumentOutOfRangeException(nameof(modelToWorldScale),
                    $"A model's scale must be a positive finite number; got {modelToWorldScale}.");

            // A model at scale 2 gets cells of 0.05 model units, which are 0.1 in the world.
            return WorldCellSize / modelToWorldScale;
        }

        /// <summary>
        /// Build directly from decoded column run data. <c>columnStart</c> must have
        /// <c>columns * rows + 1</c> entries, and each column's run of spans sorted bottom to top and
        /// non-overlapping.
        /// </summary>
        public SpanMap(float originX, float originZ, float cellSize,
            int columns, int rows, int[] columnStart, SolidSpan[] spans)
        {
            OriginX = originX;
            OriginZ = originZ;
            CellSize = cellSize;
            Columns = columns;
            Rows = rows;

            // The arrays are kept as given and not checked against columns and rows.
            _columnStart = columnStart ?? throw new ArgumentNullException(nameof(columnStart));
            _spans = spans ?? throw new ArgumentNullException(nameof(spans));

            LowestY = float.PositiveInfinity;
            HighestY = float.NegativeInfinity;
            for (int i = 0; i < _spans.Length; i++)
            {
                if (_spans[i].BottomY < LowestY) LowestY = _spans[i].BottomY;
                if (_spans[i].TopY > HighestY) HighestY = _spans[i].TopY;
            }
            // Without this an empty map would report +inf and -inf bounds.
            if (_spans.Length == 0) { LowestY = 0; HighestY = 0; }
        }

        /// <summary>The grid's far edges.</summary>
        public float MaxX => OriginX + Columns * CellSize;
        public float MaxZ => OriginZ + Rows * CellSize;

        public int SpanCount => _spans.Length;

        // ---- columns ---------------------------------------------------------------------

        /// <summary>Which column a world position is in, or -1 if it is outside the grid.</summary>
        public int ColumnAt(float x, float z)
        {
            // Floor rather than truncation, so a point just left of the origin goes to -1 and not
            // 0.
            int cx = (int)MathF.Floor((x - OriginX) / CellSize);
            int cz = (int)MathF.Floor((z - OriginZ) / CellSize);
            return cx < 0 || cx >= Columns || cz < 0 || cz >= Rows ? -1 : cz * Columns + cx;
        }

        /// <summary>Index range into <see cref="GetSpan"/> for a column.</summary>
        public int SpanStart(int column) => _columnStart[column];
        /// <summary>
        /// End is exclusive: a column with no spans has start equal to end.
        /// </summary>
        public int SpanEnd(int column) => _columnStart[column + 1]; // exclusive

        public SolidSpan GetSpan(int index) => _spans[index];

        /// <summary>
        /// The highest surface at or below <paramref name="ceiling"/> in a column, or
        /// negative infinity if there is none, which means no floor to stand on.
        /// </summary>
        public float SurfaceAt(float x, float z, float ceiling)
        {
            int c = ColumnAt(x, z);
            if (c < 0) return float.NegativeInfinity;

            float best = float.NegativeInfinity;
            for (int i = _columnStart[c]; i < _columnStart[c + 1]; i++)
            {
                float top = _spans[i].TopY;
                // All of the column's spans are scanned, so the result does not depend on their
                // order.
                if (top <= ceiling && top > best) best = top;
            }
            return best;
        }

        /// <summary>
        /// The lowest underside at or above <paramref name="floor"/> in a column, or positive infinity
        /// if the column is open to the sky above that floor.
        /// </summary>
        public float UndersideAt(float x, float z, float floor)
        {
            int c = ColumnAt(x, z);
            if (c < 0) return float.PositiveInfinity;

            float best = float.PositiveInfinity;
            for (int i = _columnStart[c]; i < _columnStart[c + 1]; i++)
            {
                float bottom = _spans[i].BottomY;
                // A span whose bottom is exactly at the floor counts as the underside.
                if (bottom >= floor && bottom < best) best = bottom;
            }
            return best;
        }

        /// <summary>
        /// A copy keeping only each column's lowest span, and only where it starts no more than
        /// <paramref name="tolerance"/> above the map's lowest point.
        /// </summary>
        public SpanMap KeepGrounded(float tolerance)
        {
            // Tolerance is added to LowestY, the whole map's lowest span bottom, not to each
            // column's own lowest.
            float limit = LowestY + tolerance;
            var starts = new int[Columns * Rows + 1];
            var kept = new List<SolidSpan>();
            for (int c = 0; c < Columns * Rows; c++)
            {
                starts[c] = kept.Count;
                int first = _columnStart[c];
                // The first span in a column is its lowest because columns are sorted bottom to
                // top.
                if (first < _columnStart[c + 1] && _spans[first].BottomY <= limit)
                    kept.Add(_spans[first]);
            }
            starts[Columns * Rows] = kept.Count;
            return new SpanMap(OriginX, OriginZ, CellSize, Columns, Rows, starts, kept.ToArray());
        }

        public bool IsSolidAt(float x, float y, float z)
        {
            int c = ColumnAt(x, z);
            if (c < 0) return false;
            for (int i = _columnStart[c]; i < _columnStart[c + 1]; i++)
                if (y >= _spans[i].BottomY && y <= _spans[i].TopY) return true;
            return false;
        }

        // ---- building ------------------------------------------------------------------

        /// <summary>
        /// A map from triangles already transformed to world space.
        /// </summary>
        /// <param name="indices">Triangle list, three indices per triangle.</param>
        public static SpanMap Build(IReadOnlyList<Vector3> vertices, IReadOnlyList<int> indices, float cellSize)
        {
            var crossings = Rasterise(vertices, indices, cellSize, out float originX, out float originZ,
                out int columns, out int rows, out float minY);

            // Empty or null-free geometry with no triangle yields a zero-by-zero map with one
            // start entry.
            if (crossings == null) return Empty(cellSize);

            var starts = new int[columns * rows + 1];
            var spans = new List<SolidSpan>();

            for (int col = 0; col < crossings.Length; col++)
            {
                starts[col] = spans.Count;
                var hits = crossings[col];
                // One crossing cannot bound a solid, so such columns are left empty.
                if (hits == null || hits.Count < 2) continue;

                SortByHeight(hits);

                // Bottom, top, bottom, top, in order; an odd crossing left over at the top is dropped.
                int pairs = hits.Count / 2;
                // Beyond MaxSpansPerColumn pairs, higher solids are dropped; the cap counts pairs,
                // not spans kept.
                for (int i = 0; i < pairs && i < MaxSpansPerColumn; i++)
                {
                    float floor = hits[i * 2].Y;
                    float ceiling = hits[i * 2 + 1].Y;
                    // A zero-height pair, such as two faces meeting at one height, adds no span.
                    if (ceiling > floor) spans.Add(new SolidSpan(floor, ceiling));
                }
            }

            starts[columns * rows] = spans.Count;
            return new SpanMap(originX, originZ, cellSize, columns, rows, starts, spans.ToArray());
        }

        /// <summary>
        /// A map that reads solids from the faces' orientation rather than from crossing pairs.
        ///
        /// An upward-facing crossing opens a solid and the matching downward-facing one closes it.
        /// A column whose lowest crossing faces down is solid from the geometry's lowest point up to it.
        /// </summary>
        public static SpanMap BuildCave(IReadOnlyList<Vector3> vertices, IReadOnlyList<int> indices, float cellSize)
        {
            var crossings = Rasterise(vertices, indices, cellSize, out float originX, out float originZ,
                out int columns, out int rows, out float minY);

            if (crossings == null) return Empty(cellSize);

            var starts = new int[columns * rows + 1];
            var spans = new List<SolidSpan>();

            for (int col = 0; col < crossings.Length; col++)
            {
                starts[col] = spans.Count;
                var hits = crossings[col];
                // Unlike Build, a single crossing still counts here, because it can open or close
                // a solid.
                if (hits == null || hits.Count == 0) continue;

                SortByHeight(hits);

                // Struck first by a downward face: solid from the lowest point of the geometry up to it.
                int first = 0, lead = 0;
                if (!hits[0].FacesUp)
                {
                    float head = hits[0].Y;
                    // Nothing is added when that face sits at the geometry's lowest point.
                    if (head > minY) { spans.Add(new SolidSpan(minY, head)); lead = 1; }
                    first = 1;
                }

                int open = 0;
                float above = 0;
                int made = 0;
                // open counts nested up-facing surfaces, so overlapping shells join into one span
                // from the first opening to the last closing.
                for (int i = first; i < hits.Count && made + lead < MaxSpansPerColumn; i++)
                {
                    if (hits[i].FacesUp)
                    {
                        // Only the outermost opening sets the span's bottom.
                        if (open++ == 0) above = hits[i].Y;
                    }
                    else if (open > 0 && --open == 0 && hits[i].Y > above)
                    {
                        spans.Add(new SolidSpan(above, hits[i].Y));
                        made++;
                    }
                }

                // Still open at the end with nothing closed: solid from there upward without limit.
                if (open > 0 && made == 0) spans.Add(new SolidSpan(above, float.PositiveInfinity));
            }

            starts[columns * rows] = spans.Count;
            return new SpanMap(originX, originZ, cellSize, columns, rows, starts, spans.ToArray());
        }

        /// <summary>
        /// Several maps as one, over the union of their footprints, at their common cell size.
        /// Every cell takes its spans from the maps that contain it, merged where they touch or overlap.
        /// </summary>
        public static SpanMap Union(IReadOnlyList<SpanMap> maps)
        {
            if (maps == null) throw new ArgumentNullException(nameof(maps));
            if (maps.Count == 0) throw new ArgumentException("A union needs at least one map.", nameof(maps));
            // A single map is returned itself, not a copy.
            if (maps.Count == 1) return maps[0];

            float cell = maps[0].CellSize;
            float minX = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxZ = float.NegativeInfinity;

            foreach (var m in maps)
            {
                // Cell sizes must match exactly, since cells are joined by index and not
                // resampled.
                if (m.CellSize != cell)
                    throw new ArgumentException($"Cannot union a map at a cell of {m.CellSize} with one at {cell}.", nameof(maps));
                if (m.OriginX < minX) minX = m.OriginX;
                if (m.OriginZ < minZ) minZ = m.OriginZ;
                if (m.MaxX > maxX) maxX = m.MaxX;
                if (m.MaxZ > maxZ) maxZ = m.MaxZ;
            }

            // Rounding absorbs float error; a width of 2.9999 over cell 1 gives 3 columns.
            int columns = Math.Max(1, (int)MathF.Round((maxX - minX) / cell));
            int rows = Math.Max(1, (int)MathF.Round((maxZ - minZ) / cell));

            // Offset of each map's column 0 in the united grid's columns, rounded to the nearest cell.
            var offsetX = new int[maps.Count];
            var offsetZ = new int[maps.Count];
            for (int i = 0; i < maps.Count; i++)
            {
                // Origins off the common grid are snapped to the nearest cell, shifting that map
                // by up to half a cell.
                offsetX[i] = (int)MathF.Round((maps[i].OriginX - minX) / cell);
                offsetZ[i] = (int)MathF.Round((maps[i].OriginZ - minZ) / cell);
            }

            var starts = new int[columns * rows + 1];
            var spans = new List<SolidSpan>();
            var gathered = new List<SolidSpan>();

            for (int cz = 0; cz < rows; cz++)
            {
                for (int cx = 0; cx < columns; cx++)
                {
                    starts[cz * columns + cx] = spans.Count;
                    gathered.Clear();

                    for (int i = 0; i < maps.Count; i++)
                    {
                        int tx = cx - offsetX[i];
                        int tz = cz - offsetZ[i];
                        if (tx < 0 || tz < 0 || tx >= maps[i].Columns || tz >= maps[i].Rows) continue;

                        int column = tz * maps[i].Columns + tx;
                        for (int s = maps[i].SpanStart(column); s < maps[i].SpanEnd(column); s++)
                            gathered.Add(maps[i].GetSpan(s));
                    }

                    if (gathered.Count == 0) continue;

                    // Bottom to top, merging what touches or overlaps.
                    gathered.Sort(static (a, b) => a.BottomY.CompareTo(b.BottomY));
                    float bottom = gathered[0].BottomY;
                    float top = gathered[0].TopY;
                    int made = 0;
                    for (int i = 1; i < gathered.Count; i++)
                    {
                        // Touching counts as overlap, so spans 0-1 and 1-2 merge into 0-2.
                        if (gathered[i].BottomY <= top)
                        {
                            if (gathered[i].TopY > top) top = gathered[i].TopY;
                            continue;
                        }
                        // Spans past the cap are dropped from the top, while merging still goes
                        // on.
                        if (made < MaxSpansPerColumn) { spans.Add(new SolidSpan(bottom, top)); made++; }
                        bottom = gathered[i].BottomY;
                        top = gathered[i].TopY;
                    }
                    if (made < MaxSpansPerColumn) spans.Add(new SolidSpan(bottom, top));
                }
            }

            starts[columns * rows] = spans.Count;
            return new SpanMap(minX, minZ, cell, columns, rows, starts, spans.ToArray());
        }

        /// <summary>
        /// A copy of this map in which spans reaching up without limit are cut off at the terrain,
        /// except over cells the supplied test marks open above.
        /// </summary>
        public SpanMap CapOpenColumns(Heightmap terrain, Func<float, float, bool> isOpenAbove)
        {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (isOpenAbove == null) throw new ArgumentNullException(nameof(isOpenAbove));

            var starts = new int[Columns * Rows + 1];
            var spans = new List<SolidSpan>(_spans.Length);

            for (int c = 0; c < Columns * Rows; c++)
            {
                starts[c] = spans.Count;
                for (int i = _columnStart[c]; i < _columnStart[c + 1]; i++)
                {
                    float floor = _spans[i].BottomY, top = _spans[i].TopY;
                    if (!float.IsPositiveInfinity(top))
                    {
                        spans.Add(new SolidSpan(floor, top));
                        continue;
                    }

                    // Cell centre: column c sits at c % Columns, row at c / Columns.
                    float x = OriginX + ((c % Columns) + 0.5f) * CellSize;
                    float z = OriginZ + ((c / Columns) + 0.5f) * CellSize;
                    // The test is asked once per unbounded span, at the cell centre.
                    if (isOpenAbove(x, z))
                    {
                        spans.Add(new SolidSpan(floor, float.PositiveInfinity));
                        continue;
                    }

                    // Capped at the ground; dropped where the ground is not above the span's floor.
                    float ground = terrain.SampleHeight(x, z);
                    // Where the ground is at or below the floor the span vanishes rather than
                    // turning inverted.
                    if (ground > floor) spans.Add(new SolidSpan(floor, ground));
                }
            }

            starts[Columns * Rows] = spans.Count;
            return new SpanMap(OriginX, OriginZ, CellSize, Columns, Rows, starts, spans.ToArray());
        }

        /// <summary>Whether two maps' footprints share any ground, ignoring height.</summary>
        public bool Overlaps(SpanMap other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            // Inclusive bounds, so maps that only share an edge count as overlapping.
            return OriginX <= other.MaxX && other.OriginX <= MaxX
                && OriginZ <= other.MaxZ && other.OriginZ <= MaxZ;
        }

        static SpanMap Empty(float cellSize) =>
            new(0, 0, cellSize, 0, 0, new[] { 0 }, Array.Empty<SolidSpan>());

        static void SortByHeight(List<Crossing> hits) =>
            hits.Sort(static (a, b) => a.Y.CompareTo(b.Y));

        /// <summary>
        /// Scan-converts triangles into per-column lists of horizontal crossings. Returns
        /// null for empty geometry. The grid is expanded to a whole cell.
        /// </summary>
        static List<Crossing>[] Rasterise(
            IReadOnlyList<Vector3> vertices, IReadOnlyList<int> indices, float cellSize,
            out float originX, out float originZ, out int columns, out int rows, out float minY)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            if (indices == null) throw new ArgumentNullException(nameof(indices));
            // A zero or negative cell would make the grid size infinite or negative.
            if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));

            originX = originZ = 0f;
            columns = rows = 0;
            minY = 0f;

            // Fewer than three indices is not one triangle.
            if (vertices.Count == 0 || indices.Count < 3) return null;

            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
            minY = float.PositiveInfinity;

            for (int i = 0; i < vertices.Count; ++i)
            {
                var v = vertices[i];
                if (v.X < minX) minX = v.X;
                if (v.X > maxX) maxX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.Z < minZ) minZ = v.Z;
                if (v.Z > maxZ) maxZ = v.Z;
            }

            // The origin snaps down to a multiple of cellSize, so maps built at one cell size
            // share a lattice.
            originX = MathF.Floor(minX / cellSize) * cellSize;
            originZ = MathF.Floor(minZ / cellSize) * cellSize;
            // One extra column makes room for a maximum that falls exactly on a cell boundary.
            columns = Math.Max(1, (int)MathF.Ceiling((maxX - originX) / cellSize) + 1);
            rows = Math.Max(1, (int)MathF.Ceiling((maxZ - originZ) / cellSize) + 1);

            var crossings = new List<Crossing>[columns * rows];

            // Trailing indices that do not make a whole triangle are ignored.
            for (int t = 0; t + 2 < indices.Count; t += 3)
            {
                Vector3 a = vertices[indices[t]];
                Vector3 b = vertices[indices[t + 1]];
                Vector3 c = vertices[indices[t + 2]];

                float tMinX = MathF.Min(a.X, MathF.Min(b.X, c.X));
                float tMaxX = MathF.Max(a.X, MathF.Max(b.X, c.X));
                float tMinZ = MathF.Min(a.Z, MathF.Min(b.Z, c.Z));
                float tMaxZ = MathF.Max(a.Z, MathF.Max(b.Z, c.Z));

                // Clamping guards against float error just beyond the grid.
                int cMinX = Clamp((int)MathF.Floor((tMinX - originX) / cellSize), 0, columns - 1);
                int cMaxX = Clamp((int)MathF.Floor((tMaxX - originX) / cellSize), 0, columns - 1);
                int cMinZ = Clamp((int)MathF.Floor((tMinZ - originZ) / cellSize), 0, rows - 1);
                int cMaxZ = Clamp((int)MathF.Floor((tMaxZ - originZ) / cellSize), 0, rows - 1);

                for (int cz = cMinZ; cz <= cMaxZ; ++cz)
                {
                    // Each column is sampled only at its centre; a triangle that misses every
                    // centre adds nothing.
                    float worldZ = originZ + (cz + 0.5f) * cellSize;
                    for (int cx = cMinX; cx <= cMaxX; ++cx)
                    {
                        float worldX = originX + (cx + 0.5f) * cellSize;

                        if (!TryHeightAt(a, b, c, worldX, worldZ, out float height, out bool facesUp))
                            continue;

                        int col = cz * columns + cx;
                        (crossings[col] ??= new List<Crossing>()).Add(new Crossing(height, facesUp));
                    }
                }
            }

            return crossings;
        }

        /// <summary>
        /// Barycentric height of the surface exactly over a world position, or false when the
        /// position is outside the triangle or the triangle is edge-on from above.
        /// </summary>
        static bool TryHeightAt(Vector3 a, Vector3 b, Vector3 c, float x, float z,
            out float height, out bool facesUp)
        {
            height = 0;

            // Twice the signed XZ area; its sign gives the winding seen from above, which is read
            // as facing.
            float denom = (b.X - a.X) * (c.Z - a.Z) - (c.X - a.X) * (b.Z - a.Z);
            facesUp = denom < 0;
            // Near-zero area means a vertical triangle, with no single height over a point.
            if (denom > -1e-12f && denom < 1e-12f) return false;

            // Swapping b and c makes the winding positive so the edge tests below share one sign.
            if (denom < 0) { var t = b; b = c; c = t; denom = -denom; }

            float edgeB = EdgeAt(a, b, x, z);
            float edgeC = EdgeAt(b, c, x, z);
            float edgeA = EdgeAt(c, a, x, z);

            // A point on a shared edge is claimed by exactly one of the triangles beside it.
            if (!Claims(edgeB, a, b) || !Claims(edgeC, b, c) || !Claims(edgeA, c, a))
                return false;

            // Barycentric weights: each vertex height is weighted by the edge across from it, and
            // the weights sum to denom.
            float y = (a.Y * edgeC + b.Y * edgeA + c.Y * edgeB) / denom;

            height = y;
            return true;
        }

        static float EdgeAt(Vector3 p, Vector3 q, float x, float z) =>
            (q.X - p.X) * (z - p.Z) - (q.Z - p.Z) * (x - p.X);

        // Inside an edge always claims; on it, only a leftward horizontal edge or one running toward +z does.
        static bool Claims(float edge, Vector3 from, Vector3 to)
        {
            if (edge > 0) return true;
            if (edge < 0) return false;

            // Despite its name, this is a horizontal edge (same z) running toward -x.
            bool zeroLength = from.Z == to.Z && to.X < from.X;
            bool forward = to.Z > from.Z;
            return zeroLength || forward;
        }

        static int Clamp(int value, int low, int high) =>
            value < low ? low : (value > high ? high : value);

        readonly struct Crossing
        {
            public readonly float Y;
            public readonly bool FacesUp;
            public Crossing(float y, bool facesUp) { Y = y; FacesUp = facesUp; }
        }
    }
}
