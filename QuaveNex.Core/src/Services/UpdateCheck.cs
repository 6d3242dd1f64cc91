using System.Globalization;
using System.Net.Http;
using System.Text.Json.Serialization;
using QuaveNex.Data;

namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/UpdateCheck.cs — has a newer build come out?
//
// The manifest is a static JSON file, fetched from ManifestUrl or read from a local file named
// by QUAVENEX_UPDATE_JSON. Versions compare on three components (Major.Minor.Build): the
// revision is dropped on both sides, so builds that differ only in their fourth component compare
// equal.
//
// A too-old verdict is stored by the installed version's value, so it lapses by itself once the
// installed version changes.
public static class UpdateCheck
{
    /// <summary>Where the manifest is served from.</summary>
    public const string ManifestUrl = "https://downloads.example/updates/version.json";

    /// <summary>
    /// The only prefix a download link may start with. SECURITY: a compromised manifest must not be
    /// able to steer a click toward a different host.
    /// </summary>
    public const string DownloadPrefix = "https://downloads.example/";

    /// <summary>Environment override pointing at a manifest file on disk. Testing and staging.</summary>
    public const string ManifestOverrideVariable = "QUAVENEX_UPDATE_JSON";

    // HttpClient is thread-safe and reuses its connections, which is the whole reason it is not
    // constructed per request.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Settings keys for the too-old marker and the time of the last check.
    private const string TooOldSetting = "UpdateRequiredFor";
    /// <summary>
    /// Both settings hold round-trip text or a version string, never a boolean.
    /// </summary>
    private const string CheckedSetting = "UpdateCheckedUtc";

    #region Manifest

    // Only latest_version and download_url are required; a manifest missing either is rejected.
    private sealed class Manifest
    {
        /// <summary>
        /// Properties match names exactly as written; System.Text.Json is case-sensitive by
        /// default.
        /// </summary>
        [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
        [JsonPropertyName("minimum_version")] public string? MinimumVersion { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
    }

    #endregion

    /// <summary>
    /// One check against the manifest: read from the override file when that is set, otherwise
    /// fetched from <see cref="ManifestUrl"/>. Best-effort and cancellable: any failure, including
    /// a manifest that will not parse, returns null.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken cancel = default)
    {
        try
        {
            string? override_ = Environment.GetEnvironmentVariable(ManifestOverrideVariable);
            string json;
            if (!string.IsNullOrEmpty(override_))
            {
                // An override path that cannot be read falls through to the catch and yields null,
                // not a network fetch.
                json = await File.ReadAllTextAsync(override_, cancel);
            }
            else
            {
                json = await Http.GetStringAsync(ManifestUrl, cancel);
            }

            // Cancellation also lands in the catch, so a cancelled check returns null rather than
            // throwing.
            return Evaluate(json, current);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The whole of the verdict, with no I/O in it. Returns null when the manifest is unusable.
    /// </summary>
    public static UpdateInfo? Evaluate(string json, Version current)
    {
        Manifest? manifest;
        try
        {
            manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        // Latest AND its download link. Either absent would announce something newer with
        // nothing to go to.
        if (manifest is null) return null;
        var latest = Parse(manifest.LatestVersion);
        var url = manifest.DownloadUrl;
        // The prefix ends in "/" so a host such as "downloads.example.evil" cannot pass the check.
        if (latest is null || string.IsNullOrEmpty(url) ||
            !url.StartsWith(DownloadPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var minimum = Parse(manifest.MinimumVersion);
        var installed = Three(current);
        // TooOld outranks Newer: being below the minimum is reported even when a newer build also
        // exists.
        var verdict =
            minimum is not null && installed < minimum ? UpdateVerdict.TooOld
            : latest > installed ? UpdateVerdict.NewerAvailable
            : UpdateVerdict.UpToDate;

        // The non-null assertions hold because the parsed versions were non-null only for non-null
        // text.
        return new UpdateInfo(verdict, manifest.LatestVersion!.Trim(),
            minimum is null ? null : manifest.MinimumVersion!.Trim(), url,
            string.IsNullOrWhiteSpace(manifest.Notes) ? null : manifest.Notes.Trim());
    }

    // Version.TryParse, three components out; a missing Build reads as 0.
    private static Version? Parse(string? text)
        => text != null && !string.IsNullOrEmpty(text) && Version.TryParse(text.Trim(), out var v)
            ? Three(v)
            : null;

    /// <summary>
    /// Build is -1 when absent, so "1.2" becomes 1.2.0 and compares with "1.2.0".
    /// </summary>
    private static Version Three(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build));

    #region Markers

    /// <summary>
    /// Records that a check happened, and whether <paramref name="version"/> was found too old.
    /// The checked time is written every time, not only when something was found.
    /// </summary>
    public static void Record(DatabaseManager db, UpdateInfo info, string version, DateTime nowUtc)
    {
        db.SetSetting(CheckedSetting, nowUtc.ToString("o", CultureInfo.InvariantCulture));
        // An empty string clears the marker, so a later Current verdict undoes an earlier TooOld.
        db.SetSetting(TooOldSetting, info.Verdict == UpdateVerdict.TooOld ? version : "");
    }

    /// <summary>
    /// Whether <paramref name="version"/> is known to have been retired. Stored by value, not as a
    /// boolean, so the moment the installed version changes the answer flips back without any
    /// cleanup step that could be missed.
    /// </summary>
    public static bool IsTooOld(DatabaseManager db, string version)
        => db.GetSetting(TooOldSetting) == version;

    /// <summary>When a check last completed, or null if none is recorded.</summary>
    public static DateTime? LastCheckedUtc(DatabaseManager db)
    {
        var raw = db.GetSetting(CheckedSetting);
        // An unparseable stored time reads as never checked.
        return raw != null && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    #endregion
}
