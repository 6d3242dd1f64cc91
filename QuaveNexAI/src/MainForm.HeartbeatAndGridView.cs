using System.Diagnostics;
using System.Text;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex;

public partial class MainForm : Form
{
    #region Heartbeat

    /// <summary>
    /// The window's heartbeat, every status-refresh interval: keeps the monitoring mode right,
    /// raises what the periodic checks found, and refreshes the grid when the log changed, no more
    /// often than the grid-refresh setting allows and not while the pointer works in the grid.
    /// </summary>
    private void UiRefreshTimer_Tick(object? sender, EventArgs e)
    {
        CheckMonitoringMode();
        if (ServiceMode)
        {
            ShowNewServiceFolderFailures();
            QueueServiceTrayAlert();
        }

        CheckAgentSessionsFinished();
        CheckBursts();
        CheckSnapshotPrompt();
        ShowBusyFolderBalloonIfPending();
        if (Interlocked.Exchange(ref _pendingTrayAlert, null) is { } alert)
            ShowChangeBalloon(alert.Record);

        if (Interlocked.Exchange(ref _databaseChanged, 0) == 1 | DatabaseChangedElsewhere())
            MarkDirty();
        var now = DateTime.UtcNow;
        if (_isDirty && now - _lastGridRefreshUtc >= TimeSpan.FromMilliseconds(_gridRefreshMilliseconds))
        {
            // New rows wait while the pointer works in the grid, so a row doesn't move under a click.
            _gridUpdatesHeld = PointerIsWorkingInGrid();
            if (!_gridUpdatesHeld)
            {
                RefreshIfDirty();
                _lastGridRefreshUtc = now;
            }
        }

        EndFlashIfDue();
        UpdateStatusBar();
    }

    /// <summary>Whether another connection (the service, another window) wrote to the log since the last look.</summary>
    private bool DatabaseChangedElsewhere()
    {
        try
        {
            _databaseWatcher ??= DatabaseManager.Instance.CreateChangeWatcher();
            return _databaseWatcher.HasChanged();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // A new watcher is made on the next tick, which also picks up a restored database.
            _databaseWatcher?.Dispose();
            _databaseWatcher = null;
            return false;
        }
    }

    /// <summary>The in-app pipeline stored a change (basic mode); runs on the pipeline's thread.</summary>
    private void Monitor_FileChangeDetected(object? sender, FileChangeDetectedEventArgs e)
    {
        Interlocked.Exchange(ref _databaseChanged, 1);
        if (e.SendAlerts && TrayAlertPicker.FindFolder(e.Record.FullPath, _alertFolders) is { SendAlerts: true })
            QueueChangeBalloon(e.Record, 1, AlertFolderKey(e.Record));
    }

    private void ShowChangeBalloon(FileEventRecord record)
    {
        _trayIcon!.BalloonTipTitle = FormatChangeType(record) + ": " + record.FileName;
        _trayIcon.BalloonTipText = record.Directory
            + (record.ProcessName is { } program ? "\nBy " + program + (record.AgentName is { } agent ? " (" + agent + ")" : "") : "")
            + "\nClick to show it.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        NoteBalloonChange(record);
        ShowTrayBalloon(5000);
    }

    #endregion

    #region Grid view

    private List<FileEventRecord> FetchGridPage(int start, int count) =>
        _checkedOnly
            ? _checkedOnlyRecords.Skip(start).Take(count).ToList()
            : DatabaseManager.Instance.GetFileEventsPage(_sortColumn, _sortAscending, start, count, _filterColumn, _filterValue, _agentFilter);

    /// <summary>
    /// A new view of the log (another filter, agent, session or sort): shown on the Activity page
    /// from its newest row. Checked-only mode ends with it unless <paramref name="keep"/> says so.
    /// </summary>
    private void ShowNewView(bool keep = false)
    {
        if (!keep && _checkedOnly)
        {
            _checkedOnly = false;
            UpdateCheckedOnlyCommands();
        }

        ShowActivity();
        _lastCheckedJumpId = null;
        ShowNewest();
    }

    /// <summary>Back to the newest rows, following them again.</summary>
    private void ShowNewest()
    {
        _followNewest = true;
        _newRowsAbove = 0;
        RefreshGrid();
        ScrollGridTo(NewRowsArriveOnTop ? 0 : _grid!.RowCount - 1);
        UpdateNewRowsLink();
    }

    /// <summary>The person is reading older rows: new ones no longer pull the view along.</summary>
    private void StopFollowing() => _followNewest = false;

    /// <summary>True when the newest rows sort to the top, as they do by default.</summary>
    private bool NewRowsArriveOnTop => !_checkedOnly && !_sortAscending && _sortColumn is "DetectedUtc" or "Id";

    /// <summary>
    /// After the row count changed: a view following the newest rows shows them; a view on older
    /// rows stays on the same rows, and the rows that arrived above it are counted in the status bar.
    /// </summary>
    private void KeepViewAfterNewRows(int added, int firstBefore)
    {
        if (_followNewest)
        {
            ScrollGridTo(NewRowsArriveOnTop ? 0 : _grid!.RowCount - 1);
            return;
        }

        if (NewRowsArriveOnTop && added > 0)
        {
            _newRowsAbove += added;
            ScrollGridTo(firstBefore + added);
        }
        else
        {
            ScrollGridTo(firstBefore);
        }

        UpdateNewRowsLink();
    }

    private void ScrollGridTo(int row)
    {
        if (_grid!.RowCount == 0) return;
        var saved = _scrollingByCode;
        _scrollingByCode = true;
        try { _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, Math.Min(row, _grid.RowCount - 1)); }
        catch (InvalidOperationException) { }
        finally { _scrollingByCode = saved; }
    }

    /// <summary>A scroll by the person leaves the newest rows; scrolling back to them follows them again.</summary>
    private void Grid_Scroll(object? sender, ScrollEventArgs e)
    {
        if (_scrollingByCode || e.ScrollOrientation != ScrollOrientation.VerticalScroll) return;
        if (NewRowsArriveOnTop && _grid!.FirstDisplayedScrollingRowIndex == 0)
        {
            _followNewest = true;
            _newRowsAbove = 0;
            UpdateNewRowsLink();
        }
        else
        {
            StopFollowing();
        }
    }

    private ToolStripStatusLabel CreateNewRowsLink()
    {
        _newRowsLink = new ToolStripStatusLabel { IsLink = true, Visible = false, ToolTipText = "Show the newest rows" };
        _newRowsLink.Click += (_, _) => ShowNewest();
        return _newRowsLink;
    }

    private void UpdateNewRowsLink()
    {
        if (_newRowsLink is null) return;
        _newRowsLink.Visible = _newRowsAbove > 0;
        _newRowsLink.Text = _newRowsAbove == 1 ? "↑ 1 new row" : $"↑ {_newRowsAbove:N0} new rows";
    }

    /// <summary>A header click sorts by that column, the other way on a second click.</summary>
    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        var column = e.ColumnIndex switch
        {
            3 => "Id",
            4 => "DetectedUtc",
            5 => "ChangeType",
            6 => "FileName",
            7 => "Directory",
            8 => "SizeBytes",
            9 => "Author",
            AgentColumnIndex => "AgentName",
            ProgramColumnIndex => "ProcessName",
            _ => null,
        };
        if (column is null) return;
        _sortAscending = column == _sortColumn ? !_sortAscending : true;
        _sortColumn = column;
        foreach (DataGridViewColumn each in _grid!.Columns)
            each.HeaderCell.SortGlyphDirection = SortOrder.None;
        _grid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = _sortAscending ? SortOrder.Ascending : SortOrder.Descending;
        ShowNewView(keep: true);
    }

    /// <summary>The keys the toolbar's tooltips name.</summary>
    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        Action? command = e.KeyData switch
        {
            Keys.Control | Keys.C => CopyChecked,
            Keys.Delete => DeleteChecked,
            Keys.Control | Keys.E => ExportChecked,
            Keys.Control | Keys.M => AddCommentToCheckedEvent,
            _ => null,
        };
        if (command is null) return;
        e.Handled = e.SuppressKeyPress = true;
        command();
    }

    /// <summary>Opens the folder of the selected row's file, with the file selected where the file manager can.</summary>
    private void OpenSelectedTargetLocation()
    {
        if (GetSelectedRecord() is not { } record) return;
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", "/select,\"" + record.FullPath + "\"");
            else
                Process.Start(new ProcessStartInfo(record.Directory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            MessageBox.Show(this, "QuaveNexAI couldn't open " + record.Directory + ".\n\n" + ex.Message,
                "Open Target Location", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    #endregion

    #region Checked rows

    private void ToggleCheckedOnly()
    {
        if (!_checkedOnly && (_checkedIds.Count == 0 || _checkedIds.Count > MaxCheckedOnly))
        {
            MessageBox.Show(this, _checkedIds.Count == 0
                    ? "Check the rows to show first."
                    : $"Show Checked Only works with up to {MaxCheckedOnly:N0} checked rows.",
                "Show Checked Only", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _checkedOnly = !_checkedOnly;
        UpdateCheckedOnlyCommands();
        ShowNewView(keep: true);
    }

    private void UpdateCheckedOnlyCommands()
    {
        _checkedOnlyButton!.Checked = _checkedOnly;
        _checkedOnlyButton.ToolTipText = _checkedOnly ? "Show every row again (Ctrl+K)" : "Show only the checked rows (Ctrl+K)";
        _checkedOnlyMenuItem!.Checked = _checkedOnly;
    }

    private static Bitmap CreateCheckedOnlyIcon()
    {
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        g.DrawRectangle(pen, 2, 4, 7, 7);
        g.DrawLine(pen, 4, 7, 5, 9);
        g.DrawLine(pen, 5, 9, 8, 5);
        g.DrawLine(pen, 11, 5, 14, 5);
        g.DrawLine(pen, 11, 8, 14, 8);
        g.DrawLine(pen, 11, 11, 14, 11);
        return bitmap;
    }

    /// <summary>The checked rows, in the grid's order, for checked-only mode.</summary>
    private void LoadCheckedOnlyRecords() => _checkedOnlyRecords = CheckedRecords(withComments: true, MaxCheckedOnly);

    private List<FileEventRecord> CheckedRecords(bool withComments, int limit = int.MaxValue) =>
        FileEventSort.Sort(DatabaseManager.Instance.GetFileEventsByIds(_checkedIds.Take(limit), withComments), _sortColumn, _sortAscending);

    /// <summary>The checked rows' details to the clipboard, one row a line, tab-separated.</summary>
    private void CopyChecked()
    {
        if (_checkedIds.Count == 0) return;
        var text = new StringBuilder("Detected\tChange\tFile\tLocation\tSize\tAgent\tProgram" + Environment.NewLine);
        foreach (var r in CheckedRecords(withComments: false))
            text.AppendLine(string.Join("\t", r.DetectedUtc.ToLocalTime().ToString("g"), FormatChangeType(r), r.FileName,
                r.Directory, r.SizeBytes?.ToString() ?? "", FormatAgent(r), r.ProcessName ?? ""));
        Clipboard.SetText(text.ToString());
    }

    private void DeleteChecked()
    {
        var count = _checkedIds.Count;
        if (count == 0 || MessageBox.Show(this, $"Delete {count:N0} checked entr{(count == 1 ? "y" : "ies")} from the log? Kept copies of files stay.",
                "Delete Checked", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        try
        {
            var deleted = DatabaseManager.Instance.DeleteFileEvents(_checkedIds);
            _checkedIds.Clear();
            LogQuaveNexEvent("Entries Deleted", $"{deleted:N0} entr{(deleted == 1 ? "y" : "ies")} (User: {Environment.UserName})");
            ShowNewView();
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            MessageBox.Show(this, "The entries couldn't be deleted: " + ex.Message, "QuaveNexAI - Database Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ExportChecked()
    {
        if (_checkedIds.Count > 0) ExportRecordsToFolder(CheckedRecords(withComments: true));
    }

    /// <summary>
    /// Writes the entries as CSV into a folder the person picks, then says where; true once the
    /// file is written.
    /// </summary>
    private bool ExportRecordsToFolder(List<FileEventRecord> records)
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose the folder to save the export in." };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        var path = Path.Combine(dialog.SelectedPath, $"QuaveNexAI export {DateTime.Now:yyyy-MM-dd HHmmss}.csv");
        try
        {
            var csv = new StringBuilder("Id,Detected,Change,File,Location,Old path,Size (bytes),Author,Agent,Program,Comment" + Environment.NewLine);
            foreach (var r in records)
                csv.AppendLine(string.Join(",", new[]
                {
                    r.Id.ToString(), r.DetectedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), FormatChangeType(r), r.FileName,
                    r.Directory, r.OldPath ?? "", r.SizeBytes?.ToString() ?? "", r.Author ?? "", FormatAgent(r), r.ProcessName ?? "",
                    r.CommentPreview ?? "",
                }.Select(SessionReports.Csv)));
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The export couldn't be written.\n\n" + ex.Message, "QuaveNexAI - Export",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        LogQuaveNexEvent("Entries Exported", $"{records.Count:N0} entr{(records.Count == 1 ? "y" : "ies")} to {path}");
        using var done = new ExportSuccessForm(records.Count, path);
        done.ShowDialog(this);
        return true;
    }

    #endregion

    #region Window and tray

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Closing the window leaves QuaveNexAI in the tray, still recording, when minimize-to-tray is
    /// on. Exiting stops the in-app monitoring, stores what its queue still holds, and takes the
    /// tray icon away.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing && _minimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
        if (e.Cancel) return;
        _uiRefreshTimer.Stop();
        _tour?.Close();
        _monitor.Stop();
        _monitoringPipeline.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _service?.Dispose();
        _databaseWatcher?.Dispose();
        if (_trayIcon is not null) _trayIcon.Visible = false;
    }

    #endregion
}
