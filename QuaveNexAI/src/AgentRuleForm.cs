/*
 * A dialog for adding or editing an agent-naming rule. The constructor copies the given rule into
 * Rule, or starts a new enabled one, and fills the controls from it. FromFields reads the controls
 * back into a fresh rule, which both Test and Save use. Test checks that rule against a snapshot
 * of running processes and saves nothing. Save validates the rule and only then writes the edited
 * fields into Rule and closes with OK, so on Cancel Rule keeps the values it had when the dialog
 * opened.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;

namespace QuaveNex;

/// <summary>
/// Add or edit a name-my-agent rule, with a Test button that checks the rule
/// against the processes running right now.
/// </summary>
public sealed class AgentRuleForm : Form
{
    private readonly TextBox _nameBox;
    private readonly TextBox _programBox;
    private readonly TextBox _commandLineBox;
    private readonly CheckBox _editorBox;
    private readonly Label _testResult;

    /// <summary>The rule as edited. Valid only after the dialog returns OK.</summary>
    public AgentRule Rule { get; }

    public AgentRuleForm(AgentRule? existing = null)
    {
        // Places a caption at the left margin; Field puts its box 22 pixels lower for the same top
        // value, so each caption and box pair shares one number.
        Label Caption(string text, int top)
        {
            return new Label { Text = text, Location = new Point(16, top), AutoSize = true };
        }

        // The dialog edits a copy, so it never changes the caller's rule object. Id and Enabled
        // are carried over and stay as they are on Save.
        Rule = existing is null
            ? new AgentRule { Enabled = true }
            : new AgentRule
            {
                Id = existing.Id,
                Agent = existing.Agent,
                Image = existing.Image,
                CommandLineContains = existing.CommandLineContains,
                EditorAmbiguous = existing.EditorAmbiguous,
                Enabled = existing.Enabled
            };

        Text = existing is null ? "Add Agent" : "Edit Agent";
        ClientSize = new Size(600, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = MainForm.LoadEmbeddedIcon();
        UiStyle.ApplyDialogDefaults(this);

        var hint = new Label
        {
            Text = "QuaveNexAI names an agent when the program that changed a file - "
                 + "or any program that started it - matches this rule. Fill in the "
                 + "program name, text its command line contains, or both (then both must "
                 + "match).",
            Location = new Point(16, 14),
            Size = new Size(568, 54)
        };

        var nameCaption = Caption("Agent name (shown in the Agent column)", 76);
        _nameBox = Field(76, Rule.Agent);
        _nameBox.MaxLength = 60;

        var programCaption = Caption("Program name, e.g. mytool.exe (optional)", 132);
        _programBox = Field(132, Rule.Image);

        var commandLineCaption = Caption(
            "Its command line contains, e.g. \\my-agent\\ (optional)", 188);
        _commandLineBox = Field(188, Rule.CommandLineContains);

        _editorBox = new CheckBox
        {
            Text = "It's an editor I also type in, so a change may be mine (shown in amber)",
            Location = new Point(16, 248),
            AutoSize = true,
            Checked = Rule.EditorAmbiguous
        };

        var testButton = UiStyle.CreateButton("Test", 16, 284, UiStyle.StandardButtonWidth);
        testButton.Click += (_, _) => TestRule();
        _testResult = new Label
        {
            Text = "Test shows which programs running now the rule would match.",
            Location = new Point(130, 284),
            Size = new Size(454, 120),
            ForeColor = Theme.Current.TextMuted
        };

        var save = UiStyle.CreateButton("Save", 370, 424, UiStyle.StandardButtonWidth);
        save.Click += (_, _) => Save();
        var cancel = UiStyle.CreateButton("Cancel", 480, 424, UiStyle.StandardButtonWidth);
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = save;
        CancelButton = cancel;

        Controls.AddRange([hint, nameCaption, _nameBox, programCaption, _programBox,
            commandLineCaption, _commandLineBox, _editorBox, testButton, _testResult,
            save, cancel]);
    }

    /// <summary>
    /// Builds a new rule from the controls without touching Rule. Blank or whitespace-only program
    /// and command-line boxes become null rather than empty strings, which TestRule relies on to
    /// see that neither was filled. The name is only trimmed, so an empty name is left for
    /// validation to catch.
    /// </summary>
    private AgentRule FromFields() => new()
    {
        Id = Rule.Id,
        Agent = _nameBox.Text.Trim(),
        Image = string.IsNullOrWhiteSpace(_programBox.Text) ? null : _programBox.Text.Trim(),
        CommandLineContains = string.IsNullOrWhiteSpace(_commandLineBox.Text)
            ? null : _commandLineBox.Text.Trim(),
        EditorAmbiguous = _editorBox.Checked,
        Enabled = Rule.Enabled
    };

    private void TestRule()
    {
        var rule = FromFields();
        if (rule.Image is null && rule.CommandLineContains is null)
        {
            _testResult.Text = "Enter a program name or command line text first.";
            return;
        }

        // The finally restores the normal cursor even if the snapshot or the matcher throws; the
        // exception still goes up to the caller.
        Cursor = Cursors.WaitCursor;
        try
        {
            var matches = RunningProcesses.Snapshot().Where(p => AgentRuleMatcher.Matches(rule, p)).ToList();
            // Switches from the muted hint colour to normal text; the early-return message above
            // keeps whatever colour was last set.
            _testResult.ForeColor = Theme.Current.Text;
            // Lists at most five matches. With seven, for example, it shows "Matches 7 programs
            // running now:", five "image (process pid)" lines and "... and 2 more". A count of 1
            // drops the plural s.
            _testResult.Text = matches.Count == 0
                ? "Nothing running now matches. That's fine if the agent isn't running; "
                  + "start it and test again."
                : $"Matches {matches.Count} program{(matches.Count == 1 ? "" : "s")} running now:\n"
                  + string.Join("\n", matches.Take(5).Select(p => $"{p.Image} (process {p.Pid})"))
                  + (matches.Count > 5 ? $"\n... and {matches.Count - 5} more" : "");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Save()
    {
        var rule = FromFields();
        // The validator returns null for an acceptable rule and otherwise a message to show. The
        // dialog then stays open because the Save button has no DialogResult of its own.
        var problem = DatabaseManager.ValidateAgentRule(rule);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The four edited fields are written back only after validation passes, so Rule never
        // holds a rejected edit. Setting DialogResult below then closes the modal dialog with OK.
        Rule.Agent = rule.Agent;
        Rule.Image = rule.Image;
        Rule.CommandLineContains = rule.CommandLineContains;
        Rule.EditorAmbiguous = rule.EditorAmbiguous;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// A null value shows as an empty box.
    /// </summary>
    internal static TextBox Field(int top, string value) =>
        new() { Location = new Point(16, top + 22), Size = new Size(568, 27), Text = value ?? "" };
}
