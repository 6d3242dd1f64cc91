/*
 * Drives the monitoring engine end to end against real temporary folders. Each test builds an
 * Engine over seeded files, checks that a baseline was taken, changes files on disk, and calls
 * Settle before reading anything back. It then checks the logged rows, recorded file versions,
 * undo plans and runs, bursts or reports. Attribute credits a slice of rows to one made-up agent
 * so that the undo and report code has a session to work on. The slice starts at the row count
 * taken just after the baseline, so it holds only the test's own changes. State reached through
 * the static TestDatabase import is shared, so agent names carry a fresh GUID and changed limits
 * are put back in a finally block.
 */
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>Watching folders, keeping copies, and undoing what an agent did.</summary>
public class EngineTests
{
    [Fact]
    public void Changes_in_a_watched_folder_are_logged_by_kind_and_its_first_copies_start_the_undo_promise()
    {
        using var engine = new Engine(("old.txt", "old"), ("gone.txt", "gone"));
        Assert.True(engine.BaselineTaken());
        // Files that were there before any change get their first copy from the baseline scan, so
        // the newest history entry's source is Scan rather than a watched change.
        Assert.Equal(SnapshotCapturer.Sources.Scan, CaptureSource(engine.PathOf("old.txt")));

        // Four kinds of change are made in a fixed order: created, modified, renamed and deleted.
        // The expected rows below keep that order, so the log is compared in the order the changes
        // were made.
        File.WriteAllText(engine.PathOf("new.txt"), "new");
        File.AppendAllText(engine.PathOf("old.txt"), " and more");
        File.Move(engine.PathOf("old.txt"), engine.PathOf("renamed.txt"));
        File.Delete(engine.PathOf("gone.txt"));
        // An undo's swap, a while later: written beside the file, then swapped in.
        Thread.Sleep(FileMonitorService.DebounceWindow);
        // The temporary file must never appear in the log. Only its swap over new.txt shows up, as
        // a second Modified row for new.txt.
        File.WriteAllText(engine.PathOf("new.txt.fsundo-1234abcd"), "swapped");
        File.Move(engine.PathOf("new.txt.fsundo-1234abcd"), engine.PathOf("new.txt"), overwrite: true);
        // Settle comes before any read of the log, because every assertion below counts on each
        // change above already being logged.
        engine.Settle();

        var rows = engine.Rows();
        // The append to old.txt and its rename are two separate rows. The rename is logged under
        // the new name.
        Assert.Equal(
            [("new.txt", FileChangeType.Created), ("old.txt", FileChangeType.Modified), ("renamed.txt", FileChangeType.Renamed),
             ("gone.txt", FileChangeType.Deleted), ("new.txt", FileChangeType.Modified)],
            rows.Select(r => (r.FileName, r.ChangeType)));
        // The third row is the rename, and it keeps the path the file had before.
        Assert.Equal(engine.PathOf("old.txt"), rows[2].OldPath);
        // new.txt was first written as "new", which is three bytes, and detection times are stored
        // as UTC.
        Assert.Equal((3L, DateTimeKind.Utc), (rows[0].SizeBytes, rows[0].DetectedUtc.Kind));
        Assert.DoesNotContain(rows, r => r.FullPath.Contains(".fsundo-"));

        // The versions follow: the renamed file carries its content, the deleted one is absent.
        Assert.Equal(FileVersion.Version, Db.GetLatestFileVersion(engine.PathOf("renamed.txt"))!.Kind);
        Assert.Equal(FileVersion.Absent, Db.GetLatestFileVersion(engine.PathOf("gone.txt"))!.Kind);
        // The latest version of new.txt is the swapped-in content, hashed the same way the store
        // hashes bytes.
        Assert.Equal(SnapshotStore.HashOf("swapped"u8.ToArray()), Db.GetLatestFileVersion(engine.PathOf("new.txt"))!.Hash);
    }

    [Fact]
    public void Files_written_into_just_made_folders_are_each_logged_once()
    {
        using var engine = new Engine(("a.txt", "a"));
        for (var i = 1; i <= 20; i++)
        {
            // Each file lands two levels inside a folder made a moment earlier. Comparing the
            // sorted paths against all twenty catches a file that was missed as well as one logged
            // twice.
            Directory.CreateDirectory(engine.PathOf($"d{i}/x"));
            File.WriteAllText(engine.PathOf($"d{i}/x/f.txt"), "hi");
        }

        engine.Settle();
        var files = engine.Rows().Where(r => r.FileName == "f.txt").Select(r => r.FullPath).ToList();
        Assert.Equal(Enumerable.Range(1, 20).Select(i => engine.PathOf($"d{i}/x/f.txt")).Order(), files.Order());
    }

    [Fact]
    public void A_session_report_says_a_created_file_goes_to_the_recycle_bin_and_a_deleted_one_comes_back_from_its_copy()
    {
        using var engine = new Engine(("del.txt", "deleted by the agent"));
        Assert.True(engine.BaselineTaken());
        // The row count after the baseline lets Skip pass over the baseline's rows, so only the
        // two changes below are credited to the agent.
        var before = engine.Rows().Count;
        File.WriteAllText(engine.PathOf("new.txt"), "made by the agent");
        File.Delete(engine.PathOf("del.txt"));
        engine.Settle();
        var session = Attribute(engine.Rows().Skip(before), "Report Agent " + Guid.NewGuid().ToString("N"));

        var report = SessionReports.ForSession(Db, Db.GetAgentSession(session)!);
        // The CSV goes beside the watched folder, not inside it, so writing it adds no row to this
        // folder's log.
        var csv = Path.Combine(engine.Folder, "..", Path.GetFileName(engine.Folder) + ".csv");
        SessionReports.WriteCsv(report, csv);
        // Skipping the header and sorting with del.txt last puts new.txt's line first. The last
        // column reads "Yes (to the Recycle Bin)" for the created file and "Yes" for the deleted
        // one.
        Assert.Equal(["Yes (to the Recycle Bin)", "Yes"],
            File.ReadAllLines(csv).Skip(1).OrderBy(l => l.Contains("del.txt")).Select(l => l.Split(',')[^1]));
        File.Delete(csv);
    }

    [Fact]
    public void A_sessions_changes_are_undone_back_to_the_files_as_they_were_and_the_undo_undoes()
    {
        // The three seeded files cover revert, restore and move. new.txt, made after the baseline,
        // covers removal.
        using var engine = new Engine(("keep.txt", "before"), ("del.txt", "deleted by the agent"), ("ren.txt", "renamed by the agent"));
        Assert.True(engine.BaselineTaken());
        var before = engine.Rows().Count;

        File.WriteAllText(engine.PathOf("keep.txt"), "the agent's");
        File.WriteAllText(engine.PathOf("new.txt"), "made by the agent");
        File.Delete(engine.PathOf("del.txt"));
        File.Move(engine.PathOf("ren.txt"), engine.PathOf("moved.txt"));
        engine.Settle();
        var session = Attribute(engine.Rows().Skip(before), "Undo Agent " + Guid.NewGuid().ToString("N"));

        var undo = new UndoService(Db, engine.Store, engine.Capturer);
        var plan = undo.Plan(session);
        // Items are listed under the path a file had before the session, so the moved file appears
        // as ren.txt with the action Move.
        Assert.Equal(
            [("del.txt", UndoAction.Restore), ("keep.txt", UndoAction.Revert), ("new.txt", UndoAction.Remove), ("ren.txt", UndoAction.Move)],
            plan.Items.Select(i => (Path.GetFileName(i.Path), i.Action)).OrderBy(i => i.Item1));
        Assert.Equal(4, plan.Changes);

        var runner = new UndoRunner(Db, undo.ReadCopy);
        // Both lists are empty here. The later test forces a conflict by passing its path in the
        // second list.
        var result = runner.Run(plan, [], [], "tester");
        Assert.All(result.Files, f => Assert.Equal(UndoOutcome.Done, f.Outcome));
        // After the run, the folder holds just the files from before the session. new.txt is gone
        // and moved.txt is back as ren.txt.
        Assert.Equal(["del.txt", "keep.txt", "ren.txt"], Directory.GetFiles(engine.Folder).Select(Path.GetFileName).Order());
        Assert.Equal(("before", "deleted by the agent"), (File.ReadAllText(engine.PathOf("keep.txt")), File.ReadAllText(engine.PathOf("del.txt"))));
        Assert.NotNull(Db.GetAgentSession(session)!.UndoneUtc);
        var run = Db.GetLatestUndoRun(session)!;
        // The run record counts four done, none skipped and none failed, with one file row for
        // each change.
        Assert.Equal((4, 0, 0), (run.Done, run.Skipped, run.Failed));
        Assert.Equal(4, Db.GetUndoRunFiles(run.Id).Count());
        // The removed file is in the Trash, with its note.
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash", "files", "new.txt")));

        // The undo's own writes are plain changes of the real files.
        engine.Settle();
        // This holds only if the temporary names used during the swaps are kept out of the log.
        Assert.DoesNotContain(engine.Rows(), r => r.FullPath.Contains(".fsundo-"));

        // Reversing the run restores the state after the session, including keep.txt's agent text,
        // and clears the session's undone mark.
        var back = runner.Reverse(run.Id, "tester");
        Assert.All(back.Files, f => Assert.Equal(UndoOutcome.Done, f.Outcome));
        Assert.Equal(["keep.txt", "moved.txt", "new.txt"], Directory.GetFiles(engine.Folder).Select(Path.GetFileName).Order());
        Assert.Equal("the agent's", File.ReadAllText(engine.PathOf("keep.txt")));
        Assert.Null(Db.GetAgentSession(session)!.UndoneUtc);
        // A run that has already been reversed can't be reversed again, so the second call throws.
        Assert.Throws<InvalidOperationException>(() => runner.Reverse(run.Id, "tester"));
    }

    [Fact]
    public void Later_changes_too_large_files_and_skipped_folders_are_planned_apart()
    {
        // The current policy is read first so that the finally block can put the size limit back
        // for the other tests.
        var policy = Db.GetSnapshotPolicy();
        // With a 1024-byte limit, big.bin at 2048 bytes gets no copy, so its change is planned as
        // CantRestore.
        Db.SetSnapshotLimits(1024, [], [], policy.KeepDays, policy.MaxStoreBytes);
        try
        {
            // lib.js sits under node_modules, which the plan reports as a skipped folder, so it
            // isn't covered.
            using var engine = new Engine(("edited.txt", "before"), ("big.bin", new string('b', 2048)), (Path.Combine("node_modules", "lib.js"), "lib"));
            Assert.True(engine.BaselineTaken());
            var before = engine.Rows().Count;

            File.WriteAllText(engine.PathOf("edited.txt"), "the agent's");
            File.WriteAllText(engine.PathOf("big.bin"), new string('c', 2048));
            File.WriteAllText(engine.PathOf(Path.Combine("node_modules", "lib.js")), "the agent's lib");
            engine.Settle();
            var session = Attribute(engine.Rows().Skip(before), "Rules Agent " + Guid.NewGuid().ToString("N"));
            // The wait runs past the debounce window plus 300 ms, so the later append is logged as
            // its own change rather than merged with the session's edit.
            Thread.Sleep(FileMonitorService.DebounceWindow + TimeSpan.FromMilliseconds(300));
            // Someone else edits the same file after the session.
            File.AppendAllText(engine.PathOf("edited.txt"), ", then a person's");
            engine.Settle();

            var undo = new UndoService(Db, engine.Store, engine.Capturer);
            var plan = undo.Plan(session);
            // Finds the single plan item for a file by its full path. Single throws if there is
            // none or more than one.
            UndoPlanItem Item(string name) => plan.Items.Single(i => i.Path == engine.PathOf(name));
            // The later edit turns edited.txt into a Conflict. IfForced says it would be reverted
            // if forced.
            Assert.Equal((UndoAction.Conflict, UndoAction.Revert), (Item("edited.txt").Action, Item("edited.txt").IfForced));
            Assert.StartsWith("Modified later by", Item("edited.txt").Detail);
            Assert.Equal(UndoAction.CantRestore, Item("big.bin").Action);
            Assert.Equal((UndoAction.NotCovered, "node_modules"),
                (Item(Path.Combine("node_modules", "lib.js")).Action, Path.GetFileName(Item(Path.Combine("node_modules", "lib.js")).SkippedFolder)));

            // A conflict is left alone unless it is forced.
            var runner = new UndoRunner(Db, undo.ReadCopy);
            // Run without forcing skips the conflict. The next run names edited.txt in the second
            // list, which forces it and brings back "before", dropping the later edit.
            Assert.Equal(UndoOutcome.Skipped, runner.Run(plan, [], [], "tester").Files.Single(f => f.Path == engine.PathOf("edited.txt")).Outcome);
            runner.Run(plan, [], [engine.PathOf("edited.txt")], "tester");
            Assert.Equal("before", File.ReadAllText(engine.PathOf("edited.txt")));
        }
        finally
        {
            Db.SetSnapshotLimits(policy.MaxFileBytes, [], [], policy.KeepDays, policy.MaxStoreBytes);
        }
    }

    [Fact]
    public void A_burst_of_deletes_in_a_watched_folder_becomes_a_burst()
    {
        // With a threshold of 20, deleting 25 files in one folder is past it.
        Db.SetBurstThreshold(20);
        var names = Enumerable.Range(0, 25).Select(i => ($"{i}.tmp", "x")).ToArray();
        using var engine = new Engine(names);
        Assert.True(engine.BaselineTaken());

        foreach (var (name, _) in names)
            File.Delete(engine.PathOf(name));
        engine.Settle();

        // A single Tick must report exactly one burst, with this folder and all 25 deletes, and
        // that burst must be the newest one stored.
        var burst = Assert.Single(engine.Bursts.Tick(DateTime.UtcNow));
        Assert.Equal((engine.Folder, 25), (burst.Folder, burst.Deleted));
        Assert.Equal(burst.Id, Db.GetRecentBursts(1).Single().Id);
    }

    [Fact]
    public void A_folder_that_is_missing_is_watched_once_it_appears()
    {
        // NewFolder's path doesn't exist yet, so the folder starts out missing, as the assertion
        // after Start confirms.
        var later = NewFolder();
        var folder = Db.AddMonitoredFolder(later);
        var pipeline = new MonitoringPipeline();
        var monitor = new FileMonitorService(pipeline);
        var changes = new List<FolderAvailabilityChange>();
        // Availability changes are collected so the test can wait for the folder to be reported
        // present.
        monitor.FolderAvailabilityChanged += changes.Add;
        try
        {
            pipeline.Start();
            monitor.Start();
            Assert.Contains(later, monitor.MissingFolders);

            Directory.CreateDirectory(later);
            Assert.True(WaitUntil(() => changes.Contains(new FolderAvailabilityChange(later, true))));
            File.WriteAllText(Path.Combine(later, "a.txt"), "a");
            // Exactly one event under the new folder shows the write was caught once watching
            // began.
            Assert.True(WaitUntil(() => Db.GetFileEventCount("Location", later) == 1));
            Assert.DoesNotContain(later, monitor.MissingFolders);
        }
        finally
        {
            // The monitor is stopped before the pipeline is disposed, and the folder is removed
            // from monitoring so that other tests don't see it.
            monitor.Stop();
            pipeline.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Db.RemoveMonitoredFolder(folder.Id);
        }
    }

    [Fact]
    public void Changes_lost_in_a_parent_folder_rescan_every_covered_folder_below_it()
    {
        var parent = NewFolder();
        // Two sibling subfolders, one and two, each get their own file under a common parent.
        var paths = new[] { "one", "two" }.Select(name => Path.Combine(parent, name, "f.txt")).ToList();
        var folders = paths.Select(path =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "before");
            // Each subfolder is monitored on its own with copies turned on. The parent itself is
            // never added.
            var folder = Db.AddMonitoredFolder(Path.GetDirectoryName(path)!);
            Db.SetMonitoredFolderSnapshots(folder.Id, true);
            return folder.Id;
        }).ToList();
        // Only a capturer runs here, with no file monitor, so nothing sees the writes as they
        // happen.
        using var capturer = new SnapshotCapturer(Db, SnapshotStore.ForDatabase(Db.DatabasePath));
        try
        {
            capturer.Start();
            capturer.SetFolders(Db.GetMonitoredFolders(), true);
            // Waits until both folders have SnapshotsFromUtc set, meaning their first copies are
            // in place.
            Assert.True(WaitUntil(() => Db.GetMonitoredFolders().Where(f => folders.Contains(f.Id)).All(f => f.SnapshotsFromUtc is not null)));

            // Nothing watches these folders, so only a rescan learns of the writes.
            paths.ForEach(path => File.WriteAllText(path, "after"));
            // Reporting lost changes for the parent has to rescan both covered subfolders below
            // it, after which each file's latest hash is that of "after".
            capturer.OnChangesLost(parent);
            Assert.True(WaitUntil(() => paths.All(path => Db.GetLatestFileVersion(path)?.Hash == SnapshotStore.HashOf("after"u8.ToArray()))));
        }
        finally
        {
            folders.ForEach(id => Db.RemoveMonitoredFolder(id));
        }
    }

    /// <summary>Credits the rows to one agent, as the attribution backfill does, and returns its session.</summary>
    private static long Attribute(IEnumerable<FileEventRecord> rows, string agent)
    {
        // A fixed process id of 321, with a key built from the agent name, maps every row to the
        // same session.
        var attribution = new FileAttribution(321, "agent.exe", "agent.exe(321)", agent, false, $"{agent}|321|x");
        var updates = rows.Select(r => new DatabaseManager.AttributionUpdate(r.Id, r.DetectedUtc, attribution)).ToList();
        Db.ApplyAttributions(updates, new Dictionary<string, DatabaseManager.AgentSessionRef?>());
        // Reads back the first credited row to learn which session the attribution put it in.
        return Db.GetFileEventsByIds([updates[0].FileEventId]).Single().AgentSessionId!.Value;
    }

    /// <summary>
    /// Source of the newest history entry for a path, or null when the path has none.
    /// </summary>
    private static string? CaptureSource(string path) =>
        Db.GetFileHistory(path).FirstOrDefault()?.Source;
}
