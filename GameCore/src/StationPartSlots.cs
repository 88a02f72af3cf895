namespace GameCore;

/// <summary>The slots a fishing station is dressed in, for the outfitter and the station's look.</summary>
public static class StationPartSlots
{
    /// <summary>Every slot, in the order the outfitter lists them.</summary>
    public static readonly StationPartSlot[] All =
    {
        StationPartSlot.Floor,
        StationPartSlot.Flag,
        StationPartSlot.Barrel,
    };

    /// <summary>Whether a byte read from content or the wire names a slot this build has.</summary>
    public static bool IsDefined(byte value) => value <= (byte)StationPartSlot.Barrel;

    public static string Label(StationPartSlot slot) => slot switch
    {
        StationPartSlot.Floor  => "Floor",
        StationPartSlot.Flag   => "Flag",
        StationPartSlot.Barrel => "Barrel",
        _                      => string.Empty,
    };
}
