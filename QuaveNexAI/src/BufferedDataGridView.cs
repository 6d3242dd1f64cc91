/*
 * A DataGridView that paints double-buffered, hides focus rectangles and fills the scrollbar
 * corner with the theme's surface colour. When AccessibleRowsOnScreenOnly is set, it swaps in row
 * and cell types whose accessible objects describe only the rows scrolled into view. The grid
 * object lists those rows after an optional header entry. Each row is named by its index and moves
 * to its on-screen neighbours. Each cell is named from its column header, row index and sort
 * state. RowsOnScreen feeds both the child list and row navigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuaveNex
{
    public sealed class BufferedDataGridView : DataGridView
    {
        // When set, the grid's accessibility tree exposes only the rows
        // currently on screen.
        private readonly bool _accessibleRowsOnScreenOnly;

        protected override bool ShowFocusCues => false;

        /// <summary>
        /// Switch AccessibilityObject to the on-screen rows. Must be set
        /// before rows are added: the row template and the cell templates
        /// decide which provider class each row and cell builds.
        /// </summary>
        public bool AccessibleRowsOnScreenOnly
        {
            get => _accessibleRowsOnScreenOnly;
            init
            {
                _accessibleRowsOnScreenOnly = value;
                if (value) RowTemplate = new OnScreenRow();
            }
        }

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            // Only check box and text box columns get new templates; other column types keep their
            // default cell names. The "is not" tests leave a template alone when it is already the
            // on-screen kind.
            if (AccessibleRowsOnScreenOnly)
            {
                // Give new columns cell templates whose accessible names
                // include the column header, row and sort state.
                if (e.Column is DataGridViewCheckBoxColumn checkColumn
                    && checkColumn.CellTemplate is not OnScreenCheckBoxCell)
                    checkColumn.CellTemplate = new OnScreenCheckBoxCell();
                else if (e.Column is DataGridViewTextBoxColumn textColumn
                         && textColumn.CellTemplate is not OnScreenTextBoxCell)
                    textColumn.CellTemplate = new OnScreenTextBoxCell();
            }
            base.OnColumnAdded(e);
        }

        /// <summary>
        /// The accessible name of a cell: its column header, row number and,
        /// for sortable columns, the sort state.
        /// </summary>
        private static string? CellName(DataGridViewCell cell)
        {
            var column = cell.OwningColumn;
            var row = cell.OwningRow;
            // Shared and template rows report a negative index, so no name is built and the caller
            // falls back to the base name.
            if (column is null || row is null || row.Index < 0) return null;
            var name = $"{column.HeaderText} Row {row.Index}";
            if (column.SortMode == DataGridViewColumnSortMode.NotSortable) return name;
            // Row numbers are zero-based indices. A sortable "Size" column in row 3, sorted
            // descending, gives "Size Row 3, Sorted descending."; if the column is NotSortable,
            // the name is just "Size Row 3".
            return name + ", " + column.HeaderCell.SortGlyphDirection switch
            {
                SortOrder.Ascending => "Sorted ascending.",
                SortOrder.Descending => "Sorted descending.",
                _ => "Not sorted."
            };
        }

        protected override AccessibleObject CreateAccessibilityInstance()
            => AccessibleRowsOnScreenOnly ? new OnScreenRowsAccessibleObject(this) : base.CreateAccessibilityInstance();

        public BufferedDataGridView()
        {
            DoubleBuffered = true;
            // OptimizedDoubleBuffer with AllPaintingInWmPaint draws background and content into
            // one off-screen buffer, which cuts flicker while scrolling.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Fill the corner between the horizontal and vertical scrollbars so it follows the active theme.
            if (HorizontalScrollBar is { Visible: true } horizontal && VerticalScrollBar is { Visible: true } vertical)
            {
                // The corner is the square right of the horizontal bar and below the vertical one.
                // For example, a vertical bar at x 580, 17 wide, and a horizontal bar at y 400, 17
                // high, give (580, 400, 17, 17).
                var corner = new Rectangle(vertical.Left, horizontal.Top, vertical.Width, horizontal.Height);
                using var brush = new SolidBrush(Theme.Current.Surface);
                e.Graphics.FillRectangle(brush, corner);
            }
        }

        /// <summary>The indices of the rows displayed now.</summary>
        private List<int> RowsOnScreen()
        {
            var visible = new List<int>();
            int first = FirstDisplayedScrollingRowIndex;
            // FirstDisplayedScrollingRowIndex is -1 when no row is displayed, which yields an
            // empty list.
            if (first < 0) return visible;
            // Passing true also counts a partly visible bottom row. With first row 40, 12 rows on
            // screen and 45 rows in all, the loop stops at the row count and returns rows 40 to
            // 44.
            int onScreen = DisplayedRowCount(true);
            for (int i = first; i < RowCount && visible.Count < onScreen; i++) visible.Add(i);
            return visible;
        }

        /// <summary>
        /// A text cell whose accessible name comes from <see cref="CellName"/>.
        /// </summary>
        public sealed class OnScreenTextBoxCell : DataGridViewTextBoxCell
        {
            protected override AccessibleObject CreateAccessibilityInstance() => new Accessible(this);

            private sealed class Accessible(DataGridViewCell owner) : DataGridViewCellAccessibleObject(owner)
            {
                /// <summary>
                /// Falls back to the base name and then to an empty string, so Name is never null,
                /// even for a detached cell.
                /// </summary>
                public override string Name => (Owner is { } cell ? BufferedDataGridView.CellName(cell) : null) ?? base.Name ?? string.Empty;
            }
        }

        public sealed class OnScreenCheckBoxCell : DataGridViewCheckBoxCell
        {
            protected override AccessibleObject CreateAccessibilityInstance() => new Accessible(this);

            private sealed class Accessible(DataGridViewCell owner) : DataGridViewCheckBoxCellAccessibleObject(owner)
            {
                public override string Name => (Owner is { } cell ? BufferedDataGridView.CellName(cell) : null) ?? base.Name ?? string.Empty;
            }
        }

        private sealed class OnScreenRowsAccessibleObject(BufferedDataGridView grid) : DataGridViewAccessibleObject(grid)
        {
            /// <summary>
            /// When column headers are visible, child 0 is a header entry and the on-screen rows
            /// follow it.
            /// </summary>
            private int HeaderCount => grid.ColumnHeadersVisible ? 1 : 0;

            public override int GetChildCount() => HeaderCount + grid.RowsOnScreen().Count;

            public override AccessibleObject? GetChild(int index)
            {
                // Index 0 goes to the base grid object's child 0; any other index is shifted past
                // the header and mapped into the on-screen rows.
                if (index < HeaderCount) return index == 0 ? base.GetChild(0) : null;
                var visible = grid.RowsOnScreen();
                index -= HeaderCount;
                return index >= visible.Count ? null : grid.Rows[visible[index]].AccessibilityObject;
            }

            internal AccessibleObject? Neighbor(int rowIndex, int step)
            {
                var visible = grid.RowsOnScreen();
                int pos = visible.IndexOf(rowIndex);
                if (pos < 0) return null;
                // Steps count child positions. Going up from the first on-screen row reaches the
                // header entry when headers show and null when they don't. A row that is off
                // screen has no neighbours.
                int child = HeaderCount + pos + step;
                return child < 0 || child >= GetChildCount() ? null : GetChild(child);
            }
        }

        public sealed class OnScreenRow : DataGridViewRow
        {
            protected override AccessibleObject CreateAccessibilityInstance() => new OnScreenRowAccessibleObject(this);

            private sealed class OnScreenRowAccessibleObject(DataGridViewRow owner) : DataGridViewRowAccessibleObject(owner)
            {
                public override string Name => Owner is { Index: >= 0 } row ? $"Row {row.Index}" : base.Name;

                public override AccessibleObject? Navigate(AccessibleNavigation navigationDirection)
                {
                    // The type of the grid's accessibility object tells whether on-screen mode is
                    // active; in the default mode, navigation is left to the base class.
                    if (Owner?.DataGridView?.AccessibilityObject is not OnScreenRowsAccessibleObject grid) return base.Navigate(navigationDirection);
                    return navigationDirection switch
                    {
                        AccessibleNavigation.Down or AccessibleNavigation.Next => grid.Neighbor(Owner.Index, 1),
                        AccessibleNavigation.Up or AccessibleNavigation.Previous => grid.Neighbor(Owner.Index, -1),
                        _ => base.Navigate(navigationDirection)
                    };
                }
            }
        }
    }
}
