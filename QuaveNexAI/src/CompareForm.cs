/*
 * Shows a side-by-side, line-by-line comparison of one left text against one of several right
 * texts, picked with radio buttons when there is more than one. ShowRight runs TextDiff.Compare
 * and TextDiff.Fold, then stores the result in _result and the displayed rows in _shown. The grid
 * runs in virtual mode and holds no values. PaintCell draws every cell from _shown by row index.
 * Unfold and GoToChange both edit or read _shown, so it must stay in step with _grid.RowCount.
 * Copying and saving act only on the left text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuaveNex.Compare;
using QuaveNex.Data;

namespace QuaveNex;
public sealed class CompareForm : Form
{
	/// <summary>
	/// Single-line drawing with an ellipsis when text is too long. NoPrefix makes an ampersand in
	/// the file show as itself.
	/// </summary>
	const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.ExpandTabs | TextFormatFlags.NoPadding;

	/// <summary>
	/// The colours are read from Theme.Current on each access, so painting uses whatever theme is
	/// current at that moment.
	/// </summary>
	static Color RemovedBack => Theme.Current.RemovedBack;        // the line went away on the right
	static Color RemovedMark => Theme.Current.RemovedMark;
	static Color AddedBack => Theme.Current.AddedBack;        // the line came from the right
	static Color AddedMark => Theme.Current.AddedMark;
	static Color ChangedBack => Theme.Current.ChangedBack;        // the line is there on both sides, but different
	static Color MissingBack => Theme.Current.MissingBack;        // one side has no line here
	static Color FoldBack => Theme.Current.FoldBack;

	readonly CompareSide _left;
	readonly IReadOnlyList<CompareSide> _rights;
	readonly BufferedDataGridView _grid;
	readonly Label _summary, _note;
	readonly Button _previous, _next, _copyLeft, _saveLeft;
	readonly Font _code;
	/// <summary>
	/// Null when either side has no text; GoToChange then does nothing.
	/// </summary>
	DiffResult? _result;
	/// <summary>
	/// One entry per grid row. A null Row marks a folded run of unchanged lines, whose Index and
	/// Count point into _result.Rows.
	/// </summary>
	List<FoldedRow> _shown = [];

	public CompareForm(string path, CompareSide left, IReadOnlyList<CompareSide> rights)
	{
		_left = left;
		_rights = rights;
		// A failure to record the count is swallowed so it cannot stop the form from opening.
		try { DatabaseManager.Instance.CountCompareOpened(); } catch { }
		Text = "QuaveNexAI - Compare: " + Path.GetFileName(path);
		Icon = MainForm.LoadEmbeddedIcon();
		Font = SystemFonts.MessageBoxFont;
		AutoScaleMode = AutoScaleMode.Dpi;
		StartPosition = FormStartPosition.CenterParent;
		ThemeManager.Attach(this);
		ClientSize = new Size(1180, 720);
		MinimumSize = new Size(760, 420);
		Padding = new Padding(16);
		ShowInTaskbar = false;
		KeyPreview = true;
		// A monospaced font at the form's size, used for code and line numbers; it is disposed
		// when the form closes.
		_code = new Font("Consolas", Font.Size);

		// the header: the left file's path, and which changes this is
		var title = new Label { Text = path, Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Current.TextMuted, AutoEllipsis = true };
		_summary = new() { Dock = DockStyle.Top, Height = 24 };
		_note = new() { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 8, 6), BackColor = Theme.Current.WarnBack, ForeColor = Theme.Current.WarnText, Visible = false };

		// the right-hand side, chosen by radio buttons when there is more than one of them
		var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
		if (rights.Count > 1)
		{
			bar.Controls.Add(new Label { Text = "Right side:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
			for (int i = 0; i < rights.Count; i++)
			{
				// A for-loop variable is shared across iterations, so each handler captures its
				// own copy; otherwise every button would see rights.Count.
				int index = i;
				var option = new RadioButton { Text = rights[i].Label, AutoSize = true, Checked = i == 0, Margin = new Padding(0, 6, 14, 0) };
				// CheckedChanged fires on both the button losing the check and the one gaining it,
				// so only the newly checked one switches sides.
				option.CheckedChanged += (_, _) => { if (option.Checked) ShowRight(index); };
				bar.Controls.Add(option);
			}
		}
		_previous = UiStyle.CreateButton("Previous Change", 0, 0, UiStyle.WideButtonWidth);
		_previous.Click += (_, _) => GoToChange(false);
		_next = UiStyle.CreateButton("Next Change", 0, 0, UiStyle.WideButtonWidth);
		_next.Click += (_, _) => GoToChange(true);
		// The wider left margin only separates the buttons from the radio buttons.
		_previous.Margin = new Padding(rights.Count > 1 ? 24 : 0, 0, 8, 0);
		_next.Margin = new Padding(0, 0, 8, 0);
		bar.Controls.Add(_previous); bar.Controls.Add(_next);

		_grid = new BufferedDataGridView
		{
			Dock = DockStyle.Fill, VirtualMode = true, ReadOnly = true, AllowUserToAddRows = false,
			AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
			SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
			BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle,
			CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
			ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
			ShowCellToolTips = false,
		};
		_grid.RowTemplate.Height = _code.Height + 4;
		// Columns 0 and 2 hold line numbers and columns 1 and 3 hold text; PaintCell and ShowRight
		// depend on these indexes.
		_grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", Width = 56, SortMode = DataGridViewColumnSortMode.NotSortable });
		_grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = left.Label, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
		_grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", Width = 56, SortMode = DataGridViewColumnSortMode.NotSortable });
		_grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = rights[0].Label, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
		_grid.DefaultCellStyle.SelectionBackColor = Theme.Current.AccentSoft;
		_grid.DefaultCellStyle.SelectionForeColor = Theme.Current.Text;
		// Cells get an empty value because PaintCell draws all content straight from _shown.
		_grid.CellValueNeeded += (_, e) => e.Value = "";
		_grid.CellPainting += PaintCell;
		// RowIndex is -1 for the header, hence the range check; only folded rows react to a click.
		_grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < _shown.Count && _shown[e.RowIndex].Row is null) Unfold(e.RowIndex); };

		// what can be done, kept apart from what is there now
		_copyLeft = UiStyle.CreateButton("Copy Left", 0, 0, UiStyle.StandardButtonWidth);
		_copyLeft.Click += (_, _) => CopyLeft();
		_saveLeft = UiStyle.CreateButton("Save Left As...", 0, 0, UiStyle.WideButtonWidth);
		_saveLeft.Click += (_, _) => SaveLeft(path);
		var close = UiStyle.CreateButton("Close", 0, 0, UiStyle.StandardButtonWidth);
		close.DialogResult = DialogResult.Cancel;
		CancelButton = close;
		var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(0, 8, 0, 0) };
		// With right-to-left flow, Close ends up rightmost and the tip, added last, sits leftmost.
		foreach (Button b in new[] { close, _saveLeft, _copyLeft })
		{
			b.Margin = new Padding(8, 0, 0, 0);
			footer.Controls.Add(b);
		}
		var tip = new Label { Text = "F8 next change · Shift+F8 previous · click a folded line to open it", AutoSize = true, ForeColor = Theme.Current.TextMuted, Margin = new Padding(0, 8, 24, 0) };
		footer.Controls.Add(tip);

		// Docking handles later-added controls first, so the title lands at the very top, then
		// summary, note and bar below it, the footer at the bottom, and the grid fills what is
		// left.
		Controls.Add(_grid);
		Controls.Add(footer);
		Controls.Add(bar);
		Controls.Add(_note);
		Controls.Add(_summary);
		Controls.Add(title);
		// KeyPreview lets the form see F8 before the grid does; holding Shift searches backward.
		KeyDown += (_, e) => { if (e.KeyCode == Keys.F8) { GoToChange(!e.Shift); e.Handled = true; } };
		// ShowRight skips the jump while no handle exists, so the first jump happens here once the
		// form is on screen.
		Shown += (_, _) => GoToChange(true, fromTop: true);
		FormClosed += (_, _) => _code.Dispose();
		// Index 0 matches the radio button that starts checked.
		ShowRight(0);
	}
	void ShowRight(int index)
	{
		var right = _rights[index];
		_grid.Columns[3].HeaderText = right.Label;
		// Copy and save are enabled only for non-empty left text, which makes the null-forgiving
		// uses in CopyLeft and SaveLeft hold.
		bool anything = _left.Text is { Length: > 0 };
		_saveLeft.Enabled = _copyLeft.Enabled = anything;
		// a side without text can't be compared line by line
		if (_left.Text is null || right.Text is null)
		{
			_result = null; _shown = []; _grid.RowCount = 0;
			_summary.Text = "These can't be compared line by line.";
			// For example, a null left text with note "x" against a right side that has text gives
			// "Left: x". OfType drops the null for the side that has text.
			ShowNote(_left.Text is null && right.Text is null && _left.Note == right.Note
				? "Neither side: " + _left.Note
				: string.Join("  ", new[] { _left.Text is null ? "Left: " + _left.Note : null, right.Text is null ? "Right: " + right.Note : null }.OfType<string>()));
			_next.Enabled = _previous.Enabled = false;
			return;
		}
		_result = TextDiff.Compare(_left.Text, right.Text);
		_shown = TextDiff.Fold(_result).ToList();
		// Dropping to zero first discards the previous comparison's rows, selection and scroll
		// position even when the new count is the same.
		_grid.RowCount = 0; _grid.RowCount = _shown.Count;
		// There are three cases: identical texts; texts that differ but have no changed line; and
		// counts, e.g. 1 changed, 2 added, 0 removed in 2 places gives "1 line changed · 2 lines
		// added · 0 lines removed, in 2 places".
		_summary.Text = _result.Identical
			? "The same on both sides."
			: _result.ChangeStarts.Count == 0
				? "The lines are the same on both sides."
				: $"{Count(_result.Changed, "changed")} · {Count(_result.Added, "added")} · {Count(_result.Removed, "removed")}, " +
					$"in {_result.ChangeStarts.Count:N0} place{(_result.ChangeStarts.Count == 1 ? "" : "s")}";
		// Null notes are dropped; if none remain, the empty string hides the note bar.
		ShowNote(string.Join("  ", new[] { _left.Note, right.Note, _result.LineEndingsNote, _result.FinalNewlineNote }.OfType<string>()));
		_next.Enabled = _previous.Enabled = _result.ChangeStarts.Count > 0;
		if (IsHandleCreated) GoToChange(true, fromTop: true);
	}
	/// <summary>
	/// Count(1, "added") gives "1 line added"; Count(1200, "added") gives "1,200 lines added" where
	/// the culture groups with commas.
	/// </summary>
	static string Count(int count, string what) => $"{count:N0} line{(count == 1 ? "" : "s")} {what}";
	void ShowNote(string text)
	{
		_note.Text = text;
		_note.Visible = text.Length > 0;
	}
	/// <summary>
	/// Replaces one folded entry with an entry for each hidden row. For example, a fold with Index
	/// 40 and Count 25 at shown position 10 becomes positions 10 to 34 for rows 40 to 64. Later
	/// positions shift by Count - 1; GoToChange recomputes positions on each call, so it copes with
	/// the shift.
	/// </summary>
	void Unfold(int shownIndex)
	{
		var fold = _shown[shownIndex];
		var rows = _result!.Rows;
		_shown.RemoveAt(shownIndex);
		_shown.InsertRange(shownIndex, Enumerable.Range(fold.Index, fold.Count).Select(i => new FoldedRow(i, rows[i])));
		_grid.RowCount = _shown.Count;
		_grid.Invalidate();
	}
	/// <summary>
	/// Each change start is mapped to its position in _shown; starts hidden inside a folded run are
	/// not found and are skipped. With fromTop, current is -1, so the first visible change is
	/// chosen. When no change lies in the requested direction, the default -1 leads to a beep. The
	/// target is scrolled to about a third of the way down: with 30 visible rows and target 100,
	/// row 90 becomes the first shown.
	/// </summary>
	void GoToChange(bool forward, bool fromTop = false)
	{
		if (_result is not { ChangeStarts.Count: > 0 }) return;
		int current = fromTop ? -1 : _grid.CurrentCell?.RowIndex ?? -1;
		var rows = _result.ChangeStarts.Select(start => _shown.FindIndex(f => f.Row != null && f.Index == start)).Where(i => i >= 0).ToList();
		int target = forward ? rows.FirstOrDefault(i => i > current, -1) : rows.LastOrDefault(i => i < current, -1);
		if (target < 0) { System.Media.SystemSounds.Beep.Play(); return; }
		_grid.CurrentCell = _grid.Rows[target].Cells[1];
		int visible = Math.Max(1, _grid.DisplayedRowCount(false));
		_grid.FirstDisplayedScrollingRowIndex = Math.Max(0, Math.Min(target - visible / 3, _shown.Count - 1));
	}
	void PaintCell(object? sender, DataGridViewCellPaintingEventArgs e)
	{
		if (e.RowIndex < 0 || e.RowIndex >= _shown.Count || e.Graphics is null) return;
		// Setting Handled stops the grid's own painting, so this method draws the whole cell.
		e.Handled = true;
		var bounds = e.CellBounds;
		var fold = _shown[e.RowIndex];
		bool current = e.State.HasFlag(DataGridViewElementStates.Selected);
		bool numbers = e.ColumnIndex is 0 or 2, leftSide = e.ColumnIndex < 2;
		var diff = fold.Row;
		if (diff is null)
		{
			// Folded rows get a shaded band, with the summary text only in the two text columns.
			using (var shade = new SolidBrush(FoldBack)) e.Graphics.FillRectangle(shade, bounds);
			if (e.ColumnIndex is 1 or 3)
				TextRenderer.DrawText(e.Graphics, $"··· {fold.Count:N0} unchanged lines (click to show) ···", Font, Inset(bounds), Theme.Current.TextMuted, TextFlags);
			return;
		}
		string? text = leftSide ? diff.LeftText : diff.RightText;
		int? lineNumber = leftSide ? diff.LeftNumber : diff.RightNumber;
		// A side with no line at this place gets MissingBack whatever the row's kind.
		var back = text is null ? MissingBack : diff.Kind switch
		{
			DiffKind.Removed => RemovedBack,
			DiffKind.Added => AddedBack,
			DiffKind.Changed => ChangedBack,
			_ => Theme.Current.Surface,
		};
		using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, bounds);
		// The selected row is marked with lines along its top and bottom edges rather than a
		// selection fill.
		if (current)
			using (var pen = new Pen(Theme.Current.Accent))
			{
				e.Graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
				e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
			}
		if (numbers)
		{
			if (lineNumber is int number)
				TextRenderer.DrawText(e.Graphics, number.ToString("N0"), _code, Inset(bounds, 6), Theme.Current.TextMuted, TextFlags | TextFormatFlags.Right);
			return;
		}
		if (text is null) return;                                   // the file has no line at this place
		var textBounds = Inset(bounds);
		if (diff.Kind == DiffKind.Changed)
		{
			// For changed lines, the differing span is found by measuring prefixes: with start 4
			// and length 3, x is the width of text[..4] and the width is width(text[..7]) minus x.
			// The width is at least 2 px and is clipped to the text bounds.
			var (spanStart, spanLength) = leftSide ? (diff.LeftSpanStart, diff.LeftSpanLength) : (diff.RightSpanStart, diff.RightSpanLength);
			if (spanLength > 0)
			{
				int xStart = Measure(e.Graphics, text[..spanStart]), width = Math.Max(2, Measure(e.Graphics, text[..(spanStart + spanLength)]) - xStart);
				using var brush = new SolidBrush(leftSide ? RemovedMark : AddedMark);
				e.Graphics.FillRectangle(brush, textBounds.X + xStart, bounds.Y + 1, Math.Min(width, Math.Max(0, textBounds.Right - textBounds.X - xStart)), bounds.Height - 2);
			}
		}
		else if (diff.Kind is DiffKind.Removed or DiffKind.Added)
		{
			// a stripe down the edge
			using (var brush = new SolidBrush(diff.Kind == DiffKind.Removed ? RemovedMark : AddedMark))
				e.Graphics.FillRectangle(brush, bounds.X, bounds.Y, 3, bounds.Height);
		}
		TextRenderer.DrawText(e.Graphics, text, _code, textBounds, Theme.Current.Text, TextFlags);
	}
	/// <summary>
	/// Measures at unlimited size without the ellipsis, using the same font and flags as drawing,
	/// so the width matches what DrawText renders.
	/// </summary>
	int Measure(Graphics graphics, string text) => text.Length == 0 ? 0 : TextRenderer.MeasureText(graphics, text, _code, new Size(int.MaxValue, int.MaxValue), (TextFlags & ~TextFormatFlags.EndEllipsis) | TextFormatFlags.NoPadding).Width;
	/// <summary>
	/// Adds 6 px on the left and by default 2 on the right; line numbers use 6 on the right. The
	/// width never goes below zero.
	/// </summary>
	static Rectangle Inset(Rectangle bounds, int right = 2) => new(bounds.X + 6, bounds.Y, Math.Max(0, bounds.Width - 6 - right), bounds.Height);
	void CopyLeft()
	{
		// Clipboard errors are shown to the user rather than thrown.
		try { Clipboard.SetText(_left.Text!); }
		catch (Exception ex) { MessageBox.Show(this, "Couldn't copy to the clipboard: " + ex.Message, "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
	}
	void SaveLeft(string path)
	{
		// A path like "notes.txt" suggests "notes (before).txt"; the starting folder is used only
		// if it still exists.
		using var dialog = new SaveFileDialog
		{
			Title = "Save the left side as",
			FileName = Path.GetFileNameWithoutExtension(path) + " (before)" + Path.GetExtension(path),
			InitialDirectory = Path.GetDirectoryName(path) is string folder && Directory.Exists(folder) ? folder : null,
			OverwritePrompt = true,
		};
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		// Only I/O and access errors are reported here; other exceptions propagate.
		try { File.WriteAllText(dialog.FileName, _left.Text!); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ MessageBox.Show(this, "Couldn't save it: " + ex.Message, "QuaveNexAI - Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
	}
}
