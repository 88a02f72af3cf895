using System;
using AccountService;
using GameCore;
using UnityEngine;

namespace GameClient.Tests;

/// <summary>
/// The client's account code (AccountClient, WorldDirectory) against the account-service stand-in,
/// over HTTP on this machine, with the engine stand-in running the coroutines.
/// </summary>
public sealed class AccountServiceTests : IDisposable
{
    /// <summary>
    /// The service signs tickets with this, and the login test validates the ticket with it, so a
    /// mismatch fails that check.
    /// </summary>
    private const string Secret = "test-secret";
    private readonly AccountServiceHost _service = AccountServiceHost.Start(0, Secret,
        new[] { new WorldInfo { Id = "world-1", DisplayName = "World 1", Address = "127.0.0.1", Port = 9050 } });

    public void Dispose()
    {
        _service.Stop();
        EngineHost.Restart();
    }

    [Fact]
    public void RegisterThenLoginHoldsATicketTheSecretAcceptsAndAWrongPasswordFails()
    {
        var accounts = new GameObject("Accounts").AddComponent<AccountClient>();
        accounts.Register(_service.Url, "alice", "alice@example.com", "correct horse");
        // Requests finish over later frames. RunUntil's result is asserted so that a request that
        // never leaves Busy fails the test.
        Assert.True(EngineHost.RunUntil(() => accounts.State != AccountClient.Status.Busy));
        Assert.Equal(AccountClient.Status.Succeeded, accounts.State);

        accounts.Login(_service.Url, "alice@example.com", "correct horse");
        Assert.True(EngineHost.RunUntil(() => accounts.State != AccountClient.Status.Busy));
        Assert.True(AuthTicket.TryValidate(Secret, accounts.Account.Ticket, out string username));
        Assert.Equal("alice", username);

        // This login goes by username, where the earlier one used the email address.
        accounts.Login(_service.Url, "alice", "wrong horse");
        Assert.True(EngineHost.RunUntil(() => accounts.State != AccountClient.Status.Busy));
        Assert.Equal(AccountClient.Status.Failed, accounts.State);
        Assert.Equal("Wrong username or password.", accounts.Error);
    }

    [Fact]
    public void WorldDirectoryListsTheWorld()
    {
        var directory = new GameObject("Worlds").AddComponent<WorldDirectory>();
        directory.Refresh(_service.Url);
        Assert.True(EngineHost.RunUntil(() => directory.Generation > 0));

        Assert.Equal(WorldDirectory.Status.Succeeded, directory.State);
        WorldInfo world = Assert.Single(directory.Worlds);
        Assert.Equal(("world-1", "World 1", "127.0.0.1", 9050), (world.Id, world.DisplayName, world.Address, world.Port));
    }
}
