using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// One placement of a shared <see cref="SpanMap"/>. The pathability grid stores each
    /// distinct obstacle shape once, with a local origin and one scale; a repeated prop, tree, wall,
    /// or scene is represented by lightweight instances that reference that map.
    /// </summary>
    public readonly struct SpanInstance
    {
        /// <summary>
        /// Map is an index into a collection of shared maps held elsewhere.
        /// </summary>
        public readonly int Map;
        public readonly Vector3 Position;
        public readonly float YawRadians;
        /// <summary>
        /// Each axis scales separately, and a component may be zero or negative.
        /// </summary>
        public readonly Vector3 Scale;

        public SpanInstance(int map, Vector3 position, float yawRadians, Vector3 scale)
        {
            Map = map;
            Position = position;
            YawRadians = yawRadians;
            Scale = scale;
        }

        /// <summary>A height in the map's own space as a world height.</summary>
        public float ToWorldY(float localY) => localY * Scale.Y + Position.Y;

        /// <summary>
        /// A zero vertical scale flattens the map, so every world height maps to local 0 instead of
        /// dividing by zero.
        /// </summary>
        public float ToLocalY(float worldY) =>
            Scale.Y == 0 ? 0 : (worldY - Position.Y) / Scale.Y;

        /// <summary>Inverse XZ rotation then anisotropic scale. A zero axis maps to zero.</summary>
        public void ToLocalXZ(float worldX, float worldZ, out float localX, out float localZ)
        {
            float dx = worldX - Position.X;
            float dz = worldZ - Position.Z;
            float sin = MathF.Sin(YawRadians), cos = MathF.Cos(YawRadians);
            // Rotates by the yaw, undoing the rotation in ToWorldXZ; at yaw 0 rx = dx and rz = dz.
            float rx = dx * cos - dz * sin, rz = dx * sin + dz * cos;
            localX = Scale.X == 0 ? 0 : rx / Scale.X;
            localZ = Scale.Z == 0 ? 0 : rz / Scale.Z;
        }

        /// <summary>Forward scale then XZ rotation before Position.</summary>
        public void ToWorldXZ(float localX, float localZ, out float worldX, out float worldZ)
        {
            float sx = localX * Scale.X;
            float sz = localZ * Scale.Z;
            float sin = MathF.Sin(YawRadians), cos = MathF.Cos(YawRadians);
            // With yaw pi/2, local (1, 0) at unit scale lands one unit along x and one unit toward
            // -z, so world = Position + (1, -1) in x and z.
            worldX = Position.X + sx * cos + sz * sin;
            worldZ = Position.Z - sx * sin + sz * cos;
        }

        /// <summary>Vertical interval from the source map and this instance's vertical scale and position.</summary>
        public void WorldHeights(SpanMap map, out float bottomY, out float topY)
        {
            bottomY = ToWorldY(map.LowestY);
            // With a negative Scale.Y, bottomY comes out above topY.
            topY = ToWorldY(map.HighestY);
        }

        /// <summary>
        /// Conservative world center and radius for broad-phase use. The map's own XZ centre is
        /// carried through the placement; the radius covers the scaled X and Z extent under rotation.
        /// </summary>
        public void WorldFootprint(SpanMap map, out float centreX, out float centreZ, out float radius)
        {
            float ox = (map.OriginX + map.MaxX) * 0.5f;
            float oz = (map.OriginZ + map.MaxZ) * 0.5f;
            ToWorldXZ(ox, oz, out centreX, out centreZ);
            float hx = ((map.MaxX - map.OriginX) * 0.5f) * MathF.Abs(Scale.X);
            float hz = ((map.MaxZ - map.OriginZ) * 0.5f) * MathF.Abs(Scale.Z);
            // The half-diagonal of the scaled box reaches every corner at any yaw; a 2 by 2 map at
            // unit scale gives radius sqrt(2).
            radius = MathF.Sqrt(hx * hx + hz * hz);
        }
    }
}
