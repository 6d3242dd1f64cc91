namespace QuaveNex.Snapshots;

/// <summary>The full change list for one session detected by the agent.</summary>
public sealed record UndoPlan(long SessionId, string Agent, bool MayIncludeYourEdits,
    DateTime FirstUtc, DateTime LastUtc, DateTime PlannedUtc, IReadOnlyList<UndoPlanItem> Items) {
    /// <summary>
    /// Counts items whose Action equals the given kind; returns zero when no item matches or Items
    /// is empty.
    /// </summary>
    public int Count(UndoAction action) => Items.Count(i => i.Action == action);
    /// <summary>
    /// Counts only items flagged IsChange, so it can be less than Items.Count.
    /// </summary>
    public int Changes => Items.Count(i => i.IsChange);
}
