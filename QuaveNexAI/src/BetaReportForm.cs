/*
 * Builds a plain-text report of usage counts once when the dialog opens and offers it in a
 * read-only box, through a Copy button and through an Email It button. Build turns any failure
 * into a message, so the dialog always has text to show. Copy puts the report on the clipboard.
 * Email It opens the default mail handler with the report URL-encoded in the body. If no handler
 * starts, it falls back to the same clipboard copy and shows a message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using QuaveNex.Data;
using QuaveNex.Services;

namespace QuaveNex;

/// <summary>
/// Shows the beta report as text, with Copy and an Email It button that puts
/// the report in the body of a mail, because a mailto link has no attachments.
/// </summary>
public sealed class BetaReportForm : Form
{
    private readonly string _report;

    public BetaReportForm()
    {
        Text = "QuaveNexAI - Beta Report";
        Icon = MainForm.LoadEmbeddedIcon();
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        ThemeManager.Attach(this);
        ClientSize = new Size(620, 560);
        MinimumSize = new Size(480, 400);
        Padding = new Padding(16);
        ShowInTaskbar = false;

        // Built once here; copying and emailing reuse this text, so the counts are not read again
        // while the dialog is open.
        _report = Build();

        var note = new Label
        {
            Text = "What QuaveNexAI has counted on this PC. Please send it with your weekly "
                 + "email: it shows how the beta is going without you having to remember. Counts "
                 + "only: no file or folder names, no file contents.",
            Dock = DockStyle.Top,
            Padding = new Padding(0, 0, 0, 8)
        };
        UiStyle.FitHeightToText(note);

        var reportBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = new Font("Consolas", 9.5f),
            Dock = DockStyle.Fill,
            Text = _report.ReplaceLineEndings("\r\n")
        };

        var copyButton = UiStyle.CreateButton("Copy", 0, 0, UiStyle.StandardButtonWidth);
        // The caption changes only when the copy succeeded; a failure has already shown its own
        // error box.
        copyButton.Click += (_, _) => { if (TryCopy()) copyButton.Text = "Copied"; };

        var emailButton = UiStyle.CreateButton("Email It", 0, 0, UiStyle.StandardButtonWidth);
        emailButton.Click += (_, _) => EmailIt();
        ThemeManager.SetPrimary(emailButton);

        var close = UiStyle.CreateButton("Close", 0, 0, UiStyle.StandardButtonWidth);
        close.DialogResult = DialogResult.OK;
        AcceptButton = close;
        CancelButton = close;

        // Flows right to left, so Close, added first, sits at the right edge, with Email It and
        // then Copy to its left.
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(0, 10, 0, 0)
        };
        buttonRow.Controls.Add(close);
        buttonRow.Controls.Add(emailButton);
        buttonRow.Controls.Add(copyButton);

        // The fill box is added before the docked note and button row, so they claim the top and
        // bottom edges and it fills what remains.
        Controls.Add(reportBox);
        Controls.Add(buttonRow);
        Controls.Add(note);
        // Clears the selection once the form is shown, so the report opens with nothing
        // highlighted.
        Shown += (_, _) => { reportBox.SelectionStart = 0; reportBox.SelectionLength = 0; };
    }

    private static string Build()
    {
        try
        {
            // Counts are taken against the UTC clock, while the report is stamped with local time.
            return BetaReport.Build(DatabaseManager.Instance.GetBetaReportCounts(DateTime.UtcNow),
                ReleaseInfo.Version, WindowsName(), DateTime.Now);
        }
        catch (Exception ex)
        {
            return "The report couldn't be made: " + ex.Message;
        }
    }

    /// <summary>
    /// The Windows name and version; builds from 22000 on are Windows 11.
    /// </summary>
    internal static string WindowsName()
    {
        var version = Environment.OSVersion.Version;
        // For example, major 10 with build 22631 gives "Windows 11 (10.0.22631)", while build
        // 19045 gives "Windows 10 (10.0.19045)".
        string name = version.Major == 10 && version.Build >= 22000
            ? "11"
            : version.Major.ToString();
        return $"Windows {name} ({version.Major}.{version.Minor}.{version.Build})";
    }

    private bool TryCopy()
    {
        try
        {
            Clipboard.SetText(_report.ReplaceLineEndings("\r\n"));
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The report couldn't be copied.\n\n" + ex.Message,
                "QuaveNexAI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private void EmailIt()
    {
        // Subject and body are percent-encoded, so spaces, line breaks and ampersands in the
        // report cannot break the mailto query.
        var subject = Uri.EscapeDataString("QuaveNexAI " + ReleaseInfo.Version + " beta report");
        var newLine = Environment.NewLine;
        var body = Uri.EscapeDataString($"Anything to add?{newLine}{newLine}{_report.ReplaceLineEndings(newLine)}{newLine}");
        var uri = $"mailto:{"support@beta-desk.example"}?subject={subject}&body={body}";

        try
        {
            // UseShellExecute hands the mailto URI to whatever handler the system has registered
            // for it. A failure to start lands in the catch.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // The message mentions the clipboard only when the copy succeeded.
            bool copied = TryCopy();
            MessageBox.Show(this,
                "No email app opened. Please write to support@beta-desk.example"
                + (copied ? " - the report is on your clipboard." : "."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
