/*
 * Builds a fixed-size About dialog that shows a plain-text diagnostics report and can copy it to
 * the clipboard. Diagnostics is the public entry point: it takes the assembly file's last write
 * time and the shared DatabaseManager instance, then joins BuildDiagnostics' general settings and
 * BuildMonitoringDiagnostics' service, agent, snapshot and hook lines with a blank line. The
 * monitoring part mixes what the caller passed in a MonitoringInfo record with values read from
 * the database. Each group of database reads there has its own try block, so one failure becomes a
 * single "couldn't be read" line while the other groups still appear.
 */
namespace QuaveNex;
using System.Drawing;
using System.Windows.Forms;

public sealed class AboutForm : Form
{
    public AboutForm(MonitoringInfo monitoring)
    {
        UiStyle.ApplyDialogDefaults(this);
        Text = "About QuaveNexAI";
        ClientSize = new Size(620, 600);
        // Minimum and maximum both equal the outer size that results from the client size just
        // set, so the dialog can't be resized.
        MinimumSize = Size;
        MaximumSize = Size;
        Icon = MainForm.LoadEmbeddedIcon();

        // The report is built once and shared with the copy handler, so the clipboard gets exactly
        // the text shown.
        var diagnosticsText = Diagnostics(monitoring);
        var title = new Label { Text = "QuaveNexAI", AutoSize = true, Font = new Font(Font.FontFamily, 18, FontStyle.Bold), Location = new Point(24, 22) };
        var subtitle = new Label { Text = "A chronological journal of file and QuaveNexAI activity", AutoSize = true, ForeColor = Theme.Current.TextMuted, Location = new Point(27, 62) };
        var diagnostics = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false,
            Font = new Font("Consolas", 9), Location = new Point(24, 100), Size = new Size(572, 430), Text = diagnosticsText
        };
        var copyButton = UiStyle.CreateButton("Copy Diagnostics", 326, 548, 140);
        copyButton.Click += (_, _) =>
        {
            // On success the label changes to "Copied" and stays that way; a clipboard error is
            // shown in a message box instead of escaping the click handler.
            try { Clipboard.SetText(diagnosticsText); copyButton.Text = "Copied"; }
            catch (Exception exception) { MessageBox.Show(this, "Diagnostics could not be copied.\n\n" + exception.Message, "QuaveNexAI", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        var close = UiStyle.CreateButton("Close", 476, 548, UiStyle.StandardButtonWidth);
        close.DialogResult = DialogResult.OK;
        Controls.AddRange([title, subtitle, diagnostics, copyButton, close]);
        // Close is both the accept and the cancel button, so Enter and Escape both close the
        // dialog with OK.
        AcceptButton = close;
        CancelButton = close;
    }

    // What the service adds to the picture - the part of the diagnostics that needs the service asked.
    private static string BuildMonitoringDiagnostics(MonitoringInfo monitoring, Data.DatabaseManager db)
    {
        var lines = new List<string> { "Monitoring: " + monitoring.Mode };
        var service = monitoring.Service;
        // Four outcomes: basic mode; service mode with no Attribution reported, which also covers
        // a null Service; attribution on with its counters; attribution off with its problem text.
        if (!monitoring.ServiceMode)
        {
            lines.Add("Attribution: off in basic mode (the monitor service provides it)");
        }
        else if (service?.Attribution is not { } attribution)
        {
            lines.Add("Attribution: not reported by this service (an older version)");
        }
        else if (attribution.On)
        {
            lines.Add($"Attribution: on - {attribution.Credited:N0} changes credited, {attribution.WithoutProgram:N0} without a program, {attribution.EventsLost:N0} kernel events lost, trace clock re-aligned {attribution.ClockRealignments:N0} time(s) (since the service started)");
        }
        else
        {
            lines.Add("Attribution: off - " + attribution.Problem);
        }

        // The agent list is read straight from the shared database - this window isn't the service.
        try
        {
            // The "quavenex" rule is left out here; the service's own count includes it, which
            // is why that count is shown as these plus one.
            var rules = db.GetAgentRules().Where(r => r.RuleKey != "quavenex").ToList();
            // Counts the rules that aren't built in, among those left after the "quavenex" filter.
            var yours = rules.Count(r => !r.IsBuiltIn);
            lines.Add($"Agent rules: {rules.Count(r => r.Enabled):N0} of {rules.Count:N0} on ({yours:N0} your own)"
                      + (service?.Attribution is { On: true } running ? $"; the service: these + 1 for QuaveNexAI itself = {running.AgentRules:N0}" : ""));
            var sessionCount = db.GetAgentSessionCount();
            // The session list isn't queried when the count is 0, and latest stays null, so the
            // suffix is left off.
            var latest = sessionCount > 0 ? db.GetAgentSessions(1).FirstOrDefault() : null;
            lines.Add($"Agent sessions: {sessionCount:N0}" + (latest is null ? "" : $" (latest: {latest.Agent}, ended {latest.LastUtc.ToLocalTime():yyyy-MM-dd HH:mm}, {SessionsForm.FormatCounts(latest)})"));
            lines.Add("Alert when an agent finishes: " + (db.GetAgentFinishedAlerts() ? "Enabled" : "Disabled"));
        }
        catch (Exception ex) { lines.Add("Agents: couldn't be read (" + ex.Message + ")"); }

        // The safety net and what it's been doing. The store counts are the database's; the version
        // counts are the service's own, since it started.
        try
        {
            var stats = db.GetSnapshotStats();
            var lastClean = db.GetLastSnapshotCleanupUtc();
            // The outer test is the mode; within service mode, a missing Snapshots report comes
            // first, then off with its problem, then the on counters.
            var snapshot = monitoring.ServiceMode
                ? service?.Snapshots is not { } snapshots ? "not reported by this service (an older version, before snapshots)"
                  : !snapshots.On ? "off - " + snapshots.Problem
                  : $"on in {snapshots.Folders:N0} folder(s), {snapshots.Stored:N0} version(s) stored since the service started, {snapshots.Pending:N0} waiting, {snapshots.Errors:N0} error(s)"
                : "off in basic mode (the monitor service keeps them)";
            lines.Add("Snapshots: " + snapshot);
            // Byte counts are divided by 1048576 (1024 × 1024) and shown to one decimal, so
            // 5,242,880 bytes reads "5.0 MB"; a null last clean-up reads "not yet".
            lines.Add($"Snapshot store: {stats.Versions:N0} versions in {stats.Copies:N0} copies, {stats.StoredBytes / 1048576.0:N1} MB " +
                      $"(from {stats.OriginalBytes / 1048576.0:N1} MB of files); last clean-up " + (lastClean?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "not yet"));
            lines.Add($"Undos done: {db.GetUndoRunCount():N0}");
        }
        catch (Exception ex) { lines.Add("Snapshots: couldn't be read (" + ex.Message + ")"); }

        try
        {
            var hooks = new Hooks.AgentHookInstaller();
            // Gives one of three texts per agent: not added; added with the stored last-run time;
            // or added with no time stored.
            Func<Hooks.HookAgent, string> hook = agent =>
            {
                var name = Hooks.HookInput.AgentName(agent);
                return hooks.IsInstalled(agent)
                    ? (db.GetHookSeenUtc(name) is { } seen ? $"{name} added, last ran {seen.ToLocalTime():yyyy-MM-dd HH:mm}" : $"{name} added, not run yet")
                    : name + " not added";
            };
            // The pre-edit copy count is appended only when the service reports snapshots and the
            // count is above zero; the missing-program note is appended last.
            lines.Add("Pre-edit hooks: " + hook(Hooks.HookAgent.ClaudeCode) + "; " + hook(Hooks.HookAgent.Codex)
                      + (service?.Snapshots is { } s && s.PreEdits > 0 ? $"; {s.PreEdits:N0} copies kept before an edit since the service started" : "")
                      + (hooks.HookProgramExists ? "" : " (the hook program isn't installed)"));

            var lastBurst = db.GetRecentBursts(1);
            // Settings come from the database; with no burst returned, the text ends "none yet".
            lines.Add("Burst alerts: " + (db.GetBurstAlerts() ? $"on at {db.GetBurstThreshold():N0} files in {db.GetBurstWindowSeconds():N0} s" : "off")
                      + (lastBurst.Count > 0 ? $"; last {lastBurst[0].EndUtc.ToLocalTime():yyyy-MM-dd HH:mm}: {QuaveNex.Services.BurstWatcher.Describe(lastBurst[0])}" : "; none yet"));

            var mcp = new Hooks.McpInstaller();
            // Three states: added, Claude Desktop found but not added, or Claude Desktop not
            // found; the missing-program note is added to any of them.
            lines.Add("MCP server: " + (mcp.IsInstalled() ? "added to Claude Desktop"
                      : mcp.ClaudeDesktopFound ? "not added to Claude Desktop" : "Claude Desktop not found")
                      + (mcp.ServerProgramExists ? "" : " (the MCP program isn't installed)"));
        }
        catch (Exception ex) { lines.Add("Hooks, bursts and MCP: couldn't be read (" + ex.Message + ")"); }

        // Missing folders come from the caller's record, not from the database, so they are
        // outside every try block.
        lines.Add(monitoring.MissingFolders.Count == 0
            ? "Missing folders: none"
            : $"Missing folders ({monitoring.MissingFolders.Count:N0}): {string.Join(", ", monitoring.MissingFolders)}");
        // CRLF separators make each entry its own line in the multiline text box.
        return string.Join("\r\n", lines);
    }

    public static string Diagnostics(MonitoringInfo monitoring)
    {
        // The build date is the executing assembly file's last write time on disk, read in local
        // time.
        var buildDate = File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);
        var db = Data.DatabaseManager.Instance;
        // BuildDiagnostics' reads other than the beta lines are not inside a try here, so an
        // exception from them reaches the caller.
        return BuildDiagnostics(ReleaseInfo.Version, buildDate, db) + "\r\n\r\n" + BuildMonitoringDiagnostics(monitoring, db);
    }

    // The beta lines. BetaDiagnostics opens the database, so a failure says so here instead of
    // cutting the rest of the window away.
    private static string BetaLines()
    {
        // Both branches end with CRLF, so the next line of the report starts on its own line
        // either way.
        try { return MainForm.BetaDiagnostics() + "\r\n"; }
        catch (Exception ex) { return "Beta: unknown (" + ex.Message + ")\r\n"; }
    }

    private static string BuildDiagnostics(string version, DateTime buildDate, Data.DatabaseManager db)
    {
        var folders = db.GetMonitoredFolders();
        // Disabled folders are counted in neither figure; the system count is a subset of the
        // enabled count.
        var enabledCount = folders.Count(f => f.IsEnabled);
        var systemCount = folders.Count(f => f.IsEnabled && f.IsSystemAutoAdded);
        return $"QuaveNexAI {version}\r\n" +
               $"Build date: {buildDate:yyyy-MM-dd HH:mm:ss}\r\n" +
               BetaLines() +
               $"Windows user: {Environment.UserName}\r\n" +
               $"Machine: {Environment.MachineName}\r\n\r\n" +
               $"Database: {db.DatabasePath}\r\n" +
               $"Database entries: {db.GetFileEventCount(null, null, null):N0}\r\n" +
               $"Monitored folders: {enabledCount:N0} ({systemCount:N0} system)\r\n\r\n" +
               $"Queue capacity: {db.GetQueueCapacity():N0}\r\n" +
               $"Batch size: {db.GetBatchSize():N0}\r\n" +
               $"Batch wait: {db.GetBatchWaitMilliseconds():N0} ms\r\n" +
               $"Status refresh: {db.GetStatusRefreshMilliseconds():N0} ms\r\n" +
               $"Grid refresh: {db.GetGridRefreshMilliseconds():N0} ms\r\n" +
               $"Maximum log rows: {db.GetMaxLogRows():N0}\r\n" +
               "Automatic trim: " + (db.GetAutoTrimEnabled() ? "Enabled" : "Disabled") +
               "\r\nMinimize to tray: " + (db.GetMinimizeToTray() ? "Enabled" : "Disabled");
    }

    /// <summary>
    /// Built by the caller; Service may be null, and the monitoring text treats that the same as a
    /// service that reports no details.
    /// </summary>
    public sealed record MonitoringInfo(string Mode, bool ServiceMode, Ipc.ServiceStatus? Service, IReadOnlyList<string> MissingFolders);
}
