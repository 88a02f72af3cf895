namespace GameCore;

/// <summary>The words for a <see cref="PieceCut"/>.</summary>
public static class PieceCuts
{
    /// <summary>The bodies a cut is for, as a warning names them: "Male", "Female", "Unisex".</summary>
    public static string Label(PieceCut cut) => cut switch
    {
        PieceCut.Unisex => "Unisex",
        PieceCut.Male   => "Male",
        PieceCut.Female => "Female",
        _               => string.Empty,
    };
}
