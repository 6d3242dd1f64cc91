using System.Linq;
using System.Runtime.CompilerServices;

namespace QuaveNex;

internal static class UiStyle
{
    public const int DialogMargin = 16;
    public const int ControlGap = 10;
    public const int ButtonHeight = 32;
    public const int StandardButtonWidth = 104;
    public const int WideButtonWidth = 120;

    public static void ApplyDialogDefaults(Form form)
    {
        form.StartPosition = FormStartPosition.CenterParent;
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Font = SystemFonts.MessageBoxFont;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        ThemeManager.Attach(form);
    }

    /// <summary>Shrink a dialog that is larger than the screen's working area so it
    /// fits, instead of letting it spill past the bottom edge.</summary>
    public static void FitToScreen(Form form)
    {
        // Prefers the owner's screen so a dialog fits the monitor it will open over; a disposed
        // owner falls back to the form itself.
        var owner = form.Owner ?? Form.ActiveForm;
        var screen = owner is { IsDisposed: false }
            ? Screen.FromControl(owner)
            : Screen.FromControl(form);
        var area = screen.WorkingArea;
        if (form.Width <= area.Width && form.Height <= area.Height)
        {
            return;
        }

        // Clears MaximumSize and caps MinimumSize to the working area first, otherwise the size
        // set below would be clamped back up.
        form.MaximumSize = Size.Empty;
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width),
                                    Math.Min(form.MinimumSize.Height, area.Height));
        if (form.FormBorderStyle is FormBorderStyle.FixedSingle or FormBorderStyle.FixedDialog
            or FormBorderStyle.Fixed3D)
        {
            // Fixed borders become sizable so the shrunk dialog can be dragged larger, and
            // AutoScroll reaches the clipped content.
            form.FormBorderStyle = FormBorderStyle.Sizable;
        }

        form.MaximizeBox = true;
        form.AutoScroll = true;
        form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        // Manual placement is required for Location to take effect; CenterParent would recentre
        // the unshrunk size.
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2,
                                  area.Top + (area.Height - form.Height) / 2);
    }

    public static Button CreateButton(string text, int left = 0, int top = 0, int width = StandardButtonWidth)
    {
        return new Button
        {
            Text = text,
            Location = new Point(left, top),
            Size = new Size(width, ButtonHeight),
            AutoSize = false,
            UseCompatibleTextRendering = false,
            TextAlign = ContentAlignment.MiddleCenter
        };
    }

    /// <summary>
    /// Keeps a word-wrapped Label exactly as tall as its text needs.
    /// AutoSizeMode.GrowAndShrink doesn't track a form's DpiAutoScale on .NET 8 —
    /// the height cached at the pre-scale font wins and the text clips on a 200%
    /// display. Managing the height itself sidesteps that.
    /// </summary>
    public static void FitHeightToText(Label label)
    {
        void Fit()
        {
            // At least 1 px so a zero-width label still measures; the extra 2 px stops the last
            // line's descenders from clipping.
            int width = Math.Max(1, label.ClientSize.Width - label.Padding.Horizontal);
            int height = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0),
                    TextFormatFlags.WordBreak)
                .Height + label.Padding.Vertical + 2;
            // Setting Height only when it changes avoids re-entering through SizeChanged
            // endlessly.
            if (label.Height != height)
            {
                label.Height = height;
            }
        }

        label.SizeChanged += (_, _) => Fit();
        label.TextChanged += (_, _) => Fit();
        label.FontChanged += (_, _) => Fit();
        Fit();
    }

    /// <summary>Forms that have already been scaled, so a second call leaves them alone.</summary>
    private static readonly ConditionalWeakTable<Form, object> Scaled = new();

    public static void ScaleToDisplay(Form form)
    {
        // 96 DPI is 100%; at 144 DPI the factor is 1.5. Below 1.01 nothing is done.
        float factor = MonoDpi.DeviceDpi(form) / 96f;
        if (factor < 1.01f || Scaled.TryGetValue(form, out _))
        {
            return;
        }

        // Recorded before scaling so a re-entrant or repeat call cannot scale twice; the weak
        // table lets closed forms be collected.
        Scaled.Add(form, form);
        var originalLocation = form.Location;
        var factors = new SizeF(factor, factor);
        if (form is MainForm)
        {
            // The main window grows its own size and scales only its review and home views.
            form.MinimumSize = new Size((int)(form.MinimumSize.Width * factor), (int)(form.MinimumSize.Height * factor));
            // MainForm is not scaled as a whole; only its size and the listed views grow, the rest
            // keeps its own layout.
            form.Size = new Size((int)(form.Width * factor), (int)(form.Height * factor));
            foreach (var control in Descendants(form).Where(c => c is ReviewView or HomeView).ToList())
            {
                control.Scale(factors);
            }
        }
        else
        {
            form.Scale(factors);
        }

        // Scale() does not resize grid rows, headers or column widths, so grids are scaled
        // separately afterwards.
        foreach (var grid in Descendants(form).OfType<DataGridView>())
        {
            ScaleGrid(grid, factor);
        }

        foreach (var rail in Descendants(form).OfType<NavRail>())
        {
            rail.FitWidth();
        }

        // Toolbar icons are scaled with the rest of the window.
        foreach (var strip in Descendants(form).OfType<ToolStrip>())
        {
            // Rounded rather than truncated, so 16 px icons at 1.25 become 20 px.
            strip.ImageScalingSize = new Size((int)Math.Round(strip.ImageScalingSize.Width * factor),
                (int)Math.Round(strip.ImageScalingSize.Height * factor));
        }

        // Recenter the scaled form on its owner or screen before the first paint,
        // and keep it inside the working area.
        var anchor = form.Owner ?? (Form.ActiveForm is { } active && active != form ? active : null);
        var area = Screen.FromControl(anchor ?? form).WorkingArea;
        var anchorBounds = form.StartPosition switch
        {
            FormStartPosition.CenterParent when anchor?.Visible == true &&
                                                anchor.WindowState != FormWindowState.Minimized => anchor.Bounds,
            FormStartPosition.CenterParent or FormStartPosition.CenterScreen => area,
            _ => Rectangle.Empty
        };

        var centered = anchorBounds.IsEmpty
            ? originalLocation
            : new Point(anchorBounds.Left + (anchorBounds.Width - form.Width) / 2,
                        anchorBounds.Top + (anchorBounds.Height - form.Height) / 2);
        // The clamp keeps the top-left on screen even if the form is larger than the working area;
        // Maximized or Minimized forms keep their place.
        if (form.WindowState == FormWindowState.Normal)
        {
            form.Location = new Point(
                Math.Max(area.Left, Math.Min(centered.X, area.Right - form.Width)),
                Math.Max(area.Top, Math.Min(centered.Y, area.Bottom - form.Height)));
        }
    }

    /// <summary>Scale a DataGridView's row-driven sizes to match a Scale() call.</summary>
    private static void ScaleGrid(DataGridView grid, float factor)
    {
        int Scaled(int pixels) => (int)Math.Round(pixels * factor);
        grid.RowTemplate.Height = Scaled(grid.RowTemplate.Height);
        if (!grid.VirtualMode)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Height = grid.RowTemplate.Height;
            }
        }
        else if (grid.RowCount > 0)
        {
            // Re-creating the virtual rows lets them pick up the new template height.
            int rowCount = grid.RowCount;
            // Setting RowCount to 0 then back drops existing virtual rows so new ones use the
            // scaled template height.
            grid.RowCount = 0;
            grid.RowCount = rowCount;
        }

        // AutoSize headers size themselves; scaling them would fight that mode.
        if (grid.ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.AutoSize)
        {
            grid.ColumnHeadersHeight = Scaled(grid.ColumnHeadersHeight);
        }

        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Taken before the minimum rises, which can widen the column: scaling that width
            // again would scale it twice.
            int width = column.Width;
            // Kept at 2 or more, the smallest MinimumWidth a DataGridViewColumn accepts.
            column.MinimumWidth = Math.Max(2, Scaled(column.MinimumWidth));
            // Only fixed-width columns are scaled; fill and auto-size modes compute their own
            // widths.
            if (column.AutoSizeMode is DataGridViewAutoSizeColumnMode.None or DataGridViewAutoSizeColumnMode.NotSet)
            {
                column.Width = Scaled(width);
            }
        }
    }

    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }
}
