using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex;

/// <summary>
/// The Agent Sessions window: every session the agents ran, newest first, and what can be done
/// with one (show its changes, undo it, note it, turn undo on for its folder, save a report).
/// </summary>
internal sealed class SessionsForm : Form
{
    private readonly DataGridView _grid;
    private readonly Label _empty;
    private List<AgentSessionSummary> _sessions = [];

    /// <summary>Show these changes in the Activity grid; the path narrows it to one file, or null.</summary>
    public event Action<AgentSessionSummary, string?>? ShowInGridRequested;

    /// <summary>Turn on undo for the watched folder the session worked in.</summary>
    public event Action<MonitoredFolder>? TurnOnUndoRequested;

    public SessionsForm()
    {
        Text = "QuaveNexAI - Agent Sessions";
        Icon = MainForm.LoadEmbeddedIcon();
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(980, 520);
        MinimumSize = new Size(640, 320);
        Padding = new Padding(UiStyle.DialogMargin);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        foreach (var (header, weight) in new[] { ("Agent", 14), ("When", 22), ("What changed", 22), ("Folder", 30), ("Note", 18), ("Undone", 10) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ShowInGrid(); };

        _empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false,
            Text = "No agent sessions yet. When an AI agent changes files in a watched folder, its session shows here." };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, UiStyle.ControlGap, 0, 0) };
        var close = UiStyle.CreateButton("Close");
        close.Click += (_, _) => Close();
        buttons.Controls.AddRange(
        [
            close,
            Action("Save CSV...", () => SaveReport(pdf: false)),
            Action("Save Report...", () => SaveReport(pdf: true)),
            Action("Turn On Undo", TurnOnUndo),
            Action("Note...", () => { if (Selected is { } s && SessionActions.EditNote(this, s)) Reload(); }),
            Action("Undo...", () => { if (Selected is { } s) _ = Undo(s); }),
            Action("Show in Activity", ShowInGrid),
        ]);
        Controls.AddRange([_grid, _empty, buttons]);
        CancelButton = close;
        ThemeManager.Attach(this);
        Load += (_, _) => Reload();
        Activated += (_, _) => Reload();
    }

    /// <summary>"3 changed · 1 created": the session's files by what happened to them.</summary>
    public static string FormatCounts(AgentSessionSummary session)
    {
        var parts = new List<string>();
        if (session.Changed > 0) parts.Add($"{session.Changed:N0} changed");
        if (session.Created > 0) parts.Add($"{session.Created:N0} created");
        if (session.Deleted > 0) parts.Add($"{session.Deleted:N0} deleted");
        return parts.Count == 0 ? "No files changed" : string.Join(" · ", parts);
    }

    /// <summary>The session in one line: the agent, when, and where.</summary>
    public static string Describe(AgentSessionSummary session) =>
        $"{session.Agent} session, {HomeView.FormatSpan(session.FirstUtc, session.LastUtc)}" + (session.Folder is { Length: > 0 } folder ? ", in " + folder : "");

    /// <summary>Selects the session's row, when it is listed.</summary>
    public void SelectSession(long sessionId)
    {
        Reload();
        var index = _sessions.FindIndex(s => s.Id == sessionId);
        if (index < 0) return;
        _grid.ClearSelection();
        _grid.Rows[index].Selected = true;
        _grid.CurrentCell = _grid.Rows[index].Cells[0];
    }

    /// <summary>Undo was turned on for a folder: the list shows it.</summary>
    public void UndoTurnedOn() => Reload();

    private AgentSessionSummary? Selected =>
        _grid.CurrentRow is { Index: >= 0 } row && row.Index < _sessions.Count ? _sessions[row.Index] : null;

    private Button Action(string text, Action run)
    {
        // Widened to its text where that needs more: Mono's font runs wider than Segoe UI.
        var button = UiStyle.CreateButton(text, width: Math.Max(UiStyle.WideButtonWidth, TextRenderer.MeasureText(text, Font).Width + 16));
        button.Click += (_, _) => run();
        return button;
    }

    private void Reload()
    {
        var selected = Selected?.Id;
        _sessions = DatabaseManager.Instance.GetAgentSessions();
        _grid.Rows.Clear();
        foreach (var s in _sessions)
            _grid.Rows.Add(s.Agent, HomeView.FormatSpan(s.FirstUtc, s.LastUtc), FormatCounts(s), s.Folder ?? "", s.Note ?? "",
                s.UndoneUtc is { } undone ? undone.ToLocalTime().ToString("g") : "");
        _empty.Visible = _sessions.Count == 0;
        _grid.Visible = _sessions.Count > 0;
        if (selected is { } id && _sessions.FindIndex(s => s.Id == id) is var index and >= 0)
            _grid.CurrentCell = _grid.Rows[index].Cells[0];
    }

    private void ShowInGrid()
    {
        if (Selected is { } session) ShowInGridRequested?.Invoke(session, null);
    }

    private async Task Undo(AgentSessionSummary session)
    {
        // Shown as Review's Undo button shows it: the button discards this task, so a failure
        // would otherwise go unseen.
        try
        {
            await SessionActions.RunAsync(this, session, reverse: session.UndoneUtc is not null);
        }
        catch (Exception exc)
        {
            MessageBox.Show(this, (session.UndoneUtc is not null ? "Couldn't undo the undo: " : "Couldn't undo this session: ") + exc.Message,
                "Undo Session", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Reload();
    }

    private void TurnOnUndo()
    {
        if (Selected is not { Folder: { } folder }) return;
        var owner = TrayAlertPicker.FindFolder(Path.Combine(folder, "_"), DatabaseManager.Instance.GetMonitoredFolders());
        if (owner is null)
        {
            MessageBox.Show(this, "The session's folder isn't a watched folder, so undo can't be turned on for it.",
                "Turn On Undo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        TurnOnUndoRequested?.Invoke(owner);
    }

    /// <summary>Saves the selected session's report, as a PDF to read or as CSV for a spreadsheet.</summary>
    private void SaveReport(bool pdf)
    {
        if (Selected is not { } session) return;
        using var dialog = new SaveFileDialog
        {
            Filter = pdf ? "PDF (*.pdf)|*.pdf" : "CSV (*.csv)|*.csv",
            FileName = $"{session.Agent} session {session.FirstUtc.ToLocalTime():yyyy-MM-dd HHmm}.{(pdf ? "pdf" : "csv")}",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var report = SessionReports.ForSession(DatabaseManager.Instance, session);
            if (pdf) SessionReportPdf.Write(report, dialog.FileName, maxFilesPerSession: 1000);
            else SessionReports.WriteCsv(report, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The report couldn't be saved.\n\n" + ex.Message, "QuaveNexAI - Save Report",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
