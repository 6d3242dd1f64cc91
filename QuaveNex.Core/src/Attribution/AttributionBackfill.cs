/*
 * Queues recorded file changes and asks the IFileAttributor for the process behind each one once
 * it is at least FirstAttempt old. Passes run on a 500 ms timer tick or a direct call to
 * ProcessDue. Attributions found in a pass are gathered under the lock and then written to the
 * database in one ApplyAttributions call. Misses are requeued ahead of newer records and retried
 * on each pass until GiveUpAfter. Dispose stops the timer and runs a final pass that settles
 * everything still queued.
 */
using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex.Attribution;

/// <summary>
/// Writes ETW attribution for already-recorded Created/Modified/Renamed rows shortly after a burst
/// settles.
/// </summary>
public sealed class AttributionBackfill : IDisposable
{
    /// <summary>
    /// Example: a change detected at 0 s is first tried at 3 s and retried on each pass while it is
    /// under 10 s old; the first miss at 10 s or later counts it as Unmatched.
    /// </summary>
    public static readonly TimeSpan FirstAttempt = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(10);
    public const int MaxPending = 100_000;
    private readonly IFileAttributor _attributor;
    private readonly DatabaseManager _db;
    private readonly Action<string> _log;
    private readonly Func<DateTime> _utcNow;
    private readonly Timer? _timer;
    private readonly object _gate = new();
    private readonly Queue<FileEventRecord> _pending = new();
    /// <summary>
    /// Kept for the life of the instance and passed to every ApplyAttributions call, so entries
    /// added to it carry over between passes.
    /// </summary>
    private readonly Dictionary<string, DatabaseManager.AgentSessionRef> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of records that missed at least once, so a later success counts toward
    /// AttributedOnRetry.
    /// </summary>
    private readonly HashSet<long> _retried = [];
    private int _running;

    public long Attributed, Unmatched, Dropped, AttributedOnRetry, SlowestMilliseconds;

    public AttributionBackfill(IFileAttributor attributor, DatabaseManager db, Action<string> log,
        bool startTimer = true, Func<DateTime>? utcNow = null)
    {
        _attributor = attributor; _db = db; _log = log; _utcNow = utcNow ?? (() => DateTime.UtcNow);
        if (startTimer) _timer = new Timer(_ => ProcessDue(), null, TimeSpan.FromMilliseconds(500),
            TimeSpan.FromMilliseconds(500));
    }

    public int PendingCount { get { lock (_gate) return _pending.Count; } }

    /// <summary>Cheap and synchronous: only queues the record for a later attempt.</summary>
    public void Enqueue(FileEventRecord record)
    {
        if (record.ChangeType == FileChangeType.QuaveNex || record.Id <= 0) return;
        lock (_gate)
        {
            _pending.Enqueue(record);
            // Over the cap, the oldest records are dropped and counted, and their retry marks are
            // cleared.
            while (_pending.Count > MaxPending) { _retried.Remove(_pending.Dequeue().Id); Dropped++; }
        }
    }

    public void ProcessDue(bool final = false)
    {
        // Only one pass runs at a time; an overlapping call returns at once without waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return; // the next tick picks up what this one skipped
        try
        {
            DateTime now = _utcNow();
            var updates = new List<DatabaseManager.AttributionUpdate>();
            var notYet = new List<FileEventRecord>();
            lock (_gate)
            {
                var due = new List<FileEventRecord>();
                // Stops at the first record younger than FirstAttempt, so records behind it wait
                // even if older; a final pass takes everything.
                while (_pending.Count > 0 && (final || now - _pending.Peek().DetectedUtc >= FirstAttempt))
                    due.Add(_pending.Dequeue());

                // Renames are attributed first.
                foreach (FileEventRecord r in due.OrderBy(r => r.ChangeType == FileChangeType.Renamed ? 0 : 1))
                {
                    FileAttribution? a = _attributor.Attribute(r.FullPath, r.OldPath, r.ChangeType, r.DetectedUtc);
                    if (a != null)
                    {
                        updates.Add(new(r.Id, r.DetectedUtc, a));
                        long lag = (long)(now - r.DetectedUtc).TotalMilliseconds;
                        if (_retried.Remove(r.Id)) AttributedOnRetry++;
                        if (lag > SlowestMilliseconds) SlowestMilliseconds = lag;
                    }
                    else if (!final && now - r.DetectedUtc < GiveUpAfter) { notYet.Add(r); _retried.Add(r.Id); }
                    else { _retried.Remove(r.Id); Unmatched++; }
                }
                // Misses go back to the front in id order, ahead of records still waiting for
                // their first attempt.
                if (notYet.Count > 0)
                {
                    FileEventRecord[] kept = _pending.ToArray();
                    _pending.Clear();
                    foreach (FileEventRecord r in notYet.OrderBy(r => r.Id)) _pending.Enqueue(r);
                    foreach (FileEventRecord r in kept) _pending.Enqueue(r);
                }
            }
            // The database write happens outside the lock, so Enqueue is not blocked by it; after
            // a failed write the updates are only logged, since their records have already left
            // the queue.
            if (updates.Count == 0) return;
            try { _db.ApplyAttributions(updates, _sessions); Interlocked.Add(ref Attributed, updates.Count); }
            catch (Exception ex) { _log($"Could not write attribution for {updates.Count} change(s): {ex.GetType().Name}: {ex.Message}"); }
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>
    /// The timer is stopped first, and a pass it is running ends, then a final pass attributes or
    /// gives up on everything still pending.
    /// </summary>
    public void Dispose()
    {
        using (var ticked = new ManualResetEvent(false))
            if (_timer?.Dispose(ticked) == true)
                ticked.WaitOne();
        ProcessDue(true);
    }
}
