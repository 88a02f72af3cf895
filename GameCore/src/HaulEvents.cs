namespace GameCore;

public static class HaulEvents
{
    /// <summary>
    /// The largest byte value with a named event; anything above it is unknown to this build.
    /// </summary>
    public const byte Highest = 2;

    /// <summary>
    /// Reads a byte off the wire. A value this build does not name reads as
    /// <see cref="HaulEvent.None"/> rather than throwing.
    /// </summary>
    public static HaulEvent FromByte(byte value) =>
        value <= Highest ? (HaulEvent)value : HaulEvent.None;
}
