namespace QuaveNex.Snapshots;

/// <summary>
/// How an undo step came out.
/// </summary>
public enum UndoOutcome
{
    /// <summary>
    /// The step was performed.
    /// </summary>
    Done,

    /// <summary>
    /// The step was not performed.
    /// </summary>
    Skipped,

    /// <summary>
    /// The step could not be performed.
    /// </summary>
    Failed,
}
