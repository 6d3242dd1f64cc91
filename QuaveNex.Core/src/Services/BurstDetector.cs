using System;
using System.Collections.Generic;
using System.Linq;
using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>
/// Watches for a program making an unusual number of changes in one folder inside
/// a short window: by default 200 counted changes within ten seconds.
///
/// Two rules:
/// - only Created, Deleted and Renamed count, because on Windows every save and
///   often every read is a Changed event;
/// - a folder already in a burst can't start another one until it has been quiet
///   for a whole window, so one run is one surprise.
/// </summary>
public sealed record BurstCandidate(string Folder, DateTime StartUtc, DateTime TriggeredUtc);

/// <summary>
/// A threshold below 2 is raised to 2, and a zero, negative or missing window falls back to ten
/// seconds.
/// </summary>
public sealed class BurstDetector(int threshold = BurstDetector.DefaultThreshold, TimeSpan? window = null)
{
    readonly object _gate = new();
    readonly Dictionary<string, Queue<DateTime>> _recent = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTime> _open = new(StringComparer.OrdinalIgnoreCase);
    readonly List<BurstCandidate> _candidates = [];

    public const int DefaultThreshold = 200;
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(10);

    public int Threshold { get; } = Math.Max(2, threshold);
    public TimeSpan Window { get; } = window is { } w && w > TimeSpan.Zero ? w : DefaultWindow;

    public static bool Counts(FileChangeType type) => type is
        FileChangeType.Created or FileChangeType.Deleted or FileChangeType.Renamed;

    /// <summary>
    /// Called once per recorded file event, on the ingest thread, so this has to
    /// be cheap: the whole counted history stays inside the window, which bounds
    /// the queue at the threshold.
    /// </summary>
    public void Add(string folder, FileChangeType type, DateTime utc)
    {
        if (!Counts(type))
        {
            return;
        }
        lock (_gate)
        {
            // A folder already in a burst adds no candidate (the cooldown rule):
            // a second burst while the alert is still due would be two toasts
            // about one event. The countdown window advances from this same
            // timestamp instead, so the burst can only end once the QUIET has
            // held for a whole window: a 30-second automated move makes one
            // surprise, alerted once, not one every 10 seconds of the move.
            if (_open.ContainsKey(folder))
            {
                // Moving the stamp forward on every event keeps the cooldown alive for as long as
                // changes keep coming.
                _open[folder] = utc;
                return;
            }
            if (!_recent.TryGetValue(folder, out var times))
            {
                _recent[folder] = times = new Queue<DateTime>();
            }
            times.Enqueue(utc);
            // Entries more than a window older than this event are dropped, so the queue holds
            // only the current window.
            while (times.Count > 0 && utc - times.Peek() > Window)
            {
                times.Dequeue();
            }
            if (times.Count < Threshold)
            {
                return;
            }
            // The first event still inside the window marks the start, so the later database query
            // covers the whole run.
            _candidates.Add(new BurstCandidate(folder, times.Peek(), utc));
            _open[folder] = utc;
            // The counted history is discarded once a burst opens; the next burst must be counted
            // up from zero.
            _recent.Remove(folder);
        }
    }

    /// <summary>
    /// Expires idle state and hands back the bursts whose settle period has
    /// passed: enough time for the attribution backfill to have caught up, so
    /// the detail isn't mostly NULL agents.
    /// </summary>
    public IReadOnlyList<BurstCandidate> TakeDue(DateTime nowUtc, TimeSpan settle)
    {
        lock (_gate)
        {
            // The cooldown entry waits until no counted change has happened
            // within the detection window and its candidate has been handed
            // out: once quiet for that long, a new event starts a fresh
            // countdown, so a LATER burst is still caught.
            foreach (var (folder, started) in _open.ToList())
            {
                // The cooldown entry stays while its candidate is still pending, even after a
                // quiet window, so one burst can't be reported twice.
                if (nowUtc - started > Window
                    && !_candidates.Any(c => c.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)))
                {
                    _open.Remove(folder);
                }
            }
            foreach (var (folder, times) in _recent.ToList())
            {
                // Idle folders are dropped so the dictionary doesn't grow with every folder that
                // ever changed.
                if (times.Count == 0 || nowUtc - times.Last() > Window)
                {
                    _recent.Remove(folder);
                }
            }
            // Candidates newer than the settle time stay queued for a later call.
            var due = _candidates
                .Where(c => nowUtc - c.TriggeredUtc >= settle)
                .ToList();
            foreach (var candidate in due)
            {
                _candidates.Remove(candidate);
            }
            return due;
        }
    }
}
