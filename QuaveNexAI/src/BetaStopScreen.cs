/*
 * Fills its parent with one top-down column: a heading, an explanation, three action buttons and a
 * fixed note. The buttons do no work themselves; each raises its own event, and a click does
 * nothing if no handler is attached. The host therefore decides what downloading, undoing or
 * opening history means. Show sets the heading and explanation text and can be called again to
 * change them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaveNex;

/// <summary>
/// Full-panel screen shown when this beta build has stopped recording: a
/// heading and explanation, with buttons to download the latest version,
/// undo a session or open the file history.
/// </summary>
internal sealed class BetaStopScreen : Panel
{
    private readonly Label _heading;
    private readonly Label _body;

    public event Action? DownloadRequested;
    public event Action? UndoRequested;
    public event Action? FileHistoryRequested;

    public BetaStopScreen()
    {
        var theme = Theme.Current;
        Dock = DockStyle.Fill;
        Padding = new Padding(48, 40, 48, 24);
        BackColor = theme.Window;

        // Without wrapping, everything stays in a single column; AutoScroll lets the column scroll
        // when the window is shorter than its content.
        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        _heading = new Label
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 16, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        };
        // With AutoSize, a maximum width of 640 and a height of 0, the label wraps at 640 pixels
        // and grows as tall as its text needs.
        _body = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            ForeColor = theme.TextMuted,
            Margin = new Padding(0, 0, 0, 24)
        };

        var download = UiStyle.CreateButton("Download the Latest", 0, 0, 200);
        ThemeManager.SetPrimary(download);
        download.Click += (_, _) => DownloadRequested?.Invoke();
        var undo = UiStyle.CreateButton("Undo a Session...", 0, 0, 200);
        undo.Click += (_, _) => UndoRequested?.Invoke();
        var history = UiStyle.CreateButton("File History...", 0, 0, 200);
        history.Click += (_, _) => FileHistoryRequested?.Invoke();
        foreach (var b in new[] { download, undo, history })
            b.Margin = new Padding(0, 0, 0, 10);

        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            ForeColor = theme.TextMuted,
            Margin = new Padding(0, 14, 0, 0),
            Text = "Nothing has been deleted. Installing the latest version keeps your log, "
                 + "copies and settings, and recording starts again."
        };

        column.Controls.AddRange([_heading, _body, download, undo, history, note]);
        Controls.Add(column);
    }

    public void Show(string heading, string body)
    {
        _heading.Text = heading;
        _body.Text = body;
    }
}
