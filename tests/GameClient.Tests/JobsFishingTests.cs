/*
 * Covers fishing, the station's barrel, hauling and gathering in the in-process world scene.
 * StartFishing sets the station up and starts fishing, and CatchAFish then plays the strike and
 * the landing. CheckTheStation opens the station afterwards, so these helpers run in that order.
 * Assertions read the screen and the local host's own records for the player's character, through
 * Host and Me.
 */
using System;
using System.Linq;
using GameCore;
using UnityEngine;

namespace GameClient.Tests;

/// <summary>Fishing, the station's barrel, hauling it to the crate, gathering and mining.</summary>
public class JobsFishingTests
{
    private readonly WorldScene _scene = new WorldScene();

    private WorldHost Host => _scene.Runner.LocalHost;
    private int Me => _scene.Client.CharacterId;

    /// <summary>With a rod, E at the perch shoal sets the station up at your feet; a step off it
    /// (the station behind you), E starts fishing there.</summary>
    private void StartFishing()
    {
        // E at the shoal sets the station up; a step north to Z 1 turns the next E into fishing.
        WorldScene.Say("/give rod.wooden 1");
        WorldScene.Say("/tp 17 0 0");
        WorldScene.Key(KeyCode.E, 5);
        WorldScene.Say("/tp 17 0 1");
        WorldScene.Key(KeyCode.E, 5);
    }

    /// <summary>Strikes at the take, then walks onto the fish once it is landed on the bank.
    /// Returns the screen at the take.</summary>
    private string CatchAFish()
    {
        FishingSession fishing = _scene.Runner.Fishing;
        string atTake = null;
        // Up to 3000 frames while still fishing. The phase is noted before each frame, so each
        // change is acted on only once.
        for (int i = 0; i < 3000 && fishing.IsFishing; i++)
        {
            FishingPhase before = fishing.Phase;
            WorldScene.Frames(1);
            // On entering Take, the screen is kept for the caller, and E strikes.
            if (fishing.Phase == FishingPhase.Take && before != FishingPhase.Take)
            {
                atTake = WorldScene.Screen;
                WorldScene.Key(KeyCode.E);
            }
            // On entering Circle, after 10 frames the player is teleported onto the fish at the
            // position the host reports, which lands it.
            if (fishing.Phase == FishingPhase.Circle && before != FishingPhase.Circle)
            {
                WorldScene.Frames(10);
                FishFight fish = Host.FishOf(Me);
                WorldScene.Say(FormattableString.Invariant($"/tp {fish.X} 0 {fish.Z}"));
            }
        }
        // Stays null if Take was never reached.
        return atTake;
    }

    /// <summary>Standing just south of the station, facing it: E checks it.</summary>
    private static void CheckTheStation()
    {
        WorldScene.Say("/tp 17 0 -1");
        WorldScene.Key(KeyCode.E, 5);
    }

    [Fact]
    public void FishingCastsStrikesAndLandsTheCatchIntoTheStation()
    {
        StartFishing();
        Assert.Contains("Fishing: Perch Shoal…", WorldScene.Screen);

        Assert.Contains("[E] Strike!", CatchAFish());
        // A landed catch ends the session as Stopped.
        Assert.Equal(InteractionEnd.Stopped, _scene.Runner.Fishing.LastEnd);
        Assert.Contains("Perch", WorldScene.Screen);
        Assert.True(Host.SkillsOf(Me).GetXp(SkillId.Fishing) > 0);
    }

    [Fact]
    public void EscapePutsTheRodDown()
    {
        StartFishing();
        Assert.True(_scene.Runner.Fishing.IsFishing);

        WorldScene.Key(KeyCode.Escape, 5);
        Assert.False(_scene.Runner.Fishing.IsFishing);
        Assert.Equal(FishingPhase.None, Host.FishingPhaseOf(Me));
    }

    [Fact]
    public void TheStationShowsItsCatchGivesItUpAndPacksUp()
    {
        StartFishing();
        CatchAFish();
        CheckTheStation();
        // The station holds 1 fish of its 8.
        Assert.Contains("1/8 fish", WorldScene.Screen);

        Assert.True(WorldScene.Click("Perch", 5));
        // Clicking the Perch row moves it from the station into the bag.
        Assert.Equal(1, Host.InventoryOf(Me).CountOf(102));
        Assert.Contains("0/8 fish", WorldScene.Screen);

        Assert.True(WorldScene.Click("station-pack-up", 5));
        Assert.Contains("[E] Set up at: Perch Shoal", WorldScene.Screen);
    }

    [Fact]
    public void AHauledBarrelIsDeliveredAtTheFishMarketCrate()
    {
        StartFishing();
        CatchAFish();
        CheckTheStation();
        Assert.True(WorldScene.Click("station-haul", 5));
        Assert.Contains("Hauling a barrel · 1 fish", WorldScene.Screen);

        WorldScene.Say("/tp 16 0 -6");
        WorldScene.Key(KeyCode.E, 5);
        Assert.Contains("Fish Market Crate", WorldScene.Screen);
        int xp = Host.SkillsOf(Me).GetXp(SkillId.Fishing);

        Assert.True(WorldScene.Click("Deliver", 5));
        // The delivery alone pays 20 Fishing xp.
        Assert.Equal(xp + 20, Host.SkillsOf(Me).GetXp(SkillId.Fishing));
        Assert.DoesNotContain("Hauling a barrel", WorldScene.Screen);
    }

    [Fact]
    public void GatheringPaysWhileYouStayAndTheCopperVeinNeedsAPickaxe()
    {
        WorldScene.Say("/tp -4 0 -15.5");
        // E, then 240 frames of staying at the bush, yields one item.
        WorldScene.Key(KeyCode.E, 240);
        Assert.Contains("Gather: Berry Bush…", WorldScene.Screen);
        Assert.Equal(1, Host.InventoryOf(Me).CountOf(105));
        WorldScene.Key(KeyCode.E, 5);

        // The ore field deals its one live vein to one of its spots.
        int spot = Enumerable.Range(1, _scene.Client.Interactables.Count).First(
            id => _scene.Client.TryGetPlacementDef(id, out _, out InteractableDef def) && def.Id == 204);
        _scene.Client.TryGetPlacementDef(spot, out Interactable rocks, out _);
        // Stands 1.5 south of the rocks, facing them.
        WorldScene.Say(FormattableString.Invariant($"/tp {rocks.Position.X} 0 {rocks.Position.Z - 1.5f}"));
        WorldScene.Key(KeyCode.E, 5);
        Assert.Contains("You need a pickaxe.", WorldScene.Screen);

        WorldScene.Say("/give pickaxe.bronze 1");
        // With the pickaxe held, E and 300 frames of mining yield one ore.
        WorldScene.Key(KeyCode.E, 300);
        Assert.Contains("Mine: Copper Vein…", WorldScene.Screen);
        Assert.Equal(1, Host.InventoryOf(Me).CountOf(103));
    }
}
