using UnityEngine;

namespace GameClient.Tests;

/// <summary>The world scene as the player builds it, started in-process (the editor's play mode).</summary>
public class PlayerTests
{
    private readonly SimRunner _runner = new WorldScene(debugCommands: false).Runner;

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

    [Fact]
    public void ADamagedDefinitionsFileLeavesTheWorldWithEmptyDefinitions()
    {
        string damaged = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(damaged, "half client\nitem | id=none\n");
        // ReadDefs is private and static, so it is reached by reflection and invoked with a null
        // target.
        var readDefs = typeof(SimRunner).GetMethod("ReadDefs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        Assert.Same(GameCore.ContentDefs.Empty, readDefs.Invoke(null, new object[] { damaged, GameCore.DefFileHalf.Client, "" }));
        System.IO.File.Delete(damaged);
    }
}
