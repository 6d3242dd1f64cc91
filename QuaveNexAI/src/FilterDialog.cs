/*
 * A modal dialog that collects a column name and the text to look for. After the dialog closes
 * with OK, the caller reads SelectedColumn and FilterValue. Apply and Clear both close with OK;
 * Clear empties the text box first, so FilterValue comes back empty.
 */
using QuaveNex.Data;

namespace QuaveNex;

/// <summary>
/// The Activity filter: which column to match in (or all of them) and the
/// text to look for. Applying the empty text clears the filter.
/// </summary>
public sealed class FilterDialog : Form
{
    private readonly ComboBox _columnBox;
    private readonly TextBox _valueBox;

    /// <summary>
    /// Falls back to "All Fields" if nothing is selected.
    /// </summary>
    public string SelectedColumn => _columnBox.SelectedItem?.ToString() ?? "All Fields";

    /// <summary>
    /// Trimmed, so text made only of spaces counts as empty.
    /// </summary>
    public string FilterValue => _valueBox.Text.Trim();

    public FilterDialog(string currentColumn, string currentValue)
    {
        Text = "Filter File Events";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(470, 178);
        UiStyle.ApplyDialogDefaults(this);

        var columnLabel = new Label
        {
            Left = 16,
            Top = 22,
            Width = 88,
            AutoSize = false,
            Text = "Column:",
            TextAlign = ContentAlignment.MiddleLeft
        };

        _columnBox = new ComboBox
        {
            Left = 108,
            Top = 18,
            Width = 342,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _columnBox.Items.AddRange(new object[]
        {
            "All Fields", "Item #", "ID", "Detected", "Change", "File Name",
            "Location", "Size (bytes)", "Author/Owner", "Agent", "Program"
        });
        // A null or unknown column name selects index 0, "All Fields".
        var matched = _columnBox.FindStringExact(currentColumn ?? "All Fields");
        _columnBox.SelectedIndex = matched >= 0 ? matched : 0;

        var valueLabel = new Label
        {
            Left = 16,
            Top = 66,
            Width = 88,
            AutoSize = false,
            Text = "Contains:",
            TextAlign = ContentAlignment.MiddleLeft
        };

        _valueBox = new TextBox
        {
            Left = 108,
            Top = 62,
            Width = 342,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = currentValue ?? ""
        };

        // Positioned from the right edge: Clear at 470 - 20 - 112 = 338, and Apply 10 pixels to
        // its left at 216.
        var clearButton = new Button
        {
            Text = "Clear Filter",
            Width = 112,
            Height = 32,
            Left = ClientSize.Width - 20 - 112,
            Top = 122,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            AutoSize = false
        };
        clearButton.UseCompatibleTextRendering = false;

        var applyButton = new Button
        {
            Text = "Apply Filter",
            Width = 112,
            Height = 32,
            Left = clearButton.Left - 10 - 112,
            Top = clearButton.Top,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.OK,
            AutoSize = false
        };
        applyButton.UseCompatibleTextRendering = false;

        // Closing with OK after clearing lets the caller apply the empty filter.
        clearButton.Click += (_, _) =>
        {
            _valueBox.Clear();
            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.AddRange(new Control[] { columnLabel, _columnBox, valueLabel, _valueBox, applyButton, clearButton });
        AcceptButton = applyButton;

        // Selecting the existing text lets the user replace it just by typing.
        Shown += (_, _) =>
        {
            _valueBox.Focus();
            _valueBox.SelectAll();
        };
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
    }
}
