using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex.Services;

/// <summary>
/// Watches the enabled folders and hands each change to the pipeline, to be logged. On every
/// <see cref="Start"/> it reads the folders from the database again, so a reload is a Start.
///
/// A save is often several writes; a change of a path that was logged less than
/// <see cref="DebounceWindow"/> ago is not logged again, though <see cref="Touched"/> still hears
/// of every change. A logged change and its touch carry the same instant, which is how the undo
/// planner finds the versions a change left. The undo's own swap files never show as themselves:
/// they are a change of the file they stand for.
/// </summary>
public sealed class FileMonitorService
{
    /// <summary>Repeated writes of one path within this window are one logged change.</summary>
    public static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan AvailabilityCheck = TimeSpan.FromSeconds(2);

    private readonly MonitoringPipeline _pipeline;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastLogged = new(StringComparer.OrdinalIgnoreCase);
    private List<MonitoredFolder> _folders = [];
    private List<string> _missing = [];
    private List<FolderStartFailure> _failures = [];
    private Timer? _availabilityTimer;
    private string _ownDataDirectory = "";

    public FileMonitorService(MonitoringPipeline pipeline, Action<string>? log = null)
    {
        _pipeline = pipeline;
        _log = log ?? (_ => { });
    }

    /// <summary>One raw change, for the snapshot capturer.</summary>
    public event Action<FileTouch>? Touched;

    /// <summary>A folder's watcher overflowed, so changes there went unseen.</summary>
    public event Action<string>? ChangesLost;

    /// <summary>A watched folder went away or came back.</summary>
    public event Action<FolderAvailabilityChange>? FolderAvailabilityChanged;

    public bool IsRunning { get; private set; }

    /// <summary>Folders that exist but could not be watched at the last start, and why.</summary>
    public IReadOnlyList<FolderStartFailure> LastStartFailures { get { lock (_gate) return _failures; } }

    /// <summary>Enabled folders that don't exist now; each is watched once it appears.</summary>
    public IReadOnlyList<string> MissingFolders { get { lock (_gate) return [.. _missing]; } }

    /// <summary>(Re)reads the enabled folders and watches them.</summary>
    public void Start()
    {
        var db = DatabaseManager.Instance;
        var enabled = db.GetMonitoredFolders().Where(f => f.IsEnabled).ToList();
        lock (_gate)
        {
            StopWatchers();
            _ownDataDirectory = Path.GetDirectoryName(Path.GetFullPath(db.DatabasePath))! + Path.DirectorySeparatorChar;
            // A folder inside another watched tree is already seen by that tree's watcher.
            _folders = enabled
                .Where(f => !enabled.Any(o => o != f && o.IncludeSubfolders && IsUnder(f.Path, o.Path)))
                .ToList();
            _failures = [];
            _missing = [];
            foreach (var folder in _folders)
            {
                if (!Directory.Exists(folder.Path))
                {
                    _missing.Add(folder.Path);
                    continue;
                }

                if (Watch(folder) is { } failure)
                {
                    _failures.Add(failure);
                }
            }

            IsRunning = true;
            _availabilityTimer ??= new Timer(_ => CheckAvailability(), null, AvailabilityCheck, AvailabilityCheck);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopWatchers();
            _availabilityTimer?.Dispose();
            _availabilityTimer = null;
            IsRunning = false;
        }
    }

    private void StopWatchers()
    {
        foreach (var watcher in _watchers.Values)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
        _lastLogged.Clear();
    }

    private FolderStartFailure? Watch(MonitoredFolder folder)
    {
        try
        {
            var watcher = new FileSystemWatcher(folder.Path)
            {
                IncludeSubdirectories = folder.IncludeSubfolders,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                InternalBufferSize = 64 * 1024,
            };
            watcher.Created += (_, e) => OnChange(folder, e.FullPath, null, FileChangeType.Created);
            watcher.Changed += (_, e) => OnChange(folder, e.FullPath, null, FileChangeType.Modified);
            watcher.Deleted += (_, e) => OnChange(folder, e.FullPath, null, FileChangeType.Deleted);
            watcher.Renamed += (_, e) => OnChange(folder, e.FullPath, e.OldFullPath, FileChangeType.Renamed);
            watcher.Error += (_, e) => OnError(folder, e.GetException());
            watcher.EnableRaisingEvents = true;
            _watchers[folder.Path] = watcher;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            // As the app's message says: Watch is turned off until the person turns it back on.
            DatabaseManager.Instance.SetMonitoredFolderEnabled(folder.Id, false);
            return new FolderStartFailure(folder.Path, ex.GetType().Name, ex.Message);
        }
    }

    private void OnChange(MonitoredFolder folder, string path, string? oldPath, FileChangeType type)
    {
        // A folder's own write time moves with every file in it; the files' changes say it all.
        if (type == FileChangeType.Modified && Directory.Exists(path))
        {
            return;
        }

        if (!Fold(ref path, ref oldPath, ref type) || IsOwnData(path))
        {
            return;
        }

        var now = DateTime.UtcNow;
        bool log;
        lock (_gate)
        {
            // A Created is debounced too: a new folder's scan below may already have logged it.
            log = type is not (FileChangeType.Modified or FileChangeType.Created)
                || !_lastLogged.TryGetValue(path, out var last) || now - last >= DebounceWindow;
            if (log && type is FileChangeType.Created or FileChangeType.Modified)
            {
                _lastLogged[path] = now;
            }
            else if (type is FileChangeType.Deleted or FileChangeType.Renamed)
            {
                _lastLogged.Remove(path);
            }

            // Bounded: old entries no longer hold anything back.
            if (_lastLogged.Count > 10_000)
            {
                _lastLogged.Clear();
            }
        }

        if (log)
        {
            _pipeline.Post(new PendingFileEvent
            {
                FullPath = path,
                OldPath = oldPath,
                ChangeType = type,
                DetectedUtc = now,
                SendAlerts = folder.SendAlerts,
            });
        }

        Touched?.Invoke(new FileTouch(path, oldPath, type, now));

        // inotify watches a new folder only once it has seen it, so what was written into it
        // before then is never reported; it is logged here instead. Windows' watcher has no such gap.
        if (log && type == FileChangeType.Created && folder.IncludeSubfolders && !OperatingSystem.IsWindows()
            && Directory.Exists(path))
        {
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }

            foreach (var entry in entries)
            {
                OnChange(folder, entry, null, FileChangeType.Created);
            }
        }
    }

    /// <summary>
    /// An undo writes beside a file and swaps the copy in; each step of that is a change of the
    /// real file. A replace-backup says nothing of which file it stood for, so it is dropped.
    /// </summary>
    private static bool Fold(ref string path, ref string? oldPath, ref FileChangeType type)
    {
        var swapped = SwapFiles.IsSwapFile(path) || (oldPath is not null && SwapFiles.IsSwapFile(oldPath));
        if (!swapped)
        {
            return true;
        }

        // Of the two names a swap rename has, the real file is the one that isn't a swap file,
        // else the one an undo temp name stands for.
        var real = !SwapFiles.IsSwapFile(path) ? path
            : oldPath is not null && !SwapFiles.IsSwapFile(oldPath) ? oldPath
            : SwapFiles.IsUndoTemp(path) ? SwapFiles.RealPathOf(path)
            : oldPath is not null && SwapFiles.IsUndoTemp(oldPath) ? SwapFiles.RealPathOf(oldPath)
            : null;
        if (real is null)
        {
            return false;
        }

        path = real;
        oldPath = null;
        type = FileChangeType.Modified;
        return true;
    }

    private bool IsOwnData(string path) =>
        path.StartsWith(_ownDataDirectory, StringComparison.OrdinalIgnoreCase);

    private static bool IsUnder(string path, string folder) =>
        path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private void OnError(MonitoredFolder folder, Exception ex)
    {
        if (ex is InternalBufferOverflowException)
        {
            _log($"Too many changes at once in {folder.Path}; some went unseen.");
            ChangesLost?.Invoke(folder.Path);
            return;
        }

        _log($"Watching {folder.Path} failed: {ex.GetType().Name}: {ex.Message}");
        CheckAvailability();
    }

    /// <summary>Starts watching folders that have appeared, and lets go of those that vanished.</summary>
    private void CheckAvailability()
    {
        var changes = new List<FolderAvailabilityChange>();
        lock (_gate)
        {
            if (!IsRunning)
            {
                return;
            }

            foreach (var folder in _folders)
            {
                var exists = Directory.Exists(folder.Path);
                if (exists && _missing.Contains(folder.Path))
                {
                    _missing.Remove(folder.Path);
                    if (Watch(folder) is { } failure)
                    {
                        _failures = [.. _failures, failure];
                    }

                    changes.Add(new FolderAvailabilityChange(folder.Path, true));
                }
                else if (!exists && _watchers.Remove(folder.Path, out var watcher))
                {
                    watcher.Dispose();
                    _missing.Add(folder.Path);
                    changes.Add(new FolderAvailabilityChange(folder.Path, false));
                }
            }
        }

        foreach (var change in changes)
        {
            FolderAvailabilityChanged?.Invoke(change);
        }
    }
}
