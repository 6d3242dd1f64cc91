using QuaveNex.Attribution;
using QuaveNex.Data;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace QuaveNex;

// The saved copy of a report. Windows' own fonts go in, because the default one draws nothing
// past Latin-1 and would lose the ellipses.
internal static class SessionReportPdf
{
    const double Margin = 48, RowHeight = 15;

    /// <summary>
    /// Reading this field runs UseSegoeUi during type initialisation, so the resolver is in place
    /// before the static fonts below are built. It has to stay declared above them.
    /// </summary>
    static readonly bool WindowsFonts = UseSegoeUi();

    const string FontName = "Segoe UI";
    static readonly XColor Accent = XColor.FromArgb(224, 122, 31), Muted = XColor.FromArgb(101, 107, 118);
    static readonly XColor Rule = XColor.FromArgb(216, 219, 224), Band = XColor.FromArgb(243, 244, 246);
    static readonly XFont Brand = new(FontName, 9, XFontStyleEx.Bold), Title = new(FontName, 17, XFontStyleEx.Bold);
    static readonly XFont Heading = new(FontName, 11.5, XFontStyleEx.Bold), Body = new(FontName, 9);
    static readonly XFont Bold = new(FontName, 9, XFontStyleEx.Bold), Small = new(FontName, 7.5);

    // Finds Segoe UI in Windows' font folder, or Arial where Segoe UI is missing, or off Windows
    // DejaVu Sans where Debian's fonts-dejavu-core puts it.
    sealed class WindowsFontResolver : IFontResolver
    {
        static readonly string[] Folders = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts/truetype/dejavu"];

        /// <summary>
        /// Every family name resolves to these two faces; italic requests get the upright face.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? Face("segoeuib", "arialbd", "DejaVuSans-Bold") : Face("segoeui", "arial", "DejaVuSans"));

        public byte[] GetFont(string faceName) => File.ReadAllBytes(PathOf(faceName));

        static string Face(params string[] faces) => faces.FirstOrDefault(face => File.Exists(PathOf(face))) ?? faces[^1];

        static string PathOf(string face) => Folders.Select(folder => Path.Combine(folder, face + ".ttf")).FirstOrDefault(File.Exists) ?? face + ".ttf";
    }

    static bool UseSegoeUi()
    {
        // ??= keeps any resolver already set elsewhere in the process; PDFsharp allows the global
        // resolver to be set only once.
        GlobalFontSettings.FontResolver ??= new WindowsFontResolver();
        return true;
    }

    public static void Write(SessionReport report, string path, int maxFilesPerSession)
    {
        using var document = new PdfDocument();
        document.Info.Title = report.Title;
        document.Info.Creator = "QuaveNexAI";
        var pen = new Pen(document);

        pen.Text("QUAVENEXAI", Brand, Accent);
        pen.Gap(2);
        pen.Text(report.Title, Title);
        // One session shows a date with start and end times; zero or several show a day range. The
        // end is moved back one second so an exclusive midnight end reads as the previous day: a
        // ToUtc of Tuesday 00:00 prints as Monday.
        pen.Text(report.Sessions.Count != 1
            ? $"{SessionReports.Local(report.FromUtc, "ddd d MMM yyyy")} to {SessionReports.Local(report.ToUtc.AddSeconds(-1), "ddd d MMM yyyy")} · {report.Sessions.Count} session{(report.Sessions.Count == 1 ? "" : "s")}"
            : SessionReports.Local(report.FromUtc, "ddd d MMM yyyy, h:mm tt") + " to " + SessionReports.Local(report.ToUtc, "h:mm tt"), Body, Muted);
        pen.Text("Made " + SessionReports.Local(report.MadeUtc, "ddd d MMM yyyy, h:mm tt") + " by QuaveNexAI, from its log on this PC. It records which program and AI agent changed each file, never what's inside them.", Small, Muted);
        pen.Gap(14);

        if (report.Sessions.Count == 0) pen.Text("No agent sessions in this period.", Body);
        if (report.Sessions.Count > 1) Summary(pen, report);
        foreach (var session in report.Sessions) Session(pen, session, maxFilesPerSession);

        pen.Finish();
        document.Save(path);
    }

    // A table per report with more than one session: what each session did and when, in case the
    // reader never gets as far as the sessions themselves.
    static void Summary(Pen pen, SessionReport report)
    {
        pen.Text("Summary", Heading);
        pen.Gap(4);
        (string, double)[] columns = [("Start", 140), ("Agent", 150), ("Created", 55), ("Changed", 55), ("Deleted", 55), ("Undone", 61)];
        pen.TableHeader(columns);
        foreach (AgentSessionSummary session in report.Sessions.Select(r => r.Session))
        {
            pen.Row(columns, [
                SessionReports.Local(session.FirstUtc, "ddd d MMM, h:mm tt"), session.Agent, session.Created.ToString("N0"), session.Changed.ToString("N0"),
                session.Deleted.ToString("N0"), session.UndoneUtc.HasValue ? "Yes" : ""]);
        }
        pen.Gap(8);
        // Agents with the most sessions come first. Ties keep the order of their first session in
        // the report.
        foreach (var agent in report.Sessions.GroupBy(r => r.Session.Agent).OrderByDescending(g => g.Count()))
        {
            pen.Text($"{agent.Key}: {agent.Count()} session{(agent.Count() == 1 ? "" : "s")}, "
                + $"{agent.Sum(g => g.Session.Created):N0} created, {agent.Sum(g => g.Session.Changed):N0} changed, {agent.Sum(g => g.Session.Deleted):N0} deleted", Body);
        }
        pen.Gap(16);
    }

    static void Session(Pen pen, ReportSession report, int maxFiles)
    {
        AgentSessionSummary session = report.Session;
        // Asks for 70 points so the heading, its detail lines and the table header land together
        // on a fresh page, not split across the page bottom.
        pen.KeepTogether(70);
        pen.Text($"{session.Agent} · {SessionReports.Local(session.FirstUtc, "ddd d MMM yyyy, h:mm tt")} to {SessionReports.Local(session.LastUtc, "h:mm tt")}", Heading);
        pen.Text((session.Folder is not null ? "Folder: " + session.Folder + " · " : "")
            + $"{session.Created:N0} created, {session.Changed:N0} changed, {session.Deleted:N0} deleted"
            + (session.UndoneUtc is { } undone ? " · undone " + SessionReports.Local(undone, "ddd d MMM yyyy, h:mm tt") : ""), Body, Muted);
        if (session.Note is { Length: > 0 } note) pen.Text("Note: " + note, Body);
        pen.Gap(4);

        (string, double)[] columns = [("Time", 62), ("Change", 54), ("File", 260), ("Can undo", 140)];
        pen.TableHeader(columns);
        foreach (ReportFile file in report.Files.Take(maxFiles))
        {
            pen.Row(columns,
            [
                SessionReports.Local(file.File.LastUtc, "h:mm:ss tt"), SessionReports.Outcome(file.File),
                Shown(file.File.Path, session.Folder), file.Undo
            ], pathColumn: 2);
        }
        // Printed only when files were cut off at maxFiles; with 250 files and a limit of 200 it
        // reads "…and 50 more files".
        if (report.Files.Count > maxFiles) pen.Text($"…and {report.Files.Count - maxFiles:N0} more files: the CSV export lists every one.", Body, Muted);
        if (report.Files.Count == 0) pen.Text("No files outside temporary files and skipped folders.", Body, Muted);
        pen.Gap(16);
    }

    // The file inside the folder the agent was working in, or the whole path when it wasn't.
    static string Shown(string path, string? folder) => folder is { Length: > 0 } && path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        ? path[folder.TrimEnd(Path.DirectorySeparatorChar).Length..] : path;

    // Lays the report down page by page, repeating the header row wherever a table runs on, and fitting
    // each cell into its column. Text that will not fit is shortened with an ellipsis on that side.
    sealed class Pen(PdfDocument document)
    {
        readonly List<PdfPage> _pages = [];
        XGraphics? _g;
        double _y;
        (string, double)[]? _header;
        int _row;

        double Width => 612 - 2 * Margin;
        /// <summary>
        /// 792 less 66 leaves room below the body for the page stamp Finish draws at 744.
        /// </summary>
        double Bottom => 792 - 66;
        /// <summary>
        /// Any drawing or measuring starts the first page on demand, so Wrap and the Fit methods
        /// can measure before anything has been drawn.
        /// </summary>
        XGraphics G => _g ?? NewPage();

        XGraphics NewPage()
        {
            _g?.Dispose();
            PdfPage page = document.AddPage();
            page.Width = XUnit.FromPoint(612);
            page.Height = XUnit.FromPoint(792);
            _pages.Add(page);
            _g = XGraphics.FromPdfPage(page);
            _y = Margin;
            // A table that runs onto a new page gets its header row again here, at the top margin.
            if (_header is { } header) DrawHeader(header);
            return _g;
        }

        // Space for a row, a heading or a first line: start a new page when there is none left.
        void Room(double height)
        {
            if (_g is null || _y + height > Bottom) NewPage();
        }

        // Keeps a caption with the table or line it leads into, whatever the page looks like by then.
        public void KeepTogether(double height)
        {
            // Clearing the header first stops Room from redrawing the previous table's header on
            // the new page, which would then sit above this session's heading.
            _header = null;
            Room(height);
        }

        public void Gap(double points) => _y += points;

        public void Text(string text, XFont font, XColor? color = null)
        {
            var brush = new XSolidBrush(color ?? XColors.Black);
            double height = font.Size * 1.35;
            // Each line of the text (a note can hold several) is wrapped on its own, since Wrap
            // breaks only at spaces and DrawString draws one line, whatever the text holds.
            foreach (string line in text.Split('\n').SelectMany(part => Wrap(part.TrimEnd('\r'), font, Width)))
            {
                Room(height);
                G.DrawString(line, font, brush, new XRect(Margin, _y, Width, height), XStringFormats.TopLeft);
                _y += height;
            }
        }

        // Starts a table: the title row, goes on the page before a row it belongs to when it cannot
        // fit one, and again on every page the table then runs onto.
        public void TableHeader((string, double)[] columns)
        {
            // Cleared before Room for the same reason: if Room starts a page, NewPage must not
            // draw the old table's header. The 45 points keep the header together with at least a
            // row or two.
            _header = null;
            Room(45);
            _header = columns;
            _row = 0;
            DrawHeader(columns);
        }

        void DrawHeader((string, double)[] columns)
        {
            double x = Margin;
            foreach ((string title, double width) in columns)
            {
                G.DrawString(title, Bold, new XSolidBrush(Muted), new XRect(x + 3, _y, width - 6, RowHeight), XStringFormats.CenterLeft);
                x += width;
            }
            _y += RowHeight;
            G.DrawLine(new XPen(Rule, 0.8), Margin, _y, Margin + Width, _y);
        }

        // One row in the column widths it was begun with. Odd rows get a band behind them, and the path
        // column shortens at the front: the end of a path is the part that tells one file from another.
        public void Row((string, double)[] columns, string[] cells, int pathColumn = -1)
        {
            Room(RowHeight);
            // _row was reset by TableHeader, so banding starts fresh with each table: the first
            // row is plain, the second banded, and so on.
            if (_row++ % 2 == 1) G.DrawRectangle(new XSolidBrush(Band), Margin, _y, Width, RowHeight);
            double x = Margin;
            for (int column = 0; column < columns.Length; column++)
            {
                double width = columns[column].Item2 - 6;
                string cell = column == pathColumn ? FitStart(cells[column], Body, width) : FitEnd(cells[column], Body, width);
                G.DrawString(cell, Body, XBrushes.Black, new XRect(x + 3, _y, width, RowHeight), XStringFormats.CenterLeft);
                x += columns[column].Item2;
            }
            _y += RowHeight;
        }

        // Stamps each page with where it is, on everything the pen wrote to it.
        public void Finish()
        {
            // The last page's graphics must be released before the pages are reopened for
            // stamping.
            _g?.Dispose();
            _g = null;
            // Page numbers go on after all content, because the total "of N" is only known once
            // every page exists. Append draws over what the pen already wrote.
            for (int page = 0; page < _pages.Count; page++)
            {
                using var stamp = XGraphics.FromPdfPage(_pages[page], XGraphicsPdfPageOptions.Append);
                stamp.DrawString($"QuaveNexAI · Page {page + 1} of {_pages.Count}", Small,
                    new XSolidBrush(Muted), new XRect(Margin, 744, Width, 12), XStringFormats.TopRight);
            }
        }

        IEnumerable<string> Wrap(string text, XFont font, double width)
        {
            var line = "";
            foreach (string word in text.Split(' '))
            {
                string joined = line.Length == 0 ? word : line + " " + word;
                // A single word is never broken, even when it alone is wider than the line: it
                // goes out whole on its own line, because a break only happens once the line
                // already holds something.
                if (line.Length > 0 && G.MeasureString(joined, font).Width > width)
                {
                    yield return line;
                    line = word;
                }
                else line = joined;
            }
            if (line.Length > 0) yield return line;
        }

        string FitEnd(string text, XFont font, double width)
        {
            if (G.MeasureString(text, font).Width <= width) return text;
            int shown = text.Length;
            while (shown > 1 && G.MeasureString(text[..shown] + "…", font).Width > width) shown--;
            return text[..shown] + "…";
        }

        string FitStart(string text, XFont font, double width)
        {
            if (G.MeasureString(text, font).Width <= width) return text;
            int skip = 0;
            while (skip < text.Length - 1 && G.MeasureString("…" + text[skip..], font).Width > width) skip++;
            return "…" + text[skip..];
        }
    }
}
