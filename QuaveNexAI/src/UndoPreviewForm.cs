using System.Drawing;
using System.Windows.Forms;
using QuaveNex.Snapshots;

namespace QuaveNex;

/// <summary>
/// The file list of one snapshot session, with a tick box per file and one Undo
/// button that performs the whole thing: conflicts keep their later version unless
/// their box is ticked, and files the session created go to the Recycle Bin.
/// </summary>
public sealed class UndoPreviewForm : Form
{
	private readonly UndoPlan _plan;
	private readonly BufferedDataGridView _grid;
	private readonly Button _undoButton;
	private readonly Label _choiceLabel;
	private readonly Label _partialWarning;
	private readonly Button _compareButton;
	/// <summary>
	/// When this is null the Compare button is hidden and comparing is never offered.
	/// </summary>
	private readonly Func<string, string, byte[]>? _readCopy;

	private const int TickColumn = 0;

	/// <summary>
	/// Both lists stay empty until Undo is clicked, so a cancelled dialog reports nothing to keep
	/// and nothing to force.
	/// </summary>
	public IReadOnlyList<string> Keep { get; private set; } = [];
	/// <summary>
	/// Holds the paths of conflicts ticked to be undone anyway. Every other item is left to the
	/// plan's own action.
	/// </summary>
	public IReadOnlyList<string> Force { get; private set; } = [];

	public UndoPreviewForm(UndoPlan plan, string sessionDescription, Func<string, string, byte[]>? readCopy = null)
	{
		_plan = plan;
		_readCopy = readCopy;
		Text = "QuaveNexAI - Undo Session";
		Icon = MainForm.LoadEmbeddedIcon();
		Font = SystemFonts.MessageBoxFont!;
		AutoScaleMode = AutoScaleMode.Dpi;
		StartPosition = FormStartPosition.CenterParent;

		ThemeManager.Attach(this);

		ClientSize = new Size(1000, 620);
		MinimumSize = new Size(720, 420);
		Padding = new Padding(16);
		ShowInTaskbar = false;

		// Above the file list: a heading, the session, a one-line summary and, when it
		// applies, a warning that the session may include the user's own edits.
		var heading = new Label
		{
			Text = "Undo this session?",
			Font = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold),
			Dock = DockStyle.Top,
			Height = 28
		};

		var summary = new Label
		{
			Text = sessionDescription,
			Dock = DockStyle.Top,
			Height = 24,
			ForeColor = Theme.Current.TextMuted
		};

		var changes = new Label
		{
			Text = Summarize(plan),
			Dock = DockStyle.Top,
			Height = 26
		};

		var headers = new List<Control> { heading, summary, changes };

		if (plan.MayIncludeYourEdits)
		{
			var divergenceWarning = new Label
			{
				Text = "This session may include your own edits: its agent works inside your editor, so QuaveNexAI can't tell its changes from yours. Check the list, and untick anything you changed yourself.",
				Dock = DockStyle.Top,
				Padding = new Padding(8, 6, 8, 6),
				BackColor = Theme.Current.WarnBack,
				ForeColor = Theme.Current.WarnText
			};
			UiStyle.FitHeightToText(divergenceWarning);
			headers.Add(divergenceWarning);
		}

		_grid = new BufferedDataGridView
		{
			Dock = DockStyle.Fill,
			AllowUserToAddRows = false,
			AllowUserToDeleteRows = false,
			AllowUserToResizeRows = false,
			RowHeadersVisible = false,
			SelectionMode = DataGridViewSelectionMode.FullRowSelect,
			BackgroundColor = SystemColors.Window,
			BorderStyle = BorderStyle.Fixed3D,
			ShowCellToolTips = true
		};

		_grid.Columns.Add(new DataGridViewCheckBoxColumn
		{
			HeaderText = "",
			Width = 32,
			SortMode = DataGridViewColumnSortMode.NotSortable
		});
		_grid.Columns.Add(Column("Action", 130));
		_grid.Columns.Add(Column("File", 220));
		_grid.Columns.Add(Column("In folder", 260, 45));
		_grid.Columns.Add(Column("Why", 340, 55));

		// Only the tick box can be edited: the rest of the grid is static text.
		foreach (DataGridViewColumn column in _grid.Columns)
		{
			// Every other column relies on this index matching the check box column added first.
			column.ReadOnly = column.Index != TickColumn;
		}

		FillRows();

		// Commit a tick the instant it changes, so the Undo button's file count and the
		// partial-undo warning track the boxes.
		_grid.CurrentCellDirtyStateChanged += (_, _) =>
		{
			if (_grid.IsCurrentCellDirty)
			{
				// Without this commit, CellValueChanged fires only when the cell loses focus, so
				// the count would lag one click behind.
				_grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
			}
		};
		_grid.CellValueChanged += (_, e) =>
		{
			if (e.ColumnIndex == TickColumn)
			{
				UpdateChoice();
			}
		};

		_choiceLabel = new Label
		{
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleLeft,
			ForeColor = Theme.Current.TextMuted
		};

		// An agent's changes usually span several files that refer to each other, so
		// undoing part of a session leaves those files disagreeing with everything else:
		// undoing all of it is the safe default.
		_undoButton = UiStyle.CreateButton("Undo", 0, 0, UiStyle.WideButtonWidth);
		_undoButton.AutoSize = true;
		_undoButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		_undoButton.MinimumSize = new Size(UiStyle.WideButtonWidth, UiStyle.ButtonHeight);
		_undoButton.Padding = new Padding(8, 0, 8, 0);
		_undoButton.Click += (_, _) => Confirm();
		ThemeManager.SetPrimary(_undoButton);

		var cancelButton = UiStyle.CreateButton("Cancel", 0, 0, UiStyle.StandardButtonWidth);
		cancelButton.DialogResult = DialogResult.Cancel;
		CancelButton = cancelButton;

		// Compare sits left of the confirmation buttons, set apart by a wider margin.
		_compareButton = UiStyle.CreateButton("Compare...", 0, 0, UiStyle.StandardButtonWidth);
		_compareButton.Click += (_, _) => CompareSelected();
		// It starts disabled and is enabled only when a comparable row is selected.
		_compareButton.Visible = readCopy != null;
		_compareButton.Enabled = false;
		_compareButton.Margin = new Padding(0, 0, 24, 0);
		_grid.SelectionChanged += (_, _) => _compareButton.Enabled = CanCompare(SelectedItem);
		_grid.CellDoubleClick += (_, e) =>
		{
			// The tick column is excluded so that quick clicks on a box toggle it rather than open
			// a comparison.
			if (e.RowIndex >= 0 && e.ColumnIndex != TickColumn && CanCompare(SelectedItem))
			{
				CompareSelected();
			}
		};

		var buttons = new FlowLayoutPanel
		{
			Dock = DockStyle.Right,
			FlowDirection = FlowDirection.LeftToRight,
			AutoSize = true,
			WrapContents = false,
			Padding = new Padding(0, 8, 0, 0)
		};
		buttons.Controls.Add(_compareButton);
		_undoButton.Margin = new Padding(0, 0, 8, 0);
		buttons.Controls.Add(_undoButton);
		buttons.Controls.Add(cancelButton);

		_partialWarning = new Label
		{
			Dock = DockStyle.Bottom,
			Padding = new Padding(8, 6, 8, 6),
			BackColor = Theme.Current.WarnBack,
			ForeColor = Theme.Current.WarnText,
			Visible = false
		};
		UiStyle.FitHeightToText(_partialWarning);

		// The buttons strip is docked right inside the footer; the choice label fills the rest.
		var footer = new Panel
		{
			Dock = DockStyle.Bottom,
			Height = 48
		};

		footer.Controls.Add(_choiceLabel);
		footer.Controls.Add(buttons);

		Controls.Add(_grid);
		Controls.Add(_partialWarning);
		Controls.Add(footer);
		// Top-docked controls: a top dock puts the LAST-ADDED nearest the top of the form, so
		// they are added in reverse, which leaves the heading at the top.
		foreach (var header in headers.AsEnumerable().Reverse())
		{
			Controls.Add(header);
		}

		// Sets the initial button text, count and warning from the default ticks.
		UpdateChoice();

		// WinForms selects the grid's first cell as soon as it gains focus, which draws it
		// with a focus rectangle. No cell should look active when the window opens, so drop
		// the selection and the current cell once the form is up.
		Shown += (_, _) =>
		{
			_grid.ClearSelection();
			// Clearing the current cell as well keeps the grid from drawing a focus rectangle on
			// the first cell.
			_grid.CurrentCell = null;
		};
	}

	private void FillRows()
	{
		// Files in folders the snapshots skip are often many. One row per file would bury
		// the files that matter, so each skipped folder collapses into one group row.
		var skippedGroups = _plan.Items
			.Where(i => i.Action == UndoAction.NotCovered && i.SkippedFolder is not null)
			.GroupBy(i => i.SkippedFolder!, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(
				g => g.Key,
				g => new SkippedFolderGroup(
					g.Key,
					[.. g.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase)]),
				StringComparer.OrdinalIgnoreCase);

		foreach (var entry in _plan.Items
			.Where(i => !(i.Action == UndoAction.NotCovered && i.SkippedFolder is not null))
			// A file made and gone again within the session has nothing to restore:
			// the summary counts them apart from the files that really changed.
			.Where(i => !IsTemporary(i))
			.Select(i => (Rank: Rank(i), Path: i.Path, Item: (object)i))
			.Concat(skippedGroups.Values.Select(g => (Rank: 3, Path: g.Folder, Item: (object)g)))
			.OrderBy(e => e.Rank)
			.ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
		{
			if (entry.Item is SkippedFolderGroup group)
			{
				AddGroupRow(group);
			}
			else
			{
				// Passing the current row count appends the row, because Insert at Count adds at
				// the end.
				AddItemRow((UndoPlanItem)entry.Item, _grid.Rows.Count, indent: false);
			}
		}

		_grid.CellClick += (_, e) =>
		{
			// A click anywhere on a group row toggles it, including its empty tick cell.
			if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is SkippedFolderGroup group)
			{
				Toggle(group, e.RowIndex);
			}
		};
	}

	private void AddItemRow(UndoPlanItem item, int index, bool indent)
	{
		// Changes start ticked and conflicts start unticked. The first value is replaced below on
		// rows that have no box.
		_grid.Rows.Insert(index,
		[
			item.IsChange,
			Describe(item.Action),
			(indent ? "      " : "") + Path.GetFileName(item.Path),
			Path.GetDirectoryName(item.Path) ?? "",
			item.Detail
		]);

		var row = _grid.Rows[index];
		row.Tag = item;
		row.Cells[4].ToolTipText = item.Detail;
		row.Cells[2].ToolTipText = item.Path;

		// Rows without a check box cell are skipped by Choices and Confirm, so they never add to
		// Keep or Force.
		if (!item.IsChange && item.Action != UndoAction.Conflict)
		{
			// Nothing to decide on these rows: the tick box is replaced by an empty, locked cell.
			row.Cells[0] = new DataGridViewTextBoxCell { Value = "" };
			row.Cells[0].ReadOnly = true;
			row.DefaultCellStyle.ForeColor = Theme.Current.TextMuted;
		}
		else if (item.Action == UndoAction.Conflict)
		{
			// Unticked by default: undoing a conflict overwrites a later change, so it has
			// to be a decision rather than something a session-wide undo does unseen.
			row.Cells[0].Value = false;
			row.Cells[0].ToolTipText = "Tick to undo it anyway, overwriting the later change.";
			row.Cells[1].Style.ForeColor = Theme.Current.Caution;
		}
	}

	private void AddGroupRow(SkippedFolderGroup group)
	{
		var name = Path.GetFileName(group.Folder);
		// For example, 1200 files reads as "1,200 files" under the current culture's N0 format.
		var count = group.Items.Count == 1 ? "1 file" : $"{group.Items.Count:N0} files";
		var reason = "Snapshots skip " + name + " folders, so undo leaves these files as they are.";

		var index = _grid.Rows.Add(null, Describe(UndoAction.NotCovered), $"{Arrow(group)} {name}  ({count})", Path.GetDirectoryName(group.Folder) ?? "", reason);
		var row = _grid.Rows[index];
		row.Tag = group;
		row.Cells[0] = new DataGridViewTextBoxCell { Value = "" };
		row.Cells[0].ReadOnly = true;
		row.DefaultCellStyle.ForeColor = Theme.Current.TextMuted;
		row.Cells[2].ToolTipText = group.Folder + "\nClick to show or hide its " + count + ".";
		row.Cells[4].ToolTipText = reason;
	}

	private void Toggle(SkippedFolderGroup group, int rowIndex)
	{
		group.Expanded = !group.Expanded;
		var row = _grid.Rows[rowIndex];
		var text = (string)row.Cells[2].Value!;
		// This relies on the arrow being the first character and a single UTF-16 unit. The text
		// after it, the name and count, is kept.
		row.Cells[2].Value = Arrow(group) + text[1..];

		if (group.Expanded)
		{
			for (var i = 0; i < group.Items.Count; i++)
			{
				// Child rows go directly under the group row, in the order the group already
				// holds.
				AddItemRow(group.Items[i], rowIndex + 1 + i, indent: true);
			}
		}
		else
		{
			for (var i = 0; i < group.Items.Count; i++)
			{
				// Removing at the same index each time drops the child rows one by one. This works
				// only while they sit directly under the group row and the group row is still at
				// rowIndex.
				_grid.Rows.RemoveAt(rowIndex + 1);
			}
		}
	}

	private static string Arrow(SkippedFolderGroup group) => group.Expanded ? "▾" : "▸";

	private void UpdateChoice()
	{
		var (tickedChanges, forceCount, unchanged) = Choices();
		var undone = tickedChanges + forceCount;
		// The staying count is the unticked changes, plus conflicts not forced, plus drifted
		// files. For example, 2 unticked, 3 conflicts with 1 forced, and 1 drifted gives 2 + 3 - 1
		// + 1 = 5.
		var staying = unchanged + _plan.Count(UndoAction.Conflict) - forceCount + _plan.Count(UndoAction.CantRestore);

		// A partial undo is legitimate, but it leaves some of the session's changes in
		// place, so it gets a standing warning instead of surprising whoever ticked files
		// by hand.
		_partialWarning.Visible = undone > 0 && staying > 0;
		_partialWarning.Text = PartialWarning(staying, undone);

		// With nothing ticked there is nothing for Confirm to do, so the button is disabled.
		_undoButton.Enabled = undone > 0;
		_undoButton.Text = undone == 1 ? "Undo 1 Change" : string.Format("Undo {0:N0} Changes", undone);
		_choiceLabel.Text = undone == 0
			? "Nothing to undo: nothing is ticked."
			: "Files the session created go to the Recycle Bin. You can undo this undo afterwards." +
				(unchanged > 0 ? string.Format(" {0:N0} unticked keep the agent's version.", unchanged) : "") +
				(forceCount > 0 ? string.Format(" {0:N0} conflict(s) undone anyway.", forceCount) : "");
	}

	/// <summary>
	/// Counts the ticks over the whole grid: ticked changes, conflicts ticked to be
	/// undone anyway, and changes left unticked.
	/// </summary>
	private (int Undone, int Forced, int NotTicked) Choices()
	{
		var undone = 0; var forced = 0; var notTicked = 0;

		foreach (DataGridViewRow row in _grid.Rows)
		{
			// Group rows are skipped here, and so are item rows whose box was replaced by a text
			// cell.
			if (row.Tag is not UndoPlanItem item || row.Cells[0] is not DataGridViewCheckBoxCell box)
			{
				continue;
			}

			// A box that has never been set holds null and counts as unticked.
			var ticked = box.Value is bool b && b;

			if (item.IsChange)
			{
				if (ticked)
				{
					undone++;
				}
				else
				{
					notTicked++;
				}
			}
			else if (item.Action == UndoAction.Conflict && ticked)
			{
				forced++;
			}
		}
		return (undone, forced, notTicked);
	}

	private void Confirm()
	{
		// Ends a cell edit still in progress, which would otherwise discard the last tick.
		_grid.EndEdit();

		// Keep holds changes the user unticked. Force holds conflicts ticked to overwrite.
		// Everything else follows the plan.
		List<string> keep = [], force = [];

		foreach (DataGridViewRow row in _grid.Rows)
		{
			// Collapsed groups have no item rows in the grid, so their files are in neither list.
			if (row.Tag is not UndoPlanItem item || row.Cells[0] is not DataGridViewCheckBoxCell box)
			{
				continue;
			}

			var ticked = box.Value is bool b && b;

			if (item.IsChange && !ticked)
			{
				keep.Add(item.Path);
			}
			else if (item.Action == UndoAction.Conflict && ticked)
			{
				force.Add(item.Path);
			}
		}

		Keep = keep;
		Force = force;
		DialogResult = DialogResult.OK;
	}

	private UndoPlanItem? SelectedItem => _grid.CurrentRow?.Tag as UndoPlanItem;

	private bool CanCompare(UndoPlanItem? item) =>
		_readCopy is not null && item is not null &&
		// A stored copy that undo puts back, or a file the session created that still exists.
		(item.RestoreHash is not null || (item.Action == UndoAction.Remove && File.Exists(item.Path)));

	private void CompareSelected()
	{
		var item = SelectedItem;
		if (item is null || _readCopy is null)
		{
			return;
		}

		UseWaitCursor = true;
		CompareSide before, now;
		// The sides are built inside try so the wait cursor is always restored. An exception from
		// reading still propagates and no window opens.
		try
		{
			// Without a stored copy, the file is one the session created, so the left side gets
			// only an explanatory note.
			before = item.RestoreHash is { } hash
				? CompareSide.FromStoredCopy("What undo puts back", item.Path, hash, _readCopy)
				: new CompareSide("What undo puts back", "", "The session created this file: undo sends it to the Recycle Bin.");
			now = CompareSide.FromDisk("The file now", item.Path);
		}
		finally
		{
			UseWaitCursor = false;
		}
		using var window = new CompareForm(item.Path, before, [now]);
		window.ShowDialog(this);
	}

	internal static string PartialWarning(int staying, int undone) =>
		$"Only part of the session is undone: {staying:N0} file(s) keep the agent's version, {undone:N0} go back. " +
		"An agent's changes often depend on each other, so check that the project still builds and works afterwards.";

	internal static string Describe(UndoAction action) => action switch
	{
		UndoAction.Revert => "Revert",
		UndoAction.Restore => "Restore",
		UndoAction.Remove => "Remove",
		UndoAction.Move => "Move back",
		UndoAction.RemoveFolder => "Remove folder",
		UndoAction.Conflict => "Conflict",
		UndoAction.CantRestore => "Can't restore",
		UndoAction.NotCovered => "Not covered",
		UndoAction.AlreadyAsBefore => "Already as before",
		_ => action.ToString()
	};

	// What the plan will do, counted per action. Files in skipped folders and temporary
	// files are counted apart from the rest of their action.
	private static string Summarize(UndoPlan plan)
	{
		var parts = new List<string>();
		Add(plan.Count(UndoAction.Revert), "to revert");
		Add(plan.Count(UndoAction.Restore), "to restore");
		Add(plan.Count(UndoAction.Move), "to move back");
		Add(plan.Count(UndoAction.Remove), "to remove");
		Add(plan.Count(UndoAction.RemoveFolder), "folder(s) to remove");
		Add(plan.Count(UndoAction.Conflict), "conflict(s)");
		Add(plan.Count(UndoAction.CantRestore), "can't be restored");
		// Uncovered files in skipped folders are reported separately and subtracted from the
		// general uncovered count, so none is counted twice.
		var uncovered = plan.Items.Count(i => i.Action == UndoAction.NotCovered && i.SkippedFolder is not null);
		Add(plan.Count(UndoAction.NotCovered) - uncovered, "not covered by snapshots");
		Add(uncovered, "in skipped folders");
		var temporary = plan.Items.Count(IsTemporary);
		// Temporary files are a subset of Unchanged, so they are subtracted here to avoid double
		// counting.
		Add(plan.Count(UndoAction.AlreadyAsBefore) - temporary, "already as before");
		Add(temporary, temporary == 1 ? "temporary file (made and gone again)" : "temporary files (made and gone again)");

		// The summary lists only non-zero counts, so an empty plan gets its own message.
		return parts.Count > 0 ? string.Join(" · ", parts) : "Nothing in this session can be undone.";

		void Add(int count, string what)
		{
			if (count > 0)
			{
				parts.Add($"{count:N0} {what}");
			}
		}
	}

	// A file that was absent before the session and is absent again after it: created and
	// removed within the session, so there is nothing to do.
	private static bool IsTemporary(UndoPlanItem item) => item.Action == UndoAction.AlreadyAsBefore && item.Expected == "absent";

	private static DataGridViewTextBoxColumn Column(string header, int width, float fill = 0f)
	{
		var column = new DataGridViewTextBoxColumn
		{
			HeaderText = header,
			Width = width,
			SortMode = DataGridViewColumnSortMode.NotSortable
		};

		// Columns without a fill weight keep their fixed width. Fill columns share the spare width
		// in proportion 45:55 and never shrink below 120.
		if (fill > 0f)
		{
			column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			column.FillWeight = fill;
			column.MinimumWidth = 120;
		}

		return column;
	}

	private sealed record SkippedFolderGroup(string Folder, IReadOnlyList<UndoPlanItem> Items)
	{
		/// <summary>
		/// Expanded is the only mutable state. It decides the arrow and whether child rows are
		/// present below the group row.
		/// </summary>
		public bool Expanded { get; set; }
	}

	// Changes to undo come first, then the rows undo cannot simply reverse.
	internal static int Rank(UndoPlanItem i) => i switch
	{
		{ IsChange: true } => 0,
		{ Action: UndoAction.Conflict } => 1,
		{ Action: UndoAction.CantRestore } => 2,
		{ Action: UndoAction.NotCovered } => 3,
		_ => 4,
	};
}
