using GameCore;
using UnityEngine;

namespace GameClient.Tests;

/// <summary>The NPC services, each opened by the server from a dialogue outcome (or the anvil).</summary>
public class JobsServicesTests
{
    private readonly WorldScene _scene = new WorldScene();

    private int Held(int itemId) => _scene.Runner.GetComponent<InventoryPanel>().Bag.Own.CountOf(itemId);

    /// <summary>Teleports beside an NPC and takes its dialogue's first answer, which opens the service.</summary>
    private static void OpenService(string at)
    {
        WorldScene.Say("/tp " + at);
        WorldScene.Frames(30);
        WorldScene.Key(KeyCode.E, 10);
        WorldScene.Key(KeyCode.Alpha1, 10);
    }

    [Fact]
    public void ShopBuysAndSellsForCoins()
    {
        WorldScene.Say("/give coins 50");
        OpenService("6 0 2.5");
        Assert.Contains("Mara the Merchant — Mara's Goods", WorldScene.Screen);

        WorldScene.Click("Short Sword", 10);   // the keeper's stock
        Assert.Contains("Purse: 10 Coins", WorldScene.Screen);
        WorldScene.Click("Short Sword", 10);   // now in the bag, which is listed first
        Assert.Contains("Purse: 50 Coins", WorldScene.Screen);
        Assert.Equal(0, Held(109));
    }

    [Fact]
    public void AnvilMakesABarFromOreAndGivesArtificeXp()
    {
        WorldScene.Say("/give ore.copper 2");
        WorldScene.Say("/tp -10 0 8.5");
        WorldScene.Frames(30);
        WorldScene.Key(KeyCode.E, 10);
        WorldScene.Click("Make", 10);

        Assert.Equal(1, Held(104));
        Assert.Equal(0, Held(103));
        WorldScene.Key(KeyCode.K, 5);
        Assert.Contains("490 xp to 2", WorldScene.Screen);
    }

    [Fact]
    public void TailorChangesTheBodyTypeAtOnce()
    {
        OpenService("6 0 -2.5");
        Assert.Contains("Male", WorldScene.Screen);

        WorldScene.Click(">", 10);   // the body row's forward arrow
        Assert.Contains("Female", WorldScene.Screen);
        Assert.Equal(BodyType.Female, _scene.Runner.Appearances.Of(_scene.Client.CharacterId).BodyType);
    }

    [Fact]
    public void OutfitterPartGoesOntoTheNextPitchedStation()
    {
        OpenService("-6 0 -2.5");
        WorldScene.Click(">", 10);   // the floor row's forward arrow
        Assert.Contains("Plank Floor", WorldScene.Screen);
        WorldScene.Click("Done", 5);

        WorldScene.Say("/tp 17.5 0 0");
        WorldScene.Frames(30);
        WorldScene.Key(KeyCode.E, 30);   // sets up a station at the perch shoal
        EntityTable table = _scene.Runner.GetComponent<EntityRenderer>().Table;
        int station = Assert.Single(table.Ids, id => table.TryGet(id, out EntityTable.Known known) && known.DefId == 303);
        Assert.Equal(701, table.KitOf(station).PartOf(StationPartSlot.Floor));
    }

    [Fact]
    public void OutfitterRefusesAPartAboveTheFishingLevel()
    {
        OpenService("-6 0 -2.5");
        _scene.Client.SetStationPart(StationPartSlot.Barrel, 703);   // the oak barrel needs Fishing 5
        WorldScene.Frames(10);

        Assert.Contains("You have not reached the level for that part yet.", WorldScene.Screen);
    }

    [Fact]
    public void BankTakesTheBagAndGivesOneBack()
    {
        WorldScene.Say("/give bread 3");
        WorldScene.Frames(300);   // the pickup notice fades
        OpenService("-6 0 2.5");
        Assert.Contains("Osric the Banker — Bank", WorldScene.Screen);

        WorldScene.Click("Deposit bag", 10);
        Assert.Contains("1 / 120", WorldScene.Screen);
        Assert.Equal(0, Held(106));
        WorldScene.Click("Bread", 10);   // the bank slot, taking one
        Assert.Equal(1, Held(106));
    }
}
