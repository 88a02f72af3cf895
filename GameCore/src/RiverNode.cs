using System;

namespace GameCore
{
    /// <summary>
    /// One point along a river.
    /// </summary>
    public struct RiverNode
    {
        /// <summary>World position.</summary>
        public float X, Z;
        /// <summary>The water's surface height here, in world units.</summary>
        public float SurfaceY;
        /// <summary>Half the channel's width here, in world units.</summary>
        public float HalfWidth;

        /// <summary>
        /// Values are stored as given; IsValid is the check.
        /// </summary>
        public RiverNode(float x, float z, float surfaceY, float halfWidth)
        {
            X = x; Z = z; SurfaceY = surfaceY; HalfWidth = halfWidth;
        }

        /// <summary>Whether the position and surface are finite and the width positive and finite.</summary>
        public bool IsValid =>
            !float.IsNaN(X) && !float.IsInfinity(X)
            && !float.IsNaN(Z) && !float.IsInfinity(Z)
            && !float.IsNaN(SurfaceY) && !float.IsInfinity(SurfaceY)
            && HalfWidth > 0 && !float.IsInfinity(HalfWidth);

        /// <summary>
        /// One decimal for position and width, two for surface height, as in "(3.0, 4.0) at y=1.25,
        /// ±2.0".
        /// </summary>
        public override string ToString() =>
            $"({X:0.0}, {Z:0.0}) at y={SurfaceY:0.00}, ±{HalfWidth:0.0}";
    }
}
