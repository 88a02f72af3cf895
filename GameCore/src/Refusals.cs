namespace GameCore;

/// <summary>Which refusals are worth trying again.</summary>
public static class Refusals
{
    public static bool IsWorthRetrying(RefusalReason reason)
    {
        // Every reason except these two is treated as passing, including any added later.
        return reason != RefusalReason.AuthenticationFailed && reason != RefusalReason.Banned;
    }
}
