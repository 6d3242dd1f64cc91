/*
 * Stores the activity log, comments and monitored-folder settings in SQLite and reads file history
 * back from it. Each instance method opens its own connection through OpenConnection, directly or
 * via GetMonitoredFolders, and disposes it before returning, so calls share no connection state.
 * Inserts turn missing optional values into NULL and timestamps into round-trip "o" text, and may
 * trim the log afterwards when auto-trim is on. Comments are FileEvents rows that the comment
 * methods pick out by ChangeType and RelatedEventId. ResolveDatabaseLocation is static and works
 * only on files, choosing or migrating the database path before any connection exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using QuaveNex.Models;
using Microsoft.Data.Sqlite;

namespace QuaveNex.Data;

/// <summary>Sqlite data access layer.</summary>
public sealed partial class DatabaseManager
{
    /// <summary>Appends an activity-log record and stores the newly assigned Id on it.</summary>
    public void InsertFileEvent(FileEventRecord record)
    {
        // The connection stays open until the method returns, so the optional trim below runs on
        // the same connection as the insert.
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO FileEvents
    (FileName, FullPath, Directory, Extension, SizeBytes, CreatedUtc, LastModifiedUtc, Author, OldPath, RelatedEventId, ChangeType, DetectedUtc,
     ProcessId, ProcessName, ProcessChain, AgentName, EditorAmbiguous, AgentSessionId)
VALUES
    ($fileName, $fullPath, $directory, $extension, $sizeBytes, $createdUtc, $lastModifiedUtc, $author, $oldPath, $relatedEventId, $changeType, $detectedUtc,
     $processId, $processName, $processChain, $agentName, $editorAmbiguous, $agentSessionId)
RETURNING Id;";

        cmd.Parameters.AddWithValue("$fileName", record.FileName);
        cmd.Parameters.AddWithValue("$fullPath", record.FullPath);
        cmd.Parameters.AddWithValue("$directory", record.Directory);
        // Missing optional values are bound as DBNull, so the column stores SQL NULL rather than
        // an empty string.
        cmd.Parameters.AddWithValue("$extension", record.Extension ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$sizeBytes", (object?)record.SizeBytes ?? DBNull.Value);
        // Timestamps are stored as round-trip ("o") text; the >= comparison in GetOtherChangeCount
        // and MAX(AtUtc) in GetLastSnapshotUtc compare this text directly.
        cmd.Parameters.AddWithValue("$createdUtc", (object?)record.CreatedUtc?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lastModifiedUtc", (object?)record.LastModifiedUtc?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$author", record.Author ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$oldPath", record.OldPath ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$relatedEventId", (object?)record.RelatedEventId ?? DBNull.Value);
        // ChangeType is stored as the enum's name, which is the text that the 'QuaveNex' filters
        // in later queries compare against.
        cmd.Parameters.AddWithValue("$changeType", record.ChangeType.ToString());
        cmd.Parameters.AddWithValue("$detectedUtc", record.DetectedUtc.ToString("o"));
        // The six process and agent parameters come from the shared helper; InsertFileEvents binds
        // the same names and null rules inline.
        AddAttributionParameters(cmd, record);

        // RETURNING Id makes ExecuteScalar yield the new row's Id as a long, and it is written
        // back so callers can refer to this event, for example as another row's RelatedEventId.
        record.Id = (long)cmd.ExecuteScalar()!;

        // The auto-trim setting is read again on every insert, so a change to it takes effect on
        // the next call.
        if (GetAutoTrimEnabled())
        {
            TrimToMaxLogRows(connection);
        }
    }

    /// <summary>
    /// Appends many activity-log records in a single transaction - one
    /// connection, one Commit, one trim pass - reusing the prepared insert.
    /// Each record's Id is assigned on return. On failure the transaction is
    /// rolled back and the exception rethrown.
    /// </summary>
    public int InsertFileEvents(IReadOnlyList<FileEventRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // An empty list returns before any connection or transaction is opened.
        if (records.Count == 0)
        {
            return 0;
        }

        using var connection = OpenConnection();
        // All rows go into one transaction, so either every record is committed or, on failure,
        // none are.
        using var transaction = connection.BeginTransaction();
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText =
                @"INSERT INTO FileEvents
    (FileName, FullPath, Directory, Extension, SizeBytes, CreatedUtc, LastModifiedUtc, Author, OldPath, RelatedEventId, ChangeType, DetectedUtc,
     ProcessId, ProcessName, ProcessChain, AgentName, EditorAmbiguous, AgentSessionId)
VALUES
    ($fileName, $fullPath, $directory, $extension, $sizeBytes, $createdUtc, $lastModifiedUtc, $author, $oldPath, $relatedEventId, $changeType, $detectedUtc,
     $processId, $processName, $processChain, $agentName, $editorAmbiguous, $agentSessionId)
RETURNING Id;";
            // Parameters are created once with declared types and only their values change per
            // row, so one command serves the whole batch.
            var pFileName = cmd.Parameters.Add("$fileName", SqliteType.Text);
            var pFullPath = cmd.Parameters.Add("$fullPath", SqliteType.Text);
            var pDirectory = cmd.Parameters.Add("$directory", SqliteType.Text);
            var pExtension = cmd.Parameters.Add("$extension", SqliteType.Text);
            var pSize = cmd.Parameters.Add("$sizeBytes", SqliteType.Integer);
            var pCreated = cmd.Parameters.Add("$createdUtc", SqliteType.Text);
            var pModified = cmd.Parameters.Add("$lastModifiedUtc", SqliteType.Text);
            var pAuthor = cmd.Parameters.Add("$author", SqliteType.Text);
            var pOldPath = cmd.Parameters.Add("$oldPath", SqliteType.Text);
            var pRelated = cmd.Parameters.Add("$relatedEventId", SqliteType.Integer);
            var pChangeType = cmd.Parameters.Add("$changeType", SqliteType.Text);
            var pDetected = cmd.Parameters.Add("$detectedUtc", SqliteType.Text);
            var pProcessId = cmd.Parameters.Add("$processId", SqliteType.Integer);
            var pProcessName = cmd.Parameters.Add("$processName", SqliteType.Text);
            var pProcessChain = cmd.Parameters.Add("$processChain", SqliteType.Text);
            var pAgentName = cmd.Parameters.Add("$agentName", SqliteType.Text);
            var pAmbiguous = cmd.Parameters.Add("$editorAmbiguous", SqliteType.Integer);
            var pSession = cmd.Parameters.Add("$agentSessionId", SqliteType.Integer);

            // On success this equals records.Count, because every loop pass inserts exactly one
            // row.
            int inserted = 0;
            foreach (FileEventRecord record in records)
            {
                pFileName.Value = record.FileName;
                pFullPath.Value = record.FullPath;
                pDirectory.Value = record.Directory;
                pExtension.Value = record.Extension ?? (object)DBNull.Value;
                pSize.Value = (object?)record.SizeBytes ?? DBNull.Value;
                pCreated.Value = (object?)record.CreatedUtc?.ToString("o") ?? DBNull.Value;
                pModified.Value = (object?)record.LastModifiedUtc?.ToString("o") ?? DBNull.Value;
                pAuthor.Value = record.Author ?? (object)DBNull.Value;
                pOldPath.Value = record.OldPath ?? (object)DBNull.Value;
                pRelated.Value = (object?)record.RelatedEventId ?? DBNull.Value;
                pChangeType.Value = record.ChangeType.ToString();
                pDetected.Value = record.DetectedUtc.ToString("o");
                pProcessId.Value = (object?)record.ProcessId ?? DBNull.Value;
                pProcessName.Value = record.ProcessName ?? (object)DBNull.Value;
                pProcessChain.Value = record.ProcessChain ?? (object)DBNull.Value;
                pAgentName.Value = record.AgentName ?? (object)DBNull.Value;
                // EditorAmbiguous is stored only when a ProcessId is known; without one the column
                // is NULL even if the flag is set, matching AddAttributionParameters.
                pAmbiguous.Value = record.ProcessId == null ? DBNull.Value : (record.EditorAmbiguous ? 1 : 0);
                pSession.Value = (object?)record.AgentSessionId ?? DBNull.Value;

                // Each record receives its Id here, before Commit.
                record.Id = (long)cmd.ExecuteScalar()!;
                inserted++;
            }

            transaction.Commit();

            // Trimming happens after Commit, so an exception from it reaches the catch with the
            // rows already committed, and the rollback attempt there has its own errors swallowed.
            if (GetAutoTrimEnabled())
            {
                TrimToMaxLogRows(connection);
            }

            return inserted;
        }
        catch
        {
            // Rollback errors are swallowed so that the bare throw rethrows the original exception
            // with its stack trace intact.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Binds the attribution columns for the single-row insert, using the same NULL rules as the
    /// bulk loop: a null ProcessId forces editorAmbiguous to NULL.
    /// </summary>
    private static void AddAttributionParameters(SqliteCommand cmd, FileEventRecord record)
    {
        cmd.Parameters.AddWithValue("$processId", (object?)record.ProcessId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$processName", record.ProcessName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$processChain", record.ProcessChain ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$agentName", record.AgentName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$editorAmbiguous", record.ProcessId == null ? DBNull.Value : (record.EditorAmbiguous ? 1 : 0));
        cmd.Parameters.AddWithValue("$agentSessionId", (object?)record.AgentSessionId ?? DBNull.Value);
    }

    /// <summary>
    /// Deletes log entries by Id. Ids that don't exist are skipped silently.
    /// Returns the number of records actually removed.
    /// </summary>
    public int DeleteFileEvents(IEnumerable<long> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // Duplicates are removed first, so [5, 5, 9] runs two deletes and returns at most 2.
        var idList = ids.Distinct().ToList();
        if (idList.Count == 0)
        {
            return 0;
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // One parameterised DELETE is reused for every Id inside the transaction.
            cmd.CommandText = "DELETE FROM FileEvents WHERE Id = $id;";
            var pId = cmd.CreateParameter();
            pId.ParameterName = "$id";
            cmd.Parameters.Add(pId);

            int deleted = 0;
            foreach (long id in idList)
            {
                pId.Value = id;
                // ExecuteNonQuery returns 0 for an Id that is not present, so the sum counts only
                // rows really removed.
                deleted += cmd.ExecuteNonQuery();
            }

            transaction.Commit();
            return deleted;
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Comments live in FileEvents as rows with ChangeType 'QuaveNex' and a RelatedEventId
    /// pointing at the event they annotate. The title is stored in FileName and the text in
    /// Directory. The WHERE clause keeps ordinary log rows from being rewritten.
    /// </summary>
    public void UpdateComment(long id, string commentTitle, string commentText)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Setting Extension to '.fscomment' marks the row as an edited comment, which
        // DeleteComment accepts as one of its two markers.
        cmd.CommandText =
            @"UPDATE FileEvents
SET FileName = $commentTitle,
    Directory = $commentText,
    Extension = '.fscomment'
WHERE Id = $id
  AND ChangeType = 'QuaveNex'
  AND RelatedEventId IS NOT NULL;";
        cmd.Parameters.AddWithValue("$commentTitle", commentTitle);
        cmd.Parameters.AddWithValue("$commentText", commentText);
        cmd.Parameters.AddWithValue("$id", id);
        // Zero affected rows means the Id is missing or is not a comment row, and this is reported
        // as an error; a successful update affects exactly one row.
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("The selected comment no longer exists or cannot be edited.");
        }
    }

    /// <summary>
    /// Deletes one comment row and returns 0 or 1; unlike UpdateComment, a non-matching Id is not
    /// an error.
    /// </summary>
    public int DeleteComment(long id)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // A row qualifies only as a QuaveNex row with a RelatedEventId and either the '.fscomment'
        // extension or the title 'Comment', so ordinary log rows cannot be removed here.
        cmd.CommandText =
            @"DELETE FROM FileEvents
WHERE Id = $id
  AND ChangeType = 'QuaveNex'
  AND RelatedEventId IS NOT NULL
  AND (Extension = '.fscomment' OR FileName = 'Comment');";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes EVERY FileEvents row (log + comments) in one transaction.
    /// Stored file versions are untouched.
    /// </summary>
    public int DeleteAllFileEvents()
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // With no WHERE clause every row is removed; only FileEvents is touched, and the
            // return value is the number of rows deleted.
            cmd.CommandText = "DELETE FROM FileEvents;";
            int deleted = cmd.ExecuteNonQuery();
            transaction.Commit();
            return deleted;
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The versions of one path, newest first, joined to the log entries that
    /// caused them (by FileEventId). Folder snapshots are excluded.
    /// </summary>
    public List<FileHistoryEntry> GetFileHistory(string path, int limit = 500)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // The LEFT JOIN keeps versions whose FileEventId is NULL or points at a deleted event, and
        // then the four event columns read as NULL; v.Id DESC orders versions that share an AtUtc.
        cmd.CommandText =
            @"SELECT v.Id, v.Path, v.Kind, v.Hash, v.AtUtc, v.SizeBytes, v.ModifiedUtc, v.FileEventId,
       v.Source, e.ChangeType, e.ProcessName, e.AgentName
FROM FileVersions v LEFT JOIN FileEvents e ON e.Id = v.FileEventId
WHERE v.Path = $path AND v.Kind <> 'folder'
ORDER BY v.AtUtc DESC, v.Id DESC
LIMIT $limit;";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.Parameters.AddWithValue("$limit", limit);
        var result = new List<FileHistoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals 8 to 11 are read here by position, so the order of the SELECT list must
            // stay in step with these reads.
            result.Add(new FileHistoryEntry(
                ReadFileVersion(reader),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return result;
    }

    /// <summary>
    /// Counts log entries since the cutoff that are not attributed to any
    /// agent and are not QuaveNex's own entries.
    /// </summary>
    public int GetOtherChangeCount(DateTime sinceUtc)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            @"SELECT COUNT(*) FROM FileEvents WHERE DetectedUtc >= $since AND AgentName IS NULL AND ChangeType <> 'QuaveNex';";
        // The cutoff is converted to UTC and formatted the same way as stored DetectedUtc values
        // so that the text comparison lines up.
        cmd.Parameters.AddWithValue("$since", sinceUtc.ToUniversalTime().ToString("o"));
        // COUNT(*) comes back as a 64-bit integer, so it is converted to int here.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Time of the newest stored version (null when there is none).
    /// </summary>
    public DateTime? GetLastSnapshotUtc()
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Only rows of Kind 'version' count, so folder snapshots and other kinds do not move this
        // time.
        cmd.CommandText = "SELECT MAX(AtUtc) FROM FileVersions WHERE Kind = 'version';";
        // MAX over no rows yields NULL, which is not a string, so an empty table gives null
        // instead of a parse error.
        return cmd.ExecuteScalar() is string raw ? ParseUtc(raw) : null;
    }

    /// <summary>
    /// Returns the database path to use together with an optional notice for the user; the notice
    /// is null when nothing worth reporting happened.
    /// </summary>
    public static DatabaseLocation ResolveDatabaseLocation(string legacyDirectory, string sharedDirectory)
    {
        string legacyPath = Path.Combine(legacyDirectory, DatabaseFileName);
        string sharedPath = Path.Combine(sharedDirectory, DatabaseFileName);

        // a database already in the shared location always wins
        if (File.Exists(sharedPath))
        {
            return new DatabaseLocation(sharedPath, null);
        }

        if (!File.Exists(legacyPath))
        {
            // fresh install: use the shared folder, falling back to the legacy
            // folder with a notice when the shared one cannot be created
            try
            {
                // CreateDirectory succeeds without error when the folder already exists.
                Directory.CreateDirectory(sharedDirectory);
                return new DatabaseLocation(sharedPath, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The legacy folder is created too, so the returned path can be opened even on a
                // first run.
                Directory.CreateDirectory(legacyDirectory);
                return new DatabaseLocation(legacyPath,
                    $"Could not create {sharedDirectory} ({ex.Message}); using {legacyDirectory}.");
            }
        }

        // existing database: copy it into the shared folder through a
        // temporary file, verify the copy, then move it into place so the
        // old file remains as a backup
        string tempPath = Path.Combine(sharedDirectory, $"{DatabaseFileName}.moving-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(sharedDirectory);

            // Pooling is off so that disposing these connections releases the file handles before
            // the move or delete below.
            using (var source = new SqliteConnection($"Data Source={legacyPath};Mode=ReadWrite;Pooling=False"))
            using (var destination = new SqliteConnection($"Data Source={tempPath};Pooling=False"))
            {
                source.Open();
                destination.Open();
                // SQLite's backup API copies a consistent image of the legacy database into the
                // temporary file.
                source.BackupDatabase(destination);

                using var check = destination.CreateCommand();
                check.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single value "ok" when the copy is sound; anything
                // else, including null, aborts the migration.
                string? result = check.ExecuteScalar() as string;
                if (result != "ok")
                {
                    throw new InvalidDataException($"integrity check of the copy failed: {result}");
                }
            }

            try
            {
                // File.Move without overwrite throws IOException when the target already exists,
                // which the filter below tells apart from other I/O failures.
                File.Move(tempPath, sharedPath);
            }
            catch (IOException) when (File.Exists(sharedPath))
            {
                // another launch won the race while the copy ran - theirs
                // is the authoritative database
                File.Delete(tempPath);
                return new DatabaseLocation(sharedPath, null);
            }

            // The legacy file is not deleted, so after a successful move both copies exist and
            // only the shared one is used.
            return new DatabaseLocation(sharedPath,
                $"Database moved from {legacyPath} to {sharedPath}. The old file was left in place as a backup.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException)
        {
            try
            {
                // The temporary copy is removed on failure; if that cleanup fails, the error is
                // ignored so the fallback still happens.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            {
            }

            // fall back to the legacy location rather than losing the log
            return new DatabaseLocation(legacyPath,
                $"Could not move the database to {sharedDirectory} ({ex.Message}); still using {legacyPath}.");
        }
    }

    public List<MonitoredFolder> GetMonitoredFolders()
    {
        var list = new List<MonitoredFolder>();
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Results are ordered by Path, and each flag column is read as an integer where 1 means
        // true.
        cmd.CommandText =
            "SELECT Id, Path, IsEnabled, IncludeSubfolders, SendAlerts, IsSystemAutoAdded, Snapshots, SnapshotPrompt, SnapshotsFromUtc FROM MonitoredFolders ORDER BY Path;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new MonitoredFolder
            {
                Id = reader.GetInt64(0),
                Path = reader.GetString(1),
                IsEnabled = reader.GetInt32(2) == 1,
                IncludeSubfolders = reader.GetInt32(3) == 1,
                SendAlerts = reader.GetInt32(4) == 1,
                IsSystemAutoAdded = reader.GetInt32(5) == 1,
                Snapshots = reader.GetInt32(6) == 1,
                SnapshotPromptOff = reader.GetInt32(7) == 1,
                SnapshotsFromUtc = reader.IsDBNull(8) ? null : ParseUtc(reader.GetString(8)),
            });
        }

        return list;
    }

    public MonitoredFolder AddMonitoredFolder(string path, bool includeSubfolders = true)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // INSERT OR IGNORE skips the insert on a constraint conflict, and the following SELECT
        // then returns the Id of the row already stored for that path.
        cmd.CommandText = @"INSERT OR IGNORE INTO MonitoredFolders (Path, IsEnabled, IncludeSubfolders, SendAlerts, IsSystemAutoAdded)
VALUES ($path, 1, $includeSubfolders, 1, 0);
SELECT Id FROM MonitoredFolders WHERE Path = $path;";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.Parameters.AddWithValue("$includeSubfolders", includeSubfolders ? 1 : 0);
        // When no Id comes back, 0 is used instead of throwing on the cast.
        long id = (long)(cmd.ExecuteScalar() ?? 0L);
        // The returned object is built from the arguments, not read back, so for a path that
        // already existed its flags may differ from what is stored.
        return new MonitoredFolder
        {
            Id = id,
            Path = path,
            IsEnabled = true,
            IncludeSubfolders = includeSubfolders,
            SendAlerts = true
        };
    }

    /// <summary>
    /// System folders are added with subfolders included, alerts off and the auto-added flag set;
    /// an existing row is left unchanged.
    /// </summary>
    public void AddSystemAutoFolder(string path)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT OR IGNORE INTO MonitoredFolders (Path, IsEnabled, IncludeSubfolders, SendAlerts, IsSystemAutoAdded)
VALUES ($path, 1, 1, 0, 1);";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.ExecuteNonQuery();
    }

    public List<MonitoredFolder> GetSystemAutoAddedFolders()
    {
        // All folders are loaded and then filtered in memory through GetMonitoredFolders, so the
        // order by Path is kept.
        return GetMonitoredFolders().Where(f => f.IsSystemAutoAdded).ToList();
    }

    public void RemoveSystemAutoAddedFolders()
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Removes only rows flagged as auto-added; folders the user added are kept.
        cmd.CommandText = "DELETE FROM MonitoredFolders WHERE IsSystemAutoAdded = 1;";
        cmd.ExecuteNonQuery();
    }

    public void SetSystemAutoAddedFoldersEnabled(bool enabled)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Only auto-added folders are switched on or off; user folders keep their own IsEnabled
        // value.
        cmd.CommandText = "UPDATE MonitoredFolders SET IsEnabled = $enabled WHERE IsSystemAutoAdded = 1;";
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    public void RemoveMonitoredFolder(long id)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // An unknown Id deletes nothing and raises no error, which also holds for the two update
        // methods below.
        cmd.CommandText = "DELETE FROM MonitoredFolders WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetMonitoredFolderEnabled(long id, bool isEnabled)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET IsEnabled = $enabled WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$enabled", isEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetMonitoredFolderIncludeSubfolders(long id, bool includeSubfolders)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET IncludeSubfolders = $include WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$include", includeSubfolders ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
