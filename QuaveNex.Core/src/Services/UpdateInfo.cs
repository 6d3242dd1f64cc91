namespace QuaveNex.Services;

/// <summary>The outcome of an update check against the manifest.</summary>
public sealed record UpdateInfo(
    UpdateVerdict Verdict, string LatestVersion, string? MinimumVersion, string DownloadUrl, string? Notes);
