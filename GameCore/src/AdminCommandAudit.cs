namespace GameCore
{
    /// <summary>
    /// One admin or debug chat command as it was typed, handed to an
    /// <see cref="IAdminCommandAuditSink"/> before it runs.
    /// </summary>
    public readonly struct AdminCommandAudit
    {
        public AdminCommandAudit(int characterId, string command, bool administrator)
        {
            CharacterId = characterId;
            Command = command;
            Administrator = administrator;
        }

        public int CharacterId { get; }

        /// <summary>The raw chat text.</summary>
        public string Command { get; }

        /// <summary>True when run by administrator authority, false when allowed only because the world is a debug world.</summary>
        public bool Administrator { get; }
    }
}
