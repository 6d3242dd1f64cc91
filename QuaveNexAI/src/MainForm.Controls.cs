/*
 * Builds the main window's menus, checked-row command buttons, a virtual-mode event grid, status
 * strip and tray menu, wiring each control's events to this class's handlers.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using QuaveNex.Models;
using QuaveNex.Services;

namespace QuaveNex;

/// <summary>The QuaveNexAI main window: a live table of file events,
/// with commands that act on the rows you check (copy, delete, comment and
/// export) and filters to find what you need.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Because the grid is in virtual mode, cell values come from CellValueNeeded and checkbox
    /// edits return through CellValuePushed.
    /// </summary>
    private void InitializeComponent()
    {
        Text = DisplayName + ReleaseInfo.TitleSuffix;
        Width = 1280;
        Height = 650;
        MinimumSize = new Size(1100, 550);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = true;
        Icon = LoadEmbeddedIcon();
        ThemeManager.Attach(this);

        var commandBar = new MenuStrip();
        var fileMenu = new ToolStripMenuItem("File");
        var settingsItem = new ToolStripMenuItem("Settings...", null, (s, e) => OpenSettings());
        var exitItem = new ToolStripMenuItem("Exit", null, (s, e) => System.Windows.Forms.Application.Exit())
            { ShortcutKeys = Keys.Alt | Keys.F4 };
        fileMenu.DropDownItems.Add(settingsItem);
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("Run Setup...", null, (s, e) => RunSetup()));
        _startServiceMenuItem = new ToolStripMenuItem("Start Monitor Service", null, (s, e) => StartMonitorService())
        {
            Visible = false,
            ToolTipText = "The QuaveNexAI Monitor service is installed but not running. " +
                          "Starting it needs administrator permission."
        };
        fileMenu.DropDownItems.Add(_startServiceMenuItem);
        _stopServiceMenuItem = new ToolStripMenuItem("Stop Monitor Service", null, (s, e) => StopMonitorService())
        {
            Visible = false,
            ToolTipText = "Stops the QuaveNexAI Monitor service (needs administrator permission). " +
                          "While QuaveNexAI is open it keeps monitoring in basic mode, without Agent and Program."
        };
        fileMenu.DropDownItems.Add(_stopServiceMenuItem);
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add(exitItem);

        var editMenu = new ToolStripMenuItem("Edit");
        var findItem = new ToolStripMenuItem("Find...", null, (s, e) => OpenFind())
            { ShortcutKeys = Keys.Control | Keys.F };
        var filterItem = new ToolStripMenuItem("Filter...", null, (s, e) => OpenFilter())
            { ShortcutKeys = Keys.Control | Keys.L };
        var clearFilterItem = new ToolStripMenuItem("Clear Filter", null, (s, e) => ClearFilter());
        editMenu.DropDownItems.Add(findItem);
        editMenu.DropDownItems.Add(filterItem);
        editMenu.DropDownItems.Add(clearFilterItem);
        editMenu.DropDownItems.Add(new ToolStripSeparator());
        _checkedOnlyMenuItem = new ToolStripMenuItem("Show Checked Only", null,
            (s, e) => ToggleCheckedOnly())
        { ShortcutKeys = Keys.Control | Keys.K };
        editMenu.DropDownItems.Add(_checkedOnlyMenuItem);
        editMenu.DropDownItems.Add(new ToolStripMenuItem("Next Checked", null,
            (s, e) => JumpToChecked(1)) { ShortcutKeys = Keys.F3 });
        editMenu.DropDownItems.Add(new ToolStripMenuItem("Previous Checked", null,
            (s, e) => JumpToChecked(-1)) { ShortcutKeys = Keys.Shift | Keys.F3 });
        editMenu.DropDownItems.Add(new ToolStripMenuItem("Uncheck All", null,
            (s, e) => ClearChecked()) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.A });

        var viewMenu = new ToolStripMenuItem("View");
        var sessionsItem = new ToolStripMenuItem("Agent Sessions...", null,
            (s, e) => ShowSessions(null)) { ShortcutKeys = Keys.Control | Keys.J };
        viewMenu.DropDownItems.Add(new ToolStripMenuItem("Home", null,
            (s, e) => ShowPage(HomePage)) { ShortcutKeys = Keys.Control | Keys.D1 });
        viewMenu.DropDownItems.Add(new ToolStripMenuItem("Activity", null,
            (s, e) => ShowPage(ActivityPage)) { ShortcutKeys = Keys.Control | Keys.D2 });
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        viewMenu.DropDownItems.Add(sessionsItem);

        var helpMenu = new ToolStripMenuItem("Help");
        var aboutItem = new ToolStripMenuItem("About QuaveNexAI...", null,
            (s, e) => OpenAbout()) { ShortcutKeys = Keys.F1 };

        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Take the Tour", null,
            (s, e) => StartTour()));
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Send Feedback...", null,
            (s, e) => SendFeedback()));
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Get QuaveNexAI Pro...", null,
            (s, e) => OpenPro()));
        if (ReleaseInfo.Channel != null)
        {
            helpMenu.DropDownItems.Add(new ToolStripMenuItem("Beta Report...", null,
                (s, e) => OpenBetaReport()));
        }
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(aboutItem);

        _pauseMonitoringMenuItem = new ToolStripMenuItem("Pause Monitoring", null,
            (s, e) => ToggleMonitoring());

        _agentFilterButton = new ToolStripDropDownButton("Agent: All")
        {
            AutoToolTip = false,
            ToolTipText = "Show all rows, only changes made by AI agents, only changes made without " +
                          "one, or one agent's. Works together with Edit > Filter.",
        };
        _agentFilterButton.DropDownOpening += (s, e) => BuildAgentFilterMenu();
        BuildAgentFilterMenu();

        _welcomeStatusLabel = new ToolStripLabel(
            "Hello, " + Environment.UserName + " — QuaveNexAI is starting…")
        {
            Alignment = ToolStripItemAlignment.Right,
            AutoSize = true,
            Margin = new Padding(8, 0, 10, 0),
            TextAlign = ContentAlignment.MiddleRight,
        };

        _checkedActionLabel = new ToolStripLabel("No events checked")
        {
            AutoSize = true,
            Margin = new Padding(8, 0, 6, 0),
            ToolTipText = "Number of events currently checked"
        };
        _addCommentButton = CreateCommandButton("Comment", CreateCommentIcon(),
            "Add a comment to the one checked event (Ctrl+M)", (s, e) => AddCommentToCheckedEvent());
        _copyCheckedButton = CreateCommandButton("Copy", CreateCopyIcon(),
            "Copy checked events (Ctrl+C)", (s, e) => CopyChecked());
        _deleteCheckedButton = CreateCommandButton("Delete", CreateDeleteIcon(),
            "Delete checked events (Delete)", (s, e) => DeleteChecked());
        _exportCheckedButton = CreateCommandButton("Export", CreateExportIcon(),
            "Export checked events (Ctrl+E)", (s, e) => ExportChecked());
        _clearCheckedButton = CreateCommandButton("Uncheck All", CreateClearCheckedIcon(),
            "Uncheck all checked events (Ctrl+Shift+A)", (s, e) => ClearChecked());
        _checkedOnlyButton = CreateCommandButton("Checked Only", CreateCheckedOnlyIcon(),
            "", (s, e) => ToggleCheckedOnly());
        UpdateCheckedOnlyCommands();

        commandBar.ImageScalingSize = new Size(16, 16);
        commandBar.Padding = new Padding(6, 2, 6, 2);
        commandBar.Items.Add(fileMenu);
        commandBar.Items.Add(editMenu);
        commandBar.Items.Add(viewMenu);
        commandBar.Items.Add(helpMenu);
        commandBar.Items.Add(_pauseMonitoringMenuItem);
        commandBar.Items.Add(_agentFilterButton);
        var actionSeparator = new ToolStripSeparator();
        commandBar.Items.Add(actionSeparator);
        commandBar.Items.Add(_checkedActionLabel);
        commandBar.Items.Add(_checkedOnlyButton);
        commandBar.Items.Add(_addCommentButton);
        commandBar.Items.Add(_copyCheckedButton);
        commandBar.Items.Add(_deleteCheckedButton);
        commandBar.Items.Add(_exportCheckedButton);
        var uncheckAllSeparator = new ToolStripSeparator();
        commandBar.Items.Add(uncheckAllSeparator);
        commandBar.Items.Add(_clearCheckedButton);
        commandBar.Items.Add(_welcomeStatusLabel);
        MainMenuStrip = commandBar;
        Controls.Add(commandBar);
        _commandBar = commandBar;
        ThemeManager.ThemeChanged += RedrawCommandIcons;

        // Table of file events. AccessibleRowsOnScreenOnly keeps UIA
        // enumeration constant-time: a screen reader asks for the selected
        // row (one), not the full loaded window (hundreds).
        _grid = new BufferedDataGridView
        {
            AccessibleRowsOnScreenOnly = true,
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            RowHeadersVisible = false,
            ScrollBars = ScrollBars.Both,
            VirtualMode = true,
            RowTemplate = { Height = 25 },
            ShowCellToolTips = true,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            GridColor = SystemColors.ControlLight,
        };
        _grid.DefaultCellStyle.Padding = new Padding(3, 1, 3, 1);
        // Keep the visual cell highlight identical to a neutral row; the
        // row classes provide the subtle background and the action color
        // already marks the event type.
        _grid.DefaultCellStyle.SelectionBackColor = _grid.DefaultCellStyle.BackColor;
        _grid.DefaultCellStyle.SelectionForeColor = _grid.DefaultCellStyle.ForeColor;
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(3, 2, 3, 2);
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _grid.ColumnHeadersHeight = 28;
        _selectColumn = new DataGridViewCheckBoxColumn
        {
            HeaderText = "",
            Name = "Selected",
            Width = 30,
            ReadOnly = false,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        _selectColumn.DefaultCellStyle.NullValue = false;
        _grid.Columns.Add(_selectColumn);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "",
            Width = 34,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Symbol", 11F),
            },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Item #", Width = 62, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight
            },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "ID ⇅", Width = 70, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight
            },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Detected ⇅", Width = 140, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Type ⇅", Width = 90, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        var fileNameColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = "Event / File Name ⇅", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic
        };
        _grid.Columns.Add(fileNameColumn);
        var pathColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = "Location / Details ⇅", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic
        };
        _grid.Columns.Add(pathColumn);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Size (bytes) ⇅", Width = 100, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic
        });
        var detailColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = "Author/Owner ⇅", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic
        };
        _grid.Columns.Add(detailColumn);
        var agentColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = "Agent ⇅", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            ToolTipText = "The AI agent that made the change, when there was one. Filled in by the " +
                          "QuaveNexAI Monitor service a few seconds after the change.",
        };
        _grid.Columns.Add(agentColumn);
        var programColumn = new DataGridViewTextBoxColumn
        {
            HeaderText = "Program ⇅", Width = 110, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            ToolTipText = "The program that made the change. Hover over a row to " +
                          "see what started it. Filled in by the QuaveNexAI Monitor " +
                          "service.",
        };
        _grid.Columns.Add(programColumn);
        void Share(DataGridViewColumn column, float weight, int minimum)
        {
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = weight;
            column.MinimumWidth = minimum;
        }

        Share(fileNameColumn, 120, 110);
        Share(pathColumn, 170, 140);
        Share(detailColumn, 85, 80);
        Share(agentColumn, 120, 120);
        _grid.Columns[4].HeaderCell.SortGlyphDirection = SortOrder.Descending;

        // Clicking a checkbox ends the cell edit right away, so the checkbox
        // shows the new state and check changes come through immediately.
        _grid.CurrentCellDirtyStateChanged += (s, e) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn == _selectColumn)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.CellValueNeeded += Grid_CellValueNeeded;
        _grid.CellValuePushed += Grid_CellValuePushed;
        _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        _grid.DataError += (s, e) => e.ThrowException = false;
        _grid.KeyDown += Grid_KeyDown;
        _grid.CellToolTipTextNeeded += Grid_CellToolTipTextNeeded;
        _grid.CellPainting += Grid_CellPainting;
        _grid.CellFormatting += Grid_CellFormatting;
        var gridMenu = new ContextMenuStrip();
        var openTargetLocationItem = new ToolStripMenuItem("Open target location", null,
            (s, e) => OpenSelectedTargetLocation());
        var fileHistoryItem = new ToolStripMenuItem("File History...", null,
            (s, e) =>
            {
                var record = GetSelectedRecord();
                if (record != null)
                {
                    ShowFileHistory(record.FullPath);
                }
            });
        var addCommentContextItem = new ToolStripMenuItem("Add Comment to This Event...", null,
            (s, e) => AddCommentFromContextRow());
        var viewCommentItem = new ToolStripMenuItem("View Comment...", null,
            (s, e) => ViewSelectedComment());
        var editCommentItem = new ToolStripMenuItem("Edit Comment...", null,
            (s, e) => EditSelectedComment());
        var deleteCommentItem = new ToolStripMenuItem("Delete Comment...", null,
            (s, e) => DeleteSelectedComment());
        gridMenu.Items.Add(fileHistoryItem);
        gridMenu.Items.Add(openTargetLocationItem);
        gridMenu.Items.Add(new ToolStripSeparator());
        gridMenu.Items.Add(addCommentContextItem);
        gridMenu.Items.Add(viewCommentItem);
        gridMenu.Items.Add(editCommentItem);
        gridMenu.Items.Add(deleteCommentItem);
        gridMenu.Opening += (s, e) =>
        {
            var selected = GetSelectedRecord();
            var comment = IsComment(selected);

            openTargetLocationItem.Visible = !comment;
            openTargetLocationItem.Enabled =
                selected != null && selected.ChangeType != FileChangeType.Deleted;
            fileHistoryItem.Visible = !comment;
            fileHistoryItem.Enabled = openTargetLocationItem.Enabled;
            addCommentContextItem.Visible = !comment;
            addCommentContextItem.Enabled = selected != null;
            viewCommentItem.Visible = comment;
            editCommentItem.Visible = comment;
            deleteCommentItem.Visible = comment;
        };

        _grid.ContextMenuStrip = gridMenu;
        _grid.CellMouseDown += Grid_CellMouseDown;
        _grid.Scroll += Grid_Scroll;
        _grid.CellMouseClick += Grid_CellMouseClick;
        _grid.MouseMove += (s, e) => _lastGridPointerUtc = DateTime.UtcNow;
        _grid.CellDoubleClick += (s, e) =>
        {
            if (e.RowIndex >= 0 && IsComment(_pageCache.GetRow(e.RowIndex)))
            {
                ViewSelectedComment();
            }
        };

        BuildShell(_grid, _agentFilterButton, actionSeparator,
            _checkedActionLabel, _checkedOnlyButton, _addCommentButton,
            _copyCheckedButton, _deleteCheckedButton, _exportCheckedButton,
            uncheckAllSeparator, _clearCheckedButton);

        _statusStrip = new StatusStrip { SizingGrip = false, ShowItemToolTips = true };
        _activityStatusLabel = new ToolStripStatusLabel("Items 0   Displayed 0   Checked 0")
        {
            AutoSize = true,
            Margin = new Padding(4, 2, 8, 2),
            ToolTipText = "Database items, currently displayed rows, and checked rows"
        };
        _statusSpacer = new ToolStripStatusLabel { Spring = true };
        _pipelineStatusLabel = new ToolStripStatusLabel("Queue 0   Written 0   Dropped 0")
        {
            AutoSize = true,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            BorderStyle = Border3DStyle.Etched,
            Padding = new Padding(10, 0, 8, 0),
            ToolTipText = "Background monitoring pipeline activity"
        };
        _folderStatusLabel = new ToolStripStatusLabel("0 folders")
        {
            AutoSize = true,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            BorderStyle = Border3DStyle.Etched,
            Padding = new Padding(10, 0, 4, 0),
            ToolTipText = "Enabled monitored folders"
        };
        _statusStrip.Items.AddRange(new ToolStripItem[]
        {
            _activityStatusLabel,
            CreateNewRowsLink(),
            _statusSpacer,
            _pipelineStatusLabel,
            _folderStatusLabel
        });
        Controls.Add(_statusStrip);
        ArrangeShell();

        // Tray wiring.
        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Open QuaveNexAI", null, (s, e) => RestoreFromTray());
        _trayPauseMonitoringMenuItem = new ToolStripMenuItem("Pause Monitoring", null,
            (s, e) => ToggleMonitoring());
        _trayMenu.Items.Add(_trayPauseMonitoringMenuItem);
        _trayMenu.Items.Add("Settings...", null, (s, e) => OpenSettings());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Exit", null, (s, e) => System.Windows.Forms.Application.Exit());
        CreateTrayIcon();

        Resize += (s, e) =>
        {
            if (WindowState == FormWindowState.Minimized && _minimizeToTray)
            {
                Hide();
            }
            else
            {
                FitCommandBar();
            }
        };
    }
}
