/*
 * Drives the player's world scene through simulated keys, mouse moves and element clicks, then
 * checks the screen text, the predicted movement state and what a second joined client receives.
 * Most tests build a WorldScene with an in-process host. One instead starts a WorldServerHost on a
 * free port and ticks it from RunUntil on every engine frame. JoinInFront teleports the second
 * client to a spot that RightClickBob then projects through the main camera and right-clicks, so
 * the player-menu tests call them in that order. Heard drains the second client's chat queue, so
 * each call consumes every line it passes over.
 */
using System;
using System.IO;
using GameCore;
using Player;
using UnityEngine;
using WorldServer;

namespace GameClient.Tests;

/// <summary>Entering, moving, looking, and dealing with another player.</summary>
public class JobsSocialTests
{
    private static bool Heard(WorldClient client, string text, ChatChannel channel)
    {
        // Returns at the first line matching both text and channel; lines dequeued before it are
        // lost, and lines after it stay queued for a later call.
        while (client.TryDequeueChat(out ChatMessage line))
            if (line.Text == text && line.Channel == channel) return true;
        return false;
    }

    /// <summary>A second player, stood 3 m in front of "local" (in trade range, in the camera's view).</summary>
    private static WorldClient JoinInFront(WorldScene scene)
    {
        WorldClient bob = scene.Join("bob");
        // The teleport goes out as a chat line; the five frames let the host apply it before the
        // caller aims at the new spot.
        bob.SendChat("/tp 0 0 3", ChatChannel.World);
        WorldScene.Frames(5);
        return bob;
    }

    private static void RightClickBob()
    {
        // Projects (0, 1, 3), one metre above the spot JoinInFront teleports to, into screen
        // coordinates so the click lands on the second character.
        Vector3 point = Camera.main.WorldToScreenPoint(new Vector3(0f, 1f, 3f));
        // The pointer is moved and a frame stepped before clicking, so the scene sees the pointer
        // over the character before button 1 is clicked.
        EngineHost.MoveMouse(point.x, point.y);
        WorldScene.Frames(1);
        EngineHost.Click(point.x, point.y, 1);
        WorldScene.Frames(3);
    }

    [Fact]
    public void EnteringARemoteWorldShowsTheCharacterThenTheWelcomeThenPlays()
    {
        var server = new WorldServerHost(null, WorldServerHost.LoadContent(Path.Combine(Application.streamingAssetsPath, "world.collision")));
        Assert.True(server.Start(0));
        try
        {
            WorldScene.FirstRun();
            Scenes.Register(false, SimRunner.NetworkMode.RemoteServer);
            LoginHandoff.Enter(new AccountSession("alice"), 0L, new WorldInfo { Id = "t", DisplayName = "Testworld", Address = "127.0.0.1", Port = server.Port });
            EngineHost.LoadScene(GameScenes.World);
            // Each engine frame also polls and ticks the real server by one fixed tick, because
            // nothing else drives it in this test.
            bool Run(Func<bool> done) => EngineHost.RunUntil(() => { server.PollEvents(); server.Update(SimConstants.TickDelta); return done(); });

            Assert.True(Run(() => WorldScene.Screen.Contains("[Play]")));
            // Carriage returns are stripped so the multi-line match holds whatever line endings
            // the screen text uses.
            Assert.Contains("alice\nTestworld\nTotal level 10", WorldScene.Screen.Replace("\r", ""));
            Assert.True(WorldScene.Click("character-intro-play"));
            Assert.True(WorldScene.Click("character-intro-continue"));
            Assert.True(Run(() => !CharacterIntroPanel.IsShowing));
            Assert.Contains("[Inventory]", WorldScene.Screen);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            server.Stop();
        }
    }

    [Fact]
    public void KeysWalkJumpAutowalkAndSwimIntoTheLakeAndUnderIt()
    {
        var scene = new WorldScene();
        EngineHost.HoldKey(KeyCode.W);
        WorldScene.Frames(20);
        EngineHost.ReleaseKey(KeyCode.W);
        // Three frames after Space the character must already be off the ground; the next 30
        // frames let the jump land before Z is read.
        WorldScene.Key(KeyCode.Space, 3);
        Assert.False(scene.Client.PredictedState.OnGround);
        WorldScene.Frames(30);
        float z = scene.Client.PredictedState.Position.Z;
        Assert.True(z > 1f);
        // R is pressed once and 20 frames later the character must be more than 1 m further on;
        // the second press below turns it off again.
        WorldScene.Key(KeyCode.R, 20);
        Assert.True(scene.Client.PredictedState.Position.Z > z + 1f);
        WorldScene.Key(KeyCode.R);

        // Teleports to x = 18, then holds D for 60 frames to walk into the water.
        WorldScene.Say("/tp 18 0 0");
        EngineHost.HoldKey(KeyCode.D);
        WorldScene.Frames(60);
        EngineHost.ReleaseKey(KeyCode.D);
        Assert.True(scene.Client.PredictedState.Swimming);
        // Left Control stays held for 40 frames, and the character must still be swimming with the
        // breath readout on screen.
        EngineHost.HoldKey(KeyCode.LeftControl);
        WorldScene.Frames(40);
        Assert.True(scene.Client.PredictedState.Swimming);
        Assert.Contains("Breath", WorldScene.Screen);
    }

    [Fact]
    public void TheWheelZoomsAndARightDragTurnsTheWayTheCharacterWalks()
    {
        var scene = new WorldScene();
        WorldScene.Frames(2);
        // Baseline camera distance from the origin; three scroll steps must bring the camera more
        // than 1 m closer.
        float far = Vector3.Distance(Camera.main.transform.position, Vector3.zero);
        EngineHost.Scroll(3);
        WorldScene.Frames(2);
        Assert.True(Vector3.Distance(Camera.main.transform.position, Vector3.zero) < far - 1f);

        EngineHost.MoveMouse(500, 500);
        EngineHost.HoldKey(KeyCode.Mouse1);
        // Drags right in 20-pixel steps from 520 to 700, ten moves in all with one frame each,
        // while the right mouse button is held.
        for (int x = 520; x <= 700; x += 20)
        {
            EngineHost.MoveMouse(x, 500);
            WorldScene.Frames(1);
        }
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        EngineHost.HoldKey(KeyCode.W);
        WorldScene.Frames(20);
        // The turn is checked by sideways movement along X after walking forward, not by reading
        // the camera angle.
        Assert.True(Math.Abs(scene.Client.PredictedState.Position.X) > 1f);
    }

    [Fact]
    public void ALineSaidInChatReachesAnotherPlayerAndEnterOnABlankLineClosesTheBox()
    {
        var scene = new WorldScene();
        WorldClient bob = scene.Join("bob");
        WorldScene.Say("hello world");
        Assert.True(Heard(bob, "hello world", ChatChannel.World));
        Assert.Contains("hello world", WorldScene.Screen);

        // Two frames after Return the box is open; a second Return on the still-empty line closes
        // it.
        WorldScene.Key(KeyCode.Return, 2);
        Assert.True(ChatPanel.IsTyping);
        WorldScene.Key(KeyCode.Return, 2);
        Assert.False(ChatPanel.IsTyping);
    }

    [Fact]
    public void AWhisperShowsFromItsSenderAndSlashRAnswersThem()
    {
        var scene = new WorldScene();
        WorldClient bob = scene.Join("bob");
        // The whisper is addressed by character id; three frames let it arrive and reach the
        // screen.
        bob.SendWhisper("psst", scene.Client.CharacterId);
        WorldScene.Frames(3);
        Assert.Contains("From bob:", WorldScene.Screen);

        // The reply names no one, so it must reach the second client on the Whisper channel.
        WorldScene.Say("/r hi bob");
        Assert.True(Heard(bob, "hi bob", ChatChannel.Whisper));
    }

    [Fact]
    public void AnInviteIsAcceptedFromThePromptAndThePartyWindowLeadsIt()
    {
        var scene = new WorldScene();
        WorldClient bob = scene.Join("bob");
        bob.SendPartyAction(PartyAction.Invite, scene.Client.CharacterId);
        WorldScene.Frames(3);
        Assert.True(WorldScene.Click("party-invite-accept", 3));
        // No frames are stepped after Promote; the three frames of the P key press carry it to the
        // scene before the leader line is checked.
        bob.SendPartyAction(PartyAction.Promote, scene.Client.CharacterId);
        WorldScene.Key(KeyCode.P, 3);
        Assert.Contains("Leader: local  (you)", WorldScene.Screen);

        Assert.True(WorldScene.Click("party-loot-turns", 3));
        // Clicking Lead hands leadership on, so the second client's party state must list its own
        // character id as leader.
        Assert.True(WorldScene.Click("Lead", 3));
        WorldScene.Say("/p hello party");
        // A fresh PartyBook reads the party state the second client has received so far.
        var book = new PartyBook();
        book.Poll(bob);
        Assert.Equal(PartyLootMode.TakeTurns, book.LootMode);
        Assert.Equal(bob.CharacterId, book.LeaderCharacterId);
        Assert.True(Heard(bob, "hello party", ChatChannel.Party));
    }

    [Fact]
    public void TradeFromThePlayerMenuOpensTheTradeWhenTheOtherAcceptsAndBothAcceptingCompletesIt()
    {
        var scene = new WorldScene();
        WorldClient bob = JoinInFront(scene);
        // The local character is given five coins so there is something to offer from inventory
        // slot 1.
        WorldScene.Say("/give coins 5");
        RightClickBob();
        Assert.True(WorldScene.Click("Trade", 3));
        // The request is dequeued without stepping frames, because the three frames after the menu
        // click already stepped the second client.
        Assert.True(bob.TryDequeueTradeRequest(out TradeRequestMessage request));
        Assert.Equal("local", request.FromName);

        bob.SendTradeAction(TradeAction.Accept);
        WorldScene.Frames(3);
        Assert.Contains("Trading with bob", WorldScene.Screen);
        Assert.True(WorldScene.Click("inventory-slot-1", 3));
        // The second client confirms before the local accept click, so that click is the one that
        // completes the trade.
        bob.SendTradeAction(TradeAction.Confirm);
        Assert.True(WorldScene.Click("trade-accept", 3));
        Assert.Contains("Trade with bob complete.", WorldScene.Screen);
        // Reads the host's own inventory for the second character, not the client's view of it.
        Assert.Equal(5, scene.Runner.LocalHost.InventoryOf(bob.CharacterId).CountOf(101));
    }

    [Fact]
    public void ViewSkillsFromThePlayerMenuShowsTheOtherPlayersSkills()
    {
        var scene = new WorldScene();
        JoinInFront(scene);
        RightClickBob();
        Assert.True(WorldScene.Click("View Skills", 5));
        Assert.True(SkillsPanel.Instance.TryGetSkills(out SkillSet skills));
        Assert.Contains("Total level 10", WorldScene.Screen);
    }
}
