using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>
/// Puts the burst detector into the running service: fed by the ingest thread,
/// checked by a timer, and the one place that turns a finished group into a
/// database row and a journal entry.
/// </summary>
public sealed class BurstWatcher(DatabaseManager db, Action<string> log, TimeSpan? settle = null) : IDisposable
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);
    readonly DatabaseManager _db = db;
    readonly Action<string> _log = log;
    /// <summary>
    /// The settle waits a little longer than the attribution backfill gives up after, so agents are
    /// filled in before grouping.
    /// </summary>
    readonly TimeSpan _settle = settle ?? AttributionBackfill.GiveUpAfter + TimeSpan.FromSeconds(2);
    readonly object _gate = new();
    readonly Dictionary<string, DateTime> _lastBurst = new(StringComparer.OrdinalIgnoreCase);
    BurstDetector _detector = new();
    IReadOnlyList<MonitoredFolder> _folders = [];
    bool _on = true;
    Timer? _timer;
    int _ticking;
    public long BurstsFound;

    public void Start() =>
        _timer = new Timer(_ => Tick(DateTime.UtcNow), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

    /// <summary>
    /// Called once at startup and again when the folder set changes: everything
    /// reloaded from the database, so a new burst threshold takes effect without
    /// restarting the service.
    /// </summary>
    public void Reload(IReadOnlyList<MonitoredFolder> folders)
    {
        var threshold = _db.GetBurstThreshold();
        var window = TimeSpan.FromSeconds(_db.GetBurstWindowSeconds());
        lock (_gate)
        {
            _folders = folders.Where(f => f.IsEnabled).ToList();
            _on = _db.GetBurstAlerts();
            // The detector is replaced only when its settings change, because a new one loses its
            // counts and any pending candidates.
            if (_detector.Threshold != threshold || _detector.Window != window)
            {
                _detector = new BurstDetector(threshold, window);
            }
        }
    }

    /// <summary>
    /// Called once per recorded file event, on the ingest thread for that
    /// monitored folder. Everything cheap; nothing here can fail loudly.
    /// </summary>
    public void OnRecorded(FileEventRecord record)
    {
        BurstDetector detector;
        MonitoredFolder? current;
        lock (_gate)
        {
            if (!_on)
            {
                return;
            }
            // The detector is copied under the lock but used outside it, since it has its own
            // lock.
            detector = _detector;
            current = TrayAlertPicker.FindFolder(record.FullPath, _folders);
        }
        // Folders the system added itself, and folders with alerts off, feed
        // no bursts.
        if (current is not { } owner || owner.IsSystemAutoAdded || !owner.SendAlerts)
        {
            return;
        }
        detector.Add(owner.Path, record.ChangeType, record.DetectedUtc);
    }

    /// <summary>
    /// Checks the settled bursts. Public for the verification tool, which has
    /// to drive this without a service behind it.
    /// </summary>
    public IReadOnlyList<BurstRecord> Tick(DateTime nowUtc)
    {
        // A tick still running makes the next timer call return empty instead of resolving the
        // same candidates twice.
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
        {
            return []; // one resolution at a time; the next tick catches up
        }
        try
        {
            BurstDetector detector;
            lock (_gate)
            {
                detector = _detector;
            }
            var emitted = new List<BurstRecord>();
            foreach (var candidate in detector.TakeDue(nowUtc, _settle))
            {
                try
                {
                    // One failing candidate is logged and skipped; the rest of the tick carries
                    // on.
                    emitted.AddRange(Resolve(candidate, detector.Threshold, nowUtc));
                }
                catch (Exception ex)
                {
                    _log($"Burst check of {candidate.Folder} failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            return emitted;
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    // One burst detection, then every qualifying agent's own episode inside
    // it. Only groups at or above the threshold count: the settled counts
    // include changes that arrived after the event closed and earlier, below-
    // threshold episodes overlapping the window, which must not pad a real
    // agent's numbers or hide it behind a few stray changes.
    IEnumerable<BurstRecord> Resolve(BurstCandidate candidate, int threshold, DateTime nowUtc)
    {
        foreach (var group in _db.GetBurstGroups(candidate.Folder, candidate.StartUtc, nowUtc))
        {
            if (group.Total < threshold)
            {
                // The loop stops here on the assumption that groups come back largest first.
                break; // ordered by count, the rest are smaller
            }
            var key = $"{candidate.Folder}|{group.ProcessName}|{group.AgentName}";
            lock (_gate)
            {
                // The cooldown is per folder, process and agent, so a different agent in the same
                // folder is still reported.
                if (_lastBurst.TryGetValue(key, out var lastReported)
                    && nowUtc - lastReported < Cooldown)
                {
                    continue; // already reported within the cooldown
                }
                // The time is stamped before the database write, so a failed write still
                // suppresses a repeat within the cooldown.
                _lastBurst[key] = nowUtc;
            }
            var id = _db.AddBurst(candidate.Folder, candidate.StartUtc, nowUtc, group);
            var emitted = new BurstRecord(
                id, candidate.Folder, candidate.StartUtc, nowUtc,
                group.ProcessName, group.AgentName, group.AgentSessionId,
                group.Deleted, group.Renamed, group.Changed, AlertedUtc: null);
            _db.LogJournalEvent("Burst Detected", Describe(emitted), "QuaveNexAI Monitor");
            _log($"Burst: {Describe(emitted)}");
            Interlocked.Increment(ref BurstsFound);
            yield return emitted;
        }
    }

    /// <summary>
    /// "example.exe (Example Agent) deleted 25 files, renamed 3 and changed 11,277
    /// in C:\Work"
    /// </summary>
    public static string Describe(BurstRecord burst)
    {
        var who = burst.ProcessName is { } name
            ? burst.AgentName is { } agent ? $"{name} ({agent})" : name
            : "A program QuaveNexAI couldn't name";
        var parts = new List<string>();

        // Only the first item says "files": "deleted 25 files, renamed 3".
        void Part(string verb, int count) =>
            parts.Add(parts.Count == 0
                ? $"{verb} {count:N0} file{(count == 1 ? "" : "s")}"
                : $"{verb} {count:N0}");

        if (burst.Deleted > 0)
        {
            Part("deleted", burst.Deleted);
        }
        if (burst.Renamed > 0)
        {
            Part("renamed", burst.Renamed);
        }
        if (burst.Changed > 0)
        {
            Part("changed", burst.Changed);
        }
        // Three parts give "a, b and c"; two give "a and b".
        var breakdown = parts.Count switch
        {
            0 => "changed no files",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
        return $"{who} {breakdown} in {burst.Folder}";
    }

    public void Dispose()
    {
        // Nulling the timer makes a second Dispose do nothing.
        _timer?.Dispose();
        _timer = null;
    }
}
