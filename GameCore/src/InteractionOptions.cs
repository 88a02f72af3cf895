namespace GameCore;

/// <summary>
/// The presentation of an option: the verb the bubble leads with, and what
/// names a value off the wire.
/// </summary>
public static class InteractionOptions
{
    /// <summary>The highest option on the wire — Attack.</summary>
    private const byte Highest = 17;

    /// <summary>The opening word of a bubble's top line, human-facing, never matched on.</summary>
    public static string Verb(InteractionOption option) => option switch
    {
        InteractionOption.Use      => "Use",
        InteractionOption.Gather   => "Gather",
        InteractionOption.Talk     => "Talk to",
        InteractionOption.Trade    => "Trade with",
        InteractionOption.Open     => "Open",
        InteractionOption.Close    => "Close",
        InteractionOption.Enter    => "Enter",
        InteractionOption.Examine  => "Examine",
        InteractionOption.PickUp   => "Pick up",
        InteractionOption.Attack   => "Attack",
        InteractionOption.Fish     => "Fish",
        InteractionOption.SetUp    => "Set up at",
        InteractionOption.Check    => "Check",
        InteractionOption.PackUp   => "Pack up",
        InteractionOption.Haul     => "Haul",
        InteractionOption.Deliver  => "Deliver to",
        InteractionOption.Mine     => "Mine",
        _ => "Use",
    };

    /// <summary>Whether a byte is one of the defined options and nothing else.</summary>
    public static bool IsDefined(byte value) => value > 0 && value <= Highest;
}
