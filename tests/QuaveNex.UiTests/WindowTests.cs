/*
 * These UI tests open the app's secondary windows the way the main window does and check what each
 * one saves or shows. Dialogs are answered by handlers registered with Answer before the click
 * that shows them. Each test fills those dialogs through private fields and controls found by type
 * or text. It then checks the outcome in the database, the grid or a file on disk. Tests that open
 * the main window close it in a finally block, and tests that add folders or rules remove them
 * again there.
 */
using System.Diagnostics;
using QuaveNex.Models;
using static QuaveNex.UiTests.Ui;

namespace QuaveNex.UiTests;

/// <summary>The app's other windows, opened from where the main window opens them.</summary>
public class WindowTests
{
    [Fact]
    public void The_sessions_window_lists_a_session_and_saves_its_report_as_pdf_and_csv()
    {
        var root = NewFolder();
        // The "N" format gives 32 hex digits with no hyphens, and the first six make the agent
        // name unique to this run. That lets the grid lookup below use Single on it.
        var agent = "Report Agent " + Guid.NewGuid().ToString("N")[..6];
        Session(agent, [Change(Path.Combine(root, "one.cs"), FileChangeType.Created, DateTime.UtcNow),
            Change(Path.Combine(root, "two.cs"), FileChangeType.Modified, DateTime.UtcNow)]);
        var reports = NewFolder();
        // CreateDirectory does nothing if the folder already exists, so the save dialog has a real
        // folder either way.
        Directory.CreateDirectory(reports);
        var form = OpenMainWindow();
        try
        {
            MenuItem(form, "View", "Agent Sessions...").PerformClick();
            var sessions = Application.OpenForms.OfType<SessionsForm>().Single();
            var grid = Field<DataGridView>(sessions, "_grid");
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == agent);
            // One Created change and one Modified change give one of each in the summary column.
            Assert.Equal("1 changed · 1 created", row.Cells[2].Value);
            grid.CurrentCell = row.Cells[0];

            foreach (var (button, name) in new[] { ("Save Report...", "report.pdf"), ("Save CSV...", "report.csv") })
            {
                // The answer is registered before the click, because the click is what shows the
                // save dialog.
                Answer<Form>(save => Choose(save, Path.Combine(reports, name)));
                ButtonIn(sessions, button).PerformClick();
            }

            // A PDF file starts with the "%PDF-" header.
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(reports, "report.pdf")));
            var csv = File.ReadAllText(Path.Combine(reports, "report.csv"));
            Assert.Contains("one.cs", csv);
            Assert.Contains("two.cs", csv);
            sessions.Close();
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void The_tour_steps_through_to_its_end()
    {
        var form = OpenMainWindow();
        try
        {
            MenuItem(form, "Help", "Take the Tour").PerformClick();
            var tour = Field<TourOverlay>(form, "_tour");
            var seen = new List<string>();
            // The count cap stops the loop if the tour never clears its field. A tour of six steps
            // ends well before ten.
            while (Field<TourOverlay?>(form, "_tour") is not null && seen.Count < 10)
            {
                var card = Field<Form>(tour, "_card");
                seen.Add(All(card).OfType<LinkLabel>().Single().Text);
                All(card).OfType<Button>().Single(b => b.Text is "Next" or "Done").PerformClick();
                Pump();
            }

            // The card's link label names the step, so the first and last entries show the tour
            // ran from step 1 to step 6.
            Assert.Equal(("Close (1 of 6)", "Close (6 of 6)"), (seen[0], seen[^1]));
            // If any step were shown twice, Distinct would shorten the list and the equality would
            // fail.
            Assert.Equal(seen.Distinct(), seen);
            // The card captured at the start must be disposed once "Done" is clicked.
            Assert.True(Field<Form>(tour, "_card").IsDisposed);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void Settings_add_a_watched_folder_and_an_agent_rule_and_the_window_watches_it()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var agent = "Rule Agent " + Guid.NewGuid().ToString("N")[..6];
        var form = OpenMainWindow();
        try
        {
            Answer<SettingsForm>(settings =>
            {
                Answer<Form>(folders => Choose(folders, folder));
                ButtonIn(settings, "Add Folder...").PerformClick();

                var tabs = All(settings).OfType<TabControl>().Single();
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == "Agents");
                Answer<AgentRuleForm>(rule =>
                {
                    // The text boxes are taken in control order: the first gets the agent name and
                    // the third gets the command-line text.
                    var boxes = All(rule).OfType<TextBox>().ToList();
                    (boxes[0].Text, boxes[2].Text) = (agent, "--rule-marker");
                    ButtonIn(rule, "Save").PerformClick();
                });
                ButtonIn(settings, "Add Agent...").PerformClick();
                settings.Close();
            });
            MenuItem(form, "File", "Settings...").PerformClick();

            Assert.Contains(Db.GetMonitoredFolders(), f => f.Path == folder && f.IsEnabled);
            Assert.Contains(Db.GetAgentRules(), r => r.Agent == agent && r.CommandLineContains == "--rule-marker" && r.Enabled);
            // Closing Settings restarts the window's own monitoring with the new folder in it.
            Call(form, "ShowPage", "activity");
            File.WriteAllText(Path.Combine(folder, "seen.txt"), "written after Settings closed");
            Assert.True(PumpUntil(() => Rows(Field<DataGridView>(form, "_grid")).Contains("seen.txt")), "the new folder isn't watched");
        }
        finally
        {
            Close(form);
            // The folder and rule entries are removed so later tests don't see them in the
            // database.
            foreach (var watched in Db.GetMonitoredFolders().Where(f => f.Path == folder)) Db.RemoveMonitoredFolder(watched.Id);
            foreach (var rule in Db.GetAgentRules().Where(r => r.Agent == agent)) Db.DeleteAgentRule(rule.Id);
        }
    }

    [Fact]
    public void An_agent_rule_s_Test_finds_a_running_program_by_its_name_and_by_its_command_line()
    {
        // A copy of sleep named like an agent; its folder's unique name is in its command line.
        var folder = NewFolder();
        Directory.CreateDirectory(folder);
        var program = Path.Combine(folder, "myagent.exe");
        // Copying sleep under an agent-like name makes the running process carry that name.
        File.Copy("/bin/sleep", program);
        // The argument 30 keeps the process alive long enough for the tests. The finally block
        // kills it sooner.
        using var agent = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false })!;
        try
        {
            // Each case leaves one field empty: the first matches on the program name alone, the
            // second on the unique folder name in the command line.
            foreach (var (name, commandLine) in new[] { ("myagent.exe", ""), ("", Path.GetFileName(folder)) })
            {
                using var rule = new AgentRuleForm();
                rule.Show();
                var boxes = All(rule).OfType<TextBox>().ToList();
                (boxes[0].Text, boxes[1].Text, boxes[2].Text) = ("My Agent", name, commandLine);
                var result = Field<Label>(rule, "_testResult");
                // Tested again until the child has started sleep, which takes it a moment.
                Assert.True(PumpUntil(() =>
                {
                    ButtonIn(rule, "Test").PerformClick();
                    // A match is shown with the process name and its id, so the id ties the result
                    // to this child.
                    return result.Text.Contains($"myagent.exe (process {agent.Id})");
                }), result.Text);
            }
        }
        finally
        {
            agent.Kill();
        }
    }

    [Fact]
    public void A_comment_on_a_change_and_a_note_on_its_session_are_saved()
    {
        var root = NewFolder();
        var agent = "Note Agent " + Guid.NewGuid().ToString("N")[..6];
        var change = Change(Path.Combine(root, "noted.cs"), FileChangeType.Modified, DateTime.UtcNow);
        var session = Session(agent, [change]);
        var form = OpenMainWindow();
        try
        {
            var grid = Field<DataGridView>(form, "_grid");
            // Filtering by the new folder leaves only this test's change, so the grid should hold
            // exactly one row.
            FilterByLocation(form, root);
            Assert.True(PumpUntil(() => grid.RowCount == 1));
            grid.CurrentCell = grid.Rows[0].Cells[1];
            Answer<CommentForm>(comment =>
            {
                Field<TextBox>(comment, "_titleTextBox").Text = "Why";
                Field<TextBox>(comment, "_commentTextBox").Text = "The agent renamed a method here.";
                ButtonIn(comment, "Save Comment").PerformClick();
            });
            Call(form, "AddCommentFromContextRow");
            // The saved comment shows up as a second row beside its change.
            Assert.True(PumpUntil(() => grid.RowCount == 2), "the comment isn't in the grid");
            var saved = Db.GetFileEventsPage("Id", true, 0, 10, "Location", root).Single(r => r.RelatedEventId == change.Id);
            // The comment row stores its title in FileName and its body in Directory.
            Assert.Equal(("Why", "The agent renamed a method here."), (saved.FileName, saved.Directory));

            Call(form, "ShowReview", session, false, false);
            var review = Field<ReviewView>(form, "_review");
            // The note button is only clicked after the review has loaded the session.
            Assert.True(PumpUntil(() => Field<object?>(review, "_session") is not null), "the review didn't load the session");
            Answer<SessionNoteForm>(note =>
            {
                Field<TextBox>(note, "_noteTextBox").Text = "  Tried the new parser.  ";
                ButtonIn(note, "Save").PerformClick();
            });
            ButtonIn(review, "Add Note...").PerformClick();
            // The note is stored trimmed of its leading and trailing spaces.
            Assert.Equal("Tried the new parser.", Db.GetAgentSession(session)!.Note);
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void Theming_a_window_keeps_a_label_s_own_colour_that_is_no_theme_s()
    {
        using var form = new Form();
        // This colour belongs to no theme, so applying a theme must leave it unchanged.
        var label = new Label { Text = "Custom", ForeColor = Color.FromArgb(0, 128, 96) };
        form.Controls.Add(label);
        ThemeManager.Apply(form);
        Assert.Equal(Color.FromArgb(0, 128, 96), label.ForeColor);
    }
}
