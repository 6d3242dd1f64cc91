using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaveNex.Snapshots;

/// <summary>
/// The result of undoing one snapshot entry: the file path, the action that was being reverted,
/// the <see cref="UndoOutcome"/> reached, a detail text and an optional label.
/// </summary>
public sealed record UndoFileResult(
    string Path,
    UndoAction Action,
    UndoOutcome Outcome,
    string Detail,
    string? Label = null);

/// <summary>
/// The full result of an undo run: one <see cref="UndoFileResult"/> per snapshot entry, plus the
/// id of the run the undo resolved to.
/// </summary>
public sealed record UndoRunResult(
    long RunId,
    IReadOnlyList<UndoFileResult> Files)
{
    /// <summary>How many files carry the given <paramref name="outcome"/>.</summary>
    public int Count(UndoOutcome outcome) => Files.Count(f => f.Outcome == outcome);
}
