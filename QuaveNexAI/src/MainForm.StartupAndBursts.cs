/*
 * Starts the form, wires its monitoring, and raises tray balloons for bursts and busy folders. The
 * constructor builds the monitoring pipeline from stored settings, hands it to the file monitor,
 * and subscribes handlers that marshal to the UI thread or set flags for the UI timer. OnShown
 * listens for later launches, optionally hides to the tray, starts the pipeline, logs the session
 * and starts the refresh timer. Burst alerts are polled on a worker and shown as balloons. Change
 * alerts pass a gate that either queues a change balloon or parks the folder for one busy-folder
 * balloon, and each balloon clears the other click targets.
 */
using System.IO.Compression;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;
using Microsoft.Win32;

namespace QuaveNex;

public partial class MainForm : Form
{
    private HashSet<long> _checkedIds = new();
    private List<long> _checkedOnlyIds = new();
    private List<FileEventRecord> _checkedOnlyRecords = new();
    private ToolStripItem[] _activityOnlyItems = Array.Empty<ToolStripItem>();
    private readonly System.Windows.Forms.Timer _uiRefreshTimer = new();
    private DateTime _lastGridRefreshUtc = DateTime.MinValue;
    private int _gridRefreshMilliseconds = 1000;
    private string _sortColumn = "DetectedUtc";
    private bool _minimizeToTray = true;
    private string _page = "home";
    private string _welcomeFullText = "";
    private string _welcomeShortText = "";
    private readonly HashSet<string> _reportedMissing = new(StringComparer.OrdinalIgnoreCase);
    private bool _followNewest = true;
    private IReadOnlyList<MonitoredFolder> _alertFolders = Array.Empty<MonitoredFolder>();
    private readonly HashSet<string> _shownFolderFailures = new(StringComparer.OrdinalIgnoreCase);

    private DateTime _agentAlertsSinceUtc = DateTime.UtcNow;
    private bool _agentAlertsOn = true;
    private DateTime _nextAgentAlertCheckUtc = DateTime.UtcNow;

    // Pro state.
    private ProStatus _pro = new ProStatus(ProState.Licensed, null, null, 30);
    private BetaStatus _beta = new BetaStatus(BetaState.NotBeta, null, null, 0);

    // Only bursts that began after the form was created are eligible for alerts.
    private readonly DateTime _burstAlertsSinceUtc = DateTime.UtcNow;
    /// <summary>
    /// Starts at construction time, so the first eligible CheckBursts call polls at once.
    /// </summary>
    private DateTime _nextBurstCheckUtc = DateTime.UtcNow;
    private readonly ChangeAlertGate _changeAlertGate = new();

    /// <summary>
    /// Holds the first snapshot-prompt check back until 20 seconds after construction.
    /// </summary>
    private DateTime _nextSnapshotPromptCheckUtc = DateTime.UtcNow + TimeSpan.FromSeconds(20);
    private readonly HashSet<long> _snapshotPromptedSessions = new();

    public MainForm()
    {
        var db = DatabaseManager.Instance;
        _monitoringPipeline = new MonitoringPipeline(
            db.GetQueueCapacity(),
            db.GetBatchSize(),
            TimeSpan.FromMilliseconds(db.GetBatchWaitMilliseconds()));
        _monitor = new FileMonitorService(_monitoringPipeline, null);
        // The monitor can raise this off the UI thread, so the change is marshalled with
        // BeginInvoke; before the handle exists or after disposal it is dropped.
        _monitor.FolderAvailabilityChanged += change =>
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(() => OnFolderAvailabilityChanged(change));
        };
        _pageCache = new GridPageCache(FetchGridPage);

        InitializeComponent();

        _minimizeToTray = DatabaseManager.Instance.GetMinimizeToTray();
        ApplyUiRefreshSettings();
        RefreshGrid();

        // The pipeline only starts in OnShown, so no processed event reaches these handlers before
        // the form is shown.
        _monitoringPipeline.FileEventProcessed += Monitor_FileChangeDetected;
        // A failure only sets the flag atomically, so the pipeline's thread can set it safely; the
        // exception itself is discarded.
        _monitoringPipeline.ProcessingFailed += ex => Interlocked.Exchange(ref _databaseChanged, 1);
        _uiRefreshTimer.Tick += UiRefreshTimer_Tick;
    }

    public bool StartInTray { get; init; }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Runs when another launch signals this instance. BeginInvoke throws
        // InvalidOperationException if the window handle is missing, which is ignored.
        SingleInstance.Listen(() =>
        {
            try
            {
                if (!IsDisposed) BeginInvoke(RestoreFromTray);
            }
            catch (InvalidOperationException)
            {
            }
        });

        // Hiding needs both the tray launch and the stored minimize-to-tray setting.
        if (StartInTray && _minimizeToTray)
        {
            WindowState = FormWindowState.Minimized;
            Hide();
        }

        FitCommandBar();
        _formShown = true;
        _monitoringPipeline.Start();

        LogQuaveNexEvent("Session Started", "User: " + Environment.UserName);
        var locationNote = DatabaseManager.Instance.LocationNote;
        // A note starting with "Could not" is logged as a move warning; any other note is logged
        // as a completed move.
        if (locationNote != null)
        {
            LogQuaveNexEvent(
                locationNote.StartsWith("Could not", StringComparison.Ordinal) ? "Database Move Warning" : "Database Moved",
                locationNote);
        }

        StartBetaChecks();
        DecideMonitoringModeAsync();
        _uiRefreshTimer.Start();
        CheckMaxRowsThreshold();
    }

    /// <summary>
    /// Polls the database for bursts that still need an alert on a worker, so the UI thread never
    /// waits on it. Only one poll runs at a time.
    /// </summary>
    private void CheckBursts()
    {
        var now = DateTime.UtcNow;
        // Returns early outside service mode, while a poll is still running, or before the
        // interval has passed.
        if (!ServiceMode || _burstCheckRunning || now < _nextBurstCheckUtc) return;
        _nextBurstCheckUtc = now + BurstCheckInterval;
        _burstCheckRunning = true;

        var since = _burstAlertsSinceUtc;
        Task.Run(() =>
        {
            var db = DatabaseManager.Instance;
            // With burst alerts switched off, the poll returns an empty list, so the continuation
            // still clears the running flag without showing anything.
            if (!db.GetBurstAlerts()) return new List<BurstRecord>();
            // Per-row MarkBurstAlerted: two alerters (a restarted service, or a tray while the
            // service boots) can't double-report one burst.
            return db.GetBurstsToAlert(since)
                     .Where(b => db.MarkBurstAlerted(b.Id))
                     .ToList();
        }).ContinueWith(t =>
        {
            if (IsDisposed) return; // the worker outlived the form on shutdown
            // The flag is cleared on the UI thread even after a fault. Result is only read when
            // the task did not fault, because reading it would rethrow.
            BeginInvoke(() =>
            {
                _burstCheckRunning = false;
                if (!t.IsFaulted && t.Result.Count > 0) ShowBurstBalloon(t.Result);
            });
        }, TaskScheduler.Default);
    }

    private void ShowBurstBalloon(List<BurstRecord> bursts)
    {
        // The first burst is taken as the newest. Callers pass a non-empty list, since CheckBursts
        // only calls this when Count > 0.
        var newest = bursts[0];
        _trayIcon!.BalloonTipTitle = bursts.Count == 1
            ? $"Burst: {newest.Total:N0} files in seconds"
            : $"{bursts.Count} bursts of changes";
        // Lists at most two bursts; for example, 5 bursts give two descriptions and then "... and
        // 3 more".
        _trayIcon.BalloonTipText =
            string.Join("\n", bursts.Take(2).Select(BurstWatcher.Describe))
            + (bursts.Count > 2 ? $"\n... and {bursts.Count - 2} more" : "")
            + "\nClick to review.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;

        // Only the burst target stays set, so a click on this balloon opens the burst.
        _balloonBurst = newest;
        _balloonSessionId = null;
        _balloonRecord = null;
        _balloonSnapshotPrompt = null;
        ShowTrayBalloon(10000);
    }

    private bool OpenBalloonBurst()
    {
        var burst = _balloonBurst;
        if (burst is null) return false;

        // A burst tied to an agent session opens that session's review.
        if (burst.AgentSessionId is { } id)
        {
            ShowReview(id, false, false);
            return true;
        }

        // Bursts without an agent session open the grid at their files instead.
        ShowBurstFiles(burst);
        return true;
    }

    private void QueueChangeBalloon(FileEventRecord record, int changesInFolder, string folderKey)
    {
        // A busy window parks the folder for the busy-folder balloon instead of a change alert.
        var decision = _changeAlertGate.Offer(folderKey, changesInFolder, DateTime.UtcNow);
        // Show replaces any queued alert, so only the latest change waits for the timer. Pause
        // parks the folder, and any other decision shows nothing.
        if (decision == ChangeAlertGate.Decision.Show)
            Interlocked.Exchange(ref _pendingTrayAlert, new FileChangeDetectedEventArgs(record, true));
        else if (decision == ChangeAlertGate.Decision.Pause)
            Interlocked.Exchange(ref _pendingBusyFolder, folderKey);
    }

    /// <summary>Shows the busy-folder balloon for the folder that was parked. No-op when no
    /// folder is pending.</summary>
    private void ShowBusyFolderBalloonIfPending()
    {
        // The swap reads and clears the folder in one step, so each parked folder gets one
        // balloon.
        if (Interlocked.Exchange(ref _pendingBusyFolder, null) is not { } folder) return;
        // Clears the queued change alert too: this balloon replaces it.
        Interlocked.Exchange(ref _pendingTrayAlert, null);

        _trayIcon!.BalloonTipTitle = "Lots of changes";
        // The burst-alert hint is added only in service mode, where CheckBursts polls.
        _trayIcon.BalloonTipText = "Many files are changing in " + folder + ". Change alerts for it are paused until it has been quiet for a minute."
            + (ServiceMode ? " If one program is deleting, renaming or changing a lot of files, a burst alert follows." : "");
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;

        _balloonBurst = null;
        _balloonSessionId = null;
        _balloonRecord = null;
        _balloonSnapshotPrompt = null;
        ShowTrayBalloon(6000);
    }

    /// <summary>The monitored folder that holds the record, as the key for the change-alert gate.
    /// Falls back to the record's directory when no monitored folder matches.</summary>
    private string AlertFolderKey(FileEventRecord record) =>
        TrayAlertPicker.FindFolder(record.FullPath, _alertFolders)?.Path ?? record.Directory;
}
