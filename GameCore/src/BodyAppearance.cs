namespace GameCore;

/// <summary>
/// How one character is drawn: the look they chose, with what their gear draws over it. A piece
/// the gear draws in a slot takes the place of the chosen one; the body and tones are always the
/// chosen ones.
/// </summary>
public struct BodyAppearance
{
    /// <summary>What the character chose at the tailor and the mirror.</summary>
    public Appearance Chosen;

    /// <summary>What the worn and held gear draws, and whether it hides the hair or the face.</summary>
    public Appearance Gear;

    /// <summary>Nobody's look: the default body, nothing chosen and nothing worn.</summary>
    public static BodyAppearance Default => default;

    public readonly BodyType BodyType => Chosen.BodyType;

    public readonly SkinTone SkinTone => Chosen.SkinTone;

    public readonly HairTone HairTone => Chosen.HairTone;

    public readonly bool HidesHair => Gear.HidesHair || Chosen.HidesHair;

    public readonly bool HidesFace => Gear.HidesFace || Chosen.HidesFace;

    /// <summary>The piece drawn in a slot: the gear's when it draws one there, else the chosen one.</summary>
    public readonly int PieceOf(AppearanceSlot slot)
    {
        int worn = Gear.PieceOf(slot);
        return worn != 0 ? worn : Chosen.PieceOf(slot);
    }

    public readonly bool Matches(in BodyAppearance other)
        => Chosen.Matches(in other.Chosen) && Gear.Matches(in other.Gear);
}
