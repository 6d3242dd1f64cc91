using QuaveNex.Models;

namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/TrayAlertPicker.cs — pick the event a tray alert names
//
// A burst routinely holds many events per file. The alert names the newest event whose watched
// folder has alerts enabled; the pick is factored out where it can be tested without spinning up
// a monitor.
public static class TrayAlertPicker
{
    /// <summary>The newest event in a burst whose folder has alerts enabled, or <c>null</c> if none do.</summary>
    public static FileEventRecord? Pick(
        IEnumerable<FileEventRecord> newestFirst,
        IReadOnlyList<MonitoredFolder> folders)
    {
        // Order matters: the caller must pass the burst newest first, since the first qualifying
        // row wins.
        foreach (var row in newestFirst)
        {
            var folder = FindFolder(row.FullPath, folders);
            // Rows outside every enabled folder, or in a folder with alerts off, are passed over.
            if (folder is not { SendAlerts: true }) continue;

            return row;
        }

        // Also null for an empty burst.
        return null;
    }

    /// <summary>
    /// The enabled watched folder that owns <paramref name="path"/>, or null. Non-recursive folders
    /// only own their own directory; among nested folders the deepest one claims the file.
    /// </summary>
    public static MonitoredFolder? FindFolder(string path, IReadOnlyList<MonitoredFolder> folders)
    {
        MonitoredFolder? best = null;
        foreach (var folder in folders)
        {
            if (!folder.IsEnabled) continue;

            // Trimming lets "C:\Work" and "C:\Work\" compare alike before the separator is
            // appended.
            var root = folder.Path.TrimEnd(Path.DirectorySeparatorChar);
            // Appending the separator stops "C:\Work" from claiming "C:\Workshop\a.txt"; the
            // folder path itself never matches.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!folder.IncludeSubfolders)
            {
                // A non-recursive folder owns only files directly inside it, so
                // "C:\Work\sub\a.txt" is rejected by "C:\Work".
                var dir = Path.GetDirectoryName(path)?.TrimEnd(Path.DirectorySeparatorChar);
                if (!string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) continue;
            }

            // Longest root wins: "C:\Work\App" beats "C:\Work"; on equal length the earlier folder
            // stays.
            if (best is null || root.Length > best.Path.TrimEnd(Path.DirectorySeparatorChar).Length)
            {
                best = folder;
            }
        }

        return best;
    }
}
