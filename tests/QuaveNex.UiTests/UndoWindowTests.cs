/*
 * Runs the real service alongside the main window and puts files back through the history and undo
 * windows. Each test waits for snapshots to start on a watched folder, changes files on disk, then
 * answers the window chain with nested Answer calls, each armed before the click that opens its
 * window. The last checks read the files on disk. The first test compares and restores one file's
 * versions; the second credits three changes to an agent rule and undoes them as one session.
 */
using System.Diagnostics;
using QuaveNex.Models;
using static QuaveNex.UiTests.Ui;

namespace QuaveNex.UiTests;

/// <summary>The windows that put files back, with the monitor service keeping the copies.</summary>
public class UndoWindowTests
{
    [Fact]
    public void File_history_lists_the_kept_versions_compares_two_and_restores_one()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "notes.txt");
        // The original text is written before the folder is watched, and it is the text the
        // restore must bring back.
        File.WriteAllText(path, "first line\nsecond line\n");
        var watched = Db.AddMonitoredFolder(folder);
        Db.SetMonitoredFolderSnapshots(watched.Id, true);
        // The form stays null until it is opened, so the finally block closes it only when it
        // exists.
        var form = default(MainForm);
        try
        {
            // Declared inside the try, the service is disposed at the end of that block, before
            // the finally closes the form.
            using var service = new ServiceHost();
            Assert.True(PumpUntil(() => Db.GetMonitoredFolders().Single(f => f.Id == watched.Id).SnapshotsFromUtc is not null));
            File.WriteAllText(path, "first line\nchanged line\n");
            // Two versions with stored copies must exist before the history can compare or restore
            // anything.
            Assert.True(PumpUntil(() => Db.GetFileHistory(path).Count(e => e.Version.Hash is not null) >= 2), "the change wasn't copied");

            form = OpenMainWindow();
            string? compared = null, restored = null;
            Answer<FileHistoryForm>(history =>
            {
                var grid = Field<DataGridView>(history, "_grid");
                Assert.True(PumpUntil(() => grid.RowCount >= 2));
                // Row 0 is compared with the version before it.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Answer<CompareForm>(compare =>
                {
                    // The summary is the first label that contains " changed".
                    compared = All(compare).OfType<Label>().Select(l => l.Text).First(t => t.Contains(" changed"));
                    compare.Close();
                });
                ButtonIn(history, "Compare with Previous").PerformClick();

                // The last assert expects the original text back, so row 1 must hold the earlier
                // version.
                grid.CurrentCell = grid.Rows[1].Cells[0];
                // The confirmation is matched as a plain Form; the answer for the result window is
                // armed inside it, before OK is clicked.
                Answer<Form>(confirm =>
                {
                    Answer<UndoResultForm>(result =>
                    {
                        restored = Rows(All(result).OfType<DataGridView>().Single(), 0).Single();
                        ButtonIn(result, "Close").PerformClick();
                    });
                    ButtonIn(confirm, "OK").PerformClick();
                });
                ButtonIn(history, "Restore This Version...").PerformClick();
                // The history's modal loop is pumped here until the result window has been
                // answered.
                Assert.True(PumpUntil(() => restored is not null), "no result was shown");
                history.Close();
            });
            // ShowFileHistory opens the history modally; every answer armed above runs inside that
            // call.
            Call(form, "ShowFileHistory", path);

            Assert.StartsWith("1 line changed", compared);
            Assert.Equal("Done", restored);
            Assert.Equal("first line\nsecond line\n", File.ReadAllText(path));
        }
        finally
        {
            if (form is not null) Close(form);
            Db.RemoveMonitoredFolder(watched.Id);
        }
    }

    [Fact]
    public void A_sessions_undo_shows_what_it_will_do_to_each_file_and_puts_them_back()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "edited.txt"), "as it was\n");
        File.WriteAllText(Path.Combine(folder, "deleted.txt"), "keep me\n");
        var watched = Db.AddMonitoredFolder(folder);
        Db.SetMonitoredFolderSnapshots(watched.Id, true);
        var marker = "quavenex-uitest-agent-" + Guid.NewGuid().ToString("N");
        var agent = "Undo Agent " + marker[^6..];
        var rule = Db.AddAgentRule(new AgentRule { Agent = agent, CommandLineContains = marker });
        var form = default(MainForm);
        try
        {
            // The service must be running to attribute the agent's changes and to keep the copies
            // the undo restores.
            using var service = new ServiceHost();
            Assert.True(PumpUntil(() => Db.GetMonitoredFolders().Single(f => f.Id == watched.Id).SnapshotsFromUtc is not null));
            // A program whose command line the rule names edits one file, adds one and deletes one.
            Process.Start("sh", $"-c \": {marker}; cd '{folder}'; sleep 0.3; echo by the agent > edited.txt; echo new > added.txt; rm deleted.txt; sleep 0.5\"")!.WaitForExit();
            List<FileEventRecord> Credited() => Db.GetFileEventsPage("Id", true, 0, 20, "Location", folder).Where(r => r.AgentName == agent).ToList();
            // Waiting for three distinct file names tolerates several events for the same file; on
            // failure the message lists every logged event.
            Assert.True(PumpUntil(() => Credited().Select(r => r.FileName).Distinct().Count() == 3), "the agent's changes weren't credited: " + string.Join("; ", Db.GetFileEventsPage("Id", true, 0, 20, "Location", folder).Select(r => $"{r.FileName} {r.ChangeType} {r.ProcessName} {r.ProcessId} {r.AgentName}")));

            form = OpenMainWindow();
            var review = Field<ReviewView>(form, "_review");
            // The review opens on the session of the first credited change.
            Call(form, "ShowReview", Credited()[0].AgentSessionId!.Value, false, false);
            // The review has loaded once its _session field is set.
            Assert.True(PumpUntil(() => Field<object?>(review, "_session") is not null), "the review didn't load the session");
            List<string>? planned = null;
            string? outcome = null;
            Answer<UndoPreviewForm>(preview =>
            {
                var grid = Field<DataGridView>(preview, "_grid");
                // Each planned line joins the action in column 1 with the file name in column 2,
                // sorted so the order is fixed.
                planned = [.. grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[1].Value} {r.Cells[2].Value}").OrderBy(s => s)];
                Answer<UndoResultForm>(result =>
                {
                    outcome = string.Join(", ", Rows(All(result).OfType<DataGridView>().Single(), 0));
                    ButtonIn(result, "Close").PerformClick();
                });
                // The button's text counts the three changed files.
                ButtonIn(preview, "Undo 3 Changes").PerformClick();
            });
            ButtonIn(review, "Undo This Session...").PerformClick();
            Assert.True(PumpUntil(() => outcome is not null), "no result was shown");

            // A created file is removed, a deleted one restored and an edited one reverted.
            Assert.Equal(["Remove added.txt", "Restore deleted.txt", "Revert edited.txt"], planned);
            Assert.Equal("Done, Done, Done", outcome);
            // Only the two original files remain, since added.txt was removed.
            Assert.Equal(["deleted.txt", "edited.txt"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(("as it was\n", "keep me\n"), (File.ReadAllText(Path.Combine(folder, "edited.txt")), File.ReadAllText(Path.Combine(folder, "deleted.txt"))));
            // A finished undo stamps the session with UndoneUtc.
            Assert.NotNull(Db.GetAgentSession(Credited()[0].AgentSessionId!.Value)!.UndoneUtc);
        }
        finally
        {
            if (form is not null) Close(form);
            Db.RemoveMonitoredFolder(watched.Id);
            // The folder and rule are removed from the shared database even when an assert fails.
            Db.DeleteAgentRule(rule);
        }
    }
}
