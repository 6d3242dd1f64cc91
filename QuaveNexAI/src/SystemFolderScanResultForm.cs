namespace QuaveNex;

/// <summary>The system folders a scan found, each ticked to be watched; OK adds the ticked ones.</summary>
internal sealed class SystemFolderScanResultForm : Form
{
    private readonly CheckedListBox _list;

    /// <summary>
    /// Builds a new list from the ticked items each time it is read. It is empty when nothing is
    /// ticked.
    /// </summary>
    public IReadOnlyList<string> SelectedPaths => _list.CheckedItems.Cast<string>().ToList();

    public SystemFolderScanResultForm(List<string> found)
    {
        Text = "QuaveNexAI - System Folders Found";
        Icon = MainForm.LoadEmbeddedIcon();
        ClientSize = new Size(560, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        UiStyle.ApplyDialogDefaults(this);

        var heading = new Label
        {
            Text = $"Found {found.Count:N0} system folder{(found.Count == 1 ? "" : "s")}. Tick those to watch:",
            Location = new Point(UiStyle.DialogMargin, UiStyle.DialogMargin),
            AutoSize = true,
        };
        _list = new CheckedListBox { Location = new Point(UiStyle.DialogMargin, 44), Size = new Size(528, 270), CheckOnClick = true };
        // Every found path starts ticked, so pressing Add without changes adds them all.
        foreach (var path in found)
            _list.Items.Add(path, true);
        // Puts Add flush with the right margin: 560 client width, minus the margin, minus the
        // button width. Cancel sits one gap to its left.
        var ok = UiStyle.CreateButton("Add", 560 - UiStyle.DialogMargin - UiStyle.StandardButtonWidth, 330);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiStyle.CreateButton("Cancel", ok.Left - UiStyle.ControlGap - UiStyle.StandardButtonWidth, 330);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange([heading, _list, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
