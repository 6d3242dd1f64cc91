namespace QuaveNex.Models;

/// <summary>
/// A monitored-folder entry from the configuration database.
/// IsSystemAutoAdded distinguishes installer-created entries that are locked against renaming/removal.
/// </summary>
public class MonitoredFolder
{
    /// <summary>
    /// Defaults give a new entry that is enabled, recursive and alerting, while Snapshots stays off
    /// until the user turns it on.
    /// </summary>
    public long Id { get; set; }
    public string Path { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool IncludeSubfolders { get; set; } = true;
    public bool SendAlerts { get; set; } = true;
    /// <summary>
    /// Only this flag marks an installer-created entry; it defaults to false, so entries built in
    /// code are user entries unless set.
    /// </summary>
    public bool IsSystemAutoAdded { get; set; }

    /// <summary>
    /// Per-folder time-shot switch. OFF by default - a folder is
    /// only archived once the user turns this on (the consented default for NetworkHome;
    /// Public is forced OFF by the watcher). Distinct from <see cref="SendAlerts"/>: a folder
    /// can alert on change without being archived/versioned.
    /// </summary>
    public bool Snapshots { get; set; }

    /// <summary>
    /// Per-folder time-shot cutoff. null = "from when I turned it
    /// on" (the file-empty rule then supplies the cutoff), which is what the UX offers.
    /// </summary>
    public DateTime? SnapshotsFromUtc { get; set; }

    /// <summary>
    /// "Don't ask again" for the per-folder prompt the watcher shows on the
    /// first change in an ask-state folder. OFF by default.
    /// </summary>
    public bool SnapshotPromptOff { get; set; }
}
