using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex
{
    public partial class MainForm : Form
    {
        internal static Icon? LoadEmbeddedIcon()
        {
            using var s = GetEmbeddedResourceStream("quavenex.ico");
            return s == null ? null : new Icon(s);
        }

        // Resource names are namespace-qualified (QuaveNex.Assets.<file>), but tolerate the bare file name
        internal static Stream? GetEmbeddedResourceStream(string fileNameSuffix)
        {
            var assembly = typeof(MainForm).Assembly;
            var s = assembly.GetManifestResourceStream("QuaveNex.Assets." + fileNameSuffix);
            if (s != null) return s;
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + fileNameSuffix, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }

        private void Grid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                var record = _pageCache.GetRow(e.RowIndex);

                if (record == null)
                {
                    // An uncached or out-of-range row shows an unchecked box and empty text until
                    // the page loads and the grid asks again.
                    e.Value = e.ColumnIndex == _selectColumn.Index ? (object)false : "";
                    return;
                }

                if (e.ColumnIndex == _selectColumn.Index)
                {
                    e.Value = _checkedIds.Contains(record.Id);
                }
                else
                {
                    e.Value = e.ColumnIndex switch
                    {
                        1 => GetEventGlyph(record),
                        2 => e.RowIndex + 1,
                        3 => record.Id,
                        4 => record.DetectedUtc.ToString(),
                        5 => record.HasComment ? "💬 " + FormatChangeType(record) : FormatChangeType(record),
                        6 => record.FileName,
                        7 => record.Directory,
                        8 => record.SizeBytes?.ToString() ?? "",
                        9 => record.Author ?? "",
                        AgentColumnIndex => FormatAgent(record),
                        ProgramColumnIndex => record.ProcessName ?? "",
                        _ => ""
                    };
                }
            }
            catch (Exception)
            {
                // Any failure renders the cell as blank, so a bad row can't break painting of the
                // whole grid.
                e.Value = e.ColumnIndex == _selectColumn.Index ? (object)false : "";
            }
        }

        internal static string FormatAgent(FileEventRecord record) =>
            record.AgentName == "QuaveNex" ? DisplayName : (record.AgentName ?? "");

        // System-recorded events (pause/resume, stop, exports) show the app's display name.
        internal static string FormatChangeType(FileEventRecord record) =>
            record.ChangeType == FileChangeType.QuaveNex ? DisplayName : record.ChangeType.ToString();

        // Tooltip for a row's process: who changed the file and what started that program.
        internal static string? FormatProcessChainTooltip(FileEventRecord record)
        {
            if (record.ProcessId == null) return null;
            if (record.ProcessName == "System")
                return "Changed by: System - Windows itself wrote this file" + Environment.NewLine
                    + "(memory-mapped or cached data; the program behind it can't be named)";
            var lines = new List<string> { $"Changed by: {record.ProcessName} (process {record.ProcessId})" };
            // The chain is stored newest-first, joined by " <- ". Entry 0 is the process that made
            // the change, so only its ancestors are listed as starters.
            var chain = (record.ProcessChain ?? "").Split(" <- ", StringSplitOptions.RemoveEmptyEntries);
            if (chain.Length > 1) lines.Add("Started by: " + string.Join(" ← ", chain.Skip(1)));
            if (!string.IsNullOrEmpty(record.AgentName))
                lines.Add(record.EditorAmbiguous
                    ? "Agent: " + FormatAgent(record) + " - an editor with a built-in AI, so this may have been you typing"
                    : "Agent: " + FormatAgent(record));
            return string.Join(Environment.NewLine, lines);
        }

        // Paint the flashed row in the flash colour until the flash expires.
        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (_flashEventId is not long flashId || e.RowIndex < 0 || e.CellStyle is null) return;
            // Only the row whose record id matches is painted, so the flash follows the record
            // even if its row index changes.
            if (_pageCache.GetRow(e.RowIndex)?.Id != flashId) return;
            e.CellStyle.BackColor = Theme.Current.Flash;
            e.CellStyle.SelectionBackColor = Theme.Current.Flash;
        }

        // Flash a row (new comment or attachment) briefly so your eye finds it
        private void FlashRow(long eventId, int rowIndex)
        {
            ShowActivity();
            _flashEventId = eventId;
            _flashUntilUtc = DateTime.UtcNow + FlashTime;
            _grid.InvalidateRow(rowIndex);
        }

        // Once the flash time is up, clear it and repaint the grid
        private void EndFlashIfDue()
        {
            // Nothing happens while no flash is set or it hasn't expired. After that, the whole
            // grid is repainted because the flashed row's index may have moved.
            if (_flashEventId is null || DateTime.UtcNow < _flashUntilUtc) return;
            _flashEventId = null;
            _grid.Invalidate();
        }

        private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != AgentColumnIndex || e.Graphics == null) return;
            try
            {
                var record = _pageCache.GetRow(e.RowIndex);
                // Cells with no agent colour fall through to default painting.
                if (record == null || AgentColors.For(record.AgentName, record.EditorAmbiguous) is not { } tag) return;
                e.PaintBackground(e.ClipBounds, true);
                AgentColors.Paint(e.Graphics, e.CellBounds, FormatAgent(record), tag, e.CellStyle?.Font ?? _grid.Font);
                e.Handled = true;
            }
            catch (Exception) { }
        }

        private static string GetEventGlyph(FileEventRecord record)
        {
            // The app's own pause/resume/stop/export records: a compact glyph per kind
            if (record.ChangeType == FileChangeType.QuaveNex)
            {
                // The checks run in order and the first match wins. A comment is tested before the
                // name keywords, and any name matching none of them gets the play glyph.
                if (IsComment(record)) return "✉";
                if (record.FileName.Contains("Paused", StringComparison.OrdinalIgnoreCase)) return "⏸";
                if (record.FileName.Contains("Ended", StringComparison.OrdinalIgnoreCase)) return "■";
                if (record.FileName.Contains("Export", StringComparison.OrdinalIgnoreCase)) return "⇧";
                if (record.FileName.Contains("Settings", StringComparison.OrdinalIgnoreCase)) return "⚙";
                if (record.FileName.Contains("Warning", StringComparison.OrdinalIgnoreCase)) return "⚠";
                if (record.FileName.Contains("Error", StringComparison.OrdinalIgnoreCase)) return "✖";
                // "Monitoring Started" / "Monitoring Resumed" -> play
                return "▶";
            }

            return record.ChangeType switch
            {
                FileChangeType.Created  => "＋",
                FileChangeType.Modified => "✎",
                FileChangeType.Renamed  => "↔",
                FileChangeType.Deleted  => "×",
                _ => "•"
            };
        }
        // Tick/untick a checkbox: record it immediately and stop following, as ticking a box is browsing.
        private void Grid_CellValuePushed(object? sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                if (e.ColumnIndex != _selectColumn.Index) return;
                var record = _pageCache.GetRow(e.RowIndex);
                if (record == null) return;

                // e.Value is the just-toggled (pushed) state, no EndEdit round-trip needed
                if (e.Value is bool isChecked && isChecked) _checkedIds.Add(record.Id);
                else _checkedIds.Remove(record.Id);

                StopFollowing();
                UpdateStatusBar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't update the checked selection: " + ex.Message, "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Reload while the grid is frozen (header sorts, filter/agent/clear, startup, threshold). Setting RowCount on
        // a displayed grid resets the scroll position to row 0; KeepViewAfterNewRows undoes that AND keeps the view
        // pinned to the same content when new events arrive above it - see there.
        private void RefreshGrid()
        {
            // Save and restore the flag rather than clearing it, so a refresh nested inside other
            // code-driven scrolling leaves that caller's state as it was.
            var saved = _scrollingByCode;
            _scrollingByCode = true;
            try { RefreshGridCore(); }
            finally { _scrollingByCode = saved; }
        }

        private void RefreshGridCore()
        {
            var rowCountBefore = _grid.RowCount;
            var keepView = rowCountBefore > 0;
            var firstBefore = keepView ? _grid.FirstDisplayedScrollingRowIndex : -1;
            // Anchor the view to the top visible row only when new rows land above it and the user
            // is reading older rows, not following the newest.
            var stableRow = keepView
                    && NewRowsArriveOnTop               // only meaningful when new rows land at the top
                    && (firstBefore != 0 || !_followNewest) // viewing history
                ? _pageCache.PeekRow(firstBefore)       // the row we are looking at: the pin-the-view anchor
                : null;
            int? newRowsIfInsertedAbove;
            try
            {
                // Items = every recorded change; Displayed = the filter's matches.
                // Only Displayed changes the grid.
                _databaseTotalCount = DatabaseManager.Instance.GetFileEventCount(null, null, null, true, null);
                if (_checkedOnly)
                {
                    LoadCheckedOnlyRecords();
                    _totalCount = _checkedOnlyRecords.Count;
                }
                else
                {
                    _totalCount = IsFiltered
                        ? DatabaseManager.Instance.GetFileEventCount(_filterColumn, _filterValue, _sortColumn, _sortAscending, _agentFilter)
                        : _databaseTotalCount;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't read the log from the database: " + ex.Message, "QuaveNexAI - Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Return before the cache is invalidated or the row count changes, so a read
                // failure leaves the grid showing its last good rows.
                return;
            }
            // Only needed when pinning the view to the row being looked at
            newRowsIfInsertedAbove = stableRow is { }
                ? DatabaseManager.Instance.CountFileEventsNewerThan(stableRow.Id, _sortColumn, _filterColumn, _filterValue, _agentFilter)
                : null;

            // The cache must be emptied before RowCount changes, or CellValueNeeded would serve
            // rows from the old query.
            _pageCache.Invalidate();

            var newRowCount = Math.Max(0, _totalCount);
            // Suspend drawing while the row count and scroll position change, then draw once
            NativeMethods.SetRedraw(_grid, false);
            try
            {
                SetGridRowCount(newRowCount, firstBefore);
                if (firstBefore >= 0)
                    KeepViewAfterNewRows(newRowsIfInsertedAbove - firstBefore ?? newRowCount - rowCountBefore, firstBefore);
            }
            finally { NativeMethods.SetRedraw(_grid, true); }
            _grid.ClearSelection();
            _grid.CurrentCell = null;
            // Paint the whole display area now
            _grid.Invalidate(false);
            UpdateStatusBar();
            CheckMaxRowsThreshold();
        }

        // A large shrink clears the rows first, then restores the scroll position
        private void SetGridRowCount(int newRowCount, int firstBefore)
        {
            if (_grid.RowCount == newRowCount) return;
            // A shrink of up to 200 rows just sets RowCount. Larger drops clear the rows first and
            // then restore the scroll position by hand, capped at the new last row.
            if (_grid.RowCount - newRowCount <= 200)
            {
                _grid.RowCount = newRowCount;
                return;
            }
            _grid.Rows.Clear();
            _grid.RowCount = newRowCount;
            // Scroll only when there is a row to land on and the view was not already at the top.
            // Example: firstBefore 500 with 300 rows now scrolls to row 299.
            if (firstBefore > 0 && newRowCount > 0)
                ScrollGridTo(Math.Min(firstBefore, newRowCount - 1));
        }

        // Anything that changes displayed data just asks for a refresh
        private void MarkDirty() => _isDirty = true;

        private void RefreshIfDirty()
        {
            if (!_isDirty) return;
            RefreshGrid();
            // The flag is cleared only after the refresh, so a refresh that throws stays pending
            // and runs again on the next call.
            _isDirty = false;
        }

        // Toolbar + status-bar values are derived here so every refresh path (new events, sorts, checkbox
        // toggles, monitoring pause/resume) keeps the three surfaces in sync.
        private void UpdateStatusBar()
        {
            var folders = _enabledFolderCount;
            var system = _systemFolderCount;
            // Checked ids can include rows the current filter hides, so the count is capped at the
            // number of displayed matches.
            var checkedCount = Math.Min(_checkedIds.Count, _totalCount);   // filtered view can hide checked rows
            var activityText = $"Items {_databaseTotalCount:N0}   Displayed {_grid.RowCount:N0}   Checked {checkedCount:N0}"
                               + (_checkedOnly ? "   (showing checked rows only - Ctrl+K shows all)" : "")
                               + (_gridUpdatesHeld ? "   (new rows held while you point at the list)" : "");
            // Labels are only assigned when the text differs, so frequent status refreshes don't
            // cause needless repaints or layout passes.
            if (!string.Equals(_activityStatusLabel.Text, activityText, StringComparison.Ordinal))
                _activityStatusLabel.Text = activityText;

            var pipelineText = PipelineStatusText();
            if (!string.Equals(_pipelineStatusLabel.Text, pipelineText, StringComparison.Ordinal))
                _pipelineStatusLabel.Text = pipelineText;

            var missing = CurrentMissingFolders;
            var parts = new List<string>();
            if (system > 0) parts.Add($"{system} system");
            if (missing.Count > 0) parts.Add($"{missing.Count} missing");
            var folderText = $"{folders:N0} {(folders == 1 ? "folder" : "folders")}"
                             + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
            if (!string.Equals(_folderStatusLabel.Text, folderText, StringComparison.Ordinal))
            {
                _folderStatusLabel.Text = folderText;
                _folderStatusLabel.ToolTipText = missing.Count == 0
                    ? "Enabled monitored folders"
                    : "Enabled monitored folders. Not found - watched as soon as they appear:" + Environment.NewLine + string.Join(Environment.NewLine, missing);
            }

            UpdateCheckedActionState();
            UpdateWelcomeText();
        }

        // "monitoring is active (basic mode)." -> "Active, basic mode"
        private static string ShortState(string stateText)
        {
            var state = stateText.TrimEnd('.');
            var word = state.Contains("active", StringComparison.OrdinalIgnoreCase) ? "Active"
                : state.Contains("paused", StringComparison.OrdinalIgnoreCase) ? "Paused" : null;
            // Neither "active" nor "paused" was found, so the sentence is shown with only its
            // first letter capitalised. It must not be empty, because state[0] would throw.
            if (word == null) return char.ToUpperInvariant(state[0]) + state[1..];
            // The reason is the point of the sentence: a service that was asked to stop and would not lie still is
            // not 'Paused' in the way 'Paused' usually means
            if (state.Contains("service is stopped", StringComparison.OrdinalIgnoreCase)) return word + ", basic mode (service stopped)";
            // Example: "monitoring is active." becomes "Monitoring active", and "monitoring is
            // paused (basic mode)." becomes "Paused, basic mode".
            return state.Contains("basic mode", StringComparison.OrdinalIgnoreCase) ? word + ", basic mode" : "Monitoring " + word.ToLowerInvariant();
        }

        // "Hello, user - monitoring is active (basic mode)."; one sentence in both places, so the bar can't
        // drift from the tooltip
        private void UpdateWelcomeText()
        {
            // The order matters. An undecided mode or a service transition wins over reachability,
            // and reachability wins over the monitoring flag.
            var stateText = !_monitoringModeDecided ? "monitoring is starting..."
                : _serviceTransition == ServiceTransition.Stopping ? "stopping the monitor service..."
                : _serviceTransition == ServiceTransition.Starting ? "starting the monitor service..."
                : ServiceMode && !_service.Reachable ? "the monitor service is not responding."
                : IsMonitoring ? (ServiceMode ? "monitoring is active." : $"monitoring is active ({BasicModeLabel}).")
                : (ServiceMode ? "monitoring is paused." : $"monitoring is paused ({BasicModeLabel}).");
            var full = $"Hello, {Environment.UserName} — {stateText}";
            // Only touch the labels when the text changes
            if (!string.Equals(_welcomeFullText, full, StringComparison.Ordinal))
            {
                _welcomeFullText = full;
                _welcomeShortText = ShortState(stateText);
                _welcomeStatusLabel.Text = full;
                _welcomeStatusLabel.ToolTipText = full;
                FitCommandBar();
            }
            // The home view gets its state on every call, not only when the text changes, because
            // the Starting state covers both stopping and starting transitions.
            _home?.SetMonitorState(!_monitoringModeDecided || _serviceTransition != ServiceTransition.None ? HomeView.MonitorState.Starting
                : ServiceMode && !_service.Reachable ? HomeView.MonitorState.NotResponding
                : !IsMonitoring ? HomeView.MonitorState.Paused
                : ServiceMode ? HomeView.MonitorState.Service : HomeView.MonitorState.Basic);
        }

        // The enabled folders that don't exist, whichever process is doing the watching. The service reports
        // its own list back over the pipe - the app's copy is empty in that mode.
        private IReadOnlyList<string> CurrentMissingFolders
        {
            get
            {
                // In basic mode, a stopped monitor reports no missing folders even if it still
                // holds a list from its last run.
                if (!ServiceMode) return _monitor.IsRunning ? _monitor.MissingFolders : Array.Empty<string>();
                return _service.Latest?.MissingFolders ?? Array.Empty<string>();
            }
        }

        // Once per folder, per run: a missing folder is worth a line exactly once, not every poll
        private void ReportMissingFolders()
        {
            foreach (var folder in _monitor.MissingFolders)
            {
                // HashSet.Add returns false for a folder already reported, so each one is logged
                // at most once per run until it is found again.
                if (_reportedMissing.Add(folder))
                    LogQuaveNexEvent("Folder Not Found", $"{folder}: will be watched when it appears");
            }
        }

        // A folder that disappears mid-watch (renamed, removed) and one that appears later (connected drive,
        // re-created): log each edge once, and keep the folder count right
        private void OnFolderAvailabilityChanged(FolderAvailabilityChange change)
        {
            if (change.Available)
            {
                // Removing the path re-arms the "lost" message in case the folder disappears again
                // later.
                _reportedMissing.Remove(change.Path);
                LogQuaveNexEvent("Folder Found", $"{change.Path}: now watched");
            }
            else if (_reportedMissing.Add(change.Path))
                LogQuaveNexEvent("Folder Lost", $"{change.Path}: no longer exists; will be watched again if it comes back");
            UpdateStatusBar();
        }

        private void RefreshMonitoredFolderCounts()
        {
            var all = DatabaseManager.Instance.GetMonitoredFolders();
            _alertFolders = all;
            _enabledFolderCount = all.Count(f => f.IsEnabled);
            _systemFolderCount = all.Count(f => f.IsEnabled && f.IsSystemAutoAdded);
        }

        // Apply saved folders and start the watchers. This is the single place monitoring actually turns on,
        // so the list and watchers never drift apart.
        private void StartMonitoring(bool logEvent = false, string eventName = "Monitoring Resumed")
        {
            // While stopped, only the menu and status surfaces are refreshed, so they show the
            // stopped state and no watcher starts.
            if (_stopped) { UpdateMonitoringMenuText(); UpdateStatusBar(); return; }   // refuse, doubly: toggle is gated too
            _monitor.Start();
            // The folder counts are recounted after Start(), so the logged "Watching N folders"
            // line matches what was started.
            RefreshMonitoredFolderCounts();   // Start() re-read the enabled folders; count from the same DB read

            UpdateMonitoringMenuText();
            UpdateStatusBar();

            if (logEvent)
                LogQuaveNexEvent(eventName, $"Watching {_enabledFolderCount:N0} enabled folder{(_enabledFolderCount == 1 ? "" : "s")}");

            ReportMissingFolders();
            // Before the form is shown there is no visible owner for the failure dialog. Those
            // failures are shown through other paths.
            if (_formShown)
                ShowMonitorStartFailuresIfAny();
        }

        private void ShowMonitorStartFailuresIfAny()
            => ShowFolderStartFailures(_monitor.LastStartFailures);

        // A watcher that refused to start (typically a system-protected folder):
        // one message listing each folder, what went wrong, and the fix - never crash the app over it
        private void ShowFolderStartFailures(IReadOnlyList<FolderStartFailure> failures)
        {
            if (failures.Count == 0) return;
            // Example: two failures give "path\nType: message" blocks joined by the paragraph
            // separator.
            var details = string.Join(Paragraph, failures.Select(f => $"{f.Path}\n{f.ExceptionType}: {f.Message}"));
            MessageBox.Show(this,
                $"QuaveNexAI couldn't start watching {failures.Count} folder(s), so Watch has been\n" +
                $"turned off for each of them (you can re-enable in Settings if the issue clears up):\n\n{details}\n\n" +
                "These are commonly restricted/locked system folders (e.g. Config.Msi, $Recycle.Bin, System Volume Information).",
                "QuaveNexAI - Monitoring Errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // One pause for everything: the service AND the basic-mode watchers
        private void ToggleMonitoring()
        {
            // Refused until the monitoring mode is known, and while stopped (RefuseResumeWhenStopped)
            if (!_monitoringModeDecided || RefuseResumeWhenStopped()) return;
            if (ServiceMode)
            {
                // This returns straight away, and the service's reply updates the UI later.
                ToggleServiceMonitoringAsync();   // async: the service answers over a pipe whose thread may be busy
                return;
            }

            if (_monitor.IsRunning)
            {
                _monitor.Stop();
                UpdateMonitoringMenuText();
                UpdateStatusBar();
                LogQuaveNexEvent("Monitoring Paused", $"User: {Environment.UserName}");
            }
            else
            {
                // The cleared pause flag is stored before monitoring starts, so a restart doesn't
                // come back paused.
                DatabaseManager.Instance.SetMonitoringPaused(false);
                StartMonitoring(logEvent: true);
            }
        }

        // Both entries carry the one state: the menu item and the tray menu item must agree
        private void UpdateMonitoringMenuText()
        {
            var text = IsMonitoring ? "Pause Monitoring" : "Resume Monitoring";
            _pauseMonitoringMenuItem.Text = text;
            _trayPauseMonitoringMenuItem.Text = text;
            _trayIcon.Text = _stopped
                ? (_beta.State == BetaState.Ended ? "QuaveNexAI - beta ended, not recording" : "QuaveNexAI - out of date, not recording")
                : (IsMonitoring ? "QuaveNexAI - watching your files" : "QuaveNexAI - monitoring paused");
        }

        private void ApplyUiRefreshSettings()
        {
            _uiRefreshTimer.Interval = DatabaseManager.Instance.GetStatusRefreshMilliseconds();
            _gridRefreshMilliseconds = DatabaseManager.Instance.GetGridRefreshMilliseconds();
        }

        // Settings changes apply without a restart: the service takes them over IPC; as the app's own
        // the monitor restarts on the saved folders
        private void OpenSettings()
        {
            var pipelineBefore = ReadPipelineSettings();

            using var settings = new SettingsForm { MissingFolders = CurrentMissingFolders };
            settings.ShowDialog(this);
            RefreshBeta();   // refresh the beta banner/title after the dialog

            if (settings.DataChanged)
            {
                _minimizeToTray = DatabaseManager.Instance.GetMinimizeToTray();
                ApplyUiRefreshSettings();
                if (ServiceMode)
                {
                    var pipeline = ReadPipelineSettings();
                    // The service is told whether the pipeline settings changed, by comparing them
                    // before and after the dialog.
                    ApplySettingsToServiceAsync(pipeline != pipelineBefore);
                }
                else
                    StartMonitoring();   // restart so the newly-enabled folder list takes effect
                LogQuaveNexEvent("Settings Updated", $"User: {Environment.UserName}");
                // Clearing the flag lets the max-rows alert fire again if the new limit is
                // exceeded.
                _maxRowsAlertShown = false;          // re-arm the threshold alert with the new Max Rows
                MarkDirty();                         // re-query now (new limit/filter/sort); not on every tick
                RefreshIfDirty();
            }

            _home.Reload();   // follow a folder rename, however the dialog was closed
        }

        // One line on who is monitoring, for About and the feedback diagnostics
        private string DescribeMonitoring()
        {
            var basics = IsMonitoring ? "active" : "paused";
            if (!ServiceMode) return basics + ", " + BasicModeLabel + " (the app watches the folders itself)";
            var s = _service.Reachable ? _service.Latest : null;
            return s is null
                ? "the QuaveNexAI Monitor service is not responding"
                : $"{basics}, by the QuaveNexAI Monitor service {s.ServiceVersion}, running since {s.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
        }

        // Help | Send Feedback: opens the default mail client to the support mailbox and puts diagnostics
        // on the clipboard for the user to paste (mailto can't carry an attachment). Never auto-sends.
        private void SendFeedback()
        {
            var info = new AboutForm.MonitoringInfo(DescribeMonitoring(), ServiceMode, _service?.Latest, CurrentMissingFolders);
            var copied = false;
            // A clipboard failure, for example another process holding it, only changes the
            // message text. Feedback still goes ahead.
            try { Clipboard.SetText(AboutForm.Diagnostics(info)); copied = true; } catch (Exception) { }

            // Confirm BEFORE handing off to the mail app
            if (MessageBox.Show(this,
                $"Your email app opens with a message to support@feedback.example.{Environment.NewLine}{Environment.NewLine}" +
                (copied ? "QuaveNexAI's diagnostics are on your clipboard: paste them into the message (Ctrl+V) - they help find problems. " +
                          "They list your settings, monitored folders and counts; no file contents. You see everything before you send it."
                        : "Diagnostics couldn't be copied; you can copy them from Help > About (F1)."),
                "QuaveNexAI - Send Feedback", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

            // Subject and body are URI-escaped so spaces, line breaks and "&" survive inside the
            // mailto query.
            var subject = Uri.EscapeDataString("QuaveNexAI " + ReleaseInfo.Version + " feedback");
            var body = Uri.EscapeDataString($"What happened, or what would you change?{Environment.NewLine}{Environment.NewLine}(Diagnostics: paste here){Environment.NewLine}");
            try
            {
                Process.Start(new ProcessStartInfo($"mailto:support@feedback.example?subject={subject}&body={body}") { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show(this, "No email app opened. Please write to support@feedback.example - the diagnostics are on your clipboard.",
                    "QuaveNexAI - Send Feedback", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OpenBetaReport()
        {
            using var form = new BetaReportForm();
            form.ShowDialog(this);
        }

        private void OpenAbout()
        {
            using var about = new AboutForm(new AboutForm.MonitoringInfo(DescribeMonitoring(), ServiceMode, _service?.Latest, CurrentMissingFolders));
            about.ShowDialog(this);
        }

        private void LogQuaveNexEvent(string eventName, string? details = null)
        {
            // App-side logging writes SQLite directly, so it bypasses the service's change feed; flag our own
            // grid for a refresh (a redundant refresh while the service is logging is harmless and rare)
            if (DatabaseManager.Instance.LogJournalEvent(eventName, details, null))
                Interlocked.Exchange(ref _databaseChanged, 1);
        }

        // Checkbox selection is exactly what Export writes and Copy details summarises, so this is
        // the one deliberate way to empty those targets.
        private void ClearChecked()
        {
            // EndEdit runs before the empty check, so a pending tick is pushed into _checkedIds
            // and then cleared along with the rest.
            _grid.EndEdit();                 // commit an in-progress checkbox edit before cleared are dropped
            if (_checkedIds.Count == 0) return;
            _checkedIds.Clear();
            _grid.Invalidate();               // checkbox cells aren't bound rows, so only the rows need repaint; UpdateStatusBar updates counts
            UpdateStatusBar();
            // Clearing the ticks ends browsing, so the grid returns to the newest rows if it had
            // stopped following or new rows were waiting above.
            if (!_followNewest || _newRowsAbove > 0) ShowNewest();
        }

        private void OpenFilter()
        {
            using var dialog = new FilterDialog(_filterColumn, _filterValue);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            _filterColumn = dialog.SelectedColumn;
            _filterValue = dialog.FilterValue;
            // Checked ids are cleared whenever the filter changes.
            _checkedIds.Clear();              // filter = new view context; don't carry a stale selection over
            ShowNewView(false);
        }

        private void ClearFilter()
        {
            if (!IsFiltered) return;

            _filterColumn = null;
            _filterValue = null;
            _agentFilter = null;              // Ctrl+F9: ALL of them, including the agent filter the bar shows
            UpdateAgentFilterButton();
            _checkedIds.Clear();
            ShowNewView(false);
        }

        private bool IsFiltered => !string.IsNullOrWhiteSpace(_filterValue) || _agentFilter != null;

        private void BuildAgentFilterMenu()
        {
            _agentFilterButton.DropDownItems.Clear();
            // A session's own filter is a choice, not a leftover: keep it labelled ('One session',
            // '~1h46m (now)'), with the shared agent filters beside it to widen back out
            if (AgentFilter.TryGetSession(_agentFilter, out _))
            {
                // The session entry reuses the current filter value, so picking it keeps the same
                // session.
                _agentFilterButton.DropDownItems.Add(AgentFilterItem(_agentFilterSessionLabel ?? "One session", _agentFilter, null));
                _agentFilterButton.DropDownItems.Add(new ToolStripSeparator());
            }
            _agentFilterButton.DropDownItems.Add(AgentFilterItem("All rows", null, null));             // clear only this one
            _agentFilterButton.DropDownItems.Add(AgentFilterItem("Any agent", "*any agent*", null));   // every agent-attributed row
            _agentFilterButton.DropDownItems.Add(AgentFilterItem("No agent", "*no agent*", null));     // everything else
            List<string> names;
            // If the agent names can't be read, the menu still offers the fixed choices with no
            // agent names.
            try { names = DatabaseManager.Instance.GetAgentNames(); } catch (Microsoft.Data.Sqlite.SqliteException) { names = new List<string>(); }
            var current = _agentFilter;
            // A selected agent that is missing from the name list is appended, so the current
            // choice always appears in the menu.
            if (current != null && current != "*any agent*" && current != "*no agent*"
                && !AgentFilter.TryGetSession(current, out _) && !names.Contains(current))
                names.Add(current);                                                     // a current pick may outgrow the list
            if (names.Count > 0) _agentFilterButton.DropDownItems.Add(new ToolStripSeparator());
            foreach (var name in names) _agentFilterButton.DropDownItems.Add(AgentFilterItem(name, name, name));
        }

        // The menu's colour swatch: the exact fill/ring pair the grid cell paints
        private static Bitmap AgentSwatch(AgentColors.Tag tag)
        {
            var bitmap = CreateIconCanvas();
            using var graphics = IconGraphics(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(tag.Back);
            using var ring = new Pen(tag.Text);
            graphics.FillEllipse(fill, 3, 3, 10, 10);
            graphics.DrawEllipse(ring, 3, 3, 10, 10);
            return bitmap;
        }
    }
}
