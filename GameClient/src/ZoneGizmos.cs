using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The lines a zone's two radii draw in the scene view — shared, because a circle is the same figure whatever the
    /// zone means by it, and the two ranges deliberately look alike: an ambient zone's drawn outer edge is where its
    /// sound starts being heard, exactly as a music zone's is.
    /// </summary>
    internal static class ZoneGizmos
    {
        public static void DrawCircle(Vector3 center, float radius, int segments = 48)
        {
            // Zero or negative radii draw nothing; the zone classes pass radii already clamped to
            // zero or above.
            if (radius <= 0f) return;

            var previous = center + new Vector3(radius, 0f, 0f);

            for (var index = 1; index <= segments; index++)
            {
                // The loop ends at index == segments, theta 2π, which lands back on the starting
                // point and closes the circle.
                var theta = index / (float)segments * Mathf.PI * 2f;
                var next = center + new Vector3(Mathf.Cos(theta) * radius, 0f, Mathf.Sin(theta) * radius);

                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
