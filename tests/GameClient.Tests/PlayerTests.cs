using System;
using System.IO;
using Player;
using UnityEngine;

namespace GameClient.Tests;

/// <summary>The world scene as the player builds it, started in-process (the editor's play mode).</summary>
public class PlayerTests
{
    private readonly SimRunner _runner;

    public PlayerTests()
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "player-tests"));
        EngineHost.Restart();
        Scenes.Register(false, SimRunner.NetworkMode.InProcessHost);
        EngineHost.LoadScene(GameScenes.World);
        _runner = UnityEngine.Object.FindAnyObjectByType<SimRunner>();
        for (int frame = 0; frame < 5 && !_runner.ActiveClient.IsReady; frame++) EngineHost.Step();
    }

    [Fact]
    public void TheWorldSceneReachesAConnectedLocalClientWithinAFewFrames() => Assert.True(_runner.ActiveClient.IsReady);

    [Fact]
    public void TheIKeyOpensTheBag()
    {
        Assert.DoesNotContain("0 / 30", EngineHost.ScreenText());

        EngineHost.PressKey(KeyCode.I);
        EngineHost.Step();

        Assert.Contains("0 / 30", EngineHost.ScreenText());
    }
}
