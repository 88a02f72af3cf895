using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Optional server audit surface for character ownership administration
    /// (account-linking). A host that has no
    /// interest in tracking repairs can still confirm, but on an unwired
    /// transfer it has no audit record of the repair — the same optionality
    /// as <see cref="IErrorLogSink"/> (absent is fine). Counted whether or not
    /// the account join found the previous session's subject: either way the
    /// host attempted a server-authoritative repair, which is what this sink
    /// records — not whether the repair succeeded.
    /// </summary>
    public interface IAdminCommandAuditSink
    {
        void RecordAdminCommand(AdminCommandAudit audit);
    }
}
