using System.Globalization;
using System.Text.Json.Nodes;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Snapshots;
using Microsoft.Data.Sqlite;

namespace QuaveNex.Mcp;

/// <summary>
/// Reads the log that QuaveNex writes. The connection is read-only;
/// the service owns the file.
/// </summary>
public sealed class LogReader
{
    public const int MaxRows = 200;
    private const string OwnAgentName = "QuaveNex";

    private readonly string _connectionString;

    public LogReader(string databasePath)
    {
        DatabasePath = databasePath;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();
    }

    public string DatabasePath { get; }

    public static string DefaultDatabasePath()
    {
        var overridden = Environment.GetEnvironmentVariable("QUAVENEX_DATA_DIR");
        // An empty variable counts as unset and falls back to the shared application-data folder.
        var folder = !string.IsNullOrEmpty(overridden)
            ? overridden
            : Path.Combine(Environment.GetFolderPath(
                  Environment.SpecialFolder.CommonApplicationData), OwnAgentName);
        return Path.Combine(folder, "QuaveNex.db");
    }

    private SqliteConnection Open()
    {
        // This check comes first so a missing log gives a clear message; it also stops the open
        // from going ahead when the file isn't there.
        if (!File.Exists(DatabasePath))
            throw new FileNotFoundException(
                $"QuaveNexAI's log isn't at {DatabasePath}. Is QuaveNexAI installed?");
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Wait out the service's writes rather than failing.
        using (var cmd = conn.CreateCommand())
        {
            // The busy timeout is in milliseconds: a query waits up to 3 seconds for a lock before
            // it fails.
            cmd.CommandText = "PRAGMA busy_timeout = 3000;";
            cmd.ExecuteNonQuery();
        }
        return conn;
    }

    public JsonObject RecentChanges(string? folder, double hours, string? agent, int limit)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var where = new List<string>
        {
            // The service's own "is it alive" touches never concern an agent.
            "ChangeType <> 'QuaveNex'",
            "DetectedUtc >= $since",
        };
        cmd.Parameters.AddWithValue("$since", Since(hours));
        if (!string.IsNullOrEmpty(folder))
        {
            // Trimming and re-adding the separator makes "C:\src" and "C:\src\" give the same
            // prefix.
            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            where.Add("FullPath >= $prefix AND FullPath < $prefixEnd");
            cmd.Parameters.AddWithValue("$prefix", full);
            // The exclusive upper bound swaps the trailing separator for the next character up
            // (']' after '\', '0' after '/'), so
            // the range takes in every path under the folder and nothing beside it. For C:\src
            // that is "C:\src\" <= FullPath < "C:\src]", which keeps C:\src2\a.txt out and lets
            // the prefix be matched without LIKE and its wildcards.
            cmd.Parameters.AddWithValue("$prefixEnd", full[..^1] + (char)(Path.DirectorySeparatorChar + 1));
        }
        if (!string.IsNullOrEmpty(agent))
        {
            where.Add("AgentName LIKE $agent");
            cmd.Parameters.AddWithValue("$agent", $"%{agent}%");
        }
        cmd.CommandText =
            "SELECT DetectedUtc, ChangeType, FullPath, OldPath, ProcessName, AgentName, AgentSessionId\n" +
            $"FROM FileEvents WHERE {string.Join(" AND ", where)}\n" +
            "ORDER BY Id DESC LIMIT $limit;";
        // One row past the limit is fetched so WithMore can tell whether more exist; it drops that
        // extra row before returning.
        cmd.Parameters.AddWithValue("$limit", Clamp(limit, 50) + 1);

        var rows = new JsonArray();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new JsonObject
            {
                ["time"] = Local(reader.GetString(0)),
                ["change"] = reader.GetString(1),
                ["path"] = reader.GetString(2),
                ["old_path"] = reader.IsDBNull(3) ? null : reader.GetString(3),
                ["program"] = reader.IsDBNull(4) ? null : reader.GetString(4),
                ["agent"] = reader.IsDBNull(5) ? null : reader.GetString(5),
                ["session"] = reader.IsDBNull(6) ? null : reader.GetInt64(6),
            });
        }
        return WithMore(rows, Clamp(limit, 50), "changes", "newest first");
    }

    public JsonObject AgentSessions(double hours, string? agent, int limit)
    {
        using var conn = Open();
        // The skip-folders setting decides which files the per-session result
        // counts: `changed`/`created`/`deleted` count only what was outside
        // those folders, and `in_skipped_folders` counts the rest.
        var policy = Policy(conn);

        // The service's own bookkeeping is in the log as an agent,
        // "QuaveNex"; leave it out, and only report sessions that
        // changed a file.
        // Read the session list first and close that reader: the per-session
        // work below opens its own, and SQLite won't let one command read
        // while another is reading on the same (unpooled) connection.
        var sessions = new List<(long Id, string Agent, string Started, string LastUtc, string? Note, string? Undone)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                "SELECT s.Id, s.Agent, s.FirstUtc, s.LastUtc, s.Note, s.UndoneUtc FROM AgentSessions s\n" +
                "WHERE s.LastUtc >= $since AND s.Agent <> $own AND (s.Agent LIKE $agent)\n" +
                "  AND EXISTS (SELECT 1 FROM FileEvents e WHERE e.AgentSessionId = s.Id)\n" +
                "ORDER BY s.LastUtc DESC LIMIT $limit;";
            cmd.Parameters.AddWithValue("$since", Since(hours));
            cmd.Parameters.AddWithValue("$own", OwnAgentName);
            // A bare "%" matches every agent, so a single query covers both the filtered and
            // unfiltered case.
            cmd.Parameters.AddWithValue("$agent",
                string.IsNullOrEmpty(agent) ? "%" : $"%{agent}%");
            cmd.Parameters.AddWithValue("$limit", Clamp(limit, 20) + 1);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                sessions.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
        }

        var rows = new JsonArray();
        foreach (var (id, sessionAgent, started, last, note, undone) in sessions)
        {
            // The per-file summary: one row per file with what the session
            // did to it and through what.
            var all = SessionSummarizer.Summarize(SessionChanges(conn, id),
                (path, utc) => DatabaseManager.PathExistedBefore(conn, path, utc));
            // Only files outside skipped folders go into the changed/created/deleted counts. The
            // folder falls back to every file only when all of them were skipped, so it never
            // comes from an empty list.
            var files = all.Where(f => policy.SkippedFolderOf(f.Path) == null).ToList();
            rows.Add(new JsonObject
            {
                ["session"] = id,
                ["agent"] = sessionAgent,
                ["started"] = Local(started),
                ["ended"] = Local(last),
                ["folder"] = SessionSummarizer.CommonFolder(files.Count > 0 ? files : all),
                ["changed"] = files.Count(f => f.Outcome == SessionFileOutcome.Changed),
                ["created"] = files.Count(f => f.Outcome == SessionFileOutcome.Created),
                ["deleted"] = files.Count(f => f.Outcome == SessionFileOutcome.Deleted),
                ["in_skipped_folders"] = all.Count(f =>
                    f.Outcome != SessionFileOutcome.Temporary && policy.SkippedFolderOf(f.Path) != null),
                ["note"] = note,
                ["undone"] = undone == null ? null : Local(undone),
            });
        }
        return WithMore(rows, Clamp(limit, 20), "sessions",
            "most recent first; a session ends after 20 minutes without a change");
    }

    public JsonObject SessionFiles(long session, bool includeSkipped)
    {
        using var conn = Open();
        var policy = Policy(conn);
        // An unknown session is a wrong number, not an empty answer.
        string? agent;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Agent FROM AgentSessions WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", session);
            // ExecuteScalar gives null when no row matches, and the cast turns a non-text value
            // into null too; either way the lookup throws.
            agent = cmd.ExecuteScalar() as string
                ?? throw new ArgumentException($"There is no session {session}.");
        }
        var all = SessionSummarizer.Summarize(SessionChanges(conn, session),
            (path, utc) => DatabaseManager.PathExistedBefore(conn, path, utc));
        // The filter runs before Take, so the MaxRows cap applies to the files that will be shown.
        // The note below compares the cap against the same files.
        var files = all
            .Where(f => includeSkipped || policy.SkippedFolderOf(f.Path) == null)
            .Take(MaxRows)
            .ToList();

        var rows = new JsonArray();
        foreach (var file in files)
        {
            rows.Add(new JsonObject
            {
                ["path"] = file.Path,
                ["what_happened"] = file.Outcome.ToString(), // Created | Changed | Deleted | Temporary
                ["renamed_from"] = file.RenamedFrom,
                ["first_change"] = Local(file.FirstUtc),
                ["last_change"] = Local(file.LastUtc),
                ["changes"] = file.Changes,
                ["programs"] = new JsonArray(file.Programs.Select(
                    p => (JsonNode?)JsonValue.Create(p)).ToArray()),
            });
        }
        var hidden = includeSkipped ? 0
            : all.Count(f => policy.SkippedFolderOf(f.Path) != null);
        return new JsonObject
        {
            ["session"] = session,
            ["agent"] = agent,
            ["files"] = rows,
            ["note"] =
                (hidden > 0
                    ? $"{hidden} file(s) in skipped folders (.git, bin, obj...) left out; " +
                      "ask with include_skipped_folders to see them. "
                    : "")
                + (all.Count - hidden > MaxRows
                    ? $"Only the first {MaxRows} of {all.Count - hidden} files are listed."
                    : ""),
        };
    }

    /// <summary>
    /// Everything recorded about one file, newest first. Matches renames to
    /// the old path too, since that's how the file was known until then.
    /// </summary>
    public JsonObject FileHistory(string path, int limit)
    {
        // The path is made absolute so it matches the absolute paths stored in FullPath and
        // OldPath; a relative path is resolved against the current directory.
        var fullPath = Path.GetFullPath(path);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT DetectedUtc, ChangeType, FullPath, OldPath, ProcessName, AgentName, AgentSessionId\n" +
            "FROM FileEvents WHERE (FullPath = $path OR OldPath = $path) AND ChangeType <> 'QuaveNex'\n" +
            "ORDER BY Id DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$path", fullPath);
        cmd.Parameters.AddWithValue("$limit", Clamp(limit, 50) + 1);

        var rows = new JsonArray();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new JsonObject
            {
                ["time"] = Local(reader.GetString(0)),
                ["change"] = reader.GetString(1),
                ["path"] = reader.GetString(2),
                ["old_path"] = reader.IsDBNull(3) ? null : reader.GetString(3),
                ["program"] = reader.IsDBNull(4) ? null : reader.GetString(4),
                ["agent"] = reader.IsDBNull(5) ? null : reader.GetString(5),
                ["session"] = reader.IsDBNull(6) ? null : reader.GetInt64(6),
            });
        }
        var result = WithMore(rows, Clamp(limit, 50), "changes", "newest first");
        // The result reports the resolved path, so the caller can see exactly what was matched.
        result["path"] = fullPath;
        return result;
    }

    /// <summary>
    /// Every change recorded for a session, oldest first, so a rename chain
    /// reads in order.
    /// </summary>
    private static List<SessionChange> SessionChanges(SqliteConnection conn, long session)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT FullPath, OldPath, ChangeType, DetectedUtc, ProcessName FROM FileEvents\n" +
            "WHERE AgentSessionId = $id ORDER BY DetectedUtc, Id;";
        cmd.Parameters.AddWithValue("$id", session);
        var changes = new List<SessionChange>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows with a ChangeType this build doesn't know are left out rather than failing the
            // whole session. Among them are the service's own entries, if "QuaveNex" isn't an
            // enum name.
            if (Enum.TryParse<FileChangeType>(reader.GetString(2), out var type))
                changes.Add(new SessionChange(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    type,
                    Utc(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return changes;
    }

    /// <summary>A policy built from the skip-folders setting.</summary>
    private static SnapshotPolicy Policy(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = 'SnapshotSkipFolders';";
        // A missing setting or a non-text value is treated as empty, which means no folders are
        // skipped.
        var value = cmd.ExecuteScalar() as string ?? string.Empty;
        // Entries are separated by ';', with blanks and surrounding spaces dropped, so "bin;
        // obj;;" gives bin and obj.
        var folders = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return SnapshotPolicy.Create(SnapshotPolicy.DefaultMaxFileBytes, folders, Array.Empty<string>(), SnapshotPolicy.DefaultKeepDays, SnapshotPolicy.DefaultMaxStoreBytes);
    }

    private static JsonObject WithMore(JsonArray rows, int limit, string what, string order)
    {
        // A count above the limit means the query's extra row came back; only that row is removed,
        // so the caller sees at most limit rows.
        var more = rows.Count > limit;
        if (more) rows.RemoveAt(rows.Count - 1);
        return new JsonObject { [what] = rows, ["order"] = order, ["more"] = more };
    }

    private static int Clamp(int requested, int fallback)
    {
        // Zero or negative asks for the default; anything else is capped at MaxRows, so 500
        // becomes 200.
        if (requested <= 0) return fallback;
        return Math.Min(requested, MaxRows);
    }

    private static string Since(double hours)
    {
        // Zero or negative hours fall back to 24, and the window is kept between 0.01 hours (36
        // seconds) and one year. For example, 0 gives 24 hours back from now, and 10000 gives
        // 8760.
        var clamped = Math.Clamp(hours <= 0 ? 24 : hours, 0.01, 24 * 365.0);
        // The round-trip "o" format sorts as text in time order, which the ">= $since" comparison
        // relies on, given the stored times use the same format.
        return DateTime.UtcNow.AddHours(-clamped).ToString("o");
    }

    // QuaveNex stores UTC; report local time, and make the offset
    // explicit so nothing is in any doubt.
    private static DateTime Utc(string stored) =>
        DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>
    /// Stored text is read as UTC first, so any offset it carries is honoured before the time is
    /// converted to local.
    /// </summary>
    private static string Local(string stored) => Local(Utc(stored));

    private static string Local(DateTime utc) =>
        new DateTimeOffset(utc.ToLocalTime()).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}
