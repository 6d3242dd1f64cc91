using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Hooks;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;

namespace QuaveNex;

public partial class MainForm : Form
{
    /// <summary>Warns once per failure when a monitored folder couldn't start watching in the service. The folder counts and the status bar are refreshed with it.</summary>
    private void ShowNewServiceFolderFailures()
    {
        // Nothing shows until the window has been shown, and only when the service's latest status
        // lists at least one failure.
        if (!_formShown || _service?.Latest is not { FolderStartFailures: { Count: > 0 } failures }) return;
        // The key joins path, exception type and message, so the same failure is warned about once
        // per run, while a new message for the same folder warns again. HashSet.Add returns false
        // for a key already shown, which filters it out here.
        List<FolderStartFailure> shown = [.. failures.Where(f => _shownFolderFailures.Add($"{f.Path}|{f.ExceptionType}|{f.Message}"))];
        // Every failure in the list was warned about before, so the counts and the status bar are
        // left as they are.
        if (shown.Count == 0) return;
        RefreshMonitoredFolderCounts();
        UpdateStatusBar();
        ShowFolderStartFailures(shown);
    }

    private string PipelineStatusText()
    {
        if (!ServiceMode)
        {
            MonitoringPipelineStatistics s = _monitoringPipeline.GetStatistics();
            return $"Queue {s.Queued:N0}   Written {s.Written:N0}   Dropped {s.Dropped:N0}";
        }
        // In service mode the numbers come from the service's last status, so when it stops
        // answering no stale counts are shown.
        if (!_service!.Reachable) return "Monitor service not responding";
        ServiceStatus status = _service.Latest;
        return $"Queue {status.Queued:N0}   Written {status.Written:N0}   Dropped {status.Dropped:N0}";
    }

    /// <summary>A brand-new install has nothing to monitor. Offers the setup screen once, on the first run, after the window is up (it's a modal dialog).</summary>
    private void OfferSetupIfFirstRun()
    {
        // Setup is a modal dialog, so it waits until the window is visible and not minimized; a
        // later call makes the offer again.
        if (!Visible || WindowState == FormWindowState.Minimized) return;
        try
        {
            DatabaseManager db = DatabaseManager.Instance;
            if (db.GetSetupDone())
            {
                OfferTourIfNew();
                return;
            }
            // Folders the system added on its own don't count, so a new install that has only
            // those still gets setup.
            if (db.GetMonitoredFolders().Any(f => !f.IsSystemAutoAdded))
            {
                db.SetSetupDone();   // An install from before setup existed; don't ask them again.
                OfferTourIfNew();
                return;
            }
        }
        catch (Exception) { return; }
        // BeginInvoke lets the current message finish before the modal setup dialog opens.
        BeginInvoke(RunSetup);
    }

    private void RunSetup()
    {
        bool finished;
        using (SetupForm setup = new SetupForm(ApplySetup, ServiceMode))
        {
            setup.ShowDialog(this);
            finished = setup.Finished;
        }
        // Setup is marked done even when it was cancelled, so it is never offered a second time. A
        // failed write is ignored, which means it may be offered again on a later run.
        try { DatabaseManager.Instance.SetSetupDone(); } catch (Exception) { }
        ShowPage(HomePage);
        _home!.Reload();
        // The tour follows only a setup that was finished, not one that was cancelled.
        if (finished) OfferTourIfNew();
    }

    /// <summary>Applies what setup chose: adds the folder to monitor, turns on its undo, and connects the agent plugins. It returns the problems, if any.</summary>
    private IReadOnlyList<string> ApplySetup(SetupChoices choices)
    {
        List<string> messages = [];
        DatabaseManager db = DatabaseManager.Instance;
        try
        {
            // The match ignores case, so a path that differs only in case reuses the existing
            // folder rather than adding a second one.
            MonitoredFolder? folder = db.GetMonitoredFolders().FirstOrDefault(f => f.Path.Equals(choices.Folder, StringComparison.OrdinalIgnoreCase));
            if (folder == null) folder = db.AddMonitoredFolder(choices.Folder, true);
            else if (!folder.IsEnabled) db.SetMonitoredFolderEnabled(folder.Id, true);
            if (choices.UndoOn && !folder.Snapshots)
            {
                db.SetMonitoredFolderSnapshots(folder.Id, true);
                LogQuaveNexEvent("Snapshots Turned On", folder.Path + " (User: " + Environment.UserName + ")");
            }
        }
        catch (Exception e) { messages.Add("The folder couldn't be added (" + e.Message + ")."); }

        // Each agent is installed in its own try, so one failure doesn't stop the rest, and every
        // failure lands in the list returned to setup.
        AgentHookInstaller hooks = new AgentHookInstaller(null, null);
        foreach (HookAgent agent in choices.Hooks)
        {
            try { hooks.Install(agent); }
            catch (Exception e) { messages.Add(HookInput.AgentName(agent) + " couldn't be connected (" + e.Message + ")."); }
        }
        if (choices.Mcp)
        {
            try { new McpInstaller(null, null).Install(); }
            catch (Exception e) { messages.Add("Claude Desktop couldn't be connected (" + e.Message + ")."); }
        }

        LogQuaveNexEvent("Setup Finished", choices.Folder + "; undo " + (choices.UndoOn ? "on" : "off") + " (User: " + Environment.UserName + ")");
        // In service mode the service does the watching, so it is sent the new settings; otherwise
        // monitoring starts in this process.
        if (ServiceMode) _ = ApplySettingsToServiceAsync(false);
        else StartMonitoring(false, "Monitoring Resumed");
        MarkDirty();
        RefreshIfDirty();
        return messages;
    }

    /// <summary>Looks every 15 seconds for a folder where agents are changing files without undo protection. Only in service mode, where the changes are recorded without this window open.</summary>
    private void CheckSnapshotPrompt()
    {
        DateTime now = DateTime.UtcNow;
        // At most one check runs at a time, no more than once per interval, and only after the
        // monitoring mode has been decided.
        if (!ServiceMode || _snapshotPromptCheckRunning || now < _nextSnapshotPromptCheckUtc || !_monitoringModeDecided) return;
        // The next check time is set before the work starts, so a check that fails still waits a
        // full interval.
        _nextSnapshotPromptCheckUtc = now + SnapshotPromptCheckInterval;
        _snapshotPromptCheckRunning = true;
        // The worker gets a copy of the sessions already asked about, so it never reads the list
        // while the UI thread adds to it.
        IReadOnlySet<long> asked = _snapshotPromptedSessions.ToHashSet();
        // SQLite on a worker; the balloon answers on the UI thread.
        Task.Run(() => SnapshotPromptFinder.Find(DatabaseManager.Instance, asked, DateTime.UtcNow)).ContinueWith(t =>
        {
            // A form disposed while the query ran can't take a BeginInvoke, so the result is
            // dropped.
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                // The running flag is cleared on the UI thread in every case, even on a fault, so
                // checks don't stop for good.
                _snapshotPromptCheckRunning = false;
                if (t.IsFaulted || t.Result is not { } prompt) return;
                // The session is recorded before the balloon shows, so the same session is never
                // asked about twice in this run.
                _snapshotPromptedSessions.Add(prompt.SessionId);
                ShowSnapshotPromptBalloon(prompt);
            }));
        }, TaskScheduler.Default);
    }

    private void ShowSnapshotPromptBalloon(SnapshotPrompt prompt)
    {
        _trayIcon!.BalloonTipTitle = "Turn on undo for this folder?";
        _trayIcon.BalloonTipText = prompt.Agent + " just changed " + prompt.Files.ToString("N0") + " file" + (prompt.Files == 1 ? "" : "s")
            + " in " + prompt.Folder.Path + ", where snapshots are off.\nClick to turn on undo for this folder.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        // Only one balloon target is kept at a time; the other targets are cleared, so a click on
        // this balloon opens the snapshot prompt.
        _balloonSessionId = null;
        _balloonRecord = null;
        _balloonSnapshotPrompt = prompt;
        _balloonBurst = null;
        ShowTrayBalloon(10000);
    }

    private void TurnOnUndo(MonitoredFolder folder)
    {
        DatabaseManager.Instance.SetMonitoredFolderSnapshots(folder.Id, true);
        LogQuaveNexEvent("Snapshots Turned On", folder.Path + " (User: " + Environment.UserName + ")");
        if (ServiceMode) _ = ApplySettingsToServiceAsync(false);
        _trayIcon!.BalloonTipTitle = "Undo is on";
        _trayIcon.BalloonTipText = "QuaveNexAI is copying the files in " + folder.Path + " now. Agent sessions there from now on can be undone.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        _balloonBurst = null;
        _balloonSessionId = null;
        _balloonRecord = null;
        _balloonSnapshotPrompt = null;
        ShowTrayBalloon(6000);
        if (_sessionsForm is { IsDisposed: false }) _sessionsForm.UndoTurnedOn();
    }

    private void AnswerSnapshotPrompt(SnapshotPrompt prompt)
    {
        _balloonSnapshotPrompt = null;   // The balloon's gone; clicking it again must not answer twice.
        using (SnapshotPromptForm dialog = new SnapshotPromptForm(prompt.Agent, prompt.Files, prompt.Folder.Path))
        {
            dialog.ShowDialog(this);
            switch (dialog.Answer)
            {
                case SnapshotPromptForm.Choice.TurnOn: TurnOnUndo(prompt.Folder); break;
                // "Don't ask" is stored for the folder, so it lasts across runs; closing the
                // dialog any other way changes nothing.
                case SnapshotPromptForm.Choice.DontAsk: DatabaseManager.Instance.SetMonitoredFolderSnapshotPrompt(prompt.Folder.Id, true); break;
            }
        }
    }

    /// <summary>The steps of the guided tour, in order.</summary>
    private List<TourStep> BuildTourSteps() => [
        RailStep(HomePage, "Home",
            "What your AI agents did, newest first: one card per session, with the agent, when, what changed and where. Today's and yesterday's sessions are here; a burst of changes (hundreds of files at once) shows on top in amber.\n\nQuaveNexAI records this for every folder you watch, whichever AI did it: Claude, Codex, Cursor, Copilot, or one of your own."),
        new()
        {
            Title = "Review and Undo",
            Body = "**Review** opens the session: every file it touched, with **Compare** to see a file before and after.\n\n**Undo** puts the whole session back. You see every file first and can untick what you want to keep; files the agent created go to the Recycle Bin. Changed your mind? **Undo This Undo** brings the agent's version back.\n\nUndo works for folders with undo turned on, from the moment it was turned on.",
            Target = () => _home!.Visible ? _home.TourCard() : null,
            PreferredSide = TourSide.Below,
        },
        RailStep(ActivityPage, "Activity",
            "Every change in your watched folders, as it happens: which file, what happened, and the program and AI agent behind it. Filter it, find in it, tick rows to copy or export them.\n\nAnything that shows rows, a filter or a click on an alert, opens it here."),
        RailStep(SessionsItem, "Agent Sessions",
            "Every session of every agent, not just today's: when it ran, where, what it changed, and whether it was undone. Add a note to remember why. Also **Ctrl+J**."),
        RailStep(SettingsItem, "Settings",
            "The folders to watch, and undo for each (**General**, the Snapshots column). How long copies are kept and how much room they take (**Snapshots**).\n\n**Agents** connects Claude Code and Codex, so undo is exact to the moment before they edited, and Claude Desktop, so it can answer \"what did the agent change?\". **Appearance** is here too: Match Windows, Light or Dark."),
        new TourStep
        {
            Title = "It keeps watching",
            Body = "Closing the window leaves QuaveNexAI in the tray, still recording. It tells you when an agent finishes, and warns you once when something changes hundreds of files in seconds.\n\nNothing leaves your PC. **Help > Take the Tour** shows this again; **Help > Send Feedback** reaches us.",
            Target = () => _home!.Visible ? _home : null,
            ShowSpotlight = false,
        },
    ];

    /// <summary>A tour step for a page: the spotlight sits on that page's own rail row, and the text card's stem points straight at it.</summary>
    private TourStep RailStep(string key, string title, string body) => new()
    {
        Title = title,
        Body = body,
        PreferredSide = TourSide.Right,
        Target = () => _nav,
        TargetBounds = rail => rail is NavRail nav && nav.TryGetRowBounds(key, out Rectangle bounds) ? bounds : null,
        PlacementAnchor = () =>
        {
            NavRail? nav = _nav;
            // Returns null whenever the rail can't be measured on screen, such as before its
            // handle exists or while it is hidden.
            if (nav == null || nav.IsDisposed || !nav.IsHandleCreated || !nav.Visible || !nav.TryGetRowBounds(key, out Rectangle local)) return null;
            Rectangle screenRow = nav.RectangleToScreen(local);
            Rectangle screenRail = nav.RectangleToScreen(nav.ClientRectangle);
            // Spans the full width of the rail at the row's height, so the card lines up with the
            // rail's edge and not with the row's text.
            return new Rectangle(screenRail.Left, screenRow.Top, screenRail.Width, screenRow.Height);
        },
    };

    private void StartTour()
    {
        // Any tour already open is closed first, so only one overlay exists at a time.
        _tour?.Close();
        if (WindowState == FormWindowState.Minimized || !Visible) RestoreFromTray();
        ShowPage(HomePage);
        TourOverlay overlay = new TourOverlay(this, Theme.Current, BuildTourSteps(), () => { _tour = null; _home!.EndTour(); });
        _tour = overlay;
        if (overlay.Start())
        {
            // The tour counts as seen once it has started, not when it is finished; a failed write
            // means it can be offered again.
            try { DatabaseManager.Instance.SetTourSeenVersion(TourVersion); }
            catch (Exception) { }
        }
        else
        {
            // The overlay couldn't start, so the state is reset here, since its close callback
            // won't run.
            _tour = null;
            _home!.EndTour();
        }
    }

    /// <summary>Offers the tour once to a user who hasn't seen it yet. Runs after setup so the two never stack.</summary>
    private void OfferTourIfNew()
    {
        if (!Visible || WindowState == FormWindowState.Minimized || _tour != null) return;
        try { if (DatabaseManager.Instance.GetTourSeenVersion() >= TourVersion) return; }
        catch (Exception) { return; }
        // The conditions are checked again when the queued call runs, because the window may have
        // hidden, or a tour may have started, in the meantime.
        BeginInvoke(() => { if (!IsDisposed && Visible && _tour == null) StartTour(); });
    }

    /// <summary>Adds the tray icon. It stays for the whole run: closing the window leaves the app here, where the monitoring and the alerts keep working.</summary>
    private void CreateTrayIcon()
    {
        _trayIcon = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Shield,
            Text = "QuaveNexAI - watching your files",
            ContextMenuStrip = _trayMenu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayIcon.BalloonTipClicked += TrayIcon_BalloonTipClicked;
        // A balloon that appears proves balloons work on this machine, and it resets the miss
        // count and stops the running clock.
        _trayIcon.BalloonTipShown += (_, _) => { _balloonsWork = true; _missedBalloons = 0; _balloonAskedUtc = null; };
    }

    // Windows can drop a balloon silently when the tray icon has gone stale, for instance after its taskbar was recreated.
    // So every balloon is watched: the BalloonTipShown event marks that balloons work, each balloon starts a clock of BalloonExpectedWithin, and a clock still running when it times out counts as a miss. Three misses in a row, where balloons worked before, remake the icon. If balloons never reach BalloonTipShown at all, the check stays off, so a machine with notifications turned off isn't fiddled with.

    /// <summary>Shows a tray balloon and watches for it failing to appear. Use this for every balloon, so the detection runs everywhere.</summary>
    private void ShowTrayBalloon(int timeoutMilliseconds)
    {
        // The new balloon replaces any balloon whose clock is still running, which is a failure of that one and not of the icon.
        if (_balloonAskedUtc != null) NoteMissedBalloon();
        _balloonAskedUtc = DateTime.UtcNow;
        _trayIcon!.ShowBalloonTip(timeoutMilliseconds);
        // The timer is created once and then restarted, so only the latest balloon's clock runs.
        _balloonCheck ??= CreateBalloonCheck();
        _balloonCheck.Stop();
        _balloonCheck.Start();
    }

    private System.Windows.Forms.Timer CreateBalloonCheck()
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = (int)BalloonExpectedWithin.TotalMilliseconds };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A null time here means BalloonTipShown cleared it, so the balloon appeared.
            if (_balloonAskedUtc == null) return;        // Appeared: no clock left running.
            _balloonAskedUtc = null;
            NoteMissedBalloon();
        };
        return timer;
    }

    private void NoteMissedBalloon()
    {
        // Misses count only after a balloon has appeared at least once; three misses in a row
        // remake the icon, and the count starts again.
        if (!_balloonsWork || ++_missedBalloons < MissedBalloonsBeforeRemake) return;
        _missedBalloons = 0;
        RemakeTrayIcon();
    }

    /// <summary>Three tray alerts in a row never showed, though balloons had worked before, so the icon has stopped passing them to the taskbar. The icon is disposed and made again, keeping the pending balloon's title, text and icon.</summary>
    private void RemakeTrayIcon()
    {
        // The new icon starts empty, so the pending balloon's title, text and icon are copied over
        // to it.
        string? title = _trayIcon!.BalloonTipTitle;
        string? text = _trayIcon.BalloonTipText;
        ToolTipIcon icon = _trayIcon.BalloonTipIcon;
        // The old icon is hidden before it is disposed, so a stale icon isn't left behind in the
        // tray.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        CreateTrayIcon();
        _trayIcon.BalloonTipTitle = title;
        _trayIcon.BalloonTipText = text;
        _trayIcon.BalloonTipIcon = icon;
        LogQuaveNexEvent("Tray Icon Remade", "Three tray alerts in a row didn't appear; the tray icon was made again so they reach the screen.");
    }

    /// <summary>One entry in the View menu that picks which agent's sessions to show. Carries a small swatch of that agent's colour when it has one.</summary>
    private ToolStripMenuItem AgentFilterItem(string text, string? value, string? agent = null)
    {
        ToolStripMenuItem item = new(text, null, (_, _) => SetAgentFilter(value)) { Checked = _agentFilter == value };
        if (agent is not null && AgentColors.For(agent, false) is { } tone) item.Image = AgentSwatch(tone);
        return item;
    }

    /// <summary>Shows a wait cursor (the hourglass) over the window for a long operation.</summary>
    private sealed class WaitCursorScope : IDisposable
    {
        private readonly Form _form;

        public WaitCursorScope(Form form)
        {
            _form = form;
            form.UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            _form.UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>Native calls for the drawing tricks .NET's own controls don't expose. WM_SETREDRAW stops a control repainting while its contents and size change.</summary>
    private static class NativeMethods
    {
        private const int WmSetRedraw = 0x000B;

        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void SetRedraw(Control control, bool enabled)
        {
            // There is no window to send the message to before the handle exists; calling Handle
            // here would create one.
            if (!control.IsHandleCreated) return;
            SendMessage(control.Handle, WmSetRedraw, enabled ? (IntPtr)1 : IntPtr.Zero, IntPtr.Zero);
        }
    }
}
