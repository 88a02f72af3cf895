/*
 * Fights in the in-process world scene from input alone. xUnit builds a new instance for each
 * test, so every test gets a fresh WorldScene, which the constructor settles for ten frames. Tests
 * drive the scene with chat debug commands (each followed by five frames), hotbar keys and clicks.
 * They then assert on the rendered screen text and on the client's state. ToTheDen puts the player
 * south of the wolf den so wolves come into reach, and Targeting and Ground read components off
 * the scene's runner.
 */
using System.Linq;
using GameCore;
using UnityEngine;

namespace GameClient.Tests;

/// <summary>Fighting in the world scene, driven by keys, clicks and debug chat commands.</summary>
public class JobsCombatTests
{
    private readonly WorldScene _scene = new WorldScene();

    /// <summary>
    /// Ten frames before any input, so the scene has loaded before the first key or command.
    /// </summary>
    public JobsCombatTests() => WorldScene.Frames(10);

    /// <summary>A debug command typed into chat, and five frames for the world to answer it.</summary>
    private static void Command(string line)
    {
        WorldScene.Say(line);
        WorldScene.Frames(5);
    }

    private Targeting Targeting => _scene.Runner.GetComponent<Targeting>();

    private GroundItemTable Ground => _scene.Runner.GetComponent<GroundItemRenderer>().Table;

    // South of the wolf den, facing it: wolves that come to bite stand in front of the player.
    private static void ToTheDen(int frames = 100)
    {
        Command("/tp 0 0 -47");
        WorldScene.Frames(frames);
    }

    [Fact]
    public void AClickOnAWolfOrTabSelectsItAndEscapeClearsIt()
    {
        Command("/tp 0 0 -55");
        EntityTable entities = _scene.Runner.GetComponent<EntityRenderer>().Table;
        // Picks the first entity the renderer knows as a Grey Wolf; First throws if the camp has
        // none in view.
        int wolf = entities.Ids.First(id => entities.TryGet(id, out EntityTable.Known known) && known.DisplayName == "Grey Wolf");
        Assert.True(_scene.Client.TryGetEntityRenderState(wolf, out System.Numerics.Vector3 at, out _));
        // Aims 0.6 above the wolf's position, so the click lands on its body rather than at its
        // feet.
        Vector3 point = Camera.main.WorldToScreenPoint(new Vector3(at.X, at.Y + 0.6f, at.Z));
        EngineHost.Click(point.x, point.y);
        WorldScene.Frames(3);
        Assert.Equal(InteractTarget.Entity(wolf), Targeting.Selected.Target);
        Assert.Contains("Grey Wolf", WorldScene.Screen);

        WorldScene.Key(KeyCode.Escape, 3);
        Assert.False(Targeting.Selected.HasTarget);
        // Once the selection is cleared, the target's health line leaves the screen.
        Assert.DoesNotContain("30 / 30", WorldScene.Screen);

        WorldScene.Key(KeyCode.Escape, 3); // the same press opened the pause menu; this shuts it
        WorldScene.Key(KeyCode.Tab, 3);
        // Tab selects a wolf again, and its health line returns.
        Assert.Contains("30 / 30", WorldScene.Screen);
    }

    [Fact]
    public void TheStaffsAbilitiesCastFromTheHotbarAndBasicAttackWoundsTheTarget()
    {
        CombatHud hud = _scene.Runner.GetComponent<CombatHud>();
        Command("/give staff.oak 1");
        WorldScene.Key(KeyCode.I, 3);
        WorldScene.Click("Oak Staff", 5);
        WorldScene.Key(KeyCode.I, 3);
        Assert.Contains("Arcana Eruption", WorldScene.Screen);

        WorldScene.Key(KeyCode.Alpha2, 3);
        // The second slot's ability costs more Energy than the player has, so it is refused with a
        // message.
        Assert.Contains("Not enough Energy.", WorldScene.Screen);

        WorldScene.Key(KeyCode.Alpha3, 3);
        // The third slot enters aiming, and a click at screen centre places the cast.
        Assert.True(AbilityAim.IsAiming);
        EngineHost.Click(Screen.width / 2f, Screen.height / 2f);
        WorldScene.Frames(5);
        // The aimed cast spent Mana, leaving 70, and put slot index 2 on cooldown.
        Assert.Equal(70, hud.Book.Mana.Value);
        Assert.True(hud.Book.CooldownSecondsLeft(2, _scene.Client.LatestServerTick) > 0);

        ToTheDen();
        WorldScene.Key(KeyCode.Tab, 3);
        // Holds basic attack through 300 frames of blows; the wolf's health is then below full.
        WorldScene.Key(KeyCode.Alpha1, 300);
        Assert.Contains("Grey Wolf", WorldScene.Screen);
        Assert.DoesNotContain("30 / 30", WorldScene.Screen);
    }

    [Fact]
    public void ClearingTheWolfCampOpensItsChestOnceForTheSharer()
    {
        Command("/give sword.short 1");
        // Constitution xp raises the player's health for the long fight.
        Command("/xp Constitution 3000");
        WorldScene.Key(KeyCode.I, 3);
        WorldScene.Click("Short Sword", 5);
        WorldScene.Key(KeyCode.I, 3);
        ToTheDen(30);
        // Attacks in steps of 20 frames, up to 6000, until Camp Cleared shows. Tab picks a new
        // wolf whenever the last one is gone.
        for (int frames = 0; frames < 6000 && !WorldScene.Screen.Contains("Camp Cleared"); frames += 20)
        {
            if (!Targeting.Selected.HasTarget) WorldScene.Key(KeyCode.Tab, 2);
            WorldScene.Key(KeyCode.Alpha1, 20);
        }
        Assert.Contains("Open the chest for your share.", WorldScene.Screen);

        WorldScene.Key(KeyCode.Tab, 3);
        Assert.Contains("[E] Open: Wolf Den Chest", WorldScene.Screen);
        int before = Ground.Count;
        WorldScene.Key(KeyCode.E, 10);
        // Opening the chest drops the player's share as ground items.
        Assert.True(Ground.Count > before);
        WorldScene.Key(KeyCode.Tab, 3);
        // A second open finds no share left.
        WorldScene.Key(KeyCode.E, 10);
        Assert.Contains("There is no share in this chest for you.", WorldScene.Screen);
    }

    [Fact]
    public void EatingHealsAndDeathDropsTheBagAndRespawnsAtFullHealth()
    {
        Command("/give bread 1");
        // 100 minus 30 leaves 70; the bread then heals 8, reaching 78.
        Command("/hurt 30");
        Assert.Contains("70 / 100", WorldScene.Screen);
        WorldScene.Key(KeyCode.I, 3);
        WorldScene.Click("Bread", 5);
        WorldScene.Key(KeyCode.I, 3);
        Assert.Contains("78 / 100", WorldScene.Screen);

        Command("/give bread 2");
        // Dying at X 5 puts the dropped bag somewhere distinct from the respawn point near the
        // origin.
        Command("/tp 5 0 5");
        Command("/hurt 500");
        Assert.Contains("You died.", WorldScene.Screen);
        Assert.Contains("100 / 100", WorldScene.Screen);
        // The respawn point lies within 1 unit of the origin.
        Assert.True(_scene.Client.PredictedState.Position.Length() < 1f);
        Assert.Contains(Ground.Ids, id => Ground.TryGet(id, out GroundItemTable.Known item)
            && item.DisplayName == "Bread" && item.Quantity == 2 && item.Position.X == 5f);
    }

    [Fact]
    public void AConstitutionLevelAtFullHealthRaisesTheHealthLineToTheNewMaximum()
    {
        Command("/xp Constitution 2000");
        // At full health, the current value follows the maximum up to 115.
        Assert.Contains("115 / 115", WorldScene.Screen);
    }

    [Fact]
    public void StayingOutsideTheWorldsBoundsPastTheGraceCostsATenthOfTheHealth()
    {
        // Starts just inside 60 on Z, then walks north for 30 frames to cross it.
        Command("/tp 0 0 59");
        EngineHost.HoldKey(KeyCode.W);
        WorldScene.Frames(30);
        EngineHost.ReleaseKey(KeyCode.W);
        WorldScene.Frames(5);
        Assert.True(_scene.Client.PredictedState.Position.Z > 60f);
        Assert.Contains("Fatigue 20s", WorldScene.Screen);

        // After the fatigue grace runs out, a tenth of 100 is taken, leaving 90.
        WorldScene.Frames(1220);
        Assert.Contains("Exhausted", WorldScene.Screen);
        Assert.Contains("90 / 100", WorldScene.Screen);
    }
}
