using System.Text;
using QuaveNex.Snapshots;

namespace QuaveNex;

/// <summary>
/// The plain-language report after an undo actually runs: what was undone, what was left alone, and what
/// couldn't be done. A partial result is shown plainly, never hidden.
/// </summary>
public sealed class UndoResultForm : Form
{
    public bool UndoThisUndoRequested { get; private set; }

    public UndoResultForm(UndoRunResult result, string sessionDescription, bool canUndoThisUndo, bool isUndoOfUndo)
    {
        Text = isUndoOfUndo ? "QuaveNexAI - Undo Undone" : "QuaveNexAI - Session Undone";
        Icon = MainForm.LoadEmbeddedIcon();
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        ThemeManager.Attach(this);
        ClientSize = new Size(940, 540);
        MinimumSize = new Size(640, 360);
        Padding = new Padding(16);
        ShowInTaskbar = false;

        int done = result.Count(UndoOutcome.Done);
        int left = result.Count(UndoOutcome.Skipped);
        int failed = result.Count(UndoOutcome.Failed);

        Label summary = new()
        {
            Text = isUndoOfUndo
                ? $"{done:N0} file(s) returned to how the agent left them."
                : $"{done:N0} file(s) put back as they were before the session.",
            Font = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 28
        };
        Label sub = new()
        {
            Text = sessionDescription,
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = Theme.Current.TextMuted
        };
        Label counts = new()
        {
            Text = $"{left:N0} left as they were · {failed:N0} failed" +
                   (failed > 0 ? ". Files that failed were in use or couldn't be fetched; undo the session again later to retry them." : "."),
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = failed > 0 ? Theme.Current.Error : Theme.Current.Text
        };
        // Counts only files held back for one of these reasons, and only on a first undo; an undo
        // of an undo never shows the partial warning.
        int blocked = isUndoOfUndo ? 0 : result.Files.Count(f => f is { Outcome: not UndoOutcome.Done,
            Action: not (UndoAction.NotCovered or UndoAction.AlreadyAsBefore) });
        Label warning = new()
        {
            Text = UndoPreviewForm.PartialWarning(blocked, done),
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = Theme.Current.WarnBack,
            ForeColor = Theme.Current.WarnText,
            Visible = blocked > 0 && done > 0
        };

        BufferedDataGridView grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.Fixed3D,
            ShowCellToolTips = true
        };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Result", Width = 90 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Action", Width = 150 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "File", Width = 220 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "What happened", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 200 });

        // Failures are listed first, then files left alone, then files done, each group sorted by
        // path without regard to case, so problems are seen before successes.
        foreach (UndoFileResult file in result.Files.OrderBy(f => f.Outcome == UndoOutcome.Failed ? 0 : f.Outcome == UndoOutcome.Skipped ? 1 : 2).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            string outcome = file.Outcome switch
            {
                UndoOutcome.Done => "Done",
                UndoOutcome.Skipped => "Left",
                _ => "Failed"
            };
            int i = grid.Rows.Add(outcome,
                file.Label ?? UndoPreviewForm.Describe(file.Action),
                Path.GetFileName(file.Path),
                file.Detail);
            var row = grid.Rows[i];
            // The File column shows only the name, so the full path is kept in its tooltip.
            row.Cells[2].ToolTipText = file.Path;
            row.Cells[3].ToolTipText = file.Detail;
            if (file.Outcome == UndoOutcome.Failed) row.Cells[0].Style.ForeColor = Theme.Current.Error;
            else if (file.Outcome == UndoOutcome.Skipped) row.DefaultCellStyle.ForeColor = Theme.Current.TextMuted;
        }

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(0, 8, 0, 0) };
        Button close = UiStyle.CreateButton("Close", 0, 0, UiStyle.StandardButtonWidth);
        close.DialogResult = DialogResult.OK;
        // Close serves as both the Cancel and Accept button, so Escape and Enter each dismiss the
        // report.
        CancelButton = close;
        AcceptButton = close;
        Button copy = UiStyle.CreateButton("Copy", 0, 0, UiStyle.StandardButtonWidth);
        copy.Click += (_, _) => CopyResult(result, sessionDescription);
        // RightToLeft flow places the first control added at the far right, so Close sits at the
        // edge with Copy to its left and Undo This Undo further left.
        foreach (Button b in new[] { close, copy })
        {
            b.Margin = new Padding(8, 0, 0, 0);
            buttons.Controls.Add(b);
        }
        // The reverse button is offered only when the caller allows it and at least one file was
        // actually changed; with nothing done there is nothing to reverse.
        if (canUndoThisUndo && done > 0)
        {
            Button undoUndo = UiStyle.CreateButton("Undo This Undo", 0, 0, 140);
            undoUndo.Margin = new Padding(8, 0, 0, 0);
            undoUndo.Click += (_, _) =>
            {
                // The flag is set before the dialog closes so that the caller can read it once
                // ShowDialog returns OK, since Close returns OK as well.
                UndoThisUndoRequested = true;
                DialogResult = DialogResult.OK;
            };
            buttons.Controls.Add(undoUndo);
        }

        Controls.Add(grid);
        // Docked controls are laid out in reverse order of adding, so the Fill grid goes first and
        // summary last; this puts summary at the top, then sub, counts and warning, with the
        // buttons along the bottom and the grid filling what remains.
        Controls.Add(buttons);
        Controls.Add(warning);
        Controls.Add(counts);
        Controls.Add(sub);
        Controls.Add(summary);
    }

    private void CopyResult(UndoRunResult result, string sessionDescription)
    {
        var sb = new StringBuilder();
        sb.AppendLine(sessionDescription);
        foreach (UndoFileResult f in result.Files)
        {
            // Lines are tab-separated with the full path, unlike the grid, which shows only the
            // file name, so a paste into a spreadsheet keeps every column.
            sb.AppendLine($"{f.Outcome}\t{f.Label ?? UndoPreviewForm.Describe(f.Action)}\t{f.Path}\t{f.Detail}");
        }
        // Clipboard.SetText can throw when another process holds the clipboard; the error is
        // reported to the user rather than left to crash the form.
        try { Clipboard.SetText(sb.ToString()); } catch (Exception ex) { MessageBox.Show(this, "Couldn't copy to the clipboard: " + ex.Message, "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
