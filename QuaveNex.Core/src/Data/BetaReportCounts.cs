namespace QuaveNex.Data;

/// <summary>The single beta usage report — recording window, agents, session counts.</summary>
public sealed record BetaReportCounts(
    System.DateTime? RecordingSinceUtc,
    IReadOnlyList<BetaReportFolder> Folders,
    IReadOnlyList<BetaReportAgent> Agents,
    int SessionsUndone,
    int FilesPutBack,
    int FilesSkipped,
    int FilesFailed,
    int UndosUndoneAgain,
    int FileHistoryRestores,
    int FileHistoryRestoresFailed,
    System.DateTime? LastUndoUtc,
    int CompareOpened,
    int BurstAlerts);
