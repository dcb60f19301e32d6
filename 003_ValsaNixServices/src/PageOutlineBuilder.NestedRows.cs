/*
 * Computes which pages each row of an inner table falls on and how tall a row is on a given page,
 * working from each cell's laid-out lines grouped by cell index. The NestedRows constructor sizes
 * rows through NestedMergedSize. It then walks the rows in order to give each a first and last
 * page, and an empty row takes the previous row's last page. It also counts the leading header
 * rows. Repeating and Height answer per-page questions from that stored state, while
 * ParagraphIndex and CellLine hold lookup tables and line attributes for the rest of the partial
 * class.
 */
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services
{
    public static partial class PageOutlineBuilder
    {
        private sealed partial class ParagraphIndex
        {
            /// <summary>
            /// Lookup tables keyed by section, table, cell or body indices; this part only declares
            /// them.
            /// </summary>
            public readonly Dictionary<(int Sec, int Tbl, int Cell), List<HwpxTable>> TablesByAnchor = new();
            public readonly Dictionary<(int Tbl, int Cell), List<HwpxTable>> TablesByCell = new();
            public readonly Dictionary<int, List<HwpxTable>> TablesByBody = new();
            public readonly Dictionary<(int Tbl, int Cell), List<int>> ByCell = new();
            public readonly Dictionary<int, List<int>> ByTable = new();
            public readonly Dictionary<(int Sec, int Tbl, int Cell), int> ByKey = new();
            public readonly Dictionary<int, int> ByBody = new();
            public readonly List<int> WithNotes = new();
        }

        private sealed record CellLine(HwpxLineSeg Seg, int Page, double Fill, bool HasText)
        {
            public string? Text { get; init; }
            public double Slide { get; init; }
            public int? List { get; init; }
            public int? Paragraph { get; init; }
            public string? Align { get; init; }
            public int SpaceBefore { get; init; }
            public string? ParagraphKey { get; init; }
            public int? SourceLine { get; init; }
            public bool? StartsParagraph { get; init; }
            public bool? EndsParagraph { get; init; }
        }

        private sealed partial class NestedRows
        {
            public int Count { get; }
            public int[] Size { get; }
            public int[] First { get; }
            public int[] Last { get; }
            public int HeaderRows { get; }
            private readonly HwpxTable _inner;
            /// <summary>
            /// Lines per cell index; only Item1, the line segment, and Item2, its page, are read
            /// here.
            /// </summary>
            private readonly Dictionary<int, List<(HwpxLineSeg, int, bool, double, string?, double, string?, (bool, bool, int))>> _lines;
            /// <summary>
            /// Page the inner table starts on; Repeating never reports this page.
            /// </summary>
            private readonly int _first;

            public NestedRows(HwpxLayoutModel model, HwpxTable inner,
                              Dictionary<int, List<(HwpxLineSeg, int, bool, double, string?, double, string?, (bool, bool, int))>> lines, int innerFirst)
            {
                (_inner, _lines, _first) = (inner, lines, innerFirst);
                // Forces at least one row, so a table reporting zero rows still gets one entry in
                // each array.
                Count = Math.Max(1, inner.Rows);
                Size = Sizes(Count, inner.Cells.Select(c => (NestedMergedSize(model, inner, c, lines), c.Row, c.RowSpan)), inner.Height, true);
                First = new int[Count];
                Last = new int[Count];
                // Holds the previous row's last page so that a row without lines is placed there
                // rather than on page zero.
                var prev = innerFirst;
                for (var r = 0; r < Count; r++)
                {
                    // Pages of single-row cells that start in row r.
                    var pages = inner.Cells.Where(c => c.RowSpan == 1 && c.Row == r)
                                     .SelectMany(c => lines.GetValueOrDefault(c.Index) ?? new())
                                     .Select(l => l.Item2).ToList();
                    // Pages of merged cells whose first row is r.
                    var anchor = inner.Cells.Where(c => c.RowSpan > 1 && c.Row == r)
                                     .SelectMany(c => lines.GetValueOrDefault(c.Index) ?? new())
                                     .Select(l => l.Item2).ToList();
                    // When a merged cell starts here and single-row rows follow, the range becomes
                    // the merged cell's pages plus pages of rows r onward that are not before its
                    // first page; anchor pages {2,3} and later pages {1,3} give pages 2 to 3.
                    if (NestedRowPagesOwnCells && anchor.Count > 0
                        && inner.Cells.Any(c => c.RowSpan == 1 && c.Row > r))
                    {
                        var page0 = anchor.Min();
                        pages = anchor.Concat(inner.Cells.Where(c => c.RowSpan == 1 && c.Row >= r)
                                                         .SelectMany(c => (lines.GetValueOrDefault(c.Index) ?? new())
                                                                          .Where(l => l.Item2 >= page0)
                                                                          .Select(l => l.Item2))).ToList();
                    }
                    if (NestedRowsHoldDeep && building is { } bd)
                    {
                        // Pages of tables inside this row's cells are filtered against the range
                        // found so far before being added, so they never move First or Last.
                        if (pages.Count > 0)
                            pages.AddRange(inner.Cells.Where(c => c.Row == r)
                                .SelectMany(c => CellTables(bd.Item1, inner.Index, c.Index))
                                .SelectMany(t => Enumerable.Range(0, bd.Item2.Count)
                                    .Where(i => bd.Item2[i].TableIndex == t.Index).SelectMany(i => bd.Item2[i].Lines.Select(l => l.Page)))
                                .Where(page => page >= pages.Min() && page <= pages.Max()).ToList());
                    }
                    // Example: innerFirst 3, row 0 on pages 3 and 4, row 1 without lines: row 0
                    // spans 3–4 and row 1 gets First = Last = 4.
                    First[r] = pages.Count > 0 ? pages.Min() : prev;
                    Last[r] = pages.Count > 0 ? pages.Max() : prev;
                    prev = Last[r];
                }
                // Only a leading run counts: the first row failing HeaderRow stops the count.
                var h = 0;
                while (NestedRepeatHeader && inner.RepeatHeader && h < Count && HeaderRow(inner, h)) h++;
                HeaderRows = h;
            }

            /// <summary>
            /// Height used for a merged cell when sizing rows; it may swap the cell's own effective
            /// height for the sum of the rows it spans.
            /// </summary>
            private static int NestedMergedSize(HwpxLayoutModel model, HwpxTable inner, HwpxCell c,
                Dictionary<int, List<(HwpxLineSeg, int, bool, double, string?, double, string?, (bool, bool, int))>> lines)
            {
                var eff = EffectiveHeight(model, inner, c);
                if (!NestedMergedRowsWin || c.RowSpan <= 1 || inner.SizeProtected) return eff;
                // If the spanned rows' lines all sit on one page, the cell keeps its own height.
                if (inner.Cells.Where(x => x.Row >= c.Row && x.Row < c.Row + c.RowSpan)
                            .SelectMany(x => lines.GetValueOrDefault(x.Index) ?? new())
                            .Select(l => l.Item2).Distinct().Count() < 2) return eff;
                var rows = 0;
                for (var r = c.Row; r < c.Row + c.RowSpan; r++)
                {
                    var big = inner.Cells.Where(x => x.Row == r && x.RowSpan == 1)
                                   .Select(x => EffectiveHeight(model, inner, x)).DefaultIfEmpty(0).Max();
                    // A spanned row with no positive single-row height keeps the cell's own
                    // height.
                    if (big <= 0) return eff;
                    rows += big;
                }
                if (eff <= rows) return eff;
                var last = CellParagraphs(model, inner.Index, c.Index).SelectMany(i => model.Paragraphs[i].Lines).LastOrDefault();
                // Content bottom is the margins plus the greater of the last line's bottom and the
                // cell's object bottom.
                var anchorBottom = c.MarginTop + c.MarginBottom + Math.Max(last == null ? 0 : last.VertPos + last.VertSize, c.ObjectBottom);
                // A cell holding a table that is not treated as a character keeps its own height.
                if (building is { } bd
                    && CellTables(bd.Item1, inner.Index, c.Index).Any(t => t.ParentTable == inner.Index && t.ParentCell == c.Index && !t.TreatAsChar)) return eff;
                // Example: own height 5000, spanned rows 1200 and 1800 sum to 3000, and content
                // bottom is 2800, so the cell is sized 3000; with a content bottom of 3200 it
                // keeps 5000.
                return anchorBottom <= rows ? rows : eff;
            }

            /// <summary>
            /// True on pages after the first that hold any non-header row, the pages where header
            /// rows appear again.
            /// </summary>
            public bool Repeating(int page) => HeaderRows > 0 && page > _first
                                               && Enumerable.Range(HeaderRows, Count - HeaderRows)
                                                            .Any(r => page >= First[r] && page <= Last[r]);

            /// <summary>
            /// Row r's height on a page, raised when a merged cell ending at r carries more content
            /// onto that page than the rows above it there can hold.
            /// </summary>
            public int Height(int r, int page)
            {
                var h = RowHeight(r, page);
                if (h <= 0) return h;
                // A header row repeated on a later page keeps its plain height.
                if (Repeating(page) && r < HeaderRows) return h;
                foreach (var c in _inner.Cells.Where(c => c.RowSpan > 1 && c.Row < r && c.Row + c.RowSpan - 1 == r))
                {
                    var here = _lines[c.Index].Where(l => l.Item2 == page).ToList();
                    // Only a cell that also has lines on an earlier page counts, so a merged cell
                    // starting on this page adds nothing.
                    if (here.Count == 0 || !_lines[c.Index].Any(l => l.Item2 < page)) continue;
                    var overflow = here.Max(l => l.Item1.VertPos + l.Item1.VertSize) - here.Min(l => l.Item1.VertPos) + c.MarginTop + c.MarginBottom;
                    // Example: lines here run from 100 to 2100 and margins are 200, giving 2200;
                    // the rows above total 1500 on this page, so row r needs at least 700.
                    h = Math.Max(h, overflow - Enumerable.Range(c.Row, r - c.Row).Sum(k => RowHeight(k, page)));
                }
                return h;
            }
        }
    }
}
