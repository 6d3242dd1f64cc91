namespace QuaveNex.Snapshots;

/// <summary>
/// The outcome of trying to keep a file's contents before the program behind a change modifies it.
/// </summary>
public enum PreEditOutcome
{
    /// <summary>
    /// The file's contents from before the edit were kept.
    /// </summary>
    Stored,

    /// <summary>
    /// The file is the same as the copy already kept, so there is nothing new to keep.
    /// </summary>
    Unchanged,

    /// <summary>
    /// The path is not one that snapshots cover.
    /// </summary>
    NotCovered,

    /// <summary>
    /// The path is one snapshots must never take, such as QuaveNex's own files or Windows'.
    /// </summary>
    Excluded,

    /// <summary>
    /// The file is larger than the configured maximum snapshot size.
    /// </summary>
    TooLarge,

    /// <summary>
    /// A process is holding the file open and refusing to share it, so it could not be read.
    /// </summary>
    InUse,

    /// <summary>
    /// There was no file at the path to keep.
    /// </summary>
    NoFile,
}
