using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace QuaveNex.Data;

public sealed partial class DatabaseManager
{
    public void SetThemeMode(string mode)
    {
        // Per-user setting keys: release installs are per-machine, so every Windows
        // account would otherwise share one recorded theme.
        SetSetting($"ThemeMode:{Environment.UserName}", mode);
    }

    public bool GetSetupDone()
    {
        // Only an exact "1" counts as done, so a missing value means setup has not run.
        return GetSetting("SetupDone") == "1";
    }

    public void SetSetupDone()
    {
        SetSetting("SetupDone", "1");
    }

    /// <summary>
    /// "Start QuaveNex at Windows sign-in" preference. Null means never decided
    /// yet; per-user key so every sign-in account keeps its own answer.
    /// </summary>
    public bool? GetStartAtSignIn()
    {
        // Any value other than "1" or "0", including a missing one, reads as undecided.
        return GetSetting($"StartAtSignIn:{Environment.UserName}") switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };
    }
    public void SetStartAtSignIn(bool on)
    {
        SetSetting($"StartAtSignIn:{Environment.UserName}", on ? "1" : "0");
    }

    /// <summary>
    /// Highest tour version this account has seen (0 = never). Per-user key, like
    /// the theme, because several Windows accounts may share one install.
    /// </summary>
    public int GetTourSeenVersion()
    {
        return GetIntSetting($"TourSeenVersion:{Environment.UserName}", 0, 0, int.MaxValue);
    }

    public void SetTourSeenVersion(int version)
    {
        SetSetting($"TourSeenVersion:{Environment.UserName}", version.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whether closing the window minimizes the app to the tray instead of exiting
    /// (shared with the service through the database). Defaults to on.
    /// </summary>
    public bool GetMinimizeToTray()
    {
        // Only an explicit "0" turns this off, so a missing value reads as on.
        return GetSetting("MinimizeToTray") != "0";
    }

    public void SetMinimizeToTray(bool minimizeToTray)
    {
        SetSetting("MinimizeToTray", minimizeToTray ? "1" : "0");
    }

    /// <summary>
    /// How many recent FileEvents are kept (null = keep everything).
    /// </summary>
    public int? GetMaxLogRows()
    {
        var raw = GetSetting("MaxLogRows");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Zero, negative or unparsable values read as "no cap" rather than as a cap.
        if (!int.TryParse(raw, out var value) || value <= 0)
        {
            return null;
        }

        return value;
    }

    public void SetMaxLogRows(int? maxRows)
    {
        // Null or a non-positive value is stored as an empty string, which reads back as no cap.
        SetSetting("MaxLogRows", maxRows.HasValue && maxRows.Value > 0 ? maxRows.Value.ToString() : string.Empty);
    }

    /// <summary>
    /// Whether the automatic trim is on (default on); only an explicit "0" turns it off.
    /// </summary>
    public bool GetAutoTrimEnabled()
    {
        return GetSetting("AutoTrimEnabled") != "0";
    }

    public void SetAutoTrimEnabled(bool enabled)
    {
        SetSetting("AutoTrimEnabled", enabled ? "1" : "0");
    }

    /// <summary>
    /// Whether engine monitoring is manually paused (the "Pause all" state) - persisted
    /// so the pause survives a restart instead of silently resuming. Missing or
    /// unrecognized values read as off, so live monitoring is the default.
    /// </summary>
    public bool GetMonitoringPaused()
    {
        return GetSetting(MonitoringPausedSetting) == "1";
    }

    public void SetMonitoringPaused(bool paused)
    {
        SetSetting(MonitoringPausedSetting, paused ? "1" : "0");
    }

    /// <summary>
    /// Whether the agent's finished state raises an attention alert (default on).
    /// </summary>
    public bool GetAgentFinishedAlerts()
    {
        return GetSetting("AgentFinishedAlerts") != "0";
    }

    public void SetAgentFinishedAlerts(bool on)
    {
        SetSetting("AgentFinishedAlerts", on ? "1" : "0");
    }

    public int GetQueueCapacity()
    {
        return GetIntSetting("QueueCapacity", 50_000, 1_000, 1_000_000);
    }

    public void SetQueueCapacity(int value)
    {
        SetSetting("QueueCapacity", value.ToString());
    }

    public int GetBatchSize()
    {
        return GetIntSetting("BatchSize", 250, 1, 5_000);
    }

    public void SetBatchSize(int value)
    {
        SetSetting("BatchSize", value.ToString());
    }

    public int GetBatchWaitMilliseconds()
    {
        // The default follows the processor's own default batch wait, so an unset value behaves
        // the same in both places.
        return GetIntSetting("BatchWaitMilliseconds", (int)QuaveNex.Services.FileEventProcessor.DefaultBatchWait.TotalMilliseconds, 10, 10_000);
    }

    public void SetBatchWaitMilliseconds(int value)
    {
        SetSetting("BatchWaitMilliseconds", value.ToString());
    }

    public int GetStatusRefreshMilliseconds()
    {
        return GetIntSetting("StatusRefreshMilliseconds", 500, 100, 10_000);
    }

    public void SetStatusRefreshMilliseconds(int value)
    {
        SetSetting("StatusRefreshMilliseconds", value.ToString());
    }

    public int GetGridRefreshMilliseconds()
    {
        return GetIntSetting("GridRefreshMilliseconds", 1_000, 250, 30_000);
    }

    public void SetGridRefreshMilliseconds(int value)
    {
        SetSetting("GridRefreshMilliseconds", value.ToString());
    }

    private int GetIntSetting(string key, int defaultValue, int minimum, int maximum)
    {
        // Out-of-range stored values are clamped rather than replaced by the default. For example,
        // a stored BatchSize of "0" reads as 1, while "abc" or a missing value reads as 250.
        return int.TryParse(GetSetting(key), out var value)
            ? Math.Clamp(value, minimum, maximum)
            : defaultValue;
    }

    /// <summary>
    /// Deletes the oldest FileEvents beyond the configured row cap, if one is set.
    /// </summary>
    public void EnforceMaxLogRows()
    {
        using var conn = OpenConnection();
        TrimToMaxLogRows(conn);
    }

    private void TrimToMaxLogRows(SqliteConnection conn)
    {
        var max = GetMaxLogRows();
        // When no cap is set, the log is never trimmed.
        if (!max.HasValue)
        {
            return;
        }

        using var cmd = conn.CreateCommand();
        // The newest $max rows by DetectedUtc are kept and everything else is deleted. For
        // example, with a cap of 1000 and 1200 rows, the 200 oldest go.
        cmd.CommandText = "DELETE FROM FileEvents\n" +
                          "WHERE Id NOT IN (\n" +
                          "    SELECT Id FROM FileEvents ORDER BY DetectedUtc DESC LIMIT $max\n" +
                          ");";
        cmd.Parameters.AddWithValue("$max", max.Value);
        cmd.ExecuteNonQuery();
    }

    private static void EnsureSnapshotSchema(SqliteConnection conn)
    {
        // Snapshot columns, added in place so an upgrading install keeps its
        // history: FileVersions rows gain file facts, and MonitoredFolders gains
        // the per-folder Snapshots switch (opt-in, default off).
        EnsureColumnExists(conn, "FileVersions", "SizeBytes", "INTEGER");
        // An added column is NULL for existing rows, so earlier versions keep null size, modified
        // time and source.
        EnsureColumnExists(conn, "FileVersions", "ModifiedUtc", "TEXT");
        EnsureColumnExists(conn, "FileVersions", "Source", "TEXT");
        // Existing folders get 0 here, so snapshots stay off until they are turned on.
        EnsureColumnExists(conn, "MonitoredFolders", "Snapshots", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "MonitoredFolders", "SnapshotPrompt", "INTEGER NOT NULL DEFAULT 0");

        using var index = conn.CreateCommand();
        index.CommandText = "CREATE INDEX IF NOT EXISTS IX_FileVersions_FileEventId ON FileVersions(FileEventId);\n" +
                            "CREATE INDEX IF NOT EXISTS IX_FileVersions_Hash ON FileVersions(Hash);";
        index.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns file-version capture on or off for one watched folder. Turning it off also
    /// clears the promise start, so re-enabling re-promises from that moment - nothing
    /// from the off period becomes undoable.
    /// </summary>
    public void SetMonitoredFolderSnapshots(long id, bool on)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Turning snapshots on leaves SnapshotsFromUtc as it is. Turning them off clears it.
        cmd.CommandText = on
            ? "UPDATE MonitoredFolders SET Snapshots = 1 WHERE Id = $id;"
            : "UPDATE MonitoredFolders SET Snapshots = 0, SnapshotsFromUtc = NULL WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts a folder's undo promise once its first copies are taken; a promise already running
    /// keeps its start, and a folder with snapshots off has none.
    /// </summary>
    public void SetSnapshotsFromUtc(long id, DateTime utc)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET SnapshotsFromUtc = $from WHERE Id = $id AND Snapshots = 1 AND SnapshotsFromUtc IS NULL;";
        cmd.Parameters.AddWithValue("$from", utc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Whether the folder's add/change prompt is muted ("Don't ask again").
    /// Per folder, so muting one folder leaves the others prompting.
    /// </summary>
    public void SetMonitoredFolderSnapshotPrompt(long id, bool dontAsk)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET SnapshotPrompt = $dontAsk WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$dontAsk", dontAsk ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The snapshot store's capture policy, from shared Settings: the per-file
    /// size cap, the user's own skip folders/extensions, the retention floor in
    /// days, and the store-size byte budget.
    /// </summary>
    public QuaveNex.Snapshots.SnapshotPolicy GetSnapshotPolicy()
    {
        // The bounds are as follows. Per-file cap: default 25 MiB, range 1 KiB to 4 GiB. Keep
        // days: default 7, range 1 to 3650. Store budget: default 2 GiB, range 64 MiB to 1 TiB.
        return QuaveNex.Snapshots.SnapshotPolicy.Create(
            GetLongSetting("SnapshotMaxFileBytes", 25L * 1024 * 1024, 1024, 4096L * 1024 * 1024),
            GetSnapshotUserSkipFolders(),
            GetSnapshotUserSkipExtensions(),
            GetIntSetting("SnapshotKeepDays", 7, 1, 3650),
            GetLongSetting("SnapshotMaxStoreBytes", 2L * 1024 * 1024 * 1024, 64L * 1024 * 1024, 1024L * 1024 * 1024 * 1024));
    }

    public IReadOnlyList<string> GetSnapshotUserSkipFolders()
    {
        return SplitList(GetSetting("SnapshotSkipFolders"));
    }

    public IReadOnlyList<string> GetSnapshotUserSkipExtensions()
    {
        return SplitList(GetSetting("SnapshotSkipExtensions"));
    }

    public void SetSnapshotLimits(long maxFileBytes, IEnumerable<string> userSkipFolders,
        IEnumerable<string> userSkipExtensions, int keepDays, long maxStoreBytes)
    {
        SetSetting("SnapshotMaxFileBytes", maxFileBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Entries are joined with ';', which SplitList splits on. An entry containing ';'
        // therefore reads back as two entries. Blank entries are dropped.
        SetSetting("SnapshotSkipFolders", string.Join(';', userSkipFolders.Select(f => f.Trim()).Where(f => f.Length > 0)));
        SetSetting("SnapshotSkipExtensions", string.Join(';', userSkipExtensions.Select(e => e.Trim()).Where(e => e.Length > 0)));
        SetSetting("SnapshotKeepDays", keepDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetSetting("SnapshotMaxStoreBytes", maxStoreBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// When retention last ran (null when never), so the retention pass can run once a
    /// day without a separate scheduler.
    /// </summary>
    public DateTime? GetLastSnapshotCleanupUtc()
    {
        var raw = GetSetting("LastSnapshotCleanupUtc");
        // A missing or empty value means retention has never run.
        return string.IsNullOrEmpty(raw) ? null : ParseUtc(raw);
    }

    public void SetLastSnapshotCleanupUtc(DateTime utc)
    {
        SetSetting("LastSnapshotCleanupUtc", utc.ToString("o"));
    }

    private long GetLongSetting(string key, long defaultValue, long minimum, long maximum)
    {
        // Invariant parsing matches the invariant formatting used in SetSnapshotLimits.
        return long.TryParse(GetSetting(key), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, minimum, maximum)
            : defaultValue;
    }

    private static IReadOnlyList<string> SplitList(string? value)
    {
        // Empty entries and surrounding spaces are removed, so a missing setting yields an empty
        // list.
        return (value ?? string.Empty).Split(';').Select(entry => entry.Trim()).Where(entry => entry.Length > 0).ToList();
    }

    /// <summary>
    /// Records one version row for a just-captured file, deduping against the
    /// file's latest row: an unchanged (kind, hash) must not stack a second row.
    /// Returns true when a row was written. Folder rows always append.
    /// </summary>
    public bool RecordFileVersion(string path, string kind, string? hash, DateTime atUtc,
        long? sizeBytes = null, DateTime? modifiedUtc = null, long? fileEventId = null, string? source = null)
    {
        using var conn = OpenConnection();
        // The read of the latest row and the insert share one transaction, so the dedupe check and
        // the write see the same state.
        using var tx = conn.BeginTransaction();
        // Folder rows skip the dedupe and always append.
        if (kind != "folder")
        {
            var latest = LatestFileVersion(conn, tx, path);
            // Only the latest row is compared. A file that changes A→B→A records three rows, while
            // A→A records one. The hash comparison ignores case, and a null hash matches a null
            // hash.
            if (latest != null && latest.Kind == kind && string.Equals(latest.Hash, hash, StringComparison.OrdinalIgnoreCase))
            {
                // Returning before Commit disposes the transaction uncommitted, so nothing is
                // written.
                return false;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO FileVersions (Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId, Source)\n" +
                          "VALUES ($path, $kind, $hash, $at, $size, $modified, $event, $source);";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.Parameters.AddWithValue("$kind", kind);
        // Hashes are stored lowercase so equality lookups elsewhere (eviction, unreferenced
        // objects) match regardless of input case.
        cmd.Parameters.AddWithValue("$hash", hash?.ToLowerInvariant() ?? (object)DBNull.Value);
        // All instants are normalised to UTC round-trip text, so that text ordering in the AtUtc
        // comparisons and ORDER BY matches time ordering.
        cmd.Parameters.AddWithValue("$at", atUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$size", sizeBytes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$modified", modifiedUtc?.ToUniversalTime().ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$event", fileEventId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$source", source ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();

        tx.Commit();
        return true;
    }

    /// <summary>
    /// Upserts one SnapshotObjects accounting row for a blob just written: a
    /// pre-existing hash only has its last-used time refreshed, a new hash
    /// inserts with the given sizes.
    /// </summary>
    public void RecordSnapshotObject(string hash, long sizeBytes, long storedBytes)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // A new object starts with RefCount 0. On a conflict only LastUsedUtc changes, and the
        // first recorded sizes are kept.
        cmd.CommandText = "INSERT INTO SnapshotObjects (Hash, SizeBytes, StoredBytes, RefCount, LastUsedUtc)\n" +
                          "VALUES ($hash, $size, $stored, 0, $now)\n" +
                          "ON CONFLICT(Hash) DO UPDATE SET LastUsedUtc = $now;";
        // The hash is lowercased so it matches the lowercase hashes stored in FileVersions.
        cmd.Parameters.AddWithValue("$hash", hash.ToLowerInvariant());
        cmd.Parameters.AddWithValue("$size", sizeBytes);
        cmd.Parameters.AddWithValue("$stored", storedBytes);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public QuaveNex.Models.FileVersion? GetLatestFileVersion(string path)
    {
        using var conn = OpenConnection();
        return LatestFileVersion(conn, null, path);
    }

    /// <summary>
    /// The newest file (non-folder) row for <paramref name="path"/> strictly before
    /// the given instant - the version the file had when the bulk job began,
    /// superseded or not. Null when the job predates every recorded version.
    /// </summary>
    public QuaveNex.Models.FileVersion? GetFileVersionBefore(string path, DateTime beforeUtc)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId FROM FileVersions\n" +
                          "WHERE Path = $path AND Kind <> 'folder' AND AtUtc < $before\n" +
                          "ORDER BY AtUtc DESC, Id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.Parameters.AddWithValue("$before", beforeUtc.ToUniversalTime().ToString("o"));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadFileVersion(reader) : null;
    }

    /// <summary>
    /// Every recorded row for one path oldest first.
    /// </summary>
    public List<QuaveNex.Models.FileVersion> GetFileVersions(string path)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId FROM FileVersions WHERE Path = $path ORDER BY AtUtc, Id;";
        cmd.Parameters.AddWithValue("$path", path);
        return ReadFileVersions(cmd);
    }

    /// <summary>
    /// The newest non-folder row per file under <paramref name="folder"/> (the
    /// bulk-job diff baseline), kept only when it is a version, skipped or evicted row.
    /// </summary>
    public List<QuaveNex.Models.FileVersion> GetLatestFileVersionsUnder(string folder)
    {
        // A trailing separator is trimmed first so that "C:\Data\" and "C:\Data" build the same
        // bounds instead of "C:\Data\\".
        var prefix = folder.TrimEnd(Path.DirectorySeparatorChar);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Rows are ranked per path before the Kind filter is applied. A path whose newest row is
        // 'absent' therefore drops out entirely, rather than falling back to an older 'version'
        // row.
        cmd.CommandText = "SELECT Id, Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId FROM (\n" +
                          "    SELECT *, ROW_NUMBER() OVER (PARTITION BY Path ORDER BY AtUtc DESC, Id DESC) AS Newest\n" +
                          "    FROM FileVersions\n" +
                          "    WHERE Path > $from AND Path < $to AND Kind <> 'folder')\n" +
                          "WHERE Newest = 1 AND Kind IN ('version', 'skipped', 'evicted');";
        cmd.Parameters.AddWithValue("$from", prefix + Path.DirectorySeparatorChar);
        // The character right after the separator in ordinal order (']' after '\', '0' after '/')
        // closes the half-open text range from "prefix\" to "prefix]", which matches exactly the
        // paths that start with "prefix\". For example,
        // folder "C:\Data" gives the bounds "C:\Data\" and "C:\Data]", which takes in
        // "C:\Data\a.txt" but not "C:\DataOld\a.txt". This relies on SQLite's default binary
        // comparison of the Path column.
        cmd.Parameters.AddWithValue("$to", prefix + (char)(Path.DirectorySeparatorChar + 1));
        return ReadFileVersions(cmd);
    }

    /// <summary>
    /// The store panel's inventory numbers plus the count of enabled folders with
    /// snapshots on, in one round trip.
    /// </summary>
    public SnapshotStats GetSnapshotStats()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM FileVersions WHERE Kind = 'version'),\n" +
                          "       (SELECT COUNT(*) FROM SnapshotObjects),\n" +
                          "       (SELECT IFNULL(SUM(StoredBytes), 0) FROM SnapshotObjects),\n" +
                          "       (SELECT IFNULL(SUM(SizeBytes), 0) FROM SnapshotObjects),\n" +
                          "       (SELECT COUNT(*) FROM MonitoredFolders WHERE Snapshots = 1 AND IsEnabled = 1);";
        using var reader = cmd.ExecuteReader();
        // A SELECT of scalar subqueries always yields exactly one row, and IFNULL turns an empty
        // SUM into 0.
        reader.Read();
        return new SnapshotStats(
            Versions: reader.GetInt64(0),
            Copies: reader.GetInt64(1),
            StoredBytes: reader.GetInt64(2),
            OriginalBytes: reader.GetInt64(3),
            FoldersOn: reader.GetInt32(4));
    }

    private static QuaveNex.Models.FileVersion? LatestFileVersion(SqliteConnection conn, SqliteTransaction? tx, string path)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id, Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId FROM FileVersions\n" +
                          "WHERE Path = $path AND Kind <> 'folder'\n" +
                          "ORDER BY AtUtc DESC, Id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$path", path);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadFileVersion(reader) : null;
    }

    private static List<QuaveNex.Models.FileVersion> ReadFileVersions(SqliteCommand cmd)
    {
        var results = new List<QuaveNex.Models.FileVersion>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadFileVersion(reader));
        }

        return results;
    }

    private static QuaveNex.Models.FileVersion ReadFileVersion(SqliteDataReader reader)
    {
        return new QuaveNex.Models.FileVersion(
            Id: reader.GetInt64(0),
            Path: reader.GetString(1),
            Kind: reader.GetString(2),
            Hash: reader.IsDBNull(3) ? null : reader.GetString(3),
            AtUtc: ParseUtc(reader.GetString(4)),
            SizeBytes: reader.IsDBNull(5) ? null : reader.GetInt64(5),
            ModifiedUtc: reader.IsDBNull(6) ? null : ParseUtc(reader.GetString(6)),
            FileEventId: reader.IsDBNull(7) ? null : reader.GetInt64(7));
    }

    public void ClearSnapshotHistory()
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Every file-version capture is an undo snapshot, so clearing the
        // undo history also clears the capture rows and the store accounting.
        // SnapshotsFromUtc resets so the promise restarts from here.
        cmd.CommandText = "DELETE FROM FileVersions;\n" +
                          "DELETE FROM SnapshotObjects;\n" +
                          "UPDATE MonitoredFolders SET SnapshotsFromUtc = NULL;";
        cmd.ExecuteNonQuery();

        tx.Commit();
    }

    /// <summary>
    /// Retention's history half: drops every version row older than the cutoff
    /// except the newest pre-cutoff non-folder row of each path; absent and folder
    /// rows older than the cutoff always go. Returns the version rows deleted.
    /// </summary>
    public int DeleteFileVersionsBefore(DateTime cutoffUtc)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // For each path, the newest non-folder row before the cutoff survives, because it is the
        // state the file was in at the cutoff. Every older row goes, and so do all pre-cutoff
        // 'absent' and 'folder' rows. For example, with the cutoff at day 10 and version rows on
        // days 2, 5 and 12, only the day-2 row is deleted. If the day-5 row were 'absent', it
        // would be deleted as well, and day 2 would be kept.
        cmd.CommandText = "DELETE FROM FileVersions\n" +
                          "WHERE AtUtc < $cutoff\n" +
                          "  AND (Kind IN ('absent', 'folder')\n" +
                          "       OR Id NOT IN (\n" +
                          "           SELECT Id FROM (\n" +
                          "               SELECT Id, ROW_NUMBER() OVER (PARTITION BY Path ORDER BY AtUtc DESC, Id DESC) AS Newest\n" +
                          "               FROM FileVersions\n" +
                          "               WHERE AtUtc < $cutoff AND Kind <> 'folder')\n" +
                          "           WHERE Newest = 1));";
        // AtUtc is stored as round-trip ("o") UTC text, so the cutoff must be formatted the same
        // way for the text comparison to order correctly.
        cmd.Parameters.AddWithValue("$cutoff", cutoffUtc.ToUniversalTime().ToString("o"));
        var deleted = cmd.ExecuteNonQuery();

        tx.Commit();
        return deleted;
    }

    /// <summary>
    /// Objects no live version row names and no undo-run file restores - the
    /// only objects the retention sweep may delete.
    /// </summary>
    public List<(string Hash, long StoredBytes)> GetUnreferencedSnapshotObjects()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT o.Hash, o.StoredBytes FROM SnapshotObjects o\n" +
                          "WHERE NOT EXISTS (SELECT 1 FROM FileVersions v WHERE v.Hash = o.Hash AND v.Kind = 'version')\n" +
                          "  AND NOT EXISTS (SELECT 1 FROM UndoRunFiles f WHERE f.Before = 'sha256:' || o.Hash);";
        return ReadHashBytes(cmd);
    }

    /// <summary>
    /// Every accounting hash, for the scavenger's disk walk.
    /// </summary>
    public HashSet<string> GetSnapshotObjectHashes()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Hash FROM SnapshotObjects;";
        // Case-insensitive matching, so blob names found on disk match regardless of the case of
        // their hex.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(reader.GetString(0));
        }

        return results;
    }

    /// <summary>
    /// Drops accounting rows only; version rows are left as they are.
    /// </summary>
    public void DeleteSnapshotObjectRows(IEnumerable<string> hashes)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM SnapshotObjects WHERE Hash = $hash;";
        // One prepared parameter is reused for every hash, and all the deletes commit together.
        var hashParam = cmd.Parameters.Add("$hash", SqliteType.Text);
        foreach (var hash in hashes)
        {
            // The hash is used as given, with no lowercasing, so it must already match the stored
            // case.
            hashParam.Value = hash;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public long GetSnapshotStoreBytes()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT IFNULL(SUM(StoredBytes), 0) FROM SnapshotObjects;";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Eviction candidates, oldest first: objects named by version rows but not
    /// by any path's current version, ordered by the newest version row that
    /// names them. Evicting one marks its rows 'evicted' and leaves current state untouched.
    /// </summary>
    public List<(string Hash, long StoredBytes)> GetEvictionCandidates()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // "Current" is the hash of each path's newest non-folder row, and only when that row is a
        // 'version'. Those objects are never offered for eviction. Because of the inner join,
        // objects no version row names are not returned here either.
        cmd.CommandText = "WITH Current AS (\n" +
                          "    SELECT Hash FROM (\n" +
                          "        SELECT Hash, Kind, ROW_NUMBER() OVER (PARTITION BY Path ORDER BY AtUtc DESC, Id DESC) AS Newest\n" +
                          "        FROM FileVersions WHERE Kind <> 'folder')\n" +
                          "    WHERE Newest = 1 AND Kind = 'version')\n" +
                          "SELECT o.Hash, o.StoredBytes FROM SnapshotObjects o\n" +
                          "JOIN FileVersions v ON v.Hash = o.Hash AND v.Kind = 'version'\n" +
                          "WHERE o.Hash NOT IN (SELECT Hash FROM Current)\n" +
                          "GROUP BY o.Hash\n" +
                          "ORDER BY MAX(v.AtUtc);";
        return ReadHashBytes(cmd);
    }

    /// <summary>
    /// Makes this object evicted while keeping its version rows (they read as
    /// 'evicted') and drops the accounting row.
    /// </summary>
    public void EvictSnapshotObject(string hash)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Both statements run in one transaction, so a version row never reads 'version' after its
        // accounting row is gone. The matching rows stay in place as 'evicted', so history still
        // shows the file existed.
        cmd.CommandText = "UPDATE FileVersions SET Kind = 'evicted' WHERE Hash = $hash AND Kind = 'version';\n" +
                          "DELETE FROM SnapshotObjects WHERE Hash = $hash;";
        // Hashes are stored lowercase, so the argument is lowered to match rows whatever case it
        // arrives in.
        cmd.Parameters.AddWithValue("$hash", hash.ToLowerInvariant());
        cmd.ExecuteNonQuery();

        tx.Commit();
    }

    private static List<(string Hash, long StoredBytes)> ReadHashBytes(SqliteCommand cmd)
    {
        var results = new List<(string Hash, long StoredBytes)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add((reader.GetString(0), reader.GetInt64(1)));
        }

        return results;
    }

    private static void EnsureUndoSchema(SqliteConnection conn)
    {
        // Landmark window: when this folder's undo promise started.
        EnsureColumnExists(conn, "MonitoredFolders", "SnapshotsFromUtc", "TEXT");

        using var index = conn.CreateCommand();
        // The OldPath index is partial, covering only rows where OldPath is set.
        index.CommandText = "CREATE INDEX IF NOT EXISTS IX_FileVersions_AtUtc ON FileVersions(AtUtc);\n" +
                            "CREATE INDEX IF NOT EXISTS IX_FileEvents_OldPath ON FileEvents(OldPath) WHERE OldPath IS NOT NULL;";
        index.ExecuteNonQuery();
    }
}
