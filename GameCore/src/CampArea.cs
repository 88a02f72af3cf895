using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// A camp's footprint: one or more boxes and cylinders, any of which can make a player "at" the camp.
    /// </summary>
    public sealed class CampArea
    {
        readonly CollisionVolume[] _shapes;

        public CampArea(CollisionVolume[] shapes) : this(shapes, CampChestSpot.None) { }

        public CampArea(CollisionVolume[] shapes, CampChestSpot chest)
        {
            Chest = chest;
            // A camp with no shapes would leave FlatDistanceOutside at float.MaxValue and
            // GetFootprintSquare dividing by zero.
            if (shapes == null || shapes.Length == 0)
            {
                throw new ArgumentException("A camp needs at least one shape to be anywhere.", nameof(shapes));
            }

            for (int i = 0; i < shapes.Length; i++)
            {
                // DistanceOutside handles only boxes and cylinders; any other shape would be
                // measured as a box.
                if (shapes[i].Shape != VolumeShape.Box && shapes[i].Shape != VolumeShape.Cylinder)
                {
                    throw new ArgumentException(
                        $"A camp's shape {i} is a {shapes[i].Shape}; a camp is made of boxes and cylinders.", nameof(shapes));
                }
            }

            // The array is copied, so a caller changing its own array afterwards does not move the
            // camp.
            _shapes = (CollisionVolume[])shapes.Clone();
        }
        /// <summary>How many shapes make up the camp.</summary>
        public int ShapeCount => _shapes.Length;

        /// <summary>Shape <paramref name="index"/> of the camp.</summary>
        public CollisionVolume GetShape(int index) => _shapes[index];

        public CampChestSpot Chest { get; }

        /// <summary>
        /// Whether a position is close enough to the camp to count as <i>at</i> it: its distance from the footprint is within 12 units.
        /// </summary>
        public bool IsAt(float x, float z) => FlatDistanceOutside(x, z) <= 12f;

        /// <summary>
        /// Whether a position is <b>on</b> the camp — inside ANY of its shapes. The boundary counts as inside.
        /// </summary>
        public bool Contains(float x, float z)
        {
            for (int i = 0; i < _shapes.Length; i++)
            {
                if (_shapes[i].ContainsPoint(x, z)) return true;
            }

            return false;
        }

        /// <summary>
        /// How far a position is from the camp's footprint, on the flat plane: 0 on it, otherwise the nearest approach.
        /// </summary>
        public float FlatDistanceOutside(float x, float z)
        {
            float nearest = float.MaxValue;
            for (int i = 0; i < _shapes.Length; i++)
            {
                float distance = DistanceOutside(in _shapes[i], x, z);
                // Returns at the first shape that contains the point; a distance of 0, meaning on
                // the boundary, counts as inside.
                if (distance <= 0f) return 0f;       // inside a shape — on the camp
                if (distance < nearest) nearest = distance;
            }
            return nearest;
        }

        /// <summary>A square that covers the whole footprint — for drawing it.</summary>
        public void GetFootprintSquare(out Vector3 centre, out float halfExtent)
        {
            // North is the smaller Z and south the larger Z.
            float west = float.MaxValue, east = float.MinValue, north = float.MaxValue, south = float.MinValue;
            float height = 0f;
            for (int i = 0; i < _shapes.Length; i++)
            {
                // WHERE each shape extends, not only how wide it is.
                CollisionVolume shape = _shapes[i];
                // A square of FootprintRadius around each centre bounds the shape, whatever its
                // rotation.
                float reach = shape.FootprintRadius;
                west = MathF.Min(west, shape.Center.X - reach);
                east = MathF.Max(east, shape.Center.X + reach);
                north = MathF.Min(north, shape.Center.Z - reach);
                south = MathF.Max(south, shape.Center.Z + reach);
                height += shape.Center.Y;
            }
            // The height is the average of the shape centres' Y, not their extent.
            centre = new Vector3((west + east) * 0.5f, height / _shapes.Length, (north + south) * 0.5f);
            // The larger of the two spans is used, so the square covers both. For example, X from
            // -2 to 6 and Z from 0 to 4 gives a half-extent of 4 around (2, 2).
            halfExtent = MathF.Max(east - west, south - north) * 0.5f;
        }

        static float DistanceOutside(in CollisionVolume shape, float x, float z)
        {
            float dx = x - shape.Center.X;
            float dz = z - shape.Center.Z;
            if (shape.Shape == VolumeShape.Cylinder)
            {
                // For a cylinder HalfX is the radius. For example, a point 5 away from a cylinder
                // of HalfX 3 is 2 outside it.
                return MathF.Max(0f, MathF.Sqrt(dx * dx + dz * dz) - shape.HalfX);
            }

            // Boxes are measured in their own axes, so a rotated box is handled.
            shape.ToLocal(dx, dz, out float alongX, out float alongZ);
            float beyondX = MathF.Max(0f, MathF.Abs(alongX) - shape.HalfX);
            float beyondZ = MathF.Max(0f, MathF.Abs(alongZ) - shape.HalfZ);
            // Off a corner the distance is the diagonal. For example, 3 beyond on X and 4 beyond
            // on Z is 5.
            return MathF.Sqrt(beyondX * beyondX + beyondZ * beyondZ);
        }
    }

    /// <summary>Where a camp holds its chest: a definition id and a spot.</summary>
    public readonly struct CampChestSpot
    {
        /// <summary><see cref="EntityDef"/> id, <c>0</c> for none.</summary>
        public int DefId { get; }
        public System.Numerics.Vector3 Position { get; }
        /// <summary>Facing.</summary>
        public ushort Yaw { get; }

        /// <summary>No chest at this camp.</summary>
        public bool IsNone => DefId == 0;

        public CampChestSpot(int defId, System.Numerics.Vector3 position, ushort yaw)
        {
            // A negative id is clamped to 0, which means no chest.
            DefId = defId < 0 ? 0 : defId;
            Position = position;
            Yaw = yaw;
        }

        public static readonly CampChestSpot None = default;
    }

    /// <summary>
    /// The declared <see cref="CampArea"/>s, numbered from 1.
    /// </summary>
    public sealed class CampSet
    {
        readonly CampArea[] _camps;

        public CampSet(CampArea[] camps) => _camps = camps ?? Array.Empty<CampArea>();

        /// <summary>How many camps are declared.</summary>
        public int Count => _camps.Length;

        /// <summary>The <paramref name="index"/>th camp.</summary>
        public CampArea At(int index) => _camps[index];

        /// <summary>The camp numbered <paramref name="camp"/> (1-based), or <c>null</c> for none.</summary>
        public CampArea OfNumber(int camp) => camp >= 1 && camp <= _camps.Length ? _camps[camp - 1] : null;

        /// <summary>No camps at all.</summary>
        public static readonly CampSet Empty = new CampSet(Array.Empty<CampArea>());
    }
}
