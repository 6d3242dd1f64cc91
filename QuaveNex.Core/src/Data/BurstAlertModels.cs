namespace QuaveNex.Data;

/// <summary>
/// One stored burst window — the persisted detail of a window of
/// changes in a watched folder.
/// </summary>
public sealed record BurstRecord(
    long Id,
    string Folder,
    System.DateTime StartUtc,
    System.DateTime EndUtc,
    string? ProcessName,
    string? AgentName,
    long? AgentSessionId,
    int Deleted,
    int Renamed,
    int Changed,
    System.DateTime? AlertedUtc)
{
    /// <summary>Total changes in the window — deleted + renamed + changed.</summary>
    public int Total => Deleted + Renamed + Changed;
}

/// <summary>
/// One (process, agent, session) sub-group of a burst window — used
/// by the details step-out to break a big burst down by which tool/session
/// actually did the changing.
/// </summary>
public sealed record BurstGroup(
    string? ProcessName,
    string? AgentName,
    long? AgentSessionId,
    int Deleted,
    int Renamed,
    int Changed)
{
    /// <summary>Total changes in this group — deleted + renamed + changed.</summary>
    public int Total => Deleted + Renamed + Changed;
}
