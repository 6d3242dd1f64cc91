/*
 * Shows a tool-window find box that raises FindNextRequested with the box text when Enter is
 * pressed or Find Next is clicked. A user close only hides the form and does not dispose it, so it
 * can be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaveNex
{
    // Simple Find dialog that hides instead of closing when the user dismisses it.
    public class FindDialog : Form
    {
        private TextBox _searchBox;
        private Button _findNextButton;
        /// <summary>
        /// Subscribers receive the raw search text, which may be empty.
        /// </summary>
        public event EventHandler<string> FindNextRequested;

        // Builds the find UI.
        public FindDialog()
        {
            InitializeComponent();
        }

        // Creates controls and dialog behavior.
        private void InitializeComponent()
        {
            Text            = "Find";
            ClientSize      = new Size(390, 118);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            UiStyle.ApplyDialogDefaults(this);

            var findLabel = new Label { Text = "Find what:", Location = new Point(16, 16), AutoSize = true };
            _searchBox = new TextBox { Location = new Point(16, 40), Size = new Size(246, 25) };
            _searchBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    FindNextRequested?.Invoke(this, _searchBox.Text);
                    e.SuppressKeyPress = true;
                }
            };

            _findNextButton = UiStyle.CreateButton("Find Next", 274, 39, UiStyle.StandardButtonWidth);
            _findNextButton.Click += (s, e) => FindNextRequested?.Invoke(this, _searchBox.Text);

            var closeButton = UiStyle.CreateButton("Close", 274, 75, UiStyle.StandardButtonWidth);
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Click += (s, e) => Close();

            Controls.Add(findLabel);
            Controls.Add(_searchBox);
            Controls.Add(_findNextButton);
            Controls.Add(closeButton);

            AcceptButton = _findNextButton;
            CancelButton = closeButton;
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        // Focuses and selects the query text.
        public void FocusSearchBox()
        {
            _searchBox.SelectAll();
            _searchBox.Focus();
        }

        // Centers this dialog over its parent window.
        public void CenterOnOwner()
        {
            // Without an owner, the current location is kept.
            if (Owner is null) return;
            Location = new Point(
                Owner.Left + (Owner.Width  - Width)  / 2,
                Owner.Top  + (Owner.Height - Height) / 2);
        }
    }
}
