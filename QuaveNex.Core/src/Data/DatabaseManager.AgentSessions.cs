using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using QuaveNex.Attribution;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;

namespace QuaveNex.Data;

public sealed partial class DatabaseManager
{
    /// <summary>Toggles whether a watched folder's changes create monitoring notifications.</summary>
    public void SetMonitoredFolderSendAlerts(long id, bool sendAlerts)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET SendAlerts = $sendAlerts WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$sendAlerts", sendAlerts ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Rewrites a watched folder's path in place — used when its drive letter changes.</summary>
    public void UpdateMonitoredFolderPath(long id, string newPath)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MonitoredFolders SET Path = $path WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$path", newPath);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Idempotently adds the agent-session columns/index (upgrades from before sessions existed).</summary>
    private static void EnsureAgentSessionColumns(SqliteConnection conn)
    {
        EnsureColumnExists(conn, "AgentSessions", "Note", "TEXT");
        EnsureColumnExists(conn, "AgentSessions", "AlertedUtc", "TEXT");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_AgentSessions_LastUtc ON AgentSessions(LastUtc);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One-time redo of session grouping under the current rules: a session is a quiet-
    /// delimited run, and changes to files that already existed at the time (Save As every
    /// few minutes) merge into it regardless of gaps — see SessionSummarizer. Existing
    /// sessions are split at quiet gaps; former superset sessions reattach by containment.
    /// </summary>
    private static void SplitAgentSessionsOnce(SqliteConnection conn)
    {
        using var tx = conn.BeginTransaction();
        using (var check = conn.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
            check.Parameters.AddWithValue("$key", SessionsSplitSetting);
            // The "1" marker is written inside the same transaction as the split. A crash mid-pass
            // therefore rolls back both, and the next start redoes the whole split. A finished
            // pass is never repeated.
            if (check.ExecuteScalar() as string == "1")
            {
                return;
            }
        }

        var events = new List<(long SessionId, long EventId, DateTime Utc)>();
        using (var q = conn.CreateCommand())
        {
            q.Transaction = tx;
            // Ordering by session, then time, then Id is what the chunking below relies on. Id
            // breaks ties between events with the same timestamp, so reruns split identically.
            q.CommandText = "SELECT AgentSessionId, Id, DetectedUtc FROM FileEvents WHERE AgentSessionId IS NOT NULL ORDER BY AgentSessionId, DetectedUtc, Id;";
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                events.Add((r.GetInt64(0), r.GetInt64(1), ParseUtc(r.GetString(2))));
            }
        }

        foreach (var group in events.GroupBy(r => r.SessionId))
        {
            var chunks = new List<List<(long SessionId, long EventId, DateTime Utc)>> { new() };
            foreach (var ev in group)
            {
                var current = chunks[^1];
                // Starts a new chunk when the gap to the previous event in the chunk exceeds
                // SessionQuietGap. Events are ordered by time, so each chunk is a contiguous run.
                // If the gap were the quiet gap plus one second, the session splits there. A gap
                // exactly equal to the quiet gap stays in the same chunk.
                if (current.Count > 0 && ev.Utc - current[^1].Utc > SessionQuietGap)
                {
                    chunks.Add(current = new List<(long SessionId, long EventId, DateTime Utc)>());
                }

                current.Add(ev);
            }

            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                long sessionId;
                // The first chunk keeps the original session row and its events. Only later chunks
                // get new rows, so an unsplit session keeps its Id, Note and AlertedUtc.
                if (i == 0)
                {
                    sessionId = group.Key;
                }
                else
                {
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    // Copies Agent and root process identity from the original session. FileCount
                    // starts at 0 because the bounds update below sets the real count for every
                    // chunk, new or kept.
                    ins.CommandText =
                        """
                        INSERT INTO AgentSessions (Agent, RootProcessId, RootStartUtc, FirstUtc, LastUtc, FileCount)
                        SELECT Agent, RootProcessId, RootStartUtc, $first, $last, 0 FROM AgentSessions WHERE Id = $id
                        RETURNING Id;
                        """;
                    ins.Parameters.AddWithValue("$first", chunk[0].Utc.ToString("o"));
                    ins.Parameters.AddWithValue("$last", chunk[^1].Utc.ToString("o"));
                    ins.Parameters.AddWithValue("$id", group.Key);
                    // RETURNING always yields the new Id here because the source row exists; the
                    // group key came from FileEvents rows pointing at it.
                    sessionId = (long)ins.ExecuteScalar()!;

                    using var upd = conn.CreateCommand();
                    upd.Transaction = tx;
                    upd.CommandText = "UPDATE FileEvents SET AgentSessionId = $session WHERE Id = $id;";
                    upd.Parameters.AddWithValue("$session", sessionId);
                    // One prepared command is reused per chunk with only the Id value swapped,
                    // instead of building a new command per event.
                    var idParam = upd.Parameters.Add("$id", SqliteType.Integer);
                    foreach (var ev in chunk)
                    {
                        idParam.Value = ev.EventId;
                        upd.ExecuteNonQuery();
                    }
                }

                // Runs for the first chunk too. The kept session's First/Last/FileCount shrink to
                // its own chunk instead of spanning the whole former session.
                using var bounds = conn.CreateCommand();
                bounds.Transaction = tx;
                bounds.CommandText = "UPDATE AgentSessions SET FirstUtc = $first, LastUtc = $last, FileCount = $count WHERE Id = $id;";
                bounds.Parameters.AddWithValue("$first", chunk[0].Utc.ToString("o"));
                bounds.Parameters.AddWithValue("$last", chunk[^1].Utc.ToString("o"));
                bounds.Parameters.AddWithValue("$count", chunk.Count);
                bounds.Parameters.AddWithValue("$id", sessionId);
                bounds.ExecuteNonQuery();
            }
        }

        using (var mark = conn.CreateCommand())
        {
            mark.Transaction = tx;
            mark.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($key, '1') ON CONFLICT(Key) DO UPDATE SET Value = '1';";
            mark.Parameters.AddWithValue("$key", SessionsSplitSetting);
            mark.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Agent heuristic sessions, newest first (breadcrumb-only — the attribution firewall).
    /// </summary>
    public List<AgentSessionSummary> GetAgentSessions(int limit = 300)
    {
        using var conn = OpenConnection();
        // "1 = 1" is a no-op filter so the shared query needs no special case for "all sessions".
        return SummarizeSessions(conn, "1 = 1", limit, _ => { });
    }

    /// <summary>
    /// Finished agent sessions not yet alerted about: quiet for at least the grace window,
    /// quiet since <paramref name="notBeforeUtc"/> (so nothing is announced twice across an
    /// upgrade), and either unalerted or changed since they were. A re-shaped session shows
    /// the full summary again — only its one notification stays the same.
    /// </summary>
    public List<AgentSessionSummary> GetFinishedAgentSessionsToAlert(DateTime quietSinceUtc, DateTime notBeforeUtc)
    {
        using var conn = OpenConnection();
        return SummarizeSessions(
            conn,
            "(s.AlertedUtc IS NULL OR s.LastUtc > s.AlertedUtc) AND s.LastUtc <= $quiet AND s.LastUtc >= $since",
            limit: 50,
            cmd =>
            {
                cmd.Parameters.AddWithValue("$quiet", quietSinceUtc.ToString("o"));
                cmd.Parameters.AddWithValue("$since", notBeforeUtc.ToString("o"));
            });
    }

    /// <summary>
    /// Shared core of the session summaries. Sessions here are quiet-delimited runs (the
    /// split pass above redid the grouping): the activity log's agent sessions group, and
    /// the alert checker's candidates. What was done: grouped into short lived runs of
    /// changes (SessionSummarizer), with files that already existed when they were touched
    /// pushed out as sense-check exceptions; editor writer-bursts reclassify as saves, and
    /// per file the first/last timestamps say when it settled. OwnAgentName (QuaveNex's
    /// own reverts/scrubs) is labeled in the activity log but never an agent.
    /// </summary>
    private List<AgentSessionSummary> SummarizeSessions(SqliteConnection conn, string where, int limit, Action<SqliteCommand> addParameters)
    {
        var policy = GetSnapshotPolicy();
        var rows = new List<(long Id, string Agent, DateTime First, DateTime Last, string? Note, DateTime? Alerted, DateTime? Undone)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                $"""
                SELECT s.Id, s.Agent, s.FirstUtc, s.LastUtc, s.Note, s.AlertedUtc, s.UndoneUtc
                FROM AgentSessions s
                WHERE EXISTS (SELECT 1 FROM FileEvents e WHERE e.AgentSessionId = s.Id)
                  AND s.Agent <> $own -- QuaveNex's own changes are labeled, but it is not an agent
                  AND {where}
                ORDER BY s.LastUtc DESC, s.Id DESC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$limit", limit);
            cmd.Parameters.AddWithValue("$own", OwnAgentName);
            addParameters(cmd);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((
                    reader.GetInt64(0),
                    reader.GetString(1),
                    ParseUtc(reader.GetString(2)),
                    ParseUtc(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : ParseUtc(reader.GetString(5)),
                    reader.IsDBNull(6) ? null : ParseUtc(reader.GetString(6))));
            }
        }

        // Events are read only for the sessions that survived the LIMIT. Ambiguity is collected in
        // the same pass rather than by a second query.
        var changesBySession = ReadSessionChanges(conn, rows.Select(s => s.Id).ToList(), out var ambiguous);
        return rows.Select(s =>
        {
            // A session missing from the dictionary summarizes as empty rather than failing.
            var changes = changesBySession.TryGetValue(s.Id, out var list) ? list : [];
            var files = SessionSummarizer.Summarize(changes, (path, utc) => PathExistedBefore(conn, path, utc));
            // Snapshots the user chose not to keep stay off the session alerts too.
            var shown = files.Where(f => policy.SkippedFolderOf(f.Path) == null).ToList();
            // Scratch never belongs to "things the agent changed" (the file drawer hides
            // it as well) — the per-file detail keeps the honest view.
            var skipped = files.Where(f => f.Outcome != SessionFileOutcome.Temporary).Select(f => policy.SkippedFolderOf(f.Path)).OfType<string>().ToList();
            return new AgentSessionSummary(
                s.Id,
                s.Agent,
                ambiguous.Contains(s.Id),
                s.First,
                s.Last,
                shown.Count(f => f.Outcome == SessionFileOutcome.Changed),
                shown.Count(f => f.Outcome == SessionFileOutcome.Created),
                shown.Count(f => f.Outcome == SessionFileOutcome.Deleted),
                shown.Count(f => f.Outcome == SessionFileOutcome.Temporary),
                changes.Count,
                SessionSummarizer.CommonFolder(shown.Count > 0 ? shown : files),
                s.Note,
                s.Alerted,
                s.Undone,
                skipped.Count,
                skipped.Select(Path.GetFileName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList());
        }).ToList();
    }

    /// <summary>Number of agent sessions — the sessions maintenance sweep watches for new ones (own writes excluded, as in GetAgentSessions).</summary>
    public int GetAgentSessionCount()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM AgentSessions s\nWHERE s.Agent <> $own AND EXISTS (SELECT 1 FROM FileEvents e WHERE e.AgentSessionId = s.Id);";
        cmd.Parameters.AddWithValue("$own", OwnAgentName);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Grouped, newest-first file list for one agent session (never loads every file-version
    /// blob at once — SessionSummarizer works from metadata).
    /// </summary>
    public IReadOnlyList<SessionFile> GetAgentSessionFiles(long sessionId)
    {
        using var conn = OpenConnection();
        var changes = ReadSessionChanges(conn, [sessionId], out _)
            .TryGetValue(sessionId, out var list) ? list : [];
        return SessionSummarizer.Summarize(changes, (path, utc) => PathExistedBefore(conn, path, utc));
    }

    /// <summary>
    /// Did a real file exist at <paramref name="path"/> just before <paramref name="utc"/>?
    /// Read-time inference from data that is already kept — the newest content version
    /// before the cutoff, else the newest Deleted/Renamed-away event — no stored judgment.
    /// </summary>
    public static bool PathExistedBefore(SqliteConnection conn, string path, DateTime utc)
    {
        // Normalizes to UTC "o" so the string comparison against stored AtUtc/DetectedUtc values
        // orders correctly. A local DateTime passed in is converted first.
        var cutoff = utc.ToUniversalTime().ToString("o");
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                """
                SELECT Kind FROM FileVersions
                WHERE Path = $path AND Kind <> 'folder' AND AtUtc < $before
                ORDER BY AtUtc DESC, Id DESC LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("$path", path);
            cmd.Parameters.AddWithValue("$before", cutoff);
            if (cmd.ExecuteScalar() is string kind)
            {
                // The newest version decides: an "absent" kind means the file was gone at that
                // moment; any other kind means it existed.
                return kind != "absent";
            }
        }

        using var fallback = conn.CreateCommand();
        fallback.CommandText =
            """
            SELECT Gone FROM (
                SELECT DetectedUtc, Id, ChangeType = 'Deleted' AS Gone FROM FileEvents
                WHERE FullPath = $path AND DetectedUtc < $before
                UNION ALL
                SELECT DetectedUtc, Id, 1 AS Gone FROM FileEvents
                WHERE OldPath = $path AND DetectedUtc < $before)
            ORDER BY DetectedUtc DESC, Id DESC LIMIT 1;
            """;
        fallback.Parameters.AddWithValue("$path", path);
        fallback.Parameters.AddWithValue("$before", cutoff);
        // No trace of the path before the cutoff → a new file (no answer).
        return fallback.ExecuteScalar() is long gone && gone == 0;
    }

    /// <summary>Reads every file event (create/modify/rename/delete) belonging to the given sessions, in id chunks (SQLite parameter cap).</summary>
    private static Dictionary<long, List<SessionChange>> ReadSessionChanges(
        SqliteConnection conn, List<long> sessionIds, out HashSet<long> editorAmbiguous)
    {
        var result = new Dictionary<long, List<SessionChange>>();
        editorAmbiguous = [];
        // Chunks of 900 keep each query under SQLite's host parameter limit. For example, 2,000
        // sessions run as 900 + 900 + 200.
        for (var offset = 0; offset < sessionIds.Count; offset += 900)
        {
            var chunk = sessionIds.Skip(offset).Take(900).ToList();
            using var cmd = conn.CreateCommand();
            var names = chunk.Select((id, i) =>
            {
                // Parameter names restart at $s0 in each chunk. That works because every chunk
                // uses a fresh command.
                cmd.Parameters.AddWithValue($"$s{i}", id);
                return $"$s{i}";
            }).ToList();
            cmd.CommandText =
                $"""
                SELECT AgentSessionId, FullPath, OldPath, ChangeType, DetectedUtc, ProcessName, EditorAmbiguous
                FROM FileEvents
                WHERE AgentSessionId IN ({string.Join(",", names)})
                ORDER BY AgentSessionId, DetectedUtc, Id;
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var sid = reader.GetInt64(0);
                if (!result.TryGetValue(sid, out var list))
                {
                    result[sid] = list = [];
                }

                list.Add(new SessionChange(
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    Enum.TryParse<FileChangeType>(reader.GetString(3), out var ct) ? ct : FileChangeType.Modified,
                    ParseUtc(reader.GetString(4)),
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
                // One ambiguous event marks its whole session ambiguous.
                if (!reader.IsDBNull(6) && reader.GetInt64(6) != 0)
                {
                    editorAmbiguous.Add(sid);
                }
            }
        }

        return result;
    }

    /// <summary>Stores a human-typed session note (folded into search); null/blank clears it.</summary>
    public void SetAgentSessionNote(long sessionId, string? note)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE AgentSessions SET Note = $note WHERE Id = $id;";
        // Whitespace-only input stores NULL; otherwise surrounding whitespace is trimmed.
        cmd.Parameters.AddWithValue("$note", string.IsNullOrWhiteSpace(note) ? DBNull.Value : note.Trim());
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Claims a session's one notification: stamps AlertedUtc only if the session is still
    /// unalerted or changed since the last alert (so an agent that comes back re-shapes the
    /// session and gets one fresh notification). False means another eye already claimed
    /// this generation — the atomic guard against a double toast when the alert checker and
    /// the main window run side by side.
    /// </summary>
    public bool MarkAgentSessionAlerted(long sessionId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The WHERE clause makes check-and-stamp a single statement. Of two concurrent callers,
        // only one sees a row changed, so only one gets true. If the session grows later, LastUtc
        // passes AlertedUtc and the claim opens again.
        cmd.CommandText = "UPDATE AgentSessions SET AlertedUtc = $now WHERE Id = $id AND (AlertedUtc IS NULL OR LastUtc > AlertedUtc);";
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$id", sessionId);
        // Also false for an unknown session Id.
        return cmd.ExecuteNonQuery() == 1;
    }

    public List<string> GetAgentNames()
    {
        var names = new List<string>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Names are sorted case-insensitively for display, but DISTINCT is case-sensitive, so
        // names differing only in case both appear.
        cmd.CommandText = "SELECT DISTINCT AgentName FROM FileEvents WHERE AgentName IS NOT NULL ORDER BY AgentName COLLATE NOCASE;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    private static DateTime ParseUtc(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public string? GetSetting(string key)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        // Returns null both for a missing key and for a non-text value.
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO Settings (Key, Value) VALUES ($key, $value)
            ON CONFLICT(Key) DO UPDATE SET Value = $value;
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The ClaudeCodeHook's "I am alive" marker (Settings, per agent — written by the hook
    /// and read only by the drawer's inline warning): null when the hook never ran, an old
    /// timestamp when it should have run but did not.
    /// </summary>
    public DateTime? GetHookSeenUtc(string agent)
        => GetSetting($"HookSeenUtc:{agent}") is { } value
            && DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var utc)
                ? utc : null;

    public void SetHookSeenUtc(string agent, DateTime utc)
        => SetSetting($"HookSeenUtc:{agent}", utc.ToUniversalTime().ToString("o"));

    /// <summary>Theme mode for the current Windows user: "System" (follow light/dark) or "Custom".</summary>
    public string GetThemeMode() => GetSetting($"ThemeMode:{Environment.UserName}") ?? "System";
}
