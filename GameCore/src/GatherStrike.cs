namespace GameCore;

/// <summary>
/// The strike within a gathering cycle: the point at which the tool bites,
/// given as a place in the cycle so it stretches or compresses with the
/// cycle's length.
/// </summary>
public static class GatherStrike
{
    /// <summary>The animation event name a tool uses to mark its bite.</summary>
    public const string EventName = "Strike";

    /// <summary>The strike's place in the cycle for a swing that declares
    /// none.</summary>
    public const float DefaultAt = 0.5f;

    /// <summary>
    /// Whether the advance from <c>lastCycles</c> to <c>cycles</c> crosses a
    /// strike, which falls at <c>strikeAt + k</c> for every whole <c>k</c>.
    /// An advance that crosses several strikes still answers true once.
    /// </summary>
    public static bool Passed(float lastCycles, float cycles, float strikeAt) =>
        System.Math.Floor(cycles - strikeAt) > System.Math.Floor(lastCycles - strikeAt);

    /// <summary>
    /// The Resources-relative path to a skill's strike sound.
    /// </summary>
    public static string SoundPath(SkillId skill)
    {
        // The path uses the enum's name, so renaming a SkillId member changes which sound is
        // loaded.
        return "Sounds/Gathering/" + skill.ToString();
    }
}
