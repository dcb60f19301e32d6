/*
 * Gives each line of each layout-audit paragraph a page number by matching the line's text against
 * the rendered pages' text, and by following the saved layout's own reading order. Apply builds a
 * Placer, which joins the cleaned page texts into one string and records the offset where each
 * page starts. LocateLines then finds an offset for each line. A walk over the body and its tables
 * gives each line a page from that offset, from a column step, or from a line starting higher than
 * the one before. Optional passes, each switched by a static flag, then correct pages inside
 * tables, and the result is written onto copies of the input lines.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;

namespace ValsaNix.Services;

/// <summary>
/// All settings are static and shared: each call to Apply reads them while it runs, so changing one
/// affects every later call from any caller.
/// </summary>
public static class HancomPagePlacement
{
    /// <summary>
    /// Cleaned line texts at least this long count as anchors: only they can be fixed to a single
    /// occurrence in LocateLines, and the table passes judge pages by them.
    /// </summary>
    private const int AnchorLength = 4;

    /// <summary>
    /// When set, LocateLines tries the occurrence on the reading position's page nearest to it
    /// before weighing the fixed lines around the line; it is off by default, unlike the other
    /// switches.
    /// </summary>
    public static bool ByPage { get; set; }

    /// <summary>
    /// Makes LocateLines search forward from the previous line's offset; when off, each line that
    /// is not fixed takes the occurrence closest to the fixed lines around it.
    /// </summary>
    public static bool InOrder { get; set; } = true;

    /// <summary>
    /// With InOrder, the reading position starts at offset 0, so the forward search applies even to
    /// lines before the first fixed one; otherwise it starts unset.
    /// </summary>
    public static bool FromStart { get; set; } = true;

    /// <summary>
    /// Switches the AlignCellSegments pass in Run.
    /// </summary>
    public static bool CellSegments { get; set; } = true;

    /// <summary>
    /// Switches the MoveLeadingRows pass in Run.
    /// </summary>
    public static bool LeadingRows { get; set; } = true;

    /// <summary>
    /// Lets AlignCellSegments try SettleFirstRow on a table's first row before it weighs that row's
    /// pages.
    /// </summary>
    public static bool RowConsensus { get; set; } = true;

    /// <summary>
    /// Switches the SettleEmptyRows pass, which runs last in Run.
    /// </summary>
    public static bool EmptyRowsBetween { get; set; } = true;

    /// <summary>
    /// Switches the LocateShortCellParagraphs pass, which runs first of the passes.
    /// </summary>
    public static bool ShortCellParagraphs { get; set; } = true;

    /// <summary>
    /// Lets Place follow column steps in multi-column body text instead of found offsets.
    /// </summary>
    public static bool Columns { get; set; } = true;

    /// <summary>
    /// Items share the model's paragraph numbering: item i holds the audit lines of model paragraph
    /// i, and the pages found for paragraph i are written back onto it. pageTexts holds one entry
    /// per page, with the first page first.
    /// </summary>
    public static List<LayoutAuditParagraph> Apply(
        HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> items,
        IReadOnlyList<string> pageTexts)
    {
        var placer = new Placer(model, items, pageTexts);

        // Run must finish before LinesOf is read, because the pages are first filled by the walk
        // and then overwritten by the passes.
        placer.Run();

        // Each item is copied with its lines replaced; the items passed in are left as they are.
        return items.Select((item, i) => item with { Lines = placer.LinesOf(i) }).ToList();
    }

    /// <summary>
    /// Drops every whitespace character and the zero-width no-break space, so page text and model
    /// text compare without spacing or line breaks; an empty input gives an empty string.
    /// </summary>
    private static string Clean(string text)
    {
        var builder = new StringBuilder(text.Length);

        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c) || c == '\uFEFF')
            {
                continue;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Holds the state of one placement: the joined page text, the offset found for each line and
    /// the page chosen for each line, which Run's steps fill and then adjust in turn.
    /// </summary>
    private sealed class Placer
    {
        private readonly HwpxLayoutModel _model;
        private readonly IReadOnlyList<LayoutAuditParagraph> _items;
        /// <summary>
        /// Paragraph index to one page per line, counted from 1, filled by Place and then
        /// overwritten in place by the correcting passes.
        /// </summary>
        private readonly Dictionary<int, int[]> _pages = [];
        /// <summary>
        /// Paragraph indexes of each table cell, in model order, which the walks and passes take as
        /// the cell's reading order.
        /// </summary>
        private readonly Dictionary<(int Table, int Cell), List<int>> _cellParagraphs = [];
        /// <summary>
        /// Every page's cleaned text joined with no separator.
        /// </summary>
        private readonly string _text;
        /// <summary>
        /// _pageStart[p] is the offset in _text where page p + 1 begins; it never decreases, and a
        /// page that cleans to nothing shares its start with the next page.
        /// </summary>
        private readonly int[] _pageStart;
        /// <summary>
        /// Offset in _text chosen for each line whose text was found; lines not found have no
        /// entry, and the passes take an entry's presence to mean the line was found.
        /// </summary>
        private readonly Dictionary<(int Paragraph, int Line), int> _position = [];
        /// <summary>
        /// Page the placing walk is on, counted from 1.
        /// </summary>
        private int _lastPage = 1;
        /// <summary>
        /// VertPos of the line placed last; -1 means none yet, so the next line cannot count as
        /// starting higher unless its VertPos is negative.
        /// </summary>
        private int _previousTop = -1;
        /// <summary>
        /// Set once a body paragraph's line has been placed; until then Place ignores column steps.
        /// </summary>
        private bool _placedBody;
        /// <summary>
        /// Asked once for each body line, in the order Place meets them, during the placing walk
        /// only.
        /// </summary>
        private readonly HwpxColumnFlow _columns = new();

        public Placer(
            HwpxLayoutModel model,
            IReadOnlyList<LayoutAuditParagraph> items,
            IReadOnlyList<string> pageTexts)
        {
            _model = model;
            _items = items;

            var builder = new StringBuilder();
            _pageStart = new int[pageTexts.Count];

            for (var page = 0; page < pageTexts.Count; page++)
            {
                // Each page's start is recorded before its text is appended: pages "ab c" and "de"
                // give starts 0 and 3 and the text "abcde".
                _pageStart[page] = builder.Length;
                builder.Append(Clean(pageTexts[page]));
            }

            _text = builder.ToString();

            for (var paragraph = 0; paragraph < model.Paragraphs.Count; paragraph++)
            {
                // Only paragraphs with both a table and a cell index belong to a cell.
                if (model.Paragraphs[paragraph] is { TableIndex: { } table, CellIndex: { } cell })
                {
                    if (!_cellParagraphs.TryGetValue((table, cell), out var members))
                    {
                        _cellParagraphs[(table, cell)] = members = [];
                    }

                    members.Add(paragraph);
                }
            }
        }

        public IReadOnlyList<LayoutAuditLine> LinesOf(int index)
        {
            var lines = _items[index].Lines;

            // Lines come back as they were when the walks never placed the paragraph, or when the
            // model and the audit disagree on its number of lines.
            if (!_pages.TryGetValue(index, out var pages) || lines.Count != pages.Length)
            {
                return lines;
            }

            return lines.Select((line, k) => line with { Page = pages[k] }).ToList();
        }

        public void Run()
        {
            // The steps run in a fixed order: LocateLines needs the reading order from the first
            // walk, the second walk places pages from the found offsets, and each later pass
            // adjusts the pages the earlier ones set.
            var order = new List<int>();

            // First walk: cellStart does nothing, so only the order of paragraphs is recorded.
            Walk(order.Add, _ => { });
            LocateLines(order);
            // At each cell start the page goes back to the page the row began on and the last top
            // is cleared, so cells side by side all start from the row's page.
            Walk(Place, rowPage =>
            {
                _lastPage = rowPage;
                _previousTop = -1;
            });

            if (ShortCellParagraphs)
            {
                LocateShortCellParagraphs();
            }

            if (CellSegments)
            {
                AlignCellSegments();
            }

            if (LeadingRows)
            {
                MoveLeadingRows();
            }

            if (EmptyRowsBetween)
            {
                SettleEmptyRows();
            }
        }

        /// <summary>
        /// The paragraphs of <paramref name="cell"/>, followed by those of the tables
        /// nested in it.
        /// </summary>
        private IEnumerable<int> ParagraphsOf(HwpxTable table, HwpxCell cell)
        {
            // Nesting is followed to any depth, and a nested table's paragraphs follow all of the
            // cell's own paragraphs rather than the paragraph that anchors the table, unlike in
            // WalkTable.
            foreach (var paragraph in _cellParagraphs.GetValueOrDefault((table.Index, cell.Index)) ?? [])
            {
                yield return paragraph;
            }

            foreach (var inner in _model.Tables
                .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index))
            {
                foreach (var child in inner.Cells)
                {
                    foreach (var paragraph in ParagraphsOf(inner, child))
                    {
                        yield return paragraph;
                    }
                }
            }
        }

        /// <summary>
        /// Leading rows of a table whose lines were not found in the text layer are
        /// placed no earlier than the page on which the first found row starts.
        /// </summary>
        private void MoveLeadingRows()
        {
            foreach (var table in _model.Tables)
            {
                // Rows are taken in ascending row number, each as the paragraphs of its cells and
                // of the tables nested in them.
                var starts = table.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key)
                    .Select(g => g.SelectMany(c => ParagraphsOf(table, c)).ToList())
                    .ToList();

                // The pages on which each row's found lines sit, and whether the line is
                // long enough to anchor on.
                var rowPages = starts
                    .Select(ps => ps.SelectMany(p => Enumerable.Range(0, _model.Paragraphs[p].Lines.Count)
                        .Where(k => _position.ContainsKey((p, k)))
                        .Select(k => (Page: PageAt(_position[(p, k)]), Anchor: TextOf(p, k).Length >= AnchorLength)))
                        .ToList())
                    .ToList();

                // head is -1 when no row has a found line and 0 when the first row has one; in
                // both cases nothing moves.
                var head = rowPages.FindIndex(pages => pages.Count > 0);

                if (head > 0)
                {
                    // Anchored lines decide the page where there are any.
                    var judged = rowPages[head].Where(l => l.Anchor).ToList();
                    // Example: rows 0 and 1 have no found lines and row 2 has anchored lines on
                    // pages 4 and 5, so page is 4.
                    var page = (judged.Count > 0 ? judged : rowPages[head]).Min(l => l.Page);

                    foreach (var paragraph in starts.Take(head).SelectMany(ps => ps))
                    {
                        if (_pages.TryGetValue(paragraph, out var lines))
                        {
                            for (var k = 0; k < lines.Length; k++)
                            {
                                // Pages are only raised: in that example, lines of rows 0 and 1
                                // placed on page 3 move to 4, and those placed on page 6 stay.
                                lines[k] = Math.Max(lines[k], page);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A row none of whose lines were found takes the page of the rows around it
        /// where those rows meet on the same page.
        /// </summary>
        private void SettleEmptyRows()
        {
            foreach (var table in _model.Tables)
            {
                var rows = table.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key)
                    .Select(g => g.SelectMany(c => ParagraphsOf(table, c)).ToList())
                    .ToList();

                // For each row, the placed pages of its found lines; lines that were never found
                // do not count.
                var pages = rows.Select(ps => ps
                    .SelectMany(p => Enumerable.Range(0, _model.Paragraphs[p].Lines.Count)
                        .Where(k => _position.ContainsKey((p, k))
                            && _pages.TryGetValue(p, out var placed) && k < placed.Length)
                        .Select(k => _pages[p][k]))
                    .ToList())
                    .ToList();

                // The first and last rows are never settled, since they lack a row on one side.
                // The pages are taken once before the loop, so a row settled here still counts as
                // empty for the rows after it.
                for (var row = 1; row < rows.Count - 1; row++)
                {
                    if (pages[row].Count > 0)
                    {
                        continue;
                    }

                    var before = row - 1;
                    while (before >= 0 && pages[before].Count == 0) { before--; }

                    var after = row + 1;
                    while (after < rows.Count && pages[after].Count == 0) { after++; }

                    // Example: the nearest found row above ends on page 3 and the one below starts
                    // on page 3, so the row goes to 3; had the one below started on page 4, the
                    // row would be left as it is.
                    if (before >= 0 && after < rows.Count && pages[before].Max() == pages[after].Min())
                    {
                        // The rows around it end and begin on one page, so it is placed there.
                        var placed = pages[before].Max();
                        foreach (var paragraph in rows[row])
                        {
                            if (_pages.TryGetValue(paragraph, out var lines))
                            {
                                Array.Fill(lines, placed);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Where a row's anchored lines agree on one page, a cell whose lines were
        /// placed on different pages is laid on the page that holds most of the row's
        /// text.
        /// </summary>
        private void AlignCellSegments()
        {
            foreach (var table in _model.Tables)
            {
                // Rows are visited in no set order, which does not matter here because each row is
                // judged only by its own lines.
                foreach (var row in table.Cells.GroupBy(c => c.Row))
                {
                    // Rows whose cells hold nested tables are left as the walk placed them.
                    if (row.Any(cell => _model.Tables.Any(t => t.ParentTable == table.Index
                        && t.ParentCell == cell.Index)))
                    {
                        continue;
                    }

                    var starts = row.Select(cell =>
                    {
                        var lines = new List<(int Paragraph, int Line)>();
                        // int.MinValue keeps a cell's first line from counting as starting higher.
                        var previous = int.MinValue;

                        foreach (var paragraph in _cellParagraphs.GetValueOrDefault((table.Index, cell.Index)) ?? [])
                        {
                            for (var k = 0; k < _model.Paragraphs[paragraph].Lines.Count; k++)
                            {
                                var top = _model.Paragraphs[paragraph].Lines[k].VertPos;

                                // A line that starts above the one before it marks a cell
                                // that runs on past a page break.
                                if (top < previous)
                                {
                                    return (Cell: cell, Lines: lines, Descends: true);
                                }

                                lines.Add((paragraph, k));
                                previous = top;
                            }
                        }

                        return (Cell: cell, Lines: lines, Descends: false);
                    }).ToList();

                    // A row with any cell running past a page break is left as it is.
                    if (!starts.Any(s => s.Descends))
                    {
                        // The table's first row may be settled as a whole.
                        if (RowConsensus && row.Key == table.Cells.Min(c => c.Row))
                        {
                            var first = starts.Select(s => s.Lines).ToList();
                            if (SettleFirstRow(first))
                            {
                                continue;
                            }
                        }

                        // Only rows whose anchored found lines lie on no more than one page are
                        // weighed; short lines may still point to other pages.
                        if (starts.SelectMany(s => s.Lines)
                                .Where(key => _position.ContainsKey(key) && TextOf(key.Paragraph, key.Line).Length >= AnchorLength)
                                .Select(key => PageAt(_position[key])).Distinct().Count() <= 1)
                        {
                            // The row's found lines are weighed by their text per page.
                            var tally = new Dictionary<int, int>();

                            foreach (var key in starts.SelectMany(s => s.Lines).Where(_position.ContainsKey))
                            {
                                var page = PageAt(_position[key]);
                                tally[page] = tally.GetValueOrDefault(page) + TextOf(key.Paragraph, key.Line).Length;
                            }

                            // With only one page in the tally the found lines already agree, so
                            // nothing changes.
                            if (tally.Count >= 2)
                            {
                                // The page with the most text wins, and a tie goes to the lower
                                // page: {2: 40, 3: 5} gives 2, and so does {2: 10, 3: 10}.
                                var rowPage = tally.MaxBy(v => (v.Value, -v.Key)).Key;

                                // Only cells whose lines were placed on more than one page move.
                                foreach (var segment in starts.Where(s => s.Lines
                                        .Where(l => _pages.ContainsKey(l.Paragraph) && l.Line < _pages[l.Paragraph].Length)
                                        .Select(l => _pages[l.Paragraph][l.Line])
                                        .Distinct().Count() > 1))
                                {
                                    foreach (var key in segment.Lines)
                                    {
                                        if (_pages.TryGetValue(key.Paragraph, out var lines) && key.Line < lines.Length)
                                        {
                                            lines[key.Line] = rowPage;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A two-line cell paragraph whose lines are each too short to anchor on is
        /// located by its whole text: where that text is found on exactly one page
        /// within the pages the row's anchored lines span, both lines are laid there.
        /// </summary>
        private void LocateShortCellParagraphs()
        {
            foreach (var table in _model.Tables)
            {
                foreach (var row in table.Cells.GroupBy(c => c.Row))
                {
                    // Only the cells' own paragraphs count here, not those of tables nested in
                    // them.
                    var paragraphs = row
                        .SelectMany(cell => _cellParagraphs.GetValueOrDefault((table.Index, cell.Index)) ?? [])
                        .ToList();
                    var keys = paragraphs
                        .SelectMany(p => Enumerable.Range(0, _model.Paragraphs[p].Lines.Count)
                            .Select(k => (Paragraph: p, Line: k)))
                        .Where(key => TextOf(key.Paragraph, key.Line).Length >= AnchorLength && _position.ContainsKey(key))
                        .ToList();
                    // The pages of the row's anchored found lines set the range, first to last, in
                    // which the paragraph may be laid.
                    var pages = keys.Select(key => PageAt(_position[key])).Distinct().ToList();

                    if (pages.Count == 0)
                    {
                        continue;
                    }

                    var first = pages.Min();
                    var last = pages.Max();

                    foreach (var paragraph in paragraphs)
                    {
                        var saved = _model.Paragraphs[paragraph].Lines;

                        // The nested-table test uses the paragraph's own cell within this table.
                        if (saved.Count == 2
                            && _pages.TryGetValue(paragraph, out var lines)
                            && lines.Length == saved.Count
                            && lines.Distinct().Count() != 1
                            && !_model.Tables.Any(t => t.ParentTable == table.Index
                                && t.ParentCell == _model.Paragraphs[paragraph].CellIndex))
                        {
                            // Two lines placed on different pages, and no table nested in
                            // the cell.
                            var texts = Enumerable.Range(0, saved.Count)
                                .Select(k => TextOf(paragraph, k))
                                .ToList();

                            // A line laid above the one before it has been carried to a new page.
                            if (!texts.Any(t => t.Length >= AnchorLength)
                                && !Enumerable.Range(1, saved.Count - 1).Any(k => saved[k].VertPos < saved[k - 1].VertPos))
                            {
                            var whole = string.Concat(texts);

                            // whole must equal the paragraph's whole cleaned text, so the two
                            // lines cover it together. Example: lines "ab" and "cd" of a paragraph
                            // "ab cd" give "abcd", whose four characters can anchor though neither
                            // line can alone.
                            if (whole.Length >= AnchorLength && whole == Clean(_model.Paragraphs[paragraph].Text))
                            {
                                // An occurrence that crosses a page start is dropped, because its
                                // first and last characters fall on different pages.
                                var on = Occurrences(whole)
                                    .Where(at => PageAt(at) == PageAt(at + whole.Length - 1))
                                    .Select(PageAt)
                                    .Where(page => page >= first && page <= last)
                                    .Distinct()
                                    .ToList();

                                // Occurrences on two or more pages within the range do not decide,
                                // so the placed pages are kept.
                                if (on.Count == 1)
                                {
                                    Array.Fill(lines, on[0]);
                                }
                            }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every cell's first row starts on the page its rows line up on; a cell whose
        /// words found another page is carried along.
        /// </summary>
        private bool SettleFirstRow(List<List<(int Paragraph, int Line)>> starts)
        {
            // A cell whose anchored lines already span pages is not settled here.
            if (starts.Any(s => s.Where(key => _position.ContainsKey(key)
                    && TextOf(key.Paragraph, key.Line).Length >= AnchorLength)
                .Select(key => PageAt(_position[key])).Distinct().Count() > 1))
            {
                return false;
            }

            // Votes are the text lengths of all found lines, anchored or not, summed per page.
            var votes = new Dictionary<int, int>();

            foreach (var key in starts.SelectMany(s => s).Where(_position.ContainsKey))
            {
                var page = PageAt(_position[key]);
                votes[page] = votes.GetValueOrDefault(page) + TextOf(key.Paragraph, key.Line).Length;
            }

            if (votes.Count == 0)
            {
                return false;
            }

            // Ties go to the lower page, as in AlignCellSegments.
            var rowPage = votes.MaxBy(v => (v.Value, -v.Key)).Key;

            // Every found line must sit on that page or have its text occur there too.
            if (!starts.SelectMany(s => s).All(key => !_position.TryGetValue(key, out var from)
                || PageAt(from) == rowPage
                || Occurrences(TextOf(key.Paragraph, key.Line)).Any(o => PageAt(o) == rowPage)))
            {
                return false;
            }

            // Unlike that tally, this applies even when every found line is on one page, and it
            // also sets lines that were never found, so lines placed elsewhere by the layout alone
            // are pulled onto the row's page.
            foreach (var key in starts.SelectMany(s => s))
            {
                if (_pages.TryGetValue(key.Paragraph, out var lines) && key.Line < lines.Length)
                {
                    lines[key.Line] = rowPage;
                }
            }

            return true;
        }

        /// <summary>
        /// All start offsets of text in _text, in ascending order; the search resumes one character
        /// after each hit, so overlapping matches count: "aa" in "aaa" gives 0 and 1.
        /// </summary>
        private List<int> Occurrences(string text)
        {
            var hits = new List<int>();
            var at = _text.IndexOf(text, StringComparison.Ordinal);

            while (at >= 0)
            {
                hits.Add(at);
                at = _text.IndexOf(text, at + 1, StringComparison.Ordinal);
            }

            return hits;
        }

        /// <summary>
        /// Each line claims the first place its text is found at or after the previous
        /// one, which keeps repeated paragraphs in the order they occur in.
        /// </summary>
        private void LocateLines(List<int> order)
        {
            // Each line's text and the places it occurs in the text layer.
            var lines = new List<((int Paragraph, int Line) Key, string Text, List<int> Occurrences)>();
            // Occurrences are looked up once for each distinct text, and all lines that carry that
            // text share the same list.
            var known = new Dictionary<string, List<int>>();

            foreach (var paragraph in order)
            {
                for (var line = 0; line < _model.Paragraphs[paragraph].Lines.Count; line++)
                {
                    var text = TextOf(paragraph, line);

                    // A line with empty text gets no position and takes no part in the order.
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    if (!known.TryGetValue(text, out var occurrences))
                    {
                        known[text] = occurrences = Occurrences(text);
                    }

                    lines.Add(((paragraph, line), text, occurrences));
                }
            }

            // A text found exactly as often as lines carry it is placed by its
            // occurrences in turn.
            var whole = new int[lines.Count];
            Array.Fill(whole, -1);

            // Example: a text carried by two lines and found at 40 and 900 gives 40 to the earlier
            // of those lines in reading order and 900 to the later; with three occurrences,
            // neither line is fixed.
            foreach (var group in Enumerable.Range(0, lines.Count).GroupBy(i => lines[i].Text))
            {
                var occurrences = lines[group.First()].Occurrences;

                if (group.Key.Length >= AnchorLength && occurrences.Count == group.Count())
                {
                    var k = 0;
                    foreach (var i in group)
                    {
                        whole[i] = occurrences[k++];
                    }
                }
            }

            // before[i] and after[i] are the offsets of the nearest fixed lines strictly before
            // and after line i in reading order, or -1 where there is none.
            var before = new int[lines.Count];
            var after = new int[lines.Count];

            var previous = -1;

            for (var i = 0; i < lines.Count; i++)
            {
                before[i] = previous;
                if (whole[i] >= 0)
                {
                    previous = whole[i];
                }
            }

            var next = -1;

            for (var i = lines.Count - 1; i >= 0; i--)
            {
                after[i] = next;
                if (whole[i] >= 0)
                {
                    next = whole[i];
                }
            }

            // The reading position; -1 leaves it unset until a line is placed.
            var last = InOrder && FromStart ? 0 : -1;

            for (var i = 0; i < lines.Count; i++)
            {
                var at = lines[i].Occurrences;

                // A line whose text never occurs gets no entry and leaves the reading position as
                // it was.
                if (at.Count == 0)
                {
                    continue;
                }

                if (whole[i] >= 0)
                {
                    // A fixed line always takes its own occurrence and moves the reading position
                    // there, even backwards.
                    _position[lines[i].Key] = last = whole[i];
                    continue;
                }

                // low and high bound the search. The forward search stops at high. When neither
                // the forward nor the same-page search finds a place, the occurrence nearest low
                // or high is taken, with the earlier one winning a tie, or the first occurrence
                // when neither bound exists.
                var low = before[i];
                var high = after[i];

                // The first occurrence at or after the reading position, short of the
                // next fixed line.
                if (InOrder && last >= 0)
                {
                    // The occurrence may equal the previous offset, so a repeated text can share
                    // it. Example: last is 100, the next fixed line is at 250, and occurrences at
                    // 50, 120 and 300 give 120.
                    var following = at.Where(p => p >= last && (high < 0 || p <= high)).DefaultIfEmpty(-1).Min();

                    if (following >= 0)
                    {
                        _position[lines[i].Key] = last = following;
                        continue;
                    }
                }

                // Else the closest occurrence on the reading position's page.
                if (InOrder && ByPage && last >= 0)
                {
                    // The nearest occurrence on that page may lie before the reading position, so
                    // this step can move backwards.
                    var samePage = at.Where(p => PageAt(p) == PageAt(last)).ToList();

                    if (samePage.Count > 0)
                    {
                        _position[lines[i].Key] = last = samePage.MinBy(p => Math.Abs(p - last));
                        continue;
                    }
                }

                // Else the occurrence closest to the fixed lines around it.
                _position[lines[i].Key] = last = low < 0 && high < 0
                    ? at[0]
                    : at.MinBy(p =>
                        Math.Min(low < 0 ? int.MaxValue : Math.Abs(p - low),
                                 high < 0 ? int.MaxValue : Math.Abs(p - high)));
            }
        }

        /// <summary>
        /// A line's text as the layout audit read it, or else the paragraph's text
        /// between this line's start and the next one's.
        /// </summary>
        private string TextOf(int paragraph, int line)
        {
            var lines = _items[paragraph].Lines;
            // When the audit has fewer lines than the model, the extra lines fall back to the
            // model's text.
            var own = line < lines.Count ? Clean(lines[line].Text) : "";

            if (own.Length > 0)
            {
                return own;
            }

            var saved = _model.Paragraphs[paragraph];
            // TextPos is turned into an index into Text by TextIndex, and the last line runs to
            // the end of the text; line must be below the model's line count.
            var start = saved.TextIndex(saved.Lines[line].TextPos);
            var end = line + 1 < saved.Lines.Count ? saved.TextIndex(saved.Lines[line + 1].TextPos) : saved.Text.Length;

            // If the next line starts before this one, the slice is empty rather than reversed.
            return Clean(saved.Text[start..Math.Max(start, end)]);
        }

        private void Place(int index)
        {
            var paragraph = _model.Paragraphs[index];
            var lines = paragraph.Lines;

            // A paragraph with no lines gets no entry in _pages, so its item keeps its lines.
            if (lines.Count == 0)
            {
                return;
            }

            var placed = new int[lines.Count];
            for (var k = 0; k < lines.Count; k++)
            {
                // The column count is read both before and after Next, so the line on which the
                // layout enters or leaves several columns still takes the column branch.
                var before = _columns.Columns.Count;
                // Only body paragraphs move the column flow; cell paragraphs always get Same.
                var step = paragraph.BodyIndex is not null
                    ? _columns.Next(paragraph, k) : HwpxColumnFlow.Step.Same;
                var known = _position.TryGetValue((index, k), out var position);

                // In multi-column body text after the first body line, a found offset alone never
                // changes the page inside Place; only a NextPage step does.
                if (Columns && paragraph.BodyIndex is not null && (before > 1 || _columns.Columns.Count > 1) && _placedBody)
                {
                    if (step == HwpxColumnFlow.Step.NextPage)
                    {
                        // Example: on page 2 with a NextPage step, a line found on page 5 goes to
                        // 5, while one found on page 1 or not found goes to 3; with two pages in
                        // all, the page stays 2.
                        _lastPage = Math.Min(Math.Max(known ? PageAt(position) : 0, _lastPage + 1), _pageStart.Length);
                    }
                }
                else if (known)
                {
                    // Outside that branch, a found line takes its page outright, even an earlier
                    // page.
                    _lastPage = PageAt(position);
                }
                else if (lines[k].VertPos < _previousTop)
                {
                    // Where the text layer cannot say, the pages are kept in step through
                    // the layout itself: a line that starts over at the top of the body
                    // area is on the next page.
                    _lastPage = Math.Min(_lastPage + 1, _pageStart.Length);
                }

                if (paragraph.BodyIndex is not null)
                {
                    _placedBody = true;
                }

                // The top is kept whether or not the page changed, so the next line compares with
                // this one.
                _previousTop = lines[k].VertPos;
                placed[k] = _lastPage;
            }

            _pages[index] = placed;
        }

        private int PageAt(int position)
        {
            // For a position that is not a start, the search returns the complement of the next
            // larger start's index, and one less than that is the page holding the position.
            // Example: with starts 0, 120 and 300, position 150 gives index 1, which is page 2.
            var index = Array.BinarySearch(_pageStart, position);
            if (index < 0)
            {
                index = ~index - 1;
            }
            // BinarySearch may land on any of several equal starts; moving on to the last page
            // that starts at the position gives the page whose text begins there rather than an
            // empty page before it.
            while (index + 1 < _pageStart.Length && _pageStart[index + 1] == position)
            {
                index++;
            }
            // With no pages, every position maps to page 1.
            return Math.Max(index, 0) + 1;
        }

        /// <summary>
        /// The document's body is laid out in order, and each nested table directly
        /// after the paragraph that anchors it.
        /// </summary>
        private void Walk(Action<int> paragraph, Action<int> cellStart)
        {
            for (var index = 0; index < _model.Paragraphs.Count; index++)
            {
                // Only body paragraphs are walked here; cell paragraphs are reached through their
                // tables.
                if (_model.Paragraphs[index] is not { BodyIndex: not null and var body })
                {
                    continue;
                }

                paragraph(index);

                // Tables anchored to this body paragraph follow it, in model table order.
                foreach (var table in _model.Tables.Where(t => t.AnchorBody == body))
                {
                    WalkTable(table, paragraph, cellStart);
                }
            }
        }

        private void WalkTable(HwpxTable table, Action<int> paragraph, Action<int> cellStart)
        {
            foreach (var row in table.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key))
            {
                // Every cell of the row starts from the page and top that the row began with; in
                // the placing walk, cellStart restores them because each cell's own lines move
                // _lastPage.
                var pageAtRow = _lastPage;
                var furthest = _lastPage;
                var topAtRow = _previousTop;

                foreach (var cell in row)
                {
                    cellStart(pageAtRow);

                    foreach (var index in _cellParagraphs.GetValueOrDefault((table.Index, cell.Index)) ?? [])
                    {
                        paragraph(index);

                        var position = _model.Paragraphs[index].Index;

                        // Nested tables are walked right after the cell paragraph whose Index
                        // matches their anchor paragraph, with the same callbacks.
                        foreach (var inner in _model.Tables.Where(t =>
                            t.ParentTable == table.Index && t.ParentCell == cell.Index && t.AnchorParagraph == position))
                        {
                            WalkTable(inner, paragraph, cellStart);
                        }
                    }

                    furthest = Math.Max(furthest, _lastPage);
                }

                // The next row starts on the furthest page any cell reached: a row starting on
                // page 3 whose cells end on pages 3 and 4 leaves the walk on page 4.
                _lastPage = furthest;
                // The top is restored to its value before the row, so the next line compares with
                // the line before the row rather than with some cell's last line.
                _previousTop = topAtRow;
            }
        }
    }
}
