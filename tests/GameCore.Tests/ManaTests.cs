/*
 * Checks Mana spending and regeneration against a cap.
 */
namespace GameCore.Tests;

public class ManaTests
{
    [Fact]
    public void SpendsWhatItHasAndRegainsUpToTheCap()
    {
        var mana = new Mana();
        mana.Fill(50);

        Assert.True(mana.TrySpend(30));
        // 30 out of the remaining 20 is refused and leaves the value at 20.
        Assert.False(mana.TrySpend(30));
        Assert.Equal(20, mana.Value);

        Assert.True(mana.Regenerate(8, 50));
        Assert.Equal(28, mana.Value);
        for (var i = 0; i < 10; i++) mana.Regenerate(8, 50);
        Assert.Equal(50, mana.Value);
        // Regenerate returns false once the value is already at the 50 cap.
        Assert.False(mana.Regenerate(8, 50));
    }
}
