namespace QuaveNex;
using System.Drawing;
using System.Windows.Forms;

/// <summary>The colour each agent's name is drawn in: a light table and a dark one, picked by the
/// current theme.</summary>
internal static class AgentColors
{
    // (back, text, border) as RGB; every colour is opaque.
    private static Tag Make(int back, int text, int border) =>
        new(Color.FromArgb(255, Color.FromArgb(back)), Color.FromArgb(255, Color.FromArgb(text)), Color.FromArgb(255, Color.FromArgb(border)));

    /// <summary>
    /// Light palette: pale fill, dark text, mid-tone border, e.g. Orange fills 0xFDE8D7 with
    /// 0x9A3412 text.
    /// </summary>
    private static readonly Tag Orange = Make(0xFDE8D7, 0x9A3412, 0xF4B98E);
    private static readonly Tag Teal   = Make(0xCCF3EE, 0x0F5E57, 0x84D5CB);
    private static readonly Tag Blue   = Make(0xDCE8FC, 0x1E40AF, 0x9DB9F2);
    private static readonly Tag Purple = Make(0xEBE5FC, 0x5B21B6, 0xC1B1F2);
    private static readonly Tag Green  = Make(0xDCF5E3, 0x166534, 0x96D8A9);
    private static readonly Tag Amber  = Make(0xFEF0C7, 0x8A4B08, 0xF3CF6B);
    private static readonly Tag Gray   = Make(0xE7E8EB, 0x374151, 0xC3C7CE);

    /// <summary>The dark theme's counterparts, so that a tag reads against the dark shell.</summary>
    private static readonly Tag DarkOrange = Make(0x3D2516, 0xFDBA8C, 0x7A3E17);
    /// <summary>
    /// Dark palette reverses the contrast: dark fill, light text, so a tag still reads on a dark
    /// background.
    /// </summary>
    private static readonly Tag DarkTeal   = Make(0x123230, 0x7EDDD1, 0x1F6B63);
    private static readonly Tag DarkBlue   = Make(0x1A2742, 0xA9C4FA, 0x33508C);
    private static readonly Tag DarkPurple = Make(0x2A2142, 0xCDBDFA, 0x55428F);
    private static readonly Tag DarkGreen  = Make(0x15301E, 0x92DCA8, 0x2A6A3D);
    private static readonly Tag DarkAmber  = Make(0x362A10, 0xF3CF6B, 0x7A5A12);
    private static readonly Tag DarkGray   = Make(0x2C2F35, 0xC9CDD4, 0x4A4F58);

    /// <summary>The colour a warning is drawn in: amber, in the current theme.</summary>
    public static Tag Warning => Theme.Current.IsDark ? DarkAmber : Amber;

    /// <summary>The colour an agent's name is drawn in, or null when there is no agent. An ambiguous
    /// editor is drawn in amber.</summary>
    public static Tag? For(string agent, bool editorAmbiguous)
    {
        // Null or empty means no agent, and the caller gets null so no tag is drawn.
        if (string.IsNullOrEmpty(agent)) return null;
        var dark = Theme.Current.IsDark;

        // Worded like "Claude Code (you or another program)" - the editor is ambiguous.
        if (editorAmbiguous || agent.Contains("(you or", StringComparison.OrdinalIgnoreCase))
            return dark ? DarkAmber : Amber;

        // Names are matched exactly and case-sensitively; any other name, including a new agent,
        // falls through to gray.
        return agent switch
        {
            "Claude Code" or "Claude Desktop" => dark ? DarkOrange : Orange,
            "OpenAI Codex" => dark ? DarkTeal : Teal,
            "Gemini CLI" => dark ? DarkBlue : Blue,
            "GitHub Copilot" or "GitHub Copilot CLI" => dark ? DarkPurple : Purple,
            "Aider" => dark ? DarkGreen : Green,
            _ => dark ? DarkGray : Gray,
        };
    }

    /// <summary>Draws a pill around <paramref name="text"/> at the left of <paramref name="bounds"/>,
    /// vertically centred, leaving the space to its right untouched.</summary>
    public static void Paint(Graphics g, Rectangle bounds, string text, Tag tag, Font font)
    {
        var textSize = TextRenderer.MeasureText(g, text, font, Size.Empty,
            TextFormatFlags.NoPadding);
        // A 2 px margin is kept above and below; the pill is the text height plus 4 unless the row
        // is shorter.
        var height = Math.Min(bounds.Height - 4, textSize.Height + 4);
        // 14 px of extra width gives 7 px each side for the text inset applied further down; 8 px
        // is kept free of the row's width.
        var width = Math.Min(bounds.Width - 8, textSize.Width + 14);
        // At 14 px wide or less, the 7 px insets on each side would leave no room for any text, so
        // nothing is drawn.
        if (width <= 14 || height <= 0) return;

        // Starts 4 px in from the left and is centred vertically, e.g. a 24 px row with a 20 px
        // pill starts 2 px down.
        var pill = new Rectangle(bounds.X + 4, bounds.Y + (bounds.Height - height) / 2, width, height);
        // A radius of half the height turns the ends into full semicircles.
        using (var path = RoundedRect.Path(pill, height / 2))
        using (var fill = new SolidBrush(tag.Back))
        using (var edge = new Pen(tag.Border))
        {
            // The caller's smoothing mode is saved and put back, so later drawing on the same
            // Graphics isn't anti-aliased by this call.
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
            g.SmoothingMode = smoothing;
        }
        // The text is inset 7 px on each side to clear the rounded ends; EndEllipsis cuts a name
        // that doesn't fit.
        var inner = Rectangle.Inflate(pill, -7, 0);
        TextRenderer.DrawText(g, text, font, inner, tag.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>A tag's fill, text and border colours.</summary>
    internal readonly record struct Tag(Color Back, Color Text, Color Border);
}
