namespace GameCore;

/// <summary>What the client makes of each <see cref="FishingPhase"/>.</summary>
public static class FishingPhases
{
    private const string SoundFolder = "Sounds/Fishing/";

    /// <summary>
    /// The phase as a body and its line are drawn in: a still-fishing spot's line waits in the
    /// water like a cast's, so <see cref="FishingPhase.Still"/> is drawn as
    /// <see cref="FishingPhase.Bite"/>. Every other phase is drawn as itself.
    /// </summary>
    public static FishingPhase Drawn(FishingPhase phase)
        => phase == FishingPhase.Still ? FishingPhase.Bite : phase;

    /// <summary>The clip played on arriving in a phase, under Resources; empty for none.</summary>
    public static string SoundPath(FishingPhase phase)
        => phase == FishingPhase.None ? string.Empty : SoundFolder + phase;
}
