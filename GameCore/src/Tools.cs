namespace GameCore;

// The kind of kit an item is. A tool is any kit the player holds to act on the
// world. Stored as bytes; append only.
public enum ToolKind : byte
{
    None = 0,
    FishingRod = 1,
    Pickaxe = 2,
}

public static class ToolKinds
{
    // The highest value in the enum above. Raise it when that grows.
    private const byte Highest = (byte)ToolKind.Pickaxe;

    /// <summary>
    /// Zero (None) counts as defined.
    /// </summary>
    public static bool IsDefined(byte value) => value <= Highest;

    /// <summary>
    /// Unknown kinds fall back to the word "tool".
    /// </summary>
    public static string Name(ToolKind kind) => kind switch
    {
        ToolKind.FishingRod => "fishing rod",
        ToolKind.Pickaxe => "pickaxe",
        _ => "tool",
    };
}
