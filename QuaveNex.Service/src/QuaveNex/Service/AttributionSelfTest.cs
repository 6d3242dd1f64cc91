/*
 * Drives the real attribution classes end to end. An EtwFileAttributor is built from a one-rule
 * matcher, a process tracker and a single watched root. Files are then written by this process, by
 * a PowerShell script started under a cmd.exe whose command line carries the marker, and outside
 * the root. Attribute is queried for each path, change type and time, and each answer is compared
 * with the process and agent expected. Checks only fold into ok, so every check runs and is
 * reported even after one fails.
 */
using System.Diagnostics;
using QuaveNex.Attribution;
using QuaveNex.Models;

namespace QuaveNex.Service;

/// <summary>
///     A self-contained end-to-end check of the attribution path that needs no Windows
///     service registration and no GUI: it watches a scratch folder, runs a PowerShell
///     script identified as an agent purely by a marker in its command line, and checks
///     that each kind of change it makes is credited to that agent, while this program's
///     own write comes back with no agent.
///     Writes a report to <paramref name="resultFile" /> if given, and returns 0 on
///     success, 1 if any check failed, 2 if it couldn't even start.
/// </summary>
public static class AttributionSelfTest
{
    /// <summary>
    /// Matched by the single rule below. It appears only in the outer cmd.exe command line, through
    /// title, yet the checks expect PowerShell and its cmd child to be credited even though their
    /// own command lines lack it.
    /// </summary>
    private const string Marker = "FSQ_ATTR_SELFTEST";

    /// <summary>
    /// Each step produces a change the checks query afterwards: a create and an append on a.txt, a
    /// rename to b.txt and its delete, a grandchild write of c.txt, a rename to d-new.txt that is
    /// kept, a new folder sub, and a move of e.txt into it.
    /// </summary>
    private const string AgentScript = """
                                       param([string]$Dir)
                                       Set-Content -Path (Join-Path $Dir 'a.txt') -Value 'hello'
                                       Add-Content -Path (Join-Path $Dir 'a.txt') -Value 'more'
                                       Rename-Item -Path (Join-Path $Dir 'a.txt') -NewName 'b.txt'
                                       Remove-Item -Path (Join-Path $Dir 'b.txt')
                                       cmd.exe /d /c "echo grandchild> `"$Dir/c.txt`""
                                       Set-Content -Path (Join-Path $Dir 'd-old.txt') -Value 'renamed and kept'
                                       Rename-Item -Path (Join-Path $Dir 'd-old.txt') -NewName 'd-new.txt'
                                       New-Item -ItemType Directory -Path (Join-Path $Dir 'sub') | Out-Null
                                       Set-Content -Path (Join-Path $Dir 'e.txt') -Value 'moved into a subfolder'
                                       Move-Item -Path (Join-Path $Dir 'e.txt') -Destination (Join-Path $Dir 'sub/e-moved.txt')
                                       """;

    /// <summary>
    ///     Runs every check and writes a report to <paramref name="resultFile" /> if given.
    /// </summary>
    public static int Run(string? resultFile)
    {
        var lines = new List<string>();
        var ok = true;

        void Line(string line)
        {
            Console.WriteLine(line);
            lines.Add(line);
        }

        void Check(string name, bool pass, string detail)
        {
            // &= keeps ok false once any check fails, while every later check still runs and
            // prints PASS or FAIL with its detail.
            ok &= pass;
            Line($"  {(pass ? "PASS" : "FAIL")}  {name}  [{detail}]");
        }

        Line($"QuaveNex attribution self-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        var dir = Path.Combine(Path.GetTempPath(), "QuaveNexAttributionTest");
        // A leftover folder from an earlier run is removed so old files can't answer the checks.
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }

        var watch = Path.Combine(dir, "watch");
        // QuaveNex's own data folder lives inside the watched folder, as it can in production
        var dataFolder = Path.Combine(watch, "QuaveNexData");
        Directory.CreateDirectory(dataFolder);

        var matcher = new AgentRuleMatcher([
            new AgentRule { Agent = "SelfTest Agent", CommandLineContains = Marker, Enabled = true, SortOrder = 1 }
        ]);
        var tracker = new ProcessTracker(matcher);
        using var etw = new EtwFileAttributor(tracker, dataFolder, Line, "QuaveNex-AttributionSelfTest");
        // Only watch is a root, so outside.txt in its parent folder lies outside the monitored
        // area. The data folder passed above is where the journal write must be ignored.
        etw.SetRoots([watch]);

        // If Start fails, the run ends with exit code 2 and the failure reason in the report,
        // before any test file is written.
        if (!etw.Start())
        {
            Line("  FAIL  kernel tracing could not start  [" + etw.FailureReason + "]");
            Save(resultFile, lines);
            return 2;
        }

        Line("  kernel tracing started");
        Thread.Sleep(2000);

        var latencies = new List<long>();
        // Measures how long a write takes to become attributable. Each write is polled every 10 ms
        // until Attribute finds it or 5000 ms pass, so a value near 5000 means it was never
        // matched.
        for (var i = 0; i < 5; i++)
        {
            var file = Path.Combine(watch, $"latency{i}.txt");
            var timer = Stopwatch.StartNew();
            File.WriteAllText(file, "x");
            while (timer.ElapsedMilliseconds < 5000 &&
                   etw.Attribute(file, null, FileChangeType.Created, DateTime.UtcNow) is null)
            {
                Thread.Sleep(10);
            }

            latencies.Add(timer.ElapsedMilliseconds);
        }

        var controlFile = Path.Combine(watch, "control.txt");
        // Written by this process before the agent runs, for the own-write check. The journal file
        // and outside.txt back the two ignore checks.
        File.WriteAllText(controlFile, "written by QuaveNex.Service.exe itself");
        File.WriteAllText(Path.Combine(dataFolder, "QuaveNex.db-journal"), "must be ignored");
        File.WriteAllText(Path.Combine(dir, "outside.txt"), "not in a monitored folder");

        var agentScript = Path.Combine(dir, "agent.ps1");
        File.WriteAllText(agentScript, AgentScript);

        // title puts the marker in cmd's command line, and & then runs PowerShell with the watched
        // folder as -Dir. Bypass lets the script file run regardless of the execution policy.
        var info = new ProcessStartInfo("cmd.exe",
            $"/d /c \"title {Marker} & powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{agentScript}\" -Dir \"{watch}\"\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (var process = Process.Start(info)!)
        {
            process.WaitForExit();
        }

        Thread.Sleep(2500);

        // All the agent checks below ask at this one time, after the agent has finished. The check
        // at now plus one minute expects no match, so the accepted time window must be shorter
        // than that.
        var now = DateTime.UtcNow;

        FileAttribution? Attribute(string name, FileChangeType type, string? oldName) =>
            etw.Attribute(Path.Combine(watch, name), oldName is null ? null : Path.Combine(watch, oldName), type, now);

        var agentCreate = Attribute("a.txt", FileChangeType.Created, null);
        Check("agent's create is credited to the agent", agentCreate?.AgentName == "SelfTest Agent", Describe(agentCreate));

        var agentAppend = Attribute("a.txt", FileChangeType.Modified, null);
        Check("agent's append is credited to the agent", agentAppend?.AgentName == "SelfTest Agent", Describe(agentAppend));

        // Renamed reports also pass the old path, here a.txt, alongside the new name.
        var agentRename = Attribute("b.txt", FileChangeType.Renamed, "a.txt");
        Check("agent's rename (looked up by its old name) is credited", agentRename?.AgentName == "SelfTest Agent", Describe(agentRename));

        var agentDelete = Attribute("b.txt", FileChangeType.Deleted, null);
        Check("agent's delete is credited", agentDelete?.AgentName == "SelfTest Agent", Describe(agentDelete));

        var grandchild = Attribute("c.txt", FileChangeType.Created, null);
        // The chain is outer cmd, then powershell, then cmd, so the answer must name cmd.exe as
        // the process while the agent still comes from the outer marker.
        Check("grandchild (agent -> powershell -> cmd) is credited, program cmd.exe",
              grandchild is { AgentName: "SelfTest Agent", ProcessName: "cmd.exe" }, Describe(grandchild));

        var renamedAway = Attribute("d-new.txt", FileChangeType.Renamed, "d-old.txt");
        // Asking about d-new.txt as Created after the rename check expects the new name to be
        // credited as well.
        var afterRename = Attribute("d-new.txt", FileChangeType.Created, null);
        Check("after a rename is credited, reports about the new name are credited too",
              renamedAway?.AgentName == "SelfTest Agent" && afterRename?.AgentName == "SelfTest Agent",
              Describe(afterRename));

        var createdInside = Attribute("sub", FileChangeType.Created, null);
        Check("a folder the agent created is credited", createdInside?.AgentName == "SelfTest Agent", Describe(createdInside));

        var movedIn = Attribute(Path.Combine("sub", "e-moved.txt"), FileChangeType.Created, null);
        Check("a file moved into another folder: its new name is credited (the watcher reports Created)",
              movedIn?.AgentName == "SelfTest Agent", Describe(movedIn));

        var own = Attribute("control.txt", FileChangeType.Created, null);
        // This process has no marker, so the answer must exist with a null agent and name this
        // executable, compared case-insensitively with the file name of Environment.ProcessPath.
        Check("this program's own write: found, but no agent",
              own is not null && own.AgentName is null &&
              own.ProcessName.Equals(Path.GetFileName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase), Describe(own));

        Check("QuaveNex's own data folder is ignored",
              etw.Attribute(Path.Combine(dataFolder, "QuaveNex.db-journal"), null,
                            FileChangeType.Created, now) is null, "no match");
        Check("paths outside the monitored folders are ignored",
              etw.Attribute(Path.Combine(dir, "outside.txt"), null,
                            FileChangeType.Created, now) is null, "no match");
        Check("a report far from the change in time does not match",
              etw.Attribute(controlFile, null,
                            FileChangeType.Created, now.AddMinutes(1)) is null, "no match");

        // c.txt was written by the agent's cmd child, and the append here adds a second, unmarked
        // writer to the same path. Queried at its creation time and at the append time, the two
        // answers must differ: the agent and cmd.exe first, no agent second.
        var touched = Path.Combine(watch, "c.txt");
        var createdAt = File.GetCreationTimeUtc(touched);
        File.AppendAllText(touched, "touched later by this program");
        var touchedAt = DateTime.UtcNow;
        Thread.Sleep(2500);
        var earlier = etw.Attribute(touched, null, FileChangeType.Created, createdAt);
        var later = etw.Attribute(touched, null, FileChangeType.Modified, touchedAt);
        Check("a later touch by another program does not hide the earlier one",
              earlier is { AgentName: "SelfTest Agent", ProcessName: "cmd.exe" } && later is { AgentName: null },
              "earlier: " + Describe(earlier) + " | later: " + Describe(later));

        Check("no events lost by the kernel session", etw.EventsLost == 0, $"{etw.EventsLost} lost");

        // latencies always holds five values at this point, so Max never sees an empty list.
        Line($"  ETW delivery latency (ms): {string.Join(", ", latencies)}  (max {latencies.Max()})");
        Line($"  kernel file events seen {etw.FileEventsSeen:N0}; touches recorded {etw.TouchesRecorded:N0}; " +
             $"'System' writes re-credited {etw.SystemWritesReattributed:N0}, left unknown {etw.SystemWritesUnattributed:N0}");

        Line("  Result: " + (ok ? "ALL PASSED" : "SOME CHECKS FAILED"));
        Save(resultFile, lines);

        // Only IOException is caught. The report is already saved, so a folder still in use does
        // not change the exit code.
        try
        {
            Directory.Delete(dir, true);
        }
        catch (IOException)
        {
        }

        return ok ? 0 : 1;
    }

    /// <summary>Writes the report so far to <paramref name="resultFile" />, if one was given.</summary>
    private static void Save(string? resultFile, List<string> lines)
    {
        if (resultFile is not null)
        {
            File.WriteAllLines(resultFile, lines);
        }
    }

    internal static string Describe(FileAttribution? result)
    {
        // Formats a result as "process -> agent; chain", using "no agent" for a null agent name
        // and "no match" for a null result.
        return result is null
            ? "no match"
            : $"{result.ProcessName} -> {result.AgentName ?? "no agent"}; {result.ProcessChain}";
    }
}
