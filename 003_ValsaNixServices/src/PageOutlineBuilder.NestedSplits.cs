/*
 * Works out how a table and the tables nested in its cells spread over pages, from the line
 * segments of the layout model and the page numbers recorded in the layout audit. PagedLines walks
 * a cell's lines in order, counting a new page each time a line's vertical position restarts,
 * adopting measured audit pages where the switches allow, and caching the result per table, cell
 * and base page. NestedSplits measures how nested cell lines wrap inside each host row, in the
 * shape InferCellPages takes as its nestedSplits argument. InferCellPages walks the rows down the
 * body, splits rows too tall for one page and fills in pages for lines the audit left unset.
 * NestedRepeatedHeaderHeight and NestedPages find the room that repeated title rows of nested
 * tables take, and TableOverflow reports an unsplit table whose part runs past the body bottom.
 */
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Only inline tables and tables whose PageBreak is "NONE" are checked, because these are not
    /// split. The 0.05 tolerance keeps a part ending right at the body bottom from being reported.
    /// Example: body bottom 270, paper end 297 and part bottom 300 give an overflow of 27 inside
    /// the paper and 3 beyond it.
    /// </summary>
    private static TableOverflowInfo? TableOverflow(HwpxTable table, HwpxPage geometry, IReadOnlyList<OutlineCell> cells, double partBottom)
    {
        if (!table.TreatAsChar && table.PageBreak != "NONE")
        {
            return null;
        }
        double bodyBottom = Mm(geometry.BodyTop + geometry.BodyHeight);
        double paperEnd = Mm(geometry.PaperHeight);
        if (partBottom <= bodyBottom + 0.05)
        {
            return null;
        }
        // Collects every cell line box whose bottom passes the paper edge and that has text,
        // preferring Text over NavigationText. Text longer than 20 characters is cut to 20 plus an
        // ellipsis, and the paragraph key is kept so the line can be found.
        var hidden = cells.SelectMany(c => c.LineBoxes
            .Where(l => l.Top + l.Height > paperEnd && (l.Text ?? l.NavigationText) is { Length: > 0 })
            .Select(l => new HiddenCellLine(c.Address, (l.Text ?? l.NavigationText).Length <= 20 ? (l.Text ?? l.NavigationText) : (l.Text ?? l.NavigationText)[..20] + "…", l.ParagraphKey))).ToList();
        // Both overflow amounts are rounded to two decimals, and the part beyond the paper is
        // never negative.
        return new(table.TreatAsChar ? "inline-table-no-split" : "table-no-split", Math.Round(Math.Min(partBottom, paperEnd) - bodyBottom, 2), Math.Round(Math.Max(0, partBottom - paperEnd), 2), hidden);
    }

    // nested-repeat-header-tables -- the room the repeated title rows of the
    // cell's nested tables take on a later page of their split.
    private static int NestedRepeatedHeaderHeight(
        HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> audit,
        HwpxTable table,
        HwpxCell cell,
        int cellFirstPage,
        int page)
    {
        int height = 0;
        foreach (HwpxTable inner in CellTables(model, table.Index, cell.Index)
                     .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index))
        {
            // Header rows are counted from the top while NestedRepeatHeader is set and HeaderRow
            // accepts the next row. A row count below 1 is treated as 1, and a nested table with
            // no leading header row adds nothing.
            int rows = Math.Max(1, inner.Rows);
            int headerRows = 0;
            while (NestedRepeatHeader && headerRows < rows && HeaderRow(inner, headerRows)) headerRows++;
            if (headerRows == 0) continue;
            // Each nested cell's pages come from NestedPages with duplicates removed. If no line
            // has a measured page, or the asked page is at or before the table's first page, the
            // table has not split there yet, so its header is not repeated.
            var pages = inner.Cells.ToDictionary(c => c.Index, c => NestedPages(model, audit, inner, c).Distinct().ToList());
            List<int> all = pages.Values.SelectMany(p => p).ToList();
            if (all.Count == 0 || page <= all.Min()) continue;
            // The header counts only while at least one header-row cell has no measured page or
            // still has lines on a page after the asked one. Once every header cell's last page is
            // reached, the table adds nothing.
            if (!inner.Cells.Where(c => c.Row < headerRows).Any(c =>
                    pages[c.Index].Count == 0 || page < pages[c.Index].Max())) continue;
            // Row heights come from Sizes, and the first headerRows of them are added to a total
            // that sums over all nested tables of the cell.
            int[] sizes = Sizes(rows, inner.Cells.Select(c => (c.Row, c.RowSpan, c.Height)), inner.Height, true);
            height += sizes.Take(headerRows).Sum();
        }
        return height;
    }

    // Pages the paragraphs of the tables nested in a cell sit on, at any depth.
    private static IEnumerable<int> NestedPages(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table, HwpxCell cell)
    {
        // Only tables directly in this cell are taken here; the recursion into each of their cells
        // reaches deeper levels. Pages of 0 or less count as unmeasured and are skipped, and the
        // same page can be yielded many times, so callers deduplicate.
        foreach (HwpxTable inner in CellTables(model, table.Index, cell.Index)
                     .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index))
        {
            foreach (HwpxCell innerCell in inner.Cells)
            {
                foreach (int index in CellParagraphs(model, inner.Index, innerCell.Index))
                {
                    foreach (LayoutAuditLine line in audit[index].Lines)
                    {
                        if (line.Page > 0)
                        {
                            yield return line.Page;
                        }
                    }
                }
                foreach (int page in NestedPages(model, audit, inner, innerCell))
                {
                    yield return page;
                }
            }
        }
    }

    // One cell's lines with the page each one lands on. paged-lines-memo.
    private static List<(HwpxLineSeg Line, int Page, bool Prints, double BarLeft, string Text, double BarTop, string Key, (bool First, bool Last, int Index) Grow)> PagedLines(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit,
        HwpxTable table, HwpxCell cell, int basePage)
    {
        // One key is one cell's lines at one origin; the pass re-reads the
        // result each pass, so every pass after the first returns here.
        if (pagedLinesMemo is null || memoModel != model || memoAudit != audit)
        {
            // With no cache, or a cache filled for another model or audit, the lines are computed
            // fresh and not stored, so cached lines are never served for a different document.
            return PagedLinesCore(model, audit, table, cell, basePage);
        }
        // On a miss the computed list is stored under the key, so later calls with the same key
        // get that same list instance and see any changes made to it.
        return pagedLinesMemo.TryGetValue((table.Index, cell.Index, basePage), out var lines)
            ? lines
            : pagedLinesMemo[(table.Index, cell.Index, basePage)] = PagedLinesCore(model, audit, table, cell, basePage);
    }

    public static bool PagedLinesMemo { get; set; }

    /// <summary>
    /// Each tuple holds the segment (shifted by any carried offset), its page, whether the
    /// paragraph prints, the bar position from Bar, the line text, a key of section, table, cell
    /// and paragraph, and the line's first, last and index flags.
    /// </summary>
    private static List<(HwpxLineSeg Line, int Page, bool Prints, double BarLeft, string Text, double BarTop, string Key, (bool First, bool Last, int Index) Grow)> PagedLinesCore(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit,
        HwpxTable table, HwpxCell cell, int basePage)
    {
        var lines = new List<(HwpxLineSeg, int, bool, double, string, double, string, (bool First, bool Last, int Index))>();
        // Pages count up from basePage. A previousVertPos of -1 means no line has been seen yet,
        // so the first line starts a page only if its VertPos is below -1.
        int page = basePage;
        int previousVertPos = -1;
        int previousVertSize = 0;
        // Vertical shift carried onto restacked lines; 0 until a page change
        // restacks a line under the previous one.
        int carried = 0;
        // The previous paragraph of the cell, whose spacing after carries into
        // a restacked first line.
        HwpxLayoutParagraph? prev = null;
        // Under RestartOverUnreadPage this is the highest page among this table's paragraph lines
        // that have a PageLine above 0. It is 0 when the switch is off or no such line exists.
        int pageStart = !RestartOverUnreadPage ? 0 : table.Cells.SelectMany(c => CellParagraphs(model, table.Index, c.Index))
            .Where(x => model.Paragraphs[x].TableIndex == table.Index)
            .SelectMany(x => audit[x].Lines).Where(l => l.PageLine > 0).Select(l => l.Page).DefaultIfEmpty(0).Max();
        foreach (int index in CellParagraphs(model, table.Index, cell.Index))
        {
            HwpxLayoutParagraph paragraph = model.Paragraphs[index];
            // Paragraphs listed for the cell that belong to another table or cell are skipped.
            if (paragraph.TableIndex != table.Index || paragraph.CellIndex != cell.Index)
            {
                continue;
            }
            for (int l = 0; l < paragraph.Lines.Count; l++)
            {
                int lineStart = page;
                // A line that starts above the previous one begins the next page.
                bool newPage = paragraph.Lines[l].VertPos < previousVertPos
                    || (SameTopRestart && previousVertPos >= 0 && previousVertSize > 0 && paragraph.Lines[l].VertPos == previousVertPos
                        && (!SameTopRestartNotEmpty || l > 0 || paragraph.Lines.Count != 1 || !paragraph.Text.All(c => c is '\t' or ' ' or '\u00a0')
                            || paragraph.Lines[l].VertSize > previousVertSize));
                // Under StackedUpSamePage, a line placed exactly where the previous line of its
                // paragraph ends after a negative spacing stays on the page. Example: a previous
                // line at 2000 with size 1000 and spacing -1200 ends at 1800, so a next line at
                // 1800 is not a page change.
                bool stacked = StackedUpSamePage && newPage && l > 0 && paragraph.Lines[l - 1].Spacing < 0
                    && paragraph.Lines[l].VertPos == paragraph.Lines[l - 1].VertPos + paragraph.Lines[l - 1].VertSize + paragraph.Lines[l - 1].Spacing;
                if (stacked)
                {
                    newPage = false;
                }
                if (newPage)
                {
                    page++;
                }
                previousVertPos = paragraph.Lines[l].VertPos;
                previousVertSize = paragraph.Lines[l].VertSize;
                // When PagedLinesComByStart is set and the audit line count differs, the record is
                // the audit line whose Start equals this TextPos, used only if exactly one
                // matches. Otherwise it is the audit line at the same index, or none past the end.
                LayoutAuditLine? record = PagedLinesComByStart && audit[index].Lines.Count != paragraph.Lines.Count
                    ? audit[index].Lines.Where(x => x.Start == paragraph.Lines[l].TextPos).ToList() is { Count: 1 } asc ? asc[0] : null
                    : (l < audit[index].Lines.Count ? audit[index].Lines[l] : null);
                if (!stacked)
                {
                    // The measured page replaces the counted one for lines that are not stacked,
                    // which can move the count back and makes later lines continue from there.
                    // Under RestartOverUnreadPage, a record with PageLine 0 pointing to an earlier
                    // page is ignored, unless RestartNeedsMeasured is set and the count is past
                    // pageStart.
                    if (record is not null && record.Page > 0 && (!RestartOverUnreadPage || record.PageLine != 0 || record.Page >= page
                        || (RestartNeedsMeasured && page > pageStart)))
                    {
                        page = record.Page;
                    }
                }
                HwpxLineSeg line;
                // A line that restarted its top but whose measured page stayed the same is moved
                // under the previous line. The shift is that line's bottom with spacing, plus the
                // space after the previous paragraph and before this one on a first line, minus
                // this top; the previous line already carries any earlier shift. Example: 5000 +
                // 1000 + 200 with this line at 0 gives 6200.
                if (newPage && page == lineStart && CellLinesRestack && lines.Count > 0)
                {
                    HwpxLineSeg last = lines[^1].Item1;
                    int before = l == 0 && prev is not null
                        ? model.SpaceAfter.GetValueOrDefault(prev.ParaShapeId) + model.SpaceBefore.GetValueOrDefault(paragraph.ParaShapeId) : 0;
                    carried = last.VertPos + last.VertSize + last.Spacing + before - paragraph.Lines[l].VertPos;
                }
                else if (newPage)
                {
                    // A real page change drops the shift; without one, the carried shift stays on
                    // the following lines of the same page.
                    carried = 0;
                }
                // The with expression makes a shifted copy, so the model's own segment keeps its
                // position.
                line = carried == 0 ? paragraph.Lines[l] : paragraph.Lines[l] with { VertPos = paragraph.Lines[l].VertPos + carried };
                var (barLeft, barTop) = Bar(model, paragraph, audit[index], l, cell.Vertical);
                lines.Add((line, page, Prints(paragraph.Text), barLeft, LineText(paragraph, audit[index], l),
                    barTop, $"s{paragraph.Section}/t{table.Index}/c{cell.Index}/p{paragraph.Index}",
                    (l == 0, l == paragraph.Lines.Count - 1, l)));
            }
            // Kept after a paragraph's lines so the next paragraph's first line can add this
            // paragraph's space after.
            prev = paragraph;
        }
        return lines;
    }

    // For each row of the table that holds nested tables: how often the
    // lines of a nested cell wrap to a new page, the height of the part
    // before the first wrap, measured from the table's top, and the height of
    // the part after the last wrap, with the rows below the cell.
    private static Dictionary<int, (int Rows, int Height, int LastHeight)> NestedSplits(HwpxLayoutModel model, HwpxTable table, out HashSet<int> nestedRows)
    {
        var splits = new Dictionary<int, (int Rows, int Height, int LastHeight)>();
        nestedRows = new();
        // Takes each table whose ParentTable is this one, hosted by the cell whose Index equals
        // its ParentCell, and skips the table if that cell is missing. The host row joins
        // nestedRows even when no nested line wraps.
        foreach (HwpxTable inner in model.Tables.Where(t => t.ParentTable == table.Index))
        {
            HwpxCell? cell = table.Cells.FirstOrDefault(c => c.Index == inner.ParentCell);
            if (cell is null)
            {
                continue;
            }
            nestedRows.Add(cell.Row);
            var paragraph = CellParagraph(model, table.Index, cell.Index, inner.AnchorParagraph);
            // The top of the anchoring paragraph's first line, or 0, places the nested table
            // inside the host cell and adds to the first part.
            int baseline = paragraph?.Lines.FirstOrDefault()?.VertPos ?? 0;
            foreach (HwpxCell innerCell in inner.Cells)
            {
                var lines = CellParagraphs(model, inner.Index, innerCell.Index)
                    .SelectMany(p => model.Paragraphs[p].Lines).ToList();
                int count = 0;
                int first = 0;
                int last = 0;
                // A wrap is a line whose VertPos is below the line before it. Example: tops 0,
                // 1000, 2000, 0, 1000, 0 give a count of 2, with first 3 and last 5.
                for (int l = 1; l < lines.Count; l++)
                {
                    if (lines[l].VertPos < lines[l - 1].VertPos)
                    {
                        if (count++ == 0)
                        {
                            first = l;
                        }
                        last = l;
                    }
                }
                if (count == 0)
                {
                    continue;
                }
                int[] sizes = Sizes(Math.Max(1, inner.Rows), inner.Cells.Select(c => (c.Row, c.RowSpan, c.Height)), inner.Height, true);
                int above = sizes.Take(innerCell.Row).Sum();
                // The tallest line bottom before the first wrap, plus the nested rows above the
                // inner cell, the baseline, the nested table's OutMarginTop and the top and bottom
                // margins of both cells.
                int height = lines.Take(first).Max(s => s.VertPos + s.VertSize) + above + baseline + inner.OutMarginTop
                    + innerCell.MarginTop + innerCell.MarginBottom + cell.MarginTop + cell.MarginBottom;
                int below = sizes.Skip(innerCell.Row + innerCell.RowSpan).Sum();
                // The tallest line bottom from the last wrap on, plus the nested rows below the
                // inner cell's span and the same cell margins, without baseline or outer margin.
                int lastHeight = lines.Skip(last).Max(s => s.VertPos + s.VertSize) + below
                    + innerCell.MarginTop + innerCell.MarginBottom + cell.MarginTop + cell.MarginBottom;
                // For each host row, the inner cell with the most wraps wins; on a tie, the first
                // one found stays.
                if (!splits.TryGetValue(cell.Row, out var best) || count > best.Rows)
                {
                    splits[cell.Row] = (count, height, lastHeight);
                }
            }
        }
        return splits;
    }

    // The page each row of the table starts on, walking the rows down the
    // body; a row too tall for one page is split, and the number of pages it
    // takes and the height of its last part are returned by row. With
    // assignPages, each cell line without a page gets its row's page plus the
    // wraps before it.
    private static Dictionary<int, (int Rows, int Height)> InferCellPages(
        HwpxTable table, Dictionary<int, List<CellLine>> lines, int[] rowHeight, int headerHeight,
        int startPage, int top, int bodyHeight, Dictionary<int, (int Rows, int Height, int LastHeight)> nestedSplits,
        HashSet<int> nestedRows, bool assignPages)
    {
        var splits = new Dictionary<int, (int Rows, int Height)>();
        // Where content resumes on a continued page: the table's OutMarginTop, plus the header
        // height when headers repeat.
        int restart = table.OutMarginTop + (table.RepeatHeader ? headerHeight : 0);
        var breaks = new Dictionary<int, int[]>();
        foreach ((int index, List<CellLine> cellLines) in lines)
        {
            // wraps[n] is the number of VertPos restarts up to line n. Example: tops 0, 900, 0,
            // 500, 0 give 0, 0, 1, 1, 2, so the last entry is the cell's wrap count.
            int[] wraps = new int[cellLines.Count];
            for (int n = 1; n < cellLines.Count; n++)
            {
                wraps[n] = wraps[n - 1] + (cellLines[n].Seg.VertPos < cellLines[n - 1].Seg.VertPos ? 1 : 0);
            }
            breaks[index] = wraps;
        }
        int page = startPage;
        int used = top;
        int[] rowPage = new int[rowHeight.Length];
        for (int r = 0; r < rowHeight.Length; r++)
        {
            int span = table.Cells.Where(c => c.Row == r)
                .Select(c => breaks.TryGetValue(c.Index, out int[]? wraps) && wraps.Length > 0 ? wraps[^1] : 0)
                .DefaultIfEmpty(0).Max();
            bool held = nestedSplits.TryGetValue(r, out var nested);
            // A row with no wrapped lines is split by height if NestedSplits has an entry for it.
            // Otherwise it is split only if the table may break, the row holds no nested table, it
            // does not fit the space left and it is taller than a continued page's room.
            if (span == 0 && (held || table.PageBreak != "NONE" && !nestedRows.Contains(r)
                && used + rowHeight[r] > bodyHeight && rowHeight[r] > bodyHeight - restart))
            {
                int room = bodyHeight - restart;
                int rest;
                int rows;
                if (held)
                {
                    rows = nested.Rows;
                    // The nested first part moves to a new page when it does not fit and the page
                    // already holds more than the header height.
                    if (used + nested.Height > bodyHeight && used > headerHeight)
                    {
                        page++;
                        used = restart;
                    }
                    // The last part is at least the nested tail height, or what remains of the row
                    // after the space left on this page and rows-1 full pages of room.
                    rest = Math.Max(nested.LastHeight, rowHeight[r] - Math.Max(0, bodyHeight - used) - (rows - 1) * room);
                }
                else
                {
                    // Example: body 1000, restart 100, room 900, used 600 and a row of 2000 give
                    // rest 1600, then 700 with rows 2; the row takes pages p, p+1 and p+2, and
                    // used ends at 800.
                    rest = rowHeight[r] - Math.Max(0, bodyHeight - used);
                    rows = 1;
                    while (rest > room)
                    {
                        rest -= room;
                        rows++;
                    }
                }
                rowPage[r] = page;
                page += rows;
                used = restart + rest;
                splits[r] = (rows, rest);
                continue;
            }
            // For a wrapped row, need is the tallest line bottom before the first wrap across its
            // cells. Otherwise it is the row height, raised to the summed height of the rows a
            // merged cell starting here spans, so the whole merged block must fit.
            int need = span != 0
                ? table.Cells.Where(c => c.Row == r)
                    .Select(c => lines.TryGetValue(c.Index, out var cellLines)
                        ? cellLines.TakeWhile((_, n) => breaks[c.Index][n] == 0).Select(x => x.Seg.VertPos + x.Seg.VertSize).DefaultIfEmpty(0).Max()
                        : 0)
                    .DefaultIfEmpty(0).Max()
                : rowHeight[r];
            if (span == 0)
            {
                need = Math.Max(need, table.Cells.Where(c => c.Row == r && c.RowSpan > 1)
                    .Select(c => rowHeight.Skip(r).Take(c.RowSpan).Sum()).DefaultIfEmpty(0).Max());
            }
            // A row that does not fit moves on only when the page holds more than the header
            // height, so a row at a page's top stays where it is.
            if (used + need > bodyHeight && used > headerHeight)
            {
                page++;
                used = restart;
            }
            rowPage[r] = page;
            if (span == 0)
            {
                used += rowHeight[r];
            }
            else
            {
                // A wrapped row ends span pages later. Only lines from the cells whose wrap count
                // reaches span set the space used on that page.
                page += span;
                used = restart + table.Cells.Where(c => c.Row == r)
                    .Select(c => lines.TryGetValue(c.Index, out var cellLines)
                        ? cellLines.SkipWhile((_, n) => breaks[c.Index][n] < span).Select(x => x.Seg.VertPos + x.Seg.VertSize).DefaultIfEmpty(0).Max()
                        : 0)
                    .DefaultIfEmpty(0).Max();
            }
        }
        // Without assignPages only the splits come back and the cell lines are untouched.
        if (!assignPages)
        {
            return splits;
        }
        foreach (HwpxCell cell in table.Cells)
        {
            if (lines.TryGetValue(cell.Index, out var cellLines))
            {
                // The row index is clamped to the last row. Lines with no page get the row's page
                // plus their wrap count, and measured pages are kept; for example row page 4 and
                // two wraps give 6. Entries are replaced in the caller's lists.
                int firstPage = rowPage[Math.Min(cell.Row, rowPage.Length - 1)];
                for (int n = 0; n < cellLines.Count; n++)
                {
                    if (cellLines[n].Page <= 0)
                    {
                        cellLines[n] = cellLines[n] with { Page = firstPage + breaks[cell.Index][n] };
                    }
                }
            }
        }
        return splits;
    }

    /// <summary>
    /// Static switches with public setters; as statics, their values are shared by all callers and
    /// stay set between calls.
    /// </summary>
    public static bool InlineRow { get; set; }

    public static bool InlinePictureBesideTables { get; set; }

    public static bool NestedRepeatHeaderGrowsRow { get; set; }

    public static bool NestedTailByContent { get; set; }

    public static bool NestedRaisedKeepsOutMargin { get; set; }

    public static bool NestedSplitSlack { get; set; }

    public static int NestedSplitSlackSize { get; set; }

    public static bool NestedRestOutMargin { get; set; }

    public static bool NestedTailTakesRemainder { get; set; }

    public static bool NestedSplitRowOwnCells { get; set; }

    public static bool NestedCentreFragment { get; set; }

    public static bool FloatingParaMargins { get; set; }

    public static bool InlineVerticalAlign { get; set; }

    public static bool InlineDropBelowText { get; set; }

    public static int InlineBelowTextGap { get; set; }

    public static bool InlineBelowText85 { get; set; }

    public static bool NestedFromHoldingLine { get; set; }

    public static bool NestedRowsHoldDeep { get; set; }

    public static bool NestedPieceRoomAligns { get; set; }

    public static bool RoomAlignsCellEndsHere { get; set; }

    public static bool RoomAlignsFirstPiece { get; set; }

    public static bool RoomAlignsRowBoundary { get; set; }

    public static bool CutRowWrapsDeep { get; set; }

    public static bool WithinSavedFloatsOnly { get; set; }

    public static int CutRowWrapsDeepMin { get; set; }

    public static bool SplitRowFloatsInPiece { get; set; }

    public static bool NestedFloatsNoOverlap { get; set; }

    public static bool ContinuedNestedAlignsContentEnds { get; set; }

    public static bool NestedRowPagesOwnCells { get; set; }

    public static bool SquareFromParagraphTop { get; set; }

    public static bool LongestPathFirst { get; set; }

    public static bool NestedPushedOutMargin { get; set; }

    public static bool ContinuedRowHoldsFloats { get; set; }

    public static bool CaptionTablesInCaption { get; set; }

    public static bool SplitRowOverNotes { get; set; }

    public static bool WithinSavedTablesHere { get; set; }

    public static bool NotesBeforeCentring { get; set; }

    public static bool FixedFloatNextColumn { get; set; }

    /// <summary>
    /// When set, PagedLinesCore moves a line whose top restarts but whose measured page is
    /// unchanged down under the previous line.
    /// </summary>
    public static bool CellLinesRestack { get; set; }

    public static bool FirstPiecePicturesElsewhere { get; set; }

    public static bool StaleMergedHeight { get; set; }

    public static bool TallRowsHoldingTables { get; set; }

    public static bool CarriedPictureBefore { get; set; }

    public static bool NestedMergedRowsWin { get; set; }

    public static bool NarrowColumnsShare { get; set; }

    public static bool PageBeforeSpaceAfter { get; set; }

    public static bool UnderContinuedSibling { get; set; }

    public static bool WrapNeedsTwoRows { get; set; }

    public static bool ColumnSplitRows { get; set; }

    public static bool CellLinesRestackSame { get; set; }

    public static int StaleMergedMin { get; set; }

    public static double ContinuedRowHoldsFloatsMin { get; set; }

    public static bool FloatPageOpenerKeepsSpace { get; set; }

    public static bool PushedFloatKeepsSpace { get; set; }

    public static int SplitPieceShort { get; set; }

    public static bool ShiftNestedCells { get; set; }

    public static bool InlineObjectTopMargin { get; set; }
}
