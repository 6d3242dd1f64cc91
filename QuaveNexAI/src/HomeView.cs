/*
 * Shows what AI agents recently did to watched files, as a stack of cards under a header with a
 * status line. Reload reads sessions, bursts, folders, the last copy time and today's other-change
 * count on a worker thread, then hands them to Show on the UI thread. Show builds a signature of
 * that data and rebuilds the cards only when it differs from the one already shown. While the view
 * is visible, a three-second timer polls a database change watcher and the local date, and
 * refreshes the status line. That line combines the monitor state the host pushes in with the
 * folder data. Buttons and links only raise events for the host to handle. During a tour, a sample
 * card may be inserted, and data that arrives meanwhile is held until EndTour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex;

internal sealed class HomeView : UserControl
{
    // Mono's WinForms has no per-monitor DPI; see MonoDpi.
    private new int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);

    /// <summary>How many cards are stacked at most.</summary>
    private const int MaxCards = 30;

    /// <summary>How many sessions are shown when today and yesterday are quiet.</summary>
    private const int LatestWhenQuiet = 5;

    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly LinkLabel _links;
    private readonly StatusLine _status;
    private readonly StatusLine _notice;
    /// <summary>
    /// Defaults to Starting, the enum's first member, so the status line reads "Starting..." until
    /// the host calls SetMonitorState.
    /// </summary>
    private MonitorState _monitor;
    /// <summary>
    /// Null until the first load succeeds; ShowStatus treats null as still starting when the
    /// monitor state falls to its default branch.
    /// </summary>
    private HomeData? _data;
    private readonly FlowLayoutPanel _cards;

    /// <summary>
    /// Carries the session id; the undo event below also carries a flag that is true only for the
    /// "Undo This Undo" button.
    /// </summary>
    public event Action<long>? ReviewRequested;
    public event Action<long, bool>? UndoRequested;
    public event Action<MonitoredFolder>? TurnOnUndoRequested;
    public event Action<BurstRecord>? BurstFilesRequested;
    public event Action? AllSessionsRequested;
    public event Action? SettingsRequested;
    public event Action? StartServiceRequested;
    public event Action? ResumeRequested;
    public event Action? SetupRequested;
    public event Action? ProRequested;
    public event Action? OtherChangesRequested;
    public event Action? DownloadRequested;

    private readonly System.Windows.Forms.Timer _timer;
    private DatabaseChangeWatcher? _changeWatcher;
    /// <summary>
    /// Set before the worker starts and cleared once its result arrives, so overlapping loads never
    /// run; a Reload made while one is running is dropped, not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Signature of the data the cards show now; an empty value makes the next Show rebuild even
    /// when the data is the same.
    /// </summary>
    private string _shown = "";
    /// <summary>
    /// Local day of the last rebuild; RefreshIfChanged reloads when the date moves past it, so
    /// "Today" and "Yesterday" labels roll over.
    /// </summary>
    private DateTime _shownDay;
    /// <summary>
    /// Non-null only while the tour's sample card is in the card list.
    /// </summary>
    private Card? _tourSample;
    /// <summary>
    /// The newest data that arrived during the tour, shown by EndTour.
    /// </summary>
    private HomeData? _deferred;
    private bool _monitoringOnly;

    public HomeView()
    {
        // Starting at today keeps the day check in RefreshIfChanged from forcing a reload on the
        // first tick just because the field is unset.
        _shownDay = DateTime.Now.Date;

        Dock = DockStyle.Fill;
        Padding = new Padding(24, 18, 12, 0);

        _title = new Label
        {
            Text = "What your AI agents did",
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 15f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4),
        };
        _subtitle = new Label
        {
            AutoSize = true,
            ForeColor = Theme.Current.TextMuted,
            Margin = new Padding(2, 0, 0, 8),
        };
        _status = new StatusLine { Margin = new Padding(0, 0, 0, 8) };
        // The action strings here match the ones ShowStatus attaches to its links; a link with no
        // data or an unknown string does nothing.
        _status.LinkClicked += (_, e) =>
        {
            switch (e.Link?.LinkData as string)
            {
                case "service":
                    StartServiceRequested?.Invoke();
                    break;
                case "resume":
                    ResumeRequested?.Invoke();
                    break;
                case "setup":
                    SetupRequested?.Invoke();
                    break;
                case "settings":
                    SettingsRequested?.Invoke();
                    break;
                case "pro":
                    ProRequested?.Invoke();
                    break;
            }
        };
        _notice = new StatusLine { Margin = new Padding(0, 0, 0, 8), Visible = false };
        // Only "download" and "pro" are handled, so another action passed to ShowNotice gives a
        // link that does nothing.
        _notice.LinkClicked += (_, e) =>
        {
            if (e.Link?.LinkData as string == "download")
                DownloadRequested?.Invoke();
            else if (e.Link?.LinkData as string == "pro")
                ProRequested?.Invoke();
        };
        _links = new LinkLabel { AutoSize = true, Margin = new Padding(2, 0, 0, 14) };
        _links.LinkClicked += (_, e) =>
        {
            switch (e.Link?.LinkData as string)
            {
                case "settings":
                    SettingsRequested?.Invoke();
                    break;
                case "sessions":
                    AllSessionsRequested?.Invoke();
                    break;
            }
        };

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        header.Controls.AddRange([_title, _subtitle, _notice, _status, _links]);

        _cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(0, 0, 0, 16),
        };
        _cards.ClientSizeChanged += (_, _) => SizeCards();
        // The Fill panel is added before the Top-docked header so the header is docked first and
        // the cards take only the space below it.
        Controls.Add(_cards);
        Controls.Add(header);

        _timer = new System.Windows.Forms.Timer { Interval = 3000 }; // also follows the monitor
        // The status line is refreshed on every tick as well, so the "last copy … ago" text keeps
        // ageing without a database change.
        _timer.Tick += (_, _) => { RefreshIfChanged(); ShowStatus(); };
        VisibleChanged += (_, _) =>
        {
            // Polling runs only while the view is visible; becoming visible reloads at once
            // instead of waiting for a tick.
            _timer.Enabled = Visible;
            if (Visible) Reload();
        };
        ThemeManager.ThemeChanged += Repaint;
        Disposed += (_, _) =>
        {
            // The theme event is static, so the handler is removed here so that a disposed view is
            // not reloaded on a later theme change.
            ThemeManager.ThemeChanged -= Repaint;
            _timer.Dispose();
            _changeWatcher?.Dispose();
        };
    }

    /// <summary>
    /// Clearing the signature forces a full rebuild, so controls that take their colours when made,
    /// such as the other-changes line, are made again in the new theme.
    /// </summary>
    private void Repaint()
    {
        _shown = "";
        Reload();
    }

    private void RefreshIfChanged()
    {
        try
        {
            // Made lazily, and made again after a SQLite error has discarded it.
            _changeWatcher ??= DatabaseManager.Instance.CreateChangeWatcher();
            // Reloads when the database reports a change, or when local midnight has passed since
            // the last rebuild.
            if (_changeWatcher.HasChanged() || DateTime.Now.Date != _shownDay)
                Reload();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // The error is swallowed; dropping the watcher makes the next tick try a fresh one.
            _changeWatcher?.Dispose();
            _changeWatcher = null;
        }
    }

    /// <summary>Reads what the agents did on a worker thread.</summary>
    public void Reload()
    {
        // A call made while a load is running, or after disposal, returns without reading
        // anything.
        if (_loading || IsDisposed) return;
        _loading = true;
        // Local midnight at the start of yesterday, as UTC; at 10:00 local on the 5th it is 00:00
        // local on the 4th.
        var since = DateTime.Now.Date.AddDays(-1).ToUniversalTime(); // today and yesterday
        Task.Run(() =>
        {
            var db = DatabaseManager.Instance;
            // The cap of MaxCards is applied before the recency filter, so there are at most 30
            // session cards, and sessions with no changed, created or deleted files never appear.
            var all = db.GetAgentSessions(60)
                .Where(s => s.Changed + s.Created + s.Deleted > 0)
                .Take(MaxCards)
                .ToList();
            var recent = all.Where(s => s.LastUtc >= since).ToList();
            var quiet = recent.Count == 0;
            // Bursts from GetRecentBursts(10) are kept only if they ended on or after the same
            // cutoff as the sessions.
            var bursts = db.GetRecentBursts(10).Where(b => b.EndUtc >= since).ToList();
            // When nothing is recent, up to LatestWhenQuiet of the fetched sessions are shown
            // instead, and the quiet flag becomes HomeData.Latest for the subtitle.
            var sessions = quiet ? all.Take(LatestWhenQuiet).ToList() : recent;
            // Other changes are counted from local midnight today, not from yesterday like the
            // cards.
            return new HomeData(sessions, quiet, bursts, db.GetMonitoredFolders(), db.GetLastSnapshotUtc(),
                db.GetOtherChangeCount(DateTime.Now.Date.ToUniversalTime()));
        }).ContinueWith(t =>
        {
            // BeginInvoke needs a live handle, so here the flag is cleared on this worker thread
            // to let a later Reload run.
            if (IsDisposed || !IsHandleCreated)
            {
                _loading = false;
                return;
            }
            // Result handling moves to the UI thread, where all control updates must happen.
            BeginInvoke(() =>
            {
                _loading = false;
                // On failure, only the subtitle changes; the cards already shown stay as they are.
                if (t.IsFaulted) _subtitle.Text = "Couldn't read the sessions: " + t.Exception?.GetBaseException().Message;
                else Show(t.Result);
            });
        }, TaskScheduler.Default);
    }

    private void Show(HomeData data)
    {
        _data = data;
        // The data and status line are updated before the tour check, so the status stays current
        // during a tour.
        ShowStatus();
        // Rebuilding now would clear and dispose the card the tour balloon is pointing at, so the
        // data waits in _deferred.
        if (_tourSample != null)
        {
            _deferred = data;
            return;
        }

        // Covers each session's id, last time, undone time and row count, the burst ids, each
        // folder's id, snapshot and enabled flags, the local date and today's other-change count;
        // a change outside these fields does not rebuild the cards.
        var signature = string.Join("|", data.Sessions.Select(s =>
                $"{s.Id},{s.LastUtc.Ticks},{s.UndoneUtc?.Ticks},{s.Rows}")) +
            "#" + string.Join("|", data.Bursts.Select(b => b.Id)) +
            "#" + string.Join("|", data.Folders.Select(f => $"{f.Id},{f.Snapshots},{f.IsEnabled}")) +
            "#" + DateTime.Now.Date.Ticks +
            "#" + data.OtherChangesToday;
        if (signature == _shown) return; // unchanged: keep the card under the pointer as it is
        _shown = signature;
        // Updated only on a rebuild; the date inside the signature guarantees a rebuild after
        // midnight.
        _shownDay = DateTime.Now.Date;
        // With Latest set and no sessions it is the first-run text; with sessions, it explains
        // that older ones are shown; otherwise the normal two-day heading is used.
        _subtitle.Text = data.Latest
            ? data.Sessions.Count == 0
                ? "No AI agent sessions yet."
                : "Nothing today or yesterday. The latest sessions:"
            : "Today and yesterday.";
        SetLinks();

        _cards.SuspendLayout();
        // Clear removes the controls without disposing them, so they are copied out first and
        // disposed here.
        var old = _cards.Controls.Cast<Control>().ToList();
        _cards.Controls.Clear();
        foreach (var control in old) control.Dispose();
        // Order in the stack: bursts, then sessions, then the empty card only when both lists are
        // empty, and the other-changes line last.
        foreach (var burst in data.Bursts) _cards.Controls.Add(BurstCard(burst, data.Folders));
        foreach (var session in data.Sessions) _cards.Controls.Add(SessionCard(session, data.Folders));
        if (data.Sessions.Count == 0 && data.Bursts.Count == 0) _cards.Controls.Add(EmptyCard());
        if (data.OtherChangesToday > 0) _cards.Controls.Add(OtherChangesLine(data.OtherChangesToday));
        // Sized inside the suspended layout, so new cards get their width before the single layout
        // pass.
        SizeCards();
        _cards.ResumeLayout(true);
    }

    /// <summary>A card to sit behind the tour's balloon. If there are no cards, a sample one is
    /// made instead; it goes once the tour ends.</summary>
    public Control TourCard()
    {
        // A real session card is one with a pill that is not a burst; the empty card has no pill,
        // so it is never chosen.
        var real = _cards.Controls.OfType<Card>().FirstOrDefault(c => c.Pill != null && c.TagText != "Burst");
        if (real != null) return real;
        // Later calls return the same sample instead of adding another; it goes to index 0 so it
        // is the top card.
        if (_tourSample == null)
        {
            _tourSample = new Card
            {
                Pill = AgentColors.For("Claude Code", false),
                TagText = "Claude Code",
                When = "Example",
                Headline = "3 changed · 1 created",
                Detail = "Documents\\Q3 Report  ·  an example for the tour",
            };
            _tourSample.AddButton("Review", () => { });
            ThemeManager.SetPrimary(_tourSample.AddButton("Undo", () => { }));
            _cards.Controls.Add(_tourSample);
            _cards.Controls.SetChildIndex(_tourSample, 0);
            SizeCards();
        }
        return _tourSample;
    }

    public void EndTour()
    {
        // Removing and disposing the sample before showing deferred data keeps it from being
        // disposed twice by Show's rebuild.
        if (_tourSample is { } sample)
        {
            _tourSample = null;
            _cards.Controls.Remove(sample);
            sample.Dispose();
        }
        if (_deferred is { } deferred)
        {
            _deferred = null;
            // If the deferred data matches the signature already shown, Show returns early and the
            // current cards remain.
            Show(deferred);
        }
    }

    private void SetLinks()
    {
        // The old link ranges are cleared first; the single link spans the whole text and carries
        // "sessions" for the click handler.
        _links.Links.Clear();
        _links.Text = "All agent sessions (Ctrl+J)";
        _links.Links.Add(0, "All agent sessions (Ctrl+J)".Length, "sessions");
    }

    /// <summary>An extra line under the title. <c>null</c> clears it. The link goes to
    /// <paramref name="action"/> ("download" opens the download page).</summary>
    public void ShowNotice(string? text, bool warning, string link = "Download", string action = "download")
    {
        // A null text only hides the line; its last text stays in the label.
        if (text == null)
        {
            _notice.Visible = false;
            return;
        }
        _notice.Show(warning ? StatusLine.Kind.Warning : StatusLine.Kind.Neutral, text, link, action);
        _notice.Visible = true;
        // Needed because SizeCards only sets the width on layout, and the notice may become
        // visible between layouts.
        SizeHeaderLines();
    }

    /// <summary>Whether this install is watching without protecting. Settings owns the choice; the
    /// home screen only makes the limit visible.</summary>
    public void SetMonitoringOnly(bool monitoringOnly)
    {
        // Returning when nothing changed avoids a needless status refresh.
        if (monitoringOnly == _monitoringOnly) return;
        _monitoringOnly = monitoringOnly;
        ShowStatus();
    }

    /// <summary>What the tray icon is doing, shown as a line at the top. It is only colour on a
    /// small image, so this is what says it in words.</summary>
    public void SetMonitorState(MonitorState state)
    {
        // Same no-op rule; any other state change immediately rewrites the status line.
        if (state == _monitor) return;
        _monitor = state;
        ShowStatus();
    }

    private void ShowStatus()
    {
        // Only enabled folders that were not added automatically by the system are counted;
        // protected folders are those among them with snapshots on.
        var folders = _data?.Folders
            .Where(f => f is { IsEnabled: true, IsSystemAutoAdded: false })
            .ToList() ?? [];
        var watching = folders.Count;
        var protectedCount = folders.Count(f => f.Snapshots);

        (StatusLine.Kind kind, string text, string link, string action) = _monitor switch
        {
            MonitorState.Starting => (StatusLine.Kind.Neutral, "Starting...", "", ""),
            MonitorState.Paused => (StatusLine.Kind.Warning, "Monitoring is paused: changes aren't being recorded.", "Resume", "resume"),
            MonitorState.NotResponding => (StatusLine.Kind.Warning,
                "The QuaveNexAI Monitor service isn't responding. Changes may not be recorded.", "", ""),
            MonitorState.Basic => (StatusLine.Kind.Warning,
                "The QuaveNexAI Monitor service isn't running: changes are logged, but no copies are kept and agents aren't named.",
                "Start it", "service"),
            _ => _data == null
                ? (StatusLine.Kind.Neutral, "Starting...", "", "")
                : watching == 0
                    ? (StatusLine.Kind.Warning, "No folders are being watched.", "Run setup", "setup")
                    : _monitoringOnly
                        ? (StatusLine.Kind.Warning,
                            "Monitoring only: new changes aren't protected. Watching " + FolderCount(watching) +
                            "; the log and alerts go on, and copies already kept can still be restored.", "Get Pro", "pro")
                    : protectedCount == 0
                        ? (StatusLine.Kind.Warning,
                            "Watching " + FolderCount(watching) + ", but undo is off for all of them.", "Turn on undo", "settings")
                        : (StatusLine.Kind.Good,
                            $"Protected  ·  watching {FolderCount(watching)}, undo on for {(protectedCount == watching ? watching == 1 ? "it" : "all" : protectedCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))}  ·  " +
                            (_data.LastCopyUtc is { } copy ? "last copy " + Ago(copy) : "no copies yet"), "", "")
        };
        // StatusLine.Show skips the redraw when nothing differs, so calling this on every tick
        // does not flicker.
        _status.Show(kind, text, link, action);
    }

    /// <summary>How long ago, or a date when it is older than a day.</summary>
    private static string Ago(DateTime utc)
    {
        // A time in the future gives a negative span and reads "just now".
        var span = DateTime.UtcNow - utc;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        // Whole units are truncated: 90 minutes reads "1 h ago", and 59 minutes 59 seconds reads
        // "59 min ago".
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h ago";
        return utc.ToLocalTime().ToString("ddd M/d h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void SizeCards()
    {
        // When the scrollbar is hidden, its width is reserved anyway, so cards keep the same width
        // when it appears and the client area shrinks.
        var scroll = _cards.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth;
        // At a scale of one, a 1000-pixel client area with no scrollbar gives 1000 − 0 − 17 − 14 =
        // 969 with a 17-pixel scrollbar, capped to 900.
        var width = Math.Min(_cards.ClientSize.Width - _cards.Padding.Horizontal - scroll - LogicalToDeviceUnits(14),
            LogicalToDeviceUnits(900));
        // Before the panel has real size, the width can be zero or negative, and nothing is
        // resized.
        if (width <= 0) return;
        foreach (Control control in _cards.Controls) control.Width = width;
        // The header lines get the same measure as the cards, even though they live in the header
        // panel.
        _status.Width = width;
        _notice.Width = width;
    }

    /// <summary>The notice mirrors the status line so the two stay on one measure.</summary>
    private void SizeHeaderLines() => _notice.Width = _status.Width;

    /// <summary>
    /// The lookup is done for a path inside the folder rather than the folder path itself; a null
    /// folder gives no match.
    /// </summary>
    private static MonitoredFolder? FolderOf(string? where, IReadOnlyList<MonitoredFolder> folders) =>
        where == null ? null : TrayAlertPicker.FindFolder(Path.Combine(where, "_"), folders);

    /// <summary>Review (compare the session's files with what the agent left); then undo, which
    /// restores what the agent changed and removes what it created, or undoing the undo.</summary>
    private Card SessionCard(AgentSessionSummary session, IReadOnlyList<MonitoredFolder> folders)
    {
        var folder = FolderOf(session.Folder, folders);
        // Undo counts as off only for a matched folder with snapshots off that was not auto-added;
        // an unmatched folder still gets the Undo button.
        var noUndo = folder is { Snapshots: false, IsSystemAutoAdded: false };
        var location = session.Folder ?? "(no folder)";
        // An undone session shows the undo time, and that takes precedence over the undo-off note.
        var why = session.UndoneUtc != null ? " · Undone " + FormatTime(session.UndoneUtc.Value) : noUndo ? " · undo is off for this folder" : "";
        var card = new Card
        {
            Pill = AgentColors.For(session.Agent, session.EditorAmbiguous),
            TagText = session.Agent,
            When = FormatSpan(session.FirstUtc, session.LastUtc),
            Headline = SessionsForm.FormatCounts(session),
            Detail = location + why,
        };
        card.AddButton("Review", () => ReviewRequested?.Invoke(session.Id));
        // Exactly one action button follows Review: undo the undo (flag true) for undone sessions,
        // turn on undo where it is off, and otherwise the primary Undo (flag false).
        if (session.UndoneUtc != null)
            card.AddButton("Undo This Undo", () => UndoRequested?.Invoke(session.Id, true));
        else if (noUndo && folder != null)
            card.AddButton("Turn On Undo", () => TurnOnUndoRequested?.Invoke(folder));
        else
            ThemeManager.SetPrimary(card.AddButton("Undo", () => UndoRequested?.Invoke(session.Id, false)));
        return card;
    }

    private Card BurstCard(BurstRecord burst, IReadOnlyList<MonitoredFolder> folders)
    {
        var folder = TrayAlertPicker.FindFolder(Path.Combine(burst.Folder, "_"), folders);
        var noUndo = folder is { Snapshots: false, IsSystemAutoAdded: false };
        var countsLine = BurstWatcher.Describe(burst);
        var suffix = " in " + burst.Folder;
        // The folder already appears in Detail, so if Describe's text ends with " in " and the
        // folder, that ending is cut from the headline.
        var headline = countsLine.EndsWith(suffix, StringComparison.Ordinal)
            ? countsLine[..^suffix.Length]
            : countsLine;
        // Detail names the folder and, when undo is off, says why there is no Undo button - so it
        // never looks like a missing feature.
        var card = new Card
        {
            Warning = true,
            Pill = AgentColors.Warning,
            TagText = "Burst",
            When = FormatSpan(burst.StartUtc, burst.EndUtc),
            Headline = headline,
            Detail = burst.Folder + (noUndo ? " · undo is off for this folder" : ""),
        };
        // Review is offered only when the burst is linked to an agent session.
        if (burst.AgentSessionId is { } sessionId)
            card.AddButton("Review", () => ReviewRequested?.Invoke(sessionId));
        card.AddButton("See the Files", () => BurstFilesRequested?.Invoke(burst));
        if (noUndo && folder != null)
            card.AddButton("Turn On Undo for This Folder", () => TurnOnUndoRequested?.Invoke(folder),
                wide: true);
        return card;
    }

    /// <summary>A line counting today's changes made without an AI agent, with a link to see them.</summary>
    private LinkLabel OtherChangesLine(int count)
    {
        var seeThem = "See them in Activity";
        // The count uses N0 with a plural suffix: 1 gives "1 other change", and 1234 gives "1,234
        // other changes" in a culture that groups digits with commas.
        var text = $"{count:N0} other change{(count == 1 ? "" : "s")} today, made by you or by programs without an AI agent.  {seeThem}";
        var line = new LinkLabel
        {
            Text = text,
            AutoSize = false,
            Height = LogicalToDeviceUnits(30),
            // The text stays top-left: Mono's LinkLabel clips its text to areas measured off by
            // the centring, so a centred line drew as stray pixels.
            Margin = new Padding(4, 2, 0, 12),
            ForeColor = Theme.Current.TextMuted,
            LinkArea = new LinkArea(text.Length - seeThem.Length, seeThem.Length),
        };
        line.LinkClicked += (_, _) => OtherChangesRequested?.Invoke();
        return line;
    }

    private Card EmptyCard()
    {
        // Without a pill or tag text, this card gets the shorter height and its text starts at the
        // top row.
        var card = new Card
        {
            Headline = "When an AI agent changes files in a folder you watch, its session shows up here.",
            Detail = "Claude, Codex, Cursor, Copilot and others. Let your AI work as usual.",
        };
        card.AddButton("Settings", () => SettingsRequested?.Invoke());
        return card;
    }

    private static string FormatTime(DateTime utc) =>
        utc.ToLocalTime().ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Start time first, then the end time.</summary>
    internal static string FormatSpan(DateTime firstUtc, DateTime lastUtc)
    {
        // For a session today from 9:05 AM to 11:30 AM, this gives "Today 9:05 – 11:30 AM". From
        // 11:50 AM to 12:10 PM it gives "Today 11:50 AM – 12:10 PM". For under a minute, it gives
        // "Today 9:05 AM". When the session crosses midnight, the end carries its own day and
        // date.
        var first = firstUtc.ToLocalTime();
        var last = lastUtc.ToLocalTime();
        var today = DateTime.Now.Date;
        var day = first.Date == today
            ? "Today"
            : first.Date == today.AddDays(-1)
                ? "Yesterday"
                : first.ToString("ddd M/d", System.Globalization.CultureInfo.CurrentCulture);
        var begins = first.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        if (last - first < TimeSpan.FromMinutes(1)) return day + " " + begins;
        if (last.Date != first.Date)
            return $"{day} {begins} – {last.ToString("ddd M/d h:mm tt", System.Globalization.CultureInfo.CurrentCulture)}";
        // Drop the meridiem from the start time when the session is all morning or all afternoon.
        if (first.ToString("tt", System.Globalization.CultureInfo.CurrentCulture) ==
            last.ToString("tt", System.Globalization.CultureInfo.CurrentCulture))
            begins = first.ToString("h:mm", System.Globalization.CultureInfo.CurrentCulture);
        return $"{day} {begins} – {last.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture)}";
    }

    /// <summary>How many folders, as text.</summary>
    internal static string FolderCount(int n) =>
        n == 1 ? "1 folder" : $"{n:N0} folders";

    /// <summary>What the home screen reads from the database, together on a worker thread; it is
    /// only shown when it differs from what is already there.</summary>
    private sealed record HomeData(
        List<AgentSessionSummary> Sessions,
        bool Latest,
        List<BurstRecord> Bursts,
        IReadOnlyList<MonitoredFolder> Folders,
        DateTime? LastCopyUtc,
        int OtherChangesToday);

    /// <summary>One line of text with an optional link at its end, drawn on a tinted rounded
    /// panel with a coloured dot.</summary>
    private sealed class StatusLine : Panel
    {
        // Mono's WinForms has no per-monitor DPI; see MonoDpi.
        private new int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);

        /// <summary>
        /// Starts as Neutral, the enum's first member.
        /// </summary>
        private StatusLine.Kind _kind;

        // The text is a label of its own, as tall as its text and placed past the dot: Mono's
        // LinkLabel clips its text to areas measured off by its padding and centring, so a
        // padded, centred line drew as stray pixels.
        private readonly LinkLabel _text = new() { AutoSize = false, BackColor = Color.Transparent };

        /// <summary>
        /// Subscribers attach straight to the inner label, so the link's LinkData reaches them
        /// unchanged.
        /// </summary>
        public event LinkLabelLinkClickedEventHandler? LinkClicked { add => _text.LinkClicked += value; remove => _text.LinkClicked -= value; }

        public StatusLine()
        {
            Height = 38;
            DoubleBuffered = true;
            ResizeRedraw = true;
            UiStyle.FitHeightToText(_text);
            Controls.Add(_text);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // 30 logical pixels on the left hold the dot and 12 are kept on the right; a long line
            // wraps and stays centred.
            _text.Width = Width - LogicalToDeviceUnits(42);
            // The label starts past the 30 logical pixels that hold the dot, and is centred
            // vertically on the panel's height.
            _text.Location = new Point(LogicalToDeviceUnits(30), (Height - _text.Height) / 2);
        }

        public void Show(Kind kind, string text, string? link, string? action)
        {
            var theme = Theme.Current;
            var full = link is { Length: > 0 } ? text + "  " + link : text;
            // Called on every watcher tick: redrawing when nothing changed is what made the line
            // flicker.
            if (_kind == kind && _text.Text == full && _text.LinkColor == theme.Accent &&
                _text.ForeColor == (kind == Kind.Warning ? theme.WarnText : theme.Text)) return;
            _kind = kind;
            _text.Text = full;
            _text.Links.Clear();
            if (link is { Length: > 0 })
                _text.Links.Add(full.Length - link.Length, link.Length, action);
            BackColor = Color.Transparent; // the shape is drawn in the parent's colour, past the corners
            _text.ForeColor = kind == Kind.Warning ? theme.WarnText : theme.Text;
            _text.LinkColor = _text.ActiveLinkColor = theme.Accent;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            var theme = Theme.Current;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the panel so the outline's right and bottom
            // edges are not cut off.
            using (var shape = RoundedRect.Path(new Rectangle(0, 0, Width - 1, Height - 1), LogicalToDeviceUnits(8)))
            using (var fill = new SolidBrush(_kind == Kind.Warning ? theme.WarnBack : theme.Surface))
            using (var line = new Pen(_kind == Kind.Warning
                ? ThemeManager.Blend(theme.WarnBack, theme.WarnText, 0.25f)
                : theme.Border))
            {
                g.FillPath(fill, shape);
                g.DrawPath(line, shape);
            }
            var diameter = LogicalToDeviceUnits(10);
            // The dot sits in the 30 logical pixels left of the text, and is centred
            // vertically.
            var dot = new Rectangle(LogicalToDeviceUnits(12), (Height - diameter) / 2, diameter, diameter);
            using (var ink = new SolidBrush(_kind switch
            {
                Kind.Good => theme.Success,
                Kind.Warning => theme.Caution,
                _ => theme.TextMuted,
            }))
                g.FillEllipse(ink, dot);
        }

        public enum Kind
        {
            Neutral,
            Good, // protection is on: a status, not an alert
            Warning,
        }
    }

    /// <summary>A panel with its own colours, so a session can be presented as a card.</summary>
    private sealed class Card : Panel, ThemeManager.ICardSurface
    {
        // Mono's WinForms has no per-monitor DPI; see MonoDpi.
        private new int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);

        /// <summary>
        /// The display values are init-only: set when the card is created and read on each paint.
        /// </summary>
        public AgentColors.Tag? Pill { get; init; }
        public bool Warning { get; init; }
        public string TagText { get; init; } = "";
        public string When { get; init; } = "";
        public string Headline { get; init; } = "";
        public string Detail { get; init; } = "";

        private readonly FlowLayoutPanel _buttons;
        private readonly Font _headlineFont;

        public Card()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Margin = new Padding(0, 0, 0, 12);
            // The card owns this font and disposes it with itself.
            _headlineFont = new Font(SystemFonts.MessageBoxFont!.FontFamily, 11f);
            _buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            Controls.Add(_buttons);
            Disposed += (_, _) => _headlineFont.Dispose();
        }

        public Button AddButton(string text, Action click, bool wide = false)
        {
            // Buttons are 114 logical pixels wide, or 230 when wide.
            var button = UiStyle.CreateButton(text, 0, 0, LogicalToDeviceUnits(wide ? 230 : 114));
            button.Height = LogicalToDeviceUnits(32);
            button.Margin = new Padding(0, 0, 8, 0);
            button.Click += (_, _) => click();
            _buttons.Controls.Add(button);
            return button;
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            // The height is set when the control is created, after the init values are known: 112
            // logical pixels without a tag row, 142 with one.
            Height = LogicalToDeviceUnits(Pill == null && TagText.Length == 0 ? 112 : 142);
            LayoutButtons();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutButtons();
        }

        /// <summary>
        /// Re-run on every layout, so after a resize the buttons stay 16 logical pixels in from the
        /// left and 14 up from the bottom.
        /// </summary>
        private void LayoutButtons()
        {
            var size = _buttons.PreferredSize;
            _buttons.Bounds = new Rectangle(LogicalToDeviceUnits(16), Height - size.Height - LogicalToDeviceUnits(14), size.Width, size.Height);
        }

        /// <summary>
        /// The text starts 44 logical pixels down below a tag row, or 14 when there is none.
        /// </summary>
        private int TopOfText => Pill != null || TagText.Length > 0 ? LogicalToDeviceUnits(44) : LogicalToDeviceUnits(14);

        protected override void OnPaint(PaintEventArgs e)
        {
            var theme = Theme.Current;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = RoundedRect.Path(new Rectangle(0, 0, Width - 1, Height - 1), LogicalToDeviceUnits(10)))
            using (var fill = new SolidBrush(theme.Surface))
            using (var line = new Pen(Warning ? ThemeManager.Blend(theme.Border, theme.Caution, 0.6f) : theme.Border, Warning ? 1.5f : 1f))
            {
                g.FillPath(fill, path);
                g.DrawPath(line, path);
            }
            var left = LogicalToDeviceUnits(16);
            var rowHeight = LogicalToDeviceUnits(26);
            if (Pill is { } tag)
            {
                // The pill is the tag text's width plus 30 logical pixels, but never more than
                // half the card.
                var width = Math.Min(Width / 2, TextRenderer.MeasureText(TagText, Font).Width + LogicalToDeviceUnits(30));
                AgentColors.Paint(g, new Rectangle(left - LogicalToDeviceUnits(4), LogicalToDeviceUnits(12), width, rowHeight), TagText, tag, Font);
            }
            // The time is right-aligned in the right half and ends in an ellipsis rather than
            // wrapping.
            if (When.Length > 0)
                TextRenderer.DrawText(g, When, Font, new Rectangle(Width / 2, LogicalToDeviceUnits(12), Width / 2 - left, rowHeight),
                    theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            var top = TopOfText;
            // A 26-pixel headline row is followed by a 22-pixel detail row; NoPrefix keeps an "&"
            // in a path from being treated as a mnemonic.
            TextRenderer.DrawText(g, Headline, _headlineFont, new Rectangle(left, top, Width - 2 * left, rowHeight), theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Detail, Font, new Rectangle(left, top + rowHeight, Width - 2 * left, LogicalToDeviceUnits(22)), theme.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>What the tray icon is doing, in words. The icon is only colour on a small picture,
    /// so this is the same state said out loud.</summary>
    public enum MonitorState
    {
        Starting,
        /// <summary>
        /// Service has no branch of its own in ShowStatus; it falls to the default, where the
        /// folder data decides the text.
        /// </summary>
        Service,
        Basic,
        Paused,
        NotResponding,
    }
}
