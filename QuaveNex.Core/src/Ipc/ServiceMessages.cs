using QuaveNex.Services;
using QuaveNex.Snapshots;

namespace QuaveNex.Ipc;

/// <summary>
/// What the service answers to a client's request. All the fields besides <see cref="Ok"/> are
/// optional: a status request reads <see cref="Status"/>, an undo answers with the restored
/// <see cref="Plan"/>, a file query its <see cref="Data"/> and <see cref="Total"/>, a rollback its
/// <see cref="Result"/> — and a client ignores the ones it isn't waiting for.
/// </summary>
public sealed record ServiceResponse(bool Ok,
                                     string? Error = null,
                                     ServiceStatus? Status = null,
                                     UndoPlan? Plan = null,
                                     string? Data = null,
                                     long? Total = null,
                                     string? Result = null)
{
    /// <summary>Not several optional arguments to remember the order of — just the refusal itself.</summary>
    public static ServiceResponse Failed(string error) => new(Ok: false, Error: error);
}

/// <summary>
/// How a client finds out what the service is doing without reading its log: the live counters,
/// the folders that could not be watched or are missing, and when this process came up.
/// </summary>
/// <param name="FolderStartFailures">
/// Folders the change trackers could not watch, and why. Distinct from
/// <see cref="MissingFolders"/>, which lists folders that are currently away.
/// </param>
public sealed record ServiceStatus(bool Monitoring,
                                   long Received,
                                   long Queued,
                                   long Written,
                                   long Dropped,
                                   long Failed,
                                   int EnabledFolders,
                                   IReadOnlyList<FolderStartFailure> FolderStartFailures,
                                   string ServiceVersion,
                                   DateTime StartedUtc,
                                   IReadOnlyList<string>? MissingFolders = null,
                                   AttributionStatus? Attribution = null,
                                   SnapshotStatus? Snapshots = null);

/// <summary>
/// Answers "who changed this file": whether attribution is running at all, what the problem is
/// when it is not, and how much of what this session saw it could put a program name on.
/// </summary>
public sealed record AttributionStatus(bool On,
                                       string? Problem,
                                       long Credited,
                                       long WithoutProgram,
                                       long EventsLost,
                                       int AgentRules,
                                       int ClockRealignments = 0);

/// <summary>
/// Answers "can this be undone": whether this session is recording snapshots and pre-edit
/// versions at all, how many folders and pending items it holds, and how many versions were
/// stored or failed. <see cref="Problem"/> says what is off.
/// </summary>
public sealed record SnapshotStatus(bool On,
                                    string? Problem,
                                    int Folders,
                                    int Pending,
                                    long Stored,
                                    long Errors,
                                    long PreEdits = 0);
