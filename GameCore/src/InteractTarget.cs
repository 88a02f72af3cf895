namespace GameCore;

/// <summary>What one right-click or left-click is aimed at.</summary>
public enum TargetKind : byte
{
    None = 0,
    Placement = 1,
    /// <summary>
    /// Value 2 is not used; keep the existing numbers, since kinds are compared by value.
    /// </summary>
    Entity = 3,
    GroundItem = 4,
}

/// <summary>
/// Which thing anything is aimed at, by kind and catalog number rather than by
/// reference.
/// </summary>
public struct InteractTarget : System.IEquatable<InteractTarget>
{
    public static InteractTarget None => default;

    public TargetKind Kind;
    public int Id;

    public static InteractTarget Placement(int id) => new() { Kind = TargetKind.Placement, Id = id };
    public static InteractTarget Entity(int id) => new() { Kind = TargetKind.Entity, Id = id };
    public static InteractTarget GroundItem(int id) => new() { Kind = TargetKind.GroundItem, Id = id };

    /// <summary>
    /// A kind with id 0 counts as no target.
    /// </summary>
    public bool IsEmpty => Kind == TargetKind.None || Id == 0;

    public bool Equals(InteractTarget other)
        => Kind == other.Kind && Id == other.Id;

    public override bool Equals(object? obj)
        => obj is InteractTarget other && Equals(other);

    /// <summary>
    /// 397 is an odd multiplier that spreads kinds apart before Id is mixed in.
    /// </summary>
    public override int GetHashCode() => ((int)Kind * 397) ^ Id;

    public override string ToString()
        => IsEmpty ? "none" : $"{Kind} {Id}";
}
