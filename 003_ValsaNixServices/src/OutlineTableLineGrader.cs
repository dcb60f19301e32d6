
/*
 * Grades the table rules implied by a page outline against the horizontal and vertical rules
 * extracted from the PDF. Lines turns each table block's cell borders into edges and merges
 * touching collinear edges into lines. It labels each line as outer or inner and clamps it to the
 * page and, for nested tables that overflow their host cell, to that cell. Grade then picks, for
 * each line, the nearest PDF rule position within Window that covers at least half its length, and
 * labels it ok, off or none. Counts tallies those verdicts into keyed buckets, and the two static
 * switches are shared by every call.
 */
namespace ValsaNix.Services;

public static class OutlineTableLineGrader
{
    /// <summary>
    /// A matched rule at most this far from the expected position counts as "line-ok"; any larger
    /// matched offset is "line-off".
    /// </summary>
    public const double Tolerance = 0.3;
    /// <summary>
    /// Only PDF rules whose position lies within this distance of the expected line are tried as
    /// candidates.
    /// </summary>
    public const double Window = 10;
    public const string Version = "table-lines-v4";
    /// <summary>
    /// Verdicts that Counts breaks down further by kind, depth and style.
    /// </summary>
    public static readonly HashSet<string> Failing = new() { "line-off", "line-none" };

    /// <summary>
    /// Process-wide switches read on every call: LinesPaperCut turns on clamping to the page and to
    /// host cells in Lines, and DashesJoined lets Cover bridge short gaps.
    /// </summary>
    public static bool LinesPaperCut { get; set; } = true;
    public static bool DashesJoined { get; set; } = true;

    static double PageExtent(bool horizontal, PageOutline page) => horizontal ? page.Width : page.Height;

    /// <summary>
    /// Example: with LinesPaperCut on, a horizontal line from -3 to 620 on a page 600 wide becomes
    /// 0 to 600.
    /// </summary>
    static Line PaperCut(Line l, PageOutline page) =>
        LinesPaperCut ? l with { From = Math.Max(l.From, 0.0), To = Math.Min(l.To, PageExtent(l.Horizontal, page)) } : l;

    /// <summary>
    /// Largest gap after a counted segment that Cover treats as covered when DashesJoined is on.
    /// </summary>
    public const double MaxGap = 2.0;

    /// <summary>
    /// One border side of one cell: At is the fixed coordinate (y for horizontal, x for vertical),
    /// and From/To is the span along it.
    /// </summary>
    sealed record Edge(string Table, int Depth, bool Horizontal, double At, double From, double To,
        string Side, string Cell, string Type);

    /// <summary>
    /// A merged run of edges; Cells is a short label of the contributing addresses and Style is the
    /// first non-SOLID border type, or null.
    /// </summary>
    sealed record Line(string Table, int Depth, bool Horizontal, double At, double From, double To,
        string Kind, string Cells, string Style);

    public static List<TableLineVerdict> Grade(IReadOnlyList<PageOutline> outline,
        Dictionary<int, List<PdfRule>> rules)
    {
        var result = new List<TableLineVerdict>();
        foreach (var page in outline)
        {
            // A page with no rules gets an empty list, so all of its lines end as "line-none".
            var pdf = rules.GetValueOrDefault(page.Page) ?? new();
            foreach (var line in Lines(page))
            {
                var need = line.To - line.From;
                double? bestAt = null;
                // Candidates are distinct rule positions of the same orientation that overlap the
                // line's span, tried nearest first. The first one covering at least half the
                // line's length wins, so a closer but sparse rule loses to a farther, fuller one.
                foreach (var at in pdf.Where(r => r.Horizontal == line.Horizontal
                        && Math.Abs(r.At - line.At) <= Window && r.To > line.From && r.From < line.To)
                        .Select(r => r.At).Distinct()
                        .OrderBy(a => Math.Abs(a - line.At)))
                    if (Cover(pdf, line.Horizontal, at, line.From, line.To) >= 0.5 * need)
                    { bestAt = at; break; }
                // d is signed and is positive when the PDF rule lies past the expected position.
                var d = bestAt is { } b ? b - line.At : (double?)null;
                var verdict = bestAt is null ? "line-none" : Math.Abs(d!.Value) <= Tolerance ? "line-ok" : "line-off";
                // Unmatched lines report D as 0 and a null PDF position.
                result.Add(new(verdict, page.Page, line.Table, line.Depth, line.Kind, line.Horizontal,
                    Math.Round(line.At, 2), Math.Round(line.From, 2), Math.Round(line.To, 2),
                    Math.Round(d ?? 0, 2), bestAt is { } pa ? Math.Round(pa, 2) : null, line.Cells)
                { Style = line.Style });
            }
        }
        return result;
    }

    static double Cover(List<PdfRule> pdf, bool horizontal, double at, double from, double to)
    {
        // cur marks the end of what is already counted, so overlapping rules are not counted
        // twice.
        double covered = 0, cur = from;
        bool prevSolid = false;
        // Rules count as collinear only within 0.08 of at, a much tighter band than the Window
        // used to choose at.
        foreach (var r in pdf.Where(r => r.Horizontal == horizontal && Math.Abs(r.At - at) < 0.08
                && r.To > from && r.From < to).OrderBy(r => r.From))
        {
            var s = Math.Max(r.From, cur); var e = Math.Min(r.To, to);
            if (DashesJoined && prevSolid && s > cur && s - cur <= MaxGap) s = cur;
            if (e > s) { covered += e - s; cur = e; prevSolid = true; }
        }
        return covered;
    }

    static List<Line> Lines(PageOutline page)
    {
        var edges = new List<Edge>();
        var placement = new Dictionary<string, (bool IsContinuation, bool IsSplit)>();
        var boxes = new Dictionary<string, (double, double, double, double)>();
        var clip = new Dictionary<string, (double, double, double, double)>();
        // Only blocks marked as tables by Kind or by the Location prefix are read; their nested
        // cells form inner tables keyed by TableOf.
        foreach (var block in page.Blocks.Where(b => b.Kind == "표" || b.Location.StartsWith("표", StringComparison.Ordinal)))
        {
            var leaves = block.Cells.SelectMany(c => c.NestedCells).ToList();
            var localBoxes = leaves.GroupBy(TableOf).ToDictionary(g => g.Key, g => Box(g));
            if (block.TablePlacement is { } tp)
                placement[block.Location] = (page.Page > tp.FirstPage, page.Page < tp.LastPage);
            if (block.Cells.Count > 0) boxes[block.Location] = Box(block.Cells);
            foreach (var (key, box) in localBoxes) boxes[key] = box;
            foreach (var (t, box) in localBoxes)
            {
                // The host is the smallest cell, outer or from another nested table, that contains
                // this table's top-left corner within 0.1. If the table spills past it by more
                // than 1 on the right, bottom or left, its lines are later clipped to that cell.
                var skipped = block.Cells.Concat(leaves.Where(c => TableOf(c) != t))
                    .Where(c => c.Left <= box.Item1 + 0.1 && c.Top <= box.Item2 + 0.1
                        && c.Left + c.Width >= box.Item1 + 0.1 && c.Top + c.Height >= box.Item2 + 0.1)
                    .OrderBy(c => c.Width * c.Height).FirstOrDefault();
                if (skipped is not null && (box.Item3 > skipped.Left + skipped.Width + 1
                    || box.Item4 > skipped.Top + skipped.Height + 1 || box.Item1 < skipped.Left - 1))
                    clip[t] = (skipped.Left, skipped.Top, skipped.Left + skipped.Width, skipped.Top + skipped.Height);
            }
            foreach (var cell in block.Cells) Add(edges, block.Location, 0, cell, cell.Address);
            foreach (var cell in leaves)
            {
                var d = TableOf(cell);
                // Depth counts how many other nested tables in the block enclose this one, so a
                // table inside two others gets depth 3.
                Add(edges, d, 1 + localBoxes.Count(b => b.Key != d && Holds(b.Value, localBoxes[d])), cell, cell.Address);
            }
        }

        var pre = new List<Line>();
        foreach (var g in edges.GroupBy(e => (e.Table, e.Horizontal)))
        {
            var group = g.ToList();
            var (left, top, right, bottom) = boxes[g.Key.Table];
            // Edges sorted by position, then start, join the first chain whose first edge is
            // within 0.05 and whose span touches theirs within 0.5. This way the bottom of one
            // cell and the top of the cell below merge into one line.
            foreach (var chain in group
                .OrderBy(e => e.At).ThenBy(e => e.From)
                .Aggregate(new List<List<Edge>>(), (acc, e) =>
                {
                    var chain = acc.FirstOrDefault(g => Math.Abs(g[0].At - e.At) <= 0.05
                        && g.Max(x => x.To) >= e.From - 0.5 && g.Min(x => x.From) <= e.To + 0.5);
                    if (chain is null) acc.Add([e]); else chain.Add(e);
                    return acc;
                }))
            {
                // at is the chain's average position; kind compares it to the table's bounding box
                // within 0.05, so a horizontal chain at the box top is "outer-top".
                var at = chain.Average(e => e.At);
                var kind = g.Key.Horizontal
                    ? Math.Abs(at - top) <= 0.05 ? "outer-top"
                        : Math.Abs(at - bottom) <= 0.05 ? "outer-bottom" : "row"
                    : Math.Abs(at - left) <= 0.05 ? "outer-left"
                        : Math.Abs(at - right) <= 0.05 ? "outer-right" : "column";
                if (placement.TryGetValue(g.Key.Table, out var p)
                    && ((kind == "outer-top" && p.IsContinuation) || (kind == "outer-bottom" && p.IsSplit)))
                    kind += "-split";
                // Label example: six distinct cells give the first four joined by commas plus
                // "…+2".
                var cells = chain.Select(e => e.Cell).Distinct().ToList();
                pre.Add(new Line(g.Key.Table, chain[0].Depth, g.Key.Horizontal, at,
                    chain.Min(e => e.From), chain.Max(e => e.To), kind,
                    string.Join(",", cells.Take(4)) + (cells.Count > 4 ? $"…+{cells.Count - 4}" : ""),
                    chain.Select(e => e.Type).FirstOrDefault(t => t != "SOLID")));
            }
        }

        // Lines lying more than 0.05 off the page are dropped. With LinesPaperCut on, lines of a
        // clipped table outside its host cell (±1) are also dropped and the rest clamped to the
        // cell. Anything left shorter than 1 is discarded.
        return pre
            .Where(l => l.At >= -0.05 && l.At <= (l.Horizontal ? page.Height : page.Width) + 0.05)
            .Select(l => PaperCut(l, page))
            .Where(l => !LinesPaperCut || !clip.TryGetValue(l.Table, out var c) || (l.Horizontal
                ? l.At >= c.Item2 - 1 && l.At <= c.Item4 + 1 : l.At >= c.Item1 - 1 && l.At <= c.Item3 + 1))
            .Select(l => LinesPaperCut && clip.TryGetValue(l.Table, out var c)
                ? l with { From = Math.Max(l.From, l.Horizontal ? c.Item1 : c.Item2),
                   To = Math.Min(l.To, l.Horizontal ? c.Item3 : c.Item4) } : l)
            .Where(l => l.To - l.From >= 1.0).ToList();
    }

    static void Add(List<Edge> edges, string table, int depth, OutlineCell cell, string address)
    {
        var b = cell.Border;
        // Cells without a border or with no area add nothing; sides of type "NONE" or shorter than
        // 1 are skipped.
        if (b is null || cell.Width <= 0 || cell.Height <= 0) return;
        double x = cell.Left, y = cell.Top, r = cell.Left + cell.Width, bo = cell.Top + cell.Height;
        void Side(HwpxBorderLine line, string side, bool horizontal, double at, double from, double to)
        {
            if (line.Type == "NONE" || to - from < 1) return;
            edges.Add(new Edge(table, depth, horizontal, at, from, to, side, address, line.Type));
        }
        Side(b.Top, "top", true, y, x, r);
        Side(b.Bottom, "bottom", true, bo, x, r);
        Side(b.Left, "left", false, x, y, bo);
        Side(b.Right, "right", false, r, y, bo);
    }

    /// <summary>
    /// Cells with a TableIndex are keyed by it; otherwise the first two space-separated parts of
    /// the address name the table.
    /// </summary>
    static string TableOf(OutlineCell cell) => cell.TableIndex is { } ti ? $"표 {ti}"
        : string.Join(' ', cell.Address.Split(' ').Take(2));

    /// <summary>
    /// Bounding box of the cells; callers pass only non-empty sets, since Min and Max throw on an
    /// empty sequence.
    /// </summary>
    static (double Left, double Top, double Right, double Bottom) Box(IEnumerable<OutlineCell> cells)
        => (cells.Min(c => c.Left), cells.Min(c => c.Top),
            cells.Max(c => c.Left + c.Width), cells.Max(c => c.Top + c.Height));

    /// <summary>
    /// True when o encloses i within 0.05 and has a strictly larger area, so two identical boxes
    /// never hold each other.
    /// </summary>
    static bool Holds((double Left, double Top, double Right, double Bottom) o,
        (double Left, double Top, double Right, double Bottom) i)
        => o.Left <= i.Left + 0.05 && o.Top <= i.Top + 0.05 && o.Right >= i.Right - 0.05
            && o.Bottom >= i.Bottom - 0.05 && (o.Right - o.Left) * (o.Bottom - o.Top) > (i.Right - i.Left) * (i.Bottom - i.Top) + 0.01;

    /// <summary>
    /// Every verdict is counted. Failing ones are also counted by "verdict:kind", "verdict:depthN"
    /// and "verdict:style-X", and all styles as "style:X". "line-off" is also bucketed by |D|, so D
    /// = -0.7 lands in "line-off:&lt;=1".
    /// </summary>
    public static Dictionary<string, int> Counts(IEnumerable<TableLineVerdict> lines)
    {
        void Bump(Dictionary<string, int> d, string k) => d[k] = d.GetValueOrDefault(k) + 1;
        var counts = new Dictionary<string, int>();
        foreach (var l in lines)
        {
            Bump(counts, l.Verdict);
            if (Failing.Contains(l.Verdict)) { Bump(counts, l.Verdict + ":" + l.Kind);
                Bump(counts, $"{l.Verdict}:depth{l.Depth}");
                if (l.Style is { } tl) Bump(counts, l.Verdict + ":style-" + tl); }
            if (l.Style is { } t) Bump(counts, "style:" + t);
            if (l.Verdict == "line-off") Bump(counts, Math.Abs(l.D) <= 0.5 ? "line-off:<=0.5"
                : Math.Abs(l.D) <= 1 ? "line-off:<=1" : Math.Abs(l.D) <= 2 ? "line-off:<=2" : "line-off:>2");
        }
        return counts;
    }
}
