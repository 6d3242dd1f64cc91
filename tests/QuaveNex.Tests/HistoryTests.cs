/*
 * Exercises the data layer directly, without a watcher. Events, versions, undo runs and bursts are
 * written through the static TestDatabase members and read back. TextDiff is tested on plain
 * strings. Database relocation is tested with raw SQLite connections on files in two temporary
 * folders. Counters shared with other tests are checked as differences between before and after.
 */
using Microsoft.Data.Sqlite;
using QuaveNex.Compare;
using QuaveNex.Data;
using QuaveNex.Models;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>File history, comparing two versions, burst alerts and the beta report's counts.</summary>
public class HistoryTests
{
    /// <summary>
    /// Two distinct 64-character hex strings. Being letters, their uppercase forms differ, which
    /// lets the history test check that hash case is ignored.
    /// </summary>
    private const string HashA = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string HashB = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

    [Fact]
    public void A_files_history_lists_its_versions_newest_first_with_the_change_behind_each()
    {
        var path = Path.Combine(NewFolder(), "a.txt");
        var t0 = DateTime.UtcNow.AddMinutes(-5);
        var created = Change(path, FileChangeType.Created, t0, "editor.exe");
        Db.InsertFileEvent(created);

        // Recorded in upper case with a size, an event id and a source. The next call, with the
        // same hash in lower case, returns false, so case doesn't count.
        Assert.True(Db.RecordFileVersion(path, FileVersion.Version, HashA.ToUpperInvariant(), t0, 10, t0, created.Id, "watch"));
        // The same content again adds nothing.
        Assert.False(Db.RecordFileVersion(path, FileVersion.Version, HashA, t0.AddMinutes(1)));
        Assert.True(Db.RecordFileVersion(path, FileVersion.Version, HashB, t0.AddMinutes(2)));
        Assert.True(Db.RecordFileVersion(path, FileVersion.Absent, null, t0.AddMinutes(3)));

        var history = Db.GetFileHistory(path);
        // Newest first: the absence at t0+3, then B, then A.
        Assert.Equal([FileVersion.Absent, FileVersion.Version, FileVersion.Version], history.Select(h => h.Version.Kind));
        Assert.Equal((HashA, "watch", "Created", "editor.exe"),
            (history[2].Version.Hash, history[2].Source, history[2].ChangeType, history[2].ProcessName));
        // The version before t0+3 is B, recorded at t0+2.
        Assert.Equal(HashB, Db.GetFileVersionBefore(path, t0.AddMinutes(3))!.Hash);
        Assert.True(Db.HasFileVersion(path, HashA.ToUpperInvariant()));
        Assert.False(Db.HasFileVersion(path, new string('c', 64)));
        // The three times yield only A and B, because t0+1 recorded no new version.
        Assert.Equal([HashA, HashB], Db.GetFileVersionsAt([t0, t0.AddMinutes(2), t0.AddMinutes(1)]).Select(v => v.Hash));
    }

    [Fact]
    public void Two_texts_compare_line_by_line_with_the_changed_part_of_a_line_marked()
    {
        // The left text ends with a newline and the right doesn't. "two" becomes "two!" and "four"
        // is added.
        var diff = TextDiff.Compare("one\ntwo\nthree\n", "one\ntwo!\nthree\nfour");

        Assert.Equal((1, 1, 0), (diff.Added, diff.Changed, diff.Removed));
        var changed = diff.Rows.Single(r => r.LeftText == "two");
        // The changed part of "two!" starts at index 3 and is one character long: the added "!".
        Assert.Equal(("two!", 3, 1), (changed.RightText, changed.RightSpanStart, changed.RightSpanLength));
        Assert.Equal("The line break at the end of the file was removed.", diff.FinalNewlineNote);
        Assert.True(TextDiff.Compare("same\r\n", "same\r\n").Identical);
        Assert.Equal("Line endings changed from CRLF to LF.", TextDiff.Compare("a\r\nb\r\n", "a\nb\n").LineEndingsNote);
    }

    [Fact]
    public void Undo_runs_are_counted_in_the_beta_report()
    {
        var before = Db.GetBetaReportCounts(DateTime.UtcNow);
        // A random session id in the range 900000 to 999999, so runs of this test are unlikely to
        // collide.
        var session = 900_000 + Random.Shared.Next(100_000);

        var run = Db.StartUndoRun(session, null, "tester");
        Db.AddUndoRunFile(run, "/w/b.txt", "Revert", "Done", "Back as before.", null, "sha256:" + HashA, "sha256:" + HashB);
        Db.AddUndoRunFile(run, "/w/a.txt", "Remove", "Skipped", "Kept.", null, null, null);
        Db.FinishUndoRun(run, 1, 1, 0);
        // Starting a second run from the first and marking the first reversed counts as an undo
        // undone again.
        Db.MarkUndoRunReversed(run, Db.StartUndoRun(session, run, "tester"));
        // A run with no session and one failure counts as a failed file-history restore.
        Db.FinishUndoRun(Db.StartUndoRun(null, null, null), 0, 0, 1);
        Db.CountCompareOpened();

        var after = Db.GetBetaReportCounts(DateTime.UtcNow);
        Assert.Equal(
            (1, 1, 1, 1, 1, 1, 1),
            (after.SessionsUndone - before.SessionsUndone, after.FilesPutBack - before.FilesPutBack,
             after.FilesSkipped - before.FilesSkipped, after.UndosUndoneAgain - before.UndosUndoneAgain,
             after.FileHistoryRestores - before.FileHistoryRestores,
             after.FileHistoryRestoresFailed - before.FileHistoryRestoresFailed, after.CompareOpened - before.CompareOpened));
        Assert.NotNull(after.LastUndoUtc);
    }

    [Fact]
    public void A_burst_is_alerted_once()
    {
        var t0 = DateTime.UtcNow;
        var id = Db.AddBurst(NewFolder(), t0, t0.AddSeconds(1), new BurstGroup("rm", null, null, 25, 0, 0));
        Assert.Contains(Db.GetBurstsToAlert(t0.AddSeconds(-1)), b => b.Id == id);
        // Marking succeeds only the first time, so a burst is alerted once and then drops out of
        // the list to alert.
        Assert.True(Db.MarkBurstAlerted(id));
        Assert.False(Db.MarkBurstAlerted(id));
        Assert.DoesNotContain(Db.GetBurstsToAlert(t0.AddSeconds(-1)), b => b.Id == id);
    }

    [Fact]
    public void An_older_per_user_database_moves_to_the_shared_folder_and_is_kept_as_a_backup()
    {
        var legacy = NewFolder();
        var shared = NewFolder();
        Directory.CreateDirectory(legacy);
        // Pooling=False releases the file when the connection is disposed, so the move that
        // follows finds it free.
        using (var old = new SqliteConnection($"Data Source={Path.Combine(legacy, DatabaseManager.DatabaseFileName)};Pooling=False"))
        {
            old.Open();
            using var cmd = old.CreateCommand();
            cmd.CommandText = "CREATE TABLE Kept (Value TEXT); INSERT INTO Kept VALUES ('log');";
            cmd.ExecuteNonQuery();
        }

        // The legacy folder has a database and the shared one has none, so the file is moved and
        // the result carries a note.
        var moved = DatabaseManager.ResolveDatabaseLocation(legacy, shared);
        Assert.Equal(Path.Combine(shared, DatabaseManager.DatabaseFileName), moved.DatabasePath);
        Assert.StartsWith("Database moved from", moved.Note);
        // The legacy file is still there afterwards, kept as a backup.
        Assert.True(File.Exists(Path.Combine(legacy, DatabaseManager.DatabaseFileName)));
        using (var copy = new SqliteConnection($"Data Source={moved.DatabasePath};Pooling=False"))
        {
            copy.Open();
            using var cmd = copy.CreateCommand();
            cmd.CommandText = "SELECT Value FROM Kept;";
            Assert.Equal("log", cmd.ExecuteScalar());
        }

        // Once the shared file exists it wins, with nothing to report.
        Assert.Null(DatabaseManager.ResolveDatabaseLocation(legacy, shared).Note);
    }
}
