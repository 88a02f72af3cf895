namespace GameCore
{
    /// <summary>
    /// Who is entering a world: a name and, when signed in, the ticket the account service issued
    /// (see <see cref="AuthTicket"/>). With no ticket it is the anonymous Free Test login.
    /// </summary>
    public readonly struct AccountSession
    {
        public AccountSession(string username, string ticket = null)
        {
            Username = username;
            Ticket = ticket;
        }

        /// <summary>Null in <c>default</c>, before anyone logs in.</summary>
        public string Username { get; }

        public string Ticket { get; }

        public bool IsAuthenticated => !string.IsNullOrEmpty(Ticket);

        /// <summary>What the transport hands the world server: the ticket, else the bare name.</summary>
        public string Credential => IsAuthenticated ? Ticket : Username;
    }
}
