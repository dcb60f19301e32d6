/*
 * Decides from cell text alone which table columns hold short values, meaning a symbol or a number
 * with an optional unit, and uses that to size columns. ValueFloors gives each mostly-value column
 * a minimum width from its text heights. Groups finds runs of adjacent leaf-header columns whose
 * bodies hold matching value kinds. Equalize takes those floors and groups and builds candidate
 * width layouts in which every item of a group has one common span.
 */
namespace ValsaNix.Services;

using System.Text.RegularExpressions;

/// <summary>
/// 표 열의 역할을 글자만으로 판정하는 규칙.
/// </summary>
public static class TableFitRoles
{
    const int ValueMaxChars = 6;
    const int ValueMinCells = 3;
    const int HeaderMaxChars = 8;
    const int StrayMaxChars = 6;
    const double ValueMinRatio = 0.8;
    const double BreathEm = 2.0;
    const double MinEm = 4.0;

    static string Squeeze(string text) =>
        Regex.Replace(text, @"\s", "");

    static readonly Regex ValueSymbol = new(@"^[○●◎△▲▽×XxOoVv✓✔\-–—]$");
    static readonly Regex ValueNumber = new(@"^[+\-]?[\d０-９][\d０-９,.()\/+\-]*(%|[a-zA-Z가-힣]{1,3})?$");

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a lone symbol qualifies by itself. Otherwise the text
    /// needs a digit, at most six non-space characters and at most two words: "12 kg" passes but "1
    /// 2 3" does not.
    /// </summary>
    public static bool IsValue(string text) =>
        ValueSymbol.IsMatch(text) ||
        Regex.IsMatch(text, @"[0-9０-９]") && Squeeze(text).Length <= ValueMaxChars &&
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length <= 2;

    /// <summary>
    /// Returns "symbol", or "number:" plus the trailing % or unit read after whitespace is removed
    /// ("30 kg" gives "number:kg", "42" gives "number:"), or null; the symbol set here is narrower
    /// than in IsValue.
    /// </summary>
    public static string? ValueKind(string text)
    {
        if (Regex.IsMatch(text, @"^[\-–—○●△×XxOoVv✓✔]$")) return "symbol";
        var match = ValueNumber.Match(Squeeze(text));
        return match.Success ? "number:" + match.Groups[1].Value : null;
    }

    /// <summary>
    /// 수치열의 바닥: 값 칸이 충분히 모인 열마다 최소 폭을 구한다.
    /// </summary>
    public static int[] ValueFloors(int cols, IReadOnlyList<FitCell> cells)
    {
        var floors = new int[cols];
        for (var c = 0; c < cols; c++)
        {
            // Bodies are in row order, so shapes[0] below is the topmost value cell.
            var bodies = cells.Where(x => x.Col == c && x.ColSpan == 1 && x.Text.Length > 0)
                .OrderBy(x => x.Row).ToList();
            var shapes = bodies.Where(x => x.Paragraphs.Count(p => p.Words.Count > 0) == 1 && IsValue(x.Text)).ToList();
            if (shapes.Count < ValueMinCells) continue;
            var first = shapes.Min(x => x.Row);
            var stray = 0;
            var ok = true;
            // Non-value cells at or below the first value row are strays and must be one paragraph
            // of at most six characters; those above it count as headers and are capped at eight.
            // Either breach rejects the column, which keeps floor 0.
            foreach (var x in bodies)
            {
                var idx = shapes.Contains(x);
                var n = Squeeze(x.Text).Length;
                if (idx == false && x.Row >= first)
                {
                    if (x.Paragraphs.Count(p => p.Words.Count > 0) != 1 || n > StrayMaxChars) { ok = false; break; }
                    stray++;
                }
                else if (idx == false && n > HeaderMaxChars) { ok = false; break; }
            }
            // With 4 value cells, one stray passes (4 ≥ 0.8×5) but two fail (4 < 4.8).
            if (ok == false || shapes.Count < ValueMinRatio * (shapes.Count + stray)) continue;

            var head = shapes[0];
            var leading = head.Paragraphs.Where(p => p.Words.Count > 0)
                .Select(p => p.LineHeight - p.Spacing).DefaultIfEmpty(1000).First();
            var highest = bodies.Max(x => x.Paragraphs.Where(p => p.Words.Count > 0).Select(p => p.Full + p.Extra).DefaultIfEmpty(0).Max());
            // E.g. highest 3000 and leading 1000 give max(5000, 4000) = 5000, then the head cell's
            // Pad is added and its Skew subtracted.
            floors[c] = Math.Max(highest + (int)(BreathEm * leading), (int)(MinEm * leading)) + head.Pad - head.Skew;
        }
        return floors;
    }

    /// <summary>
    /// 이웃한 값 열 묶음을 찾아, 같은 폭으로 맞출 열 범위와 첫 몸통 줄을 돌려준다.
    /// </summary>
    public static List<(List<Item> Items, int Foot)> Groups(int cols, IReadOnlyList<FitCell> cells)
    {
        List<(List<Item>, int)> groups = [];
        if (cols > 64 || cells.Count > 1500) return groups;

        var yearRows = new HashSet<int>();
        // A row among the first three holding two or more 19xx/20xx years beside some non-value
        // text is treated as a header, so its cells are not taken as body values.
        foreach (var row in new[] { 0, 1, 2 })
            if (cells.Count(c => c.Row == row && Regex.IsMatch(c.Text, @"^(19|20)\d{2}$")) >= 2 &&
                cells.Any(c => c.Row == row && c.Text.Length > 0 && ValueKind(c.Text) is null))
                yearRows.Add(row);

        var values = cells.Where(c => yearRows.Contains(c.Row) == false && ValueKind(c.Text) is not null).ToList();
        if (values.Count == 0) return groups;
        var firstBody = values.Min(c => c.Row);
        // Values in row 0 leave no header row to group by.
        if (firstBody == 0) return groups;

        var headers = cells.Where(c => c.Row < firstBody && c.Text.Length > 0 && c.ObjectHeight == 0).ToList();
        // Keeps leaf headers, those with no other header below them lying wholly inside their
        // column span.
        var heads = headers.Where(c => headers.Any(d => d.Row > c.Row && d.Col >= c.Col && d.Col + d.ColSpan <= c.Col + c.ColSpan) == false)
            .OrderBy(c => c.Col).ToList();

        List<(Item Item, Dictionary<int, string> Shapes, string Key, string Unit, double? Run)> heads2 = [];
        foreach (var h in heads)
        {
            var item = new Item(h.Col, h.Col + h.ColSpan);
            if (item.End > cols) continue;
            var inside = cells.Where(c => c.Row >= firstBody && c.Col >= item.Start && c.Col + c.ColSpan <= item.End).ToList();
            if (inside.Any(c => c.ObjectHeight > 0)) continue;
            var merged = inside.Where(c => c.Col == item.Start && c.ColSpan == item.End - item.Start).ToList();

            Dictionary<int, string> shapes = [];
            var total = 0;
            foreach (var x in merged) { if (x.Text.Length == 0) continue; total++; if (ValueKind(x.Text) is { } kind) shapes[x.Row] = kind; }
            // At least three value rows are needed, making up at least 80% of the non-empty cells
            // that span exactly these columns.
            if (shapes.Count < ValueMinCells || shapes.Count < total * 0.8) continue;

            // 임자는 위에서 고른다.
            var owner = headers.Where(c => c.Row < h.Row && c.Col <= item.Start && c.Col + c.ColSpan >= item.End)
                .OrderByDescending(c => c.Row).FirstOrDefault();
            // Without an owning header, the key is the header text stripped of parenthesized
            // parts, Latin letters, digits, spaces and ._-, falling back to "year" or the raw
            // text.
            var stem = Regex.Replace(Regex.Replace(h.Text, @"\([^)]*\)", ""), @"[A-Za-z0-9０-９\s._\-]", "");
            var key = owner is not null ? $"parent:{owner.Row}:{owner.Col}:{owner.ColSpan}"
                : "shape:" + (stem.Length > 0 ? stem : Regex.IsMatch(h.Text, @"^(19|20)\d{2}$") ? "year" : h.Text);

            // Unit is the trailing parenthesized text, in ASCII or full-width brackets, of the
            // header, else of the nearest covering header above, else empty.
            static string? Unit(FitCell c) => Regex.Match(c.Text, @"[（(]([^()（）]+)[)）]\s*$") is { Success: true } paren ? paren.Groups[1].Value : null;
            var unit = Unit(h) ?? headers.Where(c => c.Row < h.Row && c.Col <= item.Start && c.Col + c.ColSpan >= item.End)
                .OrderByDescending(c => c.Row).Select(Unit).FirstOrDefault(u => u is not null) ?? "";
            // Run is the upper median of absolute values that parse once commas are removed; text
            // carrying a unit or % fails to parse and, like zero, is dropped.
            var runs = merged.Where(c => ValueKind(c.Text)?.StartsWith("number:") == true)
                .Select(c => double.TryParse(c.Text.Replace(",", ""), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) ? Math.Abs(v) : 0).Where(v => v > 0).Order().ToList();
            heads2.Add((item, shapes, key, unit, runs.Count > 0 ? runs[runs.Count / 2] : null));
        }

        List<(Item Item, Dictionary<int, string> Shapes, string Key, string Unit, double? Run)> run = [];
        List<int> common = [];
        void Close()
        {
            if (run.Count >= 2) groups.Add((run.Select(c => c.Item1).ToList(), firstBody));
            run = [];
            common = [];
        }
        foreach (var cell in heads2)
        {
            if (run.Count == 0) { run = [cell]; common = [.. cell.Shapes.Keys]; continue; }

            var prev = run[^1];
            // Counts rows still common to the whole run where both columns hold the same kind, or
            // a symbol against a bare number.
            var shared = common.Where(r => prev.Shapes.TryGetValue(r, out var a) && cell.Shapes.TryGetValue(r, out var b) && (a == b || (a == "symbol" && b == "number:") || (b == "symbol" && a == "number:"))).ToList();
            var tens = run.Append(cell).Select(x => x.Run).OfType<double>().ToList();
            var blur = tens.Count > 1 && tens.Max() > tens.Min() * 8;   // 작은 글과 큰 글이 한 바닥에
            // A run breaks on a column gap, a different key or unit, fewer than three shared rows,
            // or medians across the run differing more than eightfold; only runs of two or more
            // become groups.
            if (prev.Item1.End != cell.Item1.Start || prev.Item3 != cell.Item3 || prev.Item4 != cell.Item4 || shared.Count < 3 || blur)
            {
                Close();
                run = [cell];
                common = [.. cell.Shapes.Keys];
            }
            else
            {
                run.Add(cell);
                common = shared;
            }
        }
        Close();
        return groups;
    }

    /// <summary>
    /// 묶음 안의 열 폭을 같게 맞추고, 늘어난 양을 다른 열에서 되찾은 후보 배치들을 돌려준다.
    /// </summary>
    public static List<int[]> Equalize(int[] widths, int[] floors, IEnumerable<List<Item>> groups, int[] current, bool[] kept)
    {
        var grouped = new HashSet<int>();
        List<int[]> variants = [(int[])widths.Clone()];
        foreach (var group in groups)
        {
            var members = group.SelectMany(a => Enumerable.Range(a.Start, a.End - a.Start)).ToList();
            if (members.Any(c => kept[c])) continue;
            // grouped accumulates across groups, so columns from earlier groups never absorb later
            // growth.
            members.ForEach(c => grouped.Add(c));

            List<int[]> next = [];
            foreach (var layout in variants)
            {
                static int Span(int[] w, Item a) => Enumerable.Range(a.Start, a.End - a.Start).Sum(i => w[i]);
                var target = (double)group.Sum(a => Span(layout, a)) / group.Count;

                foreach (var favor in (bool[])[false, true])
                {
                    var probe = (int[])layout.Clone();
                    var delta = 0;
                    var ok = true;
                    var pick = group[0].End - 1;
                    // Snaps the common span so the first item's last column stays at current plus
                    // a whole multiple of 283: target 5100, other columns 2000 and current 3000
                    // give reached 0.35, so the floor pass aims at 5000 and the ceiling pass at
                    // 5283.
                    var reached = (target - (Span(layout, group[0]) - layout[pick]) - current[pick]) / 283;
                    var first = Span(layout, group[0]) - layout[pick] + current[pick] + (int)(favor ? Math.Ceiling(reached) : Math.Floor(reached)) * 283;
                    foreach (var a in group)
                    {
                        var c = a.End - 1;
                        var others = Span(probe, a) - probe[c];
                        var moved = first - others;
                        // Each item reaches the common span by resizing only its last column,
                        // which must stay on that 283 step from current and not go below its
                        // floor.
                        if ((moved - current[c]) % 283 != 0 || moved < floors[c]) { ok = false; break; }
                        delta += moved - probe[c];
                        probe[c] = moved;
                    }
                    if (ok == false) continue;

                    // Net growth is taken back from a single free column per variant, so there is
                    // one layout for each column that can shrink by delta and still meet its
                    // floor.
                    if (delta == 0) next.Add(probe);
                    else
                    {
                        for (var c = 0; c < probe.Length; c++)
                        {
                            if (kept[c] || grouped.Contains(c) || probe[c] - delta < floors[c]) continue;
                            var lens = (int[])probe.Clone();
                            lens[c] -= delta;
                            next.Add(lens);
                        }
                    }
                }
            }
            // If no layout fits this group, the previous variants carry on to the next group.
            if (next.Count > 0) variants = next;
        }
        // The unchanged input is dropped, so an empty list means no new layout was found.
        return variants
            .Where(l => l.SequenceEqual(widths) == false)
            .ToList();
    }

    /// <summary>
    /// Column range, Start inclusive and End exclusive.
    /// </summary>
    public readonly record struct Item(int Start, int End);
}
