namespace QuaveNex;

using QuaveNex.Compare;

/// <summary>
/// One side of a line-by-line compare. Text is null when nothing can be shown, and then Note says
/// why; an empty Text stands for a file that didn't exist.
/// </summary>
public sealed record CompareSide(string Label, string? Text, string? Note)
{
    /// <summary>
    /// 2 MiB, applied to the stored size, the fetched copy and the file on disk alike.
    /// </summary>
    private const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// One side of a compare built from a stored version. The label carries the version's
    /// local time.
    /// </summary>
    public static CompareSide FromVersion(string label,
        Models.FileVersion? version, Func<string, string, byte[]?> readCopy)
    {
        if (version is null)
        {
            return new CompareSide(label, null, "No copy: snapshots weren't keeping this file then.");
        }

        label += $" ({version.AtUtc.ToLocalTime():ddd M/d h:mm:ss tt})";
        switch (version.Kind)
        {
            // Empty text rather than null, so the compare shows every line of the other side as
            // added or removed.
            case "absent": return new CompareSide(label, "", "The file didn't exist.");
            case "skipped": return new CompareSide(label, null,
                "No copy was kept: too large, a skipped type, or locked when it changed.");
            case "evicted": return new CompareSide(label, null,
                "Its copy was removed to keep the snapshot store under its size limit.");
        }

        // A null SizeBytes fails this test, so an unknown size still goes on to fetch the copy.
        if (version.SizeBytes > MaxBytes)
        {
            return new CompareSide(label, null, TooLarge(version.SizeBytes.Value));
        }

        // Without a hash there is no key to look up, so this is reported as a failed fetch.
        var bytes = version.Hash is { } hash ? readCopy(version.Path, hash) : null;
        if (bytes is null)
        {
            return new CompareSide(label, null,
                "Its copy couldn't be fetched from the QuaveNexAI Monitor service.");
        }

        // A version with no recorded size is only known to fit once fetched, so the limit is
        // checked on the bytes too.
        return bytes.Length <= MaxBytes ? FromContent(label, bytes) : new CompareSide(label, null, TooLarge(bytes.Length));
    }

    /// <summary>
    /// A stored copy, looked up by path and hash, as one side of the compare.
    /// </summary>
    public static CompareSide FromStoredCopy(string label, string path, string hash,
        Func<string, string, byte[]?> readCopy)
    {
        var bytes = readCopy(path, hash);
        if (bytes is null)
        {
            return new CompareSide(label, null,
                "Its copy couldn't be fetched from the QuaveNexAI Monitor service.");
        }

        // The size is only known after fetching here, so the limit is checked on the bytes
        // themselves.
        return bytes.Length <= MaxBytes ? FromContent(label, bytes) : new CompareSide(label, null, TooLarge(bytes.Length));
    }

    /// <summary>The file as it is now, read with shared access so other writers aren't locked out.</summary>
    public static CompareSide FromDisk(string label, string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new CompareSide(label, "", "The file doesn't exist now.");
            }

            var length = new FileInfo(path).Length;
            if (length > MaxBytes)
            {
                return new CompareSide(label, null, TooLarge(length));
            }

            // FileShare.ReadWrite | FileShare.Delete lets other programs keep writing, renaming or
            // deleting the file while it is read.
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return FromContent(label, buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CompareSide(label, null, $"It can't be read now: {ex.Message}");
        }
    }

    private static CompareSide FromContent(string label, byte[] content)
    {
        // A null result means the content isn't treated as text.
        var text = TextDiff.AsText(content);
        return text is null
            ? new CompareSide(label, null, "Not a text file, so it can't be compared line by line.")
            : new CompareSide(label, text, null);
    }

    /// <summary>
    /// For example, 3,250,586 bytes shows as "3.1 MB; the limit is 2 MB".
    /// </summary>
    private static string TooLarge(long bytes) =>
        $"Too large to compare ({bytes / 1024.0 / 1024:N1} MB; the limit is {MaxBytes / 1024 / 1024} MB).";
}
