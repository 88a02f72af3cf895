/*
 * Covers the emote wheel, the bag, the character sheet, ground items, reading and the E key, all
 * driven by input in the in-process world scene. Each test gets its own WorldScene and asserts on
 * screen text. RightClick turns an element's panel position into a pointer position before sending
 * the right button to it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient.Tests;

/// <summary>Emotes, the bag, the character sheet, ground items, reading and the E key, in the world scene.</summary>
public class JobsItemsTests
{
    private readonly WorldScene _scene = new WorldScene();

    /// <summary>The pointer onto an element, then the right button on it.</summary>
    private static void RightClick(string name)
    {
        // worldBound is in panel coordinates, with Y growing downward. Screen coordinates grow
        // upward from the bottom, so Y is flipped against Screen.height.
        Vector2 at = UiShell.Instance.Root.Q(name).worldBound.center;
        EngineHost.MoveMouse(at.x, Screen.height - at.y);
        WorldScene.Frames(1);
        // Button 1 is the right button.
        UIDocument.ClickElement(name, 1);
        WorldScene.Frames(2);
    }

    [Fact]
    public void HoldingTOpensTheEmoteWheelAndALockedEmoteSaysWhatItNeeds()
    {
        EngineHost.MoveMouse(960, 540);
        EngineHost.HoldKey(KeyCode.T);
        WorldScene.Frames(2);
        // Screen Y grows upward, so moving from 540 to 650 goes straight up from the hub into the
        // first slot.
        EngineHost.MoveMouse(960, 650); // straight up from the hub: the first slot
        WorldScene.Frames(2);
        Assert.Contains("Needs 1 feedback point", WorldScene.Screen);

        EngineHost.ReleaseKey(KeyCode.T);
        WorldScene.Frames(2);
        // Releasing T on a locked emote says what it needs, instead of playing it.
        Assert.Contains("Feedback score unlocks after your first feedback point.", WorldScene.Screen);
    }

    [Fact]
    public void DraggingAStackOffTheBagDropsItOnTheGround()
    {
        WorldScene.Say("/give coins 5");
        WorldScene.Say("/give bread 2");
        WorldScene.Key(KeyCode.I, 3);
        // Two stacks use 2 of the 30 slots.
        Assert.Contains("2 / 30", WorldScene.Screen);

        VisualElement grid = UiShell.Instance.Root.Q("inventory-grid");
        // Presses on slot 1, then moves and releases over the grid at 400,400; a stack dragged off
        // the bag is dropped.
        UiShell.Instance.Root.Q("inventory-slot-1").SendEvent(PointerDownEvent.GetPooled(Vector3.zero));
        grid.SendEvent(PointerMoveEvent.GetPooled(new Vector3(400, 400)));
        grid.SendEvent(PointerUpEvent.GetPooled(new Vector3(400, 400)));
        WorldScene.Frames(5);
        Assert.Contains("1 / 30", WorldScene.Screen);
        Assert.Contains("[E] Pick up: Coins x5", WorldScene.Screen);
    }

    [Fact]
    public void ClickingGearWearsItAndClickingTheWornSquareTakesItOff()
    {
        WorldScene.Say("/give sword.short 1");
        WorldScene.Key(KeyCode.I, 3);
        WorldScene.Click("inventory-slot-1", 5);
        WorldScene.Key(KeyCode.C, 3);
        // Wearing the sword empties the bag to 0 slots.
        Assert.Contains("0 / 30", WorldScene.Screen);
        Assert.DoesNotContain("Weapon (disabled)", WorldScene.Screen);

        // Clicking the worn square puts the sword back into the bag.
        WorldScene.Click("equipment-slot-Weapon", 5);
        Assert.Contains("1 / 30", WorldScene.Screen);
        Assert.Contains("Weapon (disabled)", WorldScene.Screen);
    }

    [Fact]
    public void ADroppedStackIsPickedUpAgainWithE()
    {
        WorldScene.Say("/give bread 2");
        WorldScene.Key(KeyCode.I, 3);
        RightClick("inventory-slot-1");
        WorldScene.Click("Drop", 5);
        Assert.Contains("0 / 30", WorldScene.Screen);

        // E picks up the stack dropped at the player's feet.
        WorldScene.Key(KeyCode.E, 10);
        Assert.Contains("1 / 30", WorldScene.Screen);
        Assert.DoesNotContain("Pick up", WorldScene.Screen);
    }

    [Fact]
    public void ReadFromTheBagMenuOpensTheJournalsPageAndEscShutsIt()
    {
        WorldScene.Say("/give book.journal 1");
        WorldScene.Key(KeyCode.I, 3);
        RightClick("inventory-slot-1");
        WorldScene.Click("Read", 3);
        Assert.Contains("I hid what I could in the den chest.", WorldScene.Screen);

        WorldScene.Key(KeyCode.Escape, 3);
        Assert.DoesNotContain("I hid what I could in the den chest.", WorldScene.Screen);
    }

    [Fact]
    public void EAndTheRightClickMenuBothTalkToTheMerchantInFront()
    {
        WorldScene.Say("/tp 6 0 2.5");
        WorldScene.Frames(20);
        Assert.Contains("[E] Talk to: Mara the Merchant", WorldScene.Screen);
        WorldScene.Key(KeyCode.E, 10);
        Assert.Contains("Show me your wares.", WorldScene.Screen);

        WorldScene.Key(KeyCode.Escape, 5);
        Assert.DoesNotContain("Show me your wares.", WorldScene.Screen);
        // The merchant's point is projected to the screen, and the right button opens its menu.
        Vector3 merchant = Camera.main.WorldToScreenPoint(new Vector3(6f, 1f, 4f));
        EngineHost.Click(merchant.x, merchant.y, 1);
        WorldScene.Frames(3);
        WorldScene.Click("Talk to", 10);
        Assert.Contains("Show me your wares.", WorldScene.Screen);
    }
}
