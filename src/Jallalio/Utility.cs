namespace Jallalio;

public enum Border { None, Box, MinimalBox, Minimal, NoVertical, Clear, InnerLineNoVert }

public enum ContentAlign { Left, Center, Right }

/// <summary>
/// Text tables: a table is rows of cells, and a cell may hold several lines.
/// </summary>
public static class Utility
{
    // Which lines a border draws: outer and inner verticals, outer and inner horizontals. None and
    // NoVertical draw no lines: columns are only aligned; Minimal only separates columns.
    private static (bool OuterV, bool InnerV, bool OuterH, bool InnerH) Lines(Border border) => border switch
    {
        Border.Box => (true, true, true, true),
        Border.MinimalBox or Border.Clear => (true, false, true, false),
        Border.Minimal => (false, true, false, false),
        Border.InnerLineNoVert => (false, false, false, true),
        _ => (false, false, false, false),
    };

    public static string?[][] ToTable(this string? cell) => [[cell]];

    public static string?[][] ToTable(this IEnumerable<string?> row) => [row.ToArray()];

    public static string?[][] ToTable(this IEnumerable<IEnumerable<string?>> rows) => rows.Select(o => o.ToArray()).ToArray();

    public static IEnumerable<string?> ToRow(string? cell) => [cell];

    public static string Join(params string[] lines) => string.Join(Env.NewLine, lines);

    public static string Join(this IEnumerable<string?> lines, string? separator = Env.NewLine) => string.Join(separator, lines);

    /// <summary>
    /// Columns are padded to their widest cell and rows to their tallest; a space separates
    /// columns and pads cells from vertical lines. With trimEnd, trailing spaces are cut.
    /// </summary>
    public static IEnumerable<string> ToCellLines(this IEnumerable<IEnumerable<string?>> table, bool trimEnd = false, Border border = Border.None, ContentAlign pad = ContentAlign.Left, bool reverseOrderHorizontal = false)
    {
        string[][][] rows = table
            .Select(r => r.Select(c => (c ?? "").Replace("\r", "").Split('\n')))
            .Select(r => (reverseOrderHorizontal ? r.Reverse() : r).ToArray())
            .ToArray();
        if (rows.Length == 0) return [];

        int columns = rows.Max(r => r.Length);
        int[] widths = Enumerable.Range(0, columns)
            .Select(i => rows.Where(r => i < r.Length).SelectMany(r => r[i]).Select(l => l.Length).DefaultIfEmpty(0).Max())
            .ToArray();
        var (outerV, innerV, outerH, innerH) = Lines(border);
        bool clear = border == Border.Clear;

        // The fill is the space between columns: ' ' in text lines, the rule's line in rules.
        string Line(IList<string> cells, char fill, char left, char mid, char right)
        {
            string g = $"{fill}";
            string sep = innerV ? g + (clear ? ' ' : mid) + g : g;
            string body = string.Join(sep, cells);
            return outerV ? (clear ? ' ' : left) + g + body + g + (clear ? ' ' : right) : body;
        }
        string Rule(char left, char mid, char right) =>
            Line(widths.Select(w => new string(clear ? ' ' : '─', w)).ToArray(), clear ? ' ' : '─', left, mid, right);
        string Align(string s, int w) => pad switch
        {
            ContentAlign.Right => s.PadLeft(w),
            ContentAlign.Center => s.Pad(w),
            _ => s.PadRight(w),
        };

        var lines = new List<string>();
        if (outerH) lines.Add(Rule('┌', '┬', '┐'));
        for (int r = 0; r < rows.Length; r++)
        {
            if (r > 0 && innerH) lines.Add(Rule('├', '┼', '┤'));
            int height = rows[r].Select(c => c.Length).DefaultIfEmpty(1).Max();
            for (int l = 0; l < height; l++)
            {
                var cells = widths.Select((w, c) => Align(c < rows[r].Length && l < rows[r][c].Length ? rows[r][c][l] : "", w)).ToArray();
                lines.Add(Line(cells, ' ', '│', '│', '│'));
            }
        }
        if (outerH) lines.Add(Rule('└', '┴', '┘'));
        return trimEnd ? lines.Select(o => o.TrimEnd()) : lines;
    }

    public static string ToCell(this IEnumerable<IEnumerable<string?>> table, bool trimEnd = false, Border border = Border.None) =>
        table.ToCellLines(trimEnd, border).Join();

    /// <summary>
    /// Draws the border round the text. The header is set into the top edge and the aside into the
    /// bottom edge; their colons give the alignment as in a Markdown table (":x", "x:", ":x:").
    /// </summary>
    public static string WrapBorder(this string? text, Border border = Border.Box, ContentAlign align = ContentAlign.Left, string? header = null, string? aside = null)
    {
        var (h, hAlign) = Label(header);
        var (a, aAlign) = Label(aside);
        var lines = (text ?? "").Replace("\r", "").Split('\n').ToList();
        int width = Math.Max(h?.Length ?? 0, a?.Length ?? 0);
        if (lines.Max(o => o.Length) < width) lines[0] = lines[0].PadRight(width);

        var result = Join(lines).ToTable().ToCellLines(false, border, align).ToList();
        if (Lines(border).OuterH)
        {
            result[0] = SetInto(result[0], h, hAlign);
            result[^1] = SetInto(result[^1], a, aAlign);
        }
        else
        {
            if (h != null) result.Insert(0, h);
            if (a != null) result.Add(a);
        }
        return result.Join();
    }

    private static (string? Text, ContentAlign Align) Label(string? label)
    {
        if (string.IsNullOrEmpty(label)) return (null, ContentAlign.Left);
        bool left = label.StartsWith(':'), right = label.EndsWith(':') && label.Length > 1;
        string text = label.Trim(':');
        return (text, left && right ? ContentAlign.Center : right ? ContentAlign.Right : ContentAlign.Left);
    }

    private static string SetInto(string edge, string? label, ContentAlign align)
    {
        if (label == null || edge.Length < label.Length + 2) return edge;
        int room = edge.Length - 2 - label.Length;
        int at = 1 + align switch
        {
            ContentAlign.Right => Math.Max(room - 1, 0),
            ContentAlign.Center => room / 2,
            _ => Math.Min(1, room),
        };
        return edge[..at] + label + edge[(at + label.Length)..];
    }

    public static string WrapLinesInCell(this string? text, int width, Border border) =>
        (text ?? "").Wrap(width).WrapBorder(border);
}
