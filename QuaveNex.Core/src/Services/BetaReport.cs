using System;
using System.Globalization;
using System.Text;
using QuaveNex.Data;

namespace QuaveNex.Services;

/// <summary>
/// The counts the beta feedback note carries, turned into the finished text.
///
/// File and folder NAMES stay out. Counts, folder *numbers*, and agent
/// names, which are generic product vocabulary ("Claude Code"), not what
/// anyone is working on.
///
/// Pure: the caller hands over already-gathered counts, this composes.
/// </summary>
public static class BetaReport
{
    /// <summary>
    /// The report text: build line, recording period, folders, agent
    /// sessions and undo counts.
    /// </summary>
    public static string Build(
        BetaReportCounts counts, string version, string windows, DateTime nowLocal)
    {
        // Fixed to en-US so month names and the AM/PM mark read the same on every machine.
        var culture = CultureInfo.GetCultureInfo("en-US");
        var sb = new StringBuilder();
        sb.AppendLine("QuaveNexAI beta report");
        sb.AppendLine(
            $"Build: {version} · {windows} · made {nowLocal.ToString("d MMM yyyy h:mm tt", culture)}");

        if (counts.RecordingSinceUtc is { } since)
        {
            // Counts calendar days in local time, clamped at 0 so a start stamped in the future
            // never shows negative days.
            var days = Math.Max(
                0, (int)(nowLocal.Date - since.ToLocalTime().Date).TotalDays);
            sb.AppendLine(
                $"Recording since: {Date(since, culture)} ({(days == 1 ? "1 day" : $"{days} days")})");
        }
        else
        {
            sb.AppendLine("Recording since: nothing recorded yet");
        }

        // Folder numbers, never names.
        sb.AppendLine();
        sb.AppendLine("Folders (names left out)");
        // The empty line is written and the loop then adds nothing, so exactly one line appears
        // either way.
        if (counts.Folders.Count == 0)
        {
            sb.AppendLine("- none watched");
        }
        foreach (var f in counts.Folders)
        {
            // Only the folder's number is printed; its path never reaches the report.
            sb.AppendLine(f.UndoOn
                ? $"- Folder {f.Number}: undo on{(f.UndoOnSinceUtc is { } on ? " since " + Date(on, culture) : "")}"
                : $"- Folder {f.Number}: undo off");
        }

        sb.AppendLine();
        sb.AppendLine("Agent sessions recorded (last 7 days / all)");
        if (counts.Agents.Count == 0)
        {
            sb.AppendLine("- none yet");
        }
        foreach (var a in counts.Agents)
        {
            sb.AppendLine($"- {a.Agent}: {a.SessionsLastWeek:N0} / {a.Sessions:N0}");
        }

        sb.AppendLine();
        sb.AppendLine("Undo");
        sb.AppendLine(
            $"- Sessions undone: {counts.SessionsUndone:N0}" +
            (counts.SessionsUndone > 0
                ? $" (files put back {counts.FilesPutBack:N0}, skipped {counts.FilesSkipped:N0}, failed {counts.FilesFailed:N0}; last on {Date(counts.LastUndoUtc!.Value, culture)})"
                : ""));
        sb.AppendLine(
            $"- Undos undone again (Undo This Undo): {counts.UndosUndoneAgain:N0}");
        sb.AppendLine(
            $"- File History restores: {counts.FileHistoryRestores:N0}" +
            (counts.FileHistoryRestoresFailed > 0
                ? $" ({counts.FileHistoryRestoresFailed:N0} failed)"
                : ""));
        sb.AppendLine($"- Compare opened: {Times(counts.CompareOpened)}");
        sb.AppendLine($"- Burst alerts shown: {counts.BurstAlerts:N0}");

        sb.AppendLine();
        sb.Append("Counts and agent names only: no file or folder names, and no file contents.");
        return sb.ToString();
    }

    /// <summary>
    /// Stored times are UTC; they are shown as the local date so they match the "made" line.
    /// </summary>
    private static string Date(DateTime utc, CultureInfo culture) =>
        utc.ToLocalTime().ToString("d MMM yyyy", culture);

    /// <summary>
    /// Singular only for exactly 1; 0 reads "0 times".
    /// </summary>
    internal static string Times(int n) => n == 1 ? "1 time" : $"{n:N0} times";
}
