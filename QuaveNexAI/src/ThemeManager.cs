using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using QuaveNex.Data;
using Microsoft.Win32;

namespace QuaveNex
{
    /// <summary>
    /// 
    ///  App-wide theme state. Owns the Theme.Mode setting and the event that
    ///  tells every window to repaint when it changes.
    /// 
    /// </summary>
    internal static partial class ThemeManager
    {
        /// <summary>Registry key holding Windows' app theme preference</summary>
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// The UI thread's context, so system events can be handled on the UI thread
        /// </summary>
        private static SynchronizationContext? _ui;

        /// <summary>
        /// The theme mode (encompassing whether it's dark/light or the system default) thats currently in effect
        /// </summary>
        public static ThemeMode Mode { get; private set; } = ThemeMode.System;

        /// <summary>
        /// Triggers a refresh of the UI every time this changes
        /// </summary>
        public static event Action? ThemeChanged;

        /// <summary>
        /// Sets the initial value of Mode to whatever was last seen in settings and tells Windows to listen for any change in the system themes
        /// </summary>
        public static void Initialize()
        {
            // Initialize must run on the UI thread. If there is no context, Post runs actions
            // inline on whichever thread raised the event.
            _ui = SynchronizationContext.Current;
            // A failed read or an unrecognised stored string falls back to System.
            try { Mode = Enum.TryParse(DatabaseManager.Instance.GetThemeMode(), out ThemeMode m) ? m : ThemeMode.System; }
            catch { Mode = ThemeMode.System; }
            Theme.Current = Resolve(Mode);
            ToolStripManager.Renderer = new ThemedToolStripRenderer(Theme.Current);
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                // System colour changes only matter while following Windows. Light and Dark ignore
                // them.
                if (e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle && Mode == ThemeMode.System)
                    Post(Refresh);
            };
        }

        /// <summary>
        /// Changes the theme immediately and rememebers the choice for the next application start up
        /// </summary>
        public static void SetMode(ThemeMode mode)
        {
            Mode = mode;
            // Failing to persist the choice does not stop the theme from changing for this
            // session.
            try { DatabaseManager.Instance.SetThemeMode(mode.ToString()); } catch { }
            Refresh();
        }

        /// <summary>
        /// Recomputes the theme and fires ThemeChanged. 
        /// </summary>
        private static void Refresh()
        {
            Theme resolved = Resolve(Mode);
            // Resolve only ever returns the two static Theme instances, so reference equality is
            // enough. If Mode goes from System to Light while Windows is already light, the theme
            // resolves to the same object and nothing repaints.
            if (!ReferenceEquals(resolved, Theme.Current))
            {
                Theme.Current = resolved;
                ToolStripManager.Renderer = new ThemedToolStripRenderer(resolved);
                ThemeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Runs an action on the UI thread (Windows fires its own events on its own threads)
        /// </summary>
        private static void Post(Action action)
        {
            // Already on the UI thread, so the action runs at once instead of being queued.
            if (_ui == null || SynchronizationContext.Current == _ui) action();
            else _ui.Post(_ => action(), null);
        }

        /// <summary>
        /// Turns a ThemeMode into the palette that should actually be used
        /// </summary>
        private static Theme Resolve(ThemeMode mode) => mode switch
        {
            ThemeMode.Light => Theme.Light,
            ThemeMode.Dark => Theme.Dark,
            _ => WindowsUsesDarkApps() ? Theme.Dark : Theme.Light,
        };

        /// <summary>
        /// Singles out whether the windows app theme is dark or not based on the registry value for the theme
        /// </summary>
        public static bool WindowsUsesDarkApps()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                // A missing key, a missing value or a value that is not an int all read as light.
                // Only an explicit 0 means dark.
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch { return false; }
        }


        /** 
            FORM THEMING 
        */

        private static readonly ConditionalWeakTable<Control, object> Watched = new ConditionalWeakTable<Control, object>();

        private static readonly ConditionalWeakTable<GroupBox, object> Groups = new ConditionalWeakTable<GroupBox, object>();

        /// <summary>
        /// Hooks up theming to the supplied form. Re-themes on creation, tells Windows to re-style the title bar (because it will invisibly apply the theme mode the first time otherwise) then unsubscribes from the event as soon as the form is shut down
        /// </summary>
        public static void Attach(Form form)
        {
            void Reapply() => Apply(form);
            form.Load += (_, _) =>
            {
                // Scaling runs before theming, and fitting to the screen runs after it, so that
                // the fit sees the final size.
                UiStyle.ScaleToDisplay(form); 
                ThemeManager.Apply(form);
                UiStyle.FitToScreen(form);
            };
            // The fit is repeated once the window is visible.
            form.Shown += (_, _) => UiStyle.FitToScreen(form);
            // The title bar is set whenever the handle is created, which includes a handle being
            // recreated.
            form.HandleCreated += (_, _) => SetDarkTitleBar(form, Theme.Current.IsDark);
            ThemeChanged += Reapply;
            // The static event would otherwise keep the closed form alive and restyle it.
            form.Disposed += (_, _) => ThemeChanged -= Reapply;
        }

        /// <summary>
        /// Applies complete coverage to include both form and its child
        /// </summary>
        public static void Apply(Form form)
        {
            Theme t = Theme.Current;
            form.SuspendLayout();
            form.BackColor = t.Window;
            form.ForeColor = t.Text;
            foreach (Control child in form.Controls)
                ApplyTree(child, t.Window, t);
            // This only applies when accept and cancel are different buttons and the button has
            // already been rounded.
            if (form.AcceptButton is Button ok && !ReferenceEquals(form.AcceptButton, form.CancelButton) && IsStyled(ok))
                StyleAccentButton(ok, t); // keep the accept button primary
            form.ResumeLayout();
            // Without a handle there is no frame yet. HandleCreated covers that case.
            if (form.IsHandleCreated) SetDarkTitleBar(form, t.IsDark);
            form.Invalidate(true);
        }

        /// <summary>
        /// Applies complete coverage to the control and children
        /// </summary>
        public static void Apply(Control control)
        {
            Theme t = Theme.Current;
            ApplyTree(control, control.Parent?.BackColor ?? t.Window, t);
        }

        /// <summary>
        /// Themes a control and its children, and themes children added to it later
        /// </summary>
        private static void ApplyTree(Control c, Color background, Theme t)
        {
            Color inner = Style(c, background, t);
            foreach (Control child in c.Controls)
                ApplyTree(child, inner, t);
            // The table holds controls weakly and records the hook, so each control gets exactly
            // one ControlAdded handler however often it is restyled, and the entry does not keep a
            // disposed control alive.
            if (!Watched.TryGetValue(c, out _))
            {
                Watched.Add(c, new object());
                c.ControlAdded += (_, e) =>
                {
                    // Late children are themed with the theme current when they are added, not the
                    // one captured by this call.
                    if (e.Control != null)
                        ApplyTree(e.Control, Inner(c), Theme.Current);
                };
            }

            // A context menu is not in Controls, so its items are styled separately.
            if (c.ContextMenuStrip is { } menu) StyleItems(menu.Items, t);
        }

        /// <summary>
        /// The background a control's added children will land on.
        /// </summary>
        private static Color Inner(Control c)
        {
            // The SplitContainer itself is painted the Border colour so the splitter shows. Its
            // panels' children land on the parent's colour, matching what Style returns for it.
            return c is SplitContainer ? (c.Parent?.BackColor ?? Theme.Current.Window) : c.BackColor;
        }

        /// <summary>
        /// Styles exactly one control and returns the background its own children should land on
        /// </summary>
        private static Color Style(Control c, Color background, Theme t)
        {
            switch (c)
            {
                case ToolStrip strip:
                    strip.RenderMode = ToolStripRenderMode.ManagerRenderMode; // the renderer alone is ignored without this
                    strip.BackColor = t.Surface;
                    strip.ForeColor = t.Text;
                    StyleItems(strip.Items, t);
                    return t.Surface;

                case DataGridView grid:
                    StyleGrid(grid, t);
                    return t.Surface;

                case SplitContainer split:
                    split.BackColor = t.Border;
                    return background;

                case ThemedTabControl tabs:
                    tabs.BackColor = background;
                    tabs.Invalidate();
                    return background;

                case TabPage page:
                    page.UseVisualStyleBackColor = false;
                    page.BackColor = background;
                    page.ForeColor = t.Text;
                    return background;

                case Button button:
                    StyleButton(button, t);
                    return background;

                case LinkLabel link:
                    link.BackColor = RoleBack(link.BackColor, t);
                    link.ForeColor = RoleFore(link.ForeColor, t);
                    link.LinkColor = t.Accent;
                    link.ActiveLinkColor = t.AccentHover;
                    link.VisitedLinkColor = t.Accent;
                    return background;

                // Height 3 or less picks out sunken dividers, which are flattened into a plain
                // border-coloured strip.
                case Label { BorderStyle: BorderStyle.Fixed3D, Height: <= 3 } seam: // thin sunken line used as a divider
                    seam.BorderStyle = BorderStyle.None;
                    seam.BackColor = t.Border;
                    return background;

                case Label or CheckBox or RadioButton:
                    // They paint their own box and label.
                    // The box sits on the surface the check sits on.
                    c.BackColor = RoleBack(c.BackColor, t);
                    c.ForeColor = RoleFore(c.ForeColor, t);
                    // A transparent control's children land on whatever its own parent shows, so
                    // the incoming background passes through.
                    return c.BackColor == Color.Transparent ? background : c.BackColor;

                case TextBox or RichTextBox or ListBox or NumericUpDown: // input controls get the input colour not the background
                    c.BackColor = t.Surface;
                    c.ForeColor = t.Text;
                    if (c is TextBoxBase { BorderStyle: BorderStyle.Fixed3D } text)
                        text.BorderStyle = BorderStyle.FixedSingle;
                    if (c is ListBox { BorderStyle: BorderStyle.Fixed3D } list)
                        list.BorderStyle = BorderStyle.FixedSingle;
                    if (c is UpDownBase { BorderStyle: BorderStyle.Fixed3D } upDown)
                        upDown.BorderStyle = BorderStyle.FixedSingle;
                    DarkScrollbars.Apply(c);
                    return t.Surface;

                case ComboBox box:
                    box.FlatStyle = FlatStyle.Flat;
                    box.BackColor = t.Surface;
                    box.ForeColor = t.Text;
                    DarkScrollbars.Apply(box);
                    return t.Surface;

                case ScrollBar:
                    DarkScrollbars.Apply(c);
                    return background;

                case PictureBox or ProgressBar or WebBrowser:
                    return background;

                case GroupBox group:
                    group.BackColor = background;
                    group.ForeColor = t.Text;
                    ThemeGroupFrame(group);
                    return background;

                case ICardSurface: // cards sit on the parent's colour, their children land on the surface
                    c.BackColor = background;
                    c.ForeColor = t.Text;
                    return t.Surface;

                case NavRail rail:
                    rail.BackColor = t.Surface;
                    rail.Invalidate(true);
                    return t.Surface;

                default:
                    // IsNote is true only when RoleOf found a role, so Remap cannot return null
                    // here.
                    c.BackColor = IsNote(c.BackColor) ? Remap(c.BackColor, t)!.Value : background;
                    c.ForeColor = RoleFore(c.ForeColor, t);
                    if (c is ScrollableControl { AutoScroll: true })
                        DarkScrollbars.Apply(c);
                    return c.BackColor;
            }
        }

        /// <summary>
        /// Paints the groupbox and its stated title, which the native box interferes with when left on its own
        /// </summary>
        private static void ThemeGroupFrame(GroupBox group)
        {
            // The Paint handler is added once per group box, so repeated theme changes do not
            // stack handlers.
            if (Groups.TryGetValue(group, out _)) return;
            Groups.Add(group, new object());
            group.Paint += (_, e) =>
            {
                Theme th = Theme.Current;
                Size caption = TextRenderer.MeasureText(e.Graphics, group.Text, group.Font);
                // The frame's top edge runs through the middle of the caption. For a 16 px caption
                // the line sits at y = 8.
                int mid = caption.Height / 2;
                Rectangle title;
                using (SolidBrush gap = new SolidBrush(group.BackColor))
                {
                    // These four strips cover the native frame and caption, which would otherwise
                    // show through in system colours. The band is 3 px along the sides and bottom
                    // and the caption height plus 2 across the top.
                    e.Graphics.FillRectangle(gap, 0, 0, group.Width, caption.Height + 2);
                    e.Graphics.FillRectangle(gap, 0, 0, 3, group.Height);
                    e.Graphics.FillRectangle(gap, group.Width - 3, 0, 3, group.Height);
                    e.Graphics.FillRectangle(gap, 0, group.Height - 3, group.Width, 3);
                }

                using (Pen rule = new Pen(th.Border))
                    e.Graphics.DrawRectangle(rule, 0, mid, group.Width - 1, group.Height - mid - 1);
                // With no title, the rule stays unbroken.
                if (group.Text.Length == 0) return;
                // The caption starts 6 px in and is backed with the box colour so that it cuts
                // through the rule.
                title = new Rectangle(6, 0, caption.Width, caption.Height);
                using (SolidBrush inset = new SolidBrush(group.BackColor))
                    e.Graphics.FillRectangle(inset, title);
                TextRenderer.DrawText(e.Graphics, group.Text, group.Font, title, th.Text, TextFormatFlags.Left);
            };
        }


        /** 
            ROLE REMAPPING 
        */

        /// <summary>
        /// Maps every theme colour to its role
        /// </summary>
        private static readonly Dictionary<int, PropertyInfo> Roles = BuildRoles();

        private static Dictionary<int, PropertyInfo> BuildRoles()
        {
            Dictionary<int, PropertyInfo> map = new Dictionary<int, PropertyInfo>();
            // AccentText is left out so that its value cannot claim a role. Otherwise a control
            // whose text happens to match it would be remapped as accent text.
            List<PropertyInfo> colors = typeof(Theme).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(Color) && p.Name != nameof(Theme.AccentText))
                .ToList();
            // TryAdd keeps the first mapping for an ARGB value. The legacy system colours are
            // added after both palettes, so they only fill values that no theme colour already
            // claims.
            void Legacy(Color removed, string role) { map.TryAdd(removed.ToArgb(), typeof(Theme).GetProperty(role)!); }
            // Light is scanned before Dark, so a colour shared by both palettes under different
            // roles maps to its Light role.
            foreach (Theme theme in new[] { Theme.Light, Theme.Dark })
                foreach (PropertyInfo p in colors)
                    map.TryAdd(((Color)p.GetValue(theme)!).ToArgb(), p);
            Legacy(SystemColors.GrayText, nameof(Theme.TextMuted));
            Legacy(SystemColors.ControlText, nameof(Theme.Text));
            Legacy(SystemColors.WindowText, nameof(Theme.Text));
            Legacy(SystemColors.Window, nameof(Theme.Window));
            Legacy(SystemColors.Control, nameof(Theme.Surface));
            Legacy(Color.FromArgb(176, 0, 32), nameof(Theme.Error));
            return map;
        }

        /// <summary>
        /// The property a colour plays in the current theme, or null for art.
        /// </summary>
        private static PropertyInfo? RoleOf(Color c)
        {
            // Empty and fully transparent colours never map to a role. They are treated as art and
            // left alone.
            return c.IsEmpty || c.A == 0 ? null : Roles.GetValueOrDefault(c.ToArgb());
        }

        /// <summary>
        /// The current theme's colour for the role, or null when not a theme colour
        /// </summary>
        public static Color? Remap(Color c, Theme t)
        {
            PropertyInfo? role = RoleOf(c);
            return role != null ? (Color)role.GetValue(t)! : null;
        }

        /// <summary>
        /// The foreground a control should wear once themed, untouched art being left alone
        /// </summary>
        private static Color RoleFore(Color c, Theme t)
        {
            // A colour with no role is art and is kept. A foreground that equals a Window or
            // Surface colour is a background role worn as text, so it falls back to t.Text
            // instead of becoming invisible.
            if (Remap(c, t) is not { } fore) return c;
            return RoleOf(c)?.Name is not (nameof(Theme.Window) or nameof(Theme.Surface))
                ? fore
                : t.Text;
        }

        /// <summary>
        /// The background a transparent control or check should wear 
        /// </summary>
        private static Color RoleBack(Color c, Theme t)
        {
            // Only note colours keep a background. Everything else becomes transparent and shows
            // the parent, which already carries the themed colour.
            return IsNote(c) ? Remap(c, t)!.Value : Color.Transparent;
        }

        /// <summary>
        /// Says whether a colour is one of the theme's background-coloured notes
        /// </summary>
        private static bool IsNote(Color c)
        {
            return RoleOf(c)?.Name is nameof(Theme.WarnBack) or nameof(Theme.AccentSoft) or nameof(Theme.Flash);
        }


        /** 
            GRID 
        */

        private static readonly ConditionalWeakTable<DataGridView, GridInfo> Grids = new ConditionalWeakTable<DataGridView, GridInfo>();

        private sealed class GridInfo
        {
            public bool NoHighlight;
        }

        /// <summary>
        /// Applies the theme to a grid
        /// </summary>
        private static void StyleGrid(DataGridView grid, Theme t)
        {
            // GetValue runs the factory only on a grid's first styling. It records whether the
            // grid started with an invisible selection (SelectionBackColor equal to BackColor)
            // before this method overwrites those colours, so later restyles keep that choice.
            GridInfo info = Grids.GetValue(grid, g => new GridInfo { NoHighlight = g.DefaultCellStyle.SelectionBackColor == g.DefaultCellStyle.BackColor });
            grid.BackgroundColor = t.Surface;
            grid.GridColor = t.Border;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
            header.BackColor = t.SurfaceAlt;
            header.ForeColor = t.Text;
            header.SelectionBackColor = t.SurfaceAlt;
            header.SelectionForeColor = t.Text;
            grid.RowHeadersDefaultCellStyle.BackColor = t.SurfaceAlt;
            grid.RowHeadersDefaultCellStyle.ForeColor = t.Text;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = t.AccentSoft;
            DataGridViewCellStyle cells = grid.DefaultCellStyle;
            cells.BackColor = t.Surface;
            cells.ForeColor = t.Text;
            cells.SelectionBackColor = info.NoHighlight ? t.Surface : t.AccentSoft;
            cells.SelectionForeColor = t.Text;
            // Per-cell style overrides would otherwise win.
            if (!grid.VirtualMode && grid.RowCount <= 5000)
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.HasDefaultCellStyle)
                        RemapStyle(row.DefaultCellStyle, t);
                    foreach (DataGridViewCell cell in row.Cells)
                        if (cell.HasStyle)
                            RemapStyle(cell.Style, t);
                }
            DarkScrollbars.Apply(grid);
            grid.Invalidate();
        }

        private static void RemapStyle(DataGridViewCellStyle style, Theme t)
        {
            // Colours that are not theme roles stay as they are, so custom cell highlights
            // survive.
            style.ForeColor = Remap(style.ForeColor, t) ?? style.ForeColor;
            style.BackColor = Remap(style.BackColor, t) ?? style.BackColor;
        }


        /** 
            CONTEXT MENUS 
        */

        /// <summary>
        /// Styles every item in a ToolStrip
        /// </summary>
        private static void StyleItems(ToolStripItemCollection items, Theme t)
        {
            foreach (ToolStripItem item in items)
            {
                item.ForeColor = t.Text;
                if (item is ToolStripTextBox text)
                {
                    text.BackColor = t.Surface;
                    text.TextBox.BackColor = t.Surface;
                    text.TextBox.ForeColor = t.Text;
                }
                else if (item is ToolStripComboBox combo)
                {
                    combo.ComboBox.FlatStyle = FlatStyle.Flat;
                    combo.ComboBox.BackColor = t.Surface;
                    combo.ComboBox.ForeColor = t.Text;
                }
                // Sub menus are styled through their dropdowns
                if (item is ToolStripDropDownItem dropDown && dropDown.DropDown is { } dd)
                {
                    // Dropdowns are separate windows, so each needs manager rendering to pick up
                    // the themed renderer.
                    dd.RenderMode = ToolStripRenderMode.ManagerRenderMode;
                    StyleItems(dropDown.DropDownItems, t);
                }
            }
        }


        /** 
            BUTTONS
        */

        private static readonly ConditionalWeakTable<Button, RoundedButtonState> RoundedButtons = new ConditionalWeakTable<Button, RoundedButtonState>();

        private sealed class RoundedButtonState
        {
            public bool Accent;
            public int Radius = 8;
            public bool DrawBorder = true;
        }

        /// <summary>
        /// Whether ApplyRoundedCorners has styled the button
        /// </summary>
        private static bool IsStyled(Button button) => RoundedButtons.TryGetValue(button, out _);

        /// <summary>
        /// Marks a button as the form's primary action, which means it keeps its accent look even when it is not the form's accept button
        /// </summary>
        public static void SetPrimary(Button button)
        {
            // Creating the state wires the size, paint and enabled handlers once. Accent set here
            // makes later StyleButton calls keep the accent look.
            RoundedButtons.GetValue(button, CreateState).Accent = true;
            StyleAccentButton(button, Theme.Current);
        }

        /// <summary>
        /// Builds the state of a button being styled
        /// </summary>
        private static RoundedButtonState CreateState(Button b)
        {
            RoundedButtonState created = new RoundedButtonState();
            b.SizeChanged += (_, _) => UpdateRegion(b, created);
            b.Paint += (_, e) => PaintBorder(b, e.Graphics, created);
            b.EnabledChanged += (_, _) => b.Invalidate();
            return created;
        }

        /// <summary>
        /// Restyles an already-themed normal button for this state
        /// </summary>
        public static void StyleButton(Button button, Theme t)
        {
            // Buttons marked primary are restyled as accents even when themed through the general
            // path.
            if (RoundedButtons.TryGetValue(button, out RoundedButtonState? state) && state.Accent)
            {
                StyleAccentButton(button, t);
                return;
            }
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Blend(t.Border, t.TextMuted, 0.18f);
            button.FlatAppearance.MouseOverBackColor = Blend(t.SurfaceAlt, t.Accent, 0.10f);
            button.FlatAppearance.MouseDownBackColor = Blend(t.SurfaceAlt, t.Accent, 0.18f);
            button.BackColor = Blend(t.SurfaceAlt, t.TextMuted, 0.04f);
            button.ForeColor = t.Text;
            button.UseVisualStyleBackColor = false;
            ApplyRoundedCorners(button, true, false);
        }

        /// <summary>
        /// Restyles an already themed primary button for this state
        /// </summary>
        public static void StyleAccentButton(Button button, Theme t)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.MouseOverBackColor = t.AccentHover;
            button.FlatAppearance.MouseDownBackColor = Blend(t.Accent, Color.Black, 0.16f);
          
            button.BackColor = t.Accent;
            button.ForeColor = t.AccentText;
            button.UseVisualStyleBackColor = false;
            ApplyRoundedCorners(button, false, true);
        }

        internal static Color Blend(Color a, Color b, float amount)
        {
            // Linear interpolation per channel, with amount taken as 0 to 1. Fractions are
            // truncated and alpha is dropped, so the result is always opaque. Blend((0,0,0),
            // (200,100,50), 0.1) gives (20,10,5).
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * amount),
                (int)(a.G + (b.G - a.G) * amount),
                (int)(a.B + (b.B - a.B) * amount));
        }

        /// <summary>
        /// Wireup for rounded corners
        /// </summary>
        private static void ApplyRoundedCorners(Button button, bool drawBorder, bool accent)
        {
            RoundedButtonState state = RoundedButtons.GetValue(button, CreateState);
            state.DrawBorder = drawBorder;
            // This overwrites Accent, so calling StyleButton on a button whose state has Accent
            // false keeps it normal.
            state.Accent = accent;
            button.FlatAppearance.BorderSize = 0;
            UpdateRegion(button, state);
            button.Invalidate();
        }

        /// <summary>
        /// Changes the region to round the corners
        /// </summary>
        private static void UpdateRegion(Button button, RoundedButtonState state)
        {
            // A region built from a width or height of 1 or less would be degenerate. This guard
            // also skips SizeChanged events that arrive during teardown.
            if (button.IsDisposed || button.Width <= 1 || button.Height <= 1) return;
            using GraphicsPath path = RoundedRect.Path(new Rectangle(0, 0, button.Width - 1, button.Height - 1), state.Radius);
            // The old region is disposed only after the new one is assigned, so the button never
            // points at a disposed region.
            Region? old = button.Region;
            button.Region = new Region(path);
            old?.Dispose();
        }

        private static void PaintBorder(Button button, Graphics g, RoundedButtonState state)
        {
            if (button.Width <= 2 || button.Height <= 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color? surround = button.Parent?.BackColor;
            // Only an opaque parent colour is painted into the clipped corners, where it covers
            // the antialiased fringe. A translucent fill would tint instead of hide.
            if (surround is { } under && under.A == 255)
            {
                using Region corners = new Region(new Rectangle(0, 0, button.Width, button.Height));
                using GraphicsPath round = RoundedRect.Path(new Rectangle(0, 0, button.Width - 1, button.Height - 1), state.Radius);
                corners.Exclude(round);
                using SolidBrush fill = new SolidBrush(under);
                g.FillRegion(fill, corners);
            }
            // A disabled accent button is painted by hand with a soft wash and muted text in place
            // of the flat style's disabled look. This returns early, so no border is drawn over
            // it.
            if (!button.Enabled && state.Accent)
            {
                Theme t = Theme.Current;
                using SolidBrush wash = new SolidBrush(t.AccentSoft);
                using GraphicsPath path = RoundedRect.Path(new Rectangle(0, 0, button.Width - 1, button.Height - 1), state.Radius);
                g.FillPath(wash, path);
                TextRenderer.DrawText(g, button.Text, button.Font, button.ClientRectangle, t.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                return;
            }
            if (!state.DrawBorder) return;
            using GraphicsPath border = RoundedRect.Path(new Rectangle(1, 1, button.Width - 3, button.Height - 3), Math.Max(1, state.Radius - 1));
            using Pen pen = new Pen(button.FlatAppearance.BorderColor, 1f);
            g.DrawPath(pen, border);
        }


        /** 
            APP GLOBALS 
        */

        /// <summary>
        /// Sets window frame attributes such as the dark title bar
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeOld = 19;

        /// <summary>asks Windows to restyle the frame now rather than waiting for the next resize.</summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Sets the form's title bar according to the active theme mode
        /// </summary>
        private static void SetDarkTitleBar(Form form, bool dark)
        {
            try
            {
                int value = dark ? 1 : 0;
                // A nonzero HRESULT from attribute 20 means that id is not accepted, so attribute
                // 19 is tried with the same value.
                if (DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
                    DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkModeOld, ref value, sizeof(int));
                // Zero position and size are ignored thanks to NOMOVE and NOSIZE. FRAMECHANGED
                // forces the non-client area to repaint without activating or reordering the
                // window.
                SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0,
                    0x0004 /* SWP_NOZORDER */ | 0x0002 /* SWP_NOMOVE */ | 0x0001 /* SWP_NOSIZE */ | 0x0020 /* SWP_FRAMECHANGED */ | 0x0010 /* SWP_NOACTIVATE */);
            }
            catch (DllNotFoundException) { /* older Windows without this API */ }
            catch (EntryPointNotFoundException) { }
        }
    }
}
