// Stand-in for a world server: GameCore's WorldHost, the authoritative world, run over the
// LiteNetLib link of NetServerTransport, as SimRunner runs it over LoopbackTransport in-process.
using System.Collections.Generic;
using System.IO;
using GameCore;

namespace WorldServer;

public sealed class WorldServerHost
{
    private readonly NetServerTransport _transport;
    private readonly WorldContent _content;
    private readonly WorldHost _host;

    /// <summary>
    /// With a secret the handshake credential must be a ticket signed with it; without one (null
    /// or empty) the credential is taken as the player's bare name. <paramref name="feedbackPoints"/>
    /// gives players' names their feedback points; anyone else has none.
    /// </summary>
    public WorldServerHost(string secret, WorldContent content, ContentDefs defs = null, bool debugCommands = false,
        IReadOnlyDictionary<string, int> feedbackPoints = null)
    {
        _transport = new NetServerTransport(secret);
        _content = content ?? WorldContent.Empty;
        _host = new WorldHost(new World(_content.Collision), _transport, new FeedbackPointsStore(feedbackPoints), _content, defs, debugCommands);
    }

    public int Port => _transport.Port;

    /// <summary>Players connected.</summary>
    public int Population => _transport.Population;

    public ulong ContentHash => _content.ContentHash;

    /// <summary>What the loaded content names and the definitions lack, or null.</summary>
    public string ReportDanglingDefinitions() => _host.ReportDanglingDefinitions();

    /// <summary>Port 0 takes any free port; <see cref="Port"/> then tells which.</summary>
    public bool Start(int port) => _transport.Start(port);

    public void PollEvents() => _transport.PollEvents();

    /// <summary>The world takes the events received and runs its fixed steps for the time elapsed.</summary>
    public void Update(double elapsedSeconds) => _host.Update(elapsedSeconds);

    public void Stop() => _transport.Stop();

    /// <summary>The world.collision at <paramref name="path"/>, or WorldContent.Empty when there is none.</summary>
    public static WorldContent LoadContent(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return WorldContent.Empty;
        using FileStream stream = File.OpenRead(path);
        return CollisionData.Read(stream);
    }

    /// <summary>The simulation's half of the definitions at <paramref name="path"/>, or none when there is no file.</summary>
    public static ContentDefs LoadDefs(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return ContentDefs.Empty;
        using FileStream stream = File.OpenRead(path);
        return InteractableDefData.Read(stream, DefFileHalf.SimulationOnly);
    }
}
