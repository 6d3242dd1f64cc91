using System.Drawing.Drawing2D;

namespace QuaveNex;

/// <summary>
/// The start-up splash. It shows while the database opens, before the theme is known, so it is
/// drawn in fixed colours and reads nothing.
/// </summary>
internal sealed class SplashForm : Form
{
    private static readonly Color Back = Color.FromArgb(24, 36, 56);
    private static readonly Color Mark = Color.FromArgb(76, 160, 255);

    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 220);
        BackColor = Back;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The mark: a ring with the pointer of a clock, for the log of what changed when.
        using (var ring = new Pen(Mark, 6))
            g.DrawEllipse(ring, 40, 74, 72, 72);
        using (var hand = new Pen(Mark, 6) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLines(hand, [new Point(76, 92), new Point(76, 110), new Point(90, 118)]);
        using var title = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold);
        using var line = new Font(FontFamily.GenericSansSerif, 10);
        TextRenderer.DrawText(g, "QuaveNexAI", title, new Point(130, 82), Color.White);
        TextRenderer.DrawText(g, "Starting...", line, new Point(134, 124), Color.FromArgb(170, 186, 210));
    }
}
