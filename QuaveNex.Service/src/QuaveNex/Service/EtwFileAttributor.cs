using QuaveNex.Attribution;
using QuaveNex.Models;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaveNex.Service;

/// <summary>
/// Watches the whole machine's disk activity through kernel tracing so a
/// change in a watched folder can be traced back to the program that made it.
/// </summary>
public sealed class EtwFileAttributor : IFileAttributor, IDisposable
{
    // How far around a detected change a touch may lie to count for it.
    private static readonly TimeSpan MatchBefore = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MatchAfter = TimeSpan.FromSeconds(2);

    // How long after a program's write a System flush is still credited to
    // that program.
    private static readonly TimeSpan LazyWriteWindow = TimeSpan.FromMinutes(2);

    // How long touches and writers are remembered before they are pruned.
    private static readonly TimeSpan ForgetTouchesAfter = TimeSpan.FromMinutes(2);

    // Touches by the same program closer together than this count as one.
    private static readonly TimeSpan SameProgramSpacing = TimeSpan.FromSeconds(1);

    private const int FileRenameInformation = 10;
    private const int FileDispositionInformation = 13;
    private const int FileDispositionInformationEx = 64;
    private const int FileRenameInformationEx = 65;

    private readonly ProcessTracker _tracker;
    private readonly Action<string> _log;
    private readonly DevicePathConverter _paths = new();

    public const string DefaultSessionName = "QuaveNex-Monitor";
    private readonly string _ownDataDirectory;
    private readonly string _sessionName;

    // Recent touches of each path, ordered by time, oldest first.
    private readonly record struct Touch(int Pid, DateTime Utc);

    // Only the most recent touches of a path are kept.
    private const int TouchesKeptPerPath = 6;

    private readonly object _gate = new();
    private readonly Dictionary<string, List<Touch>> _touches = new(StringComparer.OrdinalIgnoreCase);

    // The last program to write each file, by file key, file object and
    // path, so a System flush can be credited back to it.
    private readonly Dictionary<ulong, Touch> _writerByFileKey = new();
    private readonly Dictionary<ulong, Touch> _writerByFileObject = new();
    private readonly Dictionary<string, Touch> _writerByPath = new(StringComparer.OrdinalIgnoreCase);

    // Programs that renamed a file, by file key, until the kernel reports
    // the file's new name.
    private readonly Dictionary<ulong, Touch> _renamerByFileKey = new();
    private static readonly TimeSpan RenameNameWindow = TimeSpan.FromSeconds(2);

    // Reported for System touches that no program's write accounts for.
    private static readonly FileAttribution SystemAttribution =
        new(SystemPid, SystemProgramName, $"{SystemProgramName}({SystemPid})");

    private volatile string[] _roots = [];
    // Every process-state time in this class is UTC. Trace timestamps are
    // converted through TraceClock, which measures the kernel clock against
    // the OS clock and re-aligns when the two stop agreeing.
    private readonly TraceClock _clock = new();

    private TraceEventSession? _session;
    private Thread? _thread;
    private System.Threading.Timer? _pruneTimer;

    public EtwFileAttributor(ProcessTracker tracker, string ownDataDirectory,
        Action<string> log, string sessionName = DefaultSessionName)
    {
        _tracker = tracker;
        _sessionName = sessionName;
        _log = log;
        _clock.Realigned += change => _log(
            $"Kernel trace clock re-aligned by {change:c} (the PC slept or its clock changed).");
        // The trailing separator keeps a sibling folder with a longer name from matching the data
        // directory prefix.
        _ownDataDirectory = Path.GetFullPath(ownDataDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    public bool IsRunning { get; private set; }

    /// <summary>How many folders the tracing currently keeps touches for.</summary>
    public int RootCount => _roots.Length;

    public long FileEventsSeen;
    public long TouchesRecorded;
    public long SystemWritesReattributed;
    public long SystemWritesUnattributed;
    public long RenameTargetsCredited;
    public long Lookups;
    public long LookupsMatched;

    // Trace time as UTC wall-clock time.
    private DateTime Wall(DateTime traceTime) => _clock.ToWallClock(traceTime.ToUniversalTime());

    /// <summary>How many times the clock measurement had to be re-taken.</summary>
    public int ClockRealignments => _clock.Realignments;

    /// <summary>
    /// Events that disagreed with the measured clock.
    /// </summary>
    public int ClockStrayEvents => _clock.StrayEvents;
    // PID 4 performs deferred flushes for other programs. A System event is
    // credited to the program that last wrote the same file when that write
    // is recent enough; otherwise it stays with the System.
    private const int SystemPid = 4;
    public const string SystemProgramName = "System";
    /// <summary>Why monitoring is off, for the tray and the log.</summary>
    public string? FailureReason { get; private set; }

    /// <summary>Events the session lost because the consumer fell behind.</summary>
    public int EventsLost => _session?.EventsLost ?? 0;

    /// <summary>
    /// Tells the callbacks which directories are worth remembering touches
    /// for — everything else is dropped before it is even converted to a
    /// path, which keeps the memory used proportional to the folders being
    /// watched rather than to all of Windows.
    /// </summary>
    public void SetRoots(IEnumerable<string> roots)
    {
        // The array is replaced in one assignment. Callbacks read it through a local copy and
        // never see it half-built.
        _roots = roots
            .Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool Start()
    {
        try
        {
            if (TraceEventSession.IsElevated() != true)
                throw new UnauthorizedAccessException("kernel tracing needs administrator rights");

            _session = new TraceEventSession(_sessionName)
            {
                StopOnDispose = true,
            };
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.Thread
                | KernelTraceEventParser.Keywords.DiskFileIO | KernelTraceEventParser.Keywords.FileIOInit,
                KernelTraceEventParser.Keywords.None);

            var kernel = _session.Source.Kernel;
            kernel.ProcessStart += p => _tracker.OnStart(
                p.ProcessID, p.ParentID, p.ImageFileName, p.CommandLine, Wall(p.TimeStamp));
            // Processes already running when the session starts are reported without a start time.
            kernel.ProcessDCStart += p => _tracker.OnStart(
                p.ProcessID, p.ParentID, p.ImageFileName, p.CommandLine, startUtc: null);
            kernel.ProcessStop += p => _tracker.OnStop(p.ProcessID, Wall(p.TimeStamp));

            kernel.FileIOCreate += OnCreate;
            kernel.FileIOWrite += d => OnFileEvent(d.FileName, d.ProcessID, d.TimeStamp,
                d.FileKey, d.FileObject, isWrite: true);
            kernel.FileIODelete += d => OnFileEvent(d.FileName, d.ProcessID, d.TimeStamp,
                d.FileKey, d.FileObject, isWrite: false);
            kernel.FileIORename += d =>
            {
                // The new name arrives later as a separate name event;
                // remember who renamed the file so that event can be
                // credited to them.
                NoteRename(d.FileKey, d.ProcessID, d.TimeStamp);
                // The rename is also recorded as a touch on the old path, which Attribute checks
                // first.
                OnFileEvent(d.FileName, d.ProcessID, d.TimeStamp,
                    d.FileKey, d.FileObject, isWrite: false);
            };
            kernel.FileIOFileCreate += d => OnNameCreated(
                d.FileName, d.FileKey, d.TimeStamp);
            kernel.FileIOSetInfo += d =>
            {
                // The parser reports the information class as a number.
                if (d.InfoClass is FileRenameInformation or FileRenameInformationEx)
                    NoteRename(d.FileKey, d.ProcessID, d.TimeStamp);

                if (d.InfoClass is FileRenameInformation or FileDispositionInformation
                                or FileDispositionInformationEx or FileRenameInformationEx)
                    OnFileEvent(d.FileName, d.ProcessID, d.TimeStamp,
                        d.FileKey, d.FileObject, isWrite: false);
            };

            // Parse on its own thread: Process() blocks until the session
            // ends.
            _thread = new Thread(() =>
            {
                // Process() returns when the session is disposed. Only an exception marks
                // monitoring as stopped here.
                try { _session.Source.Process(); }
                catch (Exception ex)
                {
                    _log($"Kernel tracing stopped unexpectedly: {ex.GetType().Name}: {ex.Message}");
                    IsRunning = false;
                }
            })
            { IsBackground = true, Name = "ETW" };
            _thread.Start();

            // Pruning runs every minute on a timer thread, so it takes _gate like the event
            // callbacks.
            _pruneTimer = new System.Threading.Timer(_ => Prune(),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            IsRunning = true;
            return true;
        }
        catch (Exception ex)
        {
            FailureReason = $"{ex.GetType().Name}: {ex.Message}";
            // _session is published before EnableKernelProvider, so a failed
            // enable would leave a session running and holding its name.
            // A half-started session must not outlive its own failure.
            _session?.Dispose();
            _session = null;
            return false;
        }
    }

    private void NoteRename(ulong fileKey, int pid, DateTime timeStamp)
    {
        // A zero file key cannot be matched to the later name event, and System renames are never
        // credited.
        if (fileKey == 0 || IsSystemPid(pid)) return;
        lock (_gate) _renamerByFileKey[fileKey] = new(pid, Wall(timeStamp));
    }

    private void OnNameCreated(string? rawPath, ulong fileKey, DateTime timeStamp)
    {
        var utc = Wall(timeStamp);
        lock (_gate)
        {
            // The pending rename is removed whether or not it falls within the window, so each
            // rename can credit at most one name event.
            if (!_renamerByFileKey.Remove(fileKey, out var pending)) return;
            // Duration() makes the 2-second window symmetric, because per-CPU delivery can bring
            // the name event before the rename.
            if ((utc - pending.Utc).Duration() > RenameNameWindow) return;
            var path = Normalize(rawPath);
            if (path == null) return;

            AddTouch(path, new(pending.Pid, utc));
            RenameTargetsCredited++;
        }
    }

    private void OnCreate(FileIOCreateTraceData d)
    {
        // Opening an existing file never changes it: scanners, the
        // shell's icon and thumbnail lookups, antivirus and the
        // watcher's own reads all do it, and remembering those touches
        // lets them supersede the write a moment later. Open-if, Supersede
        // and Create can still establish an output stream.
        if (d.CreateDisposition == CreateDisposition.OPEN_EXISTING) return;
        OnFileEvent(d.FileName, d.ProcessID, d.TimeStamp, 0, d.FileObject, isWrite: true);
    }

    private void OnFileEvent(string? rawPath, int pid, DateTime timeStamp,
        ulong fileKey, ulong fileObject, bool isWrite)
    {
        var utc = Wall(timeStamp);
        Interlocked.Increment(ref FileEventsSeen);

        // Normalising is the expensive part, and most file activity in
        // an ordinary session is outside the folders we watch.
        var path = Normalize(rawPath);
        if (path == null) return;

        lock (_gate)
        {
            if (IsSystemPid(pid))
            {
                // Reattribution runs before any touch is added, so a reattributed flush is stored
                // under the writer's pid, not the System's.
                if (TryFindRecentWriter(fileKey, fileObject, path, utc, out var writer))
                {
                    pid = writer;
                    SystemWritesReattributed++;
                }
                else
                {
                    SystemWritesUnattributed++;
                    // When a program touched this path within the match
                    // window, the System's event adds nothing and would
                    // only push that program's touch aside.
                    if (_touches.TryGetValue(path, out var history)
                        && history.Any(t => !IsSystemPid(t.Pid) && utc - t.Utc < MatchBefore))
                        return;
                    pid = SystemPid;
                }
            }
            else if (isWrite)
            {
                var t = new Touch(pid, utc);
                // A write is remembered under every handle the event carries, so a later System
                // flush can match it by whichever one it reports.
                if (fileKey != 0) _writerByFileKey[fileKey] = t;
                if (fileObject != 0) _writerByFileObject[fileObject] = t;
                _writerByPath[path] = t;
            }

            AddTouch(path, new(pid, utc));
            TouchesRecorded++;
        }
    }

    public FileAttribution? Attribute(string path, string? oldPath,
        FileChangeType changeType, DateTime detectedUtc)
    {
        Interlocked.Increment(ref Lookups);

        // For a rename the old path is asked first, since the touches were
        // recorded under it; a match found there is copied to the new path
        // so later lookups find it.
        Touch? touch = default;
        lock (_gate)
        {
            // The old path is checked before the new path because rename touches were recorded
            // under the old name.
            foreach (var candidate in changeType == FileChangeType.Renamed
                ? new[] { oldPath, path } : new[] { path })
            {
                if (candidate is null || !_touches.TryGetValue(candidate, out var history)) continue;

                // The latest touch inside the window wins: from 10 seconds before detection to 2
                // seconds after. Example: detection at 12:00:10 accepts touches from 12:00:00
                // through 12:00:12.
                var match = history.FindLastIndex(t =>
                    t.Utc >= detectedUtc - MatchBefore && t.Utc <= detectedUtc + MatchAfter);
                if (match < 0) continue;

                var found = history[match];
                touch = found;
                // A match found under the old name is copied to the new name, so a later lookup of
                // the new name alone still finds it.
                if (changeType == FileChangeType.Renamed && candidate != path)
                {
                    AddTouch(path, found);
                }
                break;
            }
        }

        if (touch is not { } t) return null;
        Interlocked.Increment(ref LookupsMatched);

        // A touch left with the System is one no program's write could
        // account for.
        return IsSystemPid(t.Pid) ? SystemAttribution : _tracker.Attribute(t.Pid);
    }

    private void AddTouch(string path, Touch touch)
    {
        if (!_touches.TryGetValue(path, out var history))
            _touches[path] = history = new(2);

        // A script touches a path many times a second while it runs.
        // Recorded verbatim, that burst would fill the list, so it is
        // collapsed to one entry stamped with its first touch, while a
        // program's later, genuinely new activity still files in front of
        // it as a distinct time. Keyed on the most recent entry only.
        if (history.Count > 0 && history[^1].Pid == touch.Pid
            && touch.Utc >= history[^1].Utc
            && touch.Utc - history[^1].Utc < SameProgramSpacing)
        {
            return;
        }

        // Ordered by time, not arrival order: ETW delivers per CPU buffer,
        // so events from different moments can come back interleaved.
        var i = history.Count;
        while (i > 0 && history[i - 1].Utc > touch.Utc) i--;

        // This guard fires only on an exact duplicate.
        if (i > 0 && history[i - 1] == touch) return;

        history.Insert(i, touch);
        // The list is capped at six entries and the earliest is dropped first. A late-arriving old
        // touch can therefore be inserted and then removed straight away.
        if (history.Count > TouchesKeptPerPath) history.RemoveAt(0);
    }

    /// <summary>
    /// Finds the program that last wrote this file, looked up by file key,
    /// then by file object, then by path, and accepted only while that write
    /// is recent enough to account for a lazily flushed one.
    /// </summary>
    private bool TryFindRecentWriter(ulong fileKey, ulong fileObject, string path,
        DateTime utc, out int pid)
    {
        Touch t = default;
        // The file key is tried first, then the file object, then the path. Zero keys are skipped
        // because the create path passes 0 as its file key.
        var found = (fileKey != 0 && _writerByFileKey.TryGetValue(fileKey, out t))
            || (fileObject != 0 && _writerByFileObject.TryGetValue(fileObject, out t))
            || _writerByPath.TryGetValue(path, out t);
        pid = t.Pid;
        // pid is set even when no recent writer is found, so callers must read it only when this
        // returns true.
        return found && utc - t.Utc < LazyWriteWindow;
    }

    private string? Normalize(string? rawPath)
    {
        if (string.IsNullOrEmpty(rawPath)) return null;
        // Trailing separators are removed so a folder and its entries compare the same way
        // against roots that end in a separator.
        var path = _paths.ToDosPath(rawPath).TrimEnd(Path.DirectorySeparatorChar);

        // Our own log, state and cache directories churn constantly
        // and must never count as evidence about anything.
        if (path.StartsWith(_ownDataDirectory, StringComparison.OrdinalIgnoreCase)) return null;

        var roots = _roots;
        foreach (var root in roots)
        {
            // Roots end in a separator, so C:\data\ does not match C:\database.
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return path;
        }
        return null;
    }

    /// <summary>
    /// The pids -1 and 0 are treated the same as the System pid 4.
    /// </summary>
    private static bool IsSystemPid(int pid) => pid is -1 or 0 or SystemPid;

    private void Prune()
    {
        // The cutoff uses the current UTC time, which matches stored times because every touch
        // goes through Wall.
        var cutoff = DateTime.UtcNow - ForgetTouchesAfter;
        lock (_gate)
        {
            // Each list is ordered by time, so its last entry is the newest. A path is forgotten
            // only when even that entry is past the cutoff.
            foreach (var path in _touches.Where(p => p.Value[^1].Utc < cutoff)
                                         .Select(p => p.Key).ToList())
                _touches.Remove(path);

            RemoveOlder(_writerByPath, cutoff);
            RemoveOlder(_writerByFileKey, cutoff);
            RemoveOlder(_writerByFileObject, cutoff);
            RemoveOlder(_renamerByFileKey, cutoff);
        }
        _tracker.Prune(DateTime.UtcNow);
    }

    private static void RemoveOlder<TKey>(Dictionary<TKey, Touch> map, DateTime cutoff) where TKey : notnull
    {
        foreach (var key in map.Where(p => p.Value.Utc < cutoff).Select(p => p.Key).ToList())
            map.Remove(key);
    }

    public void Dispose()
    {
        // The timer stops first so no prune overlaps teardown. Disposing the session ends
        // Process(), which lets the join finish.
        _pruneTimer?.Dispose();
        _session?.Dispose();
        _thread?.Join(TimeSpan.FromSeconds(5));
        IsRunning = false;
    }

}

/// <summary>
/// The kernel reports paths as \Device\HarddiskVolume3\games\...; everything
/// else in this ecosystem compares DOS paths.
/// </summary>
internal sealed class DevicePathConverter
{
    private readonly List<(string Device, string Dos)> _map = [];

    public DevicePathConverter()
    {
        // Only Windows names paths by device; elsewhere they pass through as they are.
        if (!OperatingSystem.IsWindows()) return;
        foreach (var drive in DriveInfo.GetDrives())
        {
            var letter = drive.Name.TrimEnd('\\');
            var sb = new StringBuilder(1024);
            // Drives QueryDosDevice cannot resolve are left out, and their paths come back
            // unchanged.
            if (QueryDosDevice(letter, sb, sb.Capacity) > 0)
                _map.Add((sb.ToString(), letter));
        }
    }

    public string ToDosPath(string path)
    {
        // The \??\ prefix is stripped so those paths can be matched against device names too.
        if (path.StartsWith("\\??\\", StringComparison.Ordinal)) path = path[4..];
        foreach (var (device, dos) in _map)
        {
            // Appending a backslash to the device name keeps HarddiskVolume1 from matching
            // HarddiskVolume10.
            if (path.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                return dos + path[device.Length..];
        }
        return path;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
}
