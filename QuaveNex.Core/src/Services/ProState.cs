namespace QuaveNex.Services;

/// <summary>
/// Where the running process stands on entitlement, from the fully licensed state down to what is left once
/// the trial has run out.
/// </summary>
public enum ProState
{
    /// <summary>
    /// A licence is present and not lapsed: full pro.
    /// </summary>
    Licensed,

    /// <summary>
    /// The trial is still running with time remaining, so pro features are on.
    /// </summary>
    Trial,

    /// <summary>
    /// The trial is nearly over, so pro features remain on while the user is warned of the switch-off.
    /// </summary>
    TrialEnding,

    /// <summary>
    /// The licence has lapsed or the trial has expired: change monitoring continues without the pro features.
    /// </summary>
    MonitoringOnly,
}
