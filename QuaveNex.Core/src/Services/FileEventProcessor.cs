using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>
/// Turns what the watcher saw into log records, with the facts of the file as it is now, and
/// holds the defaults the log's batch writer runs with when no setting overrides them.
/// </summary>
public static class FileEventProcessor
{
    /// <summary>How long a partly filled batch waits for more events before it is committed.</summary>
    public static readonly TimeSpan DefaultBatchWait = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The record to log for one change. Size and times are read off the disk here, on the
    /// writer's thread, so the watcher never waits on the file system; a file already gone again
    /// is logged without them.
    /// </summary>
    public static FileEventRecord ToRecord(PendingFileEvent change)
    {
        var record = new FileEventRecord
        {
            FileName = Path.GetFileName(change.FullPath),
            FullPath = change.FullPath,
            Directory = Path.GetDirectoryName(change.FullPath) ?? string.Empty,
            Extension = Path.GetExtension(change.FullPath),
            OldPath = change.OldPath,
            ChangeType = change.ChangeType,
            DetectedUtc = change.DetectedUtc,
        };
        if (change.ChangeType == FileChangeType.Deleted)
        {
            return record;
        }

        try
        {
            var file = new FileInfo(change.FullPath);
            if (file.Exists)
            {
                record.SizeBytes = file.Length;
            }

            FileSystemInfo entry = file.Exists ? file : new DirectoryInfo(change.FullPath);
            if (entry.Exists)
            {
                record.CreatedUtc = entry.CreationTimeUtc;
                record.LastModifiedUtc = entry.LastWriteTimeUtc;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return record;
    }
}
