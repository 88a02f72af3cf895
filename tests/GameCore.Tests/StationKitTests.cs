
/*
 * Checks fitting a part into a station kit: an unknown part id, or a known part offered for
 * another slot, is refused as NoSuchPart, and a known part is fitted only once the skill reaches
 * the part's required level.
 */
namespace GameCore.Tests;

public class StationKitTests
{
    private static readonly StationPartDefSet Parts = new StationPartDefSet(new[]
    {
        new StationPartDef(1, "part.flag", "Flag", StationPartSlot.Flag, new SkillRequirement(SkillId.Fishing, 5), ""),
    });

    [Fact]
    public void UnknownPartOrAPartOfAnotherSlotIsRefused()
    {
        var skills = new SkillSet();
        // Loading exactly level 5's xp meets the flag's Fishing 5 requirement, so any refusal
        // below cannot come from the level.
        skills.Load(SkillId.Fishing, (int)XpCurve.XpForLevel(5));

        Assert.False(StationKit.Default.TryWithPart(StationPartSlot.Flag, 9, Parts, skills, out _, out var unknown));
        Assert.False(StationKit.Default.TryWithPart(StationPartSlot.Floor, 1, Parts, skills, out _, out var elsewhere));
        Assert.Equal(StationKitRefusal.NoSuchPart, unknown);
        Assert.Equal(StationKitRefusal.NoSuchPart, elsewhere);
    }

    [Fact]
    public void PartIsFittedOnlyOnceItsLevelIsReached()
    {
        // A fresh skill set is below level 5, so the first try is refused as NeedsLevel.
        var skills = new SkillSet();

        Assert.False(StationKit.Default.TryWithPart(StationPartSlot.Flag, 1, Parts, skills, out _, out var why));
        Assert.Equal(StationKitRefusal.NeedsLevel, why);

        skills.Load(SkillId.Fishing, (int)XpCurve.XpForLevel(5));
        Assert.True(StationKit.Default.TryWithPart(StationPartSlot.Flag, 1, Parts, skills, out var kit, out why));
        // Once fitted, the kit reports part 1 in the flag slot.
        Assert.Equal(1, kit.PartOf(StationPartSlot.Flag));
    }
}
