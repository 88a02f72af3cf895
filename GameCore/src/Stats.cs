/*
 * Gives each of the eight stats a byte, lists them in panel order, and checks raw bytes, sorts
 * each stat into a group and gives it a caption.
 */
namespace GameCore;

// Bytes on the wire. Zero is unset and never a valid stat.
public enum StatId : byte
{
    None = 0,
    Strength = 1,
    MagicDamage = 2,
    Accuracy = 3,
    Agility = 4,
    Defence = 5,
    Protection = 6,
    MagicResist = 7,
    Constitution = 8,
}

public static class Stats
{
    // All but None, in the order the panel lists them.
    public static readonly StatId[] All = [
        StatId.Strength, StatId.MagicDamage,
        StatId.Accuracy, StatId.Agility,
        StatId.Defence, StatId.Protection,
        StatId.MagicResist, StatId.Constitution,
    ];

    public static int Count => All.Length;

    /// <summary>
    /// Zero and any byte above eight are rejected.
    /// </summary>
    public static bool IsDefined(byte value) => value is >= (byte)StatId.Strength and <= (byte)StatId.Constitution;

    // The two that soak damage.
    public static bool IsMitigation(StatId stat) => stat is StatId.Protection or StatId.MagicResist;

    /// <summary>
    /// The first four stats are Offence; everything else, None included, falls to Defence.
    /// </summary>
    public static StatGroup GroupOf(StatId stat) => stat switch
    {
        StatId.Strength or StatId.MagicDamage or StatId.Accuracy or StatId.Agility => StatGroup.Offence,
        _ => StatGroup.Defence,
    };

    /// <summary>
    /// Every stat gets a caption, in an order that differs from the enum; None and unknown bytes
    /// get an empty one.
    /// </summary>
    public static string DisplayName(StatId stat) => stat switch
    {
        StatId.Strength => "Strength",
        StatId.MagicDamage => "Magic Damage",
        StatId.Accuracy => "Accuracy",
        StatId.Defence => "Defence",
        StatId.Protection => "Protection",
        StatId.MagicResist => "Magic Resist",
        StatId.Constitution => "Constitution",
        StatId.Agility => "Agility",
        _ => string.Empty,
    };
}
