namespace QuaveNex.Models;

/// <summary>
/// One archived state of a file. A manifest row - a thin pointer into the
/// content-addressed blob store (<see cref="Hash"/> is a reference, NEVER a path).
/// Append-only; denormalised path/times so the version list reads off the manifest
/// without a blob read. The DB's <c>file_versions</c> keyset contract.
/// Kind: 'version' (content in blob store), 'absent' (deleted/moved - no content),
/// 'skipped' (over the size cap / unreadable / eviction-pruned - no content).
/// </summary>
public sealed record FileVersion(
    long Id,
    string Path,
    string Kind,
    string? Hash,
    DateTime AtUtc,
    long? SizeBytes,
    DateTime? ModifiedUtc,
    long? FileEventId)
{
    /// <summary>
    /// Kind values are stored as these exact strings; renaming one breaks matching against rows
    /// already written.
    /// </summary>
    public const string Version = "version";
    public const string Absent  = "absent";
    public const string Skipped = "skipped";
    /// <summary>
    /// A version <see cref="QuaveNex.Services.IVersionRetention"/> pruned
    /// because it exceeded the plan's per-file keepMax cap. Like 'skipped' it has NO
    /// content (its hash was dereffed; the orphaned blob is swept) but it is NOT a
    /// read-side restore fallback - its content is gone on purpose.
    /// </summary>
    public const string Evicted = "evicted";
    /// <summary>
    /// A recorded directory - the archive marks a folder so the dual-save file
    /// view can list the folders that live beside the time-shot content. NO content,
    /// exactly like 'skipped'/'evicted' ('folder' is in NEITHER is-present kind);
    /// FirstHashForPath already filters Kind<>Version, so a folder row can never be a
    /// restore fallback.
    /// </summary>
    public const string Folder = "folder";

    /// <summary>True when the file existed at this point (a 'version', 'skipped' or 'evicted' row).</summary>
    public bool IsPresent => Kind is Version or Skipped or Evicted;
}
