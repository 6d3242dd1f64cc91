namespace QuaveNex;

using System.Globalization;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;

/// <summary>A session opened up close: a recap, its files, and the handful of things worth doing. Whenever it's showing, the recap and file list stay current, so an agent's extra rows appear within a few seconds and an undo shows up here rather than on a stale copy.</summary>
internal sealed partial class ReviewView : UserControl {
  // Mono's WinForms has no per-monitor DPI; see MonoDpi.
  private new int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);

  /// <summary>
  /// This must stay equal to the index of _compareColumn, which is the sixth column added below.
  /// </summary>
  const int CompareColumn = 5;
  public event Action? BackRequested;
  public event Action<AgentSessionSummary, string?>? ShowInActivityRequested;
  public event Action<MonitoredFolder>? TurnOnUndoRequested;
  public event Action<string>? FileHistoryRequested;
  readonly Panel _header;
  readonly LinkLabel _note;
  readonly Label _filesLabel;
  readonly CheckBox _showAll;
  readonly BufferedDataGridView _grid;
  readonly DataGridViewLinkColumn _compareColumn;
  readonly Button _undoButton, _noteButton, _copyButton, _activityButton;
  readonly Font _headlineFont;
  readonly System.Windows.Forms.Timer _timer;
  DatabaseChangeWatcher? _changeWatcher;
  long _sessionId;
  AgentSessionSummary? _session;
  IReadOnlyList<SessionFile> _files = Array.Empty<SessionFile>();
  SnapshotPolicy _policy = SnapshotPolicy.Default;
  MonitoredFolder? _undoOffFolder;
  /// <summary>Counts loads so a stale one can't land on top of a newer one.</summary>
  int _request;
  bool _busy;
  (bool Reverse, long SessionId)? _pendingUndo;

  public ReviewView() {
    Dock = DockStyle.Fill;
    Padding = new Padding(24, 14, 24, 12);
    Visible = false;
    _headlineFont = new Font(SystemFonts.MessageBoxFont!.FontFamily, 13f);

    Button back = UiStyle.CreateButton("←  Back", width: UiStyle.StandardButtonWidth);
    back.Click += (_, _) => BackRequested?.Invoke();
    FlowLayoutPanel backBar = new () { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    backBar.Controls.Add(back);

    _header = new Panel { Dock = DockStyle.Top, Height = 104 };
    _header.Paint += PaintHeader;
    _note = new LinkLabel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 8, 10, 0), BackColor = Theme.Current.WarnBack, ForeColor = Theme.Current.WarnText, Visible = false };
    _note.LinkClicked += (_, _) => NoteLinkClicked();

    // Toggling this only changes what's shown, which the change-id check can't see, so it redraws by hand.
    _filesLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    _showAll = new CheckBox { Text = "Show skipped folders and temporary files", AutoSize = true, Dock = DockStyle.Right };
    _showAll.CheckedChanged += (_, _) => ShowFiles();
    new ToolTip().SetToolTip(_showAll, "Files in folders snapshots skip (" + string.Join(", ", SnapshotPolicy.BuiltInSkipFolders) + " and any you added in Settings), and files that came and went within the session. Undo leaves them as they are.");
    Panel filesBar = new () { Dock = DockStyle.Top, Height = 38, Padding = new Padding(0, 8, 0, 4) };
    filesBar.Controls.Add(_filesLabel);
    filesBar.Controls.Add(_showAll);

    _grid = new BufferedDataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ShowCellToolTips = true, RowTemplate = { Height = 30 } };
    _grid.Columns.Add(Column("What happened", 150));
    _grid.Columns.Add(Column("File", 200, fill: 45f));
    _grid.Columns.Add(Column("In folder", 200, fill: 35f));
    _grid.Columns.Add(Column("Last change", 110));
    _grid.Columns.Add(Column("Programs", 150, fill: 20f));
    _compareColumn = new DataGridViewLinkColumn { HeaderText = "", Width = 96, SortMode = DataGridViewColumnSortMode.NotSortable };
    _grid.Columns.Add(_compareColumn);
    // Set once the column is in its grid: Mono's WinForms needs the grid for these.
    _compareColumn.UseColumnTextForLinkValue = true;
    _compareColumn.Text = "Compare";
    _compareColumn.TrackVisitedState = false;
    _grid.CellContentClick += GridCellClicked;
    _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex != CompareColumn && _grid.Rows[e.RowIndex].Tag is SessionFile f && _session is { } s) ShowInActivityRequested?.Invoke(s, f.Path); }; // The link column owns its cells, so double-clicking there is reserved for Compare.
    ContextMenuStrip menu = new ();
    menu.Items.Add("Compare...", null, async (_, _) => { if (_grid.CurrentRow?.Tag is SessionFile f && FindForm() is { } form) await SessionActions.CompareAsync(form, f); });
    menu.Items.Add("File History...", null, (_, _) => { if (_grid.CurrentRow?.Tag is SessionFile f) FileHistoryRequested?.Invoke(f.Path); });
    menu.Items.Add("Show in Activity", null, (_, _) => { if (_grid.CurrentRow?.Tag is SessionFile f && _session is { } s) ShowInActivityRequested?.Invoke(s, f.Path); });
    _grid.ContextMenuStrip = menu;
    // A right-click moves the current row first, so the menu acts on the clicked row. The column
    // is clamped to 0..4, which keeps the current cell in a text column: a click on the Compare
    // column lands on column 4.
    _grid.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(0, Math.Min(e.ColumnIndex, 4))]; };
    _grid.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && _grid.CurrentRow?.Tag is SessionFile f && FindForm() is { } form) { e.Handled = true; await SessionActions.CompareAsync(form, f); } };

    _undoButton = UiStyle.CreateButton("Undo This Session...", width: 190);
    _undoButton.Click += async (_, _) => { try { await UndoAsync(reverse: false); } catch (Exception exc) { MessageBox.Show(this, "Couldn't undo this session: " + exc.Message, "All Report", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
    _noteButton = UiStyle.CreateButton("Add Note...", width: UiStyle.WideButtonWidth);
    // The view reloads only when the note was saved, which picks up the new note in the header.
    _noteButton.Click += (_, _) => { if (_session is { } s && SessionActions.EditNote(FindForm(), s)) Reload(); };
    _copyButton = UiStyle.CreateButton("Copy", width: UiStyle.StandardButtonWidth);
    // Copy uses the same filter as the grid, so it copies exactly the rows on screen.
    _copyButton.Click += (_, _) => { if (_session is { } s) SessionActions.Copy(FindForm(), s, _files.Where(IsListed)); };
    _activityButton = UiStyle.CreateButton("Show in Activity", width: 150);
    _activityButton.Click += (_, _) => { if (_session is { } s) ShowInActivityRequested?.Invoke(s, null); };
    ThemeManager.SetPrimary(_undoButton);
    FlowLayoutPanel buttons = new () { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
    foreach (Button button in new[] { _undoButton, _noteButton, _copyButton, _activityButton }) { button.Margin = new Padding(0, 0, 8, 0); buttons.Controls.Add(button); }

    Controls.Add(_grid);
    Controls.Add(filesBar);
    Controls.Add(_note);
    Controls.Add(_header);
    Controls.Add(backBar);
    Controls.Add(buttons);

    _timer = new System.Windows.Forms.Timer { Interval = 3000 };
    _timer.Tick += (_, _) => RefreshIfChanged();
    // Polling runs only while the view is visible. Hiding it stops the timer, so an unseen session
    // is never reloaded.
    VisibleChanged += (_, _) => _timer.Enabled = Visible;
    ThemeManager.ThemeChanged += ThemeChanged;
    // ThemeManager.ThemeChanged is a static event, so a disposed view would stay subscribed
    // without this.
    Disposed += (_, _) => { ThemeManager.ThemeChanged -= ThemeChanged; _timer.Dispose(); _changeWatcher?.Dispose(); _headlineFont.Dispose(); };
    UpdateCommands();
  }

  static DataGridViewTextBoxColumn Column(string header, int width, float fill = 0) {
    DataGridViewTextBoxColumn c = new () { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
    // Only fill columns get a minimum width. Fixed columns keep their set width.
    if (fill > 0) { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; c.FillWeight = fill; c.MinimumWidth = 90; }
    return c;
  }

  async void GridCellClicked(object? sender, DataGridViewCellEventArgs e) {
    if (e.RowIndex >= 0 && e.ColumnIndex == CompareColumn && _grid.Rows[e.RowIndex].Tag is SessionFile f && FindForm() is { } form) await SessionActions.CompareAsync(form, f);
  }

  void ThemeChanged() {
    _compareColumn.LinkColor = _compareColumn.ActiveLinkColor = Theme.Current.Accent;
    _header.Invalidate();
    ShowNote();
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
    // Escape is acted on only while the view is showing, so a hidden instance never takes the key.
    if (keyData == Keys.Escape && Visible) { BackRequested?.Invoke(); return true; }
    return base.ProcessCmdKey(ref msg, keyData);
  }

  /// <summary>Shows a session, replacing what was shown before. <paramref name="undo"/> starts an undo once the session has loaded, so it acts on this session rather than on whatever was showing before.</summary>
  public void Open(long sessionId, bool undo = false, bool reverse = false) {
    if (sessionId != _sessionId) { // Nulled so a back-and-forth can't act on the old one.
      _session = null;
      _files = Array.Empty<SessionFile>();
      _grid.Rows.Clear();
      _filesLabel.Text = "Loading...";
      _header.Invalidate();
    }
    _sessionId = sessionId;
    // Each Open replaces any undo still waiting. Tagging it with the id keeps it from running
    // against a different session if another Open comes first.
    _pendingUndo = undo ? (reverse, sessionId) : null;
    Reload();
  }

  /// <summary>Cheap check run while the screen is up, so an agent's extra rows land on their own. The file list is the expensive query here, which is why it's not rebuilt every poll.</summary>
  void RefreshIfChanged() {
    // While an undo runs, polls are skipped. The Reload in UndoAsync's finally block picks up
    // whatever changed in the meantime.
    if (_busy) return;
    try {
      // The watcher is created on the first poll and again after a failed one.
      _changeWatcher ??= DatabaseManager.Instance.CreateChangeWatcher();
      if (_changeWatcher.HasChanged()) Reload();
    } catch (Microsoft.Data.Sqlite.SqliteException) { _changeWatcher?.Dispose(); _changeWatcher = null; } // Reopening picks up a restored database; a failed poll would just try again in three seconds.
  }

  void Reload() {
    long id = _sessionId;
    // The id and stamp are captured before the task starts, so an Open that comes later can't
    // change what this load reports.
    int request = ++_request;
    Task.Run(() => {
      DatabaseManager db = DatabaseManager.Instance;
      return (db.GetAgentSession(id), db.GetAgentSessionFiles(id), db.GetSnapshotPolicy(), db.GetMonitoredFolders());
    }).ContinueWith(t => {
      // BeginInvoke needs a window handle. Without this check, a load that finishes after the
      // control is disposed, or before it was ever shown, would throw on the worker thread.
      if (IsDisposed || !IsHandleCreated) return;
      BeginInvoke(async () => {
        // The stamp is compared on the UI thread, where _request is only changed, so the newest
        // load always wins whatever order the tasks finish in.
        if (request != _request) return;   // A slower load that finished after a newer one.
        if (t.IsFaulted) { _filesLabel.Text = "Couldn't read the session: " + t.Exception?.GetBaseException().Message; return; }
        (AgentSessionSummary? summary, IReadOnlyList<SessionFile> files, SnapshotPolicy policy, List<MonitoredFolder> folders) = t.Result;
        _session = summary;
        _files = files;
        _policy = policy;
        // The lookup uses a path one level inside the session folder, so the folder that contains
        // the session folder can match as well as the folder itself.
        _undoOffFolder = summary?.Folder is { } f ? TrayAlertPicker.FindFolder(Path.Combine(f, "_"), folders) : null;
        // The warning is kept only for a folder that has snapshots off and wasn't added
        // automatically by the system. If no folder matches, or the folder already keeps copies,
        // the note stays hidden.
        if (_undoOffFolder is null or { Snapshots: true } or { IsSystemAutoAdded: true }) _undoOffFolder = null;
        _header.Invalidate();
        ShowNote();
        ShowFiles();
        UpdateCommands();
        // A queued undo runs only for the session it was queued for, and only once that session
        // has actually loaded. It is cleared before the await, so a reload finishing during the
        // undo can't start it a second time.
        if (_pendingUndo is var (reverse, pendingId) && pendingId == id && summary is not null) { _pendingUndo = null; await UndoShowingFailureAsync(reverse); }
      });
    }, TaskScheduler.Default);
  }

  bool IsSkipped(SessionFile file) => _policy.SkippedFolderOf(file.Path) is not null;
  /// <summary>Files in skipped folders and files that came and went are listed only with the box checked.</summary>
  bool IsListed(SessionFile file) => _showAll.Checked || !IsSkipped(file) && file.Outcome != SessionFileOutcome.Temporary;
  void ShowFiles() {
    AgentSessionSummary? summary = _session;
    // The scroll position and selected path are taken before the rows are cleared, so a rebuild
    // can put both back.
    int scroll = _grid.FirstDisplayedScrollingRowIndex;
    string? selected = (_grid.CurrentRow?.Tag as SessionFile)?.Path;
    _grid.SuspendLayout();
    _grid.Rows.Clear();
    List<SessionFile> shown = _files.Where(IsListed).ToList();
    foreach (SessionFile file in shown) {
      // The link's text is its cell's value too: Mono's link cells don't take the column's text, so they'd show no link to click.
      _grid.Rows.Add(SessionActions.FormatOutcome(file), Path.GetFileName(file.Path), SessionActions.RelativeFolder(file.Path, summary?.Folder), file.LastUtc.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.CurrentCulture), string.Join(", ", file.Programs), "Compare");
      DataGridViewRow row = _grid.Rows[^1];
      row.Tag = file;
      row.Cells[1].ToolTipText = file.Path;
      // Muted rows only appear while the box is checked, since IsListed filters them out
      // otherwise.
      if (IsSkipped(file) || file.Outcome == SessionFileOutcome.Temporary) row.DefaultCellStyle.ForeColor = Theme.Current.TextMuted;
      // The selection is matched by path, because the SessionFile objects are new after every
      // reload.
      if (selected is not null && file.Path == selected) _grid.CurrentCell = row.Cells[1];
    }
    _compareColumn.LinkColor = _compareColumn.ActiveLinkColor = Theme.Current.Accent; // Links ignore the default cell style; writing the color again repaints them.
    if (scroll >= 0 && scroll < _grid.RowCount) _grid.FirstDisplayedScrollingRowIndex = scroll; // A reload can run every few seconds while this screen is up, so without this the list would snap back to row 0 while someone's reading halfway down.
    _grid.ResumeLayout();
    // Before any load has started, the label stays blank. After that, a missing summary means the
    // session's rows are gone.
    if (summary is null) { _filesLabel.Text = _request > 0 ? "This session has no rows left in the log." : ""; return; }
    // Hidden is counted whatever the box says. For example, 10 files with 7 plainly listed gives 3
    // hidden; the hint is only added while the box is unchecked.
    int hidden = _files.Count - _files.Count(f => !IsSkipped(f) && f.Outcome != SessionFileOutcome.Temporary);
    _filesLabel.Text = $"{shown.Count:N0} file{(shown.Count == 1 ? "" : "s")}" + (!_showAll.Checked && hidden > 0 ? $"  ·  {hidden:N0} in skipped folders or temporary, hidden" : "") + "  ·  Compare shows a file before and after; double-click shows its rows in Activity";
  }

  void PaintHeader(object? sender, PaintEventArgs e) {
    AgentSessionSummary? s = _session;
    if (s is null) return;
    Theme theme = Theme.Current;
    Graphics g = e.Graphics;
    int width = _header.Width, rowHeight = LogicalToDeviceUnits(26);
    if (AgentColors.For(s.Agent, s.EditorAmbiguous) is AgentColors.Tag tag) {
      // The strip is capped at half the width so it can't run under the time span drawn in the
      // right half.
      int stripWidth = Math.Min(width / 2, TextRenderer.MeasureText(s.Agent, Font).Width + LogicalToDeviceUnits(30));
      // A negative x starts the strip past the left edge, so it reads as a tab with no left
      // border.
      AgentColors.Paint(g, new Rectangle(-LogicalToDeviceUnits(4), LogicalToDeviceUnits(14), stripWidth, rowHeight), s.Agent, tag, Font);
    }
    TextRenderer.DrawText(g, HomeView.FormatSpan(s.FirstUtc, s.LastUtc), Font, new Rectangle(width / 2, LogicalToDeviceUnits(14), width / 2, rowHeight), theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    TextRenderer.DrawText(g, SessionsForm.FormatCounts(s), _headlineFont, new Rectangle(0, LogicalToDeviceUnits(46), width, LogicalToDeviceUnits(30)), theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    string detail = (s.Folder ?? "(no folder)") + (s.Note is { } note ? "  ·  Note: " + note : "");
    TextRenderer.DrawText(g, detail, Font, new Rectangle(0, LogicalToDeviceUnits(78), width, LogicalToDeviceUnits(22)), theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
  }

  /// <summary>Says why the session can't be undone and offers what fixes it right here, since the Undo button is already disabled by the time someone reads the note.</summary>
  void ShowNote() {
    string? text = null, action = null;
    if (_session is { } s) {
      if (s.UndoneUtc is { } undone) { text = "Undone " + undone.ToLocalTime().ToString("ddd M/d h:mm tt", CultureInfo.CurrentCulture) + "." + (s.LastUtc > undone ? " The agent changed files again after the undo." : ""); action = "Undo this undo"; }
      else if (_undoOffFolder is { } folder) { text = folder.Path + " doesn't keep copies of its files, so this session can't be undone."; action = "Turn on undo for this folder"; }
    }
    _note.Visible = text is not null;
    if (text is null) return;
    _note.Text = text + "  " + action;
    // The link covers only the action text at the end. For example, with "Undone Mon 3/4 2:05 PM.
    // Undo this undo" the link starts 14 characters from the end and is 14 long.
    _note.LinkArea = new LinkArea(_note.Text.Length - action!.Length, action.Length);
    _note.BackColor = Theme.Current.WarnBack;
    _note.ForeColor = Theme.Current.WarnText;
    _note.LinkColor = _note.ActiveLinkColor = Theme.Current.Accent;
  }

  async void NoteLinkClicked() {
    if (_session?.UndoneUtc is not null) await UndoShowingFailureAsync(reverse: true);
    else if (_undoOffFolder is { } folder) TurnOnUndoRequested?.Invoke(folder);
  }

  /// <summary>
  /// <see cref="UndoAsync"/> for a caller with nothing above it to catch a failure (an async void
  /// handler, a queued callback): the failure is shown as the Undo button shows it, rather than
  /// ending the app or going unseen.
  /// </summary>
  async Task UndoShowingFailureAsync(bool reverse) {
    try { await UndoAsync(reverse); } catch (Exception exc) { MessageBox.Show(this, (reverse ? "Couldn't undo the undo: " : "Couldn't undo this session: ") + exc.Message, reverse ? "Undo This Undo" : "Undo Session", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
  }

  /// <summary>Runs <see cref="SessionActions"/>' undo and reloads the session afterwards.</summary>
  async Task UndoAsync(bool reverse) {
    // An undo is refused while another is running, before anything has loaded, or once the view
    // has left its form.
    if (_session is not { } s || _busy || FindForm() is not { } form) return;
    _busy = true;
    UpdateCommands();
    form.UseWaitCursor = true;
    // The reload and button reset run even when the undo throws. The exception still reaches the
    // caller, which shows it to the user.
    try { await SessionActions.RunAsync(form, s, reverse); } finally { form.UseWaitCursor = false; _busy = false; UpdateCommands(); Reload(); }
  }

  /// <summary>Turning undo on is a setting, not a session action, so the root view's handler does it (see <see cref="TurnOnUndoRequested"/>) and calls back here so the note comes back.</summary>
  public void UndoTurnedOn() => Reload();
}
