using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
    private static readonly List<WorldClient> s_others = new List<WorldClient>();

    public WorldScene(bool debugCommands = true)
    {
        FirstRun();
        s_others.Clear();
        Scenes.Register(debugCommands, SimRunner.NetworkMode.InProcessHost);
        EngineHost.LoadScene(GameScenes.World);
        Runner = UnityEngine.Object.FindAnyObjectByType<SimRunner>();
        for (int frame = 0; frame < 5 && !Runner.ActiveClient.IsReady; frame++) EngineHost.Step();
    }

    /// <summary>A fresh start of the program as on its first run: no saved login, key bindings or settings.</summary>
    public static void FirstRun()
    {
        string saved = Path.Combine(Path.GetTempPath(), "game-client-tests");
        if (Directory.Exists(saved)) Directory.Delete(saved, true);
        Directory.CreateDirectory(saved);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", saved);
        EngineHost.Restart();
    }

    public WorldClient Client => Runner.ActiveClient;

    public static string Screen => EngineHost.ScreenText();

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineHost.Step();
            foreach (WorldClient other in s_others)
            {
                other.Update(EngineHost.FrameTime);
                other.PollSnapshots();
            }
        }
    }

    /// <summary>A second player joining this world on the host's own loopback, as "local" did; Frames
    /// steps it with the scene.</summary>
    public WorldClient Join(string name)
    {
        var loopback = (LoopbackTransport)typeof(WorldHost).GetField("_transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Runner.LocalHost)!;
        WorldContent content;
        ContentDefs defs;
        using (FileStream file = File.OpenRead(Path.Combine(Application.streamingAssetsPath, "world.collision"))) content = CollisionData.Read(file);
        using (FileStream file = File.OpenRead(Path.Combine(Application.streamingAssetsPath, "defs.client"))) defs = InteractableDefData.Read(file, DefFileHalf.Client);
        var other = new WorldClient(loopback.CreateClient(name), content, defs);
        other.Connect();
        s_others.Add(other);
        Frames(5);
        return other;
    }

    public static void Key(KeyCode key, int frames = 1)
    {
        EngineHost.PressKey(key);
        Frames(frames);
    }

    /// <summary>Types a line into the chat box, sends it and leaves the box with Esc, as a player does
    /// (a frame passes between the Return that opens the box and the one that sends).</summary>
    public static void Say(string text)
    {
        Key(KeyCode.Return, 2);
        EngineHost.TypeText(text);
        Key(KeyCode.Return, 3);
        Key(KeyCode.Escape);
    }

    public static bool Click(string nameOrText, int frames = 2)
    {
        bool found = EngineHost.ClickElement(nameOrText);
        Frames(frames);
        return found;
    }
}
