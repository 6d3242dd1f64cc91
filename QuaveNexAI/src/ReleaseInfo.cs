using System.Reflection;

namespace QuaveNex;

/// <summary>
/// Identity bits stamped from the build's release track marker: a TEST marker
/// makes the shipped client say so in its title bar and Version dialog, while a
/// public release carries no suffix.
/// </summary>
public static class ReleaseInfo
{
    /// <summary>Support inbox surfaced in the client. Kept with the other
    /// release identity bits.</summary>
    public const string FeedbackAddress = "support@helpdesk.example";

    /// <summary>"TEST" on test trains, null for public releases.</summary>
    public static string? Channel { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ReleaseChannel")?.Value is { Length: > 0 } channel
                ? channel
                : null;

    /// <summary>
    /// An empty ReleaseChannel value maps to null, so it adds no suffix. "TEST" yields " (TEST)"
    /// here.
    /// </summary>
    public static string TitleSuffix => Channel is null ? "" : $" ({Channel})";
    /// <summary>
    /// "TEST" yields " TEST", so version 2.1.4 shows as "2.1.4 TEST".
    /// </summary>
    public static string VersionSuffix => Channel is null ? "" : $" {Channel}";

    /// <summary>Assembly-stamped version, channel-suffixed on TEST builds
    /// (e.g. "2.1.4 TEST").</summary>
    public static string Version =>
        (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0") + VersionSuffix;
}
