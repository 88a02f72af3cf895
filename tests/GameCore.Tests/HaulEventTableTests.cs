/*
 * Checks weighted picking from a haul event table.
 */
namespace GameCore.Tests;

public class HaulEventTableTests
{
    [Fact]
    public void RollsPickTheBandsStackedInTableOrderSkippingDeadTiers()
    {
        var tiers = new[]
        {
            new HaulEventTier(HaulEvent.Ambush, 3, 7),
            new HaulEventTier(HaulEvent.Ambush, 0, 9),
            new HaulEventTier(HaulEvent.Blessing, 1, 0),
        };

        // Weights 3, 0 and 1 sum to 4; the zero-weight tier adds nothing.
        Assert.Equal(4, HaulEventTable.TotalWeight(tiers));
        // Rolls 1..3 land in the first tier's band of 3 and roll 4 in the blessing's band of 1;
        // roll 5 is past the total of 4 and fails.
        for (var roll = 1; roll <= 3; roll++)
        {
            Assert.True(HaulEventTable.TryPick(tiers, roll, out var ambush));
            Assert.Equal(7, ambush.EntityDefId);
        }
        Assert.True(HaulEventTable.TryPick(tiers, 4, out var blessing));
        Assert.Equal(HaulEvent.Blessing, blessing.Kind);
        Assert.False(HaulEventTable.TryPick(tiers, 5, out _));
    }
}
