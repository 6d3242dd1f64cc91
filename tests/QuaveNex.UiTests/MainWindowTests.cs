/*
 * Opens the real main window on the shared test database and drives it the way a user would.
 * Private fields and handlers are reached by reflection, and modal dialogs are answered by timers
 * armed before the click that opens them. The message loop is pumped until the grid or view shows
 * the expected state. Rows are inserted straight into the log, except in the monitoring test,
 * where a real file write must appear through the window's own monitor.
 */
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;
using static QuaveNex.UiTests.Ui;

namespace QuaveNex.UiTests;

/// <summary>The main window: the Activity grid, its own monitoring, Home and Review.</summary>
public class MainWindowTests
{
    [Fact]
    public void The_log_is_shown_sorted_filtered_by_column_and_agent_and_searched()
    {
        // The folder is never created; its path only serves as the Location filter value, which
        // keeps other tests' rows out of the grid.
        var root = NewFolder();
        var agent = "Grid Agent " + Guid.NewGuid().ToString("N")[..6];
        // The three changes are one second apart, so the default order is newest first: c, b, a.
        var t0 = DateTime.UtcNow.AddMinutes(-1);
        Db.InsertFileEvents([
            Change(Path.Combine(root, "a.txt"), FileChangeType.Created, t0),
            Change(Path.Combine(root, "b.md"), FileChangeType.Modified, t0.AddSeconds(1), agent),
            Change(Path.Combine(root, "c.txt"), FileChangeType.Deleted, t0.AddSeconds(2)),
        ]);
        var form = OpenMainWindow();
        try
        {
            var grid = Field<DataGridView>(form, "_grid");
            // FilterByLocation arms the dialog's answer before opening it, because the dialog is
            // modal.
            FilterByLocation(form, root);
            Assert.True(PumpUntil(() => grid.RowCount == 3));
            Assert.Equal(["c.txt", "b.md", "a.txt"], Rows(grid));

            // Column 6 holds the file name, and a row index of -1 marks a header click; the
            // handler is called directly, which sorts by name ascending.
            Call(form, "Grid_ColumnHeaderMouseClick", grid, new DataGridViewCellMouseEventArgs(6, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal(["a.txt", "b.md", "c.txt"], Rows(grid));

            var agents = Field<ToolStripDropDownButton>(form, "_agentFilterButton");
            // The menu is rebuilt before it is searched, so it lists the agent of the rows just
            // inserted.
            Call(form, "BuildAgentFilterMenu");
            agents.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == agent).PerformClick();
            // Only b.md was given an agent.
            Assert.Equal(["b.md"], Rows(grid));
            Assert.Equal("Agent: " + agent, agents.Text);
            agents.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "All rows").PerformClick();
            Assert.Equal(3, grid.RowCount);

            // The Find dialog stays open after the click, so it is found among the open forms
            // rather than answered.
            MenuItem(form, "Edit", "Find...").PerformClick();
            var find = Application.OpenForms.OfType<FindDialog>().Single();
            All(find).OfType<TextBox>().Single().Text = "c.tx";
            ButtonIn(find, "Find Next").PerformClick();
            // Find Next moves the current cell to the matching row.
            Assert.Equal("c.txt", Rows(grid)[grid.CurrentCell!.RowIndex]);
            find.Hide();
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void With_no_service_it_watches_its_folder_itself_and_pauses_and_resumes()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var watched = Db.AddMonitoredFolder(folder);
        var form = OpenMainWindow();
        try
        {
            var monitor = Field<QuaveNex.Services.FileMonitorService>(form, "_monitor");
            Assert.True(monitor.IsRunning);
            Call(form, "ShowPage", "activity");
            var grid = Field<DataGridView>(form, "_grid");
            // A real file write must reach the grid through the window's monitor.
            File.WriteAllText(Path.Combine(folder, "new.txt"), "written while the window watches");
            Assert.True(PumpUntil(() => Rows(grid).Contains("new.txt")), "the new file didn't appear in the grid");

            var pause = Field<ToolStripMenuItem>(form, "_pauseMonitoringMenuItem");
            // Each click toggles the monitor, and the menu text names the next action.
            pause.PerformClick();
            Assert.False(monitor.IsRunning);
            Assert.Equal("Resume Monitoring", pause.Text);
            pause.PerformClick();
            Assert.True(monitor.IsRunning);
            Assert.Equal("Pause Monitoring", pause.Text);
        }
        finally
        {
            Close(form);
            Db.RemoveMonitoredFolder(watched.Id);
        }
    }

    [Fact]
    public void Home_lists_todays_agent_session_and_opens_its_review()
    {
        var root = NewFolder();
        var agent = "Home Agent " + Guid.NewGuid().ToString("N")[..6];
        // Session inserts both creations and credits them to the agent as a single session.
        Session(agent, [.. new[] { "one.cs", "two.cs" }.Select(n => Change(Path.Combine(root, n), FileChangeType.Created, DateTime.UtcNow))]);
        var form = OpenMainWindow();
        try
        {
            var home = Field<HomeView>(form, "_home");
            // Cards are found by type name and by the agent name in their TagText.
            Control? Card() => All(home).FirstOrDefault(c => c.GetType().Name == "Card" && Property<string>(c, "TagText") == agent);
            Assert.True(PumpUntil(() => Card() is not null), "today's session has no card");
            // The headline counts the two creations.
            Assert.Equal("2 created", Property<string>(Card()!, "Headline"));

            ButtonIn(Card()!, "Review").PerformClick();
            var review = Field<ReviewView>(form, "_review");
            var files = Field<DataGridView>(review, "_grid");
            Assert.True(PumpUntil(() => review.Visible && files.RowCount == 2), "the review didn't list the session's files");
            // The order of the review's rows isn't fixed, so the names in column 1 are sorted
            // before the comparison.
            Assert.Equal(["one.cs", "two.cs"], Enumerable.Range(0, 2).Select(i => (string)files.Rows[i].Cells[1].Value).OrderBy(n => n));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void Checked_rows_are_copied_and_exported()
    {
        var root = NewFolder();
        Db.InsertFileEvents([
            Change(Path.Combine(root, "keep.txt"), FileChangeType.Created, DateTime.UtcNow),
            Change(Path.Combine(root, "also.txt"), FileChangeType.Modified, DateTime.UtcNow),
        ]);
        var exportTo = NewFolder();
        Directory.CreateDirectory(exportTo);
        var form = OpenMainWindow();
        try
        {
            var grid = Field<DataGridView>(form, "_grid");
            // The agent filter is cleared so both rows, which have no agent, stay visible.
            Call(form, "SetAgentFilter", (string?)null);
            FilterByLocation(form, root);
            Assert.True(PumpUntil(() => grid.RowCount == 2));
            var select = Field<DataGridViewCheckBoxColumn>(form, "_selectColumn").Index;
            // Setting the check cell directly must update _checkedIds, which the next assert
            // counts.
            foreach (var row in new[] { 0, 1 })
                grid.Rows[row].Cells[select].Value = true;

            Assert.Equal(2, Field<HashSet<long>>(form, "_checkedIds").Count);
            Call(form, "Grid_KeyDown", grid, new KeyEventArgs(Keys.Control | Keys.C));
            Assert.Contains("keep.txt", Clipboard.GetText());
            Assert.Contains("also.txt", Clipboard.GetText());

            string? shownPath = null;
            // Both dialogs are modal: the folder picker is answered first, and only then is the
            // answer for the success form armed.
            Answer<Form>(folders =>
            {
                Choose(folders, exportTo);
                Answer<ExportSuccessForm>(done =>
                {
                    shownPath = All(done).OfType<TextBox>().Single().Text;
                    ButtonIn(done, "Done").PerformClick();
                });
            });
            Call(form, "Grid_KeyDown", grid, new KeyEventArgs(Keys.Control | Keys.E));
            // Exactly one file must appear in the export folder.
            var export = File.ReadAllLines(Assert.Single(Directory.GetFiles(exportTo)));
            Assert.Equal(Path.Combine(exportTo, Path.GetFileName(shownPath!)), shownPath);
            // The file holds one header line plus one line for each of the two checked rows.
            Assert.Equal(3, export.Length);
            // A leading byte order mark is trimmed before the header is compared.
            Assert.StartsWith("Id,Detected,Change,File,Location", export[0].TrimStart('\uFEFF'));
            Assert.Contains(export, line => line.Contains(",Modified,also.txt," + root + ","));
        }
        finally
        {
            Close(form);
        }
    }
}
