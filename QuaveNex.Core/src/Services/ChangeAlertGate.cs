using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveNex.Services;

/// <summary>
/// The sustained-change pause for the per-change alert: more than 20 changes in
/// ten seconds and the folder gets ONE "pausing" verdict, then silence until a
/// whole minute has passed with nothing in it.
/// </summary>
public sealed class ChangeAlertGate
{
    /// <summary>
    /// A folder with more changes than this in BusyWindow is machine work:
    /// the per-change alert pauses.
    /// </summary>
    public const int BusyChanges = 20;
    public static readonly TimeSpan BusyWindow = TimeSpan.FromSeconds(10);

    public enum Decision { Show, Pause, Quiet }

    // Changes recorded per folder in the last window. Each entry carries its
    // OWN change count, because one offer can stand for several changes.
    readonly Dictionary<string, Queue<(DateTime, int)>> _recent = new(StringComparer.OrdinalIgnoreCase);
    // Paused folders: value is the last change seen while paused, so the quiet
    // period runs from the burst's END, not its middle.
    readonly Dictionary<string, DateTime> _busy = new(StringComparer.OrdinalIgnoreCase);
    readonly object _gate = new();

    public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Decides whether an alert for this many changes in the folder is shown,
    /// starts a pause, or falls inside one.
    /// </summary>
    public Decision Offer(string folder, int changes, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Every offer during a pause pushes the quiet minute further, so the pause only ends
            // one full minute after the last change.
            if (_busy.TryGetValue(folder, out var last))
            {
                if (nowUtc - last < QuietFor)
                {
                    _busy[folder] = nowUtc;
                    return Decision.Quiet;
                }
                _busy.Remove(folder);
            }
            if (!_recent.TryGetValue(folder, out var times))
            {
                _recent[folder] = times = new Queue<(DateTime, int)>();
            }
            times.Enqueue((nowUtc, changes));
            // Only offers within the last ten seconds are summed; a single offer of 21 changes
            // pauses at once.
            while (times.Count > 0 && nowUtc - times.Peek().Item1 > BusyWindow)
            {
                times.Dequeue();
            }
            // Exactly 20 changes still shows; the pause begins at 21.
            if (times.Sum(t => t.Item2) <= BusyChanges)
            {
                return Decision.Show;
            }
            _busy[folder] = nowUtc;
            // Clearing history means that after the pause, counting starts fresh from the next
            // offer.
            _recent.Remove(folder);
            return Decision.Pause;
        }
    }
}
