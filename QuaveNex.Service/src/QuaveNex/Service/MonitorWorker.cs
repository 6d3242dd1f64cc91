/*
 * Runs the file-monitoring engine as a .NET hosted service and answers the commands that the
 * command server passes in. StartAsync opens the database, checks the beta and trial state, and
 * starts attribution, snapshots and burst watching. It then builds the pipeline and file monitor
 * under _gate and opens the command server. File events go from FileMonitorService into
 * MonitoringPipeline, whose processed-event handler hands each record to the backfill, the
 * snapshot capturer and the burst watcher. ExecuteAsync wakes hourly to re-check the beta deadline
 * and the license or trial. Commands and refreshes change the shared fields under _gate, and
 * ServiceLog keeps a daily text log.
 */
using System.Collections.Concurrent;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;
using Microsoft.Extensions.Hosting;

namespace QuaveNex.Service;

/// <summary>
/// QuaveNexAI Monitor's engine, hosted by the Windows service.
/// </summary>
public sealed class MonitorWorker : BackgroundService, IServiceCommandHandler
{
    /// <summary>
    /// The service's name; keep in sync with the console host's
    /// monitor commands.
    /// </summary>
    public const string ServiceName = "QuaveNexMonitor";

    private static readonly string AccountName = OperatingSystem.IsWindows()
        ? System.Security.Principal.WindowsIdentity.GetCurrent().Name
        : Environment.UserName;

    private static readonly string Version =
        typeof(MonitorWorker).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Every database access in the worker goes through the one shared DatabaseManager instance.
    /// </summary>
    private static DatabaseManager Db => DatabaseManager.Instance;
    private const string JournalAuthor = "QuaveNexAI Monitor";

    private readonly ServiceLog _log;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Serializes start, stop, the hourly refreshes and every command, so the pipeline and monitor
    /// are swapped and counted consistently.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Paths already journaled as missing, compared case-insensitively. It has its own lock because
    /// the monitor's availability handler uses it as well as ReportStartFailures.
    /// </summary>
    private readonly HashSet<string> _reportedMissing =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Agent name to the time its hook was last written to the database; concurrent because PreEdit
    /// runs without _gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _hookSeenWritten = new();
    private MonitoringPipeline? _pipeline;
    private FileMonitorService? _monitor;
    private CommandServer? _server;
    private int _enabledFolders;
    private ProcessTracker? _tracker;
    private EtwFileAttributor? _etw;
    private AttributionBackfill? _backfill;
    private string? _attributionProblem;
    private SnapshotCapturer? _snapshots;
    private BurstWatcher? _bursts;
    private UndoService? _undo;
    private string? _snapshotProblem;
    /// <summary>
    /// Volatile because PreEdit and Stopped read it outside _gate while RefreshBetaStop writes it
    /// under the lock.
    /// </summary>
    private volatile bool _betaStopped;

    /// <summary>
    /// True when the beta has ended or the user paused; the pause flag is stored in the database,
    /// so it survives a service restart.
    /// </summary>
    private bool Stopped => _betaStopped || Db.GetMonitoringPaused();

    public MonitorWorker(ServiceLog log)
    {
        _log = log;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _log.Write($"QuaveNexAI Monitor {Version} starting as {AccountName}; " +
            $"database {Db.DatabasePath}");
        // Initialize runs before anything else reads settings, trial or beta data from the
        // database.
        Db.Initialize();

        DateTime betaFirstUtc = BetaExpiry.EnsureStarted(Db, DateTime.UtcNow);
        // Set before StartSnapshots runs, because that method reads Stopped to decide whether to
        // sweep folders.
        _betaStopped = BetaExpiry.RecordingStopped(Db, DateTime.UtcNow);
        // Beta details are logged only when a beta channel is set.
        if (BetaExpiry.Channel != null)
        {
            _log.Write($"Beta build {BetaExpiry.Version}: first used {betaFirstUtc:yyyy-MM-dd}, " +
                $"ends {BetaExpiry.EndOf(betaFirstUtc, BetaExpiry.BuildDateUtc):yyyy-MM-dd}" +
                (_betaStopped ? " - stopped: not recording." : "."));
        }

        // EnsureStarted returns the trial's recorded start, and Current turns it into a status
        // whose TakingCopies decides whether snapshots store new copies.
        DateTime trialStartedUtc = Trial.EnsureStarted(Db, DateTime.UtcNow);
        ProStatus status = Trial.Current(Db, DateTime.UtcNow);
        _log.Write(status.State == QuaveNex.Services.ProState.Licensed
            ? "QuaveNexAI Pro, licensed to " + status.License.Name + "."
            : $"Trial started {trialStartedUtc:yyyy-MM-dd}, ends {status.TrialEndsUtc:yyyy-MM-dd}" +
              (status.TakingCopies ? "." : ": Monitoring only, no new copies."));

        // Attribution and snapshots come before the pipeline exists, so the fields its event
        // handler reads are already set when the first event flows.
        StartAttribution();
        StartSnapshots(status.TakingCopies);

        _bursts = new BurstWatcher(Db, _log.Write);
        _bursts.Reload(Db.GetMonitoredFolders());
        _bursts.Start();

        lock (_gate)
        {
            _pipeline = CreatePipeline();
            _monitor = CreateMonitor(_pipeline);
            Db.LogJournalEvent("Service Started",
                "QuaveNexAI Monitor " + Version + ", running as " + AccountName,
                JournalAuthor);
            // The monitor is always created, but it is started only when neither the beta stop nor
            // a stored pause applies. In both stopped cases the enabled count is still refreshed
            // so status reports it.
            if (_betaStopped)
            {
                RefreshEnabledFolderCount();
            }
            else if (Db.GetMonitoringPaused())
            {
                _log.Write("Monitoring stays paused (paused before the last stop).");
                RefreshEnabledFolderCount();
            }
            else
            {
                StartWatchers("Monitoring Started", JournalAuthor);
            }
        }

        // The command server starts only after the worker's state is built, so a command never
        // finds the pipeline or monitor unset.
        _server = new CommandServer(this, log: _log.Write);
        _server.Start();
        _log.Write("Listening on \\\\.\\pipe\\" +
            QuaveNex.Ipc.ServiceProtocol.PipeName);
        // The base call is what launches ExecuteAsync.
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Delay throws on cancellation, and catching it ends the loop. The first refresh
        // comes an hour after start, since StartAsync already applied both states.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            RefreshBetaStop(JournalAuthor);
            RefreshProtection(JournalAuthor);
        }
    }

    /// <summary>
    /// Takes or stops copies to match the license and the trial, wherever the change
    /// came from.
    /// </summary>
    private void RefreshProtection(string userName)
    {
        // A failed license or trial check is logged and leaves copy-taking as it was until the
        // next hour or Reload.
        ProStatus status;
        try
        {
            status = Trial.Current(Db, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            _log.Write("Couldn't check the license or trial: " + ex.Message);
            return;
        }

        lock (_gate)
        {
            // Acts only on a transition. For example, when the trial runs out, TakingCopies turns
            // false and "Monitoring Only" is journaled once; the next hourly check finds them
            // equal and returns. A capturer that never started is left alone.
            if (_snapshots == null || status.TakingCopies == _snapshots.TakingCopies)
            {
                return;
            }

            _snapshots.TakingCopies = status.TakingCopies;
            if (status.TakingCopies)
            {
                // Resuming re-sweeps, for the files that changed while no copies
                // were being taken; not while recording is stopped.
                if (!Stopped)
                {
                    // rescanAll is needed because changes made while no copies were taken were
                    // recorded without copies.
                    _snapshots.SetFolders(Db.GetMonitoredFolders(), rescanAll: true, scanNew: true);
                }
                Db.LogJournalEvent("Protection On",
                    status.State == QuaveNex.Services.ProState.Licensed
                        ? "QuaveNexAI Pro, licensed to " + status.License.Name +
                          ": new changes are protected again."
                        : "New changes are protected again.",
                    userName);
                _log.Write("Taking copies again.");
            }
            else
            {
                Db.LogJournalEvent("Monitoring Only",
                    "The 30-day trial has ended without a Pro key: the log and alerts " +
                    "go on, but new changes aren't protected. Copies already kept can " +
                    "still be restored.",
                    userName);
                _log.Write("Monitoring only: the trial has ended without a key; no new copies.");
            }
        }
    }

    /// <summary>
    /// Starts or stops recording to match the beta's deadline. Runs once an hour,
    /// and again on Reload.
    /// </summary>
    private void RefreshBetaStop(string userName)
    {
        bool stop;
        try
        {
            // An exception here keeps the current recording state rather than guessing.
            stop = BetaExpiry.RecordingStopped(Db, DateTime.UtcNow);
        }
        catch (System.Exception betaE)
        {
            _log.Write("Couldn't check the beta's end: " + betaE.Message);
            return;
        }

        lock (_gate)
        {
            // Only a change in the beta stop does anything, so repeated hourly checks journal
            // nothing.
            if (stop == _betaStopped)
            {
                return;
            }

            _betaStopped = stop;
            if (stop)
            {
                // Stopping affects only the watchers. Snapshots, undo and copy reading stay
                // available.
                _monitor?.Stop();
                Db.LogJournalEvent("Recording Stopped",
                    "This beta build has ended, or a newer version is required. Undo and File History still work.",
                    userName);
                _log.Write("Beta stopped: not recording. Undo and File History still work.");
            }
            else if (!Db.GetMonitoringPaused())
            {
                StartWatchers("Monitoring Started", userName);
                // Files changed while recording was off are caught by sweeping every folder again.
                _snapshots?.SetFolders(Db.GetMonitoredFolders(), rescanAll: true, scanNew: true);
                _log.Write("Beta no longer stopped: recording again.");
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _log.Write("Stopping.");
        if (_server != null)
        {
            // The command server is disposed first, so no command can arrive during teardown.
            await _server.DisposeAsync().ConfigureAwait(false);
        }
        MonitoringPipeline? pipeline;
        // The monitor is stopped and the pipeline detached under the lock, but the drain awaits
        // outside it. A GetStatus call during the drain sees no pipeline and reports zero counts.
        lock (_gate)
        {
            _monitor?.Stop();
            pipeline = _pipeline;
            _pipeline = null;
        }
        if (pipeline != null)
        {
            await pipeline.DisposeAsync().ConfigureAwait(false);
        }
        _bursts?.Dispose();
        if (_bursts?.BurstsFound > 0) _log.Write($"Bursts: {_bursts.BurstsFound:N0} found since the service started.");
        if (_snapshots != null)
        {
            _snapshots.Dispose();
            // Stats are read after Dispose, so the summary includes whatever the capturer finished
            // while shutting down.
            SnapshotCaptureStats stats = _snapshots.Stats;
            if (stats.Folders > 0 || stats.Stored > 0)
            {
                _log.Write($"Snapshots: {stats.Stored:N0} version(s) stored, " +
                    $"{stats.Unchanged:N0} unchanged, {stats.Skipped:N0} skipped, " +
                    $"{stats.Absent:N0} deletes, {stats.Carried:N0} renames carried, " +
                    $"{stats.ScannedFiles:N0} file(s) scanned, " +
                    $"{stats.PreEdits:N0} kept before an agent's edit, " +
                    $"{stats.Errors:N0} error(s).");
            }
        }
        // The backfill, built over the attributor, is disposed before the attributor itself.
        _backfill?.Dispose();
        if (_etw != null)
        {
            _log.Write($"Attribution: {_backfill?.Attributed:N0} change(s) credited, " +
                $"{_backfill?.Unmatched:N0} without a program, " +
                $"{_etw.SystemWritesReattributed:N0} 'System' writes re-credited, " +
                $"{_etw.RenameTargetsCredited:N0} rename/move targets credited, " +
                $"trace clock re-aligned {_etw.ClockRealignments:N0} time(s) " +
                $"({_etw.ClockStrayEvents:N0} stray event(s) ignored), " +
                $"{_etw.EventsLost:N0} kernel events lost.");
            _etw.Dispose();
        }
        // This journal entry comes after every component is down, so it is the last entry the
        // service writes on stopping.
        Db.LogJournalEvent("Service Stopped", "QuaveNexAI Monitor " + Version, JournalAuthor);
        _log.Write("Stopped.");
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the status under _gate from whatever exists: no pipeline gives zero counts, and
    /// missing folders are listed only while the monitor runs. When tracing isn't running, the
    /// stored failure reason is shown, or "kernel tracing stopped", and the rule count is 0. A
    /// capturer that never started reports "not started" unless its startup error was kept.
    /// </summary>
    public ServiceStatus GetStatus()
    {
        lock (_gate)
        {
            MonitoringPipelineStatistics stats = _pipeline?.GetStatistics() ??
                default(MonitoringPipelineStatistics);
            SnapshotCaptureStats? snapshotStats = _snapshots?.Stats;
            return new ServiceStatus(_monitor?.IsRunning == true, stats.Received,
                stats.Queued, stats.Written, stats.Dropped, stats.Failed,
                _enabledFolders, _monitor?.LastStartFailures ?? [],
                Version, _startedUtc, _monitor?.IsRunning == true ? _monitor.MissingFolders : [],
                new AttributionStatus(_etw?.IsRunning == true,
                        _etw?.IsRunning == true ? null : _attributionProblem ?? "kernel tracing stopped",
                        _backfill?.Attributed ?? 0, _backfill?.Unmatched ?? 0, _etw?.EventsLost ?? 0,
                        _etw?.IsRunning == true ? _tracker?.Rules.Count ?? 0 : 0,
                        _etw?.ClockRealignments ?? 0),
                snapshotStats != null
                    ? new SnapshotStatus(true, null, snapshotStats.Folders,
                        snapshotStats.Pending, snapshotStats.Stored, snapshotStats.Errors,
                        snapshotStats.PreEdits)
                    : new SnapshotStatus(false, _snapshotProblem ?? "not started", 0, 0, 0, 0, 0));
        }
    }

    /// <summary>
    /// The pause is stored in the database, so StartAsync keeps it after a restart. Snapshots are
    /// not touched here.
    /// </summary>
    public void Pause(string userName)
    {
        lock (_gate)
        {
            _monitor.Stop();
            Db.SetMonitoringPaused(true);
            Db.LogJournalEvent("Monitoring Paused", "User: " + userName, userName);
            _log.Write("Paused by " + userName + ".");
        }
    }

    public void Resume(string userName)
    {
        lock (_gate)
        {
            // The flag is cleared even when the beta stop applies, so recording comes back once
            // RefreshBetaStop finds the stop lifted.
            Db.SetMonitoringPaused(false);
            if (_betaStopped)
            {
                // The tray reports the state; nothing is monitored either way.
                _log.Write("Resume by " + userName + " left stopped: the beta has ended or a " +
                    "newer version is required.");
                return;
            }

            StartWatchers("Monitoring Resumed", userName);
            // Resuming sweeps every folder for changes made while paused.
            _snapshots?.SetFolders(Db.GetMonitoredFolders(), rescanAll: true, scanNew: true);
            _log.Write("Resumed by " + userName + ".");
        }
    }

    /// <summary>
    /// The beta and protection refreshes take _gate themselves, so they run before this method's
    /// own lock. rescanAll is false, so only newly added folders are scanned, and only while not
    /// stopped. Unlike Resume, starting the monitor here journals no "Monitoring Started".
    /// </summary>
    public void Reload(string userName)
    {
        RefreshBetaStop(userName);
        RefreshProtection(userName);
        lock (_gate)
        {
            RefreshAttributionSettings();
            _snapshots?.SetFolders(Db.GetMonitoredFolders(), rescanAll: false,
                scanNew: !Stopped);
            _bursts?.Reload(Db.GetMonitoredFolders());
            if (Stopped)
            {
                // The watchers are already off; what changed is the folder set
                // itself, which is recorded but must not start them.
                RefreshEnabledFolderCount();
            }
            else
            {
                _monitor.Start();
                RefreshEnabledFolderCount();
                ReportStartFailures();
            }
            _log.Write("Reloaded folders and settings for " + userName + ": " +
                _enabledFolders + " enabled folder(s).");
        }
    }

    /// <summary>
    /// Applies a changed pipeline size: the old pipeline is drained and
    /// discarded, and a new one takes its place.
    /// </summary>
    public void RestartPipeline(string userName)
    {
        lock (_gate)
        {
            bool running = _monitor.IsRunning;
            _monitor.Stop();
            _pipeline.DisposeAsync().AsTask().GetAwaiter().GetResult();

            // CreatePipeline reads queue capacity, batch size and wait from the database again;
            // that is how new sizes take effect.
            _pipeline = CreatePipeline();
            _monitor = CreateMonitor(_pipeline);
            if (running)
            {
                _monitor.Start();
                ReportStartFailures();
            }
            _log.Write($"Pipeline restarted for {userName}: queue {Db.GetQueueCapacity():N0}, " +
                $"batch {Db.GetBatchSize()}, wait {Db.GetBatchWaitMilliseconds()} ms.");
        }
    }

    /// <summary>
    /// Returns null when the undo service never started because snapshots failed; otherwise it logs
    /// the change and conflict counts.
    /// </summary>
    public UndoPlan? PlanUndo(long sessionId)
    {
        UndoPlan? plan = _undo?.Plan(sessionId);
        if (plan != null)
        {
            _log.Write($"Undo planned for session {sessionId}: {plan.Changes} change(s), " +
                $"{plan.Count(UndoAction.Conflict)} conflict(s).");
        }
        return plan;
    }

    /// <summary>
    /// Returns null when undo is unavailable, and otherwise whatever the undo service returns for
    /// that path and hash.
    /// </summary>
    public byte[]? ReadCopy(string path, string hash) => _undo?.ReadCopy(path, hash);

    public void ClearSnapshots(string userName)
    {
        // Throws instead of returning quietly, so the caller learns that nothing was cleared.
        if (_snapshots == null)
        {
            throw new InvalidOperationException("Snapshots aren't running in the service.");
        }
        _snapshots.ClearHistory();
        Db.LogJournalEvent("Snapshot History Cleared",
            "User: " + userName + ". Sessions before now can no longer be undone.", userName);
        _log.Write("Snapshot history cleared by " + userName + ".");
    }

    /// <summary>
    /// Agent names of 1 to 64 characters are noted, at most once a minute each. For example, calls
    /// at 10:00:00, 10:00:30 and 10:01:05 write only the first and third. The cache is updated
    /// before the database write, so a failed write is tried again only after another minute. Only
    /// the beta stop, not a pause, suppresses the capture.
    /// </summary>
    public PreEditOutcome? PreEdit(string path, string agent)
    {
        // Notes when each agent's hook last spoke, at most once a minute per agent.
        if (agent is { Length: > 0 and <= 64 })
        {
            DateTime now = DateTime.UtcNow;
            if (!_hookSeenWritten.TryGetValue(agent, out DateTime lastWritten) ||
                now - lastWritten > TimeSpan.FromMinutes(1))
            {
                _hookSeenWritten[agent] = now;
                try
                {
                    Db.SetHookSeenUtc(agent, now);
                }
                catch (Exception ex)
                {
                    _log.Write("Couldn't note the " + agent + " hook: " + ex.Message);
                }
            }
        }
        return _betaStopped ? null : _snapshots?.CaptureBeforeEdit(path);
    }

    /// <summary>
    /// Each new pipeline gets its handlers. Every processed record goes to the backfill, then
    /// snapshots, then bursts, and each is skipped if its component is absent. The pipeline is
    /// started before it is returned.
    /// </summary>
    private MonitoringPipeline CreatePipeline()
    {
        MonitoringPipeline created = new MonitoringPipeline(Db.GetQueueCapacity(),
            Db.GetBatchSize(), TimeSpan.FromMilliseconds(Db.GetBatchWaitMilliseconds()));
        created.ProcessingFailed += ex => _log.Write("Event processing failed: " +
            ex.GetType().Name + ": " + ex.Message);
        created.FileEventProcessed += (_, e) =>
        {
            _backfill?.Enqueue(e.Record);
            _snapshots?.OnRecorded(e.Record);
            _bursts?.OnRecorded(e.Record);
        };
        created.Start();
        return created;
    }

    /// <summary>
    /// Must run under _gate. The journal text is pluralized from the refreshed count: 1 gives "1
    /// enabled folder", 3 gives "3 enabled folders".
    /// </summary>
    private void StartWatchers(string journalEvent, string author)
    {
        _monitor.Start();
        RefreshEnabledFolderCount();
        Db.LogJournalEvent(journalEvent,
            $"Watching {_enabledFolders:N0} enabled folder" +
            $"{(_enabledFolders == 1 ? "" : "s")} (service)", author);
        ReportStartFailures();
    }

    /// <summary>
    /// Journals folders that couldn't be started (gone, no permission).
    /// Global monitoring still continues for the others.
    /// </summary>
    private void ReportStartFailures()
    {
        foreach (FolderStartFailure failure in _monitor.LastStartFailures)
        {
            Db.LogJournalEvent("Folder Watch Failed",
                failure.Path + ": " + failure.ExceptionType + ": " + failure.Message,
                JournalAuthor);
            _log.Write("Could not watch " + failure.Path + ": " +
                failure.ExceptionType + ": " + failure.Message);
        }
        foreach (string missing in _monitor.MissingFolders)
        {
            lock (_reportedMissing)
            {
                if (!_reportedMissing.Add(missing))
                {
                    continue;
                }
            }
            Db.LogJournalEvent("Folder Not Found", missing + ": will be watched when it appears", JournalAuthor);
            _log.Write("Folder not found, waiting for it: " + missing);
        }
    }

    /// <summary>
    /// The touch and lost-change events go to snapshots when they exist. The availability handler
    /// removes a returning folder from _reportedMissing so a later loss is journaled again. A loss
    /// is journaled only when Add succeeds, so a repeat loss, or one already reported by
    /// ReportStartFailures, adds nothing.
    /// </summary>
    private FileMonitorService CreateMonitor(MonitoringPipeline pipeline)
    {
        FileMonitorService created = new FileMonitorService(pipeline);
        created.Touched += touch => _snapshots?.OnTouched(touch);
        created.ChangesLost += folder => _snapshots?.OnChangesLost(folder);
        created.FolderAvailabilityChanged += change =>
        {
            // Reported missing once until it reappears.
            bool missing = false;
            lock (_reportedMissing)
            {
                if (change.Available)
                {
                    _reportedMissing.Remove(change.Path);
                }
                else
                {
                    missing = _reportedMissing.Add(change.Path);
                }
            }
            // Journal and log writes happen outside the _reportedMissing lock.
            if (change.Available)
            {
                Db.LogJournalEvent("Folder Found", change.Path + ": now watched", JournalAuthor);
                _log.Write("Folder appeared, now watched: " + change.Path);
                return;
            }
            if (missing)
            {
                Db.LogJournalEvent("Folder Lost", change.Path +
                    ": no longer exists; will be watched again if it comes back", JournalAuthor);
                _log.Write("Folder disappeared, waiting for it: " + change.Path);
            }
        };
        return created;
    }

    /// <summary>
    /// Tracing is rooted at the enabled folders only. On failure the attributor is disposed and
    /// _etw and _backfill stay null, so status reports the stored reason and the pipeline handler
    /// skips backfill.
    /// </summary>
    private void StartAttribution()
    {
        _tracker = new ProcessTracker(new AgentRuleMatcher(Db.GetAgentRules()));
        EtwFileAttributor etw = new EtwFileAttributor(_tracker,
            Path.GetDirectoryName(Db.DatabasePath), _log.Write, "QuaveNex-Monitor");
        etw.SetRoots(EnabledFolderPaths());
        if (etw.Start())
        {
            _etw = etw;
            _backfill = new AttributionBackfill(etw, Db, _log.Write);
            _log.Write($"Attribution on: kernel tracing started, {_tracker.Rules.Count} agent rules.");
        }
        else
        {
            etw.Dispose();
            _attributionProblem = etw.FailureReason;
            _log.Write("Attribution unavailable: " + etw.FailureReason +
                ". Monitoring continues without program or agent.");
            Db.LogJournalEvent("Attribution Unavailable",
                "Changes are logged without program or agent: " + etw.FailureReason,
                JournalAuthor);
        }
    }

    /// <summary>
    /// The store sits beside the database, and TakingCopies is set before Start. A first sweep
    /// happens only when not stopped. Any failure leaves both _snapshots and _undo null, since undo
    /// is built on the capturer and store.
    /// </summary>
    private void StartSnapshots(bool takingCopies)
    {
        try
        {
            SnapshotStore store = SnapshotStore.ForDatabase(Db.DatabasePath);
            SnapshotCapturer created = new SnapshotCapturer(Db, store, _log.Write)
            {
                TakingCopies = takingCopies,
            };
            created.Start();
            created.SetFolders(Db.GetMonitoredFolders(), rescanAll: !Stopped, scanNew: !Stopped);
            _snapshots = created;
            _undo = new UndoService(Db, store, created);
        }
        catch (Exception ex)
        {
            _snapshotProblem = ex.GetType().Name + ": " + ex.Message;
            _log.Write("Snapshots unavailable: " + ex.GetType().Name + ": " +
                ex.Message + ". Monitoring continues without them.");
            Db.LogJournalEvent("Snapshots Unavailable",
                ex.GetType().Name + ": " + ex.Message, JournalAuthor);
        }
    }

    /// <summary>
    /// Re-reads the folders and rules the attribution engine uses; runs on
    /// the same "reload" command as the watchers themselves.
    /// </summary>
    private void RefreshAttributionSettings()
    {
        // The rule matcher is replaced whole, not edited, and the attribution roots are reset to
        // the currently enabled folders.
        _etw?.SetRoots(EnabledFolderPaths());
        if (_tracker != null)
        {
            _tracker.Rules = new AgentRuleMatcher(Db.GetAgentRules());
        }
    }

    /// <summary>
    /// Only enabled folders are returned; the snapshot capturer and the burst watcher are given the
    /// full folder list instead.
    /// </summary>
    private static IEnumerable<string> EnabledFolderPaths() =>
        Db.GetMonitoredFolders().Where(f => f.IsEnabled).Select(f => f.Path);

    private void RefreshEnabledFolderCount()
    {
        // Cached for status and log text; it is refreshed only where this method is called.
        _enabledFolders = Db.GetMonitoredFolders().Count(f => f.IsEnabled);
    }
}

/// <summary>
/// The service's own log file: day by day, lines only, nothing rotated or
/// deleted.
/// </summary>
public sealed class ServiceLog
{
    /// <summary>
    /// Logs go to a "logs" folder beside the database file.
    /// </summary>
    private readonly string _directory;
    private readonly object _gate = new();

    public ServiceLog()
    {
        _directory = Path.Combine(Path.GetDirectoryName(
            DatabaseManager.Instance.DatabasePath)!, "logs");
    }

    /// <summary>
    /// Named by the local date as yyyyMMdd, so a new file starts each local day and old ones
    /// remain.
    /// </summary>
    public string CurrentFile =>
        Path.Combine(_directory, "service-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

    public void Write(string message)
    {
        // Each line starts with a local timestamp to the millisecond and two spaces.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message;
        // Best effort: a log that can't be written must not take the
        // service down with it.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Lines are echoed to the console only when running interactively, such as from a console
        // host.
        if (Environment.UserInteractive)
        {
            Console.WriteLine(line);
        }
    }
}
