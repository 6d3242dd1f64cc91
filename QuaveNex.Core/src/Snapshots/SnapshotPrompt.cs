using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex.Snapshots;

/// <summary>
/// Trigger of snapshot setup: on launch, look for the most recent agent session whose changed
/// files point at folders the user monitors but has not enabled snapshots on. "Not now" equals
/// "not yet" — the prompt comes around again, pointed at the next-busiest unconfigured folder
/// in the next session.
/// </summary>
public sealed record SnapshotPrompt(long SessionId, string Agent, MonitoredFolder Folder, int Files);

public static class SnapshotPromptFinder
{
    /// <summary>
    /// How recent a session must be to prompt — "now", not the whole history. Generous
    /// enough that a user reading the tray icon while an agent works is still asked.
    /// </summary>
    public static readonly TimeSpan Recent = TimeSpan.FromMinutes(30);

    public static SnapshotPrompt? Find(DatabaseManager db, IReadOnlySet<long> alreadyAsked, DateTime nowUtc)
    {
        // System-auto-added folders and folders the user opted out of are never proposed.
        var candidates = db.GetMonitoredFolders()
            .Where(f => f.IsEnabled && !f.Snapshots && !f.SnapshotPromptOff && !f.IsSystemAutoAdded)
            .ToList();
        // With no candidate folders, no session can point anywhere, so the session lookup is
        // skipped.
        if (candidates.Count == 0) return null;

        foreach (var session in db.GetAgentSessions(20))
        {
            // Sessions already prompted are skipped, which lets "not now" move the prompt to a
            // later session.
            if (session.LastUtc < nowUtc - Recent || alreadyAsked.Contains(session.Id)) continue;

            // Ties on count fall to whichever group OrderByDescending keeps first.
            var busiest = db.GetAgentSessionFiles(session.Id)
                // Stillborn temp files have nothing to snapshot — sessions qualify on real files.
                .Where(f => f.Outcome != SessionFileOutcome.Temporary)
                .Select(f => (File: f, Folder: CoveringFolder(f.Path, candidates)))
                .Where(x => x.Folder is not null)
                .GroupBy(x => x.Folder!.Id)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (busiest is not null)
                return new SnapshotPrompt(session.Id, session.Agent, busiest.First().Folder!, busiest.Count());
        }
        return null;
    }

    /// <summary>
    /// The configured folder a changed file falls under — by the same rule the watcher uses
    /// to discover files (FileWatchService.ToRelativePath). Deepest match wins, so a file
    /// inside a subtree that is itself monitored points at the subtree.
    /// </summary>
    private static MonitoredFolder? CoveringFolder(string path, IReadOnlyList<MonitoredFolder> folders) =>
        folders
            .Where(f =>
            {
                // The trailing separator is trimmed before one is appended, so "C:\\Work\\"
                // matches "C:\\Work\\a.txt" but never "C:\\Workbench\\a.txt".
                var trimmed = f.Path.TrimEnd(Path.DirectorySeparatorChar);
                return path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && (f.IncludeSubfolders || string.Equals(Path.GetDirectoryName(path), trimmed, StringComparison.OrdinalIgnoreCase));
            })
            .OrderByDescending(f => f.Path.Length)
            .FirstOrDefault();
}
