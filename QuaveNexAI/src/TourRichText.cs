using System.Text;
using System.Windows.Forms;

namespace QuaveNex;

/// <summary>
/// Multi-font text layout for the step bodies: <c>**double-asterisked**</c>
/// runs render bold. Each paragraph is split into words, wrapped to the panel
/// width, and laid out as positioned runs.
/// </summary>
internal static class TourRichText
{
    // Single-line runs with no measure padding, so a run measures exactly as drawn.
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    /// <summary>
    /// A drawable fragment of a line: its text, the font style it renders in, and
    /// the horizontal offset of its left edge from the line's left margin.
    /// </summary>
    internal sealed record PositionedRun(string Text, bool Bold, int X);

    /// <summary>
    /// A wrapped line of styled runs and the height it needs. The half-line gap
    /// between paragraphs is a line of its own with no runs.
    /// </summary>
    internal sealed class TextLine
    {
        public List<PositionedRun> Runs { get; } = new();
        public int Height { get; init; }
    }

    /// <summary>Wraps text into styled lines that fit within <paramref name="maxWidth"/>.</summary>
    public static List<TextLine> Layout(string text, Font regular, Font bold, int maxWidth)
    {
        var lines = new List<TextLine>();
        // Empty or whitespace text, or a non-positive width, yields no lines, so Height of the
        // result is zero.
        if (string.IsNullOrWhiteSpace(text) || maxWidth <= 0)
        {
            return lines;
        }

        // Every line takes the taller of the two fonts, so a mixed bold and regular line never
        // clips; a 15 px regular and 16 px bold give 16.
        int lineHeight = Math.Max(regular.Height, bold.Height);
        // One space width from the regular font is used between all words, bold ones included.
        int space = TextRenderer.MeasureText(" ", regular, new Size(int.MaxValue, 0), Flags).Width;

        // A half-height spacer line between paragraphs.
        foreach (string paragraph in text.Replace("\r\n", "\n").Split("\n\n"))
        {
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                continue;
            }

            // The spacer goes only between paragraphs, never before the first, so blank leading
            // paragraphs add no top gap.
            if (lines.Count > 0)
            {
                lines.Add(new TextLine { Height = lineHeight / 2 });
            }

            var current = new TextLine { Height = lineHeight };
            int lineWidth = 0;

            foreach (var (word, wordBold, directlyFollows) in Words(paragraph))
            {
                Font font = wordBold ? bold : regular;
                int wordWidth = TextRenderer.MeasureText(word, font, new Size(int.MaxValue, 0), Flags).Width;

                // The space goes between words, but not where a `**` marker split the
                // text without whitespace, so "in bold**," renders as "in bold,".
                int x = current.Runs.Count == 0 ? 0 : lineWidth + (directlyFollows ? 0 : space);
                // A word wider than maxWidth on an empty line is still placed there rather than
                // looping; it may overflow the right edge.
                if (current.Runs.Count > 0 && x + wordWidth > maxWidth)
                {
                    lines.Add(current);
                    current = new TextLine { Height = lineHeight };
                    x = 0;
                }

                current.Runs.Add(new PositionedRun(word, wordBold, x));
                // lineWidth tracks the right edge of the last run, not the sum of widths, because
                // x already includes any space.
                lineWidth = x + wordWidth;
            }

            if (current.Runs.Count > 0)
            {
                lines.Add(current);
            }
        }

        return lines;
    }

    /// <summary>The vertical extent of a set of laid-out lines.</summary>
    public static int Height(IEnumerable<TextLine> lines) => lines.Sum(line => line.Height);

    /// <summary>
    /// Draws the lines with GDI, each line's runs sharing a top edge. Using the same
    /// TextRenderer + flags as Layout keeps the wrap and the pixels in agreement.
    /// </summary>
    public static void Draw(Graphics graphics, IEnumerable<TextLine> lines, Rectangle bounds, Color color,
        Font regular, Font bold)
    {
        int y = bounds.Top;
        foreach (var line in lines)
        {
            foreach (var (text, runBold, x) in line.Runs)
            {
                TextRenderer.DrawText(graphics, text, runBold ? bold : regular,
                    new Point(bounds.Left + x, y), color, Flags);
            }

            y += line.Height;
        }
    }

    /// <summary>
    /// Splits a paragraph into its visual words, per font run, ignoring whatever the
    /// panel width happens to be. The third flag marks a word that directly follows a
    /// <c>**</c> marker, so <see cref="Layout"/> can keep punctuation tight against it
    /// (<c>highlighted,</c> rather than <c>highlighted ,</c>).
    /// </summary>
    private static IEnumerable<(string Word, bool Bold, bool DirectlyFollows)> Words(string paragraph)
    {
        bool bold = false;
        bool directlyFollows = false;
        var word = new StringBuilder();

        for (int i = 0; i < paragraph.Length; i++)
        {
            // A lone '*' stays literal text; only a pair toggles bold, and i++ skips the second
            // star.
            if (paragraph[i] == '*' && i + 1 < paragraph.Length && paragraph[i + 1] == '*')
            {
                if (word.Length > 0)
                {
                    yield return (word.ToString(), bold, directlyFollows);
                    word.Clear();
                    // Set only when a word was cut by the marker, so "**bold**," gives "," tight
                    // after "bold", while "bold **x" keeps its space.
                    directlyFollows = true;
                }

                // An unmatched marker leaves bold on to the paragraph end; each paragraph starts
                // regular again.
                bold = !bold;
                i++;
            }
            else if (char.IsWhiteSpace(paragraph[i]))
            {
                if (word.Length > 0)
                {
                    yield return (word.ToString(), bold, directlyFollows);
                    word.Clear();
                }

                // Whitespace clears the flag, so a marker preceded by a space still gets a normal
                // gap.
                directlyFollows = false;
            }
            else
            {
                word.Append(paragraph[i]);
            }
        }

        if (word.Length > 0)
        {
            yield return (word.ToString(), bold, directlyFollows);
        }
    }
}
