using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// The square a creature's path search keeps to: <see cref="Centre"/> ± <see cref="HalfExtent"/> on X and Z.
/// </summary>
public readonly struct NavBounds
{
    public readonly Vector3 Centre;
    public readonly float HalfExtent;

    public NavBounds(Vector3 centre, float halfExtent)
    {
        Centre = centre;
        HalfExtent = halfExtent;
    }

    public bool Contains(float x, float z) =>
        MathF.Abs(x - Centre.X) <= HalfExtent && MathF.Abs(z - Centre.Z) <= HalfExtent;
}
