using System;
using System.IO;
using GameCore;
using Player;
using UnityEngine;

// The engine stand-in is one process-wide engine, so the client's tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameClient.Tests;

/// <summary>The world scene as the player builds it, started in-process (the editor's play mode).</summary>
public sealed class WorldScene
{
    public readonly SimRunner Runner;

    public WorldScene(bool debugCommands = true)
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "game-client-tests"));
        EngineHost.Restart();
        Scenes.Register(debugCommands, SimRunner.NetworkMode.InProcessHost);
        EngineHost.LoadScene(GameScenes.World);
        Runner = UnityEngine.Object.FindAnyObjectByType<SimRunner>();
        for (int frame = 0; frame < 5 && !Runner.ActiveClient.IsReady; frame++) EngineHost.Step();
    }

    public WorldClient Client => Runner.ActiveClient;

    public static string Screen => EngineHost.ScreenText();

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.Step();
    }

    public static void Key(KeyCode key, int frames = 1)
    {
        EngineHost.PressKey(key);
        Frames(frames);
    }

    /// <summary>Types a line into the chat box and sends it, as a player does.</summary>
    public static void Say(string text)
    {
        Key(KeyCode.Return);
        EngineHost.TypeText(text);
        Key(KeyCode.Return, 3);
    }

    public static bool Click(string nameOrText, int frames = 2)
    {
        bool found = EngineHost.ClickElement(nameOrText);
        Frames(frames);
        return found;
    }
}
