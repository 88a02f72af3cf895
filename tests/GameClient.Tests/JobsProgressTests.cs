/*
 * Covers skills, the compendium, the journal, quests and dialogue in the in-process world scene,
 * mostly through chat debug commands and keys. TalkToElder stands the player south of Elder Brann
 * and presses E. The second class runs a world server and an account service on system-chosen
 * ports, with a shared secret, and enters the world as a signed-in account. Its Run helper pumps
 * the server before each frame check, because only that makes the server answer.
 */
using System;
using System.IO;
using AccountService;
using GameCore;
using Player;
using UnityEngine;
using WorldServer;

namespace GameClient.Tests;

/// <summary>Skills, collection, journal, quests and dialogue, in the in-process world scene.</summary>
public class JobsProgressTests
{
    private readonly WorldScene _scene = new WorldScene();

    // Elder Brann stands at (0, 11); the cellar door at (8, 17).
    private static void TalkToElder()
    {
        // Z 9 is south of the elder at Z 11, facing him.
        WorldScene.Say("/tp 0 0 9");
        WorldScene.Frames(10);
        WorldScene.Key(KeyCode.E, 5);
    }

    [Fact]
    public void XpLandsAsALevelUpThatTheHostShowsAndTheCompendiumCounts()
    {
        WorldScene.Say("/xp Fishing 600");

        // RunUntil runs frames until the level-up notice appears.
        Assert.True(EngineHost.RunUntil(() => WorldScene.Screen.Contains("Reached level 2 in Fishing")));
        Assert.True(EngineHost.RunUntil(() => GameObject.Find("LevelUpAura") != null, 1f));
        WorldScene.Key(KeyCode.K, 3);
        Assert.Contains("450 xp to 3", WorldScene.Screen);
    }

    [Fact]
    public void AHeldRodIsNotedInTheFishingCollection()
    {
        WorldScene.Say("/give rod.wooden 1");
        WorldScene.Frames(10);
        Assert.Contains("Compendium updated: Wooden Fishing Rod", WorldScene.Screen);

        WorldScene.Key(KeyCode.K, 3);
        WorldScene.Click("Fishing");
        WorldScene.Click("compendium-view-collection");
        // The rod is one of the two items in the Fishing collection.
        Assert.Contains("1 / 2 collected", WorldScene.Screen);
    }

    [Fact]
    public void TheJournalReadsAFinishedQuestAndReplaysItFromStepOne()
    {
        // Marks the quest done; 801 is the name its journal entry carries.
        WorldScene.Say("/quest quest.cellar done");
        WorldScene.Key(KeyCode.J, 3);
        WorldScene.Click("journal-quest-801");
        Assert.Contains("Step 2 · done", WorldScene.Screen);

        WorldScene.Click("Replay this quest");
        WorldScene.Click("Replay anyway", 5);
        Assert.Contains("Step 1 · now", WorldScene.Screen);
    }

    [Fact]
    public void TheElderGivesTheCellarQuestTheDoorAdvancesItAndHisThanksPaysIt()
    {
        TalkToElder();
        WorldScene.Click("I'll see to your door.", 5);
        WorldScene.Key(KeyCode.Escape, 3);
        // Stands at Z 15, south of the cellar door at (8, 17).
        WorldScene.Say("/tp 8 0 15");
        WorldScene.Frames(10);
        WorldScene.Key(KeyCode.E, 10);
        Assert.Contains("Quest updated: The Stuck Cellar", WorldScene.Screen);

        TalkToElder();
        WorldScene.Click("It's open now.", 5);
        Assert.Contains("Quest complete: The Stuck Cellar", WorldScene.Screen);
        // The reward shows a stack of 25.
        Assert.Contains("x25", WorldScene.Screen);
    }

    [Fact]
    public void TheElderIsAnsweredByNumberKeyAndLeftWithEsc()
    {
        TalkToElder();
        Assert.Contains("my cellar door has stuck fast again", WorldScene.Screen);

        // Key 1 picks the first answer.
        WorldScene.Key(KeyCode.Alpha1, 5);
        Assert.Contains("It stands just east of my house.", WorldScene.Screen);
        WorldScene.Key(KeyCode.Escape, 5);
        Assert.DoesNotContain("It stands just east of my house.", WorldScene.Screen);
    }
}

/// <summary>The hiscores, which only a Remote Server world with an account service shows.</summary>
public sealed class JobsProgressRemoteTests : IDisposable
{
    /// <summary>
    /// Given to both the world server and the account service, so the world accepts the logins the
    /// service hands out.
    /// </summary>
    private const string Secret = "test-secret";
    private readonly WorldServerHost _server = new WorldServerHost(Secret,
        WorldServerHost.LoadContent(Path.Combine(Application.streamingAssetsPath, "world.collision")));
    private AccountServiceHost _service;

    public void Dispose()
    {
        // The service is null if the test failed before starting it.
        _service?.Stop();
        _server.Stop();
    }

    // Frames in real time, the world server stand-in pumped before each.
    private bool Run(Func<bool> until) => EngineHost.RunUntil(() => { _server.PollEvents(); _server.Update(SimConstants.TickDelta); return until(); });

    [Fact]
    public void TheCompendiumsHiscoresListTheAccountServicesRanking()
    {
        // Port 0 lets the system choose; the chosen port is read back into the world's entry.
        Assert.True(_server.Start(0));
        var world = new WorldInfo { Id = "w", Address = "127.0.0.1", Port = _server.Port };
        _service = AccountServiceHost.Start(0, Secret, new[] { world });
        EngineHost.Restart();
        var accounts = new GameObject("Accounts").AddComponent<AccountClient>();
        accounts.Register(_service.Url, "alice", "alice@example.com", "correct horse");
        // Waits until registration is no longer busy before handing the account over.
        Assert.True(EngineHost.RunUntil(() => accounts.State != AccountClient.Status.Busy));
        // Carries the signed-in account and the chosen world into the World scene.
        LoginHandoff.Enter(accounts.Account, 0, world);
        // Points the scenes at the service in Remote Server mode.
        Scenes.Register(false, SimRunner.NetworkMode.RemoteServer, _service.Url);
        EngineHost.LoadScene(GameScenes.World);
        var runner = UnityEngine.Object.FindAnyObjectByType<SimRunner>();
        // Run pumps the world server, without which the client would never become ready.
        Assert.True(Run(() => runner.ActiveClient?.IsReady == true));
        WorldScene.Click("Play");
        WorldScene.Click("Continue");
        Assert.True(Run(() => !CharacterIntroPanel.IsShowing));

        WorldScene.Key(KeyCode.K);
        WorldScene.Click("Hiscores");
        // The hiscores arrive from the service, so the check waits for them.
        Assert.True(Run(() => WorldScene.Screen.Contains("1 ranked")));
        Assert.Contains("alice", WorldScene.Screen);
    }
}
