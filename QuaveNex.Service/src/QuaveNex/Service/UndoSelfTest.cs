/*
 * Runs an end-to-end check of undo against a scratch temp folder and reports PASS or FAIL for each
 * numbered case. It points the service at a scratch data folder and prepares project files. It
 * wires kernel-traced attribution, the monitoring pipeline and the snapshot capturer together,
 * then launches three marked agent scripts. It waits for their sessions and copies to settle, then
 * starts a pipe server backed by a local handler and, through a client, previews, undoes, partly
 * undoes and reverses sessions, checking each file afterwards. Log lines go to the console and, at
 * the end, to the result file; the exit code is 0, 1 or 2.
 */
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace QuaveNex.Service;

/// <summary>
/// An end-to-end self-test of undo. Scripted agents, started from marked cmd.exe processes,
/// change files in a scratch project folder, and kernel tracing credits those changes to agent
/// sessions. The sessions are then previewed and undone over a private pipe, against a scratch
/// data folder.
/// </summary>
public static class UndoSelfTest
{
    /// <summary>
    /// The first rule matches this marker followed by a space, which the "title FSQ_UNDO_SELFTEST
    /// &amp; ..." command line contains. "title FSQ_UNDO_SELFTEST_TWO &amp; ..." does not, so the
    /// longer markers never match the first agent's rule.
    /// </summary>
    private const string Marker = "FSQ_UNDO_SELFTEST";

    /// <summary>A second agent whose scripts change the same file, to pin down the per-session baseline.</summary>
    private const string SecondMarker = "FSQ_UNDO_SELFTEST_TWO";

    /// <summary>
    /// Marks a third agent, whose session is undone in part before the first agent's plan is built.
    /// </summary>
    private const string ThirdMarker = "FSQ_UNDO_SELFTEST_THREE";

    /// <summary>
    /// Each step sets up a case checked later. Create, append, rename and delete leave nothing
    /// behind. A grandchild cmd.exe writes grandchild.txt. A temp file is deleted and moved over
    /// existing-atomic.txt. Existing files are deleted and renamed, and the loop appends to the
    /// nine prepared "base" files. The oversized and skipped-folder files are appended to. The
    /// 500-file burst alone pushes the session past the 500 rows check 1 expects.
    /// </summary>
    private const string AgentScript =
        """
        param([string]$Dir)
        Set-Content -Path (Join-Path $Dir 'agent-created.txt') -Value 'hello'
        Add-Content -Path (Join-Path $Dir 'agent-created.txt') -Value 'more'
        Rename-Item -Path (Join-Path $Dir 'agent-created.txt') -NewName 'agent-renamed.txt'
        Remove-Item -Path (Join-Path $Dir 'agent-renamed.txt')
        cmd.exe /d /c "echo grandchild> `"$Dir/grandchild.txt`""
        Add-Content -Path (Join-Path $Dir 'existing.txt') -Value 'agent was here'
        $e = Join-Path $Dir 'existing-atomic.txt'
        Set-Content -Path "$e.tmp9" -Value 'agent version'
        [IO.File]::Delete($e)
        [IO.File]::Move("$e.tmp9", $e)
        Remove-Item -Path (Join-Path $Dir 'existing-to-delete.txt')
        Rename-Item -Path (Join-Path $Dir 'existing-to-rename.txt') -NewName 'renamed-by-agent.txt'
        foreach ($n in 'conflict.txt', 'conflict-forced.txt', 'shared.txt', 'keep-agent.txt', 'unrecorded.txt', 'locked.txt', 'tampered.txt', 'later-undone.txt', 'later-kept.txt') {
            Add-Content -Path (Join-Path $Dir $n) -Value 'agent line'
        }
        Add-Content -Path (Join-Path $Dir 'huge.bin') -Value 'agent'
        Add-Content -Path (Join-Path $Dir 'node_modules/lib.js') -Value 'agent'
        $b = Join-Path $Dir 'burst'
        New-Item -ItemType Directory -Path $b | Out-Null
        foreach ($i in 1..500) { [IO.File]::WriteAllText("$b/f$i.txt", "x$i") }
        """;

    /// <summary>Changes a file the first agent already changed, afterwards.</summary>
    private const string SecondAgentScript =
        """
        param([string]$Dir)
        Add-Content -Path (Join-Path $Dir 'shared.txt') -Value 'second agent line'
        """;

    /// <summary>Changes two files the first agent already changed, as a third agent.</summary>
    private const string ThirdAgentScript =
        """
        param([string]$Dir)
        Add-Content -Path (Join-Path $Dir 'later-undone.txt') -Value 'third agent line'
        Add-Content -Path (Join-Path $Dir 'later-kept.txt') -Value 'third agent line'
        """;

    /// <summary>
    /// Returns 2 when kernel tracing cannot start, 1 when the session or plan is missing or any
    /// check fails, and 0 when every check passes.
    /// </summary>
    public static int Run(string resultFile)
    {
        // Collects every logged line so the whole report can be written to the result file at each
        // exit.
        var lines = new List<string>();
        var ok = true;
        void Log(string line)
        {
            Console.WriteLine(line);
            lines.Add(line);
        }
        // The &= keeps one failure sticky while later checks still run and log, so the report
        // shows every case.
        void Check(string name, bool pass, string detail)
        {
            ok &= pass;
            Log($"  {(pass ? "PASS" : "FAIL")}  {name}  [{detail}]");
        }

        Log($"QuaveNex undo self-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        // The scratch root is wiped first, so files, copies or database rows from an earlier run
        // cannot affect this one.
        var root = Path.Combine(Path.GetTempPath(), "QuaveNexUndoTest");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var data = Path.Combine(root, "data");
        var workspace = Path.Combine(root, "project");
        var binfolder = Path.Combine(root, "recycled");   // the "Recycle Bin"
        Directory.CreateDirectory(workspace);
        Directory.CreateDirectory(binfolder);

        // Set before the database singleton is initialized below; the same data folder is also
        // handed to the attributor.
        Environment.SetEnvironmentVariable("QUAVENEX_DATA_DIR", data);

        var db = DatabaseManager.Instance;
        db.Initialize();
        // Caps stored copies at 64 KiB (65,536 bytes): huge.bin is written at 102,400 bytes, so
        // check 14 expects its earlier version to be missing.
        db.SetSnapshotLimits(maxFileBytes: 64 * 1024, userSkipFolders: [], userSkipExtensions: [],
            keepDays: SnapshotPolicy.DefaultKeepDays, maxStoreBytes: SnapshotPolicy.DefaultMaxStoreBytes);
        string Ws(string rel) => Path.Combine(workspace, rel);
        void WriteFile(string rel, string text)
        {
            var path = Ws(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        // Trailing newlines from Add-Content and echo are trimmed, so checks compare bare text;
        // null means the file does not exist and is shown as "missing".
        string? Read(string rel) => File.Exists(Ws(rel)) ? File.ReadAllText(Ws(rel)).TrimEnd() : null;
        WriteFile("existing.txt", "original");
        WriteFile("existing-atomic.txt", "original atomic");
        WriteFile("existing-to-delete.txt", "keep me");
        WriteFile("existing-to-rename.txt", "rename me back");
        // The "base " + name text is what checks 13 and 26 expect after a revert, e.g. "base
        // conflict-forced.txt"; the list matches the agent script's loop.
        foreach (var f in new[] { "conflict.txt", "conflict-forced.txt", "shared.txt", "keep-agent.txt", "unrecorded.txt", "locked.txt", "tampered.txt", "later-undone.txt", "later-kept.txt" })
            WriteFile(f, "base " + f);                          // each changed by the first agent
        WriteFile("huge.bin", new string('h', 100 * 1024));     // over the copy limit
        WriteFile(Path.Combine("node_modules", "lib.js"), "skipped folder");    // under a build folder, so never copied
        WriteFile("control.txt", "not part of the session");    // the control: the agent never touches it
        // The folder is registered and its snapshots turned on before capturer.SetFolders reads
        // the monitored folders.
        var folder = db.AddMonitoredFolder(workspace, includeSubfolders: true);
        db.SetMonitoredFolderSnapshots(folder.Id, on: true);

        var rules = new AgentRuleMatcher(new[]
        {
            new AgentRule { Agent = "SelfTest Agent", CommandLineContains = Marker + " ", Enabled = true, SortOrder = 1 },
            new AgentRule { Agent = "SelfTest Agent Two", CommandLineContains = SecondMarker, Enabled = true, SortOrder = 2 },
            new AgentRule { Agent = "SelfTest Agent Three", CommandLineContains = ThirdMarker, Enabled = true, SortOrder = 3 }
        });
        // The process tracker applies these rules; the attributor uses it to credit file events to
        // agent sessions.
        var tracker = new ProcessTracker(rules);
        // Disposed on every return from Run, including the early return when tracing fails to
        // start.
        using var attributor = new EtwFileAttributor(tracker, data, Log, "QuaveNex-UndoSelfTest");
        attributor.SetRoots(new[] { workspace });
        // Without kernel tracing no change can be credited, so the run stops here with its own
        // exit code.
        if (!attributor.Start())
        {
            Log($"  FAIL  kernel tracing could not start  [{attributor.FailureReason}]");
            Save(resultFile, lines);
            return 2;
        }

        // The snapshot store sits beside the database; the tamper step writes into its objects
        // folder.
        var store = SnapshotStore.ForDatabase(db.DatabasePath);
        using var backfill = new AttributionBackfill(attributor, db, Log);

        var capturer = new SnapshotCapturer(db, store, Log);
        var pipeline = new MonitoringPipeline(eventCapacity: 50_000);
        // Every processed record goes both to attribution backfill, which credits it to a program,
        // and to the capturer, which takes copies.
        pipeline.FileEventProcessed += (_, e) =>
        {
            backfill.Enqueue(e.Record);
            capturer.OnRecorded(e.Record);
        };
        pipeline.Start();
        var monitor = new FileMonitorService(pipeline);
        monitor.Touched += capturer.OnTouched;
        monitor.ChangesLost += capturer.OnChangesLost;
        // Every consumer is subscribed and started before the monitor starts, so the first file
        // events already have somewhere to go.
        capturer.Start();
        capturer.SetFolders(db.GetMonitoredFolders(), true);
        monitor.Start();

        // Stops the monitor first so no new events arrive, then drains the capturer and pipeline.
        // Clearing SQLite pools releases pooled connections, so the database files are no longer
        // held open when the root is deleted.
        void Shutdown()
        {
            monitor.Stop();
            capturer.Dispose();
            pipeline.DisposeAsync().AsTask().GetAwaiter().GetResult();
            SqliteConnection.ClearAllPools();
        }

        // Gives tracing time to start and the capturer time to copy the prepared files. Checks 3
        // to 6 and 13 restore from those copies.
        Thread.Sleep(2000);
        WaitUntil(() => attributor.RootCount >= 1);
        Log("  kernel tracing started; baseline taken");

        // The script is written under the root, outside the watched project folder. The marker
        // reaches the cmd.exe command line through "title". The method waits for cmd.exe to exit
        // before returning.
        void LaunchAgent(string marker, string script)
        {
            var file = Path.Combine(root, marker + ".ps1");
            File.WriteAllText(file, script);
            var start = new ProcessStartInfo("cmd.exe",
                $"/d /c \"title {marker} & powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{file}\" -Dir \"{workspace}\"\"")
            { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(start)!;
            p.WaitForExit();
        }

        LaunchAgent(Marker, AgentScript);
        Thread.Sleep(2500);      // an "edited a while later" change long after the agent's versions

        // These two are made AFTER the script, so they are NOT part of the agent's session.
        File.AppendAllText(Ws("conflict.txt"), "human line\r\n");
        // Check 13 forces an undo on this file despite the later human edit.
        File.AppendAllText(Ws("conflict-forced.txt"), "human line\r\n");
        // Spaces the human edits from the second agent's run.
        Thread.Sleep(1500);

        LaunchAgent(SecondMarker, SecondAgentScript);
        Thread.Sleep(1500);
        LaunchAgent(ThirdMarker, ThirdAgentScript);
        // Waits up to 30 s for all three SelfTest sessions to appear and for the capturer to have
        // nothing pending.
        WaitUntil(() => db.GetAgentSessions(300).Count(s => s.Agent.StartsWith("SelfTest")) == 3 && capturer.Stats.Pending == 0, 30_000);

        // Sleeping past GiveUpAfter lets the backfill stop waiting on rows it cannot match. The
        // wait afterwards only logs: it never fails the run.
        Thread.Sleep(AttributionBackfill.GiveUpAfter + TimeSpan.FromSeconds(2));   // let the give-up run
        var waited = Stopwatch.StartNew();
        if (!WaitUntil(() => backfill.PendingCount == 0, 60_000))
            Log($"  attribution still has {backfill.PendingCount:N0} row(s) waiting after a minute");
        else if (waited.ElapsedMilliseconds > 500)
            Log($"  waited {waited.Elapsed.TotalSeconds:N1} s more for attribution to catch up");
        Thread.Sleep(1000);

        // --- Kernel tracing credited the agent's rows --------------------------
        var session = db.GetAgentSessions(300)
            .FirstOrDefault(s => s.Agent == "SelfTest Agent");
        // Rows above 500 are expected because the burst alone writes 500 files, plus the other
        // steps.
        Check("1. the agent's changes are credited, by kernel tracing, to an agent session",
            session is { Rows: > 500 },
            session == null ? "no session" : $"session {session.Id}: {session.Rows} rows, {SessionsFormat(session)}");
        // Everything after this needs the session id, so the run ends with 1.
        if (session == null)
        {
            Shutdown();
            Save(resultFile, lines);
            return 1;
        }

        // --- The same, over the pipe -------------------------------------------
        var pipeName = "QuaveNex-UndoSelfTest-" + Environment.ProcessId;
        // Backs the pipe with a real UndoService and the running capturer, so plans and stored
        // copies come from the same database and store.
        var handler = new Handler
        {
            Undo = new UndoService(db, store, capturer),
            Capturer = capturer
        };
        var server = new CommandServer(handler, pipeName);
        server.Start();

        // Disposed in the finally block on every exit from the try, including the early return
        // when no plan comes back.
        var client = new ServiceClient(pipeName, connectTimeoutMilliseconds: 3000);
        try
        {
            // Undo the third agent's session in part: only one of its two files.
            var thirdSession = db.GetAgentSessions(300).FirstOrDefault(s => s.Agent == "SelfTest Agent Three");
            // A missing session or plan leaves partial null, which fails the check below.
            var partial = thirdSession == null ? null : client.PlanUndo(thirdSession.Id)?.Plan;
            if (partial != null)
            {
                // Keeps later-kept.txt, so only later-undone.txt loses the third agent's line. The
                // wait and sleep let the undo's own writes be recorded before the first agent's
                // plan is built, which checks 24 and 25 depend on.
                new UndoRunner(db, client.ReadCopy, null)
                    .Run(partial, keep: new[] { Ws("later-kept.txt") }, force: null, userName: Environment.UserName);
                WaitUntil(() => capturer.Stats.Pending == 0);
                Thread.Sleep(1500);
            }
            // After the partial undo, later-undone.txt should end with the first agent's line, and
            // later-kept.txt should still end with the third agent's.
            Check("the later agent's session is undone in part",
                partial != null && Read("later-undone.txt")!.EndsWith("agent line") &&
                Read("later-kept.txt")!.EndsWith("third agent line"),
                thirdSession is null
                    ? "no third session"
                    : $"later-undone '{Read("later-undone.txt")?.Replace("\r\n", " / ")}', later-kept '{Read("later-kept.txt")?.Replace("\r\n", " / ")}'");

            // --- Planned: a preview, read-only, names everything the agent did ---
            monitor.Stop();
            // With the monitor stopped and pending copies flushed, the next append leaves no
            // record or copy. Check 12 expects the plan to call that file a Conflict.
            capturer.Flush();
            File.AppendAllText(Ws("unrecorded.txt"), "changed while nothing watched\r\n");    // the "never recorded" frame
            // The plan is built while nothing watches. The monitor restarts right after.
            var plan = client.PlanUndo(session.Id)?.Plan;
            monitor.Start();

            Check("the plan comes from the service over the pipe",
                plan is { Items.Count: > 500 },
                $"{plan?.Items.Count} paths, {plan?.Changes} changes");
            // With no plan nothing below can run, so the server and pipeline are shut down and the
            // run ends with 1.
            if (plan == null)
            {
                server.DisposeAsync().AsTask().Wait();
                Shutdown();
                Save(resultFile, lines);
                return 1;
            }

            // The agent's line is still in existing.txt and grandchild.txt still exists, so
            // building the plan wrote nothing.
            Check("2. the preview changes nothing", Read("existing.txt")!.Contains("agent was here") &&
                File.Exists(Ws("grandchild.txt")), "as the agent left it");

            // Matches full paths case-insensitively; First throws if the plan lacks the path.
            UndoPlanItem Item(string rel) =>
                plan.Items.First(i => i.Path.Equals(Ws(rel), StringComparison.OrdinalIgnoreCase));
            Check("12. a file changed without a record is a conflict",
                Item("unrecorded.txt").Action == UndoAction.Conflict, Item("unrecorded.txt").Detail);
            Check("24. a file a later session changed, and that change was undone, is a plain Revert",
                Item("later-undone.txt").Action == UndoAction.Revert, Item("later-undone.txt").Detail);
            Check("25. after a partial undo of the later session, the file it kept is still a conflict",
                Item("later-kept.txt").Action == UndoAction.Conflict, Item("later-kept.txt").Detail);

            // --- A stored version that no longer matches is refused -------------
            var tamperedHash = Item("tampered.txt").RestoreHash!;
            // Stored copies sit in the objects folder, under a subfolder named by the first two
            // characters of the hash, as <hash>.gz. Overwriting one makes its content differ from
            // its hash, and check 20 expects the restore to fail.
            var objectPath = Path.Combine(store.ObjectsDirectory, tamperedHash.Substring(0, 2), tamperedHash + ".gz");
            File.WriteAllBytes(objectPath, Encoding.UTF8.GetBytes("damaged"));

            // --- Undo, with one file open (it cannot be written while open) ----
            var recycled = new List<string>();
            // Used by the runner to take away files. Each path is recorded, so the burst count can
            // be taken. The random eight-character prefix keeps two files of the same name from
            // colliding in the scratch folder.
            void Recycle(string path)
            {
                recycled.Add(path);
                if (Path.GetFileName(path) == "grandchild.txt")
                {
                    // A file the agent CREATED goes to the Recycle Bin. The normal one, for real, once.
                    RecycleBin.Send(path);
                    return;
                }
                File.Move(path, Path.Combine(binfolder, Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(path)));
            }
            UndoRunResult result;
            // Opened with FileShare.None for the whole run, so writing locked.txt fails, as check
            // 19 expects, while the other files still complete.
            using (new FileStream(Ws("locked.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var runner = new UndoRunner(db, client.ReadCopy, Recycle);
                // Keep leaves keep-agent.txt alone (check 18); force reverts conflict-forced.txt
                // despite its conflict (check 13).
                result = runner.Run(plan,
                    keep: new[] { Ws("keep-agent.txt") },
                    force: new[] { Ws("conflict-forced.txt") },
                    userName: Environment.UserName);
            }
            Log($"  undo: {result.Count(UndoOutcome.Done)} done, {result.Count(UndoOutcome.Skipped)} left, {result.Count(UndoOutcome.Failed)} failed");

            // Looks up a file's outcome in the run result by full path, case-insensitively.
            UndoFileResult Result(string rel) =>
                result.Files.First(f => f.Path.Equals(Ws(rel), StringComparison.OrdinalIgnoreCase));

            Check("3. a modified file is reverted", Read("existing.txt") == "original", Read("existing.txt") ?? "missing");
            Check("4. an atomically saved file is reverted", Read("existing-atomic.txt") == "original atomic",
                Read("existing-atomic.txt") ?? "missing");
            Check("5. a deleted file is restored", Read("existing-to-delete.txt") == "keep me",
                Read("existing-to-delete.txt") ?? "missing");
            Check("6. a renamed file is back under its old name", Read("existing-to-rename.txt") == "rename me back",
                Read("existing-to-rename.txt") ?? "missing");
            Check("7. the renamed copy is gone", !File.Exists(Ws("renamed-by-agent.txt")),
                File.Exists(Ws("renamed-by-agent.txt")) ? "STILL THERE" : "gone");
            Check("8. a file the agent created goes to the Recycle Bin",
                !File.Exists(Ws("grandchild.txt")) && Result("grandchild.txt").Outcome == UndoOutcome.Done,
                $"{Result("grandchild.txt").Outcome}: {Result("grandchild.txt").Detail}");
            Check("9. that file was made by the agent's grandchild process (agent > PowerShell > cmd), and was credited",
                db.GetSessionEventRows(session.Id).Any(r => r.FullPath.EndsWith("grandchild.txt", StringComparison.OrdinalIgnoreCase)),
                "in the session");
            // Counts recycled paths containing "\burst\"; all 500 burst files must have been taken
            // away and the folder itself removed.
            var burstFolderFiles = recycled.Count(p => p.Contains($"{Path.DirectorySeparatorChar}burst{Path.DirectorySeparatorChar}"));
            // The detail also shows the burst folder's own row, if the plan had one.
            Check("10. a folder the agent created (a 500-file burst) is removed",
                !Directory.Exists(Ws("burst")) && burstFolderFiles == 500,
                $"{recycled.Count(p => p.Contains($"{Path.DirectorySeparatorChar}burst{Path.DirectorySeparatorChar}"))} files out; folder {(Directory.Exists(Ws("burst")) ? "STILL THERE" : "gone")}; " +
                $"{(result.Files.FirstOrDefault(f => f.Path.Equals(Ws("burst"), StringComparison.OrdinalIgnoreCase)) is { } bf ? $"{bf.Outcome}: {bf.Detail}" : "not in the plan (its folder row wasn't credited to the session in time?)")}");

            Check("11. a file a person edited afterwards is left alone",
                Read("conflict.txt")!.EndsWith("human line") && Result("conflict.txt").Outcome == UndoOutcome.Skipped,
                Read("conflict.txt")!.Replace("\r\n", " / "));
            Check("13. Undo anyway on a conflict reverts it",
                Read("conflict-forced.txt") == "base conflict-forced.txt", Read("conflict-forced.txt") ?? "missing");
            // CantRestore because the earlier version exceeded the 64 KiB copy limit; the agent's
            // append must still be there.
            Check("14. a file whose earlier version was too large is reported, not touched",
                Item("huge.bin").Action == UndoAction.CantRestore && Read("huge.bin")!.EndsWith("agent"), Item("huge.bin").Detail);
            // NotCovered with a SkippedFolder set, and the file still ends with the agent's text.
            Check("15. a file in a skipped folder is reported, not touched",
                Item(Path.Combine("node_modules", "lib.js")) is { Action: UndoAction.NotCovered, SkippedFolder: not null } && Read(Path.Combine("node_modules", "lib.js"))!.EndsWith("agent"),
                Item(Path.Combine("node_modules", "lib.js")).Detail);
            Check("16. a file the agent didn't touch is untouched",
                Read("control.txt") == "not part of the session", "unchanged");
            Check("26. that file is reverted; the kept one is left alone",
                Read("later-undone.txt") == "base later-undone.txt" && Read("later-kept.txt")!.EndsWith("third agent line"),
                $"later-undone '{Read("later-undone.txt")}', later-kept '{Read("later-kept.txt")?.Replace("\r\n", " / ")}'");
            // The plan's detail must name the later session's agent, and the file must keep that
            // agent's line.
            Check("17. a file a later agent session also changed is left alone",
                Read("shared.txt")!.EndsWith("second agent line") && Item("shared.txt").Detail.Contains("SelfTest Agent Two"),
                Item("shared.txt").Detail);
            Check("18. a file unticked in the preview keeps the agent's version",
                Read("keep-agent.txt")!.EndsWith("agent line"), Result("keep-agent.txt").Detail);
            Check("19. a locked file is reported, and the rest completes",
                Result("locked.txt").Outcome == UndoOutcome.Failed,
                $"{Result("locked.txt").Outcome}: {Result("locked.txt").Detail}");
            Check("20. a damaged stored copy is refused, the file left as it is",
                Result("tampered.txt").Outcome == UndoOutcome.Failed && Read("tampered.txt")!.EndsWith("agent line"),
                Result("tampered.txt").Detail);

            // --- Undo of the undo ---------------------------------------------
            WaitUntil(() => capturer.Stats.Pending == 0);
            // Reverses the run by its id. The same Recycle callback takes away files that
            // reappeared through the undo.
            var reversal = new UndoRunner(db, client.ReadCopy, Recycle).Reverse(result.RunId, Environment.UserName);
            Log($"  undo of the undo: {reversal.Count(UndoOutcome.Done)} done, {reversal.Count(UndoOutcome.Skipped)} left, {reversal.Count(UndoOutcome.Failed)} failed");

            // Everything must look as the agent left it. The deleted file is gone again, the
            // renamed copy is back with its text, grandchild.txt holds the echoed "grandchild",
            // and the burst has 500 files. No reversal step may have failed.
            Check("21. undoing the undo puts everything back as the agent left it",
                Read("existing.txt")!.Contains("agent was here") &&
                Read("existing-atomic.txt") == "agent version" &&
                !File.Exists(Ws("existing-to-delete.txt")) &&
                Read("renamed-by-agent.txt") == "rename me back" &&
                Read("grandchild.txt") == "grandchild" &&
                Directory.Exists(Ws("burst")) && Directory.GetFiles(Ws("burst")).Length == 500 &&
                reversal.Count(UndoOutcome.Failed) == 0,
                $"existing '{Read("existing.txt")?.Replace("\r\n", " / ")}', grandchild '{Read("grandchild.txt")}', burst {(Directory.Exists(Ws("burst")) ? Directory.GetFiles(Ws("burst")).Length : 0)} files");

            // --- And nothing of undo's is watched or recorded -----------------
            Thread.Sleep(2000);
            // Waits until every queued event has been written, dropped or failed, so the database
            // holds all rows before it is queried.
            WaitUntil(() => { var s = pipeline.GetStatistics(); return s.Written + s.Dropped + s.Failed >= s.Queued; });
            // A separate read-only connection counts rows under the scratch root whose path
            // matches the swap-file patterns. It also counts Modified rows for existing.txt, where
            // at least two are expected.
            using (var conn = new SqliteConnection($"Data Source={db.DatabasePath};Mode=ReadOnly"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM FileEvents WHERE FullPath LIKE $root || '%' " +
                                  "AND (FullPath LIKE '%.fsundo-%' OR OldPath LIKE '%.fsundo-%' OR FullPath LIKE '%~RF%.TMP' OR OldPath LIKE '%~RF%.TMP');";
                cmd.Parameters.AddWithValue("$root", root);
                var stray = Convert.ToInt64(cmd.ExecuteScalar());
                cmd.CommandText = "SELECT COUNT(*) FROM FileEvents WHERE FullPath = $path AND ChangeType = 'Modified';";
                cmd.Parameters.AddWithValue("$path", Ws("existing.txt"));
                var modified = Convert.ToInt64(cmd.ExecuteScalar());
                Check("22. undo's own swap files leave no rows; each reverted file shows as modified",
                    stray == 0 && modified >= 2, $"{stray} swap-file rows; existing.txt modified {modified} times (agent, undo, undo of the undo)");
            }

            // --- An agent's pre-edit hook, over the pipe -------------------------
            File.WriteAllText(Ws("pre-edit.txt"), "original");
            WaitUntil(() => db.GetLatestFileVersion(Ws("pre-edit.txt"))?.Kind == "version");
            Thread.Sleep(1000);

            // The save, the hook, the recorded time and the agent's edit follow each other within
            // about 100 ms. Only a copy taken by the hook can hold "your save" before hookTime.
            File.WriteAllText(Ws("pre-edit.txt"), "your save");
            Thread.Sleep(80);
            var response = client.PreEdit(Ws("pre-edit.txt"), session.Agent);
            var hookTime = DateTime.UtcNow;
            Thread.Sleep(20);
            File.WriteAllText(Ws("pre-edit.txt"), "agent edit");
            // Waits until the newest stored copy reads "agent edit", so the copies around hookTime
            // are all recorded.
            WaitUntil(() => capturer.Stats.Pending == 0 &&
                db.GetLatestFileVersion(Ws("pre-edit.txt"))?.Hash is { } latestHash &&
                Encoding.UTF8.GetString(store.Read(latestHash)) == "agent edit");

            // The newest copy before hookTime must hold "your save", the hook's capture rather
            // than "original" or the agent's edit.
            var before = db.GetFileVersionBefore(Ws("pre-edit.txt"), hookTime);
            var keptText = before?.Hash == null ? null : Encoding.UTF8.GetString(store.Read(before.Hash));
            Check("23. an agent's pre-edit hook keeps your save from a moment before its edit",
                response is { Ok: true } && keptText == "your save",
                $"hook answered {(response == null ? "nothing" : response.Ok ? response.Result : response.Error)}; before the agent's edit: '{keptText}'");

            Log($"  kernel events lost {attributor.EventsLost:N0}; changes credited {backfill.Attributed:N0}, without a program {backfill.Unmatched:N0}");
            Log(ok ? "  Result: ALL PASSED" : "  Result: SOME CHECKS FAILED");

            // Attribution gets up to 30 s more before shutdown. A delete that throws IOException
            // leaves the root in place without failing the run.
            server.DisposeAsync().AsTask().Wait();
            WaitUntil(() => backfill.PendingCount == 0, 30_000);
            Shutdown();
            Save(resultFile, lines);
            try { Directory.Delete(root, true); } catch (IOException) { }
            return ok ? 0 : 1;
        }
        finally
        {
            client.Dispose();
        }
    }

    private static string SessionsFormat(AgentSessionSummary s) =>
        $"{s.Changed} changed, {s.Created} created, {s.Deleted} deleted";

    /// <summary>
    /// A null result file leaves only the console output.
    /// </summary>
    private static void Save(string? resultFile, List<string> lines)
    {
        if (resultFile != null) File.WriteAllLines(resultFile, lines);
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds or ms elapses, then tests once more. A
    /// condition that turns true during the last sleep therefore still returns true. With the
    /// default 15,000 ms that is about 150 polls.
    /// </summary>
    internal static bool WaitUntil(Func<bool> condition, int ms = 15_000)
    {
        var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < ms)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }

    /// <summary>
    /// Answers pipe commands for the test. Only planning, reading copies and the pre-edit capture
    /// do any work; the status is fixed and the control commands do nothing.
    /// </summary>
    private sealed class Handler : IServiceCommandHandler
    {
        public required UndoService Undo;
        public required SnapshotCapturer Capturer;
        /// <summary>
        /// A fixed status tagged "self-test"; only its timestamp changes.
        /// </summary>
        public ServiceStatus GetStatus() => new(true, 0, 0, 0, 0, 0, 1, [], "self-test", DateTime.UtcNow,
            null, null, null);
        public void Pause(string userName) { }
        public void Resume(string userName) { }
        public void Reload(string userName) { }
        public void RestartPipeline(string userName) { }
        public UndoPlan? PlanUndo(long sessionId) => Undo.Plan(sessionId);
        public byte[] ReadCopy(string path, string hash) => Undo.ReadCopy(path, hash);
        public void ClearSnapshots(string userName) { }
        /// <summary>
        /// Passes only the path to the capturer; the agent argument is not used.
        /// </summary>
        public PreEditOutcome? PreEdit(string path, string? agent) => Capturer.CaptureBeforeEdit(path);
    }
}
