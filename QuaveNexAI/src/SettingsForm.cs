/*
 * Builds and runs the application's settings dialog, a tabbed window whose controls write most
 * changes straight to the DatabaseManager singleton as the user makes them. The General tab binds
 * the monitored-folder list through a BindingSource over _folders. That list is re-read from the
 * database after adds, edits, removals and system-folder changes, and the Agents, Snapshots and
 * License tabs reload their own data the same way. A shared _isLoading flag, and _loadingAgents
 * for the agents grid, marks values set by code so that change handlers don't write them back. The
 * advanced pipeline values, the log-row limit and the snapshot limits are committed from
 * FormClosing, and DataChanged tells the caller whether anything was written.
 */
using QuaveNex.Data;
using QuaveNex.Hooks;
using QuaveNex.Ipc;
using QuaveNex.Models;
using QuaveNex.Services;
using QuaveNex.Snapshots;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuaveNex;

public class SettingsForm : Form
{
    /// <summary>
    /// Reads and changes each agent's hook configuration. RefreshHookRows and ToggleHook call
    /// IsInstalled, Install, Remove and ConfigPath on it for each HookAgent.
    /// </summary>
    private readonly AgentHookInstaller _hookInstaller = new();
    /// <summary>
    /// Holds one status label and toggle button per HookAgent, filled by AddHookRow, so
    /// RefreshHookRows can retext and re-enable the existing controls instead of rebuilding the
    /// group.
    /// </summary>
    private readonly Dictionary<HookAgent, (Label Status, Button Button)> _hookRows = new();
    /// <summary>
    /// The listed rules in grid order, replaced on each LoadAgentRules. Each grid row's Tag also
    /// points at the same AgentRule object, and that is what the handlers read.
    /// </summary>
    private List<AgentRule> _agentRules = new();
    private DataGridView _agentsGrid = null!;
    private Button _addAgentButton = null!;
    private Button _editAgentButton = null!;
    private Button _deleteAgentButton = null!;
    /// <summary>
    /// Set only while LoadAgentRules refills the agents grid, so AgentsGrid_CellValueChanged
    /// ignores the values Rows.Add puts into the Watch column. It is kept apart from _isLoading,
    /// which guards the General tab's controls.
    /// </summary>
    private bool _loadingAgents;
    /// <summary>
    /// Index of the Watch checkbox column, the first one BuildAgentsTab adds. The dirty-state
    /// commit, the value-changed handler and the double-click filter all compare against it, so it
    /// has to follow any change to the column order.
    /// </summary>
    private const int AgentWatchColumn = 0;

    /// <summary>
    /// Monitored-folder grid, bound through _bindingSource to _folders. Handlers turn a row index
    /// straight into a position in _folders, which holds because every reorder of _folders is
    /// followed by a rebind.
    /// </summary>
    private DataGridView _grid = null!;
    private BindingSource _bindingSource = null!;
    private Button _addButton = null!;
    private Button _editButton = null!;
    private Button _removeButton = null!;
    private CheckBox _includeSystemDirsCheckBox = null!;
    private CheckBox _minimizeToTrayCheckBox = null!;
    private CheckBox _agentFinishedAlertsCheckBox = null!;
    private CheckBox _burstAlertsCheckBox = null!;
    private NumericUpDown _burstFilesNumeric = null!;
    private NumericUpDown _burstSecondsNumeric = null!;
    private Label _maxRowsLabel = null!;
    private TextBox _maxRowsTextBox = null!;
    private CheckBox _autoTrimCheckBox = null!;
    private Button _closeButton = null!;
    private NumericUpDown _queueCapacityNumeric = null!;
    private NumericUpDown _batchSizeNumeric = null!;
    private NumericUpDown _batchWaitNumeric = null!;
    private NumericUpDown _statusRefreshNumeric = null!;
    private NumericUpDown _gridRefreshNumeric = null!;
    private Button _restoreAdvancedDefaultsButton = null!;
    /// <summary>
    /// True while code, not the user, is setting controls. Most General-tab handlers,
    /// CommitMaxRows, and the advanced and snapshot commits return at once while it is set, so
    /// loading values doesn't write them back to the database.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Folders shown in the grid. LoadFolders and ApplyCurrentSort replace the list rather than
    /// reorder it in place, so the binding source has to be pointed at the new list afterwards.
    /// </summary>
    private List<MonitoredFolder> _folders = new();
    /// <summary>
    /// DataPropertyName of the last clicked header. It is null until a header is clicked, and until
    /// then folders keep the order GetMonitoredFolders returns. It survives LoadFolders, so a
    /// reload after an add or remove keeps the chosen sort.
    /// </summary>
    private string? _sortProperty;
    /// <summary>
    /// Direction for _sortProperty. It is reset to ascending whenever a different column is
    /// clicked.
    /// </summary>
    private bool _sortAscending = true;

    /// <summary>
    /// Monitored folders that don't exist right now. They are listed in grey with a note
    /// instead of looking as though they're being watched.
    /// </summary>
    public IReadOnlyList<string> MissingFolders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Set by handlers after they write settings, and nothing here clears it, so after the dialog
    /// closes the caller can tell whether anything was saved.
    /// </summary>
    public bool DataChanged { get; private set; }

    private Button _mcpButton = null!;
    private Label _mcpStatus = null!;
    /// <summary>
    /// Adds and removes the MCP server entry in a desktop client's configuration and produces setup
    /// text for other clients. RefreshMcpRow reads it on every hook refresh.
    /// </summary>
    private readonly McpInstaller _mcpInstaller = new();

    /// <summary>
    /// Construction order matters. InitializeComponent builds every tab, and while it does, the
    /// Agents and License tabs already load their rules, hook rows and license state. LoadFolders
    /// then fills the General and Advanced controls, which must exist first. The snapshot limits
    /// come last, so their baseline reflects the loaded values.
    /// </summary>
    public SettingsForm()
    {
        InitializeComponent();
        LoadFolders();
        // The snapshot boxes raise ValueChanged and TextChanged while they are filled. The flag
        // marks that as loading, the same way LoadFolders does for its own controls.
        _isLoading = true;
        // LoadSnapshotSettings also records _limitsAsLoaded, which CommitSnapshotSettings compares
        // against when the dialog closes.
        try { LoadSnapshotSettings(); }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// Builds the five tabs and the Close button. The folder grid commits each checkbox click at
    /// once through CurrentCellDirtyStateChanged, so CellValueChanged fires for every tick, and
    /// DataError is swallowed. The burst controls share one handler that rewrites all three burst
    /// settings on any change. Restore Defaults on the Advanced tab only fills boxes. FormClosing
    /// commits the log-row limit, then the advanced values, then the snapshot limits. Ctrl+C closes
    /// the dialog unless a text or up-down box has focus.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "QuaveNexAI Settings";
        ClientSize = new Size(760, 740);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        UiStyle.ApplyDialogDefaults(this);

        var tabs = new ThemedTabControl
        {
            Location = new Point(12, 12),
            Size = new Size(736, 674),
            Padding = new Point(16, 5)
        };

        var generalTab = new TabPage("General") { Padding = new Padding(12) };
        var advancedTab = new TabPage("Advanced") { Padding = new Padding(12) };
        tabs.TabPages.Add(generalTab);
        tabs.TabPages.Add(BuildAgentsTab());
        tabs.TabPages.Add(BuildSnapshotsTab());
        tabs.TabPages.Add(BuildLicenseTab());
        tabs.TabPages.Add(advancedTab);

        var monitoredFoldersGroup = new GroupBox
        {
            Text = "Monitored folders",
            Location = new Point(14, 14),
            Size = new Size(694, 340)
        };

        _bindingSource = new BindingSource();

        _grid = new BufferedDataGridView
        {
            Location = new Point(14, 28),
            Size = new Size(666, 256),
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ScrollBars = ScrollBars.Vertical,
            DataSource = _bindingSource,
            BorderStyle = BorderStyle.Fixed3D,
            BackgroundColor = SystemColors.Window
        };

        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Watch",
            DataPropertyName = "IsEnabled",
            Width = 55,
            SortMode = DataGridViewColumnSortMode.Automatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Folder Path",
            DataPropertyName = "Path",
            ReadOnly = true,
            MinimumWidth = 200,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Subfolders",
            DataPropertyName = "IncludeSubfolders",
            Width = 85,
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Alerts",
            DataPropertyName = "SendAlerts",
            Width = 60,
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "System",
            DataPropertyName = "IsSystemAutoAdded",
            ReadOnly = true,
            Width = 60,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

        // Per-folder toggle: keep a copy of each file as it changes, so an agent's session
        // here can be undone. Not editable on system folders.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Snapshots",
            DataPropertyName = "Snapshots",
            Width = 80,
            SortMode = DataGridViewColumnSortMode.Automatic,
            ToolTipText = "Keep a copy of each file as it changes, so an agent's session here can be undone (Release 2). Not for system folders."
        });

        _grid.CellBeginEdit += Grid_CellBeginEdit;
        _grid.CurrentCellDirtyStateChanged += (s, e) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += Grid_CellValueChanged;
        _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        _grid.DataError += (s, e) => { e.ThrowException = false; };
        _grid.CellFormatting += Grid_CellFormatting;

        _addButton = MakeButton("Add Folder...", 14, 294, AddButton_Click);
        _editButton = MakeButton("Edit Folder...", 142, 294, EditButton_Click);
        _removeButton = MakeButton("Remove", 270, 294, RemoveButton_Click);

        monitoredFoldersGroup.Controls.AddRange(new Control[] { _grid, _addButton, _editButton, _removeButton });

        var appBehaviorGroup = new GroupBox
        {
            Text = "Application behavior",
            Location = new Point(14, 366),
            Size = new Size(694, 212)
        };

        _includeSystemDirsCheckBox = new CheckBox
        {
            Text = "Include system directories",
            Location = new Point(16, 28),
            AutoSize = true,
        };
        _includeSystemDirsCheckBox.CheckedChanged += IncludeSystemDirsCheckBox_CheckedChanged;

        _minimizeToTrayCheckBox = new CheckBox
        {
            Text = "Minimize to system tray",
            Location = new Point(16, 58),
            AutoSize = true
        };
        _minimizeToTrayCheckBox.CheckedChanged += MinimizeToTrayCheckBox_CheckedChanged;

        _agentFinishedAlertsCheckBox = new CheckBox
        {
            Text = "Alert when an AI agent finishes",
            Location = new Point(330, 28),
            AutoSize = true
        };
        _agentFinishedAlertsCheckBox.CheckedChanged += (s, e) =>
        {
            if (_isLoading) return;
            DatabaseManager.Instance.SetAgentFinishedAlerts(_agentFinishedAlertsCheckBox.Checked);
            DataChanged = true;
        };
        new ToolTip().SetToolTip(_agentFinishedAlertsCheckBox,
            "A tray alert when an AI agent's session has had no change for 5 minutes. Click it to review the session.");

        _burstAlertsCheckBox = new CheckBox
        {
            Text = "Burst alert at",
            Location = new Point(330, 58),
            AutoSize = true
        };

        _burstFilesNumeric = new NumericUpDown
        {
            Location = new Point(440, 55),
            Size = new Size(76, 25),
            Minimum = 20,
            Maximum = 1000000,
            Increment = 50,
            ThousandsSeparator = true
        };

        var burstInLabel = new Label
        {
            Text = "files in",
            Location = new Point(522, 59),
            AutoSize = true
        };

        _burstSecondsNumeric = new NumericUpDown
        {
            Location = new Point(578, 55),
            Size = new Size(56, 25),
            Minimum = 1,
            Maximum = 3600
        };

        var burstSecondsLabel = new Label
        {
            Text = "s",
            Location = new Point(640, 59),
            AutoSize = true
        };

        EventHandler burstChanged = (s, e) =>
        {
            if (_isLoading) return;
            var db = DatabaseManager.Instance;
            db.SetBurstAlerts(_burstAlertsCheckBox.Checked);
            db.SetBurstThreshold((int)_burstFilesNumeric.Value);
            db.SetBurstWindowSeconds((int)_burstSecondsNumeric.Value);
            _burstFilesNumeric.Enabled = _burstSecondsNumeric.Enabled = _burstAlertsCheckBox.Checked;
            DataChanged = true;
        };
        _burstAlertsCheckBox.CheckedChanged += burstChanged;
        _burstFilesNumeric.ValueChanged += burstChanged;
        _burstSecondsNumeric.ValueChanged += burstChanged;

        var burstTip = new ToolTip();
        foreach (Control burstControl in new Control[] { _burstAlertsCheckBox, _burstFilesNumeric, burstInLabel, _burstSecondsNumeric, burstSecondsLabel })
            burstTip.SetToolTip(burstControl,
                "One tray alert when a single program deletes, renames or changes this many files in one monitored folder within this many seconds " +
                "(a runaway agent or script, or ransomware). New files don't count. Needs the QuaveNexAI Monitor service.");

        _maxRowsLabel = new Label
        {
            Text = "Maximum log entries:",
            Location = new Point(16, 94),
            AutoSize = true
        };

        _maxRowsTextBox = new TextBox
        {
            Location = new Point(170, 90),
            Size = new Size(120, 25)
        };
        _maxRowsTextBox.KeyPress += (s, e) =>
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                e.Handled = true;
        };
        _maxRowsTextBox.Leave += (s, e) => CommitMaxRows();
        _maxRowsTextBox.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                CommitMaxRows();
                e.SuppressKeyPress = true;
            }
        };

        var maxRowsHintLabel = new Label
        {
            Text = "Leave blank or enter 0 for no limit.",
            Location = new Point(302, 94),
            AutoSize = true,
            ForeColor = Theme.Current.TextMuted
        };

        _autoTrimCheckBox = new CheckBox
        {
            Text = "Automatically trim the oldest entries when the limit is reached",
            Location = new Point(16, 128),
            AutoSize = true
        };
        _autoTrimCheckBox.CheckedChanged += AutoTrimCheckBox_CheckedChanged;

        var appearanceLabel = new Label
        {
            Text = "Appearance:",
            Location = new Point(16, 168),
            AutoSize = true
        };
        var appearanceCombo = new ComboBox
        {
            Location = new Point(170, 164),
            Size = new Size(160, 25),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        appearanceCombo.Items.AddRange(new object[] { "Match Windows", "Light", "Dark" });
        appearanceCombo.SelectedIndex = (int)ThemeManager.Mode;
        appearanceCombo.SelectedIndexChanged += (s, e) => ThemeManager.SetMode((ThemeMode)appearanceCombo.SelectedIndex);
        new System.Windows.Forms.ToolTip().SetToolTip(appearanceCombo, "Match Windows follows your Windows setting (Personalization, Colors) and changes with it.");

        // Across from Appearance, and vertically centred in its row, so the two read as a pair.
        var signInCheckBox = new CheckBox
        {
            Text = "Start when I sign in (in the tray)",
            Location = new Point(360, 166),
            AutoSize = true,
            Checked = SignInStart.IsOn
        };
        signInCheckBox.CheckedChanged += (s, e) =>
        {
            try { SignInStart.Set(signInCheckBox.Checked); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "That couldn't be changed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        appBehaviorGroup.Controls.AddRange(new Control[] {
            _includeSystemDirsCheckBox,
            _minimizeToTrayCheckBox,
            _agentFinishedAlertsCheckBox,
            _burstAlertsCheckBox,
            _burstFilesNumeric,
            burstInLabel,
            _burstSecondsNumeric,
            burstSecondsLabel,
            _maxRowsLabel,
            _maxRowsTextBox,
            maxRowsHintLabel,
            _autoTrimCheckBox,
            appearanceLabel,
            appearanceCombo,
            signInCheckBox
        });

        var notesLabel = new Label
        {
            Text = "Changes are saved automatically. Folder options control recursive watching and tray alerts for each monitored location.",
            Location = new Point(20, 592),
            Size = new Size(680, 40),
            ForeColor = Theme.Current.TextMuted
        };

        generalTab.Controls.AddRange(new Control[] { monitoredFoldersGroup, appBehaviorGroup, notesLabel });

        var advancedTitle = new Label
        {
            Text = "Monitoring performance",
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(18, 18),
            AutoSize = true
        };
        var advancedIntro = new Label
        {
            Text = "Tune how QuaveNexAI queues, writes, and displays file activity. The defaults are designed for normal use.",
            Location = new Point(18, 44),
            Size = new Size(660, 38),
            ForeColor = Theme.Current.TextMuted
        };

        var pipelineGroup = new GroupBox
        {
            Text = "Event pipeline — restart required",
            Location = new Point(14, 92),
            Size = new Size(694, 266)
        };
        _queueCapacityNumeric = AddAdvancedRow(
            pipelineGroup, "Queue capacity",
            "Maximum events held in memory before additional events are dropped.",
            30, 1000, 1000000, 1000);
        _batchSizeNumeric = AddAdvancedRow(
            pipelineGroup, "Batch size",
            "Maximum events written in one SQLite transaction.",
            104, 1, 5000, 1);
        _batchWaitNumeric = AddAdvancedRow(
            pipelineGroup, "Maximum batch wait (ms)",
            "Maximum wait before a partially filled batch is committed.",
            178, 10, 10000, 10);

        var displayGroup = new GroupBox
        {
            Text = "Display refresh — applies when Settings closes",
            Location = new Point(14, 372),
            Size = new Size(694, 188)
        };
        _statusRefreshNumeric = AddAdvancedRow(
            displayGroup, "Status refresh (ms)",
            "How often status-bar counters are refreshed.",
            30, 100, 10000, 100);
        _gridRefreshNumeric = AddAdvancedRow(
            displayGroup, "Grid refresh (ms)",
            "How often accumulated database changes appear in the activity grid.",
            104, 250, 30000, 250);

        _restoreAdvancedDefaultsButton = new Button
        {
            Text = "Restore Defaults",
            Location = new Point(14, 578),
            Size = new Size(140, 32)
        };
        _restoreAdvancedDefaultsButton.Click += (s, e) => SetAdvancedValues(50000, 250, 200, 500, 1000);
        advancedTab.Controls.AddRange(new Control[] { advancedTitle, advancedIntro, pipelineGroup, displayGroup, _restoreAdvancedDefaultsButton });

        _closeButton = new Button
        {
            Text = "Close",
            Location = new Point(646, 698),
            Size = new Size(UiStyle.StandardButtonWidth, UiStyle.ButtonHeight),
            DialogResult = DialogResult.Cancel
        };

        Controls.Add(tabs);
        Controls.Add(_closeButton);
        CancelButton = _closeButton;

        FormClosing += (s, e) =>
        {
            CommitMaxRows();
            CommitAdvancedSettings();
            CommitSnapshotSettings();
        };
        KeyPreview = true;
        KeyDown += (s, e) =>
        {
            // In a box with text, Ctrl+C is left to copy its selection.
            if (e.Control && e.KeyCode == Keys.C && ActiveControl is not (TextBoxBase or UpDownBase))
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// Creates a standard wide button at the given position and wires its Click handler. The caller
    /// still adds it to a container.
    /// </summary>
    private static Button MakeButton(string text, int x, int y, EventHandler handler)
    {
        var button = UiStyle.CreateButton(text, x, y, UiStyle.WideButtonWidth);
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Adds a title, a muted description 26 pixels below it and a right-hand NumericUpDown to
    /// parent, and returns the box. LoadFolders assigns stored values straight into the returned
    /// box, and NumericUpDown.Value throws outside Minimum..Maximum. The range given here must
    /// therefore cover whatever the database holds.
    /// </summary>
    private NumericUpDown AddAdvancedRow(Control parent, string title, string description, int y,
        decimal minimum, decimal maximum, decimal increment)
    {
        var titleLabel = new Label
        {
            Text = title,
            Location = new Point(18, y),
            AutoSize = true
        };
        var descriptionLabel = new Label
        {
            Text = description,
            Location = new Point(18, y + 26),
            Size = new Size(440, 34),
            ForeColor = Theme.Current.TextMuted
        };
        // ThousandsSeparator makes 50000 read as 50,000. Increment is the step of the arrows, not
        // a limit on typed values.
        var numeric = new NumericUpDown
        {
            Location = new Point(500, y),
            Size = new Size(140, 23),
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            ThousandsSeparator = true
        };
        parent.Controls.AddRange(new Control[] { titleLabel, descriptionLabel, numeric });
        return numeric;
    }

    /// <summary>
    /// Restore Defaults only fills the boxes. Nothing is written until the dialog closes.
    /// </summary>
    private void SetAdvancedValues(int queue, int batch, int wait, int status, int grid)
    {
        // Each value must lie within the range the box was given in InitializeComponent, for
        // example 50000 within the queue's 1000 to 1000000, or the assignment throws.
        _queueCapacityNumeric.Value = queue;
        _batchSizeNumeric.Value = batch;
        _batchWaitNumeric.Value = wait;
        _statusRefreshNumeric.Value = status;
        _gridRefreshNumeric.Value = grid;
    }

    /// <summary>
    /// Called only from FormClosing. It returns early while _isLoading is set and otherwise writes
    /// all five pipeline and refresh values.
    /// </summary>
    private void CommitAdvancedSettings()
    {
        // This runs from FormClosing, so the values read are whatever the boxes hold when the
        // dialog closes.
        if (_isLoading) return;

        // All five are written on each close whether or not they were edited, and DataChanged is
        // then set.
        var db = DatabaseManager.Instance;
        db.SetQueueCapacity((int)_queueCapacityNumeric.Value);
        db.SetBatchSize((int)_batchSizeNumeric.Value);
        db.SetBatchWaitMilliseconds((int)_batchWaitNumeric.Value);
        db.SetStatusRefreshMilliseconds((int)_statusRefreshNumeric.Value);
        db.SetGridRefreshMilliseconds((int)_gridRefreshNumeric.Value);
        DataChanged = true;
    }

    /// <summary>
    /// Reloads the folder list and every General and Advanced control from the database. Assigning
    /// Checked or Value raises the controls' change events, and those return early because
    /// _isLoading is set for the whole block. The finally block resets the flag even if a read
    /// throws.
    /// </summary>
    private void LoadFolders()
    {
        _isLoading = true;
        try
        {
            // A fresh list replaces _folders, so the current sort is re-applied before binding to
            // keep the grid order the same.
            _folders = DatabaseManager.Instance.GetMonitoredFolders();
            ApplyCurrentSort();
            // Clearing the data source first makes the binding source drop its old list and
            // rebuild the grid rows from the new one.
            _bindingSource.DataSource = null;
            _bindingSource.DataSource = _folders;
            _grid.DataSource = _bindingSource;

            // The box shows ticked only when at least one auto-added system folder is also
            // enabled, so folders that were merely made inactive leave it unticked.
            _includeSystemDirsCheckBox.Checked =
                _folders.Any(f => f.IsSystemAutoAdded && f.IsEnabled);

            _minimizeToTrayCheckBox.Checked = DatabaseManager.Instance.GetMinimizeToTray();
            _agentFinishedAlertsCheckBox.Checked = DatabaseManager.Instance.GetAgentFinishedAlerts();

            _burstAlertsCheckBox.Checked = DatabaseManager.Instance.GetBurstAlerts();
            _burstFilesNumeric.Value = DatabaseManager.Instance.GetBurstThreshold();
            _burstSecondsNumeric.Value = DatabaseManager.Instance.GetBurstWindowSeconds();
            // The numeric boxes are usable only while burst alerts are on. burstChanged keeps the
            // same rule after the user toggles the box.
            _burstFilesNumeric.Enabled = _burstSecondsNumeric.Enabled = _burstAlertsCheckBox.Checked;

            // A null limit means no limit and shows as an empty box, which matches what
            // CommitMaxRows stores for blank or 0.
            _maxRowsTextBox.Text = DatabaseManager.Instance.GetMaxLogRows()?.ToString() ?? "";
            _autoTrimCheckBox.Checked = DatabaseManager.Instance.GetAutoTrimEnabled();
            _queueCapacityNumeric.Value = DatabaseManager.Instance.GetQueueCapacity();
            _batchSizeNumeric.Value = DatabaseManager.Instance.GetBatchSize();
            _batchWaitNumeric.Value = DatabaseManager.Instance.GetBatchWaitMilliseconds();
            _statusRefreshNumeric.Value = DatabaseManager.Instance.GetStatusRefreshMilliseconds();
            _gridRefreshNumeric.Value = DatabaseManager.Instance.GetGridRefreshMilliseconds();
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Ticking scans for system folders to add. Unticking asks whether to remove or deactivate the
    /// ones already added. Changes made by LoadFolders are ignored through _isLoading.
    /// </summary>
    private void IncludeSystemDirsCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        if (_isLoading) return;

        if (_includeSystemDirsCheckBox.Checked)
        {
            ScanAndAddSystemFolders();
        }
        else
        {
            HandleSystemDirsUnchecked();
        }
    }

    /// <summary>
    /// Runs the scan on the UI thread, filters out paths already listed, lets the user choose among
    /// the rest and adds each chosen path as a system auto-folder. Every exit after the scan
    /// reloads the list, and the reload also sets the checkbox by whether any enabled system folder
    /// exists.
    /// </summary>
    private void ScanAndAddSystemFolders()
    {
        var originalText = _includeSystemDirsCheckBox.Text;
        // The box is disabled and relabelled while the scan blocks. Its original text is captured
        // first, and the finally block puts both back even if Scan throws.
        _includeSystemDirsCheckBox.Enabled = false;
        _includeSystemDirsCheckBox.Text = "Include system directories (scanning...)";
        Cursor.Current = Cursors.WaitCursor;

        List<string> found;
        try
        {
            // If Scan throws, the exception leaves this method after the UI is restored, and the
            // list isn't reloaded.
            found = SystemFolderScanner.Scan();
        }
        finally
        {
            _includeSystemDirsCheckBox.Enabled = true;
            _includeSystemDirsCheckBox.Text = originalText;
            Cursor.Current = Cursors.Default;
        }

        // Paths that are already listed are dropped, ignoring case, before the user is asked.
        found = found.Where(p => !_folders.Any(f => f.Path.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList();

        if (found.Count == 0)
        {
            MessageBox.Show(this,
                "No new system folders were found (or everything found is already in your monitored list).",
                "System Folders", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading sets the checkbox back to what the list really holds. If nothing was
            // added, it goes back to unticked.
            LoadFolders();
            return;
        }

        using var resultForm = new SystemFolderScanResultForm(found);
        // Nothing is added unless the user confirms with OK and picks at least one path, and
        // DataChanged is set only in that case.
        if (resultForm.ShowDialog(this) == DialogResult.OK && resultForm.SelectedPaths.Count > 0)
        {
            foreach (var path in resultForm.SelectedPaths)
            {
                DatabaseManager.Instance.AddSystemAutoFolder(path);
            }
            DataChanged = true;
        }

        // If nothing was added, the reload sets the box from the unchanged list. A cancelled pick
        // therefore unticks it unless an enabled system folder was already listed.
        LoadFolders();
    }

    /// <summary>
    /// Asks what to do with the auto-added system folders: Yes removes them, No makes them inactive
    /// and Cancel puts the tick back. With none present it returns at once, and the box stays
    /// unticked.
    /// </summary>
    private void HandleSystemDirsUnchecked()
    {
        var systemFolders = DatabaseManager.Instance.GetSystemAutoAddedFolders();
        if (systemFolders.Count == 0)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            $"You have {systemFolders.Count} automatically-added system folder(s).\n\n" +
            "Remove them from the monitored list entirely, or just make them inactive " +
            "(unwatched, but still listed so you can re-enable them later)?\n\n" +
            "Yes = Remove them\n" +
            "No = Make them inactive\n" +
            "Cancel = Leave things as they are",
            "Remove system folders?",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);

        switch (result)
        {
            case DialogResult.Yes:
                // Both the Yes and No paths reload, so the grid and the checkbox reflect the
                // database after the change.
                DatabaseManager.Instance.RemoveSystemAutoAddedFolders();
                DataChanged = true;
                LoadFolders();
                break;
            case DialogResult.No:
                DatabaseManager.Instance.SetSystemAutoAddedFoldersEnabled(false);
                DataChanged = true;
                LoadFolders();
                break;
            // On Cancel the box is ticked again without going back through this handler.
            default:
                // _isLoading is raised around the assignment so CheckedChanged returns early
                // instead of starting a new scan.
                _isLoading = true;
                _includeSystemDirsCheckBox.Checked = true;
                _isLoading = false;
                break;
        }
    }

    /// <summary>
    /// Writes the tray setting as soon as the box is toggled.
    /// </summary>
    private void MinimizeToTrayCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        if (_isLoading) return;

        DatabaseManager.Instance.SetMinimizeToTray(_minimizeToTrayCheckBox.Checked);
        DataChanged = true;
    }

    private void AutoTrimCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        if (_isLoading) return;

        // The flag is saved whether it is turned on or off, but only turning it on trims.
        DatabaseManager.Instance.SetAutoTrimEnabled(_autoTrimCheckBox.Checked);

        if (_autoTrimCheckBox.Checked)
        {
            // Turning auto-trim on applies the current limit straight away.
            DatabaseManager.Instance.EnforceMaxLogRows();
        }

        DataChanged = true;
    }

    /// <summary>
    /// Checks and saves the maximum log-row limit. It runs on Leave, on Enter and again from
    /// FormClosing, so the same text can be committed more than once, and each commit sets
    /// DataChanged.
    /// </summary>
    private void CommitMaxRows()
    {
        if (_isLoading) return;

        // Trim makes " 500 " read as 500. The KeyPress filter lets only digits and control keys
        // through when typing, so pasted text is checked here.
        var text = _maxRowsTextBox.Text.Trim();

        // A blank box or "0" both mean no limit and are stored as null. The box is cleared so that
        // "0" isn't left showing.
        if (string.IsNullOrEmpty(text) || text == "0")
        {
            DatabaseManager.Instance.SetMaxLogRows(null);
            _maxRowsTextBox.Text = "";
            DataChanged = true;
            return;
        }

        // TryParse rejects values past int.MaxValue, and the KeyPress filter lets a paste through.
        // Both of these, and negative values, get the warning, and the stored value is put back.
        if (int.TryParse(text, out var value) && value > 0)
        {
            // Typing 1000 stores 1000. "00" parses to 0 and gets the warning, because only the
            // literal "0" is taken as no limit.
            DatabaseManager.Instance.SetMaxLogRows(value);

            // A lower limit trims at once, but only when auto-trim is on.
            if (_autoTrimCheckBox.Checked)
            {
                // EnforceMaxLogRows runs after the new limit is saved, so it trims to the value
                // just stored.
                DatabaseManager.Instance.EnforceMaxLogRows();
            }

            DataChanged = true;
        }
        else
        {
            MessageBox.Show(this,
                "Enter a whole number greater than 0, or leave blank for no limit.",
                "Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Puts the stored limit back, or a blank when there is none, so the box never keeps
            // text that wasn't saved.
            _maxRowsTextBox.Text = DatabaseManager.Instance.GetMaxLogRows()?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Sorts _folders by the clicked column's bound property and rebinds, instead of letting the
    /// grid sort. Clicking the same column twice flips the order.
    /// </summary>
    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Indexes outside the column collection are ignored.
        if (e.ColumnIndex < 0 || e.ColumnIndex >= _grid.Columns.Count)
            return;

        // A column with no bound property can't be sorted and is ignored.
        var property = _grid.Columns[e.ColumnIndex].DataPropertyName;
        if (string.IsNullOrWhiteSpace(property))
            return;

        // Clicking the same header flips the direction; clicking a new column starts ascending.
        if (_sortProperty == property)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortProperty = property;
            _sortAscending = true;
        }

        // ApplyCurrentSort replaces _folders with a new sorted list, which is why the binding
        // source is pointed at it again below.
        ApplyCurrentSort();

        // Rebinding fires CellValueChanged for every cell. The flag stops that from writing back
        // to the database.
        _isLoading = true;
        try
        {
            _bindingSource.DataSource = null;
            _bindingSource.DataSource = _folders;
        }
        finally
        {
            _isLoading = false;
        }

        // SortMode is Automatic, but the sort is done here on _folders. The glyphs are set by hand
        // so only the clicked column shows one.
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderCell.SortGlyphDirection = SortOrder.None;

        _grid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection =
            _sortAscending ? SortOrder.Ascending : SortOrder.Descending;
    }

    /// <summary>
    /// Reorders _folders by _sortProperty in the current direction, using ObjectValueComparer. With
    /// no sort chosen it returns, leaving the database order.
    /// </summary>
    private void ApplyCurrentSort()
    {
        if (string.IsNullOrWhiteSpace(_sortProperty))
            return;

        // The Snapshots column has no key of its own and falls back to sorting by Path.
        Func<MonitoredFolder, object?> keySelector = _sortProperty switch
        {
            "IsEnabled" => f => f.IsEnabled,
            "Path" => f => f.Path,
            "IncludeSubfolders" => f => f.IncludeSubfolders,
            "SendAlerts" => f => f.SendAlerts,
            "IsSystemAutoAdded" => f => f.IsSystemAutoAdded,
            _ => f => f.Path
        };

        // LINQ's OrderBy and OrderByDescending are stable, so equal keys keep their previous
        // order. Sorting by Watch after sorting by Path lists unwatched and watched folders each
        // in path order, with unwatched first when ascending.
        _folders = (_sortAscending
            ? _folders.OrderBy(keySelector, ObjectValueComparer.Instance)
            : _folders.OrderByDescending(keySelector, ObjectValueComparer.Instance)
        ).ToList();
    }

    /// <summary>
    /// Compares boxed sort keys of mixed types, so one comparer serves every column.
    /// </summary>
    private sealed class ObjectValueComparer : IComparer<object?>
    {
        public static ObjectValueComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort first. Strings compare by culture and ignore case. Other IComparable values
        /// use their own CompareTo, and anything else compares by ToString.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            // The same reference, including both being null, compares equal before the null
            // checks.
            if (ReferenceEquals(x, y))
                return 0;
            if (x is null)
                return -1;
            if (y is null)
                return 1;

            // Folder paths compare by current culture ignoring case, so C:\Work and c:\work sort
            // together.
            if (x is string xs && y is string ys)
                return StringComparer.CurrentCultureIgnoreCase.Compare(xs, ys);

            // Bool keys land here. Boolean.CompareTo orders false before true, so unticked rows
            // come first when ascending.
            if (x is IComparable comparable)
                return comparable.CompareTo(y);

            // Values that aren't IComparable fall back to comparing their ToString text.
            return StringComparer.CurrentCultureIgnoreCase.Compare(x.ToString(), y.ToString());
        }
    }

    /// <summary>
    /// A tick is written through as soon as it happens. The grid commits checkbox edits
    /// immediately, and folder is the bound object, so it already holds the new value when it is
    /// read here.
    /// </summary>
    private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Header cells (RowIndex -1) and changes made while _isLoading is set are ignored.
        if (_isLoading || e.RowIndex < 0)
            return;

        // The guard protects against events that arrive while the list is being rebound and row
        // indexes no longer match _folders.
        if (e.RowIndex >= _folders.Count)
            return;

        // The row index is used directly as the position in _folders, which matches because the
        // grid shows _folders in list order.
        var folder = _folders[e.RowIndex];
        // The changed column's bound property name picks the single setting to write. Path and
        // System have no branch, so changes there write nothing.
        var property = _grid.Columns[e.ColumnIndex].DataPropertyName;

        if (property == nameof(MonitoredFolder.IsEnabled))
        {
            DatabaseManager.Instance.SetMonitoredFolderEnabled(folder.Id, folder.IsEnabled);
            DataChanged = true;
        }
        else if (property == nameof(MonitoredFolder.IncludeSubfolders))
        {
            DatabaseManager.Instance.SetMonitoredFolderIncludeSubfolders(folder.Id, folder.IncludeSubfolders);
            DataChanged = true;
        }
        else if (property == nameof(MonitoredFolder.SendAlerts))
        {
            DatabaseManager.Instance.SetMonitoredFolderSendAlerts(folder.Id, folder.SendAlerts);
            DataChanged = true;
        }
        else if (property == nameof(MonitoredFolder.Snapshots))
        {
            // Snapshots goes through SnapshotsChanged, which may ask for confirmation and sets
            // DataChanged itself.
            SnapshotsChanged(folder);
        }
    }

    /// <summary>
    /// Adds a folder chosen in the folder browser unless it is already listed, then reloads so the
    /// new row appears in the current sort.
    /// </summary>
    private void AddButton_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder to monitor for file changes",
           ShowNewFolderButton = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // The check runs against the in-memory list, and a path that differs only in case, such as
        // D:\Src and d:\src, counts as a duplicate.
        if (_folders.Any(f => f.Path.Equals(dialog.SelectedPath, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "That folder is already being monitored.", "Already added",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Only a SqliteException is caught and shown in a message.
            DatabaseManager.Instance.AddMonitoredFolder(dialog.SelectedPath);
            DataChanged = true;
            LoadFolders();
        }
        catch (SqliteException ex)
        {
            MessageBox.Show(this, "Couldn't add that folder: " + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Replaces the selected folder's path with a newly chosen one. The update is made by the
    /// folder's Id.
    /// </summary>
    private void EditButton_Click(object? sender, EventArgs e)
    {
        // With no current cell the index becomes -1, and the user is told to select a folder.
        var index = _grid.CurrentCell?.RowIndex ?? -1;
        if (index < 0 || index >= _folders.Count)
        {
            MessageBox.Show(this, "Select a folder in the list first.", "No folder selected",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var folder = _folders[index];

        // The browser opens on the current path only when that path still exists. Otherwise it
        // starts with no selection.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the replacement folder to monitor",
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(folder.Path) ? folder.Path : string.Empty
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // Choosing the same path, ignoring case, returns without writing anything.
        if (dialog.SelectedPath.Equals(folder.Path, StringComparison.OrdinalIgnoreCase))
            return;

        // The folder being edited is left out of the duplicate check. Choosing its own path again
        // is already returned as no change.
        if (_folders.Any(f => f.Id != folder.Id && f.Path.Equals(dialog.SelectedPath, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "That folder is already being monitored.", "Already added",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            DatabaseManager.Instance.UpdateMonitoredFolderPath(folder.Id, dialog.SelectedPath);
            DataChanged = true;
            LoadFolders();
        }
        catch (SqliteException ex)
        {
            MessageBox.Show(this, "Couldn't update that folder: " + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// After a Yes/No confirmation, deletes the selected folder by Id and reloads the list.
    /// </summary>
    private void RemoveButton_Click(object? sender, EventArgs e)
    {
        var index = _grid.CurrentCell?.RowIndex ?? -1;
        if (index < 0 || index >= _folders.Count)
        {
            MessageBox.Show(this, "Select a folder in the list first.", "No folder selected",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var folder = _folders[index];
        var confirm = MessageBox.Show(this,
            $"Stop monitoring \"{folder.Path}\"? This only removes it from the watch list; files are untouched.",
            "Confirm remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes)
            return;

        DatabaseManager.Instance.RemoveMonitoredFolder(folder.Id);
        DataChanged = true;
        LoadFolders();
    }

    /// <summary>
    /// Builds the hook group with one row each for HookAgent.ClaudeCode and HookAgent.Codex at y 76
    /// and 126, then the MCP row at 186, and fills all their texts once. The MCP row has to exist
    /// before RefreshHookRows runs, since that method calls RefreshMcpRow.
    /// </summary>
    private GroupBox BuildHooksGroup(int y)
    {
        var group = new GroupBox
        {
            Text = "Connect your agents",
            Location = new Point(14, y),
            Size = new Size(694, 268)
        };

        group.Controls.Add(new Label
        {
            Text = "A pre-edit hook makes the agent ask QuaveNexAI to copy each file just before editing it, so a save you made a " +
                "moment earlier can still be put back by undo (folders with snapshots on). It never blocks or slows an edit noticeably.",
            Location = new Point(14, 24),
            Size = new Size(666, 48)
        });

        AddHookRow(group, HookAgent.ClaudeCode, 76);
        AddHookRow(group, HookAgent.Codex, 126);
        AddMcpRow(group, 186);
        RefreshHookRows();
        return group;
    }

    /// <summary>
    /// Lays out a bold agent name, a two-line muted status and a toggle button, and records the
    /// status and button in _hookRows. Their text and enabled state come from RefreshHookRows,
    /// which replaces the initial "Add Hook" caption.
    /// </summary>
    private void AddHookRow(GroupBox group, HookAgent agent, int y)
    {
        var name = new Label
        {
            Text = HookInput.AgentName(agent),
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(14, y + 6),
            Size = new Size(120, 22)
        };
        var status = new Label
        {
            Location = new Point(138, y + 6),
            Size = new Size(400, 44),
            ForeColor = Theme.Current.TextMuted
        };
        var button = UiStyle.CreateButton("Add Hook", 548, y, UiStyle.WideButtonWidth);
        // The lambda captures this row's agent, so each button toggles only its own hook.
        button.Click += (s, e) => ToggleHook(agent);

        group.Controls.AddRange(new Control[] { name, status, button });
        _hookRows[agent] = (status, button);
    }

    private void AddMcpRow(GroupBox group, int y)
    {
        // A divider between the agent hooks above and this row.
        group.Controls.Add(new Label
        {
            BorderStyle = BorderStyle.Fixed3D,
            Location = new Point(14, y - 10),
            Size = new Size(666, 2)
        });

        var name = new Label
        {
            Text = "Your assistant",
            Font = new Font(Font, FontStyle.Bold),
            Location = new Point(14, y + 6),
            Size = new Size(120, 22)
        };
        // The status text is set by RefreshMcpRow.
        _mcpStatus = new Label
        {
            Location = new Point(138, y + 6),
            Size = new Size(212, 70),
            ForeColor = Theme.Current.TextMuted
        };

        // Other MCP clients (Claude Code, Codex, Cursor...) take their own settings in their own file;
        // this copies the ready-made lines so it's a paste rather than a hand edit. Claude Desktop is
        // the one QuaveNexAI can add to itself (and remove again), below.
        var copy = UiStyle.CreateButton("Copy Setup", 356, y, 114);
        // Copies the installer's setup text to the clipboard. Any exception is shown in a message
        // rather than thrown.
        copy.Click += (s, e) =>
        {
            try
            {
                Clipboard.SetText(_mcpInstaller.SetupText());
                MessageBox.Show(this,
                    "The setup for any MCP client (and the lines for Claude Code and Codex) is on the clipboard.",
                    "QuaveNexAI - MCP Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't copy to the clipboard: " + ex.Message, "QuaveNexAI - Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // The caption and enabled state are set by RefreshMcpRow, which flips this one button
        // between adding and removing.
        _mcpButton = UiStyle.CreateButton("Add to Claude Desktop", 492, y, 186);
        _mcpButton.Click += (s, e) => ToggleMcp();
        new ToolTip().SetToolTip(copy, "Settings to paste into any MCP client: Claude Code, Codex, Cursor...");

        group.Controls.AddRange(new Control[] { name, _mcpStatus, copy, _mcpButton });
    }

    /// <summary>
    /// Sets the button caption from IsInstalled and picks one of three status texts. A missing
    /// server program outranks the installed state, so that message shows even while the entry is
    /// installed.
    /// </summary>
    private void RefreshMcpRow()
    {
        var installed = _mcpInstaller.IsInstalled();
        _mcpButton.Text = installed ? "Remove from Claude Desktop" : "Add to Claude Desktop";
        // The same rule applies here: removal is always allowed, but adding needs both the server
        // program and Claude Desktop.
        _mcpButton.Enabled = installed || (_mcpInstaller.ServerProgramExists && _mcpInstaller.ClaudeDesktopFound);

        // The status reads in this order: the server program is missing, the entry is installed,
        // or it is not yet added.
        _mcpStatus.Text = !_mcpInstaller.ServerProgramExists
            ? "Install or update the QuaveNexAI Monitor service first: the MCP server is installed beside it."
            : installed
                ? "Added to Claude Desktop: ask it \"what did the agent change today?\" Read-only; no file contents; no undo."
                : "Lets your assistant (MCP) answer \"what did the agent change?\" from QuaveNexAI's log. Read-only; no file contents.";
    }

    /// <summary>
    /// Removes the entry when it is installed and installs it otherwise. Only InvalidDataException,
    /// IOException and UnauthorizedAccessException are reported, and any other exception leaves the
    /// method without the refresh below. After success or a reported failure, the row is refreshed
    /// from what is actually installed.
    /// </summary>
    private void ToggleMcp()
    {
        try
        {
            if (_mcpInstaller.IsInstalled())
                _mcpInstaller.Remove();
            else
            {
                _mcpInstaller.Install();
                // The confirmation names the config path and the backup suffix. Removal shows no
                // message.
                MessageBox.Show(this,
                    $"QuaveNexAI's MCP server is added to Claude Desktop ({_mcpInstaller.ConfigPath}; a copy of the file as it was is beside it, " +
                    $"ending {".quavenex-backup"}).{Environment.NewLine}{Environment.NewLine}Quit and restart Claude Desktop to use it.",
                    "QuaveNexAI - MCP Server Added", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "QuaveNexAI - Couldn't Change Claude Desktop's Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RefreshMcpRow();
    }

    /// <summary>
    /// Updates the MCP row and every hook row in place. HookProgramExists is read once and shared
    /// by all the rows.
    /// </summary>
    private void RefreshHookRows()
    {
        RefreshMcpRow();
        var programExists = _hookInstaller.HookProgramExists;
        foreach (var (agent, (status, button)) in _hookRows)
        {
            var installed = _hookInstaller.IsInstalled(agent);
            button.Text = installed ? "Remove Hook" : "Add Hook";
            // A hook that is already installed can always be removed, even when the hook program
            // is missing; it can only be added when the program exists.
            button.Enabled = installed || programExists;

            if (!installed)
            {
                status.Text = programExists
                    ? $"Not added. Adds itself to {_hookInstaller.ConfigPath(agent)}."
                    : "Install or update the QuaveNexAI Monitor service first: the hook is installed beside it.";
            }
            else
            {
                // The last-run time is looked up by the agent's display name, the same string
                // AddHookRow shows. A stored time from five minutes ago reads "Last ran 5 minutes
                // ago." through Ago.
                var seen = DatabaseManager.Instance.GetHookSeenUtc(HookInput.AgentName(agent));
                // The Codex approval hint is shown only while the hook has never run, since a
                // first run implies it was approved.
                status.Text = "Added. " + (seen is { } last ? $"Last ran {Ago(last)}." : "Hasn't run yet.") +
                    (agent == HookAgent.Codex && seen is null
                        ? " Codex asks you to approve a new hook once: type /hooks in Codex."
                        : "");
            }
        }
    }

    // A config file the installer refuses is reported with its reason.
    private void ToggleHook(HookAgent agent)
    {
        // The name is read before the try so the failure dialog's title can include it.
        var name = HookInput.AgentName(agent);
        try
        {
            // The installed state is read again here rather than taken from the button caption.
            if (_hookInstaller.IsInstalled(agent))
                _hookInstaller.Remove(agent);
            else
            {
                _hookInstaller.Install(agent);
                MessageBox.Show(this,
                    $"The hook is added to {_hookInstaller.ConfigPath(agent)} " +
                    $"(a copy of the file as it was is beside it, ending {".quavenex-backup"}).{Environment.NewLine}{Environment.NewLine}" +
                    (agent == HookAgent.Codex
                        ? "Codex asks you to approve a new hook once: type /hooks in Codex and trust QuaveNexAI's."
                        : $"{name} picks it up straight away, in every project."),
                    "QuaveNexAI - Hook Added", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, $"QuaveNexAI - Couldn't Change the {name} Hook",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Refreshes every row, the MCP row included, so captions and status follow what is now
        // installed, even after a reported failure.
        RefreshHookRows();
    }

    /// <summary>
    /// Appends a note and mutes the colour for Path cells whose path is in MissingFolders. Only the
    /// displayed text changes.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Paths in MissingFolders are matched ignoring case. They are shown in the muted colour
        // with a note, and the underlying value is left unchanged.
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].DataPropertyName != "Path")
            return;

        // A null or non-string value is left to default formatting.
        if (e.Value is not string path)
            return;

        // Contains with OrdinalIgnoreCase scans MissingFolders for each formatted Path cell.
        if (!MissingFolders.Contains(path, StringComparer.OrdinalIgnoreCase))
            return;

        e.Value = path + "   (not found - watched when it appears)";
        e.CellStyle.ForeColor = Theme.Current.TextMuted;
        // FormattingApplied tells the grid that the value is final display text, so it isn't
        // formatted again.
        e.FormattingApplied = true;
        // The tooltip is set on the cell itself while it is formatted, so it stays with that cell
        // afterwards.
        _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText =
            "This folder doesn't exist right now. It stays on the list and QuaveNexAI starts watching it as soon as it appears.";
    }

    /// <summary>
    /// Up to two minutes reads "just now", under an hour in whole minutes, and under a day in whole
    /// hours (so 90 minutes reads "1 hour ago"). Anything older falls back to a local date and
    /// time.
    /// </summary>
    private static string Ago(DateTime utc)
    {
        // A timestamp in the future gives a negative span, which is under two minutes and reads
        // "just now".
        var ago = DateTime.UtcNow - utc;
        if (ago < TimeSpan.FromMinutes(2)) return "just now";
        // Minutes are truncated, so 2 minutes 59 seconds reads "2 minutes ago". The two-minute
        // floor above means this branch never says "1 minutes".
        if (ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} minutes ago";
        // Hours are truncated and are singular only for one whole hour. 119 minutes gives "1 hour
        // ago" and 120 gives "2 hours ago".
        if (ago < TimeSpan.FromDays(1)) return $"{(int)ago.TotalHours} hour{((int)ago.TotalHours == 1 ? "" : "s")} ago";
        // From one day on, the time is shown in local time as weekday, month/day and a 12-hour
        // clock.
        return utc.ToLocalTime().ToString("ddd M/d h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Builds the agent-rule grid, its add, edit and delete buttons and the hooks group, then loads
    /// the rules. The grid is filled row by row rather than bound, and each row's Tag points at its
    /// AgentRule, so the handlers reach the rule through the row.
    /// </summary>
    private TabPage BuildAgentsTab()
    {
        var tab = new TabPage("Agents") { Padding = new Padding(12) };

        var explanation = new Label
        {
            Text = "QuaveNexAI names the AI agent behind a change when the program that made it - or one that started it - matches a rule below. " +
                "Untick Watch to stop naming an agent: its changes are still logged with their program, but get no agent, tag or session.",
            Location = new Point(14, 14),
            Size = new Size(694, 60)
        };

        _agentsGrid = new BufferedDataGridView
        {
            Location = new Point(14, 76),
            Size = new Size(694, 206),
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.Fixed3D
        };
        // The Watch column is the only editable one. Its value is the bool from rule.Enabled.
        _agentsGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Watch", Width = 55 });
        _agentsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Agent", Width = 200, ReadOnly = true });
        _agentsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Program", Width = 110, ReadOnly = true });
        _agentsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Command line contains",
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 140
        });
        _agentsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rule", Width = 70, ReadOnly = true });
        // Sorting is turned off so row positions always match _agentRules and the order
        // LoadAgentRules chose.
        foreach (DataGridViewColumn col in _agentsGrid.Columns)
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
        _agentsGrid.CurrentCellDirtyStateChanged += (s, e) =>
        {
            // Only the Watch checkbox is committed on every click; the other columns are
            // read-only.
            if (_agentsGrid.IsCurrentCellDirty && _agentsGrid.CurrentCell?.ColumnIndex == AgentWatchColumn)
                _agentsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _agentsGrid.CellValueChanged += AgentsGrid_CellValueChanged;
        // The selection decides which buttons are enabled, since built-in rules can't be edited or
        // deleted.
        _agentsGrid.SelectionChanged += (s, e) => UpdateAgentButtons();
        _agentsGrid.CellDoubleClick += (s, e) =>
        {
            // A double-click on the Watch column only toggles the tick and doesn't open the
            // editor.
            if (e.RowIndex >= 0 && e.ColumnIndex != AgentWatchColumn)
                EditAgent();
        };

        // Draw the logo and its name on one line, rather than the name underneath: the agent column
        // is narrow, and a logo on its own is meaningless.
        _agentsGrid.CellPainting += AgentsGrid_CellPainting;

        // The buttons are created before LoadAgentRules runs below, because it ends by calling
        // UpdateAgentButtons.
        _addAgentButton = MakeButton("Add Agent...", 14, 290, (s, e) => AddAgent());
        _editAgentButton = MakeButton("Edit...", 142, 290, (s, e) => EditAgent());
        _deleteAgentButton = MakeButton("Delete", 270, 290, (s, e) => DeleteAgent());

        var builtInNote = new Label
        {
            Text = "Built-in rules come with QuaveNexAI and are updated by new versions: you can switch them off, but not change or delete them.",
            Location = new Point(14, 328),
            Size = new Size(694, 36),
            ForeColor = Theme.Current.TextMuted
        };

        // BuildHooksGroup(366) is called while the tab's controls are added, so the hook rows are
        // filled during construction too.
        tab.Controls.AddRange(new Control[] {
            explanation, _agentsGrid,
            _addAgentButton, _editAgentButton, _deleteAgentButton,
            builtInNote,
            BuildHooksGroup(366)
        });

        LoadAgentRules();
        return tab;
    }

    /// <summary>
    /// Re-reads all rules, refills the grid and, when select holds an Id, selects that row. With
    /// select null no row matches, because an Id never equals null.
    /// </summary>
    private void LoadAgentRules(long? select = null)
    {
        _loadingAgents = true;
        try
        {
            // The "quavenex" rule is never listed, so it can't be switched off from here.
            // Built-in rules come first, then the user's own, each group in SortOrder and then Id
            // order, so a new rule lands in a stable place.
            _agentRules = DatabaseManager.Instance.GetAgentRules().Where(r => r.RuleKey != "quavenex")
                .OrderBy(r => !r.IsBuiltIn ? 1 : 0).ThenBy(r => r.SortOrder).ThenBy(r => r.Id).ToList();
            // Any value-change events raised while rows are cleared and added are ignored through
            // _loadingAgents.
            _agentsGrid.Rows.Clear();
            foreach (var rule in _agentRules)
            {
                // Cell values follow the column order: Watch, Agent, Program (the rule's Image,
                // blank when null), the command-line text, and Built-in or Yours.
                var index = _agentsGrid.Rows.Add(rule.Enabled, rule.Agent, rule.Image ?? "",
                    rule.CommandLineContains ?? "", rule.IsBuiltIn ? "Built-in" : "Yours");
                // Tag holds the rule object, which SelectedAgentRule, the CellPainting handler and
                // the CellValueChanged handler read.
                _agentsGrid.Rows[index].Tag = rule;
                // After an add or an edit, the row with that Id is selected again. Cell 1 is used
                // as the current cell so the Watch checkbox isn't what gets focus.
                if (rule.Id == select)
                {
                    _agentsGrid.ClearSelection();
                    _agentsGrid.Rows[index].Selected = true;
                    _agentsGrid.CurrentCell = _agentsGrid.Rows[index].Cells[1];
                }
            }
        }
        finally
        {
            _loadingAgents = false;
        }
        // Button state is updated after the flag is cleared, from whichever row ended up selected.
        UpdateAgentButtons();
    }

    /// <summary>Built-in rules can be switched off but not edited or removed.</summary>
    private AgentRule? SelectedAgentRule =>
        _agentsGrid.SelectedRows.Count > 0 ? _agentsGrid.SelectedRows[0].Tag as AgentRule : null;

    /// <summary>
    /// Edit and Delete are enabled only for a selected user rule. With nothing selected the pattern
    /// fails and both are disabled.
    /// </summary>
    private void UpdateAgentButtons()
    {
        var mine = SelectedAgentRule is { IsBuiltIn: false };
        _editAgentButton.Enabled = mine;
        _deleteAgentButton.Enabled = mine;
    }

    /// <summary>
    /// Saves a Watch tick for the row's rule. It is ignored during a reload, on header rows, on
    /// other columns and on rows with no rule in Tag.
    /// </summary>
    private void AgentsGrid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (_loadingAgents || e.RowIndex < 0 || e.ColumnIndex != AgentWatchColumn) return;
        if (_agentsGrid.Rows[e.RowIndex].Tag is not AgentRule rule) return;

        // The check uses "is true" so that a null or non-bool cell value counts as off.
        var enabled = _agentsGrid.Rows[e.RowIndex].Cells[AgentWatchColumn].Value is true;
        // After the write, the in-memory rule is updated too, so the Tag stays in step without a
        // reload.
        DatabaseManager.Instance.SetAgentRuleEnabled(rule.Id, enabled);
        rule.Enabled = enabled;
        DataChanged = true;
    }

    private void AgentsGrid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only the Agent column (index 1) is painted by hand. Rows whose agent has no colour tag
        // fall through to normal painting.
        if (e.RowIndex < 0 || e.ColumnIndex != 1 || e.Graphics is null) return;
        if (_agentsGrid.Rows[e.RowIndex].Tag is not AgentRule rule) return;

        // AgentColors.For takes the agent name and the EditorAmbiguous flag, and returns null when
        // there is no tag to draw.
        var tag = AgentColors.For(rule.Agent, rule.EditorAmbiguous);
        if (tag is null) return;

        // The background is painted first, selection colour included, then the logo and name.
        // Handled stops the grid drawing its own text over them.
        e.PaintBackground(e.ClipBounds, true);
        AgentColors.Paint(e.Graphics, e.CellBounds, rule.Agent, tag.Value,
            e.CellStyle?.Font ?? _agentsGrid.Font);
        e.Handled = true;
    }

    /// <summary>
    /// Shows the rule editor and adds the result. The new Id is passed to LoadAgentRules so the
    /// added rule is selected, and any exception from the add is shown in a message.
    /// </summary>
    private void AddAgent()
    {
        using var form = new AgentRuleForm();
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var id = DatabaseManager.Instance.AddAgentRule(form.Rule);
            DataChanged = true;
            LoadAgentRules(id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't add the agent: " + ex.Message, "QuaveNexAI - Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the editor on the selected user rule, saves form.Rule, then reloads and selects the
    /// rule again by its Id.
    /// </summary>
    private void EditAgent()
    {
        // The Edit and Delete buttons are already disabled for built-in rules. These guards also
        // cover the double-click path, which doesn't check the buttons.
        if (SelectedAgentRule is not { IsBuiltIn: false } rule) return;
        using var form = new AgentRuleForm(rule);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            DatabaseManager.Instance.UpdateAgentRule(form.Rule);
            DataChanged = true;
            LoadAgentRules(rule.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save the agent: " + ex.Message, "QuaveNexAI - Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Deletes the selected user rule after confirmation and reloads with no selection.
    /// </summary>
    private void DeleteAgent()
    {
        if (SelectedAgentRule is not { IsBuiltIn: false } rule) return;
        if (MessageBox.Show(this,
            $"Delete the agent rule \"{rule.Agent}\"?\n\nChanges already logged keep their agent name. New changes by its programs are logged without one.",
            "Delete Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        DatabaseManager.Instance.DeleteAgentRule(rule.Id);
        DataChanged = true;
        LoadAgentRules();
    }

    // ----- License -----

    private Label _licenseStatus = null!;
    /// <summary>
    /// The License tab's controls, created by BuildLicenseTab and updated by ShowLicense and
    /// ApplyLicense.
    /// </summary>
    private Label _licenseProblem = null!;
    private TextBox _licenseKey = null!;
    private Button _removeLicense = null!;
    private Button _getPro = null!;

    /// <summary>
    /// Builds the status group, whose Remove Key and Get Pro buttons share one position, and the
    /// key entry group, then shows the current license state.
    /// </summary>
    private TabPage BuildLicenseTab()
    {
        var tab = new TabPage("License") { Padding = new Padding(12) };

        // Where you stand.
        var statusGroup = new GroupBox
        {
            Text = "QuaveNexAI Pro",
            Location = new Point(14, 14),
            Size = new Size(694, 140)
        };
        _licenseStatus = new Label { Location = new Point(18, 28), Size = new Size(660, 64) };

        _removeLicense = UiStyle.CreateButton("Remove Key...", 18, 98, 130);
        _removeLicense.Click += (s, e) => RemoveLicense();
        _getPro = UiStyle.CreateButton("Get Pro ($19)...", 18, 98, 130);
        _getPro.Click += (s, e) =>
        {
            // With UseShellExecute set, the address is handed to the shell to open in the default
            // browser. If that fails, the message repeats the address.
            try { Process.Start(new ProcessStartInfo("https://shop.example/buy/") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "The page didn't open: " + ex.Message + "\n\nIt's at https://shop.example/buy/", "QuaveNexAI", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        statusGroup.Controls.AddRange(new Control[] { _licenseStatus, _removeLicense, _getPro });

        // The key itself.
        var keyGroup = new GroupBox
        {
            Text = "Enter a key",
            Location = new Point(14, 166),
            Size = new Size(694, 220)
        };
        keyGroup.Controls.Add(new Label
        {
            Text = "Paste the key from your QuaveNexAI Pro email (it starts with FSQ1-). It's checked on this PC; nothing is sent anywhere.",
            Location = new Point(18, 28),
            Size = new Size(660, 40)
        });
        // Multiline lets a long key wrap. ApplyLicense passes the raw text to License.Save.
        _licenseKey = new TextBox
        {
            Location = new Point(18, 72),
            Size = new Size(658, 70),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            PlaceholderText = "FSQ1-…"
        };
        var apply = UiStyle.CreateButton("Use This Key", 18, 152, 130);
        apply.Click += (s, e) => ApplyLicense();
        _licenseProblem = new Label
        {
            Location = new Point(178, 156),
            Size = new Size(500, 44),
            ForeColor = Theme.Current.Error
        };
        keyGroup.Controls.AddRange(new Control[] { _licenseKey, apply, _licenseProblem });

        tab.Controls.AddRange(new Control[] { statusGroup, keyGroup });
        ShowLicense();
        return tab;
    }

    /// <summary>
    /// Sets the status text from the current Pro state and shows one of the two status buttons.
    /// </summary>
    private void ShowLicense()
    {
        // The trial end date is formatted in en-US, whatever the user's culture. The fallback text
        // covers every state that is neither licensed nor trial-ended.
        var pro = Trial.Current(DatabaseManager.Instance, DateTime.UtcNow);
        // TrialEndsUtc may be null. Then ends is null, and it inserts as empty text in the
        // messages below.
        var ends = pro.TrialEndsUtc?.ToLocalTime().ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        // The Licensed case relies on pro.License being set for that state. Every other state
        // apart from MonitoringOnly gets the trial text, where DaysLeft 1 reads "1 day" and 3
        // reads "3 days".
        _licenseStatus.Text = pro.State switch
        {
            ProState.Licensed =>
                $"QuaveNexAI Pro {pro.License!.Major}.x, licensed to {pro.License.Name} ({pro.License.Email}).",
            ProState.MonitoringOnly =>
                "Monitoring only: your trial ended " + ends + ", so new changes aren't protected. The log and alerts go on, and copies already kept can still be " +
                "restored. Pro is $19, one-time, at shop.example.",
            _ =>
                $"Pro trial: {(pro.DaysLeft == 1 ? "1 day" : $"{pro.DaysLeft} days")} left (ends {ends}). Everything in Pro is on until then. " +
                "Pro is $19, one-time, at shop.example."
        };
        _removeLicense.Visible = pro.State == ProState.Licensed;
        // Remove Key and Get Pro sit at the same spot, so exactly one of them is visible.
        _getPro.Visible = !_removeLicense.Visible;
    }

    /// <summary>
    /// Tries to save the pasted key. On failure the reason text is shown, and a null reason clears
    /// the label.
    /// </summary>
    private void ApplyLicense()
    {
        // License.Save returns the license, or null with a reason, and only a non-null license
        // counts as success.
        var (license, reason) = Services.License.Save(DatabaseManager.Instance, _licenseKey.Text);
        _licenseProblem.Text = reason ?? "";
        // A failed key leaves its text in the box with the reason beside it; a good key clears
        // both.
        if (license == null) return;

        _licenseKey.Text = "";
        DataChanged = true;
        ShowLicense();
        MessageBox.Show(this, "Thank you! QuaveNexAI Pro is on, licensed to " + license.Name + ".",
            "QuaveNexAI Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The confirmation defaults to No, so Enter alone doesn't remove the key.
    /// </summary>
    private void RemoveLicense()
    {
        if (MessageBox.Show(this, "Remove the Pro key from this PC? You can paste it again at any time.",
            "Remove Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        Services.License.Remove(DatabaseManager.Instance);
        DataChanged = true;
        ShowLicense();
    }

    // ----- Snapshots (agent undo) -----

    private NumericUpDown _maxFileMegabytes = null!;
    /// <summary>
    /// Snapshot limit controls. Their values are compared with _limitsAsLoaded when the dialog
    /// closes.
    /// </summary>
    private NumericUpDown _keepDays = null!;
    private NumericUpDown _maxStoreGigabytes = null!;
    private TextBox _skipFolders = null!;
    private TextBox _skipTypes = null!;
    private Label _storeReadout = null!;
    // The limit fields as last shown, so committing writes only when something actually changed.
    private (long FileBytes, string Folders, string Types, int Days, long StoreBytes) _limitsAsLoaded;

    /// <summary>
    /// Builds the limits group and the store group. The limit boxes are committed together on
    /// close. Clear History goes to the Monitor service at once, and Restore Defaults only fills
    /// the boxes.
    /// </summary>
    private TabPage BuildSnapshotsTab()
    {
        var tab = new TabPage("Snapshots") { Padding = new Padding(12) };

        var intro = new Label
        {
            Text = "Snapshots keep a copy of each file in the folders you choose, so an AI agent's session " +
                   "can be undone (Agent Sessions > Undo Session...). Turn them on per folder in the General " +
                   "tab's folder list. They need the QuaveNexAI Monitor service.",
            Location = new Point(18, 14),
            Size = new Size(670, 64)
        };

        var limits = new GroupBox { Text = "Limits (all folders)", Location = new Point(14, 84), Size = new Size(694, 290) };
        // File size is entered in whole megabytes from 1 to 4096 and converted to bytes in
        // ReadLimits.
        _maxFileMegabytes = AddLimitRow(limits, "Largest file stored (MB)",
            "Larger files are recorded but not copied; undo can't restore them.", 28, 1, 4096, 1, 0);
        _keepDays = AddLimitRow(limits, "Keep history for (days)",
            "Older copies are removed in the daily clean-up.", 82, 1, 3650, 1, 0);
        // Store size allows one decimal, from 0.1 to 1024 GB in steps of 0.5.
        _maxStoreGigabytes = AddLimitRow(limits, "Total store size (GB)",
            "Over this, the copies used longest ago are removed first.", 136, 0.1M, 1024, 0.5M, 1);

        limits.Controls.Add(new Label
        {
            Text = "Also skip folders named:", Location = new Point(18, 192), AutoSize = true
        });
        _skipFolders = new TextBox { Location = new Point(220, 188), Size = new Size(456, 25),
            PlaceholderText = "e.g. dist; .venv; build" };
        limits.Controls.Add(_skipFolders);
        // The always-skipped lists come from SnapshotPolicy and are only displayed. The text boxes
        // hold the user's extra entries.
        limits.Controls.Add(new Label
        {
            Text = "Always skipped: " + string.Join(", ", SnapshotPolicy.BuiltInSkipFolders),
            Location = new Point(220, 214), AutoSize = true, ForeColor = Theme.Current.TextMuted
        });
        limits.Controls.Add(new Label
        {
            Text = "Also skip file types:", Location = new Point(18, 242), AutoSize = true
        });
        _skipTypes = new TextBox { Location = new Point(220, 238), Size = new Size(456, 25),
            PlaceholderText = "e.g. .log; .tmp; .pdb" };
        limits.Controls.Add(_skipTypes);
        limits.Controls.Add(new Label
        {
            Text = "Always skipped: " + string.Join(", ", SnapshotPolicy.BuiltInSkipExtensions),
            Location = new Point(220, 264), AutoSize = true, ForeColor = Theme.Current.TextMuted
        });

        var store = new GroupBox { Text = "Snapshot store", Location = new Point(14, 386), Size = new Size(694, 170) };
        _storeReadout = new Label { Location = new Point(18, 28), Size = new Size(660, 70) };
        var clear = UiStyle.CreateButton("Clear History...", 18, 112, 130);
        clear.Click += (s, e) => ClearSnapshotHistory();
        var restoreDefaults = UiStyle.CreateButton("Restore Defaults", 162, 112, 130);
        restoreDefaults.Click += (s, e) =>
        {
            // The values only go into the boxes. The write happens on close, because the limits
            // then differ from _limitsAsLoaded unless they already matched.
            _maxFileMegabytes.Value = 25; _keepDays.Value = SnapshotPolicy.DefaultKeepDays; _maxStoreGigabytes.Value = 2;
            _skipFolders.Text = _skipTypes.Text = "";
        };
        store.Controls.AddRange(new Control[] { _storeReadout, clear, restoreDefaults });

        tab.Controls.AddRange(new Control[] { intro, limits, store });
        return tab;
    }

    /// <summary>
    /// Adds a title, a muted description 22 pixels below it and a right-aligned NumericUpDown with
    /// the given range, step and decimal places, and returns the box.
    /// </summary>
    private static NumericUpDown AddLimitRow(Control parent, string title, string description, int y,
        decimal minimum, decimal maximum, decimal increment, int decimals)
    {
        parent.Controls.Add(new Label { Text = title, Location = new Point(18, y), AutoSize = true });
        parent.Controls.Add(new Label
        {
            Text = description, Location = new Point(18, y + 22), Size = new Size(520, 22),
            ForeColor = Theme.Current.TextMuted
        });
        var box = new NumericUpDown
        {
            Location = new Point(556, y - 2), Size = new Size(120, 25),
            Minimum = minimum, Maximum = maximum, Increment = increment,
            DecimalPlaces = decimals, ThousandsSeparator = true
        };
        parent.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Fills the snapshot limit boxes from the stored policy and the user's skip lists, then
    /// records the baseline and shows the store readout.
    /// </summary>
    private void LoadSnapshotSettings()
    {
        var db = DatabaseManager.Instance;
        var policy = db.GetSnapshotPolicy();
        // Stored values outside the box's range are clamped before assignment, because setting
        // NumericUpDown.Value outside Minimum..Maximum throws. Integer division drops the part
        // below a megabyte, so 30,000,000 bytes shows as 28.
        _maxFileMegabytes.Value = Math.Clamp(policy.MaxFileBytes / (1024 * 1024),
            _maxFileMegabytes.Minimum, _maxFileMegabytes.Maximum);
        // Days are clamped to the box's range of 1 to 3650.
        _keepDays.Value = Math.Clamp(policy.KeepDays, _keepDays.Minimum, _keepDays.Maximum);
        // Converted to gigabytes and rounded to the one decimal the box shows: 2,684,354,560 bytes
        // becomes 2.5.
        _maxStoreGigabytes.Value = Math.Clamp(Math.Round(policy.MaxStoreBytes / 1073741824M, 1),
            _maxStoreGigabytes.Minimum, _maxStoreGigabytes.Maximum);
        // The lists are shown joined by "; ". Normalize later accepts either separator.
        _skipFolders.Text = string.Join("; ", db.GetSnapshotUserSkipFolders());
        _skipTypes.Text = string.Join("; ", db.GetSnapshotUserSkipExtensions());
        // This baseline is taken after the boxes are filled, so the values shown on load count as
        // unchanged. A limit stored outside a box's range (so clamped above) is only written back
        // if the user changes something.
        _limitsAsLoaded = ReadLimits();
        ShowStoreReadout();
    }

    /// <summary>
    /// Byte counts are worked out from the boxes as they are now. For example 25 MB is 26,214,400
    /// bytes, and 2.5 GB is 2,684,354,560 bytes. The skip lists are normalised so that spacing or
    /// separator changes alone don't count as a change.
    /// </summary>
    private (long FileBytes, string Folders, string Types, int Days, long StoreBytes) ReadLimits() =>
        ((long)_maxFileMegabytes.Value * 1024 * 1024, Normalize(_skipFolders.Text),
         Normalize(_skipTypes.Text), (int)_keepDays.Value, (long)(_maxStoreGigabytes.Value * 1024 * 1024 * 1024));

    /// <summary>
    /// Either ';' or ',' separates entries, and blanks and padding are dropped: " dist,
    /// .venv;;build " becomes "dist;.venv;build".
    /// </summary>
    private static string Normalize(string list) =>
        string.Join(";", list.Split(';', ',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0));

    /// <summary>
    /// Writes the snapshot limits on close, but only when something differs from the baseline.
    /// </summary>
    private void CommitSnapshotSettings()
    {
        if (_isLoading) return;
        var limits = ReadLimits();
        // Tuple equality compares the five normalised fields, so closing the dialog with untouched
        // limits writes nothing and leaves DataChanged as it was.
        if (limits == _limitsAsLoaded) return;
        // The normalised strings are split back into arrays. RemoveEmptyEntries turns an empty
        // list into an empty array rather than one blank entry.
        DatabaseManager.Instance.SetSnapshotLimits(limits.FileBytes,
            limits.Folders.Split(';', StringSplitOptions.RemoveEmptyEntries),
            limits.Types.Split(';', StringSplitOptions.RemoveEmptyEntries), limits.Days, limits.StoreBytes);
        // The baseline moves to what was just written.
        _limitsAsLoaded = limits;
        DataChanged = true;
    }

    /// <summary>
    /// Shows the store statistics and the last clean-up. If a read fails, the error text goes into
    /// the readout instead of being thrown.
    /// </summary>
    private void ShowStoreReadout()
    {
        try
        {
            var db = DatabaseManager.Instance;
            var stats = db.GetSnapshotStats();
            var last = db.GetLastSnapshotCleanupUtc();
            // With no stored copies, only the folder count is shown. Otherwise the readout gives
            // versions, copies, on-disk and original sizes through FormatBytes, and the last
            // clean-up time or the lack of one.
            _storeReadout.Text = stats.Copies == 0
                ? $"No copies stored yet. Snapshots are on in {stats.FoldersOn:N0} folder(s)."
                : $"{stats.Versions:N0} file versions kept, in {stats.Copies:N0} stored copies: " +
                  $"{FormatBytes(stats.StoredBytes)} on disk (from {FormatBytes(stats.OriginalBytes)} of files). " +
                  $"Snapshots are on in {stats.FoldersOn:N0} folder(s).\n" +
                  (last is { } cleanup
                      ? "Last clean-up: " + cleanup.ToLocalTime().ToString("ddd M/d h:mm tt", System.Globalization.CultureInfo.CurrentCulture) + "."
                      : "No clean-up yet.");
        }
        catch (Exception ex)
        {
            _storeReadout.Text = "Couldn't read the store's size: " + ex.Message;
        }
    }

    /// <summary>
    /// Units are powers of 1024, with one decimal for GB and MB and none for KB: 1,572,864 bytes
    /// reads "1.5 MB", and 1,536 bytes reads "2 KB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):N1} GB" :
        bytes >= 1024L * 1024 ? $"{bytes / (1024.0 * 1024):N1} MB" :
        bytes >= 1024 ? $"{bytes / 1024.0:N0} KB" : $"{bytes:N0} bytes";

    // The Monitor service deletes the store; this process only asks it to.
    private void ClearSnapshotHistory()
    {
        // OKCancel defaults to Cancel, so Enter alone doesn't clear the history.
        if (MessageBox.Show(this,
            "Delete every stored copy and the file history?\n\n" +
            "No agent session from before now can be undone afterwards, and undos already done can't be undone. " +
            "Folders with snapshots on take a fresh baseline straight away.",
            "Clear History", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;

        // UseWaitCursor is set around the blocking call and cleared in finally even if Send
        // throws.
        UseWaitCursor = true;
        ServiceResponse? response;
        try
        {
            // The client is disposed when the try block ends.
            using var client = new ServiceClient();
            // The one-minute wait leaves room for the service to delete a large store before the
            // call gives up.
            response = client.Send(new ServiceRequest("clear-snapshots"), TimeSpan.FromMinutes(1));
        }
        finally
        {
            UseWaitCursor = false;
        }
        // A null response is taken to mean the service couldn't be reached. A reply that isn't Ok
        // carries the service's own error text.
        if (response == null)
            MessageBox.Show(this, "Clearing the history needs the QuaveNexAI Monitor service, and it isn't running.",
                "Clear History", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (!response.Ok)
            MessageBox.Show(this, "Couldn't clear the history: " + response.Error, "Clear History",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        // The readout is refreshed after every outcome, whether the clear succeeded or not.
        ShowStoreReadout();
    }

    // The Snapshots column can't be edited on system folders.
    private void Grid_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        // Only the Snapshots cell is blocked, and only for auto-added system folders.
        if (e.RowIndex < 0 || e.RowIndex >= _folders.Count || _grid.Columns[e.ColumnIndex].DataPropertyName != nameof(MonitoredFolder.Snapshots))
            return;
        // Cancelling here keeps the checkbox from changing at all, so CellValueChanged never sees
        // a Snapshots edit on a system folder.
        if (_folders[e.RowIndex].IsSystemAutoAdded)
            e.Cancel = true;
    }

    // Turning snapshots off for a folder that already has history is asked first, since its
    // earlier sessions can no longer be undone afterwards.
    private void SnapshotsChanged(MonitoredFolder folder)
    {
        // Only a folder that already has history (SnapshotsFromUtc set) is asked about; turning
        // snapshots on, or off where nothing was kept, goes straight through to the database.
        if (!folder.Snapshots && folder.SnapshotsFromUtc != null &&
            MessageBox.Show(this,
                $"Turn snapshots off for {folder.Path}?\n\nAgent sessions in this folder can no longer be undone, including earlier ones.",
                "Snapshots", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            // The grid has already committed the unticked value into the folder object, so Cancel
            // puts it back by hand and rebinds. _isLoading stops that rebind from firing
            // CellValueChanged again and reaching this method a second time.
            _isLoading = true;
            try { folder.Snapshots = true; _bindingSource.ResetBindings(false); }
            finally { _isLoading = false; }
            return;
        }
        // The database gets the folder's new value, whether on or off.
        DatabaseManager.Instance.SetMonitoredFolderSnapshots(folder.Id, folder.Snapshots);
        // Once off, the in-memory folder loses its start time, so ticking and unticking again in
        // this same dialog doesn't ask a second time.
        if (!folder.Snapshots)
            folder.SnapshotsFromUtc = null;
        DataChanged = true;
        // The readout is refreshed because its count of folders with snapshots on may have
        // changed.
        ShowStoreReadout();
    }
}
