namespace QuaveNex.Services;

/// <summary>
/// What the update check found.
/// </summary>
public enum UpdateVerdict
{
    /// <summary>
    /// The latest version is the one running now.
    /// </summary>
    UpToDate,

    /// <summary>
    /// A newer version exists, and the running one is still supported.
    /// </summary>
    NewerAvailable,

    /// <summary>
    /// The running version is older than the supported minimum: it must update.
    /// </summary>
    TooOld,
}
