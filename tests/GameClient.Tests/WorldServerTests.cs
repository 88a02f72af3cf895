/*
 * Runs a real WorldServerHost on a free port for each test and connects to it over the network as
 * the client does, through WorldSession and LiteNetClientTransport. Tickets are issued with the
 * server's own secret, or with another secret to check refusal. RunUntil is the only pump. Each
 * pass polls and ticks the server, then advances each given session by the real time since the
 * last pass, and it gives up after 5 seconds so a hung exchange still ends. Dispose stops the
 * server after every test.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using GameCore;
using LiteNetLib;
using WorldServer;

namespace GameClient.Tests;

/// <summary>
/// The world-server stand-in driven through the client's own link: WorldSession over
/// LiteNetClientTransport, and WorldProbe.
/// </summary>
public sealed class WorldServerTests : IDisposable
{
    private const string Secret = "test-secret";
    private readonly WorldServerHost _server = new WorldServerHost(Secret, WorldContent.Empty);
    private readonly WorldInfo _world;

    public WorldServerTests()
    {
        // Port 0 asks for any free port; the one chosen is then read from Port for the world
        // entry.
        Assert.True(_server.Start(0));
        _world = new WorldInfo { Id = "test", Address = "127.0.0.1", Port = _server.Port };
    }

    public void Dispose() => _server.Stop();

    private WorldSession Login(string name, string ticket)
    {
        // The factory builds the transport from the world's address and port and the account's
        // credential when Login asks for it.
        var session = new WorldSession(
            (world, account) => new LiteNetClientTransport(world.Address, world.Port, account.Credential), WorldContent.Empty);
        session.Login(new AccountSession(name, ticket), _world);
        return session;
    }

    /// <summary>Pumps the server and the sessions in real time until <paramref name="done"/> or 5 s.</summary>
    private void RunUntil(Func<bool> done, params WorldSession[] sessions)
    {
        var clock = Stopwatch.StartNew();
        double last = 0d;
        while (!done() && clock.Elapsed.TotalSeconds < 5d)
        {
            // The 10 ms sleep gives packets time to arrive; sessions get the measured elapsed
            // time, while the server advances one fixed tick per pass.
            Thread.Sleep(10);
            _server.PollEvents();
            _server.Update(SimConstants.TickDelta);
            double now = clock.Elapsed.TotalSeconds;
            foreach (WorldSession session in sessions) session.Update(now - last);
            last = now;
        }
    }

    [Fact]
    public void ATicketLogsInAndReachesPlaying()
    {
        WorldSession session = Login("alice", AuthTicket.Issue(Secret, "alice"));

        RunUntil(() => session.IsPlaying, session);

        Assert.Equal(WorldSession.Status.Playing, session.State);
        // Only one session logged in, so the server must count exactly one player.
        Assert.Equal(1, _server.Population);
    }

    [Fact]
    public void ATicketSignedWithAnotherSecretIsRefusedAsFailedAuthentication()
    {
        WorldSession session = Login("alice", AuthTicket.Issue("other-secret", "alice"));

        RunUntil(() => session.State == WorldSession.Status.Failed, session);

        Assert.Equal(WorldSession.Status.Failed, session.State);
        Assert.Equal(RefusalReason.AuthenticationFailed, session.LastRefusal);
    }

    [Fact]
    public void AChatLineFromOnePlayerReachesAnother()
    {
        WorldSession alice = Login("alice", AuthTicket.Issue(Secret, "alice"));
        WorldSession bob = Login("bob", AuthTicket.Issue(Secret, "bob"));
        RunUntil(() => alice.IsPlaying && bob.IsPlaying, alice, bob);

        alice.Client.SendChat("hello bob", ChatChannel.World);
        ChatMessage heard = default;
        // Dequeuing is the stop condition, so the line is stored in heard the moment it arrives.
        RunUntil(() => bob.Client.TryDequeueChat(out heard), alice, bob);

        Assert.Equal("hello bob", heard.Text);
        Assert.Equal("alice", heard.Name);
    }

    [Fact]
    public void WorldProbeHearsTheWorldAndTheAnswerCarriesItsPopulation()
    {
        WorldSession session = Login("alice", AuthTicket.Issue(Secret, "alice"));
        RunUntil(() => session.IsPlaying, session);
        using var probe = new WorldProbe();
        WorldInfo[] worlds = { _world };

        RunUntil(() =>
        {
            probe.Poll(worlds);
            // The probe is polled on every pass until it reports an answer for this world.
            return probe.ReadingFor(_world).State == WorldProbe.ReadingState.Answered;
        }, session);
        Assert.Equal(WorldProbe.ReadingState.Answered, probe.ReadingFor(_world).State);

        // WorldProbe keeps only the round trip, so the population is read off a query of its own.
        int population = -1;
        var listener = new EventBasedNetListener();
        listener.NetworkReceiveUnconnectedEvent += (from, reader, type) =>
            WorldQuery.TryReadAnswer(reader.RawData, reader.Position, reader.AvailableBytes, out _, out population);
        var asker = new NetManager(listener) { UnconnectedMessagesEnabled = true };
        asker.Start();
        // The buffer has the fixed size WorldQuery expects for a query.
        var query = new byte[WorldQuery.QueryBytes];
        WorldQuery.WriteQuery(query, 7);
        // The query is sent unconnected to the server's loopback port, so it needs no login.
        asker.SendUnconnectedMessage(query, 0, query.Length, new IPEndPoint(IPAddress.Loopback, _server.Port));
        // The session keeps being updated during the wait, so the server still counts its one
        // player.
        RunUntil(() => { asker.PollEvents(); return population >= 0; }, session);
        asker.Stop();

        Assert.Equal(1, population);
    }
}
