namespace ValsaNix.Services;

// Exact per-line pages: the caret is moved to each measured line and the host is asked for its
// current page; lines between two answers on the same page are filled without asking.
public static class ExactLinePages
{
    const int ParagraphEnd = 0x0010_0000; // 1 << 20 — an `SetPos(list, para, 1048576)` is the paragraph's own end

    // Caret position asked for line k: the line's last position (one before the next line's start),
    // or the paragraph end for the last line; without LineEndAsk, the line's first position.
    static int AskAt(LayoutAuditParagraph item, int k)
    {
        if (item.Lines.Count == 0) return 0;
        if (!LineEndAsk) return k == 0 ? 0 : item.Lines[k].Start;
        // The last line has no next start, so the paragraph's own end stands for its last
        // position.
        if (k + 1 >= item.Lines.Count) return ParagraphEnd;
        // Max keeps the asked position within the line when the next line starts at 0 or 1, e.g.
        // starts 0 and 1 give 0, not -1.
        return Math.Max(k == 0 ? 0 : item.Lines[k].Start, item.Lines[k + 1].Start - 1);
    }

    // Runs the solver and puts the caret back where it was; nothing in the document is written.
    public static ExactLinePages.Result Apply(object hwp, HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> items, int pageCount)
    {
        dynamic h = hwp;
        LayoutCom.GetPos(h, out int l0, out int p0, out int c0);
        try
        {
            var solver = new Solver(h, model, items, pageCount);
            solver.Run();
            return new Result(solver.Placed(), solver.Queries, solver.LineCount);
        }
        finally
        {
            // Restoring may fail if the caret's old place no longer exists; the result is returned
            // regardless.
            try { LayoutCom.SetPos(h, l0, p0, c0); }
            catch { /* the caret outlives the document; nothing to restore */ }
        }
    }

    // Split a page-bounded table at the rows of its single-row cells, and memoize caret queries.
    public static bool RowBounds { get; set; } = true;

    // Measure at a line's last position rather than at its first character.
    public static bool LineEndAsk { get; set; } = true;

    // Give placed lines a page line of at least 1, except in paragraphs the table walk skips.
    public static bool MeasuredPageLine { get; set; } = true;

    // Use the lines whose vertical position moves back up as candidate page breaks before
    // bisecting the rest.
    public static bool BreakCandidates { get; set; } = true;

    // Ask the list's last measured line before its first; when the last is already on the lower
    // bound, the first is on it too and is not asked.
    public static bool LastFirst { get; set; } = true;

    // Items with their lines' pages filled in; Queries counts caret moves, Lines the measured lines.
    public sealed record Result(List<LayoutAuditParagraph> Items, int Queries, int Lines);

    private sealed class Solver
    {
        readonly dynamic _h, _info;
        readonly HwpxLayoutModel _model;
        readonly Dictionary<int, List<int>> _byList = new();        // ComList → indexes, in para order
        readonly Dictionary<(int, int), int> _itemAt = new();       // (ComList, ComParagraph) → index
        readonly Dictionary<(int, int), List<HwpxTable>> _tablesAt = new();
        readonly Dictionary<(int, int), int> _cellList = new();     // (table index, cell index) → ComList
        readonly Dictionary<int, int[]> _pages = new();             // index → page per line
        readonly HashSet<int> _solved = new();
        readonly Dictionary<(int, int, int), int> _asked = new();   // per-transaction memo
        readonly IReadOnlyList<LayoutAuditParagraph> _items;
        readonly int _pageCount;
        public int Queries { get; private set; }
        public int LineCount { get; private set; }

        public Solver(object h, HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> items, int pageCount)
        {
            // pageCount below 1 is raised to 1 so every range has at least one page.
            _h = h; _model = model; _items = items; _pageCount = Math.Max(1, pageCount);
            _info = ((dynamic)h).XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].ComList is not int list || items[i].ComParagraph is not int para) continue;
                if (!_byList.TryGetValue(list, out var l)) _byList[list] = l = new List<int>();
                l.Add(i);
                _itemAt[(list, para)] = i;
                if (items[i].TableIndex is int ti && items[i].CellIndex is int ci) _cellList[(ti, ci)] = list;
            }
            // Sorting by paragraph keeps lines in document order, which the bisection relies on
            // since pages never decrease along a list.
            foreach (var l in _byList.Values) l.Sort((a, b) => items[a].ComParagraph!.Value.CompareTo(items[b].ComParagraph!.Value));
            // Every table's anchor paragraph — a nested one through its parent cell's list, an outer
            // one through the body paragraph it sits in.
            foreach (var t in model.Tables)
            {
                (int, int)? key = null;
                if (t.ParentTable is int tt && t.ParentCell is int pc)
                {
                    // A nested table whose parent cell has no measured list gets no anchor and is
                    // never solved through its parent.
                    if (_cellList.TryGetValue((tt, pc), out int cl)) key = (cl, t.AnchorParagraph);
                }
                else if (t.AnchorBody is int ab) key = (0, ab);
                if (key is not { } at) continue;
                if (!_tablesAt.TryGetValue(at, out var v)) _tablesAt[at] = v = new();
                v.Add(t);
            }
        }

        public void Run()
        {
            Solve(0, 1, _pageCount);
            // Lists not reached from the body or any table anchor are solved against the whole
            // document, 1 to pageCount.
            foreach (var list in _byList.Keys.Where(l => !_solved.Contains(l)).ToList()) Solve(list, 1, _pageCount);
        }

        // Lines of paragraphs the table walk skips keep their own page line.
        public List<LayoutAuditParagraph> Placed()
        {
            var unread = MeasuredPageLine ? WalkSkipped() : [];
            return PlacedLines(i => MeasuredPageLine && !unread.Contains(i));
        }

        // Paragraphs of the interior cells of a table whose anchor, first cell and last cell all
        // sit on one single page — except cells holding a paragraph with a gap at its start.
        HashSet<int> WalkSkipped()
        {
            var skipped = new HashSet<int>();
            var single = _model.Paragraphs
                .Where(p => p.TableIndex is int && p.CellIndex is int && p.Gaps.Any(g => g.Item1 == 0))
                .Select(p => (p.TableIndex!.Value, p.CellIndex!.Value)).ToHashSet();
            foreach (var table in _model.Tables)
            {
                var cells = table.Cells.OrderBy(c => c.Index)
                    .Select(c => (c.Index, _cellList.TryGetValue((table.Index, c.Index), out int cl) ? cl : -1))
                    .Where(c => c.Item2 >= 0).ToList();
                // Fewer than three cells leave no interior cell between the first and last.
                if (cells.Count < 3) continue;
                (int, int)? key = null;
                if (table.ParentTable is int tt && table.ParentCell is int pc)
                {
                    if (_cellList.TryGetValue((tt, pc), out int anchorList)) key = (anchorList, table.AnchorParagraph);
                }
                else if (table.AnchorBody is int ab) key = (0, ab);
                if (key is not { } at || !_itemAt.TryGetValue(at, out int anchor)) continue;
                var pages = new HashSet<int>();
                foreach (var set in new[] { PagesOf([anchor]),
                    PagesOf(_byList.GetValueOrDefault(cells[0].Item2) ?? []),
                    PagesOf(_byList.GetValueOrDefault(cells[^1].Item2) ?? []) })
                {
                    // A side with no solved pages cannot prove the table is on one page; two
                    // sentinel pages force the count above 1 so the table is skipped.
                    if (set is null) { pages.Clear(); pages.Add(-1); pages.Add(-2); break; }
                    pages.UnionWith(set);
                }
                if (pages.Count != 1) continue;
                // First and last cells are excluded: they were read directly and only the cells
                // between them are inferred.
                foreach (var (index, list) in cells.Skip(1).SkipLast(1))
                    if (!single.Contains((table.Index, index)) && _byList.TryGetValue(list, out var interior))
                        skipped.UnionWith(interior);
            }
            return skipped;
        }

        List<LayoutAuditParagraph> PlacedLines(Func<int, bool> read) =>
            _items.Select((item, i) =>
            {
                if (!_pages.TryGetValue(i, out var pages)) return item;
                return item.Lines.Count == 0
                    ? item with { Lines = [new LayoutAuditLine(0, 0, pages[0], "", 0, 0)], LineCount = 1 }
                    : item with { Lines = item.Lines.Select((l, k) => l with
                        { Page = pages[Math.Min(k, pages.Length - 1)], PageLine = read(i) ? Math.Max(l.PageLine, 1) : l.PageLine }).ToList() };
            }).ToList();

        void Solve(int list, int lo, int hi)
        {
            // _solved.Add makes each list solved once, even when reached both as a nested cell and
            // from Run's sweep.
            if (!_byList.TryGetValue(list, out var members) || !_solved.Add(list)) return;
            // One entry per line of every paragraph in the list, with the caret position to ask.
            var lines = new List<(int item, int k, int para, int pos)>();
            foreach (var m in members)
            {
                var item = _items[m];
                int n = Math.Max(1, item.Lines.Count);
                _pages[m] = new int[n];
                for (int k = 0; k < n; k++) lines.Add((m, k, item.ComParagraph!.Value, AskAt(item, k)));
            }
            LineCount += lines.Count;
            // An empty range means the bound already fixes the page, so no line is asked.
            if (lo >= hi) { foreach (var l in lines) _pages[l.item][l.k] = lo; }
            else
            {
                // The pages of the list's first and last lines bound every line between them.
                int pfirst, plast;
                if (LastFirst && lines.Count > 1)
                {
                    plast = Ask(list, lines[^1]);
                    // Pages never decrease along a list, so if the last line is already on lo, the
                    // first line is on lo as well and that query is saved.
                    pfirst = plast == lo ? lo : Ask(list, lines[0]);
                }
                else
                {
                    pfirst = Ask(list, lines[0]);
                    plast = lines.Count > 1 ? Ask(list, lines[^1]) : pfirst;
                }
                if (BreakCandidates && pfirst != plast && Candidates(lines, plast - pfirst) is { } breaks)
                    FillAt(list, lines, breaks, pfirst, plast);
                else
                    Fill(list, lines, 0, lines.Count - 1, pfirst, plast);
            }

            // Nested lists: a treat-as-char table's cells lie between its own paragraph's page and
            // the next paragraph's; a floating table's cells anywhere within the parent's bounds.
            foreach (var m in members)
            {
                int para = _items[m].ComParagraph!.Value;
                if (!_tablesAt.TryGetValue((list, para), out var tables)) continue;
                int before = _pages[m][0];
                // The paragraph after the table bounds a treat-as-char table from above; when
                // there is none, the parent range's hi is used.
                int after = _itemAt.TryGetValue((list, para + 1), out var next) ? _pages[next][0] : hi;
                foreach (var table in tables)
                {
                    // Max keeps the range from inverting when the next paragraph's page was filled
                    // below the table's own paragraph's page.
                    var (th, tw) = table.TreatAsChar ? (before, Math.Max(before, after)) : (lo, hi);
                    // Rows are only worth bisecting when the range spans more than one page.
                    if (RowBounds && th < tw) { SolveByRows(table, th, tw); continue; }
                    foreach (var cell in table.Cells)
                        if (_cellList.TryGetValue((table.Index, cell.Index), out int child)) Solve(child, th, tw);
                }
            }
        }

        // Lines whose vertical position is above the previous line's — where a new page likely
        // starts. Too many candidates for the page span means the guess is not used.
        List<int>? Candidates(List<(int item, int k, int para, int pos)> lines, int breaks)
        {
            var cs = new List<int>();
            int? last = null;
            for (int c = 0; c < lines.Count; c++)
            {
                if (VertPos(lines[c]) is not int v) continue;
                // A line with no vertical position neither counts nor resets the comparison; the
                // next known line is compared with the last one that had a position.
                if (last is int p && v < p && c > 0) cs.Add(c);
                last = v;
            }
            // At most 3 candidates per page step plus 2 are accepted; more means the vertical
            // jumps are not page breaks and plain bisection is used.
            return cs.Count > 0 && cs.Count <= 3 * breaks + 2 ? cs : null;
        }

        // vert of the segment at this line's first text position.
        int? VertPos((int item, int k, int para, int pos) line)
        {
            if (line.item >= _model.Paragraphs.Count) return null;
            var segs = _model.Paragraphs[line.item].Lines;
            if (segs.Count == 0) return null;
            var measured = _items[line.item].Lines;
            if (measured.Count == 0) return segs[0].VertPos;
            int pos = measured[line.k].Start;
            foreach (var seg in segs) if (seg.TextPos == pos) return seg.VertPos;
            return null;
        }

        // Asks the candidate lines (and the line before each, where the page changed) and fills
        // the intervals between the answers by bisection.
        void FillAt(int list, List<(int item, int k, int para, int pos)> lines, List<int> starts,
            int first, int last)
        {
            var b = new List<(int start, int page)> { (0, first) };
            foreach (int c in starts)
            {
                var (start, page) = b[^1];
                // Once an answer reaches the last line's page, every later line is on that page
                // and no more candidates are asked.
                if (page == last) break;
                int pc = c == lines.Count - 1 ? last : Ask(list, lines[c]);
                // When the page changes at a candidate, the line just before it is also asked so
                // the break is pinned to one pair of neighbours and the interval before it fills
                // with a single page.
                if (pc != page && c - 1 > start) b.Add((c - 1, Ask(list, lines[c - 1])));
                // A candidate at or before the last recorded start adds nothing, which keeps b's
                // starts strictly increasing for the Fill pairs below.
                if (c > b[^1].start) b.Add((c, pc));
            }
            // The last line's page is already known, so it closes the final interval without a
            // query.
            if (b[^1].start < lines.Count - 1) b.Add((lines.Count - 1, last));
            for (int i = 0; i + 1 < b.Count; i++)
                Fill(list, lines, b[i].start, b[i + 1].start, b[i].page, b[i + 1].page);
        }

        void Fill(int list, List<(int item, int k, int para, int pos)> lines, int a, int b, int pa, int pb)
        {
            // Both ends on one page put every line between them there too, since pages only grow
            // down a list.
            if (pa == pb) { for (int c = a; c <= b; c++) _pages[lines[c].item][lines[c].k] = pa; return; }
            _pages[lines[a].item][lines[a].k] = pa;
            _pages[lines[b].item][lines[b].k] = pb;
            // Adjacent ends leave nothing between them to ask.
            if (b - a <= 1) return;
            int m = (a + b) / 2;
            int pm = Ask(list, lines[m]);
            // The midpoint is shared by both halves, so its answer is reused as a bound rather
            // than asked again.
            Fill(list, lines, a, m, pa, pm);
            Fill(list, lines, m, b, pm, pb);
        }

        // Pages of a table's rows, bisected over the rows whose single-row cells have measured
        // lines; each cell's list is then solved between the nearest known rows around it.
        void SolveByRows(HwpxTable table, int lo, int hi)
        {
            int rows = Math.Max(table.Rows, table.Cells.Select(c => c.Row + c.RowSpan).DefaultIfEmpty(0).Max());
            var probe = new (int list, (int item, int k, int para, int pos) line)?[rows];
            foreach (var cell in table.Cells.Where(c => c.RowSpan == 1).OrderBy(c => c.Col))
                if (cell.Row < rows && _cellList.TryGetValue((table.Index, cell.Index), out int list)
                    && _byList.TryGetValue(list, out var ms))
                {
                    var item = _items[ms[^1]];
                    // A row is probed at its cell's last measured line.
                    int k = Math.Max(1, item.Lines.Count) - 1;
                    probe[cell.Row] = (list, (ms[^1], k, item.ComParagraph!.Value, AskAt(item, k)));
                }
            // `known` caches every row's page after its first probe; the two outer bounds are lo and hi.
            var known = new int?[rows];
            int RowAt(int row) => row < 0 ? lo : row >= rows ? hi
                : known[row] ??= Ask(probe[row]!.Value.list, probe[row]!.Value.line);
            void Split(int a, int b)
            {
                // A row pair on the same page bounds every row between them, so the span is
                // settled without asking; only a span whose ends differ is split.
                if (b - a <= 1 || RowAt(a) == RowAt(b)) return;
                int m = (a + b) / 2;
                int off = -1;
                // Searches outward from the midpoint for the nearest row with a probe, alternating
                // below and above, so rows without a single-row measured cell are never asked.
                for (int r = 0; r < b - a && off < 0; r++)
                    foreach (int c in new[] { m - r, m + r })
                        if (c > a && c < b && probe[c] is not null) { off = c; break; }
                if (off < 0) return; // no measured probe here — keep the rows inside the neighbors' bounds
                RowAt(off); Split(a, off); Split(off, b);
            }
            // Rows never probed take the nearest known rows around them as bounds, falling back to
            // the table's own lo and hi.
            int Lower(int r) { for (int q = r - 1; q >= 0; q--) if (known[q] is int p) return p; return lo; }
            int Upper(int r) { for (int q = r + 1; q < rows; q++) if (known[q] is int p) return p; return hi; }
            Split(-1, rows);
            foreach (var cell in table.Cells)
                if (_cellList.TryGetValue((table.Index, cell.Index), out int child))
                    Solve(child, Lower(cell.Row), Upper(cell.Row + cell.RowSpan - 1));
        }

        HashSet<int>? PagesOf(IEnumerable<int> members)
        {
            var pages = members.Where(_pages.ContainsKey).SelectMany(m => _pages[m]).ToHashSet();
            return pages.Count != 0 ? pages : null;
        }

        int Ask(int list, (int item, int k, int para, int pos) line)
        {
            // The memo is keyed by list, paragraph and position, so row probes and line asks at
            // the same caret position share one query.
            if (RowBounds && _asked.TryGetValue((list, line.para, line.pos), out int hit)) return hit;
            Queries++;
            LayoutCom.SetPos(_h, list, line.para, line.pos);
            int page = LayoutCom.CurrentPage(_info);
            if (RowBounds) _asked[(list, line.para, line.pos)] = page;
            return page;
        }
    }
}
