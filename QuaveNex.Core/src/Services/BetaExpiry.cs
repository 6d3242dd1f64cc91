using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using QuaveNex.Data;
using Microsoft.Win32;

namespace QuaveNex.Services;

/// <summary>
/// The beta's 45-day window. It starts at the first launch and runs to the
/// end of the 45th day, unless the 90-day build ceiling cuts in first.
/// </summary>
public static class BetaExpiry
{
    /// <summary>How long a beta runs from its first launch.</summary>
    public const int Days = 45;
    /// <summary>The build-date ceiling. A beta never runs past 90 days after its build, even on its first run.</summary>
    public const int CeilingDays = 90;
    /// <summary>
    /// Within this many days of the end the state reads Ending instead of Running; with 7 days
    /// left it warns, with 8 it doesn't.
    /// </summary>
    public const int WarningDays = 7;

    /// <summary>HKLM 64-bit, beside the other release facts (<see cref="UpdateCheck"/>, <see cref="VersionState"/>).</summary>
    public const string RegistryKey = @"SOFTWARE\DalneVia\QuaveNexAI";

    /// <summary>
    /// Captured before the static constructor runs, so Metadata can read this assembly's attributes
    /// from inside it.
    /// </summary>
    private static readonly Assembly Build = typeof(BetaExpiry).Assembly;
    static BetaExpiry()
    {
        Channel = Metadata("ReleaseChannel");
        // Parsed round-trip and converted to UTC; an unparseable stamp leaves no ceiling, so only
        // the 45-day window applies.
        var built = Metadata("BuildDateUtc");
        BuildDateUtc = built != null
            && DateTime.TryParse(built, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var d)
            ? d.ToUniversalTime()
            : null;
        var v = Build.GetName().Version;
        // A missing assembly version gives "0.0.0", which still yields a usable per-version marker
        // name.
        Version = v is { } ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

        // QUAVENEX_BETA_ADD_DAYS=30 judges the window as if 30 more days
        // had passed.
        AddDays = int.TryParse(
            Environment.GetEnvironmentVariable(AddDaysOverrideVariable),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var n)
            ? n
            : 0;
    }

    /// <summary>The build's release channel, "beta", or null (an official release).</summary>
    public static string? Channel { get; }

    /// <summary>
    /// When this build was produced, or null. It is the ceiling's anchor:
    /// whatever start date the stores hold, a beta can't run longer than
    /// this build allows.
    /// </summary>
    public static DateTime? BuildDateUtc { get; }

    /// <summary>The running build's version, for the per-version start marker.</summary>
    public static string Version { get; }

    /// <summary>
    /// One marker per version, so each new beta build gets its own 45-day window rather than
    /// inheriting the previous build's.
    /// </summary>
    private static string MarkerName => "BetaStartedUtc:" + Version;

    /// <summary>The end under the ceiling: 45 days in, or 90 days after the build, whichever is first.</summary>
    public static DateTime EndOf(DateTime startedUtc, DateTime? buildUtc)
    {
        // Example: started 1 Mar, built 1 Jan; the ceiling (1 Apr) is earlier than 15 Apr, so 1
        // Apr wins.
        var fromStart = startedUtc.AddDays(Days);
        return buildUtc is { } b && b.AddDays(CeilingDays) < fromStart
            ? b.AddDays(CeilingDays)
            : fromStart;
    }

    /// <summary>Pure state: no I/O, no clock read.</summary>
    public static BetaStatus Evaluate(
        string? channel, DateTime? startedUtc, DateTime? buildUtc, DateTime nowUtc)
    {
        if (channel is null)
        {
            return new BetaStatus(BetaState.NotBeta, null, null, 0);
        }

        // With no stored start the window is judged as if it began now, so a first run reports the
        // full period, ceiling permitting.
        var started = startedUtc ?? nowUtc;
        var end = EndOf(started, buildUtc);
        // Ending exactly at the end instant counts as Ended, and an already-passed ceiling ends
        // even a first run.
        if (nowUtc >= end)
        {
            return new BetaStatus(BetaState.Ended, started, end, 0);
        }

        // Rounds up and never drops below 1 while running: 0.2 days left still shows "1 day",
        // never 0.
        var daysLeft = Math.Max(1, (int)Math.Ceiling((end - nowUtc).TotalDays));
        return new BetaStatus(
            daysLeft <= WarningDays ? BetaState.Ending : BetaState.Running,
            started,
            end,
            daysLeft);
    }

    /// <summary>Reads the status off the stored start dates.</summary>
    public static BetaStatus Current(DatabaseManager db, DateTime nowUtc) =>
        Evaluate(Channel, Earliest(ReadDatabase(db), ReadRegistry()), BuildDateUtc,
            nowUtc.AddDays(AddDays));

    /// <summary>
    /// True once the beta has ended or this build is too old to keep running.
    /// </summary>
    public static bool RecordingStopped(DatabaseManager db, DateTime nowUtc)
    {
        // An ended window stops recording; so does a build flagged too old by the update check,
        // even for official releases.
        var status = Current(db, nowUtc);
        return status.State == BetaState.Ended
            || UpdateCheck.IsTooOld(db, Version);
    }

    /// <summary>
    /// Records the start when there's none, and backfills whichever store
    /// lacks the earliest answer the other one holds.
    /// </summary>
    public static DateTime EnsureStarted(DatabaseManager db, DateTime nowUtc)
    {
        var fromDb = ReadDatabase(db);
        var fromRegistry = ReadRegistry();
        // The earliest of the two stores is kept so that deleting either one can never push the
        // start later.
        var first = Earliest(fromDb, fromRegistry) ?? nowUtc;
        // Comparing the nullable against the chosen start also catches a missing value, which
        // differs from any date.
        if (fromDb != first)
        {
            db.SetSetting(MarkerName, first.ToString("o", CultureInfo.InvariantCulture));
        }

        if (fromRegistry != first)
        {
            WriteRegistry(first);
        }

        return first;
    }

    // The start is kept both in the database and in the registry, so that
    // wiping one doesn't restart the window. The earliest one wins; the
    // store that lost the comparison is stamped with it.
    private static DateTime? Earliest(DateTime? a, DateTime? b) =>
        a is null ? b : b is null ? a : a < b ? a : b;

    private static DateTime? ReadDatabase(DatabaseManager db)
    {
        return Parse(db.GetSetting(MarkerName));
    }

    private static bool UsesRegistry
    {
        get
        {
            // The sandbox redirects the database (QUAVENEX_DATA_DIR);
            // registry reads and writes there would leak the real install's
            // start date into it.
            var sandbox = Environment.GetEnvironmentVariable("QUAVENEX_DATA_DIR");
            // Any non-empty sandbox path turns the registry off entirely, for reads and writes
            // alike.
            return !(sandbox is { Length: > 0 });
        }
    }

    private static DateTime? ReadRegistry()
    {
        if (!UsesRegistry)
        {
            return null;
        }

        try
        {
            using var key = RegistryKey64().OpenSubKey(RegistryKey);
            return Parse(key?.GetValue(MarkerName) as string);
        }
        catch (Exception)
        {
            // A failed read acts like a missing value, so the database copy alone decides the
            // start.
            return null; // a read failure can't take down a helper
        }
    }

    private static void WriteRegistry(DateTime startedUtc)
    {
        if (!UsesRegistry)
        {
            return;
        }

        try
        {
            using var key = RegistryKey64().CreateSubKey(RegistryKey, writable: true);
            key.SetValue(MarkerName, startedUtc.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // A failed write can't be allowed to crash a helper. The
            // database copy still holds.
        }
    }

    /// <summary>
    /// Forced 64-bit: a 32-bit process's LocalMachine is WOW6432Node, so it
    /// would never see the 64-bit process's copy.
    /// </summary>
    private static RegistryKey RegistryKey64() =>
        Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static DateTime? Parse(string? value)
    {
        // Null, empty or unparseable values all read as "no start recorded".
        return !string.IsNullOrEmpty(value)
            && DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// An assembly metadata value, or null when it is absent or empty. An
    /// absent attribute means an official build, so an unstamped build is
    /// never silently a beta.
    /// </summary>
    private static string? Metadata(string key) =>
        Build.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value
            ? value
            : null;

    /// <summary>
    /// Added onto "now" when judging, so day 45 can be reached without
    /// waiting 45 days.
    /// </summary>
    private static readonly int AddDays;
    /// <summary>
    /// Any non-integer or missing value leaves the offset at 0; negative values move the judged
    /// "now" back.
    /// </summary>
    public const string AddDaysOverrideVariable = "QUAVENEX_BETA_ADD_DAYS";
}
