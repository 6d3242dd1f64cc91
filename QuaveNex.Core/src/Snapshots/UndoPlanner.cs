using System.IO;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex.Snapshots;

/// <summary>
/// What is currently on disk at a path: whether it exists, its hash when it is small
/// enough to hash, its size and its modified time.
/// </summary>
public sealed record DiskState(bool Exists, string? Hash, long Size, DateTime? ModifiedUtc)
{
    public static readonly DiskState Absent = new(false, null, 0, null);

    /// <summary>
    /// Compares equal only for the same content, or, when unhashed, the same size and modified
    /// ticks; "absent" for a missing file.
    /// </summary>
    public string Signature
        => Exists ? Hash is null ? "meta:" + Size + ":" + ModifiedUtc?.Ticks : "sha256:" + Hash : "absent";

    public static DiskState Read(string path, long maxHashBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return Absent;
            // Files over the policy limit get no hash, so they can be compared only by size and
            // modified time.
            var hash = info.Length <= maxHashBytes ? SnapshotStore.HashFile(path) : null;
            return new DiskState(true, hash, info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Exists is checked again because the failure may come from hashing a file that is
            // there but locked; no hash or size is reported then.
            return new DiskState(File.Exists(path), null, 0, null);
        }
    }
}

/// <summary>
/// Works out what an undo of a session would do to each path the session touched,
/// from each file's version before the session and what is on disk now.
/// Reads the database and the disk, writes nothing.
/// </summary>
public sealed partial class UndoPlanner
{
    private readonly DatabaseManager _db;
    private readonly SnapshotStore? _store;

    /// <param name="store">Used to check that a snapshot's content is still there.</param>
    public UndoPlanner(DatabaseManager db, SnapshotStore? store = null)
    {
        _db = db;
        _store = store;
    }

    public UndoPlan? Plan(long sessionId)
    {
        var session = _db.GetAgentSession(sessionId);
        if (session is null) return null;
        var events = _db.GetSessionEventRows(sessionId);
        var folders = _db.GetMonitoredFolders();
        var policy = _db.GetSnapshotPolicy();

        // Everything the session touched, as observed by the monitor: path -> [first, last] UTC.
        var touches = new Dictionary<string, (DateTime First, DateTime Last)>(StringComparer.OrdinalIgnoreCase);
        void Touch(string path, DateTime utc)
            => touches[path] = touches.TryGetValue(path, out var t) ? (utc < t.First ? utc : t.First, utc > t.Last ? utc : t.Last) : (utc, utc);
        foreach (var e in events)
        {
            Touch(e.FullPath, e.DetectedUtc);
            if (e.OldPath is not null) Touch(e.OldPath, e.DetectedUtc);
        }

        // Versions recorded at the times of the session's events.
        var versions = _db.GetFileVersionsAt(events.Select(r => r.DetectedUtc));
        // Folders the session created rather than files it changed.
        var createdFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in versions)
            if (v.Kind == "folder") createdFolders.Add(v.Path);
            else Touch(v.Path, v.AtUtc);

        // What is on disk at each path now, read once per path.
        var disk = new Dictionary<string, DiskState>(StringComparer.OrdinalIgnoreCase);
        // Caches each path's state so hashing happens once per path, even though PairMoves asks
        // for the same paths many times.
        DiskState StateNow(string path) => disk.TryGetValue(path, out var d) ? d : disk[path] = DiskState.Read(path, policy.MaxFileBytes);

        var related = versions.Select(v => v.Path).ToList();
        // A renamed path is a folder if it exists as one now or if recorded versions lie beneath
        // it, since a folder moved away may no longer exist.
        foreach (var e in events.Where(r => r.ChangeType == FileChangeType.Renamed))
            if (Directory.Exists(e.FullPath) || IsFolderByHistory(e.FullPath, related))
                createdFolders.Add(e.FullPath);

        var items = new List<UndoPlanItem>();
        // Ordered so the plan lists paths the same way on every run, case-insensitively like the
        // dictionaries.
        foreach (var (path, (first, last)) in touches.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A path that is a folder now, was created as a folder, or has recorded versions
            // beneath it is left to AddFolderRemovals instead of being planned as a file.
            if (createdFolders.Contains(path) || Directory.Exists(path) || IsFolderByHistory(path, related)) continue;
            items.Add(PlanFile(sessionId, path, first, last, folders, policy, StateNow(path)));
        }

        PairMoves(items, StateNow);
        AddFolderRemovals(items, createdFolders);

        return new UndoPlan(sessionId, session.Agent, session.EditorAmbiguous, session.FirstUtc, session.LastUtc, DateTime.UtcNow, items);
    }

    private UndoPlanItem PlanFile(long sessionId, string path, DateTime first, DateTime last,
        IReadOnlyList<MonitoredFolder> folders, SnapshotPolicy policy, DiskState disk)
    {
        static string LaterText(LaterChange change)
            => $"{change.ChangeType} later by {change.AgentName ?? change.ProcessName ?? "someone"} at {change.DetectedUtc.ToLocalTime():g}";

        var excludedFolder = policy.SkippedFolderOf(path);
        if (excludedFolder is not null)
            return new UndoPlanItem(path, UndoAction.NotCovered,
                "In a folder snapshots skip (" + Path.GetFileName(excludedFolder) + "), so its earlier version wasn't kept.", null, null, null, null, null, null, excludedFolder);
        if (policy.IsExcluded(path))
            return new UndoPlanItem(path, UndoAction.NotCovered, "Of a type that snapshots skip, so its earlier version wasn't kept.", null, null, null, null, null, null, null);

        var covering = CoveringFolder(path, folders);
        if (covering is null)
            return new UndoPlanItem(path, UndoAction.NotCovered, "Not in a folder with snapshots on, so its earlier version wasn't kept.", null, null, null, null, null, null, null);
        // Snapshots must have been on before the session's first touch; otherwise the version
        // before it may predate coverage and be stale.
        if (covering.SnapshotsFromUtc is not { } enabledAt || enabledAt > first)
            return new UndoPlanItem(path, UndoAction.NotCovered, "Snapshots weren't on for this folder yet when the session changed it.", null, null, null, null, null, null, null);

        var before = _db.GetFileVersionBefore(path, first);
        var wanted = Want(path, before, disk);
        UndoPlanItem Conflict(string why) => wanted with
        {
            Action = UndoAction.Conflict,
            IfForced = wanted.Action,
            Detail = why + "; left as it is. " + wanted.Detail,
        };

        // Neither outcome changes the disk, so checking for later changes would only turn them
        // into conflicts.
        if (wanted.Action is UndoAction.CantRestore or UndoAction.AlreadyAsBefore) return wanted;

        // Was it changed after the session? How the session left it is the last version
        // up to its last write plus the debounce window, cut short by any later change.
        var later = _db.GetLaterChange(path, last, sessionId);
        // The extra 250 ms past the debounce window lets a version recorded just after the last
        // event still count as how the session left the file.
        var edge = last + FileMonitorService.DebounceWindow + TimeSpan.FromMilliseconds(250);
        if (later is not null && later.DetectedUtc < edge)
            edge = later.DetectedUtc > last ? later.DetectedUtc : last.AddTicks(1);
        var endVersion = _db.GetFileVersionBefore(path, edge);
        // Only a hashed version, or one with a recorded size, can be checked against the disk.
        if (endVersion is not null && CanCompare(endVersion))
        {
            if (!Matches(disk, endVersion))
                return Conflict(later is not null ? LaterText(later) : "Changed since the session left it");
            // A later change that was undone again is not a conflict, but the note keeps it
            // visible.
            if (later is not null) return wanted with { Detail = wanted.Detail + " (" + LaterText(later) + ", but it's back to how the session left it.)" };
            return wanted;
        }
        if (later is not null)
            return Conflict(LaterText(later) + ". QuaveNexAI has no record of how the session left this file");
        // With no end version, the newest record stands in for the session's result; disagreement
        // with disk means something unrecorded changed it.
        if (!Matches(disk, _db.GetLatestFileVersion(path)))
            return Conflict("Changed since QuaveNexAI last recorded it. QuaveNexAI has no record of how the session left this file");
        return wanted with { Detail = wanted.Detail + " (QuaveNexAI has no record of how the session left this file; nothing has changed it since, as far as QuaveNexAI knows.)" };
    }

    /// <summary>
    /// Clause order matters: the already-as-before checks come before the missing-copy check, so a
    /// matching file is never reported as unrestorable.
    /// </summary>
    private UndoPlanItem Want(string path, FileVersion? before, DiskState disk) => before?.Kind switch
    {
        null or "absent" when !disk.Exists => new UndoPlanItem(path, UndoAction.AlreadyAsBefore, "Didn't exist before the session, and doesn't now.", null, null, null, disk.Signature, null, null, null),
        null or "absent" => new UndoPlanItem(path, UndoAction.Remove, "Created by the session; goes to the Recycle Bin.", null, null, null, disk.Signature, null, null, null),
        "version" when disk.Exists && disk.Hash == before.Hash => new UndoPlanItem(path, UndoAction.AlreadyAsBefore, "Already as it was before the session.", null, null, null, disk.Signature, null, before.AtUtc, null),
        "version" when !SnapshotStore.IsValidHash(before.Hash) || _store?.Contains(before.Hash!) == false =>
            new UndoPlanItem(path, UndoAction.CantRestore, "Its earlier version's copy is missing.", null, null, null, disk.Signature, null, before.AtUtc, null),
        "version" when !disk.Exists =>
            new UndoPlanItem(path, UndoAction.Restore, $"Deleted or renamed away by the session; restored from {before.AtUtc.ToLocalTime():g}.", null, before.Hash, null, disk.Signature, null, before.AtUtc, null),
        "version" => new UndoPlanItem(path, UndoAction.Revert, $"Changed by the session; back to the version from {before.AtUtc.ToLocalTime():g}.", null, before.Hash, null, disk.Signature, null, before.AtUtc, null),
        _ when disk.Exists && before!.SizeBytes is { } size && disk.Size == size
               && disk.ModifiedUtc == before.ModifiedUtc
            => new UndoPlanItem(path, UndoAction.AlreadyAsBefore, "Already as it was before the session.", null, null, null, disk.Signature, null, before.AtUtc, null),
        _ => new UndoPlanItem(path, UndoAction.CantRestore, before!.Kind == "evicted"
            ? "Its earlier copy was removed to keep the snapshot store under its size limit."
            : "Its earlier version was too large, or locked, when it changed, so it wasn't copied.", null, null, null, disk.Signature, null, before.AtUtc, null),
    };

    /// <summary>
    /// Finds files the session moved: an item to restore, or one that can't be restored,
    /// whose path is gone is paired with a file the session created that has the same
    /// content, or the same size and date, and the pair becomes one Move back.
    /// </summary>
    private void PairMoves(List<UndoPlanItem> items, Func<string, DiskState> disk)
    {
        var removes = items.Where(i => i.Action == UndoAction.Remove).ToList();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (item.Action is not (UndoAction.Restore or UndoAction.CantRestore) || disk(item.Path).Exists) continue;
            // One tick past the recorded time fetches that same version again, to read its size
            // and modified time.
            var before = _db.GetFileVersionBefore(item.Path, (item.BeforeUtc ?? DateTime.MinValue).AddTicks(1));
            UndoPlanItem? match = null;
            if (item.Action == UndoAction.Restore)
                match = removes.FirstOrDefault(r => disk(r.Path).Hash is { } hash && hash == item.RestoreHash);
            else if (before is { SizeBytes: { } size, ModifiedUtc: { } modified })
                // A rename keeps the size and modified time, so match on those.
                match = removes.FirstOrDefault(r =>
                {
                    var d = disk(r.Path);
                    return d is { Exists: true } && d.Size == size && d.ModifiedUtc == modified;
                });
            if (match is null) continue;
            // Each created file can pair with only one gone item.
            removes.Remove(match);
            items.Remove(match);
            var at = items.IndexOf(item);
            items[at] = item with
            {
                Action = UndoAction.Move,
                Detail = "Renamed or moved by the session; moved back from " + match.Path + ".",
                MoveFrom = match.Path,
                MoveFromExpected = match.Expected,
                RestoreHash = null,
            };
            // Removing the match may shift the item down by one; resetting to its current index
            // makes the loop's increment resume right after it, skipping nothing.
            index = at; // Carry on after the item, whose index may have shifted.
        }
    }

    /// <summary>
    /// Folders the session created, removed only when the undo leaves them empty.
    /// The deepest go first, so a tree that was created goes in one pass.
    /// </summary>
    private static void AddFolderRemovals(List<UndoPlanItem> items, HashSet<string> createdFolders)
    {
        // Entries the undo itself takes away: removed files, sources of moves back, and folders
        // already planned for removal.
        var goingAway = new HashSet<string>(items.Where(i => i.Action == UndoAction.Remove).Select(i => i.Path)
                                                 .Concat(items.Where(i => i.Action == UndoAction.Move).Select(i => i.MoveFrom!)),
            StringComparer.OrdinalIgnoreCase);
        // Files the undo writes into place; a folder holding any of them stays.
        var files = items.Where(i => i.Action is UndoAction.Revert or UndoAction.Restore or UndoAction.Move).Select(i => i.Path).ToList();
        // Longest paths first, so a child folder planned for removal is already in "goingAway" when
        // its parent is checked.
        foreach (var folder in createdFolders.OrderByDescending(f => f.Length))
        {
            if (!Directory.Exists(folder)) continue;
            bool empty;
            try
            {
                // Empty means every entry now inside is going away and no restored or moved file
                // lands under it.
                empty = Directory.EnumerateFileSystemEntries(folder).All(goingAway.Contains) &&
                        !files.Any(p => p.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (!empty) continue;
            items.Add(new UndoPlanItem(folder, UndoAction.RemoveFolder, "Folder created by the session; removed, as undo leaves it empty.", null, null, null, null, null, null, null));
            goingAway.Add(folder);
        }
    }

    private static MonitoredFolder? CoveringFolder(string path, IReadOnlyList<MonitoredFolder> folders)
        => folders.Where(f => f.IsEnabled && f.Snapshots)
                  .Where(f => { var root = f.Path.TrimEnd(Path.DirectorySeparatorChar); return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && (f.IncludeSubfolders || string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)); })
                  .OrderByDescending(f => f.Path.Length).FirstOrDefault();

    private static bool IsFolderByHistory(string path, IReadOnlyList<string> relatedPaths)
        => relatedPaths.Any(p => p.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>An absence, a hashed version, or one with a recorded size can be checked against the disk.</summary>
    private static bool CanCompare(FileVersion version)
        => version.Kind == FileVersion.Absent || version.Hash is not null || version.SizeBytes is not null;

    private static bool Matches(DiskState disk, FileVersion? version) => version?.Kind switch
    {
        null or "absent" => !disk.Exists,
        "version" => disk.Exists && disk.Hash is { } hash && hash == version.Hash,
        _ => disk.Exists && (version!.SizeBytes is not { } size || disk.Size == size && disk.ModifiedUtc == version.ModifiedUtc),
    };
}
