namespace QuaveNex.Services;

/// <summary>
/// Where a build stands against its own expiry. Distinct from <see cref="ProState"/> -- a beta build is not among
/// the paid modes.
/// </summary>
public enum BetaState
{
    /// <summary>
    /// Not a beta build at all.
    /// </summary>
    NotBeta,

    /// <summary>
    /// Monitoring, with time still to run.
    /// </summary>
    Running,

    /// <summary>
    /// Still monitoring, but close to the deadline.
    /// </summary>
    Ending,

    /// <summary>
    /// The deadline has passed.
    /// </summary>
    Ended,
}
