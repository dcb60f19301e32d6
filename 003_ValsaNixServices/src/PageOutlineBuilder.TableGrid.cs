/*
 * Works out table grid geometry for the page outline: column boundary arrays, each cell's x
 * position and width, cell heights from their laid-out content, and track sizes from per-cell
 * extents. BoundariesCore tries several boundary strategies in turn and caches each table's answer
 * in BoundaryCache. CellX and CellWidth use the array returned by Boundaries when it is not null,
 * and otherwise fall back to per-column widths and row sums. The static switches are shared by
 * every call, so flipping one changes the results of all later calls that read it.
 */
using ValsaNix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 페이지 외곽선 트리를 짓는다.
/// </summary>
public static partial class PageOutlineBuilder
{
    private sealed partial class ParagraphIndex
    {
        public int Count;
        public int TableCount;
    }

    /// <summary>
    /// When set, BoundariesCore may pass a row-walk result that misses the table width by more than
    /// 300 to NarrowRestEdges.
    /// </summary>
    public static bool NarrowColumnTakesRest { get; set; }
    /// <summary>표 높이 하한을 1행짜리 표에만 적용.</summary>
    public static bool TableHeightFloorOneRow { get; set; }
    /// <summary>
    /// Unlike the one-row switch below, this lets HeightFloor pad tables of any row count.
    /// </summary>
    public static bool TableHeightFloor { get; set; }
    /// <summary>
    /// When set, TrackHeight takes Sp(table) off a merged cell's height once for each internal row
    /// boundary it crosses.
    /// </summary>
    public static bool SpanHeightLessSpacing { get; set; }

    /// <summary>
    /// Longest accumulated width to each boundary, visiting cells in column order. Example: cells
    /// A(col 0, width 100), B(col 1, width 50) and C(col 0, span 2, width 120) give [0,100,150],
    /// because B's path 100+50 beats C's 120. Cells at or past Cols are ignored, spans are clipped
    /// to Cols, and spans below 1 count as 1.
    /// </summary>
    private static int[] LongestEdges(HwpxTable t, Func<HwpxCell, int> width)
    {
        var bounds = new int[t.Cols + 1];
        foreach (var cell in t.Cells.Where(c => c.Col < t.Cols).OrderBy(c => c.Col))
        {
            // Carries the running maximum forward so this cell starts from the furthest boundary
            // reached so far.
            for (int i = 1; i <= cell.Col; i++)
                bounds[i] = Math.Max(bounds[i], bounds[i - 1]);
            int end = Math.Min(t.Cols, cell.Col + Math.Max(1, cell.ColSpan));
            bounds[end] = Math.Max(bounds[end], bounds[cell.Col] + width(cell));
        }
        for (int i = 1; i < bounds.Length; i++) bounds[i] = Math.Max(bounds[i], bounds[i - 1]);
        return bounds;
    }

    /// <summary>각 행이 자기 셀 폭으로 열 경계를 그린다.</summary>
    private static int[] ColumnEdgesByCells(HwpxTable t, Func<HwpxCell, int> width = null)
    {
        var edges = new int[t.Cols + 1];
        for (int r = 0; r < t.Rows; r++)
        {
            int cx = 0;
            foreach (var cell in t.Cells
                .Where(c => c.Row <= r && r < c.Row + Math.Max(1, c.RowSpan))
                .OrderBy(c => c.Col))
            {
                if (cell.Col >= t.Cols) continue;
                edges[cell.Col] = Math.Max(edges[cell.Col], cx);
                cx += width != null ? width(cell) : cell.Width;
                int end = Math.Min(t.Cols, cell.Col + Math.Max(1, cell.ColSpan));
                edges[end] = Math.Max(edges[end], cx);
            }
        }
        // Makes the boundaries nondecreasing, so a boundary that no row touched inherits the one
        // before it.
        for (int i = 1; i < edges.Length; i++) edges[i] = Math.Max(edges[i], edges[i - 1]);
        return edges;
    }

    /// <summary>표의 열 경계(셀 간격 포함). 표마다 한 번 계산해 둔다.</summary>
    private static int[] BoundariesCore(HwpxTable t)
    {
        if (!SharedColumnEdges) return null;
        // The one-element array means the cache entry itself is never null, so a null result is
        // also remembered and returned here.
        if (BoundaryCache.TryGetValue(t, out var cached)) return cached[0];

        if (NarrowColumnsShare && (!LongestPathColumnEdges || LongestPathEdges(t) == null))
        {
            var shared = NarrowShareEdges(t);
            if (shared != null)
            {
                BoundaryCache.AddOrUpdate(t, new[] { shared });
                return shared;
            }
        }

        var edges = new int[t.Cols + 1];
        int sp = Sp(t);
        for (int r = 0; r < t.Rows && edges != null; r++)
        {
            int x = sp;
            foreach (var cell in t.Cells
                .Where(c => c.Row <= r && r < c.Row + Math.Max(1, c.RowSpan))
                .OrderBy(c => c.Col))
            {
                // A cell placed past the declared column count makes the row walk unusable, so the
                // result becomes null.
                if (cell.Col >= t.Cols)
                {
                    edges = null;
                    break;
                }
                edges[cell.Col] = Math.Max(edges[cell.Col], x);
                x += cell.Width + sp;
                int end = Math.Min(t.Cols, cell.Col + Math.Max(1, cell.ColSpan));
                edges[end] = Math.Max(edges[end], x);
            }
        }

        if (edges != null)
        {
            for (int i = 1; i < edges.Length; i++) edges[i] = Math.Max(edges[i], edges[i - 1]);
            int[] rest = null;
            // The tolerance is 300 units either way. NarrowRestEdges only acts when the edges fall
            // short, not when they overshoot.
            if (Math.Abs(edges[^1] - t.Width) > 300 && NarrowColumnTakesRest)
                rest = NarrowRestEdges(t, edges);
            if (rest != null)
                edges = rest;
            else if (Math.Abs(edges[^1] - t.Width) > 300)
                edges = LongestPathColumnEdges ? LongestPathEdges(t) : null;
            else if (LongestPathFirst && LongestPathColumnEdges && t.Cells.Count > 1)
            {
                // The longest path replaces the row walk only when it differs from it and the rows
                // do not all sum to the same width.
                var longest = LongestPathEdges(t);
                if (longest != null && !longest.SequenceEqual(edges)
                    && Enumerable.Range(0, t.Rows)
                        .Select(row => t.Cells
                            .Where(c => c.Row <= row && row < c.Row + Math.Max(1, c.RowSpan))
                            .Sum(c => c.Width))
                        .Distinct().Count() > 1)
                    edges = longest;
            }
        }
        BoundaryCache.AddOrUpdate(t, new[] { edges });
        return edges;
    }

    /// <summary>여백보다 좁은 단일 열이 하나뿐이면 표 폭의 모자란 만큼을 그 열에 준다.</summary>
    private static int[] NarrowRestEdges(HwpxTable t, int[] edges)
    {
        int rest = t.Width - edges[^1];
        if (rest <= 300 || Sp(t) > 0) return null;
        var narrow = Enumerable.Range(0, t.Cols).Where(col =>
        {
            var cells = t.Cells.Where(x => x.Col == col && Math.Max(1, x.ColSpan) == 1).ToList();
            return cells.Count > 0
                && cells.All(x => x.Width < x.MarginLeft + x.MarginRight)
                && edges[col + 1] - edges[col] < cells.Max(x => x.MarginLeft + x.MarginRight);
        }).ToList();
        if (narrow.Count != 1) return null;
        return edges.Select((e, j) => j > narrow[0] ? e + rest : e).ToArray();
    }

    /// <summary>여백보다 좁은 열들이 표 폭의 나머지를 똑같이 나눠 갖는다.</summary>
    private static int[] NarrowShareEdges(HwpxTable t)
    {
        if (t.Cols < 3 || t.Width <= 0 || Sp(t) > 0) return null;
        var width = new int[t.Cols];
        for (int col = 0; col < t.Cols; col++)
        {
            var widths = t.Cells.Where(x => x.Col == col && x.ColSpan == 1).Select(x => x.Width).ToList();
            if (widths.Count == 0) return null;
            width[col] = widths.Max();
        }
        int margins = t.Cells.Select(x => x.MarginLeft + x.MarginRight).DefaultIfEmpty(0).Max();
        var narrow = Enumerable.Range(0, t.Cols).Where(c => width[c] < margins).ToList();
        int total = width.Sum();
        // At least one narrow column is needed when the columns fall short of the table width, and
        // two when they overshoot. This guarantees shared is never empty before the division
        // below.
        if (narrow.Count < (total < t.Width ? 1 : 2) || Math.Abs(total - t.Width) <= 300) return null;

        int share = 0;
        var shared = new HashSet<int>(narrow);
        // Repeats until no fixed column is narrower than the current share. Example: widths
        // [2000,100,100,3000], margins 400 and table width 6000 give share (6000-5000)/2 = 500, so
        // the edges are [0,2000,2500,3000,6000].
        for (int pass = 0; pass < t.Cols; pass++)
        {
            int fixedWidth = Enumerable.Range(0, t.Cols).Where(c => !shared.Contains(c)).Sum(c => width[c]);
            share = (t.Width - fixedWidth) / shared.Count;
            var more = Enumerable.Range(0, t.Cols).Where(c => !shared.Contains(c) && width[c] < share).ToList();
            if (more.Count == 0) break;
            shared.UnionWith(more);
        }
        // If the equal share is still below the margins, the split is rejected. The
        // integer-division remainder is dropped from the last edge.
        if (share < margins) return null;

        var edges = new int[t.Cols + 1];
        for (int i = 0; i < t.Cols; i++)
            edges[i + 1] = edges[i] + (shared.Contains(i) ? share : width[i]);
        return edges;
    }

    /// <summary>각 경계까지의 가장 긴 셀 경로. 표 폭과 맞지 않으면 null.</summary>
    private static int[] LongestPathEdges(HwpxTable t)
    {
        int sp = Sp(t);
        var edges = new int[t.Cols + 1];
        edges[0] = sp;
        for (int j = 1; j <= t.Cols; j++)
        {
            edges[j] = edges[j - 1];
            foreach (var cell in t.Cells.Where(c => c.Col < t.Cols
                && Math.Min(t.Cols, c.Col + Math.Max(1, c.ColSpan)) == j))
                edges[j] = Math.Max(edges[j], edges[cell.Col] + cell.Width + sp);
        }
        return Math.Abs(edges[^1] - t.Width) > 300 ? null : edges;
    }

    /// <summary>
    /// Without shared boundaries, the column-width sum is used whenever the cell's row does not
    /// cover exactly Cols spans or misses the table width by more than max(300, 3%). For a width of
    /// 50000 that tolerance is 1500.
    /// </summary>
    private static int CellX(HwpxTable table, HwpxCell cell, int[] colWidth)
    {
        var edges = Boundaries(table);
        if (edges != null) return edges[Math.Min(cell.Col, table.Cols)];

        int byColumns = colWidth.Take(cell.Col).Sum() + Sp(table) * (cell.Col + 1);
        var rowCells = table.Cells
            .Where(c => c.Row <= cell.Row && cell.Row < c.Row + Math.Max(1, c.RowSpan)).ToList();
        int spans = rowCells.Sum(c => Math.Max(1, c.ColSpan));
        int rowWidth = rowCells.Sum(c => c.Width);
        if (spans != table.Cols || Math.Abs(rowWidth - table.Width) > Math.Max(300, table.Width * 3 / 100))
            return byColumns;

        var above = rowCells.Where(c => c.Row < cell.Row).ToList();
        var same = rowCells.Where(c => c.Row == cell.Row).ToList();
        // A row that is off by more than 300, where cells merged from above all lie left of the
        // row's own cells, also falls back to column widths.
        if (Math.Abs(rowWidth - table.Width) > 300 && above.Count > 0 && same.Count > 0
            && above.Max(c => c.Col) < same.Min(c => c.Col))
            return byColumns;

        int x = 0;
        // At each column, a cell covering this row that starts there adds its own width and jumps
        // its span. Otherwise the column's width is used, or 0 past the array.
        for (int col = 0; col < cell.Col;)
        {
            var at = table.Cells.FirstOrDefault(c => c.Col == col
                && c.Row <= cell.Row && cell.Row < c.Row + Math.Max(1, c.RowSpan));
            if (at is null || at.ColSpan < 1)
            {
                x += col < colWidth.Length ? colWidth[col] : 0;
                col++;
            }
            else
            {
                x += at.Width;
                col += at.ColSpan;
            }
        }
        return x + Sp(table) * (cell.Col + 1);
    }

    /// <summary>
    /// With boundaries, the width is the span's end edge minus its start edge, less one Sp(table).
    /// Without them, a multi-span cell keeps its own width only if its row fits under the same
    /// rules as CellX. Otherwise it sums its columns' widths.
    /// </summary>
    private static int CellWidth(HwpxTable table, HwpxCell cell, int[] colWidth)
    {
        var edges = Boundaries(table);
        if (edges != null)
            return edges[Math.Min(cell.Col + Math.Max(1, cell.ColSpan), table.Cols)]
                - edges[Math.Min(cell.Col, table.Cols)] - Sp(table);
        if (cell.ColSpan <= 1) return cell.Width;

        var rowCells = table.Cells
            .Where(c => c.Row <= cell.Row && cell.Row < c.Row + Math.Max(1, c.RowSpan)).ToList();
        bool rowFits = rowCells.Sum(c => Math.Max(1, c.ColSpan)) == table.Cols
            && Math.Abs(rowCells.Sum(c => c.Width) - table.Width) <= Math.Max(300, table.Width * 3 / 100);
        return rowFits ? cell.Width : colWidth.Skip(cell.Col).Take(Math.Max(1, cell.ColSpan)).Sum();
    }

    /// <summary>
    /// Rows past the array add nothing, and a span below 1 counts as 1.
    /// </summary>
    private static int SpanHeight(int[] rowHeight, HwpxCell cell) =>
        Enumerable.Range(cell.Row, Math.Max(1, cell.RowSpan))
            .Where(r => r < rowHeight.Length)
            .Sum(r => rowHeight[r]);

    /// <summary>
    /// Example: RowSpan 3 and Sp 100 subtract 200.
    /// </summary>
    private static int TrackHeight(HwpxLayoutModel model, HwpxTable table, HwpxCell cell) =>
        EffectiveHeight(model, table, cell)
            - (SpanHeightLessSpacing && cell.RowSpan > 1 ? Sp(table) * (cell.RowSpan - 1) : 0);

    /// <summary>
    /// The checks run in order, and the first one that applies returns. A size-protected table uses
    /// the stored height. Otherwise bottom is the lower of the last text line's end and
    /// ObjectBottom.
    /// </summary>
    private static int EffectiveHeight(HwpxLayoutModel model, HwpxTable table, HwpxCell cell)
    {
        if (table.SizeProtected && cell.Height > 0) return cell.Height;

        var last = CellParagraphs(model, table.Index, cell.Index)
            .SelectMany(i => model.Paragraphs[i].Lines)
            .LastOrDefault();
        int bottom = Math.Max(last == null ? 0 : last.VertPos + last.VertSize, cell.ObjectBottom);

        if (LineGridCells && last != null)
        {
            int lastPara = CellParagraphs(model, table.Index, cell.Index).LastOrDefault();
            if (model.SnapToGrid.Contains(model.Paragraphs[lastPara].ParaShapeId))
            {
                var page = model.Pages.FirstOrDefault(pg => pg.Section == table.Section);
                if (page != null && page.LineGrid > 0)
                {
                    int grid = page.LineGrid;
                    // Rounds the last line up to whole grid steps. Example: VertPos 1000, VertSize
                    // 1300 and grid 1000 give bottom 3000.
                    bottom = Math.Max(bottom, last.VertPos + (last.VertSize + grid - 1) / grid * grid);
                }
            }
        }

        // For 2 to 4 row merges, the measured content is trusted when it is under half the stored
        // height. Example: a stored height of 10000 and content of 4000 return 4000. The content
        // includes nested non-inline tables with their outer margins.
        if (StaleMergedHeight && cell.RowSpan > 1 && cell.RowSpan <= 4 && cell.Height > StaleMergedMin
            && building is { } snapshot)
        {
            int nested = CellTables(snapshot.Item1, table.Index, cell.Index)
                .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index && !t.TreatAsChar)
                .Select(t => t.OutMarginTop + t.Height + t.OutMarginBottom)
                .DefaultIfEmpty(0)
                .Sum();
            int content = cell.MarginTop + cell.MarginBottom + bottom + nested + (last?.Spacing ?? 0);
            if (content * 2 < cell.Height) return content;
        }

        // && binds tighter than ||, so the nested switch only applies when the table has a parent.
        if ((MissingFontMergedHeight || MissingFontMergedNested && table.ParentTable.HasValue)
            && cell.RowSpan > 1 && bottom > 0
            && cell.Height > cell.MarginTop + cell.MarginBottom + bottom)
        {
            // This is the tallest single-row cell starting in each spanned row, or -1 when a row
            // has none. Any -1 rejects the branch.
            var rowHeights = Enumerable.Range(cell.Row, cell.RowSpan)
                .Select(r => table.Cells
                    .Where(c => c.Row == r && c.RowSpan == 1)
                    .Select(c => c.Height)
                    .DefaultIfEmpty(-1)
                    .Max())
                .ToList();
            // The nested-only path also needs the cell to be at least 10% taller than the rows,
            // compared in long. Example: rows 1000 and 1200 with a height of 2500 pass, since
            // 25000 is at least 24200. A hangul face that MachineFonts reports unavailable is also
            // required.
            if (rowHeights.All(h => h > 0) && cell.Height > rowHeights.Sum()
                && (MissingFontMergedHeight || cell.Height * 10L >= rowHeights.Sum() * 11L)
                && CellParagraphs(model, table.Index, cell.Index)
                    .SelectMany(i => model.Paragraphs[i].CharShapeIds)
                    .Distinct()
                    .Any(id => model.CharShapes.TryGetValue(id, out var shape)
                        && shape.Langs.TryGetValue("hangul", out var lang)
                        && !string.IsNullOrEmpty(lang.Face)
                        && !MachineFonts.Available(lang.Face, lang.HancomFont)))
                return Math.Max(cell.MarginTop + cell.MarginBottom + bottom, rowHeights.Sum());
        }

        return bottom != 0
            ? Math.Max(cell.Height, cell.MarginTop + cell.MarginBottom + bottom)
            : cell.Height;
    }

    /// <summary>
    /// Mutates and returns the same array. Example: rows [1000,1000] in an inline table of height
    /// 2500 become [1000,1500].
    /// </summary>
    private static int[] HeightFloor(HwpxTable table, int[] rows)
    {
        if (TableHeightFloor || (TableHeightFloorOneRow && rows.Length == 1))
            if (table.TreatAsChar && rows.Length > 0 && table.Height > rows.Sum())
            {
                rows[^1] += table.Height - rows.Sum();
            }
        return rows;
    }

    /// <summary>
    /// Spreads (start, span, extent) demands over count tracks, with at least one track.
    /// </summary>
    internal static int[] Sizes(int count, IEnumerable<(int Start, int Span, int Extent)> cells,
        int total, bool grow = false)
    {
        var size = new int[Math.Max(count, 1)];
        var list = cells.ToList();
        // When growing with a multi-span item and every track covered, tracks come from a
        // longest-path pass and total is not used. Example: count 2 with (0,1,300), (0,2,1000) and
        // (1,1,400) gives [300,700].
        if (grow && list.Any(c => c.Span > 1) && Enumerable.Range(0, size.Length)
            .All(r => list.Any(c => c.Start <= r && r < c.Start + c.Span)))
        {
            {
                var boundaries = new int[size.Length + 1];
                for (int end = 1; end <= size.Length; end++)
                {
                    boundaries[end] = boundaries[end - 1];
                    foreach (var c in list
                        .Where(c => c.Start >= 0 && c.Start < end
                            && Math.Min(size.Length, c.Start + Math.Max(1, c.Span)) == end))
                        boundaries[end] = Math.Max(boundaries[end],
                            boundaries[c.Start] + Math.Max(0, c.Extent));
                }
                return Enumerable.Range(0, size.Length)
                    .Select(r => boundaries[r + 1] - boundaries[r]).ToArray();
            }
        }
        var singles = list.Where(c => c.Span == 1 && c.Start < size.Length);
        foreach (var c in singles)
            size[c.Start] = Math.Max(size[c.Start], c.Extent);
        // Items are handled in list order, so a later span sees earlier fills. Its still-empty
        // tracks split what remains of its extent, rounded down.
        foreach ((int Start, int Span, int Extent) c in list.Where(c => c.Span > 1))
        {
            int start = c.Start, span = c.Span, extent = c.Extent;
            var free = Enumerable.Range(start, Math.Min(span, size.Length - start))
                .Where(i => size[i] == 0).ToList();
            int known = Enumerable.Range(start, Math.Min(span, size.Length - start))
                .Sum(i => size[i]);
            foreach (int i in free) size[i] = Math.Max(0, (extent - known) / free.Count);
        }
        int zero = size.Count(v => v == 0);
        if (zero > 0)
        {
            // Example: count 3, total 900 and items (0,1,200) and (0,2,500) give [200,300,0], then
            // fill 400, so the result is [200,300,400].
            int fill = Math.Max(0, total - size.Sum()) / zero;
            for (int i = 0; i < size.Length; i++)
                if (size[i] == 0) size[i] = fill;
        }

        // 여러 칸에 걸친 항목의 요구 크기가 칸 합보다 크면 모자란 만큼을 마지막 칸에 더한다.
        if (grow)
            foreach ((int Start, int Span, int Extent) c in list.Where(c => c.Span > 1 && c.Start < size.Length))
            {
                int end = Math.Min(c.Start + c.Span, size.Length) - 1;
                int covered = Enumerable.Range(c.Start, end - c.Start + 1).Sum(i => size[i]);
                if (c.Extent > covered) size[end] += c.Extent - covered;
            }
        return size;
    }

    /// <summary>
    /// Joins the labels that apply with a space. The result is null when neither applies.
    /// </summary>
    private static string Flags(LayoutAuditParagraph a)
    {
        var f = new[] { a.ShortLastLine ? "짧은 끝줄" : null, a.TailOnNextPage ? "끝줄 다음 쪽" : null }
            .Where(f => f != null).ToList();
        return f.Count > 0 ? string.Join(" ", f) : null;
    }

    /// <summary>
    /// 7200 units per inch and 25.4 mm per inch, rounded to two decimals. For example, 1000 gives
    /// 3.53.
    /// </summary>
    private static double Mm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 2);

    /// <summary>
    /// Pre-order, depth first: each cell comes before all of its nested cells.
    /// </summary>
    internal static IEnumerable<OutlineCell> FlattenCells(IEnumerable<OutlineCell> cells) =>
        cells.SelectMany(c => FlattenCells(c.NestedCells).Prepend(c));
}
