/*
 * Tests the shell around the game. StartAtLogin starts one world server per WorldInfo on a system
 * port and writes that port back into the WorldInfo. It then starts an account service that lists
 * those worlds, resets to a first run and loads the Login scene. Serve, hooked to every frame,
 * keeps the servers ticking while Register and PlayThroughTheIntro click through the screens.
 * Dispose unhooks it, stops everything and restores keybinds, diagnostics and the engine. The last
 * tests use the in-process world scene instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AccountService;
using GameCore;
using Player;
using UnityEngine;
using WorldServer;

namespace GameClient.Tests;

/// <summary>
/// The shell around the game. Signing in, choosing and entering a world run as the shipped game
/// does: the Login scene in Remote Server mode against the two stand-ins, each on a port the system
/// hands out, which the scenes are pointed at. The menus, settings and tools run in the in-process
/// world scene.
/// </summary>
public sealed class JobsShellTests : IDisposable
{
    /// <summary>
    /// First and Second are shared static entries whose Port each StartAtLogin overwrites before
    /// the worlds are listed.
    /// </summary>
    private static readonly WorldInfo First = new WorldInfo { Id = "world-1", DisplayName = "World 1", Address = "127.0.0.1" };
    /// <summary>
    /// Reads Keybinds' private KeyPrefix by reflection, so the saved binding is looked up under the
    /// same key. If the field were renamed, GetField would return null and this initializer would
    /// throw.
    /// </summary>
    private static readonly string KeyPrefix = (string)typeof(Keybinds).GetField("KeyPrefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
    private static readonly WorldInfo Second = new WorldInfo { Id = "world-2", DisplayName = "World 2", Address = "127.0.0.1" };
    private readonly List<WorldServerHost> _servers = new List<WorldServerHost>();
    private AccountServiceHost _accounts;

    /// <summary>
    /// Every test instance hooks its own servers onto the frames.
    /// </summary>
    public JobsShellTests() => Application.onBeforeRender += Serve;

    public void Dispose()
    {
        // Unhooked before the servers stop, so no later frame pumps a stopped server.
        Application.onBeforeRender -= Serve;
        _servers.ForEach(server => server.Stop());
        _accounts?.Stop();
        // A rebinding or diagnostics change saved by one test would otherwise carry into the next.
        Keybinds.ResetToDefaults();
        GameDiagnostics.ResetToDefaults();
        EngineHost.Restart();
    }

    /// <summary>The world servers run with the frames.</summary>
    private void Serve() => _servers.ForEach(server =>
    {
        server.PollEvents();
        // Each server advances by the frame's own time step.
        server.Update(Time.deltaTime);
    });

    private static SimRunner Runner => UnityEngine.Object.FindAnyObjectByType<SimRunner>();

    /// <summary>The shipped game on its first run: the account service, which the scenes name, lists the worlds, each served with <paramref name="secret"/>.</summary>
    private void StartAtLogin(string secret, params WorldInfo[] worlds)
    {
        WorldContent content = WorldServerHost.LoadContent(Path.Combine(Application.streamingAssetsPath, "world.collision"));
        for (int i = 0; i < worlds.Length; i++)
        {
            _servers.Add(new WorldServerHost(secret, content));
            Assert.True(_servers[^1].Start(0));
            // Port 0 lets the system choose; the port is written into the WorldInfo, so the
            // service lists the real one.
            worlds[i].Port = _servers[^1].Port;
        }
        // The service always uses the development secret, and the worlds use the given secret. A
        // different secret makes the world refuse the login.
        _accounts = AccountServiceHost.Start(0, AccountServiceHost.DevelopmentSecret, worlds);
        // Clears saved state, so the Login scene opens as on a first run.
        WorldScene.FirstRun();
        Scenes.Register(false, SimRunner.NetworkMode.RemoteServer, _accounts.Url);
        EngineHost.LoadScene(GameScenes.Login);
        // Waits until the login screen is up before anything is clicked.
        Assert.True(EngineHost.RunUntil(() => WorldScene.Screen.Contains("[Create an account]")));
    }

    /// <summary>Fills in the login screen's account form and creates the account.</summary>
    private static void Register(bool staySignedIn = false)
    {
        // Ticked before opening the form, so the sign-in is remembered.
        if (staySignedIn) WorldScene.Click("Stay signed in");
        WorldScene.Click("Create an account");
        foreach ((string field, string text) in new[] { ("login-new-username", "alice"), ("login-new-email", "alice@example.com"),
            ("login-new-password", "correct horse"), ("login-new-confirm", "correct horse") })
        {
            WorldScene.Click(field);
            EngineHost.TypeText(text);
        }
        // Two frames let the typed text reach the fields before submitting.
        WorldScene.Frames(2);
        WorldScene.Click("Create account");
    }

    /// <summary>Waits for the world scene's character intro and plays through it to the HUD.</summary>
    private static void PlayThroughTheIntro()
    {
        Assert.True(EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.World && WorldScene.Screen.Contains("[Play]")));
        WorldScene.Click("Play");
        // Retries the click until the intro's Continue button exists.
        Assert.True(EngineHost.RunUntil(() => EngineHost.ClickElement("Continue")));
        Assert.True(EngineHost.RunUntil(() => WorldScene.Screen.Contains("[Inventory]")));
    }

    [Fact]
    public void ANewAccountEntersTheWorldFromTheLoginScreenAndStaysSignedInForTheNextRun()
    {
        StartAtLogin(AccountServiceHost.DevelopmentSecret, First);
        Register(staySignedIn: true);
        PlayThroughTheIntro();

        Assert.Equal(WorldSession.Status.Playing, Runner.Session.State);
        // The new player is the world server's only connection.
        Assert.Equal(1, _servers[0].Population);

        // A restart stands in for the next run; the remembered sign-in shows as logged in.
        EngineHost.Restart();
        Scenes.Register(false, SimRunner.NetworkMode.RemoteServer, _accounts.Url);
        EngineHost.LoadScene(GameScenes.Login);
        Assert.True(EngineHost.RunUntil(() => WorldScene.Screen.Contains("Logged in: alice")));
    }

    [Fact]
    public void AWorldThatRefusesTheTicketSendsThePlayerBackToTheLoginScreenWithTheReason()
    {
        // The worlds' secret differs from the service's, so the world refuses the login.
        StartAtLogin("another-secret", First);
        Register();

        Assert.True(EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.World));
        // The player first reaches the World scene, then is sent back to Login with the reason.
        Assert.True(EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.Login
            && WorldScene.Screen.Contains("This world would not accept your login.")));
        Assert.Contains("[Sign in and play]", WorldScene.Screen);
    }

    [Fact]
    public void ThePauseMenuSwitchesToAnotherWorldAndLogsOutToTheLoginScreen()
    {
        StartAtLogin(AccountServiceHost.DevelopmentSecret, First, Second);
        Register();
        PlayThroughTheIntro();

        WorldScene.Key(KeyCode.Escape);
        WorldScene.Click("Switch world");
        // Retries until the world list shows World 2.
        Assert.True(EngineHost.RunUntil(() => EngineHost.ClickElement(Second.DisplayName)));
        // The move is complete when the population has shifted from the first server to the
        // second.
        Assert.True(EngineHost.RunUntil(() => _servers[1].Population == 1 && _servers[0].Population == 0 && Runner.Session.IsPlaying));

        WorldScene.Key(KeyCode.Escape);
        WorldScene.Click("Log out");
        Assert.True(EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.Login && WorldScene.Screen.Contains("[Create an account]")));
    }

    [Fact]
    public void AProblemReportedFromThePauseMenuIsTakenByTheAccountService()
    {
        StartAtLogin(AccountServiceHost.DevelopmentSecret, First);
        Register();
        PlayThroughTheIntro();

        WorldScene.Key(KeyCode.Escape);
        WorldScene.Click("Report a problem");
        WorldScene.Click("feedback-title-field");
        EngineHost.TypeText("Stuck on a rock");
        WorldScene.Click("feedback-description-field");
        EngineHost.TypeText("By the lake I cannot move.");
        WorldScene.Frames(2);
        WorldScene.Click("Submit");

        Assert.True(EngineHost.RunUntil(() => WorldScene.Screen.Contains("Thank you.")));
    }

    [Fact]
    public void AKeyReboundInSettingsOpensItsWindowAndIsKeptForTheNextRun()
    {
        // Built for its effect on the engine; the instance itself is not used.
        new WorldScene();
        WorldScene.Key(KeyCode.Escape);
        WorldScene.Click("pause-settings");
        WorldScene.Click("Controls");
        // Clicks the Inventory binding shown as I, then B becomes its key.
        WorldScene.Click("I");
        WorldScene.Key(KeyCode.B, 2);
        WorldScene.Key(KeyCode.Escape);
        // B now opens the bag.
        WorldScene.Key(KeyCode.B);
        Assert.Contains("0 / 30", WorldScene.Screen);

        EngineHost.Restart();
        // The new binding is saved in PlayerPrefs under the prefix plus Inventory, so it outlives
        // a restart.
        Assert.Equal((int)KeyCode.B, PlayerPrefs.GetInt(KeyPrefix + "Inventory"));
    }

    [Fact]
    public void EscapeOpensThePauseMenuAndQuitEndsTheGame()
    {
        new WorldScene();
        WorldScene.Key(KeyCode.Escape);
        Assert.Contains("[Resume]", WorldScene.Screen);

        WorldScene.Click("Quit");
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void TheDiagnosticsRowAndTheCombatDebugShowWhenSwitchedOn()
    {
        new WorldScene();
        WorldScene.Key(KeyCode.Escape);
        WorldScene.Click("pause-settings");
        WorldScene.Click("Interface");
        WorldScene.Click("Diagnostics");
        // Escape shuts the settings over 30 frames; F3 then shows the combat debug.
        WorldScene.Key(KeyCode.Escape, 30);
        WorldScene.Key(KeyCode.F3);

        Assert.Contains("in-process host", WorldScene.Screen);
        Assert.Contains("Grey Wolf: hp 30/30", WorldScene.Screen);
    }

    [Fact]
    public void TheGearCommandOpensAWindowWhoseRowGivesTheGearAndEscapeClosesIt()
    {
        var scene = new WorldScene();
        WorldScene.Say("/gear");
        WorldScene.Click("Short Sword", 10);
        // The gear window's row puts one sword into the host's inventory.
        Assert.Equal(1, scene.Runner.LocalHost.InventoryOf(scene.Client.CharacterId).CountOf(109));

        WorldScene.Key(KeyCode.Escape);
        Assert.DoesNotContain("Gear (", WorldScene.Screen);
        // Escape shuts the gear window without opening the pause menu.
        Assert.DoesNotContain("[Resume]", WorldScene.Screen);
    }

    [Fact]
    public void DebugCommandsGiveHurtTeleportAndMoveAQuest()
    {
        var scene = new WorldScene();
        WorldScene.Say("/give bread 3");
        WorldScene.Say("/hurt 30");
        WorldScene.Say("/tp 10 0 10");
        WorldScene.Say("/quest quest.cellar report_back");
        WorldScene.Frames(10);

        Assert.Equal(3, scene.Runner.LocalHost.InventoryOf(scene.Client.CharacterId).CountOf(106));
        Assert.Contains("70 / 100", WorldScene.Screen);
        // The teleport's X and Z land exactly.
        Assert.Equal((10f, 10f), (scene.Client.PredictedState.Position.X, scene.Client.PredictedState.Position.Z));
        Assert.Contains("Quest started: The Stuck Cellar", WorldScene.Screen);
    }

    [Fact]
    public void WithoutDebugCommandsTheWorldIgnoresThem()
    {
        // The same world built with debug commands off.
        var scene = new WorldScene(debugCommands: false);
        WorldScene.Say("/give bread 3");
        WorldScene.Frames(10);

        // The give command is ignored, so no bread arrives.
        Assert.Equal(0, scene.Runner.LocalHost.InventoryOf(scene.Client.CharacterId).CountOf(106));
    }
}
