namespace GameCore;

/// <summary>
/// The two sections of the collection board, in left-to-right order:
/// <list type="bullet">
/// <item><see cref="CollectionSection.Fish"/> — every item a <c>FishingDef</c> or a fishing
/// <c>GatherDef</c> can pay.</item>
/// <item><see cref="CollectionSection.Rods"/> — every fishing rod in the item set, in def order.</item>
/// </list>
/// </summary>
public static class CollectionSections
{
    /// <summary>The highest real section.</summary>
    public const CollectionSection Highest = CollectionSection.Rods;

    /// <summary>Every real section, in board order.</summary>
    public static readonly CollectionSection[] All = { CollectionSection.Fish, CollectionSection.Rods };

    /// <summary>Whether a section is a real one.</summary>
    public static bool IsDefined(CollectionSection section) =>
        section != CollectionSection.None && section <= Highest;

    /// <summary>The section's display name. "" when not a real section.</summary>
    public static string DisplayName(CollectionSection section) => section switch
    {
        CollectionSection.Fish => "Fish",
        CollectionSection.Rods => "Rods",
        _ => string.Empty,
    };

    /// <summary>The skill a section belongs to.</summary>
    public static SkillId SkillOf(CollectionSection section) => section switch
    {
        CollectionSection.Fish or CollectionSection.Rods => SkillId.Fishing,
        _ => SkillId.None,
    };

    /// <summary>
    /// Whether a section's slots are counted — caught-count and biggest-catch line. Only Fish is;
    /// Rods are one-time "used" notes.
    /// </summary>
    public static bool IsCounted(CollectionSection section) => section == CollectionSection.Fish;
}
