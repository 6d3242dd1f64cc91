using System.Collections.Generic;

namespace QuaveNex.Compare;

/// <summary>One aligned row: an unchanged line, or an updated pair whose spans mark the intraline-diffed region of <see cref="LeftText"/> /
/// <see cref="RightText"/> (the engine hands back character offsets, not styles - presentation is left to the consumer).</summary>
public sealed record DiffRow(
    DiffKind Kind,
    int? LeftNumber, string? LeftText,
    int? RightNumber, string? RightText,
    int LeftSpanStart = 0, int LeftSpanLength = 0,
    int RightSpanStart = 0, int RightSpanLength = 0);

/// <summary>The engine's comparison result: raw inputs only (rows, change-block starts, counts, ending/final-newline notes) - states and
/// stats text are presentation.</summary>
public sealed class DiffResult
{
    /// <summary>The aligned rows.</summary>
    public required IReadOnlyList<DiffRow> Rows { get; init; }

    /// <summary>Row indices where each displayed difference block begins.</summary>
    public required IReadOnlyList<int> ChangeStarts { get; init; }

    /// <summary>
    /// Count of added rows for the stats line; nothing in this type derives it from Rows, so
    /// whoever builds the result must keep it in step with the rows.
    /// </summary>
    public int Added { get; init; }

    /// <summary>
    /// Count of removed rows, set by the engine alongside Rows and not recomputed here.
    /// </summary>
    public int Removed { get; init; }

    /// <summary>
    /// Count of updated pairs; changed lines can still leave Identical true only if ChangeStarts is
    /// empty, so counts alone never decide it.
    /// </summary>
    public int Changed { get; init; }

    /// <summary>Line-ending difference note for the stats line; null when none apply.</summary>
    public string? LineEndingsNote { get; init; }

    /// <summary>Final-newline difference note for the stats line; null when none apply.</summary>
    public string? FinalNewlineNote { get; init; }

    /// <summary>True when there are no change blocks and neither a line-ending nor a final-newline note.</summary>
    public bool Identical => ChangeStarts.Count == 0 && LineEndingsNote == null && FinalNewlineNote == null;
}
