using QuaveNex.Models;

namespace QuaveNex.Attribution;

/// <summary>
/// One file's net result for a session: what the edits amounted to once churn, renames and creation/deletion
/// pairs were netted out, i.e. how it stood when it ended versus when it began.
/// </summary>
public sealed record SessionFile(
    /// <summary>The file's path at the end of the session.</summary>
    string Path,
    SessionFileOutcome Outcome,
    /// <summary>Where the file came from, when a <see cref="FileChangeType.Renamed"/> moved it; otherwise null.</summary>
    string? RenamedFrom,
    DateTime FirstUtc,
    DateTime LastUtc,
    /// <summary>How many changes touched it, however many writes each of those covered.</summary>
    int Changes,
    IReadOnlyList<string> Programs);

/// <summary>
/// A file's net result over a session, named by how it stood when it ended against when it began: one a session
/// brought in (<see cref="Created"/>), one that was already there and ends changed (<see cref="Changed"/>), one it
/// removed (<see cref="Deleted"/>), or one that came and went inside the session and leaves nothing (<see cref="Temporary"/>).
/// </summary>
public enum SessionFileOutcome
{
    /// <summary>Created during the session.</summary>
    Created,

    /// <summary>Already there when the session began and still there at the end.</summary>
    Changed,

    /// <summary>Removed during the session; leaves nothing behind.</summary>
    Deleted,

    /// <summary>Came and went within the session, so nothing is left of it.</summary>
    Temporary,
}

/// <summary>
/// One detected change for <see cref="SessionSummarizer"/>: the path it touched, the path it moved from when it is a
/// rename, and what process, when one was known, made it.
/// </summary>
public readonly record struct SessionChange(
    /// <summary>The path the change is about (the destination, for a rename).</summary>
    string FullPath,
    /// <summary>The path it moved from, when the change is a <see cref="FileChangeType.Renamed"/>; otherwise null.</summary>
    string? OldPath,
    FileChangeType ChangeType,
    /// <summary>When the driver detected the change, in UTC.</summary>
    DateTime DetectedUtc,
    string? ProcessName);

/// <summary>
/// Boils a session's change log down to what each file came out as, so finishing a session can say "here is
/// what it really changed" without someone scrolling through everything in between.
/// </summary>
public static class SessionSummarizer
{
    /// <summary>
    /// The net result of every change in <paramref name="changes"/>: one entry per path the session touched,
    /// with the churn, renames and creation-then-deletion pairs in between netted out.
    /// </summary>
    /// <param name="existedBefore">
    /// Asked, when a rename lands on a path the log has not touched yet and whose source came in during the
    /// session, whether that path already existed at the given time. Left out, such a path counts as new.
    /// </param>
    public static IReadOnlyList<SessionFile> Summarize(IEnumerable<SessionChange> changes, Func<string, DateTime, bool>? existedBefore = null)
    {
        // Paths compare case-insensitively, so "A.txt" and "a.txt" share one track.
        Dictionary<string, Track> tracks = new(StringComparer.OrdinalIgnoreCase);
        List<Track> order = [];

        Track Get(string path, DateTime utc, bool existedBeforeIfNew)
        {
            if (!tracks.TryGetValue(path, out Track? track))
            {
                track = new Track { Path = path, ExistedBefore = existedBeforeIfNew, Exists = existedBeforeIfNew, FirstUtc = utc, LastUtc = utc };
                tracks[path] = track;
                order.Add(track);
            }

            return track;
        }

        void Note(Track track, SessionChange change)
        {
            // Changes can arrive out of order, so LastUtc only moves forward; FirstUtc stays the
            // time of first sight.
            track.LastUtc = change.DetectedUtc > track.LastUtc ? change.DetectedUtc : track.LastUtc;
            track.Changes++;

            string? processName = change.ProcessName;
            if (processName is { Length: > 0 } && !track.Programs.Contains(processName, StringComparer.OrdinalIgnoreCase))
                track.Programs.Add(processName);
        }

        foreach (SessionChange change in changes)
        {
            // QuaveNex's own changes and pathless records never create a track, so they cannot
            // appear in a summary.
            if (change.ChangeType == FileChangeType.QuaveNex || string.IsNullOrEmpty(change.FullPath))
                continue;

            switch (change.ChangeType)
            {
                case FileChangeType.Created:
                case FileChangeType.CreateFolder:
                {
                    // A create seen first counts as new; a create on a path already tracked keeps
                    // that track's ExistedBefore, so delete-then-create nets to Changed.
                    Track track = Get(change.FullPath, change.DetectedUtc, false);
                    track.Exists = true;
                    Note(track, change);
                    break;
                }

                case FileChangeType.Deleted:
                {
                    // A delete of a path never seen before means the file was there at the start,
                    // so it is a Deleted file rather than a Temporary one.
                    Track track = Get(change.FullPath, change.DetectedUtc, true);
                    track.Exists = false;
                    Note(track, change);
                    break;
                }

                case FileChangeType.Renamed when change.OldPath is { Length: > 0 }:
                {
                    // The old name is gone. The new one may already be tracked as its own path, in which case
                    // the two merge: note the event on the old name's track, then fold it into the new one.
                    Track source = Get(change.OldPath, change.DetectedUtc, true);
                    // Source is marked gone and noted before the merge, so the rename itself
                    // counts once toward Changes and its program is kept.
                    source.Exists = false;
                    Note(source, change);

                    // The old name is dropped from the lookup so a later change at that path
                    // starts a fresh track instead of reviving the moved file.
                    tracks.Remove(change.OldPath);

                    tracks.TryGetValue(change.FullPath, out Track? target);
                    // Only asked when the new name is untracked and the source was born in this
                    // session; a source that existed before already makes the result count as
                    // existed-before, so the callback is not needed.
                    bool targetExisted = target is null && !source.ExistedBefore && existedBefore?.Invoke(change.FullPath, source.FirstUtc) == true;

                    Track merged = new()
                    {
                        Path = change.FullPath,
                        ExistedBefore = target?.ExistedBefore ?? source.ExistedBefore || targetExisted,
                        Exists = true,
                        // Where it came from: the new name's own origin when it was already tracked; otherwise,
                        // for a file that was there before, an earlier hop's origin or this one's source. A file
                        // the session itself brought in keeps no origin.
                        RenamedFrom = target is not null ? target.RenamedFrom : source.ExistedBefore ? source.RenamedFrom ?? source.Path : null,
                        FirstUtc = target is null ? source.FirstUtc : Min(target.FirstUtc, source.FirstUtc),
                        LastUtc = target is null || source.LastUtc > target.LastUtc ? source.LastUtc : target.LastUtc,
                        Changes = source.Changes + (target?.Changes ?? 0),
                    };
                    // Programs are unioned case-insensitively so a program seen under both names
                    // appears once; source programs come first.
                    merged.Programs.AddRange(source.Programs.Concat(target?.Programs ?? []).Distinct(StringComparer.OrdinalIgnoreCase));

                    tracks[change.FullPath] = merged;
                    // Both old entries leave the order list, so a path that was tracked under two
                    // names yields a single summary entry.
                    if (target is not null)
                        order.Remove(target);
                    order.Remove(source);
                    order.Add(merged);
                    break;
                }

                default:
                {
                    // Modified, Save, and a Renamed event that named no old path all leave the file on disk:
                    // record the change against it, creating the track only if this is the first sight of it.
                    Track track = Get(change.FullPath, change.DetectedUtc, true);
                    track.Exists = true;
                    Note(track, change);
                    break;
                }
            }
        }

        // Output follows first sighting, except that a rename moves the merged track to where the
        // rename happened, so a renamed file is listed at the point of its last rename.
        return order.Select(t =>
        {
            // The switch covers all four pairs, so outcome is never null and .Value cannot throw.
            SessionFileOutcome? outcome = (t.ExistedBefore, t.Exists) switch
            {
                (false, true) => SessionFileOutcome.Created,
                (true, true) => SessionFileOutcome.Changed,
                (true, false) => SessionFileOutcome.Deleted,
                (false, false) => SessionFileOutcome.Temporary,
            };

            return new SessionFile(t.Path, outcome.Value, t.RenamedFrom, t.FirstUtc, t.LastUtc, t.Changes, t.Programs);
        }).ToList();
    }

    /// <summary>
    /// The longest folder every file in <paramref name="files"/> is under. Null when there are no files or they
    /// share no folder.
    /// </summary>
    public static string? CommonFolder(IEnumerable<SessionFile> files)
    {
        List<SessionFile> all = files.ToList();

        // Temporary files left nothing behind, so they do not count toward where the session's work lives.
        List<SessionFile> real = [.. all.Where(f => f.Outcome != SessionFileOutcome.Temporary)];
        // When every file was temporary, fall back to all of them so a session of only scratch
        // files still has a folder.
        List<string> parents = (real.Count > 0 ? real : all).Select(f => Path.GetDirectoryName(f.Path)).OfType<string>().ToList();
        if (parents.Count == 0)
            return null;

        // Paths are split on the platform's separator; "C:\\work\\a" and "C:\\work\\b" share depth 2,
        // giving "C:\\work".
        string[] shared = parents[0].TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        int depth = shared.Length;

        foreach (string parent in parents.Skip(1))
        {
            string[] parts = parent.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            int match = 0;
            while (match < depth && match < parts.Length && string.Equals(parts[match], shared[match], StringComparison.OrdinalIgnoreCase))
                match++;
            depth = match;
        }

        // No shared first segment, such as files on two drives, means there is no common folder.
        if (depth == 0)
            return null;

        string folder = string.Join(Path.DirectorySeparatorChar, shared.Take(depth));
        // A shared drive alone gives "C:", which names the current folder on that drive, so the
        // backslash is restored to mean its root.
        return folder.EndsWith(':') ? folder + Path.DirectorySeparatorChar : folder;
    }

    private sealed class Track
    {
        public required string Path;
        public bool ExistedBefore;
        public bool Exists;
        public string? RenamedFrom;
        public DateTime FirstUtc;
        public DateTime LastUtc;
        public int Changes;
        public readonly List<string> Programs = [];
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
