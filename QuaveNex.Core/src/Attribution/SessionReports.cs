using QuaveNex.Data;
using System.Globalization;
using System.Text;

namespace QuaveNex.Attribution;

/// <summary>
/// An agent session report. Two shapes of the same report: a single session, and every session within a
/// period. Exported as CSV.
/// </summary>
public sealed record SessionReport(
    string Title, DateTime FromUtc, DateTime ToUtc, DateTime MadeUtc, IReadOnlyList<ReportSession> Sessions);

/// <summary>One agent session: the session row plus the files it changed.</summary>
public sealed record ReportSession(AgentSessionSummary Session, IReadOnlyList<ReportFile> Files);

/// <summary>
/// One file a session changed, and whether reverting can restore what it held before the session: "No" says
/// why where the version history records it.
/// </summary>
public sealed record ReportFile(SessionFile File, string Undo);

public static class SessionReports
{
    /// <summary>The culture of the dates the user sees.</summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The report window is the session's own first and last change, and MadeUtc is the time of the
    /// call.
    /// </summary>
    public static SessionReport ForSession(DatabaseManager db, AgentSessionSummary session) =>
        new("Session report: " + session.Agent, session.FirstUtc, session.LastUtc, DateTime.UtcNow,
            [Read(db, session)]);

    /// <summary>
    /// Every session overlapping the window, oldest first. Times are UTC, so callers convert from local first.
    /// </summary>
    public static SessionReport ForPeriod(DatabaseManager db, DateTime fromUtc, DateTime toUtc) =>
        new("Agent sessions report", fromUtc, toUtc, DateTime.UtcNow,
            [.. db.GetAgentSessions(10_000)
                .Where(s => s.LastUtc >= fromUtc && s.FirstUtc < toUtc)
                .OrderBy(s => s.FirstUtc)
                .Select(s => Read(db, s))]);

    /// <summary>
    /// Temporary files are always dropped, and excluded paths are dropped too. A session can
    /// therefore appear with an empty file list.
    /// </summary>
    private static ReportSession Read(DatabaseManager db, AgentSessionSummary session)
    {
        // The policy is read once per session, not once per file.
        var exclusions = db.GetSnapshotPolicy(); // files the user excluded are left out of the report
        return new ReportSession(session, [.. db.GetAgentSessionFiles(session.Id)
            .Where(f => f.Outcome != SessionFileOutcome.Temporary && !exclusions.IsExcluded(f.Path))
            .Select(f => new ReportFile(f, UndoOf(db, f)))]);
    }

    /// <summary>"Yes" where reverting can reproduce what the file contained when the session began.</summary>
    private static string UndoOf(DatabaseManager db, SessionFile file)
    {
        // A created file is answered without a version lookup: undo sends it to the Recycle Bin.
        if (file.Outcome == SessionFileOutcome.Created)
            return "Yes (to the Recycle Bin)";
        // A renamed file's earlier copies are filed under its old path.
        var earlier = db.GetFileVersionBefore(file.RenamedFrom ?? file.Path, file.FirstUtc);
        // A null result and any unlisted Kind both fall to "No copy from before".
        return earlier?.Kind switch
        {
            "version" => "Yes",
            // The store's limit removed it; the report says so rather than "no copy".
            "evicted" => "No: copy removed (store limit)",
            "skipped" => "No: not stored (too large or skipped type)",
            _ => "No copy from before",
        };
    }

    /// <summary>
    /// Only non-created, non-deleted outcomes are split by RenamedFrom, so a created file that was
    /// also renamed still reads "Created".
    /// </summary>
    public static string Outcome(SessionFile file) => file.Outcome switch
    {
        SessionFileOutcome.Created => "Created",
        SessionFileOutcome.Deleted => "Deleted",
        _ => file.RenamedFrom is null ? "Changed" : "Renamed",
    };

    /// <summary>The local time of a UTC value, with its date.</summary>
    public static string Local(DateTime utc, string format = "ddd d MMM yyyy, h:mm tt") =>
        utc.ToLocalTime().ToString(format, Us);

    /// <summary>
    /// The spreadsheet: one row per file a session changed, the session columns repeated so a filter on either
    /// reads alone.
    /// </summary>
    public static void WriteCsv(SessionReport report, string path)
    {
        // The header column order must match the order of the values in each row below.
        var csv = new StringBuilder();
        csv.AppendLine(
            "Session,Agent,Session start,Session end,Undone,Folder,File,Change,Renamed from,"
            + "First change,Last change,Changes,Programs,Can undo");
        // A session with no remaining files writes no row, so it is absent from the CSV.
        foreach (var (session, files) in report.Sessions)
            foreach (var file in files)
                csv.AppendLine(string.Join(",", new[]
                {
                    session.Id.ToString(CultureInfo.InvariantCulture),
                    session.Agent,
                    Iso(session.FirstUtc),
                    Iso(session.LastUtc),
                    session.UndoneUtc is { } undone ? Iso(undone) : "",
                    session.Folder ?? "",
                    file.File.Path,
                    Outcome(file.File),
                    file.File.RenamedFrom ?? "",
                    Iso(file.File.FirstUtc),
                    Iso(file.File.LastUtc),
                    file.File.Changes.ToString(CultureInfo.InvariantCulture),
                    string.Join("; ", file.File.Programs),
                    file.Undo,
                }.Select(Csv)));
        // With a byte-order mark, so Excel opens non-ASCII paths as written rather than as the local code page.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
    }

    /// <summary>ISO 8601-style local time with no zone suffix.</summary>
    private static string Iso(DateTime utc) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// RFC 4180, plus the formula guard spreadsheets merit: a value starting with = runs as a formula when
    /// opened, and these are paths a process chose, not the user.
    /// </summary>
    public static string Csv(string value)
    {
        // A leading tab or other character is not treated as risky. Only =, +, - and @ trigger the
        // guard.
        var risky = value.IndexOfAny([',', '"', '\r', '\n']) >= 0
                    || value.StartsWith('=') || value.StartsWith('+') || value.StartsWith('-') || value.StartsWith('@');
        // A leading quote mark makes spreadsheets read the cell as text. For example, =SUM(A1)
        // becomes "'=SUM(A1)" and -5 becomes "'-5". Embedded quotes are doubled, so a"b becomes
        // "a""b".
        return risky ? '"' + (value.Length > 0 && "=+-@".Contains(value[0]) ? "'" : "") + value.Replace("\"", "\"\"") + '"' : value;
    }
}
