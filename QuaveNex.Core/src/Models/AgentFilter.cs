namespace QuaveNex.Models;

/// <summary>Special values of the agent filter: any agent, no agent, or one agent session.</summary>
public static class AgentFilter
{
    /// <summary>
    /// The asterisks keep these values apart from any real agent name.
    /// </summary>
    public const string Any = "*any agent*";
    public const string None = "*no agent*";

    private const string SessionPrefix = "*session:";

    /// <summary>The filter value that selects the changes recorded under one agent session.</summary>
    public static string ForSession(long sessionId) => $"{SessionPrefix}{sessionId}*";

    /// <summary>True when <paramref name="filter"/> is a session filter; the session id comes out.</summary>
    public static bool TryGetSession(string? filter, out long sessionId)
    {
        sessionId = 0;
        // A filter such as "*session:42*" yields 42; a missing trailing star or non-numeric id
        // fails.
        return filter != null
               && filter.StartsWith(SessionPrefix, StringComparison.Ordinal)
               && filter.EndsWith('*')
               && long.TryParse(filter.AsSpan(SessionPrefix.Length, filter.Length - SessionPrefix.Length - 1), out sessionId);
    }
}
