namespace QuaveNex.Snapshots;

/// <summary>
/// What snapshots capture and what retention keeps. MaxFileBytes is the single-capture cap;
/// the skip lists keep binary and regenerated trees out whatever the monitored folder says;
/// KeepDays and MaxStoreBytes are the two limits retention enforces.
/// </summary>
public sealed record SnapshotPolicy(
    long MaxFileBytes,
    IReadOnlyCollection<string> SkipFolders,
    IReadOnlyCollection<string> SkipExtensions,
    int KeepDays,
    long MaxStoreBytes)
{
    /// <summary>
    /// 25 MiB is 26,214,400 bytes; 2048 MiB is 2,147,483,648 bytes, the 2 GB store cap.
    /// </summary>
    public const long DefaultMaxFileBytes = 25L * 1024 * 1024;
    public const int DefaultKeepDays = 7;
    public const long DefaultMaxStoreBytes = 2048L * 1024 * 1024;

    /// <summary>Shipped seeds of the skip lists.</summary>
    public static readonly string[] BuiltInSkipFolders =
    [
        ".git", "node_modules", "bin", "obj", ".vs",
    ];

    public static readonly string[] BuiltInSkipExtensions =
    [
        ".iso", ".vhdx", ".vmdk", ".mp4", ".mkv", ".zip",
    ];

    /// <summary>The defaults with only the built-in skip lists.</summary>
    public static SnapshotPolicy Default { get; } = Create(
        DefaultMaxFileBytes,
        Array.Empty<string>(),
        Array.Empty<string>(),
        DefaultKeepDays,
        DefaultMaxStoreBytes);

    /// <summary>
    /// The effective policy: the built-in trees and extensions plus the user's additions —
    /// cleaned and case-insensitive.
    /// </summary>
    public static SnapshotPolicy Create(
        long maxFileBytes,
        IEnumerable<string> userSkipFolders,
        IEnumerable<string> userSkipExtensions,
        int keepDays,
        long maxStoreBytes)
    {
        // Matching is OrdinalIgnoreCase, so "Node_Modules" matches the built-in "node_modules".
        var folders = new HashSet<string>(BuiltInSkipFolders, StringComparer.OrdinalIgnoreCase);
        // Slashes are trimmed from both ends, so "/dist/" and "dist" add the same entry; blanks
        // are dropped.
        foreach (var f in userSkipFolders.Select(f => f.Trim().Trim('\\', '/'))
                                         .Where(f => f.Length > 0)) folders.Add(f);

        var extensions = new HashSet<string>(BuiltInSkipExtensions, StringComparer.OrdinalIgnoreCase);
        // A missing dot is added so the entry matches Path.GetExtension, turning "psd" into
        // ".psd".
        foreach (var e in userSkipExtensions.Select(e => e.Trim()).Where(e => e.Length > 0))
            extensions.Add(e.StartsWith('.') ? e : "." + e);

        return new SnapshotPolicy(maxFileBytes, folders, extensions, keepDays, maxStoreBytes);
    }

    /// <summary>
    /// A root-relative path is excluded when any folder component is on the skip list or its
    /// extension is. Root files always decide on extension alone.
    /// </summary>
    public bool IsExcluded(string path)
    {
        // Both separators are split on, so "a/bin/x.cs" and "a\\bin\\x.cs" both hit "bin".
        var parts = path.Split('\\', '/');
        // The last part is the file name, so a file called "bin" is never taken for a skipped
        // folder.
        for (int i = 0; i < parts.Length - 1; i++)
            if (SkipFolders.Contains(parts[i])) return true;
        // GetExtension keeps the dot, and for "archive.tar.zip" it gives only ".zip".
        return SkipExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>Whether this folder itself, or a folder it lies in, is on the skip list.</summary>
    public bool IsExcludedFolder(string path) => SkippedFolderOf(path + Path.DirectorySeparatorChar) is not null;

    /// <summary>
    /// The monitored-root-relative path of the first folder on the skip list, or null — the
    /// path the activity banner names to the user.
    /// </summary>
    public string? SkippedFolderOf(string path)
    {
        var parts = path.Split('\\', '/');
        for (int i = 0; i < parts.Length - 1; i++)
            if (SkipFolders.Contains(parts[i]))
                return string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, i + 1);
        return null;
    }
}
