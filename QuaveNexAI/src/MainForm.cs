using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;

namespace QuaveNex
{
    public partial class MainForm : Form
    {
        // How long a session can go quiet before one of its agents counts as done, and how
        // often finished sessions are looked for.
        private static readonly TimeSpan AgentFinishedAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan AgentAlertCheckInterval = TimeSpan.FromSeconds(15);
        private bool _agentAlertCheckRunning = false;

        // The agent session a balloon is about, if that's what this balloon is.
        private long? _balloonSessionId;

        // The file event row a balloon is about, if that's what this balloon is - a snapshot prompt isn't about
        // a row.
        private global::QuaveNex.Models.FileEventRecord? _balloonRecord;
        private const string SiteUrl = "https://www.product-site.example/";
        internal const string BuyUrl = "https://www.product-site.example/buy/";
        private UpdateInfo? _update;
        private bool _stopped = false;
        private bool _tooOld = false;
        private Panel? _stopScreen;
        private System.Windows.Forms.Timer? _betaTimer;
        private bool _serviceNeedsBetaReload;

        // An in-flight flood gets one balloon: this timer checks whether bursts have settled,
        // and the running flag keeps two ticks from stepping on each other.
        private static readonly TimeSpan BurstCheckInterval = TimeSpan.FromSeconds(30);
        private bool _burstCheckRunning = false;

        // The burst a balloon is about, if that's what this balloon is.
        private global::QuaveNex.Data.BurstRecord? _balloonBurst;
        private string? _pendingBusyFolder;

        private readonly MonitoringPipeline _monitoringPipeline;

        private readonly FileMonitorService _monitor;

        // The window onto GetFileEventPage: the fetched page keyed by where it starts, plus a
        // pending earlier block and a look-ahead of the next one.
        private readonly GridPageCache _pageCache;

        // The rows the current view and filter offer, and the log's size including pruned ones.
        private int _totalCount = 0;
        private int _databaseTotalCount = 0;

        // Which column the log is narrowed to show, and the text it must contain - None and empty while
        // everything's shown (column constants are QueryBuilder's).
        private string? _filterColumn;
        private string? _filterValue;

        // Which agent's activity the grid narrows to - null for all; _agentFilterButton, _agentFilterRegularFont
        // and _agentFilterBoldFont are the button for it.
        private string? _agentFilter;
        private ToolStripDropDownButton? _agentFilterButton;
        private Font? _agentFilterRegularFont;
        private Font? _agentFilterBoldFont;

        // The session name shown on the filter button.
        private string? _agentFilterSessionLabel;
        private SessionsForm? _sessionsForm;

        // Every grid column that shows a record's current value, by its FileEventRecord property name.
        private static readonly string[] ColumnPropertyNames = { "OriginalName", "InitialExt", "FinalExt", "FinalFolder", "EventType", "FileStatus" };

        private const int AgentColumnIndex = 10, ProgramColumnIndex = 11;
        private NotifyIcon? _trayIcon;
        private ContextMenuStrip? _trayMenu;
        private DataGridView? _grid;
        private DataGridViewCheckBoxColumn? _selectColumn;
        private ToolStripMenuItem? _pauseMonitoringMenuItem;
        private ToolStripMenuItem? _trayPauseMonitoringMenuItem;
        private ToolStripLabel? _welcomeStatusLabel;
        private ToolStripStatusLabel? _activityStatusLabel;
        private ToolStripStatusLabel? _statusSpacer;
        private ToolStripStatusLabel? _pipelineStatusLabel;
        private ToolStripStatusLabel? _folderStatusLabel;
        private ToolStripLabel? _checkedActionLabel;
        private ToolStripButton? _addCommentButton;
        private ToolStripButton? _copyCheckedButton;
        private ToolStripButton? _deleteCheckedButton;
        private ToolStripButton? _exportCheckedButton;
        private ToolStripButton? _clearCheckedButton;
        private MenuStrip? _commandBar;
        private bool _fittingCommandBar;
        private StatusStrip? _statusStrip;
        private FindDialog? _findDialog;
        private int _databaseChanged = 0;
        private DatabaseChangeWatcher? _databaseWatcher;
        private FileChangeDetectedEventArgs? _pendingTrayAlert;
        private int _enabledFolderCount;
        private int _systemFolderCount;
        private bool _isDirty;
        private bool _sortAscending = false;
        private bool _maxRowsAlertShown = false;
        private bool _formShown = false;
        internal const string DisplayName = "QuaveNexAI";
        private static readonly TimeSpan FlashTime = TimeSpan.FromSeconds(3);
        private long? _flashEventId;
        private DateTime _flashUntilUtc;
        private DateTime _lastGridPointerUtc;
        private static readonly TimeSpan PointerRestTime = TimeSpan.FromSeconds(3);
        private bool _gridUpdatesHeld;
        private static readonly float IconScale = SystemDpiScale();
        private int _newRowsAbove;
        private bool _scrollingByCode;
        private ToolStripStatusLabel? _newRowsLink;
        private const int MaxCheckedOnly = 5000;
        private bool _checkedOnly;
        private ToolStripButton? _checkedOnlyButton;
        private ToolStripMenuItem? _checkedOnlyMenuItem;
        private long? _lastCheckedJumpId;
        private const string HomePage = "home";
        private const string ActivityPage = "activity";
        private const string SettingsItem = "settings";
        private const string SessionsItem = "sessions";
        private const string ReviewPage = "review";
        private NavRail? _nav;
        private HomeView? _home;
        private ReviewView? _review;
        private Panel? _activityPage;
        private ServiceConnection? _service;
        private long _lastAlertCheckedId;
        private bool _monitoringModeDecided;
        private bool _serviceCommandPending;
        private static readonly TimeSpan ServiceLossGrace = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan BasicModeCheckInterval = TimeSpan.FromSeconds(30);
        private ToolStripMenuItem? _startServiceMenuItem;
        private ToolStripMenuItem? _stopServiceMenuItem;
        private DateTime? _serviceUnreachableSinceUtc;
        private DateTime _nextModeCheckUtc;
        private bool _modeCheckRunning;
        private ServiceControllerStatus? _installedServiceStatus;
        private ServiceTransition _serviceTransition;
        private DateTime _serviceTransitionDeadlineUtc;
        private static readonly TimeSpan ServiceTransitionTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan StartingCheckInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan SnapshotPromptCheckInterval = TimeSpan.FromSeconds(15);
        private bool _snapshotPromptCheckRunning;
        private SnapshotPrompt? _balloonSnapshotPrompt;
        private const int TourVersion = 1;
        private const string Paragraph = "\n\n";
        private TourOverlay? _tour;
        private static readonly TimeSpan BalloonExpectedWithin = TimeSpan.FromSeconds(10);
        private const int MissedBalloonsBeforeRemake = 3;
        private bool _balloonsWork;
        private int _missedBalloons;
        private DateTime? _balloonAskedUtc;
        private System.Windows.Forms.Timer? _balloonCheck;

        // Looks for agent sessions that have gone quiet, off the UI thread, and balloons about them.
        private void CheckAgentSessionsFinished()
        {
            DateTime now = DateTime.UtcNow;
            // Returns at once while a check is still in flight, before the next due time, or until
            // the monitoring mode is known, so at most one background check runs and ticks in
            // between cost nothing.
            if (_agentAlertCheckRunning || now < _nextAgentAlertCheckUtc || !_monitoringModeDecided) return;
            // Rechecked after the interval regardless - a session that's still running is picked up then.
            _nextAgentAlertCheckUtc = now + AgentAlertCheckInterval;
            _agentAlertCheckRunning = true;

            // Captured on the UI thread so the background task reads a fixed window start and
            // on/off state instead of fields the UI thread may change meanwhile.
            DateTime since = _agentAlertsSinceUtc;
            bool wasOn = _agentAlertsOn;
            // The database stays off the UI thread - the listener and the grid are busy enough already.
            Task.Run(() =>
            {
                DatabaseManager database = DatabaseManager.Instance;

                // Whether the alert is switched on at all.
                bool on = database.GetAgentFinishedAlerts();
                // A check that first sees the alert switched on returns no sessions, so sessions
                // that went quiet while it was off never raise a balloon; the window start is
                // reset on the UI thread below.
                if (!on || !wasOn)
                    return (on, new List<AgentSessionSummary>());
                // Each finished session is marked alerted once; only sessions that changed something are
                // worth a balloon.
                List<AgentSessionSummary> finished = new List<AgentSessionSummary>();
                // Sessions count as finished once quiet for AgentFinishedAfter; the lower bound is
                // shifted back by the same two minutes, so a session that went quiet just after
                // the alert came on is still in range.
                foreach (AgentSessionSummary session in database.GetFinishedAgentSessionsToAlert(DateTime.UtcNow - AgentFinishedAfter, since - AgentFinishedAfter))
                {
                    // Marking runs before the change check, so a session that changed nothing is
                    // still marked and not offered again on the next pass.
                    if (database.MarkAgentSessionAlerted(session.Id) && session.Changed + session.Created + session.Deleted > 0)
                        finished.Add(session);
                }
                return (on, finished);
            }).ContinueWith((Task<(bool On, List<AgentSessionSummary> Finished)> t) =>
            {
                // The form may have closed while the query ran; BeginInvoke on a disposed form
                // would throw.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    // Cleared before the fault check so a failed query doesn't block every later
                    // check.
                    _agentAlertCheckRunning = false;
                    if (t.IsFaulted) return;
                    (bool on, List<AgentSessionSummary> finished) = t.Result;
                    // Switched on since the last check: only sessions finishing from now on count.
                    if (on && !wasOn) _agentAlertsSinceUtc = DateTime.UtcNow;
                    _agentAlertsOn = on;
                    if (on && finished.Count > 0) ShowAgentFinishedBalloon(finished);
                }));
            }, TaskScheduler.Default);
        }

        private void ShowAgentFinishedBalloon(List<AgentSessionSummary> finished)
        {
            // A click on a multi-session balloon opens the first session listed.
            AgentSessionSummary first = finished[0];
            if (finished.Count == 1)
            {
                _trayIcon!.BalloonTipTitle = first.Agent + " finished";
                _trayIcon.BalloonTipText = SessionsForm.FormatCounts(first) + (first.Folder != null ? " in " + first.Folder : "") + "\nClick to review.";
            }
            else
            {
                _trayIcon!.BalloonTipTitle = finished.Count + " agent sessions finished";
                // Lists at most three sessions; with five, two show as "... and 2 more".
                _trayIcon.BalloonTipText = string.Join("\n", finished.Take(3).Select(s => s.Agent + ": " + SessionsForm.FormatCounts(s))) + (finished.Count > 3 ? "\n... and " + (finished.Count - 3) + " more" : "") + "\nClick to review.";
            }
            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            // Only one balloon target is set at a time; the others are cleared so the click
            // handler can't act on a leftover target from an earlier balloon.
            _balloonSessionId = first.Id;
            _balloonRecord = null;
            _balloonSnapshotPrompt = null;
            _balloonBurst = null;
            ShowTrayBalloon(8000);
        }

        private void NoteBalloonChange(FileEventRecord record)
        {
            _balloonSessionId = null;
            _balloonRecord = record;
            _balloonSnapshotPrompt = null;
            _balloonBurst = null;
        }

        private void TrayIcon_BalloonTipClicked(object? sender, EventArgs e)
        {
            // The click handler tries the targets in a fixed order (snapshot prompt, burst,
            // session, file event); the balloon setters leave only one of them set.
            SnapshotPrompt? prompt = _balloonSnapshotPrompt;
            if (prompt != null) { AnswerSnapshotPrompt(prompt); return; }
            if (OpenBalloonBurst()) return;
            long? session = _balloonSessionId;
            if (session != null) { ShowReview(session.Value, false, false); return; }
            RestoreFromTray();
            // Then the change the balloon was about, if it's still in view.
            FileEventRecord? record = _balloonRecord;
            // Ids of zero or below are skipped and not looked up in the grid.
            if (record != null && record.Id > 0) SelectEventInGrid(record.Id);
        }

        // Scrolls the grid to an event and flashes its row.
        private void SelectEventInGrid(long eventId)
        {
            try
            {
                // Refreshed first so the row count and row numbers come from the same current
                // view.
                RefreshGrid();
                Dictionary<long, int> rows = DatabaseManager.Instance.GetFileEventRowNumbers(new[] { eventId }, _sortColumn, _sortAscending, _filterColumn, _filterValue, _agentFilter);
                if (!rows.TryGetValue(eventId, out int rowNumber)) return; // Filtered out of view
                // The row numbers from the database are 1-based; the grid is 0-based.
                int rowIndex = rowNumber - 1;
                // A row number past the grid's row count is ignored rather than scrolled to.
                if (rowIndex < 0 || rowIndex >= _grid!.RowCount) return;
                _grid.ClearSelection();
                _grid.Rows[rowIndex].Selected = true;
                // Column 1 is used for the current cell, not column 0, which holds the selection
                // check box.
                _grid.CurrentCell = _grid.Rows[rowIndex].Cells[1];
                _grid.FirstDisplayedScrollingRowIndex = rowIndex;
                FlashRow(eventId, rowIndex);
            }
            catch (Exception) { }
        }

        private void StartBetaChecks()
        {
            // Both clocks start the first time this version runs.
            try { BetaExpiry.EnsureStarted(DatabaseManager.Instance, DateTime.UtcNow); Trial.EnsureStarted(DatabaseManager.Instance, DateTime.UtcNow); }
            catch (Exception) { }
            RefreshBeta();
            _betaTimer = new System.Windows.Forms.Timer();
            // The beta and trial states are recomputed hourly, so a day boundary is noticed within
            // an hour while the app stays open.
            _betaTimer.Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds;
            _betaTimer.Tick += (_, _) => RefreshBeta();
            _betaTimer.Start();
            // Fire-and-forget: the update check runs in the background and reports back through
            // RefreshBeta.
            _ = CheckForUpdateAsync();
        }

        // Asks the site, saves the answer, and - when it changed something that only a running
        // service can act on - tells the service.
        private async Task CheckForUpdateAsync()
        {
            UpdateInfo? info = await UpdateCheck.CheckAsync(
                typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0, 0));
            // No answer (offline or failed) leaves the saved verdict and _update as they were.
            if (info == null || IsDisposed) return;

            DatabaseManager database = DatabaseManager.Instance;
            try
            {
                // Read before Record overwrites the saved answer, so the comparison below is old
                // verdict against new.
                bool wasTooOld = UpdateCheck.IsTooOld(database, BetaExpiry.Version);
                UpdateCheck.Record(database, info, BetaExpiry.Version, DateTime.UtcNow);
                // A barrier the service decides on needs telling when it comes or goes, and while it stands.
                if (wasTooOld != (info.Verdict == UpdateVerdict.TooOld) || info.Verdict == UpdateVerdict.TooOld)
                {
                    // Without a connected service, the reload is postponed and
                    // PassBetaAnswerToService sends it on the next connection.
                    if (ServiceMode && _service != null) await _service.SendAsync("reload");
                    else _serviceNeedsBetaReload = true;
                }
            }
            catch (Exception) { }
            _update = info;
            RefreshBeta();
        }

        // The first message to the service after it connects - the installed service loads its rules at start, so
        // anything the page found before the connection needs repeating once.
        private void PassBetaAnswerToService()
        {
            // A stopped build also reloads on connect, so a service that started before the stop
            // was known learns of it.
            if ((_serviceNeedsBetaReload || _stopped) && _service != null)
            {
                _serviceNeedsBetaReload = false;
                _ = _service.SendAsync("reload");
            }
        }

        private void RefreshBeta()
        {
            if (IsDisposed) return;
            DatabaseManager database = DatabaseManager.Instance;
            try
            {
                _beta = BetaExpiry.Current(database, DateTime.UtcNow);
                _tooOld = UpdateCheck.IsTooOld(database, BetaExpiry.Version);
                _pro = Trial.Current(database, DateTime.UtcNow);
            }
            catch (Exception) { return; }

            // An ended beta takes precedence over an out-of-date build for the title and
            // stop-screen text.
            bool beta = _beta.State == BetaState.Ended;
            Text = DisplayName + (beta ? " (Beta Ended)" : _tooOld ? " (Out of Date)" : ReleaseInfo.TitleSuffix);

            bool shouldStop = beta || _tooOld;
            // Acts only on a change of state, so the hourly tick doesn't rebuild the stop screen
            // or stop the monitor again.
            if (shouldStop != _stopped)
            {
                _stopped = shouldStop;
                if (shouldStop) StopForBeta(); else HideStopScreen();
                UpdateMonitoringMenuText();
                UpdateStatusBar();
            }

            // A copy that has stopped taking copies keeps recording - say so on the home screen.
            _home.SetMonitoringOnly(!_pro.TakingCopies);

            // Only one notice shows at a time: beta ending, then trial ending, then a new version,
            // in that order.
            var notice = Notice();
            _home.ShowNotice(notice.Text, notice.Action, notice.Label, notice.Kind);

            ShowDailyBetaBalloon();
            ShowDailyTrialBalloon();
        }

        private (string? Text, bool Action, string Label, string Kind) Notice()
        {
            if (_stopped) return (null, false, "", "");
            if (_beta.State == BetaState.Ending)
                return ((_beta.DaysLeft == 1 ? "1 day" : _beta.DaysLeft + " days") + " left in your QuaveNexAI beta (it ends " + EndText() + "). Install the latest from www.product-site.example to carry on.", true, "Download", "download");
            // A Pro trial in its last days.
            if (_pro.State == ProState.TrialEnding)
                return ((_pro.DaysLeft == 1 ? "1 day" : _pro.DaysLeft + " days") + " left in your QuaveNexAI Pro trial (it ends " + TrialEndText() + "). After that, the log and alerts go on, but new changes aren't protected.", true, "Get Pro ($19)", "pro");
            if (_update != null && _update.Verdict == UpdateVerdict.NewerAvailable)
                return ("A new version of QuaveNexAI is available (v" + _update.LatestVersion + ")" + (_update.Notes != null ? ": " + _update.Notes : ".") , false, "Download", "download");
            return (null, false, "", "");
        }

        // A Pro trial's end as the balloons and the home strip say it: "Wed 29 Jul".
        private string TrialEndText()
        {
            // A missing end date reads as "soon", not as a date.
            DateTime ends = _pro.TrialEndsUtc ?? DateTime.MaxValue;
            return ends == DateTime.MaxValue ? "soon" : ends.ToLocalTime().ToString("ddd d MMM", CultureInfo.GetCultureInfo("en-US"));
        }

        // Once a day while the trial is ending or has ended, unless the stop screen is up.
        private void ShowDailyTrialBalloon()
        {
            if (_stopped || _pro.State is not (ProState.TrialEnding or ProState.MonitoringOnly)) return;
            // Keyed per Windows user, so each user sharing the database gets their own daily
            // balloon.
            string key = "TrialBalloonShownOn:" + Environment.UserName;
            // A local calendar day in invariant format, so the saved value compares as a plain
            // string.
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                // The date is saved before the balloon shows; if saving fails, no balloon is
                // shown, so an unwritable database can't cause a balloon on every tick.
                if (DatabaseManager.Instance.GetSetting(key) == today) return;
                DatabaseManager.Instance.SetSetting(key, today);
            }
            catch (Exception) { return; }

            // Here "stopped" means the trial has ended, not that recording stopped.
            bool stopped = _pro.State == ProState.MonitoringOnly;
            _trayIcon!.BalloonTipTitle = stopped ? "Monitoring only: new changes aren't protected" : "Your QuaveNexAI Pro trial is ending";
            _trayIcon.BalloonTipText = stopped
                ? "Your trial has ended. The log and alerts go on; get Pro ($19, one-time) to protect new changes again."
                : "It ends " + TrialEndText() + ". After that, new changes aren't protected. Pro is $19, one-time.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            ShowTrayBalloon(10000);
        }

        private void OpenPro()
        {
            try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "The page didn't open: " + ex.Message + "\n\nIt's at " + BuyUrl, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private string EndText()
        {
            DateTime ends = _beta.EndsUtc ?? DateTime.MaxValue;
            return ends == DateTime.MaxValue ? "soon" : ends.ToLocalTime().ToString("ddd d MMM", CultureInfo.GetCultureInfo("en-US"));
        }

        // The interactive side's daily reminder: a balloon while the beta is nearing its end, once more
        // when it has ended.
        private void ShowDailyBetaBalloon()
        {
            // Runs while the beta is ending or the build is stopped; the stop can come from either
            // an ended beta or an out-of-date build.
            if (!_stopped && _beta.State != BetaState.Ending) return;
            string key = "BetaBalloonShownOn:" + Environment.UserName;
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                if (DatabaseManager.Instance.GetSetting(key) == today) return;
                DatabaseManager.Instance.SetSetting(key, today);
            }
            catch (Exception) { return; }

            _trayIcon!.BalloonTipTitle = _stopped ? "QuaveNexAI has stopped recording" : "Your QuaveNexAI beta is ending";
            _trayIcon.BalloonTipText = _stopped
                ? "Install the latest from www.product-site.example to carry on. Your log and copies are safe."
                : "It ends " + EndText() + ". Install the latest from www.product-site.example to carry on.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            ShowTrayBalloon(10000);
        }

        private void StopForBeta()
        {
            // In service mode the monitor is the service's to stop.
            if (!ServiceMode && _monitor.IsRunning)
            {
                _monitor.Stop();
                LogQuaveNexEvent("Recording Stopped", "This beta build has ended, or a newer version is required. Undo and File History still work.");
            }
            ShowStopScreen();
        }

        private void ShowStopScreen()
        {
            if (_stopScreen == null)
            {
                _stopScreen = BuildStopScreen();
                // Built once and kept; later stops only reshow it.
                Controls.Add(_stopScreen);
            }
            UpdateStopScreenText();
            // Menus and nav are hidden so the stop screen can't be bypassed through them.
            foreach (Control chrome in new Control?[] { MainMenuStrip, _commandBar, _nav })
                if (chrome != null) chrome.Visible = false;
            _stopScreen.Visible = true;
            _stopScreen.BringToFront();
        }

        private void HideStopScreen()
        {
            if (_stopScreen == null) return;
            _stopScreen.Visible = false;
            foreach (Control chrome in new Control?[] { MainMenuStrip, _commandBar, _nav })
                if (chrome != null) chrome.Visible = true;
            // The shell layout is redone after the menus and nav come back, since their visibility
            // changed the layout.
            ArrangeShell();
        }

        private BetaStopScreen BuildStopScreen()
        {
            BetaStopScreen screen = new BetaStopScreen();
            screen.DownloadRequested += OpenDownload;
            // Undo goes through Sessions, which reads the database itself and needs no monitoring.
            screen.UndoRequested += () => ShowSessions();
            screen.FileHistoryRequested += PickFileHistory;
            return screen;
        }

        private void UpdateStopScreenText()
        {
            // Does nothing until the screen has been built.
            if (_stopScreen is not BetaStopScreen screen) return;
            bool beta = _beta.State == BetaState.Ended;
            screen.Show(
                beta ? "Your QuaveNexAI beta has ended" : "This version of QuaveNexAI is out of date",
                (beta ? "This beta build ended on " + EndText() + ", so QuaveNexAI has stopped recording changes and keeping copies. "
                      : "A newer version is required (v" + (_update?.MinimumVersion ?? "newer") + " or later), so QuaveNexAI has stopped recording changes and keeping copies. ")
                + "Your log and copies are safe: install the latest to carry on, or put files back from here.");
        }

        private void OpenDownload()
        {
            // The download link comes from the update answer; anything that isn't an absolute http
            // or https URL falls back to the site.
            string url = _update?.DownloadUrl ?? SiteUrl;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                url = SiteUrl;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "The download didn't open: " + ex.Message + "\n\nIt's at " + SiteUrl, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        // File History for any file, from the stop screen.
        private void PickFileHistory()
        {
            using OpenFileDialog dialog = new OpenFileDialog { Title = "File History: choose a file", CheckFileExists = false, ValidateNames = false };
            if (dialog.ShowDialog(this) == DialogResult.OK) ShowFileHistory(dialog.FileName);
        }

        // While stopped, monitoring can't resume - say plainly why.
        private bool RefuseResumeWhenStopped()
        {
            if (!_stopped) return false;
            MessageBox.Show(this,
                (_beta.State == BetaState.Ended ? "This beta build has ended" : "This version is out of date")
                + ", so QuaveNexAI can't record. Install the latest from www.product-site.example to carry on; your log and copies are safe.",
                DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        internal static string BetaDiagnostics()
        {
            DatabaseManager database = DatabaseManager.Instance;
            var us = CultureInfo.GetCultureInfo("en-US");
            BetaStatus beta = BetaExpiry.Current(database, DateTime.UtcNow);
            var lines = new List<string>();
            ProStatus pro = Trial.Current(database, DateTime.UtcNow);
            lines.Add(pro.State switch
            {
                ProState.Licensed => "QuaveNexAI Pro " + pro.License!.Major + ".x: licensed to " + pro.License.Name + " (" + pro.License.Email + "), issued " + pro.License.IssuedUtc.ToString("d MMM yyyy", us),
                ProState.MonitoringOnly => "Pro trial: ended " + pro.TrialEndsUtc!.Value.ToLocalTime().ToString("d MMM yyyy", us) + " (Monitoring only: no new copies)",
                _ => "Pro trial: " + pro.DaysLeft + " day" + (pro.DaysLeft == 1 ? "" : "s") + " left, ends " + pro.TrialEndsUtc!.Value.ToLocalTime().ToString("d MMM yyyy", us),
            });
            if (beta.State != BetaState.NotBeta)
            {
                // In every state except NotApplicable, this assumes start and end dates are set.
                lines.Add("Beta: first used " + beta.StartedUtc!.Value.ToLocalTime().ToString("d MMM yyyy", us) + ", "
                    + "ends " + beta.EndsUtc!.Value.ToLocalTime().ToString("d MMM yyyy h:mm tt", us) + " (" + beta.State + ")");
                if (BetaExpiry.BuildDateUtc is DateTime built)
                    lines.Add("Build made: " + built.ToLocalTime().ToString("d MMM yyyy h:mm tt", us) + " (a beta ends at most " + 90 + " days later)");
            }
            lines.Add("Update check: " + (UpdateCheck.LastCheckedUtc(database) is DateTime c ? "last answered " + c.ToLocalTime().ToString("d MMM yyyy h:mm tt", us) : "no answer yet")
                + (UpdateCheck.IsTooOld(database, BetaExpiry.Version) ? " - this version is too old" : ""));
            // CRLF line endings, so the text pastes correctly on Windows.
            return string.Join("\r\n", lines);
        }
    }
}
