using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// One solid run within a column: the heights its floor and ceiling sit between.
    /// </summary>
    public readonly struct SolidSpan
    {
        /// <summary>
        /// A built span always has BottomY below TopY; BuildCave can leave TopY at positive
        /// infinity.
        /// </summary>
        public readonly float BottomY;
        public readonly float TopY;

        public SolidSpan(float bottomY, float topY)
        {
            BottomY = bottomY;
            TopY = topY;
        }

        /// <summary>How tall it is, which is what decides whether someone fits.</summary>
        public float Height => TopY - BottomY;
    }
}
