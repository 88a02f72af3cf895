using System.Numerics;

namespace GameCore;

/// <summary>
/// Says which id space a target id belongs to. Values are wire-stable.
/// </summary>
public enum TargetKind : byte
{
    None = 0,
    Placement = 1,
    Entity = 2,
    GroundItem = 3,
}
