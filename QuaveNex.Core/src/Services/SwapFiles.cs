using System.Text.RegularExpressions;

namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/SwapFiles.cs — swap-file name patterns
//
// Two kinds of working file show up in the middle of a rename swap:
//   name.fsundo-XXXXXXXX — an undo temp name
//   ~RFxxxxxxxx.TMP      — a replace-backup name
//
// Keep all the rules in this one place.
public static partial class SwapFiles
{
    /// <summary>Marker carried by undo temp-file names.</summary>
    public const string UndoTempMarker = ".fsundo-";

    /// <summary>
    /// The eight hex digits must end the name, so "a.txt.fsundo-1234abcd" matches but
    /// "a.fsundo-1234abcd.txt" does not.
    /// </summary>
    [GeneratedRegex(@"\.fsundo-[0-9a-f]{8}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UndoTempPattern();

    /// <summary>
    /// One or more hex digits, any case, then ".TMP" at the very end of the path.
    /// </summary>
    [GeneratedRegex(@"~RF[0-9a-f]+\.TMP$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReplaceBackupPattern();

    /// <summary>True for an undo temp name or a replace-backup name.</summary>
    public static bool IsSwapFile(string path) => IsUndoTemp(path) || IsReplaceBackup(path);

    /// <summary>True for a <c>name.fsundo-XXXXXXXX</c> undo temp name.</summary>
    public static bool IsUndoTemp(string path) => UndoTempPattern().IsMatch(path);

    /// <summary>True for a <c>~RFxxxxxxxx.TMP</c> replace-backup name.</summary>
    public static bool IsReplaceBackup(string path) => ReplaceBackupPattern().IsMatch(path);

    /// <summary>The user-facing path a swap file stands for; any other path is returned as-is.</summary>
    public static string RealPathOf(string path)
    {
        // The undo pattern is tried first; a path matching it is stripped of the marker and never
        // checked as a backup.
        var undo = UndoTempPattern().Match(path);
        if (undo.Success)
        {
            // Everything before the marker: "C:\d\a.txt.fsundo-1234abcd" gives "C:\d\a.txt".
            return path[..undo.Index];
        }

        var backup = ReplaceBackupPattern().Match(path);
        // Cuts at "~RF", so "C:\d\~RF1a2b.TMP" gives "C:\d\", the folder rather than a file name.
        return backup.Success ? path[..backup.Index] : path;
    }
}
