/*
 * Shows the recorded history of one file in a grid, newest first, and lets the user compare, save
 * or restore any saved copy. Once the form is shown, Reload reads up to 500 history entries and
 * the file's current state on a pool thread, then returns to the UI thread to fill the grid, with
 * each row's Tag holding its entry. UpdateCommands enables the buttons from the selected row, the
 * _busy flag and _currentState. Copy contents are read through a ServiceClient, a restore runs
 * through UndoRunner and can be reversed from its result dialog, and the restore path ends with
 * another Reload in its finally block.
 */
using System.Globalization;
using System.IO;
using QuaveNex.Data;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Snapshots;

namespace QuaveNex;

/// <summary>
/// Everything there is to know about one file, oldest version at the bottom,
/// newest at the top. The saved copies come from the service, and restoring
/// one goes through the undo runner, so the restore itself can be undone.
/// </summary>
internal sealed class FileHistoryForm : Form
{
    /// <summary>
    /// Index of the "Agent" column, the fourth one added in the constructor; PaintAgent depends on
    /// that column order staying the same.
    /// </summary>
    private const int AgentColumn = 3;
    private readonly string _path;
    private readonly Label _summary;
    private readonly BufferedDataGridView _grid;
    private readonly Button _compareNowButton;
    private readonly Button _comparePreviousButton;
    private readonly Button _restoreButton;
    private readonly Button _saveButton;

    private List<FileHistoryEntry> _entries = new();
    /// <summary>
    /// Set only by Reload. It is compared with "sha256:" plus a version hash to find the saved copy
    /// that matches the file on disk.
    /// </summary>
    private string? _currentState;   // the file as it is now
    /// <summary>
    /// True while a restore is running. UpdateCommands then disables the compare, save and restore
    /// buttons, and RestoreAsync refuses to start a second restore.
    /// </summary>
    private bool _busy;

    public FileHistoryForm(string path)
    {
        _path = path;
        UiStyle.ApplyDialogDefaults(this);
        Text = $"File History - {Path.GetFileName(path)}";
        Icon = MainForm.LoadEmbeddedIcon();
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(700, 400);
        Padding = new Padding(18, 14, 18, 14);

        var title = new Label
        {
            Text = Path.GetFileName(path),
            Dock = DockStyle.Top,
            Height = 32,
            Font = new Font(Font.FontFamily, 13, FontStyle.Bold),
            AutoEllipsis = true
        };
        var location = new Label
        {
            Text = Path.GetDirectoryName(path),
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = Theme.Current.TextMuted,
            AutoEllipsis = true
        };
        _summary = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(0, 8, 0, 0),
            Text = "Reading the history..."
        };

        _grid = new BufferedDataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ShowCellToolTips = true,
            RowTemplate = { Height = 28 }
        };
        // The column order must match the value order passed to Rows.Add in ShowHistory.
        _grid.Columns.Add(Column("When", 170));
        _grid.Columns.Add(Column("What happened", 260, fill: true));
        _grid.Columns.Add(Column("Program", 130));
        _grid.Columns.Add(Column("Agent", 160));
        _grid.Columns.Add(Column("Size", 90, right: true));
        _grid.CellPainting += PaintAgent;
        _grid.CurrentCellChanged += (_, _) => UpdateCommands();
        // RowIndex is -1 for the header row, so double-clicking a header does nothing.
        // CompareAsync also returns early if the selected row isn't a copy.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await CompareAsync(withPrevious: false); };

        _compareNowButton = UiStyle.CreateButton("Compare with Now", width: 160);
        _compareNowButton.Click += async (_, _) => await CompareAsync(withPrevious: false);
        _comparePreviousButton = UiStyle.CreateButton("Compare with Previous", width: 180);
        _comparePreviousButton.Click += async (_, _) => await CompareAsync(withPrevious: true);
        _saveButton = UiStyle.CreateButton("Save a Copy As...", width: 150);
        _saveButton.Click += async (_, _) => await SaveCopyAsync();
        _restoreButton = UiStyle.CreateButton("Restore This Version...", width: 190);
        _restoreButton.Click += async (_, _) => await RestoreAsync();
        ThemeManager.SetPrimary(_restoreButton);

        var close = UiStyle.CreateButton("Close", width: UiStyle.StandardButtonWidth);
        // Together with CancelButton, this lets Escape or the button close the form with Cancel.
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
        foreach (Button button in new[] { _restoreButton, _compareNowButton, _comparePreviousButton, _saveButton, close })
        {
            button.Margin = new Padding(0, 0, 8, 0);
            footer.Controls.Add(button);
        }

        // Later-added controls dock first. The footer therefore takes the bottom, and title,
        // location and summary stack downward from the top. The grid was added first, so it fills
        // whatever space is left.
        Controls.Add(_grid);
        Controls.Add(_summary);
        Controls.Add(location);
        Controls.Add(title);
        Controls.Add(footer);

        // Waiting for Shown ensures the window handle exists when Reload's continuation calls
        // BeginInvoke; without a handle, the continuation returns and drops the result.
        Shown += (_, _) => Reload();
        // No row is current yet, so this starts every command button disabled.
        UpdateCommands();
    }

    private static DataGridViewTextBoxColumn Column(string header, int width, bool fill = false, bool right = false)
    {
        // Sorting is turned off so the grid keeps the order of _entries. PreviousCopy relies on
        // later entries being older ones.
        var column = new DataGridViewTextBoxColumn { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
        if (fill) { column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; column.MinimumWidth = 160; }
        if (right) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return column;
    }

    private void Reload()
    {
        // Both the database read and the state check run off the UI thread. The continuation runs
        // on the default scheduler and marshals back with BeginInvoke.
        _ = Task.Run(() =>
        {
            var entries = DatabaseManager.Instance.GetFileHistory(_path, 500);
            var state = UndoRunner.CurrentState(_path);
            return (entries, state);
        }).ContinueWith(t =>
        {
            // Skips the update if the form was closed before the read finished.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // On failure the summary shows the base exception's message, and the grid and
                // _entries keep what they had.
                if (t.IsFaulted) { _summary.Text = "Couldn't read the history: " + t.Exception?.GetBaseException().Message; return; }
                (_entries, _currentState) = t.Result;
                ShowHistory();
            }));
        }, TaskScheduler.Default);
    }

    private void ShowHistory()
    {
        // Clearing and re-adding rows moves the current cell, which raises CurrentCellChanged and
        // refreshes the buttons.
        _grid.Rows.Clear();
        foreach (var entry in _entries)
        {
            var v = entry.Version;
            // The stored agent name "QuaveNex" is shown as "QuaveNexAI". A size appears only for
            // "version" entries that carry one.
            var rowIndex = _grid.Rows.Add(
                FormatWhen(v.AtUtc),
                Describe(entry),
                entry.ProcessName ?? "",
                entry.AgentName == "QuaveNex" ? "QuaveNexAI" : entry.AgentName ?? "",
                v.Kind == "version" && v.SizeBytes is { } size ? FormatSize(size) : "");
            var row = _grid.Rows[rowIndex];
            // Selected and PaintAgent read the entry back from the Tag instead of mapping row
            // indexes to _entries.
            row.Tag = entry;
            // Rows that aren't copies, such as deleted, skipped or evicted entries, are greyed
            // out.
            if (v.Kind != "version")
                row.DefaultCellStyle.ForeColor = Theme.Current.TextMuted;
        }
        // Only "version" entries count as copies. For example, 1 gives "1 saved version" and 1200
        // gives "1,200 saved versions". A history with no copies at all still shows "0 saved
        // versions".
        var copies = _entries.Count(e => e.Version.Kind == "version");
        _summary.Text = _entries.Count == 0
            ? "No saved versions. QuaveNexAI keeps copies in folders with undo turned on (Settings, General, the Snapshots column)."
            : $"{copies:N0} saved version{(copies == 1 ? "" : "s")}, newest first. Pick one to compare it, save a copy of it, or put the file back to it.";
        UpdateCommands();
    }

    private string Describe(FileHistoryEntry entry)
    {
        var v = entry.Version;
        // Tags the copy whose hash equals the file's current state.
        var here = v.Kind == "version" && _currentState == "sha256:" + v.Hash ? "  (the file now)" : "";
        // Any Kind other than the three listed falls into the last branch. There the wording comes
        // from Source first, then ChangeType.
        return v.Kind switch
        {
            "absent" => entry.ChangeType == "Renamed" ? "Renamed away" : "Deleted",
            "skipped" => "Changed, not copied (too large, or a type that's skipped)",
            "evicted" => "Copy removed to stay within the space limit",
            _ => (entry.Source == "pre-edit" ? "Your last save, kept just before an agent edited it"
                : entry.Source == "scan" ? "Copy taken when undo was turned on"
                : entry.ChangeType switch
                {
                    "Created" => "Created",
                    "Renamed" => "Renamed to this name",
                    _ => "Changed"
                }) + here
        };
    }

    private static string FormatWhen(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // The year is omitted for entries from the current local year.
        var pattern = local.Year == DateTime.Now.Year ? "ddd M/d h:mm:ss tt" : "ddd M/d/yyyy h:mm:ss tt";
        return local.ToString(pattern, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Uses binary units. For example, 900 gives "900 B", 1536 gives "1.5 KB" and 5242880 gives
    /// "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:N1} MB"
        : bytes >= 1024 ? $"{bytes / 1024.0:N1} KB"
        : $"{bytes:N0} B";

    private void PaintAgent(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only data cells in the Agent column get custom painting; header cells and other columns
        // are left alone.
        if (e.RowIndex < 0 || e.ColumnIndex != AgentColumn || e.Graphics is null) return;
        // Falls back to default painting when the row has no agent or AgentColors has no tag for
        // it.
        if (_grid.Rows[e.RowIndex].Tag is not FileHistoryEntry entry || entry.AgentName is not { } agent
            || AgentColors.For(agent, false) is not { } tag) return;
        // Paints the background, including the selection highlight, before drawing the coloured
        // tag over it.
        e.PaintBackground(e.ClipBounds, true);
        // Uses the displayed text so the "QuaveNexAI" rename shows, falling back to the raw agent
        // name.
        AgentColors.Paint(e.Graphics, e.CellBounds, e.FormattedValue as string ?? agent, tag, e.CellStyle?.Font ?? _grid.Font);
        // Stops the grid from drawing its own text over the tag.
        e.Handled = true;
    }

    /// <summary>
    /// Uses the current row, which FullRowSelect with MultiSelect off keeps in step with the
    /// selection.
    /// </summary>
    private FileHistoryEntry? Selected => _grid.CurrentRow?.Tag as FileHistoryEntry;

    /// <summary>
    /// Only entries with Kind "version" and a hash can be read back from the service.
    /// </summary>
    private static bool IsCopy(FileHistoryEntry? entry) =>
        entry is { Version.Kind: "version" } && entry.Version.Hash is not null;

    /// <summary>
    /// Entries after the selected one are older, because the list is newest first. This takes the
    /// first copy among them and skips absent, skipped and evicted entries.
    /// </summary>
    private FileHistoryEntry? PreviousCopy(FileHistoryEntry entry) =>
        _entries.SkipWhile(e => e != entry).Skip(1).FirstOrDefault(IsCopy);

    private void UpdateCommands()
    {
        var entry = Selected;
        var hasCopy = IsCopy(entry) && !_busy;
        _compareNowButton.Enabled = _saveButton.Enabled = hasCopy;
        // hasCopy is true only for a non-null entry, which makes the dereference valid.
        _comparePreviousButton.Enabled = hasCopy && PreviousCopy(entry!) is not null;
        // Restore stays disabled when the selected copy already matches the file on disk.
        _restoreButton.Enabled = hasCopy && _currentState != "sha256:" + entry!.Version.Hash;
    }

    private static string VersionLabel(FileHistoryEntry entry) =>
        "Version from " + entry.Version.AtUtc.ToLocalTime().ToString("ddd M/d h:mm:ss tt", CultureInfo.CurrentCulture);

    /// <summary>
    /// With withPrevious false, the selected copy is compared against the file on disk. With true,
    /// the next older copy is on the left and the selected one on the right.
    /// </summary>
    private async Task CompareAsync(bool withPrevious)
    {
        var entry = Selected;
        if (entry is null || !IsCopy(entry)) return;
        var previous = withPrevious ? PreviousCopy(entry) : null;
        if (withPrevious && previous is null) return;
        UseWaitCursor = true;
        (CompareSide left, CompareSide[] right) sides;
        try
        {
            sides = await Task.Run(() =>
            {
                // One client serves both copy reads and is disposed when the lambda returns.
                using var client = new ServiceClient();
                var side = CompareSide.FromVersion(VersionLabel(entry), entry.Version, client.ReadCopy);
                return previous is null
                    ? (side, new[] { CompareSide.FromDisk("The file now", _path) })
                    : (CompareSide.FromVersion(VersionLabel(previous), previous.Version, client.ReadCopy), new[] { side });
            });
        }
        finally { UseWaitCursor = false; }
        using var form = new CompareForm(_path, sides.left, sides.right);
        form.ShowDialog(this);
    }

    private async Task SaveCopyAsync()
    {
        var entry = Selected;
        if (entry is null || !IsCopy(entry)) return;
        // The suggested name is the file name plus the version's local time in "yyyy-MM-dd HHmm"
        // format with invariant digits. The filter for a ".txt" file becomes "TXT file|*.txt|All
        // files|*.*", and a file with no extension gets only "All files".
        var ext = Path.GetExtension(_path);
        using var dialog = new SaveFileDialog
        {
            Title = "Save a Copy of This Version",
            FileName = $"{Path.GetFileNameWithoutExtension(_path)} ({entry.Version.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)}){ext}",
            InitialDirectory = Path.GetDirectoryName(_path),
            Filter = ext.Length > 0 ? $"{ext.TrimStart('.').ToUpperInvariant()} file|*{ext}|All files|*.*" : "All files|*.*",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        UseWaitCursor = true;
        byte[]? content;
        try
        {
            content = await Task.Run(() =>
            {
                using var client = new ServiceClient();
                return client.ReadCopy(_path, entry.Version.Hash!);
            });
            // A null result means the service returned no content. Nothing is written, and the
            // message below explains why.
            if (content is not null) await File.WriteAllBytesAsync(dialog.FileName, content);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The copy couldn't be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { UseWaitCursor = false; }
        if (content is null)
            MessageBox.Show(this, "This version couldn't be read. Saved copies come from the QuaveNexAI Monitor service: check it's running (File menu).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task RestoreAsync()
    {
        var entry = Selected;
        if (entry is null || !IsCopy(entry) || _busy) return;
        // Taken before the confirmation prompt and passed to RestoreVersion as the expected state.
        // Null is treated as the file being open in another program.
        var expected = UndoRunner.CurrentState(_path);
        if (expected is null)
        {
            MessageBox.Show(this, Path.GetFileName(_path) + " is open in another program. Close it there, then try again.",
                "Restore This Version", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The restore can be undone if the file is absent now, or if its current hash matches a
        // copy in the loaded history.
        var undoable = expected == "absent" || _entries.Any(e => IsCopy(e) && expected == "sha256:" + e.Version.Hash);
        var when = entry.Version.AtUtc.ToLocalTime().ToString("ddd M/d h:mm tt", CultureInfo.CurrentCulture);
        var message = $"Put {Path.GetFileName(_path)} back to its version from {when}?\n\n" +
            (undoable
                ? "The file as it is now is kept, so you can undo this afterwards."
                : "Careful: the file as it is now hasn't been copied (it changed moments ago, or is too large), so this can't be undone. Save a copy of it first if you may want it.");
        // Cancel is the default button, so pressing Enter does not restore.
        if (MessageBox.Show(this, message, "Restore This Version",
                MessageBoxButtons.OKCancel, undoable ? MessageBoxIcon.Question : MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

        // Commands are disabled before the first await so a second click can't start another
        // restore.
        _busy = true;
        UpdateCommands();
        UseWaitCursor = true;
        var description = $"{Path.GetFileName(_path)}, back to its version from {when}";
        try
        {
            // The same client serves the restore and any reversal, and is disposed when the try
            // block ends.
            using var service = new ServiceClient();
            var result = await Task.Run(() => new UndoRunner(DatabaseManager.Instance, service.ReadCopy)
                .RestoreVersion(_path, entry.Version.Hash!, expected, Environment.UserName));
            UseWaitCursor = false;
            var isUndoRun = false;
            // Shows the result. If the user asks to undo it, the run is reversed by its RunId and
            // shown again with undo disabled, so at most one reversal follows a restore.
            while (true)
            {
                using var form = new UndoResultForm(result, description,
                    canUndoThisUndo: !isUndoRun, isUndoOfUndo: isUndoRun);
                form.ShowDialog(this);
                if (!form.UndoThisUndoRequested) break;
                UseWaitCursor = true;
                var runId = result.RunId;
                result = await Task.Run(() => new UndoRunner(DatabaseManager.Instance, service.ReadCopy)
                    .Reverse(runId, Environment.UserName));
                UseWaitCursor = false;
                isUndoRun = true;
            }
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            MessageBox.Show(this, "The file couldn't be restored: " + ex.Message, "Restore This Version", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _busy = false;
            // Reloads after success, cancellation or failure so the grid and _currentState reflect
            // the file on disk.
            Reload();
        }
    }
}
