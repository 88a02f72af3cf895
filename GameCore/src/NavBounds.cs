using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// The square a creature's path search keeps to: a centre ± a half extent on X and Z.
/// </summary>
public readonly struct NavBounds
{
    private readonly Vector3 _centre;
    private readonly float _halfExtent;

    public NavBounds(Vector3 centre, float halfExtent)
    {
        _centre = centre;
        _halfExtent = halfExtent;
    }

    public bool Contains(float x, float z) =>
        MathF.Abs(x - _centre.X) <= _halfExtent && MathF.Abs(z - _centre.Z) <= _halfExtent;
}
