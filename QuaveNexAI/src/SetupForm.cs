/*
 * A four-page setup wizard dialog: pick a watched folder, choose whether to keep undo copies, pick
 * AI tools to connect, then see the outcome. The constructor builds every page once and keeps them
 * hidden, and ShowStep shows one page, sets the header labels and relabels the buttons. The Next
 * button runs Next, which checks the folder on the first page and calls Finish on the tools page.
 * Finish packs the choices into a SetupChoices record and hands it to the caller's apply delegate.
 * The messages it returns appear on the last page, whose button closes the dialog with
 * DialogResult.OK, while Skip closes it without setting a result.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Hooks;
using QuaveNex.Models;
using QuaveNex.Snapshots;

namespace QuaveNex;

/// <summary>What the user chose in the setup walkthrough.</summary>
internal sealed record SetupChoices(string Folder, bool UndoOn, IReadOnlyList<HookAgent> Hooks, bool Mcp);

/// <summary>The short setup walkthrough: a folder, undo, and the AI tools.</summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Called once, from Finish, with the user's choices; the strings it returns are the steps that
    /// could not be done, listed on the last page.
    /// </summary>
    private readonly Func<SetupChoices, IReadOnlyList<string>> _apply;
    /// <summary>
    /// Only changes the undo note on step 2, which adds a warning when this is false.
    /// </summary>
    private readonly bool _serviceRunning;

    private readonly Label _stepLabel;
    private readonly Label _titleLabel;
    private readonly Label _introLabel;
    private readonly Panel[] _pages;
    private readonly Button _backButton;
    private readonly Button _nextButton;
    private readonly LinkLabel _skipLink;
    /// <summary>
    /// Index of the visible page, 0 to 3; only ShowStep sets it, and Back and Next both work from
    /// it.
    /// </summary>
    private int _step;

    // Step 1: the folder, one radio for each, plus "another folder"
    private readonly List<(RadioButton Radio, string? Path)> _folderChoices = [];
    private readonly RadioButton _otherRadio;
    /// <summary>
    /// Set by the browse dialog; stays null until a folder is picked, and keeps the last pick if a
    /// later browse is cancelled.
    /// </summary>
    private string? _otherFolder;

    // Step 2: undo
    private readonly CheckBox _undoCheck;
    private readonly Label _undoNote;

    // Step 3: the tools, one checkbox per tool; only those not already connected are offered
    private readonly List<(CheckBox Check, HookAgent? Hook)> _toolChoices = [];   // Mcp is the tool with no hook agent

    // Step 4: the result
    private readonly Label _doneDetail;
    /// <summary>
    /// Empty until Finish fills it; ShowStep uses it as the intro text on the last page.
    /// </summary>
    private string _doneHeadline = "";

    /// <summary>
    /// Set only after the apply delegate returns, even when it reported failures.
    /// </summary>
    public bool Finished { get; private set; }

    public SetupForm(Func<SetupChoices, IReadOnlyList<string>> apply, bool serviceRunning)
    {
        _apply = apply;
        _serviceRunning = serviceRunning;

        UiStyle.ApplyDialogDefaults(this);
        Text = "Set Up QuaveNexAI";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(600, 470);
        Icon = MainForm.LoadEmbeddedIcon();

        _stepLabel = new Label { Location = new Point(28, 22), AutoSize = true, ForeColor = Theme.Current.TextMuted };
        _titleLabel = new Label { Location = new Point(26, 44), Size = new Size(548, 34), Font = new Font(Font.FontFamily, 15, FontStyle.Bold) };
        _introLabel = new Label { Location = new Point(28, 82), Size = new Size(544, 46), ForeColor = Theme.Current.TextMuted };
        // FolderPage must run before the next line because it fills _folderChoices; the out
        // parameters assign the readonly fields, which is allowed because this runs in the
        // constructor.
        _pages = [FolderPage(), UndoPage(out _undoCheck, out _undoNote), ToolsPage(), DonePage(out _doneDetail)];
        // FolderPage always adds the "Another folder" radio last, so this is that radio.
        _otherRadio = _folderChoices[^1].Radio;

        _skipLink = new LinkLabel { Text = "Skip setup", Location = new Point(28, 428), AutoSize = true };
        _skipLink.LinkClicked += (_, _) => Close();
        _backButton = UiStyle.CreateButton("Back", 360, 420, UiStyle.StandardButtonWidth);
        // Back is only visible on steps 1 and 2, so _step - 1 never goes below 0 and never leaves
        // the last page.
        _backButton.Click += (_, _) => ShowStep(_step - 1);
        _nextButton = UiStyle.CreateButton("Next", 472, 420, UiStyle.StandardButtonWidth);
        _nextButton.Click += (_, _) => Next();
        ThemeManager.SetPrimary(_nextButton);

        Controls.AddRange([_stepLabel, _titleLabel, _introLabel]);
        Controls.AddRange(_pages);
        Controls.AddRange([_skipLink, _backButton, _nextButton]);

        AcceptButton = _nextButton;
        // Runs after all controls exist because it reads the folder choice and updates every
        // label.
        ShowStep(0);
    }

    private static Panel Page() => new() { Location = new Point(24, 132), Size = new Size(552, 270), Visible = false };

    private Panel FolderPage()
    {
        var page = Page();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var suggestions = new List<(string Name, string Path)>
        {
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Code projects", Path.Combine(profile, "source", "repos")),
            ("Projects", Path.Combine(profile, "Projects"))
                };

        // The folders already being watched, marked as such in their labels
        var monitored = DatabaseManager.Instance.GetMonitoredFolders();

        var y = 4;
        // Keeps only suggestions that exist, and drops case-insensitive duplicate paths with the
        // first name winning, so if Desktop resolved to the same folder as Documents only
        // "Documents" is listed.
        foreach (var (name, path) in suggestions.Where(c => c.Path.Length > 0 && Directory.Exists(c.Path))
                                                .DistinctBy(c => c.Path.ToUpperInvariant()))
        {
            // The mark is only in the label; a watched folder can still be chosen.
            var watched = monitored.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            var radio = new RadioButton
            {
                Text = $"{name}   ({path}){(watched ? " - already watched" : "")}",
                Location = new Point(4, y),
                Size = new Size(540, 28),
                AutoEllipsis = true
            };
            _folderChoices.Add((radio, path));
            page.Controls.Add(radio);
            // Rows are 34 px apart, so the up to four suggestions plus "Another folder" fit on the
            // 270 px page.
            y += 34;
        }

        var other = new RadioButton { Text = "Another folder...", Location = new Point(4, y), Size = new Size(540, 28) };
        // Click rather than CheckedChanged, so the browse dialog opens each time the radio is
        // clicked, even when it is already selected.
        other.Click += (_, _) => ChooseOtherFolder();
        _folderChoices.Add((other, null));
        page.Controls.Add(other);

        // If no suggestion exists, this checks the "Another folder" radio, whose path stays null
        // until a folder is browsed; until then Next refuses to move on.
        _folderChoices[0].Radio.Checked = true;
        return page;
    }

    private void ChooseOtherFolder()
    {
        using var browse = new FolderBrowserDialog
        {
            Description = "The folder your AI works in",
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true
        };
        // On cancel, an earlier pick is kept; with no earlier pick, the selection goes back to the
        // first radio so that a radio without a folder is not left selected.
        if (browse.ShowDialog(this) == DialogResult.OK)
        {
            _otherFolder = browse.SelectedPath;
            _otherRadio.Text = "Another folder:   " + _otherFolder;
        }
        else if (_otherFolder == null)
        {
            _folderChoices[0].Radio.Checked = true;
        }
    }

    private string? ChosenFolder
    {
        get
        {
            var checkedChoice = _folderChoices.FirstOrDefault(c => c.Radio.Checked);
            // A suggestion returns its own path, and the "Another folder" entry (null Path) falls
            // back to _otherFolder. With nothing checked, the default tuple has a null Radio and
            // the result is null.
            return checkedChoice.Radio == null ? null : checkedChoice.Path ?? _otherFolder;
        }
    }

    private Panel UndoPage(out CheckBox undoCheck, out Label note)
    {
        var page = Page();
        undoCheck = new CheckBox
        {
            Text = "Yes, keep copies so I can undo",
            Location = new Point(4, 4),
            AutoSize = true,
            Checked = true
        };
        note = new Label
        {
            Location = new Point(4, 44),
            Size = new Size(540, 120),
            ForeColor = Theme.Current.TextMuted
        };
        page.Controls.AddRange([undoCheck, note]);
        return page;
    }

    private Panel ToolsPage()
    {
        var page = Page();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        int y = 4;

        // A local function that captures y, adds a checkbox and an explanation at the current row
        // and moves y down 64 px.
        void Tool(string name, bool found, bool connected, bool programThere, HookAgent? agent, string what)
        {
            // First match wins: connected, then hook or server program missing, then found, then
            // not found.
            var status = connected ? "already connected" : !programThere ? "not included in this build" : found ? "found" : "not found on this PC";
            var check = new CheckBox
            {
                Text = $"{name}  ({status})",
                Location = new Point(4, y),
                AutoSize = true,
                Checked = connected || (found && programThere),
                Enabled = found && programThere && !connected
            };
            var explain = new Label { Text = what, Location = new Point(24, y + 26), Size = new Size(520, 22), ForeColor = Theme.Current.TextMuted };
            // Connected tools are left out, so Finish never asks to connect them again.
            if (!connected) _toolChoices.Add((check, agent));
            page.Controls.AddRange([check, explain]);
            y += 64;
        }

        var hooks = new AgentHookInstaller();
        var mcp = new McpInstaller();
        Tool("Claude Code", Directory.Exists(Path.Combine(profile, ".claude")), hooks.IsInstalled(HookAgent.ClaudeCode), hooks.HookProgramExists, HookAgent.ClaudeCode,
             "A copy of each file right before Claude Code edits it, so undo is exact.");
        Tool("OpenAI Codex", Directory.Exists(Path.Combine(profile, ".codex")), hooks.IsInstalled(HookAgent.Codex), hooks.HookProgramExists, HookAgent.Codex,
             "The same for Codex. Codex asks you to trust it once (type /hooks in Codex).");
        // Claude Desktop passes no hook agent; Finish treats a checked entry with a null agent as
        // the Mcp choice.
        Tool("Claude Desktop", mcp.ClaudeDesktopFound, mcp.IsInstalled(), mcp.ServerProgramExists, null,
             "Claude can then answer \"what did the agent change?\" from QuaveNexAI's log.");
        return page;
    }

    private Panel DonePage(out Label detail)
    {
        var page = Page();
        detail = new Label { Location = new Point(4, 4), Size = new Size(540, 240) };
        page.Controls.Add(detail);
        return page;
    }

    private void ShowStep(int step)
    {
        _step = step;
        for (var i = 0; i < _pages.Length; i++) _pages[i].Visible = i == step;

        var folder = ChosenFolder;
        // The trailing backslash is trimmed so "C:\Work\Projects\" gives "Projects"; a drive root
        // such as "C:\" trims to "C:" and gives an empty name, so the full path is used instead.
        var folderName = folder == null ? "this folder" : Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } name ? name : folder;
        var retention = DatabaseManager.Instance.GetSnapshotPolicy();

        switch (step)
        {
            case 0:
                Set("Step 1 of 3", "Which folder does your AI work in?",
                    "QuaveNexAI watches it and shows which program, and which AI agent, changed each file. You can add more folders later in Settings.");
                break;
            case 1:
                Set("Step 2 of 3", $"Turn on undo for {folderName}?",
                    $"QuaveNexAI keeps a copy of each file as it changes, on this PC, so an AI's whole session can be put back.");
                // MaxStoreBytes is divided by 2^30, so 5,368,709,120 bytes shows as "5 GB" and
                // 1,610,612,736 as "1.5 GB".
                _undoNote.Text = $"Copies are kept for {retention.KeepDays:N0} days, in up to {retention.MaxStoreBytes / 1_073_741_824.0:0.#} GB, " +
                                 $"and nothing leaves your PC. Folders like .git, bin and obj are skipped. You can change all of this in Settings, Snapshots." +
                                 (_serviceRunning ? "" : "\n\nUndo needs the QuaveNexAI Monitor service, which isn't running right now. It starts keeping copies when it runs.");
                break;
            case 2:
                Set("Step 3 of 3", "Connect your AI tools (optional)",
                    "Makes undo exact, and lets your assistant answer \"what did the agent change?\". You can change these later in Settings, Agents.");
                break;
            // Reached only for step 3, the last page.
            default:
                Set("", "You're set", _doneHeadline);
                break;
        }

        // The last page hides Back and Skip, so Finish cannot run a second time.
        _backButton.Visible = step is > 0 and < 3;
        _skipLink.Visible = step < 3;
        _nextButton.Text = step switch { 2 => "Finish", 3 => "Go to Home", _ => "Next" };
        _nextButton.Focus();
    }

    private void Set(string step, string title, string intro)
    {
        _stepLabel.Text = step;
        _titleLabel.Text = title;
        _introLabel.Text = intro;
    }

    private void Next()
    {
        switch (_step)
        {
            case 0:
                var folder = ChosenFolder;
                // Checked again because a listed folder may have been removed after the page was
                // built; Next stays on step 0 until it passes.
                if (folder == null || !Directory.Exists(folder))
                {
                    MessageBox.Show(this, "Choose a folder first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ShowStep(1);
                break;
            case 1:
                ShowStep(2);
                break;
            case 2:
                Finish();
                break;
            default:
                // The only path that closes with DialogResult.OK.
                DialogResult = DialogResult.OK;
                Close();
                break;
        }
    }

    private void Finish()
    {
        // Not null here: step 0 only moves on with a folder that exists, and the folder page is
        // hidden from then on.
        var folder = ChosenFolder!;
        // Only boxes that are both checked and enabled count; entries with an agent become Hooks,
        // and a checked entry without one sets Mcp.
        var choices = new SetupChoices(folder, _undoCheck.Checked, _toolChoices.Where(c => c.Check.Checked && c.Check.Enabled && c.Hook != null).Select(c => c.Hook!.Value).ToList(),
                                       _toolChoices.Any(c => c.Check.Checked && c.Check.Enabled && c.Hook == null));

        UseWaitCursor = true;
        IReadOnlyList<string> failures;
        // The finally restores the cursor if apply throws; the exception then passes out of the
        // click handler, Finished stays false and the wizard stays on step 2.
        try { failures = _apply(choices); }
        finally { UseWaitCursor = false; }

        Finished = true;
        _doneHeadline = $"QuaveNexAI is watching {folder}{(choices.UndoOn ? ", with undo on." : ".")}";

        var done = new List<string> { "Let your AI work as usual. Its sessions show up on Home, with Review and Undo." };
        if (choices.Hooks.Contains(HookAgent.Codex)) done.Add("In Codex, type /hooks once and trust QuaveNexAI's hook.");
        if (choices.Mcp) done.Add("Restart Claude Desktop to connect it.");
        // All failure messages are joined with spaces into one paragraph.
        if (failures.Count > 0) done.Add("Not done: " + string.Join(" ", failures));
        _doneDetail.Text = string.Join("\n\n", done);

        // Must come after _doneHeadline is set, because ShowStep reads it for the last page.
        ShowStep(3);
    }
}
