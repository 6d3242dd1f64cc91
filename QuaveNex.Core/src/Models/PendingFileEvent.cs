namespace QuaveNex.Models;

/// <summary>
/// An in-memory file event object created by the watcher and passed to the serializer,
/// which resolves the agent and process and enqueues a FileEventRecord for the
/// DatabaseWriterService to persist. No DB access occurs during construction.
/// </summary>
public sealed record PendingFileEvent
{
    /// <summary>Full path of the changed file or directory.</summary>
    public required string FullPath { get; init; }

    /// <summary>Type of change that occurred.</summary>
    public required FileChangeType ChangeType { get; init; }

    /// <summary>Previous full path; non-null only for Renamed events.</summary>
    public string? OldPath { get; init; }

    /// <summary>UTC timestamp of detection.</summary>
    public required DateTime DetectedUtc { get; init; }

    /// <summary>
    /// False for directory-watcher events whose path does not exactly match any
    /// alert-enabled monitored folder. Events from the file watcher or from any
    /// path that matches an IncludeSubfolders folder are always sent (true).
    /// </summary>
    public bool SendAlerts { get; init; }
}
