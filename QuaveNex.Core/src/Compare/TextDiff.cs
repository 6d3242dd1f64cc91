/*
 * Compares two texts line by line. Each side is split into lines with its line-break style
 * recorded, and a Myers divide-and-conquer search emits an edit script of same, removed and added
 * lines. BuildRows turns the script into display rows, pairing removals with additions as changed
 * lines whose differing middle is marked. Compare also reports line-ending and final-newline
 * differences, Fold collapses long unchanged runs for display, and AsText turns raw file bytes
 * into a string or reports them as binary.
 */
using System.Text;

namespace QuaveNex.Compare;

public static class TextDiff
{
    /// <summary>Compared as text only up to this size (per side).</summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    public static DiffResult Compare(string left, string right)
    {
        (string[] a, string? aNewline, bool aTerminated) = SplitLines(left);
        (string[] b, string? bNewline, bool bTerminated) = SplitLines(right);

        // Each entry holds zero-based line indexes, with -1 for the side the line is missing from;
        // Diff appends in file order, so BuildRows reads it straight through.
        var script = new List<(DiffKind kind, int aLine, int bLine)>();
        Diff(a, 0, a.Length, b, 0, b.Length, script);
        List<DiffRow> rows = BuildRows(a, b, script, out List<int> starts, out int added, out int removed, out int changed);

        // Only compared when both sides have a line break, giving e.g. "Line endings changed from
        // LF to CRLF."
        string? endings = aNewline != null && bNewline != null && aNewline != bNewline
            ? $"Line endings changed from {aNewline} to {bNewline}." : null;
        // Example: "a\nb" against "a\nc\n" gives one Same row and one Changed row, plus the note
        // that a line break was added at the end.
        string? finalNewline = a.Length > 0 && b.Length > 0 && aTerminated != bTerminated
            ? aTerminated ? "The line break at the end of the file was removed." : "A line break was added at the end of the file." : null;

        return new DiffResult { Rows = rows, ChangeStarts = starts, Added = added, Removed = removed,
            Changed = changed, LineEndingsNote = endings, FinalNewlineNote = finalNewline };
    }

    /// <summary>The second item is null when the text has no line break at all; otherwise CRLF, LF,
    /// CR or mixed; the third is whether the last line ended with a break.</summary>
    public static (string[] Lines, string? Newline, bool FinalNewline) SplitLines(string text)
    {
        var lines = new List<string>();
        int crlf = 0, lf = 0, cr = 0, start = 0;
        bool finalNewline = false;

        // Example: "a\r\nb\n" gives lines a and b, with one CRLF and one LF, so "mixed", and a
        // final newline; "" gives no lines, null and false.
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is not ('\n' or '\r')) continue;
            lines.Add(text[start..i]);
            // A CR followed by LF counts as one break and the LF is skipped, so it does not
            // produce an empty line.
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
            else if (c == '\r') cr++;
            else lf++;
            start = i + 1;
        }
        // Text ending in a break leaves no trailing empty line; the length check keeps empty text
        // from counting as terminated.
        if (start == text.Length && text.Length > 0) finalNewline = true;
        else if (start < text.Length) lines.Add(text[start..]);

        int kinds = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
        string? newline = kinds == 0 ? null : kinds > 1 ? "mixed"
            : crlf > 0 ? "CRLF" : lf > 0 ? "LF" : "CR";
        return ([.. lines], newline, finalNewline);
    }

    /// <summary>Myers' O(ND) divide and conquer.</summary>
    private static void Diff(string[] a, int aStart, int aEnd, string[] b, int bStart, int bEnd,
        List<(DiffKind, int, int)> script)
    {
        // Common leading and trailing lines are matched directly, so the snake search only sees
        // the differing middle.
        int prefix = 0;
        while (aStart + prefix < aEnd && bStart + prefix < bEnd && a[aStart + prefix] == b[bStart + prefix])
            prefix++;
        for (int i = 0; i < prefix; i++) script.Add((DiffKind.Same, aStart + i, bStart + i));
        aStart += prefix;
        bStart += prefix;

        int suffix = 0;
        while (aEnd - suffix > aStart && bEnd - suffix > bStart
            && a[aEnd - suffix - 1] == b[bEnd - suffix - 1]) suffix++;
        int aMid = aEnd - suffix, bMid = bEnd - suffix;

        if (aStart == aMid)
        {
            for (int k = bStart; k < bMid; k++) script.Add((DiffKind.Added, -1, k));
        }
        else if (bStart == bMid)
        {
            for (int k = aStart; k < aMid; k++) script.Add((DiffKind.Removed, k, -1));
        }
        else
        {
            (int x, int y, int u, int v) = MiddleSnake(a, aStart, aMid, b, bStart, bMid);
            // A snake at either corner would not shrink the problem: the rest is emitted as
            // removed and added instead of recursing.
            bool atCorner = x == aMid && y == bMid || u == aStart && v == bStart;
            if (atCorner)
            {
                for (int k = aStart; k < aMid; k++) script.Add((DiffKind.Removed, k, -1));
                for (int k = bStart; k < bMid; k++) script.Add((DiffKind.Added, -1, k));
            }
            else
            {
                // The middle snake's lines are emitted as Same between the two recursive halves,
                // which keeps the script in order.
                Diff(a, aStart, x, b, bStart, y, script);
                for (int k = 0; k < u - x; k++) script.Add((DiffKind.Same, x + k, y + k));
                Diff(a, u, aMid, b, v, bMid, script);
            }
        }

        for (int i = 0; i < suffix; i++) script.Add((DiffKind.Same, aMid + i, bMid + i));
    }

    /// <summary>Finds a middle snake by searching forward and in reverse at the same time.</summary>
    private static (int x, int y, int u, int v) MiddleSnake(string[] a, int aStart, int aEnd,
        string[] b, int bStart, int bEnd)
    {
        // forward[origin + k] is the furthest x reached on diagonal k = x - y from the top-left;
        // reverse holds the same, measured back from the bottom-right. origin = maxD + 1 keeps
        // every k - 1 and k + 1 lookup inside the arrays.
        int n = aEnd - aStart, m = bEnd - bStart;
        int delta = n - m;
        bool deltaOdd = (delta & 1) != 0;
        int maxD = (n + m + 1) / 2;
        int origin = maxD + 1;
        var forward = new int[2 * maxD + 3];
        var reverse = new int[2 * maxD + 3];
        forward[origin + 1] = 0; reverse[origin + 1] = 0;
        // Example: 10,000 lines in all gives 4 * 100 = 400 edit steps before the search stops
        // looking for a minimal diff; small inputs get at least 256.
        int budget = Math.Max(256, 4 * (int)Math.Sqrt(n + m));

        for (int d = 0; d <= maxD; d++)
        {
            // Budget exhausted: stop looking for the minimum and split at the furthest point the
            // forward search has reached.
            if (d > budget)
            {
                // The split is zero-length, at the furthest point on a diagonal that lies inside
                // the region. If that point is the start corner, Diff falls back to removing and
                // adding the whole middle.
                int bestK = 0, furthest = -1, bestX;
                for (int k = -(d - 1); k <= d - 1; k += 2)
                {
                    int cx = Math.Min(forward[origin + k], n), cy = cx - k;
                    if (cy >= 0 && cy <= m && cx + cy > furthest) { furthest = cx + cy; bestK = k; }
                }
                bestX = Math.Min(forward[origin + bestK], n);
                int bestY = bestX - bestK;
                return (aStart + bestX, bStart + bestY, aStart + bestX, bStart + bestY);
            }

            for (int k = -d; k <= d; k += 2)
            {
                // Takes x from diagonal k + 1 (a step down, an added line) or one past diagonal k
                // - 1 (a step right, a removed line), whichever reaches further.
                int x = k == -d || (k != d && forward[origin + k - 1] < forward[origin + k + 1])
                    ? forward[origin + k + 1] : forward[origin + k - 1] + 1;
                int y = x - k;
                int snakeX = x, snakeY = y;
                while (x < n && y < m && a[aStart + x] == b[bStart + y]) { x++; y++; }
                forward[origin + k] = x;
                int rev = delta - k;
                // With odd delta the paths can only meet on the forward step; the returned snake
                // runs from its start point to where the forward path ends.
                if (deltaOdd && rev >= -(d - 1) && rev <= d - 1 && x + reverse[origin + rev] >= n)
                    return (aStart + snakeX, bStart + snakeY, aStart + x, bStart + y);
            }

            for (int k = -d; k <= d; k += 2)
            {
                int x = k == -d || (k != d && reverse[origin + k - 1] < reverse[origin + k + 1])
                    ? reverse[origin + k + 1] : reverse[origin + k - 1] + 1;
                int y = x - k;
                int snakeX = x, snakeY = y;
                while (x < n && y < m && a[aEnd - 1 - x] == b[bEnd - 1 - y]) { x++; y++; }
                reverse[origin + k] = x;
                int fwd = delta - k;
                // With even delta the overlap is checked on the reverse step, and the reverse
                // snake is turned back into forward coordinates.
                if (!deltaOdd && fwd >= -d && fwd <= d && x + forward[origin + fwd] >= n)
                    return (aEnd - x, bEnd - y, aEnd - snakeX, bEnd - snakeY);
            }
        }
        // Returned when the loop ends without the paths meeting; this corner split makes Diff emit
        // the whole middle as removed and added.
        return (aStart, bStart, aStart, bStart);
    }

    /// <summary>Reads the script into rows, pairing the deletions of each changed run with its
    /// insertions in order.</summary>
    private static List<DiffRow> BuildRows(string[] a, string[] b,
        List<(DiffKind kind, int aLine, int bLine)> script,
        out List<int> starts, out int added, out int removed, out int changed)
    {
        var rows = new List<DiffRow>(script.Count);
        starts = [];
        added = removed = changed = 0;

        int i = 0;
        while (i < script.Count)
        {
            if (script[i].kind == DiffKind.Same)
            {
                var (_, al, bl) = script[i];
                // Row line numbers are one-based; the script's indexes are zero-based.
                rows.Add(new DiffRow(DiffKind.Same, al + 1, a[al], bl + 1, b[bl], 0, 0, 0, 0));
                i++;
                continue;
            }

            // starts gets the index of the first row of each run of changes.
            starts.Add(rows.Count);
            var dels = new List<int>();
            var ins = new List<int>();
            for (; i < script.Count && script[i].kind != DiffKind.Same; i++)
                (script[i].kind == DiffKind.Removed ? dels : ins).Add(
                    script[i].kind == DiffKind.Removed ? script[i].aLine : script[i].bLine);

            // Example: a run of three removed lines and one added line gives one Changed row and
            // two Removed rows, so changed rises by one and removed by two.
            int pairs = Math.Min(dels.Count, ins.Count);
            for (int k = 0; k < pairs; k++)
            {
                int al = dels[k], bl = ins[k];
                var (leftStart, leftLength, rightStart, rightLength) = ChangedSpan(a[al], b[bl]);
                rows.Add(new DiffRow(DiffKind.Changed, al + 1, a[al], bl + 1, b[bl], leftStart, leftLength, rightStart, rightLength));
            }
            foreach (int al in dels.Skip(pairs)) rows.Add(new DiffRow(DiffKind.Removed, al + 1, a[al], null, null, 0, 0, 0, 0));
            foreach (int bl in ins.Skip(pairs)) rows.Add(new DiffRow(DiffKind.Added, null, null, bl + 1, b[bl], 0, 0, 0, 0));

            changed += pairs;
            removed += dels.Count - pairs;
            added += ins.Count - pairs;
        }
        return rows;
    }

    /// <summary>The common prefix and suffix of a changed pair, so the view can shade only the part
    /// that differs while keeping a plain line gutter.</summary>
    public static (int LeftStart, int LeftLength, int RightStart, int RightLength) ChangedSpan(string left, string right)
    {
        // Example: "abcd" and "abXd" share a prefix of 2 and a suffix of 1, giving (2, 1, 2, 1).
        // The suffix is capped at what the prefix leaves, so "aa" and "aaa" give (2, 0, 2, 1).
        int prefix = 0;
        while (prefix < left.Length && prefix < right.Length && left[prefix] == right[prefix]) prefix++;
        int suffix = 0;
        while (suffix < left.Length - prefix && suffix < right.Length - prefix
            && left[left.Length - 1 - suffix] == right[right.Length - 1 - suffix]) suffix++;
        return (prefix, left.Length - prefix - suffix, prefix, right.Length - prefix - suffix);
    }

    /// <summary>Folds unchanged runs, keeping context lines on each side of a change; a fold always
    /// hides at least three lines.</summary>
    public static IReadOnlyList<FoldedRow> Fold(DiffResult result, int context = 3)
    {
        var folded = new List<FoldedRow>();
        IReadOnlyList<DiffRow> rows = result.Rows;
        int index = 0;

        while (index < rows.Count)
        {
            if (rows[index].Kind != DiffKind.Same)
            {
                folded.Add(new FoldedRow(index, rows[index]));
                index++;
                continue;
            }
            int start = index;
            while (index < rows.Count && rows[index].Kind == DiffKind.Same) index++;
            int end = index;
            // A run at the very start or end needs no context on its outer side. Example: ten Same
            // rows between two changes with context 3 show 3 rows, a fold of 4, then 3 rows.
            int head = start == 0 ? 0 : context;
            int tail = end == rows.Count ? 0 : context;
            int hidden = end - start - head - tail;
            // Two or fewer hidden rows, or a short run where hidden is negative, are shown in full
            // rather than folded.
            if (hidden <= 2)
            {
                for (int i = start; i < end; i++) folded.Add(new FoldedRow(i, rows[i]));
            }
            else
            {
                for (int i = start; i < start + head; i++) folded.Add(new FoldedRow(i, rows[i]));
                // A fold row has a null Row, the index of its first hidden row and the number of
                // rows it hides.
                folded.Add(new FoldedRow(start + head, null, hidden));
                for (int i = end - tail; i < end; i++) folded.Add(new FoldedRow(i, rows[i]));
            }
        }
        return folded;
    }

    /// <summary>Null when the content looks binary (a zero byte within the first 8 KB).</summary>
    public static string? AsText(byte[] content)
    {
        // UTF-16 byte-order marks are checked before the zero-byte test, because UTF-16 text of
        // ASCII-range characters contains zero bytes.
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return Encoding.Unicode.GetString(content, 2, content.Length - 2);
        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2);
        int checkedBytes = Math.Min(content.Length, 8192);
        for (int i = 0; i < checkedBytes; i++) if (content[i] == 0) return null; // binary
        // Text without a UTF-16 mark is decoded as UTF-8, skipping a UTF-8 byte-order mark if
        // present.
        int bom = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(content, bom, content.Length - bom);
    }
}

public sealed record FoldedRow(int Index, DiffRow? Row, int Count = 0);
