using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace QuaveNex;

/// <summary>
/// One of the app's two palettes. ThemeManager reads every public Color property by reflection
/// to tell which role a colour plays, so each role has its own value across both palettes.
/// </summary>
internal sealed class Theme
{
    /// <summary>
    /// Stays null until something assigns it, so nothing that reads it may run before a palette is
    /// chosen.
    /// </summary>
    public static Theme Current { get; set; } = null!;

    /// <summary>
    /// AccentText is 255,255,254 rather than pure white so it never equals Surface (255,255,255).
    /// If they matched, the reflection lookup could not tell those two roles apart.
    /// </summary>
    public static readonly Theme Light = new()
    {
        Window = Color.FromArgb(246, 246, 248), Surface = Color.FromArgb(255, 255, 255), SurfaceAlt = Color.FromArgb(238, 239, 242),
        Text = Color.FromArgb(28, 28, 30), TextMuted = Color.FromArgb(96, 98, 104), Border = Color.FromArgb(214, 216, 222),
        Accent = Color.FromArgb(0, 95, 184), AccentHover = Color.FromArgb(0, 78, 154), AccentSoft = Color.FromArgb(222, 236, 250),
        AccentText = Color.FromArgb(255, 255, 254), WarnBack = Color.FromArgb(255, 244, 206), WarnText = Color.FromArgb(122, 77, 0),
        Success = Color.FromArgb(16, 124, 16), Caution = Color.FromArgb(176, 96, 0), Flash = Color.FromArgb(255, 241, 168),
        Error = Color.FromArgb(176, 0, 32),
        RemovedBack = Color.FromArgb(253, 231, 233), RemovedMark = Color.FromArgb(248, 190, 196), AddedBack = Color.FromArgb(230, 245, 234),
        AddedMark = Color.FromArgb(176, 226, 190), ChangedBack = Color.FromArgb(255, 248, 220), MissingBack = Color.FromArgb(242, 242, 243),
        FoldBack = Color.FromArgb(232, 238, 246),
    };

    /// <summary>
    /// The only palette with IsDark set, which DarkScrollbars reads to pick the dark scrollbar
    /// theme.
    /// </summary>
    public static readonly Theme Dark = new()
    {
        IsDark = true,
        Window = Color.FromArgb(30, 30, 32), Surface = Color.FromArgb(40, 40, 43), SurfaceAlt = Color.FromArgb(50, 50, 54),
        Text = Color.FromArgb(232, 232, 235), TextMuted = Color.FromArgb(160, 162, 168), Border = Color.FromArgb(70, 70, 76),
        Accent = Color.FromArgb(76, 160, 255), AccentHover = Color.FromArgb(110, 180, 255), AccentSoft = Color.FromArgb(38, 62, 92),
        AccentText = Color.FromArgb(16, 16, 18), WarnBack = Color.FromArgb(74, 60, 20), WarnText = Color.FromArgb(250, 214, 120),
        Success = Color.FromArgb(110, 200, 110), Caution = Color.FromArgb(240, 170, 80), Flash = Color.FromArgb(92, 80, 30),
        Error = Color.FromArgb(255, 110, 120),
        RemovedBack = Color.FromArgb(82, 38, 42), RemovedMark = Color.FromArgb(130, 56, 62), AddedBack = Color.FromArgb(34, 68, 44),
        AddedMark = Color.FromArgb(52, 110, 66), ChangedBack = Color.FromArgb(70, 62, 30), MissingBack = Color.FromArgb(46, 46, 50),
        FoldBack = Color.FromArgb(44, 52, 66),
    };

    /// <summary>
    /// Only this class can set these, and only inside an object initializer, so both palettes are
    /// fixed once built.
    /// </summary>
    public bool IsDark { get; private init; }
    public Color Window { get; private init; }
    public Color Surface { get; private init; }
    public Color SurfaceAlt { get; private init; }
    public Color Text { get; private init; }
    public Color TextMuted { get; private init; }
    public Color Accent { get; private init; }
    public Color AccentHover { get; private init; }
    public Color AccentSoft { get; private init; }
    public Color AccentText { get; private init; }
    public Color Border { get; private init; }
    public Color WarnBack { get; private init; }
    public Color WarnText { get; private init; }
    public Color Success { get; private init; }
    public Color Caution { get; private init; }
    public Color Flash { get; private init; }
    public Color Error { get; private init; }
    public Color RemovedBack { get; private init; }
    public Color RemovedMark { get; private init; }
    public Color AddedBack { get; private init; }
    public Color AddedMark { get; private init; }
    public Color ChangedBack { get; private init; }
    public Color MissingBack { get; private init; }
    public Color FoldBack { get; private init; }
}

internal static partial class ThemeManager
{
    /// <summary>A card: it sits on its parent's colour, and its children on the surface colour.</summary>
    public interface ICardSurface
    {
    }
}

/// <summary>Menus, toolbars and the status bar in the theme's colours.</summary>
internal sealed class ThemedToolStripRenderer(Theme theme) : ToolStripProfessionalRenderer(new ThemedToolStripRenderer.Colors(theme))
{
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are shown only through the muted text colour.
        e.TextColor = e.Item.Enabled ? theme.Text : theme.TextMuted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = theme.TextMuted;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Each gradient's begin, middle and end share one colour, so menus and toolbars fill flat with
    /// no gradient.
    /// </summary>
    private sealed class Colors(Theme t) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => t.Surface;
        public override Color ImageMarginGradientBegin => t.Surface;
        public override Color ImageMarginGradientMiddle => t.Surface;
        public override Color ImageMarginGradientEnd => t.Surface;
        public override Color MenuBorder => t.Border;
        /// <summary>
        /// Matches MenuItemSelected, so a hovered menu item shows no border apart from its fill.
        /// </summary>
        public override Color MenuItemBorder => t.AccentSoft;
        public override Color MenuItemSelected => t.AccentSoft;
        public override Color MenuItemSelectedGradientBegin => t.AccentSoft;
        public override Color MenuItemSelectedGradientEnd => t.AccentSoft;
        public override Color MenuItemPressedGradientBegin => t.SurfaceAlt;
        public override Color MenuItemPressedGradientMiddle => t.SurfaceAlt;
        public override Color MenuItemPressedGradientEnd => t.SurfaceAlt;
        public override Color MenuStripGradientBegin => t.Surface;
        public override Color MenuStripGradientEnd => t.Surface;
        public override Color ToolStripGradientBegin => t.Surface;
        public override Color ToolStripGradientMiddle => t.Surface;
        public override Color ToolStripGradientEnd => t.Surface;
        public override Color ToolStripBorder => t.Border;
        /// <summary>
        /// The status bar uses SurfaceAlt while menus and toolbars use Surface, which sets it apart
        /// from them.
        /// </summary>
        public override Color StatusStripGradientBegin => t.SurfaceAlt;
        public override Color StatusStripGradientEnd => t.SurfaceAlt;
        public override Color SeparatorDark => t.Border;
        public override Color SeparatorLight => t.Surface;
        public override Color ButtonSelectedHighlight => t.AccentSoft;
        public override Color ButtonSelectedGradientBegin => t.AccentSoft;
        public override Color ButtonSelectedGradientMiddle => t.AccentSoft;
        public override Color ButtonSelectedGradientEnd => t.AccentSoft;
        public override Color ButtonSelectedBorder => t.Accent;
        public override Color ButtonPressedGradientBegin => t.SurfaceAlt;
        public override Color ButtonPressedGradientMiddle => t.SurfaceAlt;
        public override Color ButtonPressedGradientEnd => t.SurfaceAlt;
        public override Color ButtonCheckedGradientBegin => t.AccentSoft;
        public override Color ButtonCheckedGradientMiddle => t.AccentSoft;
        public override Color ButtonCheckedGradientEnd => t.AccentSoft;
        public override Color CheckBackground => t.AccentSoft;
        public override Color CheckSelectedBackground => t.AccentSoft;
        public override Color CheckPressedBackground => t.AccentSoft;
    }
}

/// <summary>Tabs drawn in the theme's colours; the selected one on the surface colour.</summary>
internal sealed class ThemedTabControl : TabControl
{
    /// <summary>
    /// Owner drawing makes OnDrawItem run for each tab, and every tab is the same fixed size.
    /// </summary>
    public ThemedTabControl() => DrawMode = TabDrawMode.OwnerDrawFixed;

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var t = Theme.Current;
        var selected = e.Index == SelectedIndex;
        var bounds = GetTabRect(e.Index);
        // A new brush is made and disposed on every tab paint.
        using (var back = new SolidBrush(selected ? t.Surface : t.SurfaceAlt))
            e.Graphics.FillRectangle(back, bounds);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, bounds, selected ? t.Text : t.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// Native scrollbars that follow the theme: Windows draws a control's scrollbars dark once the
/// control takes the dark Explorer theme. Where that call doesn't exist, scrollbars stay as they are.
/// </summary>
internal static class DarkScrollbars
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string? appName, string? idList);

    public static void Apply(Control control)
    {
        // SetWindowTheme needs a window handle. The handler stays attached, so a recreated handle
        // gets the theme again, read from Theme.Current at that moment.
        if (!control.IsHandleCreated)
        {
            control.HandleCreated += (_, _) => Apply(control);
            return;
        }

        // If uxtheme.dll or its export is missing, the exception is swallowed and the scrollbars
        // keep their default look.
        try
        {
            SetWindowTheme(control.Handle, Theme.Current.IsDark ? "DarkMode_Explorer" : "Explorer", null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}

/// <summary>
/// Builds rounded-rectangle outlines. The caller owns and disposes the returned path.
/// </summary>
internal static class RoundedRect
{
    /// <summary>The outline of a rectangle with corners rounded to <paramref name="radius"/>.</summary>
    public static GraphicsPath Path(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is capped at the shorter side so opposite arcs never cross. For example,
        // 40x10 bounds with radius 8 give min(16, 10) = 10, so the short ends are fully round.
        var diameter = Math.Min(2 * radius, Math.Min(bounds.Width, bounds.Height));
        // A zero or negative radius, or empty bounds, gives a plain rectangle.
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // The arcs run clockwise from the top-left, each sweeping 90°. Consecutive arcs are joined
        // by straight edges, and CloseFigure adds the final left edge.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
