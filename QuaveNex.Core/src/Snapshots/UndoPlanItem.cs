using System;

namespace QuaveNex.Snapshots;

/// <summary>One line of what an undo would do — and, for a line that would do nothing, why not.</summary>
public sealed record UndoPlanItem(
    /// <summary>The path the action concerns — where a Move lands.</summary>
    string Path,
    /// <summary>What undoing it takes to do right now.</summary>
    UndoAction Action,
    /// <summary>What was seen here.</summary>
    string Detail,
    /// <summary>For a skipped line, the action that would run once the situation has been accepted.</summary>
    UndoAction? IfForced = null,
    /// <summary>Where undoing a forgetting puts the content back.</summary>
    string? RestoreHash = null,
    /// <summary>Where a remembered rename takes the file back to.</summary>
    string? MoveFrom = null,
    /// <summary>What the line says the file should still be — its end position for a Move.</summary>
    string? Expected = null,
    /// <summary>Where the file sits in its end position now, or <c>null</c> if nothing is there.</summary>
    string? MoveFromExpected = null,
    /// <summary>A point before the editing when it has to be restored as captured.</summary>
    DateTime? BeforeUtc = null,
    /// <summary>The folder whose permissions the account had to be given, for a skipped line.</summary>
    string? SkippedFolder = null)
{
    /// <summary>Whether the line changes anything at all.</summary>
    public bool IsChange => Action is UndoAction.Move or UndoAction.Restore or UndoAction.Revert
        or UndoAction.Remove or UndoAction.RemoveFolder;
}
