using QuaveNex.Hooks;
using QuaveNex.Ipc;

namespace QuaveNex;

/// <summary>
/// The hook command wired into Claude Code and Codex. It reads the tool call on standard
/// input and asks the service to copy the files the call is about to edit into history.
/// Then it exits, so the editor carries on immediately with whatever the service recorded.
/// A failure never stopped an edit before QuaveNex existed, so one must not stop it now.
/// </summary>
internal class Program
{
    /// <summary>
    /// The envelope goes over standard input, in full and whatever its size: a write to a
    /// source file carries the whole file in it, so reading a fixed buffer would cut the
    /// call short at the very approvals it exists to record, and the edit would leave with
    /// no checkpoint behind it.
    /// </summary>
    private static int Main(string[] args)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // When the call has already cost too much, stop asking - the edit goes ahead.
        var deadline = TimeSpan.FromSeconds(2);

        // Turning diagnostics on is the only time this path traces - it takes the editor's
        // word for every edit, so a silent failure here would be invisible but costly.
        var trace = Environment.GetEnvironmentVariable("QUAVENEX_HOOK_LOG");
        var log = trace?.Length > 0 ? new List<string>() : null;
        try
        {
            // Takes the word after --agent; with no flag, or nothing after it, this is null and
            // the agent is guessed from the envelope.
            string? expected = args.SkipWhile(a => a != "--agent").Skip(1).FirstOrDefault();
            // Editors send UTF-8 whatever the console's code page, which would garble a path.
            string envelope = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false)).ReadToEnd();
            // An explicit --agent wins; otherwise an envelope naming "apply_patch" is read as
            // Codex and anything else as Claude.
            HookAgent agent = HookInput.ParseArgument(expected) ?? (envelope.Contains("\"apply_patch\"", StringComparison.Ordinal)
                ? HookAgent.Codex
                : HookAgent.ClaudeCode);
            var paths = HookInput.PathsToCopy(envelope, agent);
            log?.Add($"{HookInput.AgentName(agent)}: {paths.Count} file(s)");
            if (paths.Count > 0)
            {
                // Each file asks separately: the service decides what is worth copying, and
                // one answer covering several would punish the rest for that one's reason.
                using var client = new ServiceClient(null, 500, true);
                foreach (string path in paths)
                {
                    // Each request gets only what is left of the two seconds, so the slowest call
                    // still ends near the deadline: after 1.7 s, the next file has 300 ms.
                    TimeSpan remaining = deadline - clock.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        log?.Add($"  {path}: out of time");
                        break;
                    }
                    ServiceResponse? answer = client.PreEdit(path, HookInput.AgentName(agent), remaining);
                    log?.Add($"  {path}: {(answer is null ? "no answer (is the QuaveNex Monitor service running?)" : answer.Ok ? answer.Result : $"refused: {answer.Error}")}");
                    // No answer means the service is unreachable, and the remaining files would
                    // only wait out the same failure, so asking stops here.
                    if (answer is null)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            log?.Add($"error (the edit goes ahead): {ex.GetType().Name}: {ex.Message}");
        }

        // Best-effort like everything else here: a log nobody can write must not stop an edit.
        if (log is not null)
        {
            try
            {
                // A fully qualified QUAVENEX_HOOK_LOG value is used as the log path; any other
                // non-empty value, such as "1", only turns logging on and writes to
                // QuaveNex\hook.log under local application data.
                string sink = trace is not null && Path.IsPathFullyQualified(trace)
                    ? trace
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                            Environment.SpecialFolderOption.DoNotVerify),
                        "QuaveNex", "hook.log");
                Directory.CreateDirectory(Path.GetDirectoryName(sink)!);
                // Only the first line of each run carries the timestamp and elapsed time, so the
                // lines of one run stay grouped under it.
                File.AppendAllLines(sink, log.Select((line, i) => i == 0
                    ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ({clock.ElapsedMilliseconds} ms) {line}"
                    : line));
            }
            catch (Exception) { }
        }
        // Always zero, whatever happened, so the editor never treats the hook as having failed.
        return 0;
    }
}
