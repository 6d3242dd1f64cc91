/*
 * Modal dialog shown when the file change log reaches its row limit. Buttons record a choice in
 * SelectedAction and close the form; the caller reads it, and NewLimit for IncreaseLimit, after
 * ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuaveNex;

public class MaxRowsAlertForm : Form
{
    private TextBox? _newLimitTextBox;
    /// <summary>
    /// Log row count that any increased limit must exceed.
    /// </summary>
    private readonly int _currentCount;

    public enum ResultAction
    {
        Dismiss,
        ExportAndClear,
        ClearOnly,
        IncreaseLimit,
        SnoozeAndTrim
    }

    public ResultAction SelectedAction { get; private set; } = ResultAction.Dismiss;
    public int NewLimit { get; private set; }

    public MaxRowsAlertForm(int currentMax, int currentCount, bool autoTrimEnabled)
    {
        _currentCount = currentCount;
        InitializeComponent(currentMax, autoTrimEnabled);
    }

    private void InitializeComponent(int currentMax, bool autoTrimEnabled)
    {
        this.Text = "Log Limit Reached";
        this.ClientSize = new Size(500, 360);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        UiStyle.ApplyDialogDefaults(this);
        this.ControlBox = false;

        // Info label
        Label infoLabel = new Label
        {
            Text = $"Your file change log has reached its configured limit of {currentMax:N0} entries.\n\n" +
                   (autoTrimEnabled ? "Older entries are being removed automatically as new ones come in." : "Auto-trim is off, so older entries are NOT being removed automatically.") +
                   "\n\nChoose what to do:",
            Location = new Point(12, 12),
            Size = new Size(472, 175)
        };

        // Button row 1: Export and Clear / Clear Only
        Button exportBtn = new Button
        {
            Text = "Export All && Clear...",
            Location = new Point(12, 197),
            Size = new Size(230, 40)
        };
        exportBtn.Click += (_, _) => { SelectedAction = ResultAction.ExportAndClear; Close(); };

        Button clearBtn = new Button
        {
            Text = "Clear Only",
            Location = new Point(254, 197),
            Size = new Size(230, 40)
        };
        clearBtn.Click += (_, _) => { SelectedAction = ResultAction.ClearOnly; Close(); };

        int rightEdge = clearBtn.Location.X + clearBtn.Width; // right edge of buttons

        // Button row 2: Increase Limit with inline textbox
        Button increaseBtn = new Button
        {
            Text = "Increase Limit",
            Location = new Point(12, 249),
            Size = new Size(230, 40)
        };
        increaseBtn.Click += (_, _) => TryIncreaseLimit();

        Label inlineLbl = new Label
        {
            Text = "Max Limit:",
            Location = new Point(clearBtn.Location.X, 262),
            AutoSize = true,
        };

        _newLimitTextBox = new TextBox { Size = new Size(100, 23) };
        _newLimitTextBox.Location = new Point(rightEdge - _newLimitTextBox.Width, 258);
        _newLimitTextBox.Text = (currentMax * 2).ToString();
        _newLimitTextBox.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        // Dismiss button - right-aligned to the same edge as Clear Only
        var dismissBtn = new Button { Text = "Snooze && Auto Purge/Trim" };
        dismissBtn.TextAlign = ContentAlignment.MiddleCenter;
        dismissBtn.Padding = new Padding(0);
        dismissBtn.Size = new Size(230, 40);
        dismissBtn.Location = new Point(rightEdge - dismissBtn.Width, 301);
        dismissBtn.DialogResult = DialogResult.Cancel;
        dismissBtn.Click += (_, _) =>
        {
            SelectedAction = autoTrimEnabled ? ResultAction.Dismiss : ResultAction.SnoozeAndTrim;
            // Cancel button handles closing.
        };

        // Add controls
        Controls.Add(infoLabel);
        Controls.Add(exportBtn);
        Controls.Add(clearBtn);
        Controls.Add(increaseBtn);
        Controls.Add(inlineLbl);
        Controls.Add(_newLimitTextBox);
        Controls.Add(dismissBtn);
        CancelButton = dismissBtn;
    }

    private void TryIncreaseLimit()
    {
        // Empty or out-of-range text fails TryParse. With 5,000 rows, 5,000 is rejected and 5,001
        // accepted.
        if (int.TryParse(_newLimitTextBox!.Text, out int newLimit) && newLimit > _currentCount)
        {
            NewLimit = newLimit;
            SelectedAction = ResultAction.IncreaseLimit;
            Close();
        }
        else
        {
            MessageBox.Show(this, $"Enter a number greater than the current count ({_currentCount:N0}).",
                "Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
