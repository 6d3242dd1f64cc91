namespace QuaveNex.Snapshots;

/// <summary>
/// The outcome of keeping one file's contents as a snapshot blob.
/// </summary>
public enum CaptureOutcome
{
    /// <summary>
    /// The contents were kept.
    /// </summary>
    Stored,

    /// <summary>
    /// The file is larger than the limit asked for.
    /// </summary>
    TooLarge,

    /// <summary>
    /// The file could not be read off disk.
    /// </summary>
    Unreadable,

    /// <summary>
    /// The path named no file when it was read.
    /// </summary>
    Missing,
}
