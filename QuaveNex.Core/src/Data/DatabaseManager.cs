/*
 * Stores and edits the rules that recognise agent processes, and groups agent file changes into
 * sessions, all in SQLite. AddAgentRule and UpdateAgentRule run ValidateAgentRule before writing.
 * EnsureAgentTables creates the UNIQUE RuleKey column, and the upsert in SeedBuiltInAgentRules
 * depends on it, so tables must exist before seeding. ApplyAttributions groups updates by session
 * key and either reuses the latest session from the caller's cache or the database, or opens a new
 * one. It then writes process and session data onto every FileEvents row in one transaction. Each
 * public method opens and disposes its own connection through OpenConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using QuaveNex.Attribution;
using QuaveNex.Models;
using QuaveNex;

namespace QuaveNex.Data;

public sealed partial class DatabaseManager
{
    public const string DataDirectoryOverrideVariable = "QUAVENEX_DATA_DIR";
    public const int BusyTimeoutMilliseconds = 5000;
    public const string OwnRuleKey = "quavenex";
    /// <summary>
    /// User rules are stored with sort order 1000, while built-ins get (i + 1) * 10. With three
    /// built-ins at 10, 20 and 30, GetAgentRules lists every built-in ahead of user rules as long
    /// as there are fewer than 100 built-ins.
    /// </summary>
    private const int UserRuleSortOrder = 1000;

    /// <summary>
    /// Readers index these columns by position, so reordering or inserting names shifts every
    /// ordinal that follows, including the two comment ordinals below.
    /// </summary>
    private const string FileEventColumns =
        "Id, FileName, FullPath, Directory, Extension, SizeBytes, CreatedUtc, LastModifiedUtc, Author, OldPath, RelatedEventId, ChangeType, DetectedUtc, ProcessId, ProcessName, ProcessChain, AgentName, EditorAmbiguous, AgentSessionId";
    /// <summary>
    /// FileEventColumns names 19 columns at ordinals 0 to 18, so CommentColumns appended after it
    /// lands at 19 and 20; adding a column to the list means bumping both.
    /// </summary>
    private const int HasCommentOrdinal = 19;
    private const int CommentPreviewOrdinal = 20;
    /// <summary>
    /// The outer query must alias its rows as FilteredEvents. A comment is a 'QuaveNex' row whose
    /// RelatedEventId points at the event and whose extension is .fscomment or whose FileName is
    /// Comment. The preview is read from the Directory column of the newest such row, with ties on
    /// DetectedUtc broken by the higher Id.
    /// </summary>
    private const string CommentColumns =
        @"EXISTS (
                   SELECT 1
                   FROM FileEvents AS CommentEvent
                   WHERE CommentEvent.RelatedEventId = FilteredEvents.Id
                     AND CommentEvent.ChangeType = 'QuaveNex'
                     AND (CommentEvent.Extension = '.fscomment' OR CommentEvent.FileName = 'Comment')
               ) AS HasComment,
               (
                   SELECT CommentEvent.Directory
                   FROM FileEvents AS CommentEvent
                   WHERE CommentEvent.RelatedEventId = FilteredEvents.Id
                     AND CommentEvent.ChangeType = 'QuaveNex'
                     AND (CommentEvent.Extension = '.fscomment' OR CommentEvent.FileName = 'Comment')
                   ORDER BY CommentEvent.DetectedUtc DESC, CommentEvent.Id DESC
                   LIMIT 1
               ) AS CommentPreview";
    private readonly string _connectionString;

    public const string DatabaseFileName = "QuaveNex.db";
    private const string SessionsSplitSetting = "AgentSessionsSplitByQuietGap";
    public const string MonitoringPausedSetting = "MonitoringPaused";
    /// <summary>
    /// Key of a Settings row holding a counter as text, which CountCompareOpened increments.
    /// </summary>
    private const string CompareOpenedSetting = "CompareOpened";

    /// <summary>
    /// Column lists for positional readers elsewhere in the class; their order must match the
    /// ordinals those readers use.
    /// </summary>
    private const string FileVersionColumns =
        "Id, Path, Kind, Hash, AtUtc, SizeBytes, ModifiedUtc, FileEventId";
    private const string UndoRunColumns =
        "Id, AgentSessionId, UndoesRunId, ReversedByRunId, StartedUtc, FinishedUtc, User, Done, Skipped, Failed";

    /// <summary>
    /// Reserved name: ValidateAgentRule rejects it for user rules, and ApplyAttributions never
    /// opens a session for changes attributed to it.
    /// </summary>
    public const string OwnAgentName = "QuaveNex";

    private const string BurstColumns =
        "Id, Folder, StartUtc, EndUtc, ProcessName, AgentName, AgentSessionId, Deleted, Renamed, Changed, AlertedUtc";

    /// <summary>
    /// Returns null when the rule is acceptable, otherwise the message for the first check that
    /// fails. For example, a blank Agent reports the name message even if Image is also bad.
    /// </summary>
    public static string? ValidateAgentRule(AgentRule rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Agent))
        {
            return "Give the agent a name.";
        }

        // Length is measured after trimming, so surrounding spaces don't count toward the 60.
        if (rule.Agent.Trim().Length > 60)
        {
            return "Keep the name to 60 characters or fewer.";
        }

        // The comparison ignores case and surrounding spaces, so "  quavenex " is also
        // rejected.
        if (string.Equals(rule.Agent.Trim(), OwnAgentName, StringComparison.OrdinalIgnoreCase))
        {
            return "\"QuaveNex\" is reserved for QuaveNexAI's own changes.";
        }

        // At least one matcher is required: Image, CommandLineContains, or both must be non-blank.
        if (string.IsNullOrWhiteSpace(rule.Image) && string.IsNullOrWhiteSpace(rule.CommandLineContains))
        {
            return "Enter a program name, text its command line contains, or both.";
        }

        if (rule.Image is not null && !string.IsNullOrWhiteSpace(rule.Image))
        {
            // Only a bare file name ending in .exe passes, compared without regard to case.
            // "MyTool.EXE" is accepted, while a path such as "C:\tools\x.exe" fails on the invalid
            // file-name characters.
            if (rule.Image.Trim().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !rule.Image.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return "The program name is just the file name, like mytool.exe.";
            }
        }

        // Trimmed text shorter than 4 characters is refused, so "  ab  " fails and "abcd" passes;
        // a null or blank value skips this check.
        if (rule.CommandLineContains is not null
            && !string.IsNullOrWhiteSpace(rule.CommandLineContains)
            && rule.CommandLineContains.Trim().Length < 4)
        {
            return "Make the command line text at least 4 characters, so it doesn't match everything.";
        }

        return null;
    }

    /// <summary>
    /// Unlike update and delete, this has no IsBuiltIn filter, so built-in rules can be switched on
    /// and off here. An unknown Id updates nothing and raises no error.
    /// </summary>
    public void SetAgentRuleEnabled(long ruleId, bool enabled)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE AgentRules SET Enabled = $enabled WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", ruleId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws ArgumentException carrying the validation message. The row gets a NULL RuleKey, which
    /// SQLite's UNIQUE constraint allows any number of times, and is marked IsBuiltIn 0. The rule's
    /// own Id and SortOrder are ignored, and the new Id comes back through RETURNING.
    /// </summary>
    public long AddAgentRule(AgentRule rule)
    {
        var validation = ValidateAgentRule(rule);
        if (validation is not null)
        {
            throw new ArgumentException(validation, nameof(rule));
        }

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO AgentRules (RuleKey, Agent, Image, CommandLineContains, EditorAmbiguous, Enabled, IsBuiltIn, SortOrder)
VALUES (NULL, $agent, $image, $commandLine, $editorAmbiguous, $enabled, 0, $sortOrder)
RETURNING Id;
""";
        AddRuleParameters(cmd, rule);
        // Sort order is bound separately because AddRuleParameters is shared with the update,
        // which leaves SortOrder unchanged.
        cmd.Parameters.AddWithValue("$sortOrder", UserRuleSortOrder);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// True only when exactly one row changed; a built-in rule or a missing Id gives false instead
    /// of an exception.
    /// </summary>
    public bool UpdateAgentRule(AgentRule rule)
    {
        var validation = ValidateAgentRule(rule);
        if (validation is not null)
        {
            throw new ArgumentException(validation, nameof(rule));
        }

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Built-in rules can't be edited, only switched off
        cmd.CommandText = """
UPDATE AgentRules
SET Agent = $agent, Image = $image, CommandLineContains = $commandLine,
    EditorAmbiguous = $editorAmbiguous, Enabled = $enabled
WHERE Id = $id AND IsBuiltIn = 0;
""";
        AddRuleParameters(cmd, rule);
        cmd.Parameters.AddWithValue("$id", rule.Id);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Same contract as the update: false for built-ins or unknown Ids.
    /// </summary>
    public bool DeleteAgentRule(long ruleId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AgentRules WHERE Id = $id AND IsBuiltIn = 0;";
        cmd.Parameters.AddWithValue("$id", ruleId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Agent is stored trimmed, a null Image or command-line text becomes SQL NULL, and booleans
    /// are stored as 0 or 1, which GetAgentRules reads back with == 1.
    /// </summary>
    private static void AddRuleParameters(SqliteCommand cmd, AgentRule rule)
    {
        cmd.Parameters.AddWithValue("$agent", rule.Agent.Trim());
        cmd.Parameters.AddWithValue("$image", (object?)rule.Image ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$commandLine", (object?)rule.CommandLineContains ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$editorAmbiguous", rule.EditorAmbiguous ? 1 : 0);
        cmd.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to run on every start; existing tables are left as they are
    /// and are not altered.
    /// </summary>
    private static void EnsureAgentTables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
-- One row per running instance of an agent; what the Sessions view lists.
CREATE TABLE IF NOT EXISTS AgentSessions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Agent TEXT NOT NULL,
    RootProcessId INTEGER NOT NULL,
    RootStartUtc TEXT,
    FirstUtc TEXT NOT NULL,
    LastUtc TEXT NOT NULL,
    FileCount INTEGER NOT NULL DEFAULT 0,
    UndoneUtc TEXT
);

-- Each path's history over time: the state of the file from AtUtc on.
-- Kind: version (content Hash) / absent / skipped (not stored) / folder.
CREATE TABLE IF NOT EXISTS FileVersions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Path TEXT NOT NULL,
    Kind TEXT NOT NULL,
    Hash TEXT,
    AtUtc TEXT NOT NULL,
    AgentSessionId INTEGER,
    FileEventId INTEGER
);

-- Bookkeeping for the on-disk content store (gzip files named by SHA-256).
CREATE TABLE IF NOT EXISTS SnapshotObjects (
    Hash TEXT PRIMARY KEY,
    SizeBytes INTEGER NOT NULL,
    StoredBytes INTEGER NOT NULL,
    RefCount INTEGER NOT NULL DEFAULT 0,
    LastUsedUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS AgentRules (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RuleKey TEXT UNIQUE,
    Agent TEXT NOT NULL,
    Image TEXT,
    CommandLineContains TEXT,
    EditorAmbiguous INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 1,
    IsBuiltIn INTEGER NOT NULL DEFAULT 0,
    SortOrder INTEGER NOT NULL DEFAULT 1000
);

CREATE INDEX IF NOT EXISTS IX_AgentSessions_FirstUtc ON AgentSessions(FirstUtc);
CREATE INDEX IF NOT EXISTS IX_FileVersions_Path_AtUtc ON FileVersions(Path, AtUtc);
CREATE INDEX IF NOT EXISTS IX_FileVersions_AgentSessionId ON FileVersions(AgentSessionId);
""";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts every built-in inside one transaction, keyed on RuleKey. On conflict the definition
    /// and sort order are refreshed, but Enabled is not in the SET list, so a built-in the user
    /// switched off stays off after reseeding.
    /// </summary>
    private static void SeedBuiltInAgentRules(SqliteConnection conn)
    {
        using var transaction = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO AgentRules (RuleKey, Agent, Image, CommandLineContains, EditorAmbiguous, Enabled, IsBuiltIn, SortOrder)
VALUES ($ruleKey, $agent, $image, $commandLine, $editorAmbiguous, 1, 1, $sortOrder)
ON CONFLICT(RuleKey) DO UPDATE SET
    Agent = excluded.Agent,
    Image = excluded.Image,
    CommandLineContains = excluded.CommandLineContains,
    EditorAmbiguous = excluded.EditorAmbiguous,
    IsBuiltIn = 1,
    SortOrder = excluded.SortOrder;
""";
        // Parameters are created once and only their values are rebound for each rule in the loop.
        var keyParameter = cmd.Parameters.Add("$ruleKey", SqliteType.Text);
        var agentParameter = cmd.Parameters.Add("$agent", SqliteType.Text);
        var imageParameter = cmd.Parameters.Add("$image", SqliteType.Text);
        var commandLineParameter = cmd.Parameters.Add("$commandLine", SqliteType.Text);
        var editorAmbiguousParameter = cmd.Parameters.Add("$editorAmbiguous", SqliteType.Integer);
        var sortOrderParameter = cmd.Parameters.Add("$sortOrder", SqliteType.Integer);
        for (var i = 0; i < BuiltInAgentRules.Length; i++)
        {
            var rule = BuiltInAgentRules[i];
            keyParameter.Value = rule.RuleKey;
            agentParameter.Value = rule.Agent;
            imageParameter.Value = (object?)rule.Image ?? DBNull.Value;
            commandLineParameter.Value = (object?)rule.CommandLineContains ?? DBNull.Value;
            editorAmbiguousParameter.Value = rule.EditorAmbiguous ? 1 : 0;
            // Position-based order: index 0 gets 10, index 4 gets 50, always below the user rules'
            // 1000.
            sortOrderParameter.Value = (i + 1) * 10;
            cmd.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Ordered by SortOrder and then Id, so user rules that share order 1000 appear in the order
    /// they were created.
    /// </summary>
    public List<AgentRule> GetAgentRules()
    {
        var rules = new List<AgentRule>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, RuleKey, Agent, Image, CommandLineContains, EditorAmbiguous, Enabled, IsBuiltIn, SortOrder
FROM AgentRules
ORDER BY SortOrder, Id;
""";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rules.Add(new AgentRule
            {
                Id = reader.GetInt64(0),
                RuleKey = !reader.IsDBNull(1) ? reader.GetString(1) : null,
                Agent = reader.GetString(2),
                Image = !reader.IsDBNull(3) ? reader.GetString(3) : null,
                CommandLineContains = !reader.IsDBNull(4) ? reader.GetString(4) : null,
                EditorAmbiguous = reader.GetInt32(5) == 1,
                Enabled = reader.GetInt32(6) == 1,
                IsBuiltIn = reader.GetInt32(7) == 1,
                SortOrder = reader.GetInt32(8),
            });
        }

        return rules;
    }

    // New groups open a session; assignments are kept in a cache the caller owns.
    public void ApplyAttributions(
        IReadOnlyList<AttributionUpdate> updates,
        IDictionary<string, AgentSessionRef?> sessions)
    {
        // An empty batch returns before any connection or transaction is opened.
        if (updates.Count == 0)
        {
            return;
        }

        using var conn = OpenConnection();
        // Session rows and event updates commit together; if anything throws, disposal without
        // Commit rolls everything back.
        using var transaction = conn.BeginTransaction();

        // One session per group in this batch; a gap longer than SessionQuietGap starts a new one
        var newSessions = new Dictionary<string, AgentSessionRef?>();
        var newSessionIds = new Dictionary<string, long>();
        // QuaveNex's own changes and updates without a session key never get a session, so
        // their AgentSessionId is written as NULL below.
        foreach (var group in updates
            .Where(u => u.Attribution.AgentSessionKey is not null && u.Attribution.AgentName != OwnAgentName)
            .GroupBy(u => u.Attribution.AgentSessionKey!))
        {
            var first = group.Min(u => u.DetectedUtc);
            var last = group.Max(u => u.DetectedUtc);
            // A key present in the cache with a null value skips the database lookup and forces a
            // new session.
            var latest = sessions.TryGetValue(group.Key, out var cached)
                ? cached
                : FindLatestAgentSession(conn, transaction, group.Key, group.First().Attribution);
            // The group joins the latest session when its earliest change comes no later than
            // SessionQuietGap after that session's LastUtc. If the gap were 10 minutes and LastUtc
            // 12:00, a first change at 12:08 reuses the session and one at 12:15 opens a new one.
            var sessionId = latest is not null && first - latest.LastUtc <= SessionQuietGap
                ? latest.Id
                : CreateAgentSession(conn, transaction, group.Key, group.First().Attribution, first);

            using var sessionCmd = conn.CreateCommand();
            sessionCmd.Transaction = transaction;
            // SQLite's two-argument MIN and MAX compare the round-trip strings as text. That
            // matches time order when every value is written in the same "o" format and kind.
            sessionCmd.CommandText = """
UPDATE AgentSessions
SET FirstUtc = MIN(FirstUtc, $first),
    LastUtc = MAX(LastUtc, $last),
    FileCount = FileCount + $count
WHERE Id = $id
RETURNING LastUtc;
""";
            sessionCmd.Parameters.AddWithValue("$first", first.ToString("o"));
            sessionCmd.Parameters.AddWithValue("$last", last.ToString("o"));
            sessionCmd.Parameters.AddWithValue("$count", group.Count());
            sessionCmd.Parameters.AddWithValue("$id", sessionId);
            // The returned LastUtc may be later than this batch's last change if the session
            // already ran further, and that stored value is what goes into the cache.
            var bumpedLast = DateTime.Parse((string)sessionCmd.ExecuteScalar()!, null, DateTimeStyles.RoundtripKind);
            newSessionIds[group.Key] = sessionId;
            newSessions[group.Key] = new AgentSessionRef(sessionId, bumpedLast);
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
UPDATE FileEvents
SET ProcessId = $processId, ProcessName = $processName, ProcessChain = $processChain,
    AgentName = $agentName, EditorAmbiguous = $editorAmbiguous, AgentSessionId = $agentSessionId
WHERE Id = $id;
""";
        var processIdParameter = cmd.Parameters.Add("$processId", SqliteType.Integer);
        var processNameParameter = cmd.Parameters.Add("$processName", SqliteType.Text);
        var processChainParameter = cmd.Parameters.Add("$processChain", SqliteType.Text);
        var agentNameParameter = cmd.Parameters.Add("$agentName", SqliteType.Text);
        var editorAmbiguousParameter = cmd.Parameters.Add("$editorAmbiguous", SqliteType.Integer);
        var agentSessionIdParameter = cmd.Parameters.Add("$agentSessionId", SqliteType.Integer);
        var idParameter = cmd.Parameters.Add("$id", SqliteType.Integer);

        // Every update is written, including changes attributed to QuaveNex itself and ones
        // without a key, which get a NULL AgentSessionId.
        foreach (var update in updates)
        {
            var attribution = update.Attribution;
            processIdParameter.Value = attribution.ProcessId;
            processNameParameter.Value = attribution.ProcessName;
            processChainParameter.Value = attribution.ProcessChain;
            agentNameParameter.Value = (object?)attribution.AgentName ?? DBNull.Value;
            editorAmbiguousParameter.Value = attribution.EditorAmbiguous ? 1 : 0;
            agentSessionIdParameter.Value =
                attribution.AgentSessionKey is not null && newSessionIds.TryGetValue(attribution.AgentSessionKey, out var sessionId)
                    ? sessionId
                    : DBNull.Value;
            idParameter.Value = update.FileEventId;
            cmd.ExecuteNonQuery();
        }

        // The caller's cache is updated only after the commit succeeds, so a failed batch leaves
        // it unchanged.
        transaction.Commit();
        foreach (var (key, value) in newSessions)
        {
            sessions[key] = value;
        }
    }

    /// <summary>
    /// Matches on agent name, root pid and root start time, with NULL and empty start times treated
    /// as equal. Of several matches, the newest by Id is returned; a null AgentName is looked up as
    /// an empty string.
    /// </summary>
    private static AgentSessionRef? FindLatestAgentSession(SqliteConnection conn, SqliteTransaction transaction, string sessionKey, FileAttribution attribution)
    {
        (int rootPid, string? rootStart) = ParseSessionKey(sessionKey, attribution);

        using var selectCmd = conn.CreateCommand();
        selectCmd.Transaction = transaction;
        selectCmd.CommandText = """
SELECT Id, LastUtc FROM AgentSessions
WHERE Agent = $agent AND RootProcessId = $pid AND IFNULL(RootStartUtc, '') = IFNULL($start, '')
ORDER BY Id DESC LIMIT 1;
""";
        selectCmd.Parameters.AddWithValue("$agent", attribution.AgentName ?? "");
        selectCmd.Parameters.AddWithValue("$pid", rootPid);
        selectCmd.Parameters.AddWithValue("$start", (object?)rootStart ?? DBNull.Value);
        using var reader = selectCmd.ExecuteReader();
        return reader.Read()
            ? new AgentSessionRef(reader.GetInt64(0), DateTime.Parse(reader.GetString(1), null, DateTimeStyles.RoundtripKind))
            : null;
    }

    /// <summary>
    /// The session opens with FirstUtc and LastUtc both at firstUtc and FileCount 0. The caller's
    /// UPDATE then widens the times and adds this batch's count.
    /// </summary>
    private static long CreateAgentSession(SqliteConnection conn, SqliteTransaction transaction, string sessionKey, FileAttribution attribution, DateTime firstUtc)
    {
        (int rootPid, string? rootStart) = ParseSessionKey(sessionKey, attribution);
        using var insertCmd = conn.CreateCommand();
        insertCmd.Transaction = transaction;
        insertCmd.CommandText = """
INSERT INTO AgentSessions (Agent, RootProcessId, RootStartUtc, FirstUtc, LastUtc, FileCount)
VALUES ($agent, $pid, $start, $first, $first, 0)
RETURNING Id;
""";
        insertCmd.Parameters.AddWithValue("$agent", attribution.AgentName ?? "");
        insertCmd.Parameters.AddWithValue("$pid", rootPid);
        insertCmd.Parameters.AddWithValue("$start", (object?)rootStart ?? DBNull.Value);
        insertCmd.Parameters.AddWithValue("$first", firstUtc.ToString("o"));
        return (long)insertCmd.ExecuteScalar()!;
    }

    // Session keys are "agent|root pid|root start time|..."; a missing pid falls back to the attribution's process
    private static (int rootPid, string? rootStart) ParseSessionKey(string sessionKey, FileAttribution attribution)
    {
        string[] parts = sessionKey.Split('|');
        // "tool|4321|running-at-start" gives pid 4321, while "tool|abc" fails to parse and falls
        // back to attribution.ProcessId.
        int rootPid = parts.Length > 1 && int.TryParse(parts[1], out var parsed) ? parsed : attribution.ProcessId;
        // The marker "running-at-start" and keys with fewer than three parts both yield a null
        // start time.
        string? rootStart = parts.Length > 2 && parts[2] != "running-at-start" ? parts[2] : null;

        return (rootPid, rootStart);
    }

    /// <summary>
    /// The first call inserts "1"; later calls cast the stored text to an integer, add one and
    /// store it back as text, so "3" becomes "4".
    /// </summary>
    public void CountCompareOpened()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO Settings (Key, Value) VALUES ($key, '1')
ON CONFLICT(Key) DO UPDATE SET Value = CAST(CAST(Value AS INTEGER) + 1 AS TEXT);
""";
        cmd.Parameters.AddWithValue("$key", CompareOpenedSetting);
        cmd.ExecuteNonQuery();
    }
}
