using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using QuaveNex.Data;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Services;
using Microsoft.Data.Sqlite;

namespace QuaveNex;

public partial class MainForm : Form
{
    #region Next Checked jump

    private void JumpToChecked(int direction)
    {
        // Nothing is ticked, so there is no need to refresh the grid or query the database.
        if (_checkedIds.Count == 0)
        {
            MessageBox.Show(this, "No rows are ticked.", "Next Checked",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Dictionary<long, int> positions;
        using (new WaitCursorScope(this))
        {
            StopFollowing();
            if (!_checkedOnly)
                RefreshGrid(); // picks up ticks the pages already have in memory

            if (_checkedOnly)
            {
                // In checked-only mode the grid is the in-memory list, so each record's list index
                // is already its grid row and no database lookup is needed.
                positions = _checkedOnlyRecords.Select((r, i) => (r.Id, i))
                    .Where(p => _checkedIds.Contains(p.Id))
                    .ToDictionary(p => p.Id, p => p.i);
            }
            else
            {
                // Only the first MaxCheckedOnly ticked ids are looked up, so with more ticks than
                // that some of them can never be reached by the jump.
                var ids = _checkedIds.Take(MaxCheckedOnly).ToList();
                // Keeps the last landing row in the lookup even after it has been unticked, so
                // "from" can still start at its position. The filter on line 55 drops it again as
                // a target.
                if (_lastCheckedJumpId is long id && !_checkedIds.Contains(id))
                    ids.Add(id);
                // Row numbers come back 1-based from the query. Numbers outside 1..RowCount are
                // dropped, and the rest are turned into 0-based grid indexes: row number 1 becomes
                // index 0.
                positions = DatabaseManager.Instance
                    .GetFileEventRowNumbers(ids, _sortColumn, _sortAscending, _filterColumn, _filterValue, _agentFilter)
                    .Where(p => p.Value >= 1 && p.Value <= _grid.RowCount)
                    .ToDictionary(p => p.Key, p => p.Value - 1);
            }
        }

        // Sorted ascending so FirstOrDefault and LastOrDefault below find the nearest ticked row
        // on each side of "from".
        var checkedRows = positions.Where(p => _checkedIds.Contains(p.Key))
            .Select(p => p.Value).OrderBy(i => i).ToList();

        // Ticks can exist that the current sort and filter leave out of the grid entirely.
        if (checkedRows.Count == 0)
        {
            MessageBox.Show(this, "None of the ticked rows are in the current view (a filter may be hiding them).",
                "Next Checked", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // "From" is where the last jump landed - unless the user has since scrolled
        // away, in which case we jump relative to what's on screen instead.
        int from = _lastCheckedJumpId is long last && positions.TryGetValue(last, out int pos)
            ? pos
            : Math.Max(0, _grid.FirstDisplayedScrollingRowIndex) - (direction > 0 ? 1 : 0);

        // Forward picks the first ticked row below "from" and backward the last one above it. With
        // nothing on that side it wraps: rows 4 and 9 with from = 9 going forward give 4.
        int target = direction > 0
            ? checkedRows.FirstOrDefault(i => i > from, checkedRows[0]) // wrap to the top
            : checkedRows.LastOrDefault(i => i < from, checkedRows[^1]); // wrap to the bottom

        long eventId = positions.First(p => p.Value == target).Key;
        target = FindRowNear(eventId, target); // more may have arrived since the lookup
        if (target < 0)
            return;

        // Keep some context above the row when it's off-screen rather than dropping
        // it straight at the top edge.
        int visible = _grid.DisplayedRowCount(false);
        // Scrolls only when the target is outside the displayed rows. With 30 rows visible and a
        // target of 100, the grid scrolls to row 90 so ten rows of context stay above it.
        if (target < _grid.FirstDisplayedScrollingRowIndex || target >= _grid.FirstDisplayedScrollingRowIndex + visible)
            ScrollGridTo(Math.Max(0, target - visible / 3));

        _grid.ClearSelection();
        _grid.Rows[target].Selected = true;
        // Stored by event id rather than by row index, so the next jump still finds its starting
        // point after rows shift.
        _lastCheckedJumpId = eventId;
        FlashRow(eventId, target);
    }

    // The lookup is a snapshot, so new rows arriving mid-jump (Live Review) can
    // shift positions by a row or two - check the neighbours of the expected row.
    private int FindRowNear(long eventId, int expected)
    {
        // Searches backward first, from the expected row down to 1000 rows above it, and then
        // forward up to 1000 rows below it. Returns -1 when the event isn't within that window,
        // and the caller then leaves the selection and scroll position as they were.
        for (int i = Math.Min(expected, _grid.RowCount - 1); i >= Math.Max(0, expected - 1000); i--)
            if (_pageCache.GetRow(i)?.Id == eventId) return i;
        for (int i = expected + 1; i < Math.Min(_grid.RowCount, expected + 1000); i++)
            if (_pageCache.GetRow(i)?.Id == eventId) return i;
        return -1;
    }

    #endregion

    #region Activity shell

    /// <summary>
    /// Wraps the activity DataGridView in the new-look shell - a compact navigation
    /// rail and the Home/Review pages - without touching the grid itself. The
    /// activity-only toolbar buttons move into it: hidden while Home is showing.
    /// </summary>
    private void BuildShell(Control grid, params ToolStripItem[] activityOnlyItems)
    {
        _activityOnlyItems = activityOnlyItems;

        _activityPage = new Panel { Dock = DockStyle.Fill };
        _activityPage.Controls.Add(grid);

        _home = new HomeView();
        _home.ReviewRequested += id => ShowReview(id);
        _home.UndoRequested += (id, reverse) => ShowReview(id, undo: true, reverse: reverse);
        _home.TurnOnUndoRequested += TurnOnUndoFromPage;
        _home.BurstFilesRequested += ShowBurstFiles;
        _home.AllSessionsRequested += () => ShowSessions();
        _home.SettingsRequested += OpenSettings;
        _home.StartServiceRequested += StartMonitorService;
        _home.ResumeRequested += ToggleMonitoring;
        _home.SetupRequested += RunSetup;
        _home.DownloadRequested += OpenDownload;
        _home.ProRequested += OpenPro;
        _home.OtherChangesRequested += () =>
        {
            // Switches page before setting the filter, so the filtered view loads on the Activity
            // page.
            ShowActivity();
            SetAgentFilter("*no agent*");
        };

        _review = new ReviewView();
        _review.BackRequested += () => ShowPage(HomePage);
        _review.ShowInActivityRequested += ShowSessionInGrid;
        _review.TurnOnUndoRequested += TurnOnUndoFromPage;
        _review.FileHistoryRequested += ShowFileHistory;

        var pages = new Panel { Dock = DockStyle.Fill };
        pages.Controls.Add(_activityPage);
        pages.Controls.Add(_home);
        pages.Controls.Add(_review);

        _nav = new NavRail();
        _nav.Add(HomePage, "\uE80F", "Home");
        _nav.Add(ActivityPage, "\uE8FD", "Activity");
        _nav.Add(SessionsItem, "\uE81C", "Agent Sessions");
        _nav.Add(SettingsItem, "\uE713", "Settings", bottom: true);
        _nav.ItemClicked += key =>
        {
            if (key == SettingsItem) OpenSettings();
            else if (key == SessionsItem) ShowSessions();
            else ShowPage(key);
        };

        Controls.Add(pages);
        Controls.Add(_nav);
        ShowPage(HomePage);
    }

    /// <summary>
    /// The nav rail goes *before* the page stack (Dock Left needs that ordering
    /// once both are Dock Fill children); the toolbar lives in the activity page,
    /// which must fill the space beside it rather than the form.
    /// </summary>
    private void ArrangeShell()
    {
        _nav.BringToFront();

        // Brings the page stack forward after the rail, so the page stack docks last and fills
        // only the space the rail leaves.
        _activityPage.Parent!.BringToFront();
    }

    private void ShowPage(string page)
    {
        _page = page;

        // One layout pass: the visibility changes and the toolbar's button
        // visibility are a single coherent switch.
        SuspendLayout();
        // Exactly one page is visible at a time. Any key other than the three page keys hides all
        // of them.
        _activityPage.Visible = page == ActivityPage;
        _home.Visible = page == HomePage;
        _review.Visible = page == ReviewPage;
        _commandBar?.SuspendLayout();
        foreach (var item in _activityOnlyItems)
            item.Visible = page == ActivityPage;
        _commandBar?.ResumeLayout(true);
        ResumeLayout(true);

        // Review has no rail entry of its own, so Home stays highlighted while Review is open.
        _nav.Selected = page == ReviewPage ? HomePage : page;

        // Activity gets the complete toolbar; Home and Review show only the
        // essentials, so the compact rail keeps the label space to itself.
        _nav.Compact = page == ActivityPage;

        // Waits until the form has been shown before fitting the command bar.
        if (_formShown)
            FitCommandBar();

        if (page == ActivityPage && _grid.CanFocus)
            _grid.Focus();
    }

    private void ShowReview(long sessionId, bool undo = false, bool reverse = false)
    {
        // Brings the window back from the tray first, otherwise Review would open in a hidden
        // form.
        if (WindowState == FormWindowState.Minimized || !Visible)
            RestoreFromTray();
        ShowPage(ReviewPage);
        _review.Open(sessionId, undo, reverse);
        Activate();
    }

    /// <summary>
    /// Opens the full change timeline for one file from the Review page.
    /// </summary>
    private void ShowFileHistory(string path)
    {
        using var form = new FileHistoryForm(path);
        form.ShowDialog(this);
    }

    private void TurnOnUndoFromPage(MonitoredFolder folder)
    {
        // Undo runs through the service, so in basic mode only the message is shown and nothing
        // changes.
        if (!ServiceMode)
        {
            MessageBox.Show(this, "Undo needs the QuaveNexAI Monitor service, which isn't running.",
                "Turn On Undo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        TurnOnUndo(folder);
        _home.Reload();   // refreshes the Home banners
        _review.UndoTurnedOn();
    }

    /// <summary>Switches to the Activity page.</summary>
    private void ShowActivity()
    {
        if (_page != ActivityPage)
            ShowPage(ActivityPage);
    }

    /// <summary>Home's Cleanup band: jump to Activity filtered to the burst's
    /// folder.</summary>
    private void ShowBurstFiles(QuaveNex.Data.BurstRecord burst)
    {
        RestoreFromTray();
        using (new WaitCursorScope(this))
        {
            _agentFilterSessionLabel = null;
            _agentFilter = null;
            _filterColumn = "Location";
            _filterValue = burst.Folder;
            UpdateAgentFilterButton();
            // Clears the ticks because they belong to the previous filter's rows.
            _checkedIds.Clear();
            ShowNewView();
            Activate();
        }
    }

    #endregion

    #region Monitor service

    /// <summary>True while monitoring is serviced by the QuaveNexAI Monitor service.</summary>
    private bool ServiceMode => _service is not null;

    /// <summary>
    /// In service mode the pause state is whatever the service last reported. A missing report
    /// counts as not monitoring.
    /// </summary>
    private bool IsMonitoring => ServiceMode ? _service!.Latest?.Monitoring == true : _monitor.IsRunning;

    private enum ServiceTransition
    {
        None,
        Starting,
        Stopping
    }

    private async Task DecideMonitoringModeAsync()
    {
        var status = await ServiceConnection.ProbeAsync();
        _installedServiceStatus = await Task.Run(GetInstalledServiceStatus);
        // The window may have closed during the awaits, so nothing is touched on a disposed form.
        if (IsDisposed)
            return;

        _monitoringModeDecided = true;
        _nextModeCheckUtc = DateTime.UtcNow + BasicModeCheckInterval;

        if (status is not null)
            EnterServiceMode(status, "Connected to Service");
        else
            StartBasicMonitoring("Monitoring Started");

        OfferSetupIfFirstRun();
    }

    /// <summary>
    /// Keeps monitoring in the right place: Service mode while the service answers,
    /// basic mode while it doesn't. Called on the UI thread. Looking for the
    /// service happens on an interval; falling back to basic mode waits out a
    /// short grace window so an upgrade's restart doesn't bounce the app in and
    /// out of the service.
    /// </summary>
    private void CheckMonitoringMode()
    {
        if (!_monitoringModeDecided || IsDisposed)
            return;

        var now = DateTime.UtcNow;
        // A start or stop that has outlived its deadline is ended here, so the menu items can't
        // stay stuck in the transitional state.
        if (_serviceTransition != ServiceTransition.None && now >= _serviceTransitionDeadlineUtc)
            EndServiceTransition();

        if (ServiceMode)
        {
            if (_service!.Reachable)
                _serviceUnreachableSinceUtc = null;
            else
            {
                // Records only the first moment the service was seen unreachable. Basic mode
                // starts once that moment is ServiceLossGrace old, and any reachable poll before
                // then resets it.
                _serviceUnreachableSinceUtc ??= now;
                if (now - _serviceUnreachableSinceUtc >= ServiceLossGrace)
                    SwitchToBasicMode();
            }
        }
        else if (!_modeCheckRunning && now >= _nextModeCheckUtc)
        {
            // While a service start is pending the probe interval is StartingCheckInterval;
            // otherwise it is BasicModeCheckInterval.
            _nextModeCheckUtc = now + (_serviceTransition == ServiceTransition.Starting
                ? StartingCheckInterval : BasicModeCheckInterval);
            // Set before the probe starts, so later ticks can't start a second probe while this
            // one runs. It is cleared in the finally block below.
            _modeCheckRunning = true;
            _ = CheckForServiceAsync();
        }
    }

    private async Task CheckForServiceAsync()
    {
        try
        {
            var status = await ServiceConnection.ProbeAsync();
            var service = await Task.Run(GetInstalledServiceStatus);
            // The form may have closed, or service mode may already be active, while the probe was
            // running.
            if (IsDisposed || ServiceMode)
                return;

            _installedServiceStatus = service;
            if (status is not null)
                SwitchToServiceMode(status);
            else
            {
                UpdateStartServiceMenuItem(); // the connection gave up: refresh the mode text
                UpdateWelcomeText();
            }
        }
        finally
        {
            _modeCheckRunning = false;
        }
    }

    private void EnterServiceMode(ServiceStatus status, string journalEvent)
    {
        // New alerts count from the current newest event, so events recorded before the switch
        // don't raise a burst of tray balloons.
        _lastAlertCheckedId = DatabaseManager.Instance.GetMaxFileEventId();
        _service = new ServiceConnection(status, DatabaseManager.Instance.GetStatusRefreshMilliseconds);
        _service.StartPolling();
        _serviceUnreachableSinceUtc = null;
        if (_serviceTransition == ServiceTransition.Starting)
            _serviceTransition = ServiceTransition.None;
        RefreshMonitoredFolderCounts();
        UpdateStartServiceMenuItem();
        UpdateMonitoringMenuText();
        UpdateStatusBar();
        LogQuaveNexEvent(journalEvent,
            $"QuaveNexAI Monitor {status.ServiceVersion} is monitoring " +
            $"{status.EnabledFolders:N0} folder{(status.EnabledFolders == 1 ? "" : "s")}");
        PassBetaAnswerToService();
    }

    private void SwitchToServiceMode(ServiceStatus status)
    {
        // Stops in-app monitoring before the service takes over, so the two don't monitor at the
        // same time.
        _monitor.Stop();
        EnterServiceMode(status, "Switched to Service");
    }

    private void SwitchToBasicMode()
    {
        var service = _service!;
        // Cleared before StartBasicMonitoring, so ServiceMode reads false while basic mode starts
        // up.
        _service = null;
        _serviceUnreachableSinceUtc = null;
        // Looks for the service again after the shorter StartingCheckInterval, since the service
        // may only be restarting.
        _nextModeCheckUtc = DateTime.UtcNow + StartingCheckInterval;
        _ = Task.Run(service.Dispose); // disposes the connection off the UI thread

        StartBasicMonitoring("Switched to Basic Mode");
    }

    private void StartBasicMonitoring(string journalEvent)
    {
        // A pause set through the service is kept, and in-app monitoring isn't started.
        if (DatabaseManager.Instance.GetMonitoringPaused())
        {
            RefreshMonitoredFolderCounts();
            UpdateStartServiceMenuItem();
            UpdateMonitoringMenuText();
            UpdateStatusBar();
            LogQuaveNexEvent(journalEvent, "Monitoring stays paused (it was paused through the monitor service)");
        }
        else
        {
            StartMonitoring(logEvent: true, eventName: journalEvent);
            UpdateStartServiceMenuItem();
        }
    }

    /// <summary>Null when the service isn't installed.</summary>
    private static ServiceControllerStatus? GetInstalledServiceStatus()
    {
        try
        {
            using var controller = new ServiceController("QuaveNexMonitor");
            // Throws InvalidOperationException when no service by that name exists. That case
            // becomes null below.
            return controller.Status;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotImplementedException)
        {
            return null; // the service isn't installed, or there is no service manager (Mono)
        }
    }

    private bool ServiceInstalledButNotRunning =>
        !ServiceMode && _installedServiceStatus is { } status and not ServiceControllerStatus.Running;

    private void UpdateStartServiceMenuItem()
    {
        // During a stop, Start is shown and Stop is hidden; during a start it is the other way
        // round. Both reflect the state being requested rather than the current one.
        _startServiceMenuItem.Visible = _serviceTransition switch
        {
            ServiceTransition.Stopping => true,
            ServiceTransition.Starting => false,
            _ => ServiceInstalledButNotRunning,
        };
        _stopServiceMenuItem.Visible = _serviceTransition switch
        {
            ServiceTransition.Stopping => false,
            ServiceTransition.Starting => true,
            _ => ServiceMode,
        };
    }

    private void EndServiceTransition()
    {
        _serviceTransition = ServiceTransition.None;
        UpdateStartServiceMenuItem();
        UpdateWelcomeText();
    }

    private string BasicModeLabel => ServiceInstalledButNotRunning
        ? "basic mode; the monitor service is stopped"
        : "basic mode";

    private void StartMonitorService() => ChangeServiceStateAsync(ServiceTransition.Starting);

    /// <summary>
    /// Stops the monitor service through the same UAC prompt as Start: it's the
    /// same elevated sc.exe route, so an unelevated QuaveNexAI can offer it too.
    /// </summary>
    private void StopMonitorService() => ChangeServiceStateAsync(ServiceTransition.Stopping);

    private async Task ChangeServiceStateAsync(ServiceTransition wanted)
    {
        // Ignored while another start or stop is still running.
        if (_serviceTransition != ServiceTransition.None)
            return;

        bool stopping = wanted == ServiceTransition.Stopping;
        Process? sc;
        try
        {
            // The "runas" verb requires UseShellExecute, and it raises the UAC prompt. A cancelled
            // prompt throws Win32Exception.
            sc = Process.Start(new ProcessStartInfo("sc.exe",
                (stopping ? "stop" : "start") + " QuaveNexMonitor")
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Win32Exception)
        {
            return; // UAC cancelled
        }

        // Transitional state: sc.exe can wait out a service on its way down, so
        // there's no point asking the service manager again until it's done.
        _serviceTransition = wanted;
        _serviceTransitionDeadlineUtc = DateTime.UtcNow + ServiceTransitionTimeout;
        UpdateStartServiceMenuItem();
        UpdateWelcomeText();
        if (stopping)
            LogQuaveNexEvent("Service Stop Requested", "User: " + Environment.UserName);

        try
        {
            // Process.Start with shell execute can return null. In that case there is nothing to
            // wait on, and polling goes straight to the service status.
            if (sc is not null)
            {
                using (sc)
                    await sc.WaitForExitAsync();
            }

            // Started: wait for RUNNING so the connection attempt below can
            // succeed. Stopped: wait for STOPPED.
            var target = stopping ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
            // Polls every 200 ms until the wanted status is reached, the service turns out to be
            // uninstalled, or the deadline passes.
            while (!IsDisposed && DateTime.UtcNow < _serviceTransitionDeadlineUtc)
            {
                var status = await Task.Run(GetInstalledServiceStatus);
                if (IsDisposed)
                    return;
                _installedServiceStatus = status;

                // A null status means the service is no longer installed at all.
                if (status is null || status == target)
                    break;

                await Task.Delay(200);
            }

            if (IsDisposed)
                return;

            if (stopping)
            {
                // Once the service isn't running, fall back now rather than
                // waiting out the connection's loss grace window.
                if (ServiceMode && _installedServiceStatus != ServiceControllerStatus.Running)
                    SwitchToBasicMode();
                // A start keeps its transition open on purpose: EnterServiceMode clears it once
                // the service answers, or the deadline ends it.
                EndServiceTransition();
            }
            else
            {
                // Look for the service right away rather than waiting for the
                // next scheduled probe.
                _nextModeCheckUtc = DateTime.UtcNow;
            }
        }
        catch (Exception)
        {
            // Any failure ends the transition, so the menu items return to their normal state.
            if (!IsDisposed)
                EndServiceTransition();
        }
    }

    /// <summary>Pauses or resumes monitoring via the service - its run flag lives there now.</summary>
    private async Task ToggleServiceMonitoringAsync()
    {
        if (_serviceCommandPending)
            return;

        _serviceCommandPending = true;
        // Both menu entries are disabled until the reply arrives, so only one command is in flight
        // at a time.
        _pauseMonitoringMenuItem.Enabled = _trayPauseMonitoringMenuItem.Enabled = false;
        try
        {
            // The current state decides the command: monitoring means pause, otherwise resume.
            bool pausing = IsMonitoring;
            var response = await _service!.SendAsync(pausing ? "pause" : "resume");
            ReportServiceCommandFailure(response, pausing ? "pause monitoring" : "resume monitoring");
        }
        finally
        {
            _serviceCommandPending = false;
            _pauseMonitoringMenuItem.Enabled = _trayPauseMonitoringMenuItem.Enabled = true;
            UpdateMonitoringMenuText();
            UpdateStatusBar();
            MarkDirty();
        }
    }

    private async Task ApplySettingsToServiceAsync(bool pipelineSettingsChanged)
    {
        var service = _service!;
        ReportServiceCommandFailure(await service.SendAsync("reload"),
            "apply the new folders and settings");
        if (pipelineSettingsChanged)
        {
            // Sent after the reload, because the queue and batch settings only take effect once
            // the pipeline is rebuilt.
            var response = await service.SendAsync("restart-pipeline");
            ReportServiceCommandFailure(response, "apply the new queue and batch settings");
        }
        RefreshMonitoredFolderCounts();
        UpdateMonitoringMenuText();
        UpdateStatusBar();
    }

    private void ReportServiceCommandFailure(ServiceResponse? response, string action)
    {
        // Says nothing once the form is disposed, since the dialog would have no owner.
        if ((response is not null && response.Ok) || IsDisposed)
            return;

        var reason = response is null
            ? "The QuaveNexAI Monitor service didn't answer."
            : response.Error;
        MessageBox.Show(this, "QuaveNexAI couldn't " + action + ".\n\n" + reason,
            "QuaveNexAI - Monitor Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>The three settings the service captures when it builds its pipeline.</summary>
    private (int Capacity, int BatchSize, int BatchWaitMs) ReadPipelineSettings()
    {
        var db = DatabaseManager.Instance;
        return (db.GetQueueCapacity(), db.GetBatchSize(), db.GetBatchWaitMilliseconds());
    }

    #endregion

    #region Service tray alerts

    private void QueueServiceTrayAlert()
    {
        List<FileEventRecord> all;
        try
        {
            // Reads at most 500 newer events per call. Any further events are picked up by later
            // calls, because the checkpoint moves forward each time.
            all = DatabaseManager.Instance.GetFileEventsAfter(_lastAlertCheckedId, 500);
        }
        catch (SqliteException)
        {
            return;
        }
        if (all.Count == 0)
            return;

        // Moves the checkpoint past every fetched event, including those in folders with alerts
        // turned off, so none of them is read again.
        _lastAlertCheckedId = all.Max(r => r.Id);

        // One balloon per folder with alerts on, grouped without regard to path case. Each balloon
        // shows that folder's newest event and how many events it had; balloons are queued oldest
        // first.
        var notifications = all
            .Select(r => (Record: r, Folder: TrayAlertPicker.FindFolder(r.FullPath, _alertFolders)))
            .Where(x => x.Folder is { SendAlerts: true })
            .GroupBy(x => x.Folder!.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => (
                Path: g.Key,
                Latest: g.MaxBy(x => x.Record.Id).Record,
                Count: g.Count()))
            .OrderBy(g => g.Latest.Id);

        foreach (var (path, latest, count) in notifications)
            QueueChangeBalloon(latest, count, path);
    }

    #endregion
}
