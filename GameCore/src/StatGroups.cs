/*
 * Names the two groups the equipment panel splits stats into, listed Offence then Defence.
 */
namespace GameCore;

// The two lists the equipment panel keeps apart.
public enum StatGroup : byte
{
    Offence = 1,
    Defence = 2,
}

public static class StatGroups
{
    public static readonly StatGroup[] All = [StatGroup.Offence, StatGroup.Defence];

    public static string DisplayName(StatGroup group) => group switch
    {
        StatGroup.Offence => "Offence",
        StatGroup.Defence => "Defence",
        _ => string.Empty,
    };
}
