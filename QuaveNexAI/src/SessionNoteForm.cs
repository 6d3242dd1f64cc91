/*
 * Builds a dialog that collects a session note. The text box starts with the existing note and
 * stops input at 1000 characters, and a label beneath it recounts on every edit. Save and Cancel
 * set the dialog result, and Note hands back the trimmed text.
 */
namespace QuaveNex;

/// <summary>
/// Adds, edits, or removes the session's note.
/// </summary>
public sealed class SessionNoteForm : Form
{
    private const int MaximumNoteLength = 1000;

    private readonly TextBox _noteTextBox;
    private readonly Label _characterCountLabel;

    /// <summary>
    /// Trimmed, so a note of only spaces or line breaks comes back empty, which the label describes
    /// as removing the note.
    /// </summary>
    public string Note => _noteTextBox.Text.Trim();

    public SessionNoteForm(string sessionDescription, string? existingNote)
    {
        // Only a null note counts as absent; an empty string still gets the Edit wording.
        Text = existingNote == null ? "Add Note" : "Edit Note";
        ClientSize = new Size(560, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = MainForm.LoadEmbeddedIcon();
        UiStyle.ApplyDialogDefaults(this);

        var heading = new Label
        {
            Text = existingNote == null ? "Add a note to this session" : "Edit this session's note",
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(16, 16),
            AutoSize = true
        };

        var description = new Label
        {
            Text = sessionDescription,
            Location = new Point(16, 44),
            Size = new Size(528, 40),
            ForeColor = Theme.Current.TextMuted
        };

        _noteTextBox = new TextBox
        {
            Location = new Point(16, 90),
            Size = new Size(528, 160),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            MaxLength = MaximumNoteLength,
            Text = existingNote ?? string.Empty
        };

        _characterCountLabel = new Label
        {
            Location = new Point(16, 256),
            AutoSize = true,
            ForeColor = Theme.Current.TextMuted
        };

        // The handler keeps the count current after edits, and the direct call fills the label for
        // the starting text, which was set before the handler existed.
        _noteTextBox.TextChanged += delegate { UpdateCharacterCount(); };
        UpdateCharacterCount();

        var ok = UiStyle.CreateButton("Save", 330, 284, UiStyle.StandardButtonWidth);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiStyle.CreateButton("Cancel", 440, 284, UiStyle.StandardButtonWidth);
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { heading, description, _noteTextBox, _characterCountLabel, ok, cancel });

        // Focus is set once the form is shown, because a hidden control can't take it; the caret
        // goes to the end so typing extends the note.
        Shown += delegate
        {
            _noteTextBox.Focus();
            _noteTextBox.SelectionStart = _noteTextBox.TextLength;
        };
    }

    private void UpdateCharacterCount()
    {
        // N0 groups digits, so the limit reads as "1,000" in an English culture.
        _characterCountLabel.Text = $"{_noteTextBox.TextLength:N0} of {MaximumNoteLength:N0} characters. Leave it empty to remove the note.";
    }
}
