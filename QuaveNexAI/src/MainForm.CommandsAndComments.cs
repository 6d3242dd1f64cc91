/*
 * Handles the main window's event grid, its checked-row command strip, and its comment, session,
 * agent-filter, find and row-cap commands. The `_checkedIds` set ties these together: plain left
 * clicks toggle entries, the strip's buttons and counter read it, and every change of view or data
 * clears or trims it. A comment is stored as its own file event: the title goes in FileName, the
 * body in Directory, and the commented event's id in RelatedEventId, which is exactly the shape
 * `IsComment` recognizes. Each database change is followed by `MarkDirty` and then
 * `RefreshIfDirty`, and the strip's icons are drawn at runtime in the theme's text colour.
 */
using QuaveNex.Data;
using QuaveNex.Models;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuaveNex;

public partial class MainForm : Form
{
    private void Grid_CellToolTipTextNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        // A negative row index is the column header row, which has no record behind it.
        if (e.RowIndex < 0)
        {
            return;
        }

        var record = _pageCache.GetRow(e.RowIndex);
        // The Agent and Program columns show the process chain tooltip for any row, commented or
        // not; a null chain clears the tooltip instead of leaving the previous one.
        if (record != null && (e.ColumnIndex == AgentColumnIndex || e.ColumnIndex == ProgramColumnIndex))
        {
            e.ToolTipText = FormatProcessChainTooltip(record) ?? "";
            return;
        }

        // Comment previews can run to kilobytes; the tooltip keeps a
        // 140-character excerpt of the first line, and the full text shows in the viewer.
        if (record?.HasComment != true || string.IsNullOrWhiteSpace(record.CommentPreview))
        {
            return;
        }

        // Carriage returns are stripped before splitting, so "Fix build\r\nDetails" gives "Fix
        // build" rather than a line ending in a stray '\r'.
        var single = record.CommentPreview.Replace("\r", string.Empty).Split('\n')[0].Trim();
        // For a 300-character first line, the first 140 characters are kept, trailing spaces are
        // trimmed, and "…" is appended; a line of 140 characters or fewer shows as it is.
        e.ToolTipText = single.Length > 140 ? single[..140].TrimEnd() + "…" : single;
    }

    private void Grid_CellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Only a plain left click on a data cell toggles a check. Clicks that hold Ctrl or Shift
        // are left to the grid's own row selection, and the checkbox column is left to its own
        // handling.
        if (e.Button != MouseButtons.Left || e.RowIndex < 0
            || e.ColumnIndex == _selectColumn.Index || ModifierKeys != Keys.None)
        {
            return;
        }

        var record = _pageCache.GetRow(e.RowIndex);
        if (record is null)
        {
            return;
        }

        // `HashSet.Remove` returns false when the id was not checked, so one call either unchecks
        // the row or falls through to check it.
        if (!_checkedIds.Remove(record.Id))
        {
            _checkedIds.Add(record.Id);
        }
        StopFollowing();
        // Only the checkbox cell of this row is repainted, and the status bar is refreshed so its
        // checked count stays current.
        _grid.InvalidateCell(_selectColumn.Index, e.RowIndex);
        UpdateStatusBar();
    }

    // A recent mouse-down keeps the grid active for PointerRestTime, as long as
    // the pointer is still over the grid.
    private bool PointerIsWorkingInGrid()
    {
        // The check fails when the window is hidden or minimized, or when more than
        // PointerRestTime has passed since `_lastGridPointerUtc`.
        if (!Visible || WindowState == FormWindowState.Minimized
            || DateTime.UtcNow - _lastGridPointerUtc > PointerRestTime)
        {
            return false;
        }

        // Cursor.Position is in screen coordinates, so it is converted to the grid's client
        // coordinates before the bounds test.
        var p = _grid.PointToClient(Cursor.Position);
        return _grid.ClientRectangle.Contains(p);
    }

    private void Grid_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0)
        {
            return;
        }

        // A right-click moves the selection to the row under the pointer, so context-menu commands
        // that use `GetSelectedRecord` act on that row. The checkbox set is left unchanged.
        _grid.ClearSelection();
        _grid.Rows[e.RowIndex].Selected = true;
        // `Math.Max` keeps the current cell off column 0. A right-click on column 0 makes column 1
        // of the same row current.
        _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(1, e.ColumnIndex)];
    }

    private FileEventRecord? GetSelectedRecord()
    {
        // Returns null unless exactly one grid row is selected, so commands that use it do nothing
        // for an empty or multi-row selection.
        return _grid.SelectedRows.Count == 1 ? _pageCache.GetRow(_grid.SelectedRows[0].Index) : null;
    }

    private static bool IsComment(FileEventRecord? record)
    {
        // A record counts as a comment only if it is a QuaveNex-type event linked to another
        // event, and its extension is ".fscomment" or its name is "Comment", compared without
        // regard to case.
        return record != null &&
            record.ChangeType == FileChangeType.QuaveNex &&
            record.RelatedEventId != null &&
            (string.Equals(record.Extension, ".fscomment", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(record.FileName, "Comment", StringComparison.OrdinalIgnoreCase));
    }

    // Switches the command buttons to image-only and the welcome label to its
    // short text when the welcome label no longer fits on the command strip.
    // A no-op while the window is minimized.
    private void FitCommandBar()
    {
        // `_fittingCommandBar` makes a nested call return at once while a fit is running, since
        // the layout passes below can raise events that lead back here.
        if (_fittingCommandBar || _commandBar is null || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        _fittingCommandBar = true;
        try
        {
            // The Checked-only toggle is shortened along with the five checked-row actions, so the
            // whole group switches style together.
            var commands = new[]
            {
                _checkedOnlyButton,
                _addCommentButton, _copyCheckedButton, _deleteCheckedButton,
                _exportCheckedButton, _clearCheckedButton,
            };

            // Restore the label's full text before measuring whether it fits.
            if (_welcomeFullText.Length > 0 && _welcomeStatusLabel.Text != _welcomeFullText)
            {
                _welcomeStatusLabel.Text = _welcomeFullText;
            }

            // The fit is retried from the widest layout each time. For example, after the window
            // grows, the labels come back even if they were dropped earlier. `force` makes the
            // layout run even when every button already has this style, so Placement reflects the
            // current width.
            SetCommandLabels(commands, ToolStripItemDisplayStyle.ImageAndText, force: true);
            // The welcome label was pushed off the strip: drop the button labels.
            if (_welcomeStatusLabel.Placement != ToolStripItemPlacement.Main)
            {
                SetCommandLabels(commands, ToolStripItemDisplayStyle.Image, force: true);
            }
            // Still off the strip: fall back to the short welcome text. A text
            // change is not seen by the container, so ask for layout ourselves.
            if (_welcomeStatusLabel.Placement != ToolStripItemPlacement.Main
                && _welcomeShortText.Length > 0)
            {
                _welcomeStatusLabel.Text = _welcomeShortText;
                // Only the shrink to the short text is followed by an explicit layout. The full
                // text set earlier is measured by the `SetCommandLabels` layout that follows it.
                _commandBar.PerformLayout();
            }
        }
        finally
        {
            // Clearing the flag in finally keeps later fits possible even if a layout pass throws.
            _fittingCommandBar = false;
        }
    }

    private void SetCommandLabels(ToolStripButton[] commands, ToolStripItemDisplayStyle style, bool force = false)
    {
        // Without `force`, a call whose buttons already have the requested style returns without
        // suspending or resuming layout.
        if (!force && commands.All(c => c.DisplayStyle == style))
        {
            return;
        }

        // Apply all changes as a single batch so the strip lays out
        // exactly once at the post-transition width.
        _commandBar.SuspendLayout();
        foreach (var command in commands)
        {
            command.DisplayStyle = style;
        }

        _commandBar.ResumeLayout(performLayout: true);
    }

    private static ToolStripButton CreateCommandButton(string text, Image? image, string toolTip, EventHandler clickHandler)
    {
        // Buttons start with image and text; `FitCommandBar` may later drop the text. ImageScaling
        // None keeps the bitmaps at the size they were drawn for the display scale, and Magenta is
        // treated as transparent.
        return new ToolStripButton(text, image, clickHandler)
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ImageTransparentColor = Color.Magenta,
            ToolTipText = toolTip,
            AutoSize = true,
            ImageScaling = ToolStripItemImageScaling.None,
            ImageAlign = ContentAlignment.MiddleCenter,
            TextAlign = ContentAlignment.MiddleCenter,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Padding = new Padding(2, 0, 2, 0),
            Margin = new Padding(1, 0, 1, 0),
        };
    }

    private static Bitmap CreateCommentIcon()
    {
        // Each icon is drawn in 16x16 logical units; `IconGraphics` scales them to the canvas.
        // This one draws a speech bubble: a rectangle with a tail below its left side.
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        g.DrawRectangle(pen, 2, 2, 11, 8);
        g.DrawLine(pen, 5, 10, 4, 13);
        g.DrawLine(pen, 4, 13, 8, 10);
        return bitmap;
    }

    private static Bitmap CreateCopyIcon()
    {
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        // Two offset rectangles, the back one drawn first, make an overlapping-pages copy symbol.
        g.DrawRectangle(pen, 5, 4, 8, 9);
        g.DrawRectangle(pen, 2, 2, 8, 9);

        return bitmap;
    }

    private static Bitmap CreateDeleteIcon()
    {
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        // Lid, handle, bin body and two vertical slats make a waste bin.
        g.DrawLine(pen, 3, 4, 12, 4);
        g.DrawLine(pen, 6, 2, 9, 2);
        g.DrawRectangle(pen, 4, 5, 7, 8);
        g.DrawLine(pen, 7, 7, 7, 11);
        g.DrawLine(pen, 9, 7, 9, 11);
        return bitmap;
    }

    private static Bitmap CreateExportIcon()
    {
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        // A tray with an upward arrow whose shaft starts inside it.
        g.DrawRectangle(pen, 2, 7, 10, 6);
        g.DrawLine(pen, 8, 2, 8, 9);
        g.DrawLine(pen, 5, 5, 8, 2);
        g.DrawLine(pen, 11, 5, 8, 2);
        return bitmap;
    }

    private static Bitmap CreateClearCheckedIcon()
    {
        var bitmap = CreateIconCanvas();
        using var g = IconGraphics(bitmap);
        using var pen = CreateIconPen();
        // A small box, an X beside it and an underline.
        g.DrawRectangle(pen, 2, 2, 5, 5);
        g.DrawLine(pen, 9, 4, 13, 8);
        g.DrawLine(pen, 13, 4, 9, 8);
        g.DrawLine(pen, 3, 11, 13, 11);
        return bitmap;
    }

    // WinForms icons must be rendered larger on HiDpi displays; at 100%
    // scaling the canvas stays 16x16, preserving the crisp classic size.
    private static float SystemDpiScale()
    {
        // A Graphics for the desktop window (handle zero) gives the system DPI. At 144 DPI this
        // returns 1.5; below 96 DPI it is held at 1 so icons never shrink.
        using var desktop = Graphics.FromHwnd(IntPtr.Zero);
        return Math.Max(1f, desktop.DpiX / 96f);
    }

    private static Bitmap CreateIconCanvas()
    {
        // The side is rounded from 16 times IconScale. At 1.25 the canvas is 20 pixels; at 1.5 it
        // is 24.
        var dimension = (int)Math.Round(16f * IconScale);
        var bitmap = new Bitmap(dimension, dimension, PixelFormat.Format32bppArgb);
        bitmap.MakeTransparent();
        return bitmap;
    }

    private static Graphics IconGraphics(Bitmap bitmap)
    {
        // The caller owns and disposes the returned Graphics. The scale transform lets every icon
        // keep its 16-unit coordinates at any scale.
        var g = Graphics.FromImage(bitmap);
        g.ScaleTransform(IconScale, IconScale);
        return g;
    }

    private void RedrawCommandIcons()
    {
        // New bitmaps are built on each call, so the icons take the current Theme.Current.Text pen
        // colour after a theme change. The old ones are disposed once replaced, not before, since
        // laying out the bar can still read them while the new ones go in.
        var old = new[] { _addCommentButton.Image, _copyCheckedButton.Image, _deleteCheckedButton.Image, _exportCheckedButton.Image, _clearCheckedButton.Image, _checkedOnlyButton.Image };
        _addCommentButton.Image = CreateCommentIcon();
        _copyCheckedButton.Image = CreateCopyIcon();
        _deleteCheckedButton.Image = CreateDeleteIcon();
        _exportCheckedButton.Image = CreateExportIcon();
        _clearCheckedButton.Image = CreateClearCheckedIcon();
        _checkedOnlyButton.Image = CreateCheckedOnlyIcon();
        // Buttons that had no image yet give null entries, which are skipped.
        foreach (var image in old) image?.Dispose();
    }

    private static Pen CreateIconPen()
    {
        // The 1.5 width is in logical units, so the transform widens it too: 2.25 pixels at a
        // scale of 1.5. Round caps and joins soften the short strokes.
        return new Pen(Theme.Current.Text, 1.5f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
    }

    private void UpdateCheckedActionState()
    {
        // The label is null until the command strip has been built, and nothing here can be
        // updated before then.
        if (_checkedActionLabel is null)
        {
            return;
        }

        var count = _checkedIds.Count;
        // N0 formats with group separators for the current culture; for example, 1234 shows as
        // "1,234" under an English culture.
        _checkedActionLabel.Text = count switch
        {
            0 => "☐ 0 checked",
            1 => "☑ 1 checked",
            _ => $"☑ {count:N0} checked"
        };

        // Add Comment needs exactly one checked event, matching `GetSingleCheckedRecord`. The
        // other actions work on any non-empty set; the Checked-only toggle is not changed here.
        _addCommentButton.Enabled = count == 1;
        _copyCheckedButton.Enabled = count > 0;
        _deleteCheckedButton.Enabled = count > 0;
        _exportCheckedButton.Enabled = count > 0;
        _clearCheckedButton.Enabled = count > 0;
    }

    private FileEventRecord? GetSingleCheckedRecord(bool showMessage = true)
    {
        // Zero checks and several checks get different messages. With showMessage false, the
        // method returns null silently.
        if (_checkedIds.Count != 1)
        {
            if (showMessage)
            {
                var message = _checkedIds.Count == 0
                    ? "Check one event before adding a comment."
                    : "Comments can be attached to only one event at a time. Leave exactly one event checked.";
                MessageBox.Show(
                    this,
                    message,
                    "Add Comment",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            return null;
        }

        var id = _checkedIds.Single();
        // The record is reloaded from the database by id rather than taken from the page cache, so
        // a row deleted since it was checked gives null instead of stale data.
        var record = DatabaseManager.Instance.GetFileEventsByIds(new[] { id }, withComments: false).FirstOrDefault();
        if (record is null && showMessage)
        {
            MessageBox.Show(
                this,
                "The checked event no longer exists.",
                "Add Comment",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        return record;
    }

    // Context-menu path for Add Comment. The right-click that opens this menu
    // does NOT change the checkbox state, so clear every existing check, check
    // the right-clicked row, and open the comment dialog so the comment always
    // lands on what the user pointed at. The toolbar Add Comment button works
    // on the existing single check instead.
    private void AddCommentFromContextRow()
    {
        var record = GetSelectedRecord();
        if (record is null)
        {
            return;
        }

        _checkedIds.Clear();
        _checkedIds.Add(record.Id);
        // The whole checkbox column is repainted because the Clear above may have unchecked rows
        // anywhere in the view.
        _grid.InvalidateColumn(_selectColumn.Index);
        UpdateStatusBar();
        AddCommentToCheckedEvent();
    }

    private void AddCommentToCheckedEvent()
    {
        var record = GetSingleCheckedRecord();
        if (record is null)
        {
            return;
        }

        // Comments cannot be attached to comments; the user must check the event itself.
        if (IsComment(record))
        {
            MessageBox.Show(
                this,
                "Check the original file or activity event, not an existing comment.",
                "Add Comment",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The id and path are copied before the modal opens so the inserted comment uses the
        // values of the event that was checked.
        var relatedEventId = record.Id;
        var fullPath = record.FullPath; // captured before the dialog opens
        using var dialog = new CommentForm(record, null, null, readOnly: false);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The fields follow the layout that `IsComment` checks for: the title in FileName, the
            // body in Directory, the ".fscomment" extension, the QuaveNex change type and the link
            // to the event. The event's path is kept so `ResolveRelatedEvent` can still describe
            // it if the event is later removed.
            DatabaseManager.Instance.InsertFileEvent(new FileEventRecord
            {
                FileName = dialog.CommentTitle,
                FullPath = fullPath,
                Directory = dialog.CommentText,
                Extension = ".fscomment",
                Author = Environment.UserName,
                RelatedEventId = relatedEventId,
                ChangeType = FileChangeType.QuaveNex,
                DetectedUtc = DateTime.UtcNow
            });

            // After a successful save the event is unchecked. If the insert throws, the check
            // stays and the error is shown.
            _checkedIds.Remove(relatedEventId);
            MarkDirty();
            RefreshIfDirty();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "The comment could not be saved.\n\n" + ex.Message,
                "QuaveNexAI - Comment Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void ViewSelectedComment()
    {
        var comment = GetSelectedRecord();
        // Rows that are not comments are ignored silently; the Edit command below shows a message
        // instead.
        if (!IsComment(comment))
        {
            return;
        }

        // The dialog gets the commented event, or a placeholder for it, with the stored body and
        // title; `IsComment` has ruled out null, which the `!` relies on.
        using var dialog = new CommentForm(ResolveRelatedEvent(comment!), comment!.Directory, comment.FileName, readOnly: true);
        dialog.ShowDialog(this);
    }

    private void EditSelectedComment()
    {
        var comment = GetSelectedRecord();
        if (!IsComment(comment))
        {
            MessageBox.Show(this, "Select a comment row first.", "Edit Comment", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new CommentForm(ResolveRelatedEvent(comment!), comment!.Directory, comment.FileName, readOnly: false);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only the title and body are updated, by the comment's id; the link to the event is
            // unchanged.
            DatabaseManager.Instance.UpdateComment(comment.Id, dialog.CommentTitle, dialog.CommentText);
            MarkDirty();
            RefreshIfDirty();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The comment could not be updated.\n\n" + ex.Message, "QuaveNexAI - Comment Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void DeleteSelectedComment()
    {
        var comment = GetSelectedRecord();
        if (!IsComment(comment))
        {
            return;
        }

        // The confirmation shows at most 160 characters of the body, followed by "..." when it is
        // longer.
        var commentText = comment!.Directory.Length > 160
            ? comment.Directory.Substring(0, 160) + "..."
            : comment.Directory;
        var answer = MessageBox.Show(
            this,
            "Delete this comment?\n\n" + commentText + "\n\nThis action cannot be undone.",
            "Delete Comment",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var deleted = DatabaseManager.Instance.DeleteComment(comment.Id);
            // A count other than one is raised as an exception, so a missing row reaches the same
            // error dialog as a database failure.
            if (deleted != 1)
            {
                throw new InvalidOperationException("The selected comment no longer exists.");
            }

            // The comment's id is removed in case its row was checked, so the checked count does
            // not include a deleted row.
            _checkedIds.Remove(comment.Id);
            MarkDirty();
            RefreshIfDirty();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The comment could not be deleted.\n\n" + ex.Message, "QuaveNexAI - Comment Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private FileEventRecord ResolveRelatedEvent(FileEventRecord comment)
    {
        // The linked event is looked up fresh. If it is gone, or the link is null, a placeholder
        // is built from the comment's own fields.
        if (comment.RelatedEventId != null)
        {
            var related = DatabaseManager.Instance.GetFileEventsByIds(new[] { comment.RelatedEventId.Value }, withComments: false).FirstOrDefault();
            if (related is not null)
            {
                return related;
            }
        }

        // For a stored path such as "docs\notes.txt", the placeholder is named "notes.txt" with
        // directory "docs". An empty or whitespace path gives the "no longer available" name. The
        // id falls back to 0 when there is no link.
        return new FileEventRecord
        {
            Id = comment.RelatedEventId ?? 0,
            FileName = string.IsNullOrWhiteSpace(comment.FullPath) ? "Original event no longer available" : Path.GetFileName(comment.FullPath),
            FullPath = comment.FullPath,
            Directory = Path.GetDirectoryName(comment.FullPath) ?? string.Empty,
            ChangeType = FileChangeType.QuaveNex,
            DetectedUtc = comment.DetectedUtc
        };
    }

    // Open the existing singleton, or create it the first time.
    private void ShowSessions(long? sessionId = null)
    {
        if (_sessionsForm is null || _sessionsForm.IsDisposed)
        {
            // Event handlers are attached only when a new form is created, so reopening the form
            // does not subscribe them twice.
            _sessionsForm = new SessionsForm();
            _sessionsForm.ShowInGridRequested += ShowSessionInGrid;
            _sessionsForm.TurnOnUndoRequested += folder =>
            {
                if (!ServiceMode)
                {
                    // Turning on Undo is refused unless ServiceMode is set.
                    MessageBox.Show(_sessionsForm, "Undo needs the QuaveNexAI Monitor service, which isn't running.",
                        "Turn On Undo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                TurnOnUndo(folder);
            };
            _sessionsForm.StartPosition = FormStartPosition.Manual;

            // Center over this window and keep the dialog on the window's screen.
            var screen = Screen.FromControl(this).WorkingArea;
            var size = _sessionsForm.Size;
            // The dialog is centred on the main window and then clamped to the working area. A
            // window at Left 100 and Width 800 with a 600-wide dialog gives x = 200, unless that
            // would pass the screen's edge.
            _sessionsForm.Location = new Point(
                Math.Max(screen.Left, Math.Min(Left + (Width - size.Width) / 2, screen.Right - size.Width)),
                Math.Max(screen.Top, Math.Min(Top + (Height - size.Height) / 2, screen.Bottom - size.Height)));
        }

        // A minimized or hidden main window is restored before the dialog is shown.
        if (WindowState == FormWindowState.Minimized || !Visible)
        {
            RestoreFromTray();
        }

        _sessionsForm.Show();
        if (_sessionsForm.WindowState == FormWindowState.Minimized)
        {
            _sessionsForm.WindowState = FormWindowState.Normal;
        }

        _sessionsForm.Activate();
        // A session id is selected only when given; with none, the form keeps its current
        // selection.
        if (sessionId is { } id)
        {
            _sessionsForm.SelectSession(id);
        }
    }

    // Narrow the grid to the events of one session, optionally also filtered
    // to the reported file's Location.
    private void ShowSessionInGrid(AgentSessionSummary session, string? filePath)
    {
        // The query below can take a while; the whole apply runs under a wait cursor.
        using var progress = new WaitCursorScope(this);
        // The label names the session's agent on the Agent button, since the filter value itself
        // is a session key.
        _agentFilterSessionLabel = session.Agent + " session";
        _agentFilter = AgentFilter.ForSession(session.Id);
        // Without a file path the column filter is cleared, not left at its previous value.
        _filterColumn = filePath is null ? null : "Location";
        _filterValue = filePath;
        UpdateAgentFilterButton();
        _checkedIds.Clear();
        ShowNewView(false);
        Activate();
    }

    private void SetAgentFilter(string? value)
    {
        // Setting the current value again returns early, so the checks are kept and no reload
        // happens.
        if (_agentFilter == value)
        {
            return;
        }

        _agentFilter = value;
        UpdateAgentFilterButton();
        // Checked rows belong to the previous view.
        _checkedIds.Clear();
        ShowNewView(false);
    }

    private void UpdateAgentFilterButton()
    {
        // The sentinel values "*any agent*" and "*no agent*" get friendly names. Session keys show
        // the stored label, or "one session" when none is set. Any other string is shown as the
        // agent's name, and null shows "All".
        _agentFilterButton!.Text = "Agent: " + (_agentFilter switch
        {
            "*any agent*" => "Any agent",
            "*no agent*" => "No agent",
            string other when AgentFilter.TryGetSession(other, out _) => _agentFilterSessionLabel ?? "one session",
            string other => other,
            _ => "All"
        });

        // Capture the button's regular font the first time we update, after the
        // toolstrip has applied its theme font.
        _agentFilterRegularFont ??= _agentFilterButton.Font;

        // Bold while any filter is active, regular otherwise.
        _agentFilterBoldFont ??= new Font(_agentFilterRegularFont, FontStyle.Bold);
        // Both fonts are created once and reused; each update only switches between them.
        _agentFilterButton.Font = _agentFilter is null ? _agentFilterRegularFont : _agentFilterBoldFont;
    }

    private void OpenFind()
    {
        // Show the Activity view so Find searches the visible event grid.
        ShowActivity();

        if (_findDialog is null || _findDialog.IsDisposed)
        {
            // The dialog is created once and reused, so the FindNextRequested handler is attached
            // only once.
            _findDialog = new FindDialog
            {
                Owner = this
            };
            _findDialog.FindNextRequested += (s, searchText) => FindNext(searchText);
        }

        // It is re-centred on every open, since the main window may have moved since it was last
        // shown.
        _findDialog.CenterOnOwner();
        _findDialog.Show();
        _findDialog.FocusSearchBox();
    }

    private void FindNext(string searchText)
    {
        // Blank search text or an empty view returns without querying.
        if (string.IsNullOrWhiteSpace(searchText) || _totalCount == 0)
        {
            return;
        }

        try
        {
            // With no current cell, -1 is passed as the start row.
            var currentRow = _grid.CurrentCell?.RowIndex ?? -1;

            // The database resolves the next match in the grid's current sort
            // and filters and returns its row index.
            var match = DatabaseManager.Instance.FindNextMatch(
                searchText,
                _sortColumn,
                _sortAscending,
                currentRow,
                _filterColumn,
                _filterValue,
                _agentFilter);

            if (match is null)
            {
                MessageBox.Show(
                    _findDialog,
                    $"No matches found for \"{searchText}\".",
                    "Find",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var index = match.Value.rowIndex;
            // An index outside the grid's current row count is ignored, since the grid may have
            // changed since the query ran.
            if (index < 0 || index >= _grid.RowCount)
            {
                return;
            }

            _grid.ClearSelection();
            _grid.Rows[index].Selected = true;
            // The match becomes the selected row and current cell (column 1), and it is scrolled
            // to the top of the view.
            _grid.CurrentCell = _grid.Rows[index].Cells[1];
            _grid.FirstDisplayedScrollingRowIndex = index;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Find couldn't complete: " + ex.Message,
                "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Inspect the freshly-loaded database total against the event cap and raise
    // the modal alert when the database has hit it. The _formShown flag keeps
    // the alert out of refreshes that happen before the form is displayed.
    private void CheckMaxRowsThreshold()
    {
        if (!_formShown)
        {
            return;
        }

        // A null limit means no cap is set, and it resets the alert just as a total below the cap
        // does.
        var maxRows = DatabaseManager.Instance.GetMaxLogRows();
        if (maxRows is null || _databaseTotalCount < maxRows.Value)
        {
            // Reset so the next time the database crosses the threshold the alert can fire again.
            _maxRowsAlertShown = false;
            return;
        }

        if (_maxRowsAlertShown)
        {
            return;
        }

        // The flag is set before the modal opens, so a check that runs while the alert is still
        // showing returns early instead of opening a second one.
        _maxRowsAlertShown = true;
        var autoTrimEnabled = DatabaseManager.Instance.GetAutoTrimEnabled();
        using var alert = new MaxRowsAlertForm(maxRows.Value, _databaseTotalCount, autoTrimEnabled);
        alert.ShowDialog(this);

        try
        {
            switch (alert.SelectedAction)
            {
                case MaxRowsAlertForm.ResultAction.ExportAndClear:
                    // All events are exported first. The table is cleared only if the export
                    // reports success, so a failed or cancelled export leaves the data in place.
                    var export = DatabaseManager.Instance.GetRecentFileEvents(int.MaxValue);
                    if (ExportRecordsToFolder(export))
                    {
                        DatabaseManager.Instance.DeleteAllFileEvents();
                        _checkedIds.Clear();
                        MarkDirty();
                        RefreshIfDirty();
                    }
                    break;

                case MaxRowsAlertForm.ResultAction.ClearOnly:
                    DatabaseManager.Instance.DeleteAllFileEvents();
                    _checkedIds.Clear();
                    MarkDirty();
                    RefreshIfDirty();
                    break;

                case MaxRowsAlertForm.ResultAction.IncreaseLimit:
                    // The new limit comes from the alert form.
                    DatabaseManager.Instance.SetMaxLogRows(alert.NewLimit);
                    // Allow the alert to re-fire if the larger cap also gets crossed.
                    _maxRowsAlertShown = false;
                    break;

                case MaxRowsAlertForm.ResultAction.SnoozeAndTrim:
                    // Auto-trim is turned on and then applied at once, so the excess rows go now
                    // rather than at some later trim.
                    DatabaseManager.Instance.SetAutoTrimEnabled(true);
                    DatabaseManager.Instance.EnforceMaxLogRows();
                    MarkDirty();
                    RefreshIfDirty();
                    break;

                // Dismiss leaves the flag set, so the alert stays quiet until the total drops
                // below the cap again.
                case MaxRowsAlertForm.ResultAction.Dismiss:
                    // Leave everything as-is.
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failure in any chosen action is shown to the user; database calls that already ran
            // are not rolled back here.
            MessageBox.Show(this, "Couldn't complete that action: " + ex.Message,
                "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
