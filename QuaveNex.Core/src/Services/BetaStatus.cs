namespace QuaveNex.Services;

/// <summary>
/// What there is to show about the beta right now. The timestamps are
/// there so the window can say when it began and when it ends, not
/// only how many days are left.
/// </summary>
public sealed record BetaStatus(
    BetaState State,
    DateTime? StartedUtc,
    DateTime? EndsUtc,
    int DaysLeft);
