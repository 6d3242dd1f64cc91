namespace QuaveNex.Snapshots;

/// <summary>
/// What undoing one changed path will do, or did, to it.
/// </summary>
public enum UndoAction
{
    /// <summary>
    /// The path returns to the contents it held before the session.
    /// </summary>
    Revert,

    /// <summary>
    /// The path is restored from the copy kept of it.
    /// </summary>
    Restore,

    /// <summary>
    /// The path did not exist before the session and is removed again.
    /// </summary>
    Remove,

    /// <summary>
    /// The path is moved back to where it was before the session.
    /// </summary>
    Move,

    /// <summary>
    /// The folder did not exist before the session and is removed again.
    /// </summary>
    RemoveFolder,

    /// <summary>
    /// Something at the path conflicts with undoing it, so the path is reported for a separate decision.
    /// </summary>
    Conflict,

    /// <summary>
    /// There is nothing kept of the path for undo to put back.
    /// </summary>
    CantRestore,

    /// <summary>
    /// The path is one undo is never allowed to touch, and is left alone.
    /// </summary>
    NotCovered,

    /// <summary>
    /// The path still holds the contents it is supposed to hold and nothing was done.
    /// </summary>
    AlreadyAsBefore,
}
