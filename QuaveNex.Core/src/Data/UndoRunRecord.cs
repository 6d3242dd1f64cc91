using System;

namespace QuaveNex.Data;

/// <summary>A manual run's parent row - the scope of the engine-driven undo. <see cref="AgentSessionId"/> groups the runs of one agent session; a regular manual run leaves it null. <see cref="UndoesRunId"/> / <see cref="ReversedByRunId"/> link paired undo and original runs; both directions are nullable.</summary>
public sealed record UndoRunRecord(
    long Id,
    long? AgentSessionId,
    long? UndoesRunId,
    long? ReversedByRunId,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    string User,
    int Done,
    int Skipped,
    int Failed);

/// <summary>One file of a manual run. <see cref="Path"/> is the target path (the file as it now is); <see cref="MovedFrom"/> the pre-move path when the outcome relocated the file; <see cref="Before"/>/<see cref="After"/> the content fingerprints captured around the change, else null.</summary>
public sealed record UndoRunFileRecord(
    long Id,
    long RunId,
    string Path,
    string Action,
    string Outcome,
    string Detail,
    string? MovedFrom,
    string? Before,
    string? After);
