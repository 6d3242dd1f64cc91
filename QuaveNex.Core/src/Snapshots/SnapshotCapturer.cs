using System.Collections.Concurrent;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex.Snapshots;

/// <summary>
/// Keeps the snapshot timeline of monitored folders: at watcher speed while we are running, and by
/// scanning folders when they are added or when changes there were lost. Either way it only adds
/// versions for content that differs from the latest recorded one, so a scan of an unchanged folder
/// writes nothing.
///
/// A "version" is a file's content at one moment, so a burst of saves of one file must not become a
/// burst of copies of intermediate states. Every change therefore (re)arms that file's quiet period:
/// its clock is reset at each event and the file is captured once it has been untouched for the
/// period.
///
/// Best effort by design: an unread file is retried, then recorded as skipped.
/// </summary>
public sealed partial class SnapshotCapturer : IDisposable
{
    /// <summary>A file must be this long untouched before it is read, so several rapid saves become
    /// one snapshot.</summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan CleanupCheckInterval = TimeSpan.FromHours(1);
    private const int MaxReadAttempts = 6;

    // Once this many event ids are remembered, the map is cleared so it cannot grow without bound.
    private const int EventIdMemory = 20000;

    private readonly DatabaseManager _db;
    private readonly SnapshotStore _store;
    private readonly Action<string> _log;
    private readonly string _ownDataDirectory;
    private readonly object _gate = new();

    // All mutable state below is guarded by _gate.
    private readonly Dictionary<string, PendingCapture> _pending = new(StringComparer.OrdinalIgnoreCase);
    private List<Root> _roots = [];
    private SnapshotPolicy _policy = SnapshotPolicy.Default;

    // Serialises captures and the version rows they write, so at most one file is read at a time.
    private readonly object _captureLock = new();

    /// <summary>
    /// Applying a rename or a delete reads the database, so it is handed to the tick instead of
    /// being done inline while the watcher is delivering changes.
    /// </summary>
    private readonly ConcurrentQueue<Action> _work = new();

    /// <summary>The newest database id recorded for each watched path, so a captured version can say
    /// which change it was captured after. The whole map is cleared when history goes or when it
    /// outgrows <see cref="EventIdMemory"/>.</summary>
    private readonly ConcurrentDictionary<string, long> _lastEventIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folders waiting to be scanned, one at a time on the scan thread. Unbounded, so adding a
    /// request never blocks the caller.
    /// </summary>
    private readonly BlockingCollection<Root> _scanRequests = new();
    private readonly CancellationTokenSource _stopping = new();
    private Thread? _scanThread;
    private System.Threading.Timer? _tickTimer;
    private System.Threading.Timer? _cleanupTimer;
    private int _ticking;
    private volatile bool _takingCopies = true;

    private long _stored;
    private long _unchanged;
    private long _skipped;
    private long _absent;
    private long _carried;
    private long _scannedFiles;
    private long _scanChanges;
    private long _errors;
    private long _preEdits;
    private long _scansCompleted;

    // When an error was last logged; errors are logged at most once a minute.
    private long _lastErrorLogTicks;

    public SnapshotCapturer(DatabaseManager db, SnapshotStore store, Action<string>? log = null)
    {
        _db = db;
        _store = store;
        _log = log ?? (_ => { });
        // The trailing separator makes this a folder prefix, so a sibling folder whose name merely
        // starts with the same letters is not treated as our own data.
        _ownDataDirectory = Path.GetDirectoryName(Path.GetFullPath(db.DatabasePath))!.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>How many background scans have completed since start-up.</summary>
    public long ScansCompleted => Interlocked.Read(ref _scansCompleted);

    /// <summary>Whether point-in-time copies are being taken. While false the whole feature is inert:
    /// nothing is queued, nothing is read, and a pre-edit copy declines with <see cref="PreEditOutcome.NotCovered"/>.</summary>
    public bool TakingCopies
    {
        get => _takingCopies;
        set => _takingCopies = value;
    }

    public SnapshotCaptureStats Stats
    {
        get
        {
            int roots, pending;

            lock (_gate)
            {
                roots = _roots.Count;
                pending = _pending.Count;
            }

            return new(
                roots, pending,
                Interlocked.Read(ref _stored),
                Interlocked.Read(ref _unchanged),
                Interlocked.Read(ref _skipped),
                Interlocked.Read(ref _absent),
                Interlocked.Read(ref _carried),
                Interlocked.Read(ref _scannedFiles),
                Interlocked.Read(ref _scanChanges),
                Interlocked.Read(ref _errors),
                Interlocked.Read(ref _preEdits));
        }
    }

    public void Start()
    {
        _store.EnsureCreated();

        _scanThread = new Thread(ScanLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "QuaveNex snapshot scans",
        };
        _scanThread.Start();

        _tickTimer = new System.Threading.Timer(_ => Tick(), null, TickInterval, TickInterval);
        _cleanupTimer = new System.Threading.Timer(_ => CleanUpIfDue(), null,
            TimeSpan.FromMinutes(1), CleanupCheckInterval);
    }

    /// <summary>Applies new settings and queues scans of the covered folders.
    /// While point-in-time copies are switched off the set of covered folders is still recorded
    /// (so turning them back on needs nothing), but no scan is queued and nothing is read.</summary>
    /// <param name="scanNew">Also scan covered folders that were not covered before, which is what
    /// starting to watch a folder needs. Off when folders are only being removed, so that nothing is
    /// read for a folder that is going away.</param>
    public void SetFolders(IEnumerable<MonitoredFolder> folders, bool rescanAll, bool scanNew = true)
    {
        var next = folders
            .Where(f => f.IsEnabled && f.Snapshots)
            .Select(f => new Root(Path.GetFullPath(f.Path).TrimEnd(Path.DirectorySeparatorChar), f.IncludeSubfolders, f.Id))
            .ToList();
        var policy = _db.GetSnapshotPolicy();

        List<Root> toScan;

        lock (_gate)
        {
            // When copies are off nothing is scanned; otherwise either every covered folder, or
            // only those whose path was not covered before.
            toScan = !TakingCopies
                ? []
                : rescanAll
                    ? next
                    : scanNew
                        ? next.Where(r => !_roots.Any(o => o.Path.Equals(r.Path, StringComparison.OrdinalIgnoreCase))).ToList()
                        : [];
            _roots = next;
            _policy = policy;

            // Captures waiting for files that are no longer in scope are dropped.
            foreach (var path in _pending.Keys.Where(p => !InScope(p)).ToList())
                _pending.Remove(path);
        }

        foreach (var root in toScan)
            _scanRequests.Add(root);

        if (next.Count > 0)
            _log($"Snapshots on in {next.Count} folder(s); scanning {toScan.Count}.");
    }

    /// <summary>
    /// Changes under a folder were lost, so files there may have changed since their last recorded
    /// version. The watcher reports the fact rather than the details, so the only way to learn what
    /// is there now is to scan the folder.
    /// </summary>
    public void OnChangesLost(string folderPath)
    {
        List<Root> roots;

        lock (_gate)
        {
            var full = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
            // A root matches when it equals the lost folder, contains it, or lies inside it, so
            // losing a parent folder rescans every covered folder below it.
            roots = _roots.Where(r =>
                r.Path.Equals(full, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(r.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                r.Path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        foreach (var root in roots)
        {
            _log($"Changes were lost in {folderPath}; re-scanning {root.Path} for snapshots.");
            _scanRequests.Add(root);
        }
    }

    /// <summary>Remembers which change each captured version should be attributed to.</summary>
    public void OnRecorded(FileEventRecord record)
    {
        // Ids of zero or less and paths outside every root are ignored, which keeps the map to
        // watched files only.
        if (record.Id <= 0 || !InScopeLocked(record.FullPath))
            return;

        _lastEventIds[record.FullPath] = record.Id;

        // Bounded, so the map cannot grow for as long as the service runs.
        if (_lastEventIds.Count > EventIdMemory)
            _lastEventIds.Clear();
    }

    /// <summary>
    /// A file changed. A save (re)arms the file's quiet period. Renames, deletes and new folders
    /// need the database, so they are queued and applied on the tick.
    /// </summary>
    public void OnTouched(FileTouch touch)
    {
        if (!TakingCopies)
            return;

        var path = touch.FullPath;
        var inScope = InScopeLocked(path);
        // A rename out of scope still has to mark the old path absent, so either side being in
        // scope is enough to handle it.
        var oldInScope = touch.OldPath is { } old && InScopeLocked(old);
        if (!inScope && !oldInScope)
            return;

        switch (touch.ChangeType)
        {
            // A folder is never scheduled for capture; only a newly created one is recorded, as a
            // folder entry.
            case FileChangeType.Created or FileChangeType.Modified when Directory.Exists(path):
                if (touch.ChangeType == FileChangeType.Created && !IsExcludedFolder(path))
                    _work.Enqueue(() => Record(path, FileVersion.Folder, null, touch.Utc));
                break;

            case FileChangeType.Created or FileChangeType.Modified:
                Schedule(path, touch.Utc);
                break;

            case FileChangeType.Deleted:
            {
                Cancel(path);
                _work.Enqueue(() => ApplyDelete(path, touch.Utc));
                break;
            }

            case FileChangeType.Renamed:
            {
                if (touch.OldPath is { } oldPath)
                {
                    Cancel(oldPath);
                    // The new path is scheduled only when it is a file in scope, because its
                    // content may differ from what is carried over from the old path.
                    if (inScope && !Directory.Exists(path))
                        Schedule(path, touch.Utc);
                    _work.Enqueue(() => ApplyRename(oldPath, path, touch.Utc));
                }
                break;
            }
        }
    }

    private void Schedule(string path, DateTime touchUtc)
    {
        lock (_gate)
        {
            if (!InScope(path) || _policy.IsExcluded(path))
                return;

            if (!_pending.TryGetValue(path, out var pending))
                _pending[path] = pending = new();

            // Every event pushes the due time back a full quiet period from now, so a burst of
            // saves is captured once, after the last one.
            pending.DueUtc = DateTime.UtcNow + QuietPeriod;
            // Events may arrive out of order, so the touch time only moves forward.
            if (touchUtc > pending.LastTouchUtc)
                pending.LastTouchUtc = touchUtc;

            // A fresher event deserves a fresh attempt; earlier failures were about the old content.
            pending.Attempts = 0;
        }
    }

    private void Cancel(string path)
    {
        lock (_gate)
            _pending.Remove(path);
    }

    private void ApplyDelete(string path, DateTime utc)
    {
        // The path exists again as a file, so the delete was part of a save that replaced it and
        // the new content is captured instead of recording an absence.
        if (File.Exists(path))
            Schedule(path, utc);
        else if (!Directory.Exists(path))
        {
            var latest = _db.GetLatestFileVersion(path);
            // Only a file whose latest version says present becomes absent; if it is already
            // absent or unknown, the path is treated as a deleted folder and its children are
            // checked.
            if (latest is { IsPresent: true })
            {
                Record(path, FileVersion.Absent, null, utc);
                return;
            }

            // A deleted folder reports only itself, so every file recorded under it that is gone
            // now becomes absent too.
            foreach (var child in _db.GetLatestFileVersionsUnder(path))
                if (!File.Exists(child.Path))
                    Record(child.Path, FileVersion.Absent, null, utc);
        }
    }

    private void ApplyRename(string oldPath, string newPath, DateTime utc)
    {
        var fromInScope = InScopeLocked(oldPath);
        var toInScope = InScopeLocked(newPath);

        if (Directory.Exists(newPath))
        {
            // A folder has no content of its own; what is recorded for its files is what matters.
            if (fromInScope)
                foreach (var child in _db.GetLatestFileVersionsUnder(oldPath))
                {
                    // The part of each child path below the old folder is appended to the new
                    // folder path, for example old C:\a\x with child C:\a\x\f.txt renamed to
                    // C:\a\y gives C:\a\y\f.txt.
                    var movedTo = newPath + child.Path[oldPath.Length..];
                    // The old path is marked absent before the carry so each file's old and new
                    // timelines both show the move.
                    Record(child.Path, FileVersion.Absent, null, utc);

                    // Carry the last known version over to where each file now lives, so the
                    // timeline of the renamed folder continues instead of restarting at a scan.
                    if (toInScope && !IsExcluded(movedTo))
                        Carry(movedTo, child, utc);
                }

            // Files in the renamed folder that have no recorded version yet are only found by
            // scanning it.
            if (toInScope && !IsExcludedFolder(newPath))
                _scanRequests.Add(new Root(newPath, true));
            return;
        }

        var from = fromInScope ? _db.GetLatestFileVersion(oldPath) : null;
        if (from is { IsPresent: true })
        {
            Record(oldPath, FileVersion.Absent, null, utc);

            if (toInScope && !IsExcluded(newPath))
                Carry(newPath, from, utc);
        }
    }

    /// <summary>Gives a file's latest recorded content to its new path after a rename.</summary>
    private void Carry(string path, FileVersion from, DateTime utc)
    {
        lock (_captureLock)
        {
            if (_db.RecordFileVersion(path, from.Kind, from.Hash, utc, from.SizeBytes, from.ModifiedUtc, LastEventId(path)))
                Interlocked.Increment(ref _carried);
        }
    }

    private void Record(string path, string kind, string? hash, DateTime utc)
    {
        try
        {
            lock (_captureLock)
                if (_db.RecordFileVersion(path, kind, hash, utc, fileEventId: LastEventId(path)) && kind == FileVersion.Absent)
                    Interlocked.Increment(ref _absent);
        }
        catch (Exception ex)
        {
            NoteError("recording " + kind, path, ex);
        }
    }

    // -- capturing ----------------------------------------------------------

    /// <summary>Applies due renames and deletes, and captures files that have gone quiet.</summary>
    private void Tick()
    {
        // A timer callback can fire while the previous tick is still capturing; the flag makes the
        // late one return at once instead of running two ticks side by side.
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
            return;

        try
        {
            while (_work.TryDequeue(out var work))
            {
                try { work(); }
                catch (Exception ex) { NoteError("applying a rename or delete", null, ex); }
            }

            CaptureDue(false);
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>Applies queued changes and captures everything still waiting, without waiting for
    /// quiet periods to end.</summary>
    public void Flush()
    {
        // Unlike the tick, a flush waits for a running tick to finish, so everything queued before
        // the call has been applied when it returns.
        while (Interlocked.Exchange(ref _ticking, 1) == 1)
            Thread.Sleep(10);

        try
        {
            while (_work.TryDequeue(out var work))
            {
                try { work(); }
                catch (Exception ex) { NoteError("applying a rename or delete", null, ex); }
            }

            CaptureDue(true);
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    public void CaptureDue(bool all, bool stopping = false)
    {
        var now = DateTime.UtcNow;
        List<(string Path, PendingCapture Capture)> due;
        SnapshotPolicy policy;

        lock (_gate)
        {
            // Due captures are taken out of the map while the gate is held, so a new event for the
            // same path starts a fresh capture instead of changing one being read.
            due = _pending
                .Where(p => all || p.Value.DueUtc <= now)
                .Select(p => (p.Key, p.Value))
                .ToList();

            foreach (var (path, _) in due)
                _pending.Remove(path);

            policy = _policy;
        }

        foreach (var (path, pending) in due)
        {
            try { CaptureOne(path, pending, policy, stopping); }
            catch (Exception ex) { NoteError("capturing", path, ex); }
        }
    }

    private void CaptureOne(string path, PendingCapture capture, SnapshotPolicy policy, bool stopping)
    {
        // A file written within the quiet period is still being saved, so it waits until it has
        // been untouched for the whole period. A timestamp in the future does not hold it back.
        if (!stopping)
        {
            try
            {
                var modified = File.GetLastWriteTimeUtc(path);
                var now = DateTime.UtcNow;
                // A write time in the future fails the first test, so a clock skew cannot hold a
                // file back forever.
                if (modified <= now && now - modified < QuietPeriod)
                {
                    // The file comes due a full quiet period after its last write, for example
                    // written at 10:00:00.300 it is read no earlier than 10:00:00.800.
                    Requeue(path, capture, modified + QuietPeriod);
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Always before touching the file store or its database rows, so a scan and the pre-edit
        // capture can never interleave.
        lock (_captureLock)
        {
            var result = _store.Capture(path, policy.MaxFileBytes);

            switch (result.Outcome)
            {
                case CaptureOutcome.Stored:
                    _db.RecordSnapshotObject(result.Hash!, result.SizeBytes, result.StoredBytes);
                    Count(_db.RecordFileVersion(path, FileVersion.Version, result.Hash,
                        capture.LastTouchUtc, result.SizeBytes, result.ModifiedUtc,
                        LastEventId(path), Sources.Watcher), ref _stored);
                    break;

                case CaptureOutcome.TooLarge:
                    // Recorded rather than silently dropped: "skipped" is itself information.
                    Count(_db.RecordFileVersion(path, FileVersion.Skipped, null,
                        capture.LastTouchUtc, result.SizeBytes, result.ModifiedUtc,
                        LastEventId(path)), ref _skipped);
                    break;

                case CaptureOutcome.Unreadable:
                    // With six attempts the file is read at most six times, about two seconds
                    // apart, before a skipped version is recorded; while stopping it is recorded
                    // as skipped at once.
                    if (capture.Attempts + 1 < MaxReadAttempts && !stopping)
                    {
                        capture.Attempts++;
                        Requeue(path, capture, DateTime.UtcNow + RetryDelay);
                    }
                    else
                        // A version that says we *tried* beats none at all, which would read as a
                        // file we forgot existed.
                        Count(_db.RecordFileVersion(path, FileVersion.Skipped, null,
                            capture.LastTouchUtc, result.SizeBytes, result.ModifiedUtc,
                            LastEventId(path)), ref _skipped);
                    break;

                case CaptureOutcome.Missing:
                    // The delete that follows this will record the absence.
                    break;
            }
        }
    }

    /// <summary>
    /// Takes a copy of a file that is about to be edited, right now, so the version about to be
    /// replaced is kept. A capture already waiting for the file is taken over by this copy; if the
    /// file cannot be read, that capture goes back to waiting and <c>InUse</c> is returned.
    /// </summary>
    public PreEditOutcome CaptureBeforeEdit(string path)
    {
        PendingCapture? pending;
        SnapshotPolicy policy;

        lock (_gate)
        {
            if (!TakingCopies || !InScope(path))
                return PreEditOutcome.NotCovered;
            if (_policy.IsExcluded(path))
                return PreEditOutcome.Excluded;

            // A pending capture for this very save is satisfied by this copy; keep its attempt count
            // so it does not go back around from scratch.
            _pending.Remove(path, out pending);
            policy = _policy;
        }

        if (!File.Exists(path))
            return PreEditOutcome.NoFile;

        // Without a waiting capture there is no watcher time for this save, so the moment of the
        // copy stands in.
        var touch = pending?.LastTouchUtc ?? DateTime.UtcNow;

        lock (_captureLock)
        {
            switch (_store.Capture(path, policy.MaxFileBytes))
            {
                case { Outcome: CaptureOutcome.Stored } result:
                    _db.RecordSnapshotObject(result.Hash!, result.SizeBytes, result.StoredBytes);
                    // False from the database means the content equals the latest recorded
                    // version, so nothing new was added.
                    if (!_db.RecordFileVersion(path, FileVersion.Version, result.Hash,
                            touch, result.SizeBytes, result.ModifiedUtc, LastEventId(path), Sources.PreEdit))
                    {
                        Interlocked.Increment(ref _unchanged);
                        return PreEditOutcome.Unchanged;
                    }
                    Interlocked.Increment(ref _stored);
                    Interlocked.Increment(ref _preEdits);
                    return PreEditOutcome.Stored;

                case { Outcome: CaptureOutcome.TooLarge } result:
                    Count(_db.RecordFileVersion(path, FileVersion.Skipped, null,
                        touch, result.SizeBytes, result.ModifiedUtc, LastEventId(path), Sources.PreEdit), ref _skipped);
                    return PreEditOutcome.TooLarge;

                case { Outcome: CaptureOutcome.Missing }:
                    return PreEditOutcome.NoFile;

                // Unreadable content lands here; with no waiting capture nothing is requeued and
                // the file is only picked up by a later event or scan.
                default:
                    // Unreadable right now; the scheduled capture or the next scan still covers it.
                    if (pending is not null)
                        Requeue(path, pending, DateTime.UtcNow + RetryDelay);
                    return PreEditOutcome.InUse;
            }
        }
    }

    private void Count(bool added, ref long counter)
    {
        if (added)
            Interlocked.Increment(ref counter);
        else
            Interlocked.Increment(ref _unchanged);
    }

    private void Requeue(string path, PendingCapture capture, DateTime dueUtc)
    {
        lock (_gate)
        {
            // A newer event may have arrived while this one was being read; its timing wins.
            if (_pending.TryGetValue(path, out var newer))
            {
                if (capture.LastTouchUtc > newer.LastTouchUtc)
                    newer.LastTouchUtc = capture.LastTouchUtc;
                return;
            }

            capture.DueUtc = dueUtc;
            _pending[path] = capture;
        }
    }

    /// <summary>The event this version answers, if the watcher caused it.</summary>
    private long? LastEventId(string path) =>
        _lastEventIds.TryGetValue(path, out var id) ? id : null;

    // -- scanning -----------------------------------------------------------

    private sealed record Root(string Path, bool IncludeSubfolders, long? FolderId = null);

    private sealed class PendingCapture
    {
        public DateTime DueUtc;
        public DateTime LastTouchUtc;
        public int Attempts;
    }

    /// <summary>Which path recorded a version.</summary>
    public static class Sources
    {
        public const string Watcher = "watcher";
        public const string Scan = "scan";
        public const string PreEdit = "pre-edit";
    }

    private void ScanLoop()
    {
        try
        {
            foreach (var root in _scanRequests.GetConsumingEnumerable(_stopping.Token))
            {
                try
                {
                    // No scan runs while copies are switched off.
                    if (TakingCopies)
                        Scan(root);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // One failed scan must not stop the scan thread.
                    NoteError("scanning", root.Path, ex);
                }

                // Counted whether the scan ran, failed or was skipped because copies were off, so
                // the number follows requests handled.
                Interlocked.Increment(ref _scansCompleted);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sweeps a folder: every file whose content differs from its latest version gets a new one,
    /// and files on record that are gone now are recorded absent. A file recorded with the same
    /// size and write time is taken as unchanged and not read. Once a watched folder's first sweep
    /// is done, its undo promise starts (SnapshotsFromUtc): from then on its files have copies.
    /// </summary>
    private void Scan(Root root)
    {
        SnapshotPolicy policy;
        lock (_gate)
            policy = _policy;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in EnumerateFiles(root, policy))
        {
            _stopping.Token.ThrowIfCancellationRequested();
            seen.Add(path);
            Interlocked.Increment(ref _scannedFiles);
            // A file waiting for its quiet period is about to be captured anyway.
            if (IsPending(path))
                continue;

            lock (_captureLock)
            {
                var latest = _db.GetLatestFileVersion(path);
                try
                {
                    var info = new FileInfo(path);
                    if (latest is { Kind: FileVersion.Version or FileVersion.Skipped } && latest.SizeBytes == info.Length
                        && latest.ModifiedUtc == info.LastWriteTimeUtc)
                        continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

                var readUtc = DateTime.UtcNow;
                var result = _store.Capture(path, policy.MaxFileBytes);
                switch (result.Outcome)
                {
                    case CaptureOutcome.Stored:
                        if (RecordStored(path, result, readUtc))
                            Interlocked.Increment(ref _scanChanges);
                        else
                            Interlocked.Increment(ref _unchanged);
                        break;

                    case CaptureOutcome.TooLarge:
                        if (_db.RecordFileVersion(path, FileVersion.Skipped, null, readUtc, result.SizeBytes,
                                result.ModifiedUtc, source: Sources.Scan))
                        {
                            Interlocked.Increment(ref _skipped);
                            Interlocked.Increment(ref _scanChanges);
                        }
                        break;

                    case CaptureOutcome.Unreadable:
                        // Retried the way a watched change is, then recorded as skipped.
                        Schedule(path, readUtc);
                        break;
                }
            }
        }

        var now = DateTime.UtcNow;
        foreach (var gone in _db.GetLatestFileVersionsUnder(root.Path))
        {
            if (!seen.Contains(gone.Path) && !IsPending(gone.Path) && !File.Exists(gone.Path))
            {
                Record(gone.Path, FileVersion.Absent, null, now);
                Interlocked.Increment(ref _scanChanges);
            }
        }

        if (root.FolderId is { } folderId)
            _db.SetSnapshotsFromUtc(folderId, DateTime.UtcNow);
    }

    /// <summary>
    /// Records a copy that a scan has stored as the file's latest version.
    /// </summary>
    private bool RecordStored(string path, CaptureResult result, DateTime readUtc)
    {
        _db.RecordSnapshotObject(result.Hash!, result.SizeBytes, result.StoredBytes);

        var added = _db.RecordFileVersion(path, FileVersion.Version, result.Hash, readUtc,
            result.SizeBytes, result.ModifiedUtc, source: Sources.Scan);
        if (added)
            Interlocked.Increment(ref _stored);

        return added;
    }

    private IEnumerable<string> EnumerateFiles(Root root, SnapshotPolicy policy)
    {
        var folders = new Stack<string>();
        folders.Push(root.Path);

        while (folders.Count > 0)
        {
            var folder = folders.Pop();

            // A folder that disappears or that we are not allowed to read is skipped.
            string[] files, subfolders;
            try
            {
                files = Directory.GetFiles(folder);
                // Without subfolders only the root's own files are read.
                subfolders = root.IncludeSubfolders ? Directory.GetDirectories(folder) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files)
                if (!policy.IsExcluded(file) && !IsOwnData(file) && !Services.SwapFiles.IsSwapFile(file))
                    yield return file;

            foreach (var subfolder in subfolders)
            {
                // The own-data check adds a separator because the data directory prefix ends with
                // one.
                if (policy.SkipFolders.Contains(Path.GetFileName(subfolder)) ||
                    IsOwnData(subfolder + Path.DirectorySeparatorChar))
                {
                    continue;
                }

                // Reparse points are not followed, so a link cannot lead the scan outside the
                // folder or round in a loop.
                try
                {
                    // An unreadable attribute is treated like a reparse point and skipped.
                    if (new DirectoryInfo(subfolder).Attributes.HasFlag(FileAttributes.ReparsePoint))
                        continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                folders.Push(subfolder);
            }
        }
    }

    private bool IsPending(string path)
    {
        lock (_gate)
            return _pending.ContainsKey(path);
    }

    /// <summary>
    /// Removes history that has aged out and copies nothing refers to any more, when a clean-up is due.
    /// </summary>
    private void CleanUpIfDue()
    {
        try
        {
            if (!SnapshotCleanup.IsDue(_db.GetLastSnapshotCleanupUtc(), DateTime.UtcNow))
                return;

            CleanUpNow();
        }
        catch (Exception ex) { NoteError("cleaning up", null, ex); }
    }

    public SnapshotCleanupResult CleanUpNow()
    {
        SnapshotPolicy policy;
        lock (_gate)
            policy = _policy;

        SnapshotCleanupResult result;
        // Clean-up holds the capture lock so no capture adds a version or stored copy while old
        // ones are being removed.
        lock (_captureLock)
            result = SnapshotCleanup.Run(_db, _store, policy, DateTime.UtcNow);

        _log($"Snapshot clean-up: {result.VersionsRemoved:N0} old history row(s), {result.CopiesRemoved:N0} unused copies, {result.CopiesEvicted:N0} evicted for space, {result.StraysRemoved:N0} strays; {result.BytesFreed:N0} bytes freed, store {result.StoreBytes:N0} bytes.");
        return result;
    }

    public void ClearHistory()
    {
        lock (_captureLock)
        {
            // History, stored copies and event ids are cleared under one lock, so no capture can
            // write a version that refers to a deleted copy.
            _db.ClearSnapshotHistory();
            _store.DeleteAll();
            _lastEventIds.Clear();
        }

        List<Root> roots;
        lock (_gate)
            roots = [.. _roots];

        // Each root is rescanned so the cleared history starts again from the files as they are
        // now.
        foreach (var root in roots)
            _scanRequests.Add(root);

        _log($"Snapshot history cleared; taking a fresh baseline of {roots.Count} folder(s).");
    }

    private bool InScopeLocked(string path)
    {
        lock (_gate)
            return InScope(path);
    }

    private bool InScope(string path)
    {
        if (IsOwnData(path))
            return false;

        foreach (var root in _roots)
        {
            // The separator keeps a root from matching a sibling folder whose name begins with the
            // root's name.
            if (!path.StartsWith(root.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            // A root without subfolders covers only files directly inside it.
            if (root.IncludeSubfolders ||
                String.Equals(Path.GetDirectoryName(path), root.Path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsExcluded(string path)
    {
        lock (_gate)
            return _policy.IsExcluded(path);
    }

    /// <summary>Whether the current policy excludes this folder.</summary>
    private bool IsExcludedFolder(string path)
    {
        lock (_gate)
            return _policy.IsExcludedFolder(path);
    }

    private bool IsOwnData(string path) =>
        path.StartsWith(_ownDataDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>Counts an error and logs it, at most once a minute so one repeating fault cannot
    /// flood the log.</summary>
    private void NoteError(string what, string? path, Exception ex)
    {
        Interlocked.Increment(ref _errors);

        var now = DateTime.UtcNow.Ticks;
        // Only the thread that wins the swap logs, so errors raised together produce a single log
        // line per minute.
        var last = Interlocked.Read(ref _lastErrorLogTicks);
        if (now - last < TimeSpan.TicksPerMinute)
            return;
        if (Interlocked.CompareExchange(ref _lastErrorLogTicks, now, last) != last)
            return;

        _log($"Snapshots: error {what}{(path == null ? "" : " " + path)}: {ex.GetType().Name}: {ex.Message}");
    }

    public void Dispose()
    {
        // Cancelling first ends the scan thread's wait, and the timers are disposed before the
        // queue is drained here so no tick runs alongside.
        _stopping.Cancel();
        using (var ticked = new ManualResetEvent(false))
            if (_tickTimer?.Dispose(ticked) == true)
                ticked.WaitOne(); // a tick already running ends first
        _cleanupTimer?.Dispose();
        _scanRequests.CompleteAdding();
        _scanThread?.Join(TimeSpan.FromSeconds(5));

        while (_work.TryDequeue(out var work))
        {
            try { work(); }
            catch (Exception ex) { NoteError("applying a rename or delete", null, ex); }
        }

        // Stopping skips the quiet-period check and records unreadable files as skipped at once
        // rather than requeueing them.
        CaptureDue(all: true, stopping: true);
    }
}
