using System.Globalization;
using QuaveNex.Data;
using QuaveNex.Models;
using Microsoft.Win32;

namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/Trial.cs — the 30-day trial window, and where it starts counting
//
// After the trial, without a license, the state becomes MonitoringOnly: the app keeps watching
// folders, and only the taking of new copies stops (ProStatus.TakingCopies).
//
// The start is kept in two markers, a database setting and an HKLM registry value. The earliest
// of the two wins, so deleting either one does not buy time. With QUAVENEX_DATA_DIR set the
// registry is not touched at all, so a test or a second instance pointed at its own database
// cannot start a trial for the machine.
//
// QUAVENEX_TRIAL_ADD_DAYS, an integer, moves the evaluation clock forward by that many days,
// for rehearsing the ending and ended states.
public static class Trial
{
    /// <summary>Length of the trial.</summary>
    public const int Days = 30;

    /// <summary>Days left at or below which the trial counts as ending.</summary>
    public const int WarningDays = 7;

    /// <summary>The environment variable that shifts the trial clocks forward, in whole days.</summary>
    public const string AddDaysOverrideVariable = "QUAVENEX_TRIAL_ADD_DAYS";

    // Read once per process.
    private static readonly int AddDays = int.TryParse(
        Environment.GetEnvironmentVariable(AddDaysOverrideVariable),
        NumberStyles.Integer,
        CultureInfo.InvariantCulture,
        out var added) ? added : 0;

    // =======================================================================================
    // The pure part. Everything below it is I/O.
    // =======================================================================================

    /// <summary>The status implied by an active license, or the lack of one.</summary>
    public static ProStatus Evaluate(LicenseInfo? license, DateTime? startedUtc, DateTime nowUtc)
    {
        // A license overrides any trial dates; DaysLeft is 0 and no end is given.
        if (license != null) return new ProStatus(ProState.Licensed, license, null, 0);

        // No start recorded counts as starting now, giving a full 30 days.
        var trialEndsUtc = (startedUtc ?? nowUtc).AddDays(Days);
        // The end instant itself already counts as ended.
        if (nowUtc >= trialEndsUtc)
        {
            return new ProStatus(ProState.MonitoringOnly, null, trialEndsUtc, 0);
        }

        // Partial days round up: 6.2 days left shows 7, which is TrialEnding; the floor of 1 keeps
        // a final few seconds from showing 0.
        var left = Math.Max(1, (int)Math.Ceiling((trialEndsUtc - nowUtc).TotalDays));
        return new ProStatus(left <= WarningDays ? ProState.TrialEnding : ProState.Trial,
            null, trialEndsUtc, left);
    }

    // =======================================================================================
    // Persistence
    // =======================================================================================

    /// <summary>Current state, from the license and the earliest stored trial start.</summary>
    public static ProStatus Current(DatabaseManager db, DateTime nowUtc)
    {
        var license = License.Current(db);
        // The override shifts only the evaluation clock, not the stored start, so trial state can
        // be rehearsed without writing anything.
        return Evaluate(license, Earliest(ReadDatabase(db), ReadRegistry()), nowUtc.AddDays(AddDays));
    }

    /// <summary>
    /// Returns the effective start (the earliest marker, or <paramref name="nowUtc"/> when there is
    /// none) and writes it to any marker that is missing or differs.
    /// </summary>
    public static DateTime EnsureStarted(DatabaseManager db, DateTime nowUtc)
    {
        // Both markers are read before either is written, so the earliest survives even if one was
        // edited back.
        var db1 = ReadDatabase(db);
        var registry = ReadRegistry();
        var started = Earliest(db1, registry) ?? nowUtc;

        // Rewriting a marker that differs pulls a later value back to the earliest start.
        if (db1 != started)
        {
            db.SetSetting(MarkerName, started.ToString("o", CultureInfo.InvariantCulture));
        }

        // Skipped inside WriteRegistry when the data directory override is set.
        if (registry != started)
        {
            WriteRegistry(started);
        }

        return started;
    }

    /// <summary>The name both markers are stored under.</summary>
    private static string MarkerName => "TrialStartedUtc:" + 1;

    /// <summary>
    /// Null only when both are null; one present value wins alone.
    /// </summary>
    private static DateTime? Earliest(DateTime? a, DateTime? b) => a is { } x && b is { } y
        ? (x < y ? x : y)
        : a ?? b;

    private static DateTime? ReadDatabase(DatabaseManager db)
        => Parse(db.GetSetting(MarkerName));

    /// <summary>
    /// False when QUAVENEX_DATA_DIR is set: a test or a second instance with its own database
    /// must not read or write the machine-wide marker.
    /// </summary>
    private static bool UsesRegistry
    {
        get
        {
            var dataDir = Environment.GetEnvironmentVariable("QUAVENEX_DATA_DIR");
            // An empty value counts as unset, so the registry is still used.
            return string.IsNullOrEmpty(dataDir);
        }
    }

    private static DateTime? ReadRegistry()
    {
        if (!UsesRegistry) return null;
        try
        {
            // The 64-bit view is forced so a 32-bit process sees the same key as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\DalneVia\\QuaveNexAI");
            return Parse(key?.GetValue(MarkerName) as string);
        }
        catch (Exception)
        {
            // A missing or unreadable key acts as no marker; the database marker still applies.
            return null;
        }
    }

    private static void WriteRegistry(DateTime startedUtc)
    {
        if (!UsesRegistry) return;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey("SOFTWARE\\DalneVia\\QuaveNexAI", writable: true)!;
            key.SetValue(MarkerName, startedUtc.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // Read-only on a hardened machine. The database marker still holds, which is enough.
        }
    }

    /// <summary>
    /// Round-trip "o" text keeps its kind; an unparseable value reads as no marker rather than
    /// throwing.
    /// </summary>
    private static DateTime? Parse(string? value)
        => !string.IsNullOrEmpty(value)
           && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
}
