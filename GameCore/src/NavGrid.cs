using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// The grid creatures find their way on: square cells of <see cref="CellSize"/> over X/Z, each
/// standing on whatever floor the collision puts under it, judged by the rules Movement walks by.
/// </summary>
public static class NavGrid
{
    /// <summary>Side of one cell, in world units; finer than the 0.4 a creature covers in a tick at full speed.</summary>
    public const float CellSize = 0.5f;

    /// <summary>The cell holding a world X or Z.</summary>
    public static int CellOf(float coordinate) => (int)MathF.Floor(coordinate / CellSize);

    /// <summary>The world X or Z of a cell's centre.</summary>
    public static float CentreOf(int cell) => (cell + 0.5f) * CellSize;

    /// <summary>
    /// Whether a body fits standing at (<paramref name="x"/>, <paramref name="floor"/>, <paramref name="z"/>):
    /// out of deep water, on ground no steeper than a walkable slope, with head room, and nothing solid
    /// above a step's height at its centre or round its edge.
    /// </summary>
    public static bool IsStandable(CollisionWorld collision, in BodySize body, float x, float z, float floor)
    {
        // Water as deep as a swim starts is for swimming, not standing.
        if (collision.TryGetWaterSurface(x, floor, z, out float surface) && surface - floor >= SimConstants.SwimEnterDepth)
            return false;

        // Ground steeper than the slope limit is a wall Movement slides a body off.
        if (collision.SupportGradientAt(x, z, floor).LengthSquared() > SimConstants.MaxSlopeRatio * SimConstants.MaxSlopeRatio)
            return false;

        if (collision.CeilingHeightAt(x, z, floor + SimConstants.StepHeight) < floor + body.Height)
            return false;

        if (!IsClear(collision, x, z, floor, body.Height, 0f))
            return false;

        // Round the edge terrain may rise as a walkable slope does over the radius.
        float allowance = body.Radius * SimConstants.MaxSlopeRatio;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * (MathF.PI / 4f);
            if (!IsClear(collision, x + MathF.Sin(angle) * body.Radius, z + MathF.Cos(angle) * body.Radius,
                    floor, body.Height, allowance))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Whether the floor here is continuous ground — the terrain itself at a walkable slope — rather
    /// than the top of a ledge.
    /// </summary>
    public static bool IsSmooth(CollisionWorld collision, float x, float z, float floor) =>
        MathF.Abs(collision.Terrain.SampleHeight(x, z) - floor) <= 0.01f
        && collision.SupportGradientAt(x, z, floor).LengthSquared() <= SimConstants.MaxSlopeRatio * SimConstants.MaxSlopeRatio;

    /// <summary>
    /// Whether nothing solid stands in the column from a step above <paramref name="floor"/> up to
    /// <paramref name="height"/>; terrain rising no more than <paramref name="allowance"/> past a step
    /// is ground to walk up, not a wall.
    /// </summary>
    internal static bool IsClear(CollisionWorld collision, float x, float z, float floor, float height, float allowance)
    {
        float top = floor + height - 0.01f;
        float ground = collision.Terrain.SampleHeight(x, z);
        for (float y = floor + SimConstants.StepHeight + 0.01f; ; y += SimConstants.StepHeight)
        {
            if (y > top) y = top;
            if (collision.IsSolidAt(x, y, z)
                && !(y <= ground && ground - floor <= SimConstants.StepHeight + allowance))
                return false;
            if (y >= top) return true;
        }
    }
}
