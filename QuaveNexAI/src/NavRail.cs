using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace QuaveNex;

/// <summary>
/// The window's primary navigation: a slim vertical rail on the left edge with
/// icon buttons and a caption beside each. Items flagged as bottom sit in a
/// group anchored to the lower edge.
/// </summary>
internal sealed class NavRail : Panel
{
    // Mono's WinForms has no per-monitor DPI; see MonoDpi.
    private new int LogicalToDeviceUnits(int value) => MonoDpi.LogicalToDeviceUnits(this, value);

    /// <summary>
    /// Bottom items stack upward from the lower edge. All other items stack downward from the top.
    /// </summary>
    private sealed record Item(string Key, string Glyph, string Text, bool Bottom);

    private readonly List<Item> _items = [];
    private readonly Font _iconFont;
    private readonly ToolTip _tips = new();
    private string? _selected;
    private Item? _hot;
    private bool _compact;

    /// <summary>Fires with the item key when one is clicked (or activated).</summary>
    public event Action<string>? ItemClicked;

    public NavRail()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Dock = DockStyle.Left;
        Width = 168;
        // Uses the newer icon font when it is installed and falls back to the older one otherwise.
        // Glyph strings are drawn in whichever font was chosen.
        var family = FontFamily.Families.Any(f => f.Name == "Segoe Fluent Icons")
            ? "Segoe Fluent Icons"
            : "Segoe MDL2 Assets";
        _iconFont = new Font(family, 12f);

        // Both are unmanaged-backed (Font/ToolTip are IDisposable): release them
        // deterministically when the rail goes away instead of leaving it to the
        // finalizer.
        Disposed += (_, _) =>
        {
            _iconFont.Dispose();
            _tips.Dispose();
        };
    }

    /// <summary>
    /// Collapses the rail to a 56px icon-only strip (labels drop away; each icon
    /// gets a hover tooltip).
    /// </summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            if (_compact == value)
            {
                return;
            }

            _compact = value;
            FitWidth();
            Invalidate();
        }
    }

    public void Add(string key, string glyph, string text, bool bottom = false)
    {
        _items.Add(new Item(key, glyph, text, bottom));
        FitWidth();
        Invalidate();
    }

    /// <summary>
    /// Content-aware expansion width so a long label reads fully instead of
    /// being ellipsized. Max over ALL items (bottom included). Width stays ≥ the
    /// 168 floor; compact stays 56.
    /// </summary>
    internal void FitWidth()
    {
        if (_compact)
        {
            Width = LogicalToDeviceUnits(56);
            return;
        }

        using var bold = new Font(Font, FontStyle.Bold);
        // With no items, widest is 0, so the width falls to the 168 floor. At 100% scale, a 120px
        // bold caption gives 120 + 74 = 194.
        int widest = _items.Count == 0 ? 0 : _items.Max(i => TextRenderer.MeasureText(i.Text, bold).Width);
        // Non-caption width: both insets, the icon gutter, the icon column and the gap before the
        // text. Bold is measured because the selected row draws bold.
        int chrome = LogicalToDeviceUnits(74);
        Width = Math.Max(LogicalToDeviceUnits(168), widest + chrome);
    }

    // A DPI change or font swap re-lays the columns, so the cached width is stale -
    // recompute it for the new metrics.
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitWidth(); }
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); FitWidth(); }

    public string? Selected
    {
        get => _selected;
        // Always repaints, even for the same key. A key with no matching item simply highlights
        // nothing.
        set { _selected = value; Invalidate(); }
    }

    /// <summary>Row bounds for layout-contract snapshots, in Panel coords.</summary>
    public bool TryGetRowBounds(string key, out Rectangle bounds)
    {
        // With duplicate keys, the first item wins, both here and in hit-testing.
        var item = _items.FirstOrDefault(i => i.Key == key);
        bounds = item is null ? Rectangle.Empty : ItemBounds(item);
        return item is not null;
    }

    private Rectangle ItemBounds(Item item)
    {
        // Each row is h tall plus 4px spacing, so the pitch at 100% scale is 42.
        int h = LogicalToDeviceUnits(38), inset = LogicalToDeviceUnits(_compact ? 8 : 10), gap = LogicalToDeviceUnits(14);
        if (item.Bottom)
        {
            var bottomGroup = _items.Where(i => i.Bottom).ToList();
            int i = bottomGroup.IndexOf(item);
            // The last bottom item sits lowest. With Height 600 and two bottom items, the first
            // starts at 600 - 14 - 2*42 = 502 and the second at 544.
            return new Rectangle(inset, Height - gap - ((bottomGroup.Count - i) * (h + 4)), Width - (2 * inset), h);
        }

        var topGroup = _items.Where(i => !i.Bottom).ToList();
        // Top rows start at the gap: 14, 56, 98 and so on at 100% scale.
        return new Rectangle(inset, gap + (topGroup.IndexOf(item) * (h + 4)), Width - (2 * inset), h);
    }

    /// <summary>
    /// Bounds are recomputed on every call, so hit-testing follows the current Width, Height and
    /// Compact state.
    /// </summary>
    private Item? ItemAt(Point p) => _items.FirstOrDefault(i => ItemBounds(i).Contains(p));

    protected override void OnPaint(PaintEventArgs e)
    {
        var t = Theme.Current;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var line = new Pen(t.Border)) // right divider into the content area
        {
            g.DrawLine(line, Width - 1, 0, Width - 1, Height);
        }

        foreach (var item in _items)
        {
            var b = ItemBounds(item);
            bool sel = item.Key == _selected;
            // Selection overrides hover: a selected row under the mouse keeps the accent fill.
            if (sel || item == _hot)
            {
                using var brush = new SolidBrush(sel ? t.AccentSoft : t.SurfaceAlt);
                using var path = RoundedRect.Path(b, LogicalToDeviceUnits(8));
                g.FillPath(brush, path);
            }

            var fg = sel ? (t.IsDark ? t.Text : t.Accent) : t.TextMuted;
            // Icon is a fixed gutter on the left so the text clears it in either
            // layout; compact centers just the icon, expanded adds a caption.
            int gutter = LogicalToDeviceUnits(8);
            var iconRect = new Rectangle(b.X + gutter, b.Y, LogicalToDeviceUnits(26), b.Height);
            TextRenderer.DrawText(g, item.Glyph, _iconFont, iconRect,
                sel ? (t.IsDark ? t.AccentHover : t.Accent) : t.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (!_compact)
            {
                var textRect = new Rectangle(iconRect.Right + LogicalToDeviceUnits(8), b.Y, b.Right - iconRect.Right - LogicalToDeviceUnits(8), b.Height);
                // A bold font is created only for the selected row and disposed after drawing.
                // Otherwise it stays null, so the control's own Font is never disposed.
                using var bold = sel ? new Font(Font, FontStyle.Bold) : null;
                TextRenderer.DrawText(g, item.Text, bold ?? Font, textRect, sel ? fg : t.Text,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = ItemAt(e.Location);
        // Work happens only when the hovered item changes. This avoids repainting and resetting
        // the tooltip on every pixel of movement.
        if (hit != _hot)
        {
            _hot = hit;
            Cursor = hit is null ? Cursors.Default : Cursors.Hand;
            // Collapsed: the rail is icon-only, so each button needs its label on
            // hover. Expanded: no tip (the caption is already visible).
            _tips.SetToolTip(this, _compact ? hit?.Text : null);
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = null;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only left clicks activate an item.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var hit = ItemAt(e.Location);
        if (hit is not null)
        {
            ItemClicked?.Invoke(hit.Key);
        }
    }
}
