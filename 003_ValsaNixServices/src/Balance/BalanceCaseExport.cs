using System.Text.Json.Nodes;

namespace ValsaNix.Services.Balance;

/// <summary>A full audit outline as a balance case: the fixture shape to freeze and check in.</summary>
public static class BalanceCaseExport
{
    private sealed class Draft(string? key, string id, string kind, int page, double y, double height)
    {
        public string? Key { get; } = key;
        public string Id { get; } = id;
        public string Kind { get; } = kind;
        public string? CaptionFor { get; init; }
        public string? CaptionOf { get; set; }
        public string? Describes { get; set; }
        public bool SectionEnd { get; set; }
        public int Page { get; } = page;
        public int? HeadingLevel { get; init; }
        public bool PageBreakBefore { get; init; }
        public bool Floating { get; init; }
        public bool CollapsedGap { get; init; }
        public bool Empty { get; init; }
        public bool Numbered { get; init; }
        public BalancePicture? Picture { get; init; }
        public List<BalanceLine> Lines { get; init; } = [];
        public List<int> LineChars { get; init; } = []; // UTF-16 length of each line's text, for the witness
        public BalanceTable? Table { get; init; }
        public BalanceBlock Build()
        {
            var a = new BalanceAnchor(this.Id);
            var r = this.HeadingLevel is not null || this.CaptionOf is not null || this.Describes is not null || this.SectionEnd
                ? new BalanceRole(this.HeadingLevel, this.CaptionOf, this.Describes, this.SectionEnd) : (BalanceRole?)null;
            var f = this.PageBreakBefore || this.Floating || this.CollapsedGap || this.Empty || this.Numbered
                ? new BalanceFlags(PageBreakBefore: this.PageBreakBefore, Floating: this.Floating, CollapsedGap: this.CollapsedGap, Empty: this.Empty, Numbered: this.Numbered) : null;
            // A table's per-row heights only make sense while the audit's rows still sum to its drawn height;
            // otherwise the whole table drops.
            var table = this.Table is { } t && RowsAgree(t, this.Lines) ? t with { RowSplit = SplitInRow(t, this.Lines) } : null;
            return new BalanceBlock(a, this.Kind, this.Page, y, height, r, 0, 0, this.Lines.Count > 0 ? this.Lines : null, f, this.Picture, null, table);
        }
    }
    public static BalanceCase From(LayoutAuditReport report, IReadOnlyList<OutlineHeading> headings,
        IReadOnlyList<TableSummary> tables, string profile = "report-altatia", string rulesVersion = "0.1.2", string? source = null,
        int? fromPage = null, int? toPage = null, BalanceSourceFacts? facts = null, IDictionary<string, IReadOnlyList<int>>? lineChars = null)
    {
        facts ??= BalanceSourceFacts.Empty;
        var (pages, blocks) = Build(report, headings, tables, facts, fromPage, toPage);
        // Captions, described figures and section ends can reach past a bounded window,
        // so inside one they are taken from the whole report.
        if (fromPage is not null || toPage is not null)
        {
            // Grouping by id keeps the first draft when one id repeats, so duplicate ids cannot
            // make the lookup throw.
            var whole = Build(report, headings, tables, facts, null, null).Blocks.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (var d in blocks)
                if (whole.TryGetValue(d.Id, out var w))
                { d.CaptionOf = w.CaptionOf; d.Describes = w.Describes; d.SectionEnd = w.SectionEnd; }
        }
        // The UTF-16 length of each line's text, for the width witness, only where every line has one.
        if (lineChars is not null)
            foreach (var d in blocks.Where(d => d.LineChars.Count == d.Lines.Count && d.Lines.Count > 0))
                lineChars[d.Id] = d.LineChars;
        return WithPageRoles(new BalanceCase(
            rulesVersion,
            profile,
            pages,
            blocks.Select(d => d.Build()).ToList(),
            source));
    }
    /// <summary>Name the pages a report's own structure marks: a body page holding nothing but its own headings
    /// between forced breaks is a divider; a body page before a forced break whose next page opens with a
    /// top-level heading is a chapter end.</summary>
    public static BalanceCase WithPageRoles(BalanceCase layout)
    {
        var ordered = layout.Pages.OrderBy(p => p.No).ToList();
        var byNo = ordered.ToDictionary(p => p.No);
        bool pageBreak(int no) =>
            (byNo.TryGetValue(no, out var p) && p.StartsWith is "explicit" or "section") ||
            (layout.Blocks.FirstOrDefault(b => b.Page == no)?.Flags?.PageBreakBefore ?? false);
        var focus = layout.Blocks.Where(b => !b.Blank && b.Flags?.InTableCell is not true).ToList();
        // Min over the role levels picks the smallest number, the top-level heading; it is null
        // when no block has a role or when every role lacks a level.
        var deepest = layout.Blocks.Where(b => b.Role is not null).Min(b => b.Role!.HeadingLevel);
        List<BalanceBlock> on(int no) => focus.Where(b => b.On(no)).ToList();
        var roles = new Dictionary<int, string>();
        // A body page followed by a forced break.
        foreach (var p in ordered.Where(p => p.Role == "body"))
        {
            // A last page, or one whose next page flows on without a break, is never a divider or
            // a chapter end.
            if (!byNo.ContainsKey(p.No + 1) || !pageBreak(p.No + 1))
                continue;
            var before = on(p.No);
            // A divider must itself open on a forced break and hold only headings that start on
            // this page; a heading spilling in from the page before disqualifies it.
            if (before.Count > 0 && pageBreak(p.No) && before.All(b => b.Heading && b.Page == p.No))
            { roles[p.No] = "divider"; continue; }
            var opening = on(p.No + 1).FirstOrDefault();
            // Only a heading at the top level that starts on the next page, not one continued from
            // here, makes this page a chapter end.
            if (deepest is { } level && opening is { Heading: true, Page: var at }
                && at == p.No + 1 && opening.Role is { HeadingLevel: var lv } && lv == level)
                roles[p.No] = "chapterEnd";
        }
        // The layout is returned unchanged when no page earns a role.
        return roles.Count == 0 ? layout : layout with { Pages = layout.Pages.Select(p => roles.TryGetValue(p.No, out var r) ? p with { Role = r } : p).ToList() };
    }

    private static (List<BalancePage> Pages, List<Draft> Blocks) Build(LayoutAuditReport report, IReadOnlyList<OutlineHeading> headings, IReadOnlyList<TableSummary> tables,
        BalanceSourceFacts facts, int? fromPage, int? toPage)
    {
        var headingAt = headings.Where(h => h.List == 0).GroupBy(h => h.Paragraph)
            .ToDictionary(g => g.Key, g => g.First());
        var hostOf = tables.Where(t => t.Paragraph is not null).ToDictionary(t => t.Index, t => t.Paragraph!.Value);
        var hosts = hostOf.Values.ToHashSet();
        var breaks = report.PageBreaks;
        var pages = report.Outline.Where(p => (fromPage is null || p.Page >= fromPage) && (toPage is null || p.Page <= toPage)).OrderBy(p => p.Page).ToList();
        var pageList = new List<BalancePage>();
        var blocks = new List<Draft>();
        // The section of the last page before the window, so the first page's start is judged against it.
        int? nextSection = report.Outline.Where(p => p.Page < (fromPage ?? 1)).OrderBy(p => p.Page).LastOrDefault()?.Section;
        var pendingBreak = false;
        foreach (var page in pages)
        {
            var from = blocks.Count;
            foreach (var b in page.Blocks.Where(b => b.Kind != "각주")) // footnotes are left out
            {
                if (b.Kind != "문단") { AddTable(page, b); continue; }
                var runs = Runs(b.LineBoxes);
                // No line boxes: keep the block whole.
                if (runs.Count == 0) Add(page, b, [], b.Text); else
                    foreach (var run in runs)
                        Add(page, b, run, runs.Count == 1 ? b.Text : string.Concat(run.Select(l => l.Text)));
            }
            var first = blocks.Skip(from).FirstOrDefault(d => d.Page == page.Page);
            pageList.Add(new BalancePage(page.Page, Round(page.BodyHeight), Round(page.BodyWidth),
                $"s{page.Section}", nextSection is { } prev && prev != page.Section ? "section" : first?.PageBreakBefore == true ? "explicit" : "auto"));
            nextSection = page.Section;
        }
        // Page 1 is a cover only when page 2 exists and starts on a break; inside a window missing
        // page 2 the report itself decides.
        if (pageList.Count > 0 && pageList[0].No == 1 && report.Outline.Any(p => p.Page == 2)
            && (pageList.Count > 1 && pageList[1].No == 2 ? pageList[1].StartsWith != "auto" : SecondPageBreaks(report)))
            pageList[0] = pageList[0] with { Role = "cover" };
        LinkCaptions(blocks);
        LinkDescribes(blocks);
        MarkSectionEnds(blocks);
        return (pageList, blocks);

        /// A caption names the nearest body of its kind past the blanks: a table's caption looks below first,
        /// any other caption looks above first.
        static void LinkCaptions(List<Draft> blocks)
        {
            for (var i = 0; i < blocks.Count; i++)
            {
                var d = blocks[i];
                if (d.CaptionFor is not { } want) continue;
                Draft? hit(int step) { // the first body a caption leads into, across the blank gap it sits behind
                    for (var j = i + step; j >= 0 && j < blocks.Count; j += step)
                        if (blocks[j].Kind != "blank") return blocks[j].Kind == want ? blocks[j] : null;
                    return null; }
                // Both directions stop at the first non-blank block, so a caption separated from
                // its body by other text links to nothing.
                d.CaptionOf = (want is "table" ? hit(1) ?? hit(-1) : hit(-1) ?? hit(1))?.Id;
            }
        }
        /// Running text names the figure it is written above: blanks and the figure's own caption are skipped,
        /// any other block ends the search.
        static void LinkDescribes(List<Draft> blocks)
        {
            for (var i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Kind != "figure") continue;
                for (var j = i - 1; j >= 0; j--)
                {
                    var d = blocks[j];
                    if (d.Kind == "blank") continue;
                    // This skip relies on captions being linked first, so LinkCaptions must run
                    // before LinkDescribes.
                    if (d.Kind == "caption" && d.CaptionOf == blocks[i].Id) continue; // that figure's caption owns it
                    if (d.Kind != "paragraph") break; // another body, or a heading
                    // A paragraph already claimed by a later figure ends the search, so each
                    // paragraph describes at most one figure.
                    if (d.HeadingLevel is not null || d.Describes is not null) break;
                    d.Describes = blocks[i].Id; break; // the most recent running text, and it must be unclaimed
                }
            }
        }
        /// A section closes at the next same-or-shallower heading or the document end; the block before it ends the section.
        static void MarkSectionEnds(List<Draft> blocks)
        {
            int? open = null;
            for (var i = 0; i < blocks.Count; i++)
            {
                var d = blocks[i];
                // Blocks before the first heading belong to no section and are never marked.
                if (d.HeadingLevel is { } level) { open = level; continue; }
                if (d.Kind == "blank" || open is not { } n) continue;
                var next = blocks.Skip(i + 1).FirstOrDefault(b => b.Kind != "blank"); // the next non-blank block
                // A deeper heading next keeps the section open; the last non-blank block in the
                // document always ends its section.
                if (next is not null && (next.HeadingLevel is not { } l || l > n)) continue;
                d.SectionEnd = true;
            }
        }
        /// Paragraph runs: consecutive lines of one paragraph form a block, and a line that starts a paragraph opens its own run.
        static List<List<OutlineLine>> Runs(IReadOnlyList<OutlineLine> lines)
        {
            var runs = new List<List<OutlineLine>>();
            foreach (var l in lines)
            {
                // A line without a paragraph key joins the current run, so keyless lines never
                // start a run unless they open a paragraph.
                if (runs.Count > 0 && (l.ParagraphKey is null || l.ParagraphKey == runs[^1][0].ParagraphKey)
                    && !l.StartsParagraph.GetValueOrDefault()) runs[^1].Add(l);
                else runs.Add([l]);
            }
            return runs;
        }
        void AddTable(PageOutline page, OutlineBlock b)
        {
            var ti = b.TablePlacement?.TableIndex; // the table's own id — its identity on every page it spans
            // Without a table index the key falls back to page and top, so such a table never
            // merges across pages.
            var key = ti is { } i ? $"table:{i}" : $"table@{page.Page}:{b.Top:0.0}";
            var line = new BalanceLine(page.Page, Round(b.Height), Round(b.Width), Round(b.Width), false, false);
            // Consecutive parts of one table collect as lines on a single block, one line per page
            // part.
            if (blocks.Count > 0 && blocks[^1].Key == key) { blocks[^1].Lines.Add(line); return; }
            var host = ti is { } t && hostOf.TryGetValue(t, out var h) ? headingAt.GetValueOrDefault(h) : null;
            var block = new Draft(key, ti is { } id ? $"t{id}" : key, host is not null ? "heading" : "table", page.Page,
                Round(b.Top - page.BodyTop), Round(b.Height))
            { Table = ti is { } id2 ? facts.Tables.GetValueOrDefault(id2) : null, HeadingLevel = host?.Level, PageBreakBefore = pendingBreak, Lines = [line] };
            blocks.Add(block);
            pendingBreak = false;
        }
        void Add(PageOutline page, OutlineBlock b, IReadOnlyList<OutlineLine> lines, string text)
        {
            var first = lines.FirstOrDefault(l => l.StartsParagraph.GetValueOrDefault()) ?? lines.FirstOrDefault();
            var key = first?.ParagraphKey ?? b.Pictures.FirstOrDefault()?.ParagraphKey;
            // A swallowed run continues the block its first line belongs to; the swallower's own flags stay on it.
            if (key is not null && blocks.Count > 0 && blocks[^1].Key == key
                && first is null or { StartsParagraph: not true })
            {
                blocks[^1].Lines.AddRange(lines.Select(l => Line(page, l, false, facts)));
                blocks[^1].LineChars.AddRange(lines.Select(Chars));
                return;
            }
            var list = first?.List ?? b.Pictures.FirstOrDefault()?.List;
            var paraNo = first?.Paragraph ?? b.Pictures.FirstOrDefault()?.Paragraph;
            var blank = text.Trim().Length == 0 && b.Pictures.Count == 0 && b.Cells.Count == 0;
            var ownBody = list is null or 0;
            var follows = first is { StartsParagraph: true, ParagraphKey: { } fk } && breaks?.GetValueOrDefault(fk) is not null;
            // Nothing is emitted for this blank, but a break it carried waits for the table block
            // that follows.
            if (blank && ownBody && paraNo is { } a && hosts.Contains(a)) // the table's twin rides the table's block, and its blank line with it
            { pendingBreak |= follows; return; }
            var heading = ownBody && paraNo is { } n ? headingAt.GetValueOrDefault(n) : null;
            var kind = heading is not null ? "heading"
                : b.Pictures.Count > 0 ? "figure"
                : blank ? "blank"
                // A caption is short text carrying a figure or table label — the link to its body.
                : text.Length < 80 && (ReportLayoutLint.PictureCaption.IsMatch(text) || ReportLayoutLint.TableCaption.IsMatch(text)) ? "caption"
                : "paragraph";
            var top = lines.Count > 0 ? lines.Min(l => l.Top) : b.Top;
            var bottom = lines.Count > 0 ? lines.Max(l => l.Top + l.Height) : b.Top + b.Height;
            // A picture's frame can reach beyond its text lines, so the block spans both.
            if (b.Pictures.Count > 0) { top = Math.Min(top, b.Top); bottom = Math.Max(bottom, b.Top + b.Height); } // a wrapped block widens past its text
            var pic = b.Pictures.FirstOrDefault();
            blocks.Add(new Draft(key, Place(list, paraNo, key), kind, page.Page, Round(top - page.BodyTop), Round(bottom - top))
            {
                HeadingLevel = heading?.Level,
                CaptionFor = kind != "caption" ? null : ReportLayoutLint.TableCaption.IsMatch(text) ? "table" : "figure",
                PageBreakBefore = follows,
                CollapsedGap = kind == "blank" && key is not null && facts.CollapsedGaps.Contains(key),
                Empty = kind is "heading" or "paragraph" or "caption" && text.Trim().Length == 0 && b.Pictures.Count == 0 && b.Cells.Count == 0,
                Numbered = key is not null && facts.NumberedParagraphs.Contains(key),
                Picture = pic is null ? null : new BalancePicture(PictureSize(pic, facts.PictureBaseHeightsMm), PictureSize(pic, facts.PictureBaseWidthsMm),
                    Round(pic.Height), Round(pic.Width),
                    pic.Clipped && (pic.Crop.Right - pic.Crop.Left < 0.99 || pic.Crop.Bottom - pic.Crop.Top < 0.99), pic.Angle != 0,
                    PictureBase(pic)),
                Floating = pic is not null && pic.InlineParagraphKey is null,
                Lines = lines.Select((l, i) => Line(page, l, i == 0 && l.StartsParagraph.GetValueOrDefault(), facts)).ToList(),
                LineChars = lines.Select(Chars).ToList()
            });
        }
        // The size recorded for this picture among its paragraph's pictures, in their order of first appearance.
        double? PictureSize(OutlinePicture pic, IReadOnlyDictionary<string, IReadOnlyList<double>> sizes)
        {
            if (pic.ParagraphKey is not { } k || sizes.GetValueOrDefault(k) is not { } found) return null;
            var at = report.Outline.SelectMany(p => p.Blocks).SelectMany(x => x.Pictures)
                .Where(x => x.ParagraphKey == k).Select(x => x.Key).Distinct().ToList().IndexOf(pic.Key);
            return at < 0 || at >= found.Count ? null : found[at];
        }
        // The balanced base recorded for this picture, matched the same way.
        BalanceBase? PictureBase(OutlinePicture pic)
        {
            if (pic.ParagraphKey is not { } k || facts.PictureBalanced.GetValueOrDefault(k) is not { } found) return null;
            var at = report.Outline.SelectMany(p => p.Blocks).SelectMany(x => x.Pictures)
                .Where(x => x.ParagraphKey == k).Select(x => x.Key).Distinct().ToList().IndexOf(pic.Key);
            return at < 0 || at >= found.Count ? null : found[at];
        }
    }
    private static BalanceLine Line(PageOutline page, OutlineLine l, bool first, BalanceSourceFacts facts)
    {
        // Only the first line of a fresh paragraph loses its head width; continued lines keep
        // their full width.
        var head = first ? l.HeadWidth : 0; // the indent a fresh paragraph pushes before its text starts
        var width = Math.Max(0, l.Width - head);
        // Example: width 150, fill 0.6 and head 10 give a text width of 140 and a fill of 80, kept
        // within 0 to 140.
        var fill = Math.Clamp(l.Fill * l.Width - head, 0, width);
        var forced = l.ParagraphKey is { } k && l.SourceLine is { } n && facts.ForcedBreakLines.GetValueOrDefault(k)?.Contains(n) == true;
        return new BalanceLine(page.Page, Round(l.Height), Round(width), Round(fill), forced);
    }
    /// Trailing spaces never print, so they never reach the row; the witness measures what is drawn.
    private static int Chars(OutlineLine l) => (l.Text ?? "").TrimEnd().Length;
    /// <summary>
    /// A top-level paragraph becomes "p12", one in list 3 becomes "l3p12", and a block with no
    /// paragraph number falls back to its key or "?".
    /// </summary>
    private static string Place(int? list, int? para, string? key) => para is { } n ? list is null or 0 ? $"p{n}" : $"l{list}p{n}" : key ?? "?";
    private static double Round(double mm) => Math.Round(mm, 1);
    /// <summary>The audit's per-page parts of one table agree with the table's own rows: the parts' heights sum,
    /// within 2 mm, to the rows plus the header rows repeated on each further page.</summary>
    public static bool RowsAgree(BalanceTable table, IReadOnlyList<BalanceLine> parts)
    {
        var pages = parts.Select(l => l.Page).Distinct().Count();
        // No pages or no recorded rows means nothing to compare, and the table is dropped rather
        // than trusted.
        if (pages == 0 || table.RowHeightsMm.Count == 0) return false;
        var header = table.RowHeightsMm.Take(table.HeaderRows).Sum();
        // Example: rows 10, 8 and 8 mm with one header row, drawn over two pages, expect parts
        // summing to 26 + 10 = 36 mm; anything from 34 to 38 mm agrees.
        return Math.Abs(parts.Sum(l => l.HeightMm) - header * (pages - 1) - table.RowHeightsMm.Sum()) <= 2;
    }
    /// Whether a table split across pages ends its first-page part inside a row rather than on a row boundary.
    public static bool SplitInRow(BalanceTable table, IReadOnlyList<BalanceLine> parts)
    {
        if (parts.Select(l => l.Page).Distinct().Count() < 2) return false; // not split across pages
        // Only the part on the first listed page is measured, so parts must arrive in page order
        // for this to be the first-page part.
        var part = parts.Where(l => l.Page == parts[0].Page).Sum(l => l.HeightMm);
        var at = 0.0;
        foreach (var h in table.RowHeightsMm)
        {
            // Checked before adding each row, so a part ending exactly at 0 or at any row's top
            // counts as a boundary; the last row's bottom is checked after the loop.
            if (Math.Abs(at - part) <= 1.5) return false; // a row boundary at the part's end is no split
            at += h;
        }
        // Example: rows 10 and 12 mm with a 15 mm first part give boundaries 0, 10 and 22, none
        // within 1.5 mm, so the row is split.
        return Math.Abs(at - part) > 1.5;
    }
    /// Whether page 2 starts a new surface: another section, or a first paragraph that follows a page break.
    internal static bool SecondPageBreaks(LayoutAuditReport r)
    {
        // Called only when page 2 exists; First throws if page 1 is absent from the outline.
        var first = r.Outline.First(p => p.Page == 1);
        var second = r.Outline.First(p => p.Page == 2);
        if (second.Section != first.Section) return true;
        var line = second.Blocks.SelectMany(b => b.LineBoxes).FirstOrDefault();
        return line is { StartsParagraph: true, ParagraphKey: { } key } && r.PageBreaks?.GetValueOrDefault(key) is not null;
    }
}
