/*
 * Shows a dialog for adding, editing or viewing a titled comment about one file event record. The
 * constructor lays out the controls at fixed positions and shows a read-only summary of the event.
 * It wires both text boxes to UpdateState, which refreshes the character count and enables Save
 * only when the title and the comment both hold non-whitespace text. The caller reads CommentTitle
 * and CommentText after the dialog closes with OK. In read-only mode Save is hidden and never
 * enabled, so only Close remains.
 */
using QuaveNex.Models;

namespace QuaveNex;

public sealed class CommentForm : Form
{
    private const int MaximumTitleLength = 120;
    private const int MaximumCommentLength = 4000;
    private readonly TextBox _titleTextBox;
    private readonly TextBox _commentTextBox;
    private readonly Label _characterCountLabel;
    private readonly Button _saveButton;

    /// <summary>
    /// A blank or whitespace title falls back to "Comment"; any other title is returned trimmed.
    /// </summary>
    public string CommentTitle => string.IsNullOrWhiteSpace(_titleTextBox.Text)
        ? "Comment"
        : _titleTextBox.Text.Trim();

    public string CommentText => _commentTextBox.Text.Trim();

    public CommentForm(FileEventRecord relatedEvent, string? existingComment = null, string? existingTitle = null, bool readOnly = false)
    {
        // Read-only takes precedence. Otherwise a null existingComment means a new comment, while
        // any non-null value, even an empty string, counts as an edit.
        Text = readOnly ? "View Comment" : existingComment is null ? "Add Comment" : "Edit Comment";
        ClientSize = new Size(640, 500);
        MinimumSize = new Size(580, 450);
        // Only the read-only viewer can be resized and maximized; the editor stays a fixed dialog.
        FormBorderStyle = readOnly ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        Icon = MainForm.LoadEmbeddedIcon();
        UiStyle.ApplyDialogDefaults(this);

        if (readOnly)
        {
            MaximizeBox = true;
        }

        var heading = new Label
        {
            Text = readOnly ? "Comment" : existingComment is null ? "Add a comment" : "Edit comment",
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(18, 16),
            AutoSize = true
        };

        var regardingText = new TextBox
        {
            Location = new Point(18, 48),
            Size = new Size(604, 112),
            Multiline = true,
            ReadOnly = true,
            TabStop = false,
            BackColor = SystemColors.Control,
            BorderStyle = BorderStyle.FixedSingle,
            Text = BuildRegardingText(relatedEvent),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        var titleLabel = new Label
        {
            Text = "Title",
            Location = new Point(18, 176),
            AutoSize = true
        };

        // Because NormalizeExistingTitle fills in "Comment" by default, a new comment only needs
        // comment text before Save becomes enabled.
        _titleTextBox = new TextBox
        {
            Location = new Point(18, 198),
            Size = new Size(604, 27),
            MaxLength = MaximumTitleLength,
            Text = NormalizeExistingTitle(existingTitle),
            ReadOnly = readOnly,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        var commentLabel = new Label
        {
            Text = "Comment",
            Location = new Point(18, 239),
            AutoSize = true
        };

        // AcceptsReturn lets Enter insert a newline instead of firing AcceptButton, and Tab still
        // moves focus.
        _commentTextBox = new TextBox
        {
            Location = new Point(18, 261),
            Size = new Size(604, 168),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            AcceptsTab = false,
            MaxLength = MaximumCommentLength,
            Text = existingComment ?? string.Empty,
            ReadOnly = readOnly,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        _characterCountLabel = new Label
        {
            Location = new Point(18, 437),
            Size = new Size(220, 24),
            ForeColor = Theme.Current.TextMuted,
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };

        var cancelButton = UiStyle.CreateButton(readOnly ? "Close" : "Cancel", 518, 456, UiStyle.StandardButtonWidth);
        cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        cancelButton.DialogResult = DialogResult.Cancel;

        _saveButton = UiStyle.CreateButton(existingComment is null ? "Save Comment" : "Save Changes", 386, 456, UiStyle.WideButtonWidth);
        _saveButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        _saveButton.DialogResult = DialogResult.OK;
        _saveButton.Visible = !readOnly;
        // Starts disabled; the UpdateState call at the end of the constructor sets the real state
        // from the prefilled text.
        _saveButton.Enabled = false;

        Controls.AddRange([heading, regardingText, titleLabel, _titleTextBox, commentLabel, _commentTextBox, _characterCountLabel, _saveButton, cancelButton]);
        CancelButton = cancelButton;
        if (!readOnly)
        {
            AcceptButton = _saveButton;
        }

        _titleTextBox.TextChanged += (_, _) => UpdateState();

        _commentTextBox.TextChanged += (_, _) => UpdateState();
        _commentTextBox.KeyDown += CommentTextBox_KeyDown;
        // A new comment puts focus in the title box. An existing comment puts the caret after its
        // last character so typing appends.
        Shown += (_, _) =>
        {
            if (existingComment is null)
            {
                _titleTextBox.Focus();
            }
            else
            {
                _commentTextBox.SelectionStart = _commentTextBox.TextLength;
                _commentTextBox.Focus();
            }
        };

        UpdateState();
    }

    private static string NormalizeExistingTitle(string? title)
    {
        // The case-insensitive match turns a stored "COMMENT" into the canonical "Comment"; any
        // other non-blank title is kept exactly as given.
        return string.IsNullOrWhiteSpace(title) || string.Equals(title, "Comment", StringComparison.OrdinalIgnoreCase)
            ? "Comment"
            : title;
    }

    private static string BuildRegardingText(FileEventRecord record)
    {
        var target = string.IsNullOrWhiteSpace(record.FileName) ? "QuaveNexAI event" : record.FileName;
        // FullPath is preferred, and Directory is used when FullPath is blank.
        var path = string.IsNullOrWhiteSpace(record.FullPath) ? record.Directory : record.FullPath;
        // Lines are joined with CRLF so the multiline TextBox breaks them. The detection time is
        // converted from UTC to local time and shown as month/day/year with a 12-hour clock.
        return $"Event ID: {record.Id}\r\n" +
               $"Type: {record.ChangeType}\r\n" +
               $"Event / File Name: {target}\r\n" +
               $"Detected: {record.DetectedUtc.ToLocalTime():MM/dd/yyyy h:mm:ss tt}\r\n" +
               $"Location: {path}";
    }

    private void UpdateState()
    {
        // The count uses the raw length including surrounding whitespace, although CommentText
        // trims it.
        _characterCountLabel.Text = $"Characters: {_commentTextBox.TextLength:N0} / {MaximumCommentLength:N0}";
        // Checking ReadOnly keeps Save disabled in the viewer even when both fields hold text.
        _saveButton.Enabled = !_commentTextBox.ReadOnly &&
            !string.IsNullOrWhiteSpace(_titleTextBox.Text) &&
            !string.IsNullOrWhiteSpace(_commentTextBox.Text);
    }

    private void CommentTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Enter submits only under the same conditions as clicking Save, so it does nothing
        // in the viewer or while a field is blank. Suppressing the key press keeps Enter from
        // adding a newline to the comment.
        if (e.Control && e.KeyCode == Keys.Enter && _saveButton.Visible && _saveButton.Enabled)
        {
            DialogResult = DialogResult.OK;
            Close();
            e.SuppressKeyPress = true;
            e.Handled = true;
        }
    }
}
