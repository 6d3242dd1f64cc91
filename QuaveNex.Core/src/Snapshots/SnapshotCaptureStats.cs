namespace QuaveNex.Snapshots;

/// <summary>The capturer's counters since it started, for the service's status and log.</summary>
public sealed record SnapshotCaptureStats(
    int Folders,
    int Pending,
    long Stored,
    long Unchanged,
    long Skipped,
    long Absent,
    long Carried,
    long ScannedFiles,
    long ScanChanges,
    long Errors,
    long PreEdits);
