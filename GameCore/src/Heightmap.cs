using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Height over the landscape, sampled on a regular grid.
    /// </summary>
    public sealed class Heightmap
    {
        /// <summary>
        /// OriginX and OriginZ are the world position of sample (0, 0); samples are CellSize apart,
        /// so the grid covers (Width - 1) * CellSize along x.
        /// </summary>
        public readonly float OriginX, OriginZ, CellSize;
        public readonly int Width, Depth;
        readonly float[] _heights;

        public Heightmap(float originX, float originZ, float cellSize, int width, int depth, float[] heights)
        {
            if (width < 1 || depth < 1) throw new ArgumentOutOfRangeException(nameof(width), "Heightmap needs at least one sample.");
            if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be positive.");
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            // Samples are stored row by row, z outer and x inner, so index z * Width + x; a 3x2
            // grid needs exactly 6 heights.
            if (heights.Length != width * depth) throw new ArgumentException(
                $"Expected {width * depth} heights for a {width}x{depth} grid, got {heights.Length}.", nameof(heights));

            OriginX = originX; OriginZ = originZ; CellSize = cellSize;
            // The array is kept as given, not copied, so later writes by the caller show through
            // here.
            Width = width; Depth = depth; _heights = heights;
        }

        /// <summary>A field that says the same height everywhere.</summary>
        public static Heightmap Flat(float height) =>
            new(originX: 0, originZ: 0, cellSize: 1, width: 1, depth: 1, heights: new[] { height });

        /// <summary>The sample at a grid point.</summary>
        public float GetHeight(int x, int z) => _heights[z * Width + x];

        /// <summary>A copy of the samples, row by row.</summary>
        public float[] ToArray() => (float[])_heights.Clone();

        /// <summary>The ground under a world point, bilinearly interpolated.</summary>
        public float SampleHeight(float x, float z)
        {
            // Grid coordinates in cells: with origin 10 and cell size 2, x = 15 gives gx = 2.5.
            float gx = (x - OriginX) / CellSize;
            float gz = (z - OriginZ) / CellSize;

            int x0 = CellIndex(gx, Width, out float tx);
            int z0 = CellIndex(gz, Depth, out float tz);
            // On the last row or column the neighbour is the sample itself, so there is no read
            // past the edge.
            int x1 = x0 + 1 < Width ? x0 + 1 : x0;
            int z1 = z0 + 1 < Depth ? z0 + 1 : z0;

            float a = _heights[z0 * Width + x0];
            float b = _heights[z0 * Width + x1];
            float c = _heights[z1 * Width + x0];
            float d = _heights[z1 * Width + x1];

            // Blend along x on both rows, then along z between them; with a = 0, b = 4 and tx =
            // 0.25, top is 1.
            float top = a + (b - a) * tx;
            float bottom = c + (d - c) * tx;
            return top + (bottom - top) * tz;
        }

        /// <summary>
        /// How steep the ground is at a point, as the rate of change of height along x and z
        /// in world units.
        /// </summary>
        public Vector2 GradientAt(float x, float z)
        {
            float gx = (x - OriginX) / CellSize;
            float gz = (z - OriginZ) / CellSize;

            int x0 = CellIndex(gx, Width, out float tx);
            int z0 = CellIndex(gz, Depth, out float tz);
            int x1 = x0 + 1 < Width ? x0 + 1 : x0;
            int z1 = z0 + 1 < Depth ? z0 + 1 : z0;

            float h00 = _heights[z0 * Width + x0];
            float h10 = _heights[z0 * Width + x1];
            float h01 = _heights[z1 * Width + x0];
            float h11 = _heights[z1 * Width + x1];

            // The interpolation's own derivative, of the same form as SampleHeight.
            float dx = h10 - h00 + (h00 - h10 - h01 + h11) * tz;
            // Both terms share the cross term h00 - h10 - h01 + h11, which is zero on a planar
            // cell, leaving a constant slope.
            float dz = h01 - h00 + (h00 - h10 - h01 + h11) * tx;

            // Before the grid's origin the ground is held flat, so there is no slope there.
            if (gx < 0) dx = 0;
            // Past the far edge CellIndex already sets t to 0 and repeats the edge sample, so the
            // slope there comes out as zero too.
            if (gz < 0) dz = 0;

            // Dividing by CellSize turns change per cell into change per world unit.
            return new Vector2(dx / CellSize, dz / CellSize);
        }

        // Clamps to the edge like everything else here.
        static int CellIndex(float f, int count, out float t)
        {
            // Before the first sample, or on a single-sample axis, the edge value is used with no
            // blend.
            if (f <= 0 || count == 1) { t = 0; return 0; }
            // At or past the last sample the index is count - 1 with t 0, so index + 1 is never
            // needed.
            if (f >= count - 1) { t = 0; return count - 1; }

            // For f strictly between 0 and count - 1, floor gives a cell whose next sample exists,
            // and t lies in [0, 1).
            int i = (int)MathF.Floor(f);
            t = f - i;
            return i;
        }
    }
}
