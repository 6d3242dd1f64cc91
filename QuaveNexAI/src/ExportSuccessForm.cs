/*
 * Shows a fixed-size dialog after an export with the entry count and the exported file's full path
 * in a read-only box. Open File hands the path to the shell and closes the dialog with OK, but if
 * launching fails it shows an error and leaves the dialog open. Enter triggers Open File, while
 * Escape or Done closes with OK.
 */
namespace QuaveNex;

using System.Diagnostics;

internal sealed class ExportSuccessForm : Form
{
    private readonly string _fullPath;

    public ExportSuccessForm(int recordCount, string fullPath)
    {
        _fullPath = fullPath;

        Text = "Export complete";
        ClientSize = new Size(600, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        UiStyle.ApplyDialogDefaults(this);

        var icon = new PictureBox
        {
            Image = SystemIcons.Information.ToBitmap(),
            Location = new Point(20, 22),
            Size = new Size(32, 32),
            SizeMode = PictureBoxSizeMode.StretchImage
        };

        // One record gives "entry" and any other count, zero included, gives "entries"; N0 adds
        // group separators, so 1234 shows as 1,234.
        var message = new Label
        {
            Text = $"Exported {recordCount:N0} entr{(recordCount == 1 ? "y" : "ies")} successfully.",
            Location = new Point(70, 20),
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont ?? DefaultFont, FontStyle.Bold)
        };

        var fullPathBox = new TextBox
        {
            Text = fullPath,
            Location = new Point(70, 52),
            Size = new Size(505, 23),
            ReadOnly = true
        };

        var open = UiStyle.CreateButton("Open File", 364, 125, UiStyle.StandardButtonWidth);
        open.Click += OpenButton_Click;

        var done = UiStyle.CreateButton("Done", 472, 125, UiStyle.StandardButtonWidth);
        done.DialogResult = DialogResult.OK;

        Controls.Add(icon);
        Controls.Add(message);
        Controls.Add(fullPathBox);
        Controls.Add(open);
        Controls.Add(done);
        AcceptButton = open;
        CancelButton = done;
    }

    private void OpenButton_Click(object? sender, EventArgs e)
    {
        try
        {
            // With UseShellExecute set, a document path opens in the program associated with its
            // type instead of being run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = _fullPath,
                UseShellExecute = true
            });

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "The export completed, but the file could not be opened.\n\n" + ex.Message,
                "QuaveNexAI - Open Export Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
