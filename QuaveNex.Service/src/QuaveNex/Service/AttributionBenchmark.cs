/*
 * Measures what kernel-level file attribution costs in CPU and checks that every change the
 * watcher logs is credited to the process that made it. Run builds a fresh temporary folder, the
 * real database, pipeline, monitor, process tracker and attributor, then times four phases: steady
 * agent work with tracing off, idle with tracing on, and steady and burst work with tracing on.
 * Each phase's work is done by a child process started through RunAgent, which relaunches this
 * binary so that Agent runs there and prints its operation count back. After the queues drain,
 * Tally counts that phase's database rows by filename prefix. The backfill variable is shared with
 * the pipeline's event handler and stays null until tracing starts.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex.Service;

/// <summary>
/// Measures, in this exact binary, what the kernel-level attribution costs.
///
/// Modes:
///
///   --attribution-bench [resultFile]
///       The whole experiment. Runs the real monitoring pipeline over
///       freshly generated files, measures the cost of steady work with
///       attribution off, then of doing nothing with it on, then of steady
///       work and of a 2 000-file burst with it on, and reports what it
///       cost in CPU and whether every write was credited to the agent
///       that made it.
///
///   --attribution-bench-agent <dir> <prefix> <steady|burst>
///       One "agent": writes, appends, renames and deletes files from a
///       process whose command line identifies it, and prints the number
///       of filesystem operations performed.
///
///   --attribution-probe (self-test)
///       The kernel-side isolation test.
/// </summary>
public static class AttributionBenchmark
{
    /// <summary>
    /// Appears in the cmd.exe command line that launches each agent, and the single agent rule
    /// matches command lines containing it.
    /// </summary>
    private const string Marker = "FSQ_ATTR_BENCH";
    /// <summary>
    /// Only used to size the steady run's file count in Agent.
    /// </summary>
    private static readonly TimeSpan SteadyTime = TimeSpan.FromSeconds(15);
    private const string AgentName = "Bench Agent";

    // What the agents are supposed to do, in filesystem operations per
    // second.
    private const int SteadyRate = 200;
    private const int BurstFiles = 2_000;

    // ------------------------------------------------------------- process CPU

    private readonly record struct Cost(double Seconds, int Changes, double OwnCpuPercentOfOneCore, double MachineCpuPercent)
    {
        /// <summary>
        /// The change count is left out when it is zero, as in the idle phase; for example, 4,000
        /// changes over 16.0 s print as "4,000 changes (250/s)".
        /// </summary>
        public override string ToString() =>
            $"{Seconds,5:F1} s, {(Changes > 0 ? $"{Changes:N0} changes ({Changes / Seconds:N0}/s), " : "")}QuaveNex CPU {OwnCpuPercentOfOneCore:F1}% of one core, whole machine {MachineCpuPercent:F1}%";
    }

    /// <summary>
    /// Counts returned by Tally: all rows of a phase, rows credited to the agent, rows with a
    /// process but another or no agent, rows with no process, and one sample wrong row.
    /// </summary>
    private readonly record struct PhaseTally(long Rows, long Credited, long Wrong, long Unknown, string? WrongExample);

    /// <summary>
    /// On Windows the kernel time reported here includes idle time, so kernel plus user is the
    /// machine total.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// Returns cumulative counters, so only the difference between two calls means anything.
    /// </summary>
    private static (long Idle, long Total) SystemTimes()
    {
        if (!OperatingSystem.IsWindows())
        {
            // The same totals off Windows: /proc/stat's cpu line counts user, nice, system, idle,
            // iowait, irq, softirq and steal time.
            var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToList();
            // Idle plus iowait (indexes 3 and 4) count as idle time.
            return (ticks[3] + ticks[4], ticks.Sum());
        }

        GetSystemTimes(out var idle, out var kernel, out var user);
        return (idle, kernel + user);
    }

    /// <summary>
    /// Wraps work that reports no changes, so its Cost prints without a change count.
    /// </summary>
    private static Cost Measure(Action work) => Measure(() => { work(); return 0; });

    /// <summary>
    /// Own CPU is this process's CPU seconds divided by wall seconds, so it can exceed 100 when
    /// several threads run; 3 s of CPU over 15 s of wall time gives 20%. The agents are separate
    /// processes, so their CPU shows only in the machine figure.
    /// </summary>
    private static Cost Measure(Func<int> work)
    {
        using var self = Process.GetCurrentProcess();
        var ownCpu0 = self.TotalProcessorTime;
        var (idle0, total0) = SystemTimes();
        var wall = Stopwatch.StartNew();

        var changes = work();

        wall.Stop();
        // Discards the Process object's cached information before the second TotalProcessorTime
        // read.
        self.Refresh();
        var (idle1, total1) = SystemTimes();

        var ownCpu = (self.TotalProcessorTime - ownCpu0).TotalSeconds / wall.Elapsed.TotalSeconds * 100;
        var machineTotal = total1 - total0;
        // A zero total delta would divide by zero, so the machine figure is reported as 0 instead.
        var machine = machineTotal == 0
            ? 0
            : 100.0 * (1.0 - (double)(idle1 - idle0) / machineTotal);
        return new Cost(wall.Elapsed.TotalSeconds, changes, ownCpu, machine);
    }

    /// <summary>
    /// Every second, writes a file and times how long it takes until the
    /// attributor can credit the write, while the work runs alongside.
    /// </summary>
    private static Cost MeasureWithProbes(EtwFileAttributor etw, string dir, string phase, Func<int> work, out List<long> probes)
    {
        // Written by the prober task and read only after it has been waited on.
        var found = new List<long>();
        using var stop = new CancellationTokenSource();

        var prober = Task.Run(() =>
        {
            var n = 0;
            while (!stop.IsCancellationRequested)
            {
                var path = Path.Combine(dir, $"probe-{phase}-{n}.txt");
                var clock = Stopwatch.StartNew();
                File.WriteAllText(path, "probe");

                // Polls every 10 ms for up to 10 s, so a write that is never credited is recorded
                // as about 10,000 ms.
                while (clock.ElapsedMilliseconds < 10_000)
                {
                    if (etw.Attribute(path, null, FileChangeType.Created, DateTime.UtcNow) is not null)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }

                lock (found)
                {
                    found.Add(clock.ElapsedMilliseconds);
                }

                // Paces one probe per second: a write credited after 150 ms is followed by an 850
                // ms sleep.
                Thread.Sleep(Math.Max(0, 1_000 - (int)clock.ElapsedMilliseconds));
                n++;
            }
        });

        // The prober runs during the measured work, so its writes and polling are part of the
        // cost. Probe files start with "probe-", so they don't match the phase patterns Tally
        // counts.
        var cost = Measure(work);
        // The prober checks the token only between probes, so Wait lets the last probe finish
        // before the list is handed out.
        stop.Cancel();
        prober.Wait();
        probes = found;
        return cost;
    }

    private static string Percentiles(List<long> values)
    {
        if (values.Count == 0)
        {
            return "no samples";
        }

        var sorted = values.OrderBy(v => v).ToList();
        // Nearest-rank percentile, index ceil(p·n)−1 capped at the end: with 15 samples the median
        // is element 7 and the 95th percentile is element 14, the maximum.
        long P(double p) => sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(p * sorted.Count) - 1)];
        return $"{sorted.Count} samples; median {P(0.5):N0}, 95% {P(0.95):N0}, max {sorted[^1]:N0}";
    }

    // ------------------------------------------------------------- the test proper

    public static int Run(string? resultFile)
    {
        // Collects every printed line so the finally block can write them to the result file.
        var lines = new List<string>();
        void Out(string line)
        {
            Console.WriteLine(line);
            lines.Add(line);
        }

        Out($"QuaveNex attribution benchmark  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  ({Environment.ProcessorCount} logical processors)");

        var root = Path.Combine(Path.GetTempPath(), "QuaveNexAttributionBench");
        // A folder left by an earlier run is removed, so the tallies see only this run's rows.
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
        var watch = Path.Combine(root, "watch");
        Directory.CreateDirectory(watch);
        // Set before the database is initialized below.
        Environment.SetEnvironmentVariable("QUAVENEX_DATA_DIR", Path.Combine(root, "data"));

        // The real service wiring: database, pipeline, monitor.
        var db = DatabaseManager.Instance;
        db.Initialize();
        db.AddMonitoredFolder(watch, includeSubfolders: true);

        var pipeline = new MonitoringPipeline(
            db.GetQueueCapacity(),
            db.GetBatchSize(),
            TimeSpan.FromMilliseconds(db.GetBatchWaitMilliseconds()));

        AttributionBackfill? backfill = null;
        // While backfill is null, processed records are not enqueued, so nothing from phase A
        // reaches the backfill.
        pipeline.FileEventProcessed += (_, e) => backfill?.Enqueue(e.Record);
        pipeline.Start();

        var monitor = new FileMonitorService(pipeline);
        monitor.Start();

        var agentRules = new AgentRuleMatcher(new[]
        {
            new AgentRule { Agent = AgentName, CommandLineContains = Marker, Enabled = true, SortOrder = 1 },
        });
        var tracker = new ProcessTracker(agentRules);
        var dataDir = Path.GetDirectoryName(db.DatabasePath)!;
        // Disposed when Run returns, after the finally block has stopped the monitor and pipeline.
        using var etw = new EtwFileAttributor(tracker, dataDir, Out, "QuaveNex-AttributionBench");

        try
        {
            // Roots are set before phase A, but tracing only begins after it.
            etw.SetRoots(new[] { watch });

            // ------------------------------------------------------------- 1. the floor
            var baseline = Measure(() => RunAgent(watch, "a", "steady"));
            Out($"  A. steady load, tracing OFF: {baseline}");

            // Exit code 2 separates "tracing never started" from 1, "checks failed".
            if (!etw.Start())
            {
                Out($"  FAIL  kernel tracing could not start  [{etw.FailureReason}]");
                return 2;
            }

            backfill = new AttributionBackfill(etw, db, Out, true);
            // Gives tracing two seconds to settle before the idle phase is measured.
            Thread.Sleep(2_000);

            // ------------------------------------------------------------- 2. tracing with nothing to do
            var ambient = Measure(() => Thread.Sleep(10_000));
            Out($"  B. idle, tracing ON:         {ambient}");

            // ------------------------------------------------------------- 3 & 4. the work
            var steady = MeasureWithProbes(etw, watch, "c", () => RunAgent(watch, "c", "steady"), out var steadyProbes);
            Out($"  C. steady load, tracing ON:  {steady}");

            var burst = MeasureWithProbes(etw, watch, "d", () => RunAgent(watch, "d", "burst"), out var burstProbes);
            Out($"  D. burst, tracing ON:        {burst}");

            // Let the pipeline and the backfill drain, then look at the database.
            var drain = Stopwatch.StartNew();
            // Waits at most 30 s for both the pipeline queue and the backfill to empty; on timeout
            // it just reports the time and tallies whatever has been written.
            while (drain.Elapsed < TimeSpan.FromSeconds(30))
            {
                var current = pipeline.GetStatistics();
                if (current.Queued == 0 && backfill.PendingCount == 0)
                {
                    break;
                }
                Thread.Sleep(200);
            }
            Out($"  drained in {drain.Elapsed.TotalSeconds:F1} s");

            Out("");
            Out("  ETW delivery time under load (write -> listener can credit it), ms:");
            Out($"    steady: {Percentiles(steadyProbes)}");
            Out($"    burst:  {Percentiles(burstProbes)}");

            // ------------------------------------------------------------- 5. correctness against the database
            Out("");
            Out("  Changes logged by the watcher and how they were credited:");
            var allCorrect = true;
            foreach (var phase in new[] { "c", "d" })
            {
                var (rows, credited, wrong, unknown, wrongExample) = Tally(db, phase);
                // A phase needs at least one row, no wrong credits, and at least 99% credited;
                // 3,000 rows need 2,970 credited.
                var pass = rows > 0 && wrong == 0 && credited >= rows * 0.99;
                allCorrect &= pass;
                Out($"  {(pass ? "PASS" : "FAIL")}  phase {phase.ToUpperInvariant()}: {rows:N0} rows; " +
                    $"{credited:N0} credited to the agent ({100.0 * credited / Math.Max(1L, rows):F1}%), " +
                    $"{wrong:N0} credited to something else, {unknown:N0} without a program");
                if (wrong > 0)
                {
                    Out($"        e.g. {wrongExample}");
                }
            }

            // Phase A ran with tracing off, so none of its rows can carry a program.
            var (unknownRows, _, _, unknownOwn, _) = Tally(db, "a");
            Out($"        (phase A, tracing off: {unknownRows:N0} rows, all without a program as expected: {unknownOwn == unknownRows})");

            var stats = pipeline.GetStatistics();
            Out("");
            Out($"  backfill: {backfill.Attributed:N0} credited ({backfill.AttributedOnRetry:N0} needed a retry), " +
                $"{backfill.Unmatched:N0} given up, {backfill.Dropped:N0} dropped; slowest {backfill.SlowestMilliseconds:N0} ms " +
                $"(first attempt {AttributionBackfill.FirstAttempt.TotalSeconds:F0} s, give up {AttributionBackfill.GiveUpAfter.TotalSeconds:F0} s)");
            Out($"  pipeline: received {stats.Received:N0}, written {stats.Written:N0}, dropped {stats.Dropped:N0}, failed {stats.Failed:N0}");
            Out($"  kernel:   {etw.FileEventsSeen:N0} file events seen machine-wide, {etw.TouchesRecorded:N0} in the watched folder, " +
                $"{etw.EventsLost:N0} lost; 'System' writes re-credited {etw.SystemWritesReattributed:N0}, left unknown {etw.SystemWritesUnattributed:N0}");

            using (var self = Process.GetCurrentProcess())
            {
                Out($"  memory:   peak working set {self.PeakWorkingSet64 / (1024.0 * 1024.0):F0} MB, managed heap now {GC.GetTotalMemory(false) / (1024.0 * 1024.0):F0} MB");
            }

            var noneLost = etw.EventsLost == 0;
            // The overall result also requires no lost kernel events and no pipeline drops.
            allCorrect &= noneLost && stats.Dropped == 0;
            Out($"  {(noneLost ? "PASS" : "FAIL")}  no kernel events lost  [{etw.EventsLost:N0}]");

            Out(allCorrect ? "  Result: ALL PASSED" : "  Result: SOME CHECKS FAILED");
            return allCorrect ? 0 : 1;
        }
        finally
        {
            // Stops event producers first, then flushes the pipeline and backfill, before writing
            // results and deleting files.
            monitor.Stop();
            pipeline.DisposeAsync().AsTask().Wait();
            backfill?.Dispose();

            if (resultFile is not null)
            {
                File.WriteAllLines(resultFile, lines);
            }

            // Releases pooled SQLite connections that would keep the database file open and block
            // deleting the folder; delete failures are ignored.
            SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(root, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static PhaseTally Tally(DatabaseManager db, string phase)
    {
        // Pooling is off so this connection doesn't stay open after the tally.
        using var conn = new SqliteConnection("Data Source=" + db.DatabasePath + ";Pooling=False");

        // Every count keeps only rows whose ChangeType is not 'QuaveNex' and whose FileName starts
        // with the phase letter and a hyphen, such as "c-00012.txt" or "c-00000-renamed.txt".
        long Count(string where)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM FileEvents WHERE ChangeType <> 'QuaveNex' AND FileName LIKE $p" +
                " AND (" + where + ");";
            cmd.Parameters.AddWithValue("$p", phase + "-%");
            return (long)cmd.ExecuteScalar()!;
        }

        // Stays null when no row has a process but lacks the agent credit.
        string? wrongExample;
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                "SELECT FileName || ' ' || ChangeType || ': ' || IFNULL(ProcessChain, '?') || ' / ' || IFNULL(AgentName, 'no agent')" +
                " FROM FileEvents WHERE ChangeType <> 'QuaveNex' AND FileName LIKE $p AND ProcessId IS NOT NULL" +
                " AND IFNULL(AgentName, '') <> $a LIMIT 1;";
            cmd.Parameters.AddWithValue("$p", phase + "-%");
            cmd.Parameters.AddWithValue("$a", AgentName);
            wrongExample = cmd.ExecuteScalar() as string;
        }

        return new PhaseTally(
            Count("1"),
            Count("AgentName = '" + AgentName + "'"),
            // A change kept, with a program attached to it and credited to
            // someone else. This is the error that matters.
            Count("ProcessId IS NOT NULL AND IFNULL(AgentName, '') <> '" + AgentName + "'"),
            Count("ProcessId IS NULL"),
            wrongExample);
    }

    // ------------------------------------------------------------- the agent

    /// <summary>
    /// Launched as a grandchild through cmd.exe with a title containing the
    /// marker, the rule's command-line match fires and the agent row
    /// applies -- exactly as with a real tool.
    /// </summary>
    private static int RunAgent(string dir, string prefix, string mode)
    {
        var self = Environment.ProcessPath!;
        // /d skips cmd.exe's AutoRun commands and /c runs the line and exits; the marker sits in
        // cmd.exe's command line, not among the agent's own arguments.
        var psi = new ProcessStartInfo("cmd.exe",
            $"/d /c \"title {Marker} & \"{self}\" --attribution-bench-agent \"{dir}\" {prefix} {mode}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };

        using var cmd = Process.Start(psi)!;
        // Reading the output to the end before WaitForExit keeps a full pipe from blocking the
        // child.
        var output = cmd.StandardOutput.ReadToEnd();
        cmd.WaitForExit();
        // Output that is not a number counts as zero changes.
        return int.TryParse(output.Trim(), out var done) ? done : 0;
    }

    public static int Agent(string dir, string prefix, string mode)
    {
        // Five-digit indexes such as "d-00042.txt" keep the names matching Tally's prefix pattern.
        string F(int i) => Path.Combine(dir, $"{prefix}-{i:D5}.txt");
        var steady = mode == "steady";

        // The steady run's file count follows from its rate and duration.
        var files = steady ? (int)(SteadyRate * SteadyTime.TotalSeconds * 0.7) : BurstFiles;

        var performed = 0;
        var clock = Stopwatch.StartNew();

        for (var i = 0; i < files; i++)
        {
            File.WriteAllText(F(i), "content " + i);
            performed++;

            // Appends, renames and deletes hit files with index residues 2, 0 and 4 mod 5, which
            // never overlap, so each one finds its file still under its original name. At i=13
            // file 12 gets the append, at i=10 file 0 is renamed, and at i=12 file 4 is deleted.
            if (i % 5 == 3)
            {
                File.AppendAllText(F(i - 1), " more");
                performed++;
            }

            if (i >= 10 && i % 5 == 0)
            {
                File.Move(F(i - 10), Path.Combine(dir, $"{prefix}-{i - 10:D5}-renamed.txt"));
                performed++;
            }

            if (i >= 10 && i % 5 == 2)
            {
                File.Delete(F(i - 8));
                performed++;
            }

            if (steady)
            {
                // Hold the rate: steady editing, not a burst.
                var wait = TimeSpan.FromSeconds(performed / (double)SteadyRate) - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }
            }
        }

        // The parent reads this count as the phase's change total.
        Console.WriteLine(performed);
        return 0;
    }
}
