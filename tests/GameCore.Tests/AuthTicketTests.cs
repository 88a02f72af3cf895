/*
 * Checks that a ticket issued with a secret validates within its one-hour life and yields its
 * user. Changing its last character, using a different secret, or checking two hours later must
 * each fail.
 */
using System;

namespace GameCore.Tests;

public class AuthTicketTests
{
    private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void AnIssuedTicketNamesItsUserAndNothingElsePasses()
    {
        string ticket = AuthTicket.Issue("secret", "alice", Now, TimeSpan.FromHours(1));

        Assert.True(AuthTicket.TryValidate("secret", ticket, Now.AddMinutes(5), out string user));
        Assert.Equal("alice", user);

        char last = ticket[ticket.Length - 1];
        // Replaces the last character with A, or with B when it already is A, so the forged ticket
        // always differs from the issued one.
        string forged = ticket.Substring(0, ticket.Length - 1) + (last == 'A' ? 'B' : 'A');
        Assert.False(AuthTicket.TryValidate("secret", forged, Now, out _));
        Assert.False(AuthTicket.TryValidate("another secret", ticket, Now, out _));
        Assert.False(AuthTicket.TryValidate("secret", ticket, Now.AddHours(2), out _));
    }
}
