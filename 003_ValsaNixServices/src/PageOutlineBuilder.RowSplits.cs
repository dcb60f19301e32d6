/*
 * Helpers on a table-split scope that answer layout questions for a table broken across pages:
 * where each cell's lines fall, the table's left edge on each page, whether a row's content fits,
 * how much height pushed floating pictures need, and whether a row should be closed on the current
 * page. They share scope state: lines keyed by cell index, first holding each row's first page,
 * rowTop keyed by (row, page) with (top, height), splitBottom, and several boolean switches that
 * gate individual rules. ShouldCloseRow combines most of the other checks into one decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    private sealed partial class TableSplitScope
    {
        /// <summary>
        /// Pairs the cell's starting row and span with the height TrackHeight computes for it in
        /// this table.
        /// </summary>
        internal (int Row, int RowSpan, int Height) TrackOf(HwpxCell c)
        {
            return (c.Row, c.RowSpan, TrackHeight(model, table, c));
        }

        internal IEnumerable<CellLine> LinesOf(HwpxCell c)
        {
            // A cell with no recorded lines yields an empty list instead of null, so callers can
            // enumerate it directly.
            return lines.GetValueOrDefault(c.Index) ?? new List<CellLine>();
        }

        internal IEnumerable<int> NestedPagesOf(HwpxCell c)
        {
            return NestedPages(model, audit, table, c);
        }

        /// <summary>
        /// The checks run in order: the column-split page first, then fixed floats moved into the
        /// next column on later pages, then the first-column shift for continued pieces. Example:
        /// left 500, columnLeft 100, nextColumnLeft 4000 gives 4400 on the split page; with only
        /// the first-column rule active and pg after first[0], it gives 400.
        /// </summary>
        internal double LeftOnPage(int pg)
        {
            if (pg == columnSplitPage && nextColumnLeft.HasValue)
            {
                return left - columnLeft + nextColumnLeft.Value;
            }
            if (FixedFloatNextColumn && !table.FlowWithText && nextColumnLeft.HasValue && pg > startPage)
            {
                return left - columnLeft + nextColumnLeft.Value;
            }
            if (!ContinuedPieceFirstColumn || pg <= first[0])
            {
                return left;
            }
            return left - columnLeft;
        }

        internal bool RowLinesAllOnPage(int r, int page)
        {
            // Only single-row cells that have lines count, so a row with no lines at all returns
            // false.
            var filled = table.Cells
                .Where(c => c.Row == r && c.RowSpan == 1)
                .Select(LinesOf)
                .Where(l => l.Any())
                .ToList();
            return filled.Count > 0 && filled.All(l => l.All(x => x.Page == page));
        }

        internal int PushedPictureHeight(HwpxCell c, int page, int top, bool squareOnly = false)
        {
            // The result is the height by which flow pictures anchored on this page overflow past
            // splitBottom, plus the cell margins, or 0 when everything fits.
            var scope = new CellPageScope();
            scope.page = page;
            scope.squareOnly = squareOnly;
            scope.here = LinesOf(c).Where(scope.OnPage).ToList();
            if (scope.here.Count == 0)
            {
                return 0;
            }
            if (scope.squareOnly && c.Pictures.Any(Lambdas.Instance.IsNonSquarePicture))
            {
                return 0;
            }
            if (scope.squareOnly && scope.here.Any(Lambdas.Instance.IsNonSquareLine))
            {
                return 0;
            }
            // On the row's first page offsets are measured from the cell top; on later pages they
            // are measured from the highest line on this page.
            scope.origin = scope.page == first[c.Row] ? 0 : scope.here.Min(Lambdas.Instance.LineTop);
            int innerWidth = c.Width - c.MarginLeft - c.MarginRight;
            // Fixed pictures reserve vertical bands, sorted by top, that flow pictures must avoid.
            var bands = c.Pictures
                .Where(Lambdas.Instance.IsFixedPicture)
                .SelectMany(scope.OccupiedBands)
                .OrderBy(Lambdas.Instance.BandTop)
                .ToList();
            int overflow = 0;
            foreach (var picture in c.Pictures
                .Where(scope.IsFlowPicture)
                .OrderBy(Lambdas.Instance.PictureOrder)
                .ThenBy(Lambdas.Instance.PictureTieOrder))
            {
                var anchor = new PictureScope();
                anchor.q = picture;
                int height = picture.Height + picture.MarginTop + picture.MarginBottom;
                // Once one picture overflows, every later picture adds its full height without
                // being placed.
                if (overflow > 0)
                {
                    overflow += height;
                }
                else
                {
                    var anchored = scope.here.Where(anchor.AnchorsLine).ToList();
                    // A picture whose anchor line is not on this page is skipped.
                    if (anchored.Count != 0)
                    {
                        int anchorTop = anchored.Min(Lambdas.Instance.AnchorLineTop);
                        int footprint = Math.Max(0, picture.VertOffset) + picture.MarginTop + picture.Height + picture.MarginBottom;
                        // When the anchor top is within 20 of the picture's footprint, the anchor
                        // is moved up by that footprint, clamped at 0.
                        if (PushedAnchorFloatsStay && Math.Abs(anchorTop - footprint) <= 20)
                        {
                            anchorTop = Math.Max(0, anchorTop - footprint);
                        }
                        int offset = Math.Max(0, anchorTop - scope.origin + picture.VertOffset);
                        foreach (var band in bands.OrderBy(Lambdas.Instance.BandOrder).ToList())
                        {
                            // A band pushes the picture below it only if they overlap vertically
                            // and their widths together exceed the cell's inner width. This is a
                            // single pass over the bands.
                            if (offset < band.Item2 && offset + height > band.Item1 && band.Item3 + picture.Width > innerWidth)
                            {
                                offset = band.Item2;
                            }
                        }
                        // Example: top 1000, MarginTop 100, offset 200, height 500 reaches 1800;
                        // with splitBottom 1700 the picture overflows by 500.
                        if (top + c.MarginTop + offset + height > splitBottom)
                        {
                            overflow = height;
                        }
                        else
                        {
                            // A placed picture becomes a band that later pictures must avoid.
                            bands.Add((offset, offset + height, picture.Width));
                        }
                    }
                }
            }
            if (overflow != 0)
            {
                return overflow + c.MarginTop + c.MarginBottom;
            }
            return 0;
        }

        internal bool RowEndingCellsFit(int r, int page, int y, int bottom)
        {
            // Only cells ending on row r are checked; a cell with no lines on this page passes.
            return table.Cells
                .Where(c => c.Row + c.RowSpan - 1 == r)
                .All(c =>
                {
                    var here = LinesOf(c).Where(l => l.Page == page).ToList();
                    if (here.Count == 0)
                    {
                        return true;
                    }
                    // The cell top is the lowest of the tops recorded on this page for its earlier
                    // rows and y. Rows without a record count as int.MaxValue. For a single-row
                    // cell the range is empty, so y is used.
                    int cellTop = Enumerable.Range(c.Row, r - c.Row)
                        .Select(p => rowTop.TryGetValue((p, page), out var placed) ? placed.Item1 : int.MaxValue)
                        .Append(y)
                        .Min();
                    // Example: lines spanning 0 to 900 with margins of 100 each need 1100, which
                    // must be no more than bottom minus cellTop.
                    return here.Max(l => l.Seg.VertPos + l.Seg.VertSize) - here.Min(l => l.Seg.VertPos)
                        + c.MarginTop + c.MarginBottom <= bottom - cellTop;
                });
        }

        internal bool LineHoldsInlineTable(HwpxCell c, CellLine l)
        {
            // Matches a treat-as-character table nested in this cell whose anchor paragraph ends
            // l's key and whose control position falls on l's source line.
            return model.Tables.Any(t =>
            {
                if (t.ParentTable != table.Index || t.ParentCell != c.Index || !t.TreatAsChar)
                {
                    return false;
                }
                if (!l.ParagraphKey.EndsWith($"/p{t.AnchorParagraph}"))
                {
                    return false;
                }
                var paragraph = model.Paragraphs.FirstOrDefault(q =>
                    q.TableIndex == table.Index && q.CellIndex == c.Index && q.Index == t.AnchorParagraph);
                if (paragraph is null || paragraph.Lines is not { Count: > 0 })
                {
                    return false;
                }
                return LineHolding(paragraph, t.ControlPosition) == l.SourceLine;
            });
        }

        internal bool SpanStartsAfterPage(HwpxCell c, int page0)
        {
            // Returns true unless the switch is on, c spans several rows, and some later row it
            // covers, clipped to the table's row count, starts on or before page0. Example: Row 2,
            // RowSpan 3 checks rows 3 and 4.
            return !SplitPieceSkipsSpansGoingOn
                || c.RowSpan <= 1
                || !Enumerable.Range(c.Row + 1, Math.Max(0, Math.Min(rows, c.Row + c.RowSpan) - c.Row - 1))
                    .Any(rr => first[rr] <= page0);
        }

        internal int MaxRowCellHeight(int r)
        {
            // Uses declared heights of single-row cells only; 0 when the row has none.
            return table.Cells
                .Where(c => c.Row == r && c.RowSpan == 1)
                .Select(c => c.Height)
                .DefaultIfEmpty(0)
                .Max();
        }

        internal bool RowSpansPages(int r)
        {
            // True when any single-row cell of r has lines on more than one distinct page.
            return table.Cells
                .Where(c => c.Row == r && c.RowSpan == 1)
                .Select(c => LinesOf(c).Select(l => l.Page).Distinct().Count())
                .DefaultIfEmpty(0)
                .Max() > 1;
        }

        internal int PlacedRowHeight(int p)
        {
            // Sums the heights recorded for row p on every page; falls back to declared heights
            // when nothing positive is recorded.
            int placed = rowTop.Where(kv => kv.Key.Item1 == p).Sum(kv => kv.Value.Item2);
            if (placed <= 0)
            {
                return MaxRowCellHeight(p);
            }
            return placed;
        }

        internal int RowHeight(int r)
        {
            var rowScope = new RowScope();
            rowScope.outer = this;
            rowScope.r = r;
            // A row that spans pages may need its saved split-cell heights, which can exceed the
            // declared maximum.
            if (SplitSpanSaved && RowSpansPages(rowScope.r))
            {
                return table.Cells
                    .Where(rowScope.IsSplitCell)
                    .Select(rowScope.SavedCellHeight)
                    .Append(MaxRowCellHeight(rowScope.r))
                    .Max();
            }
            return MaxRowCellHeight(rowScope.r);
        }

        internal bool RowHeightCoversLines(int r)
        {
            var cells = table.Cells.Where(c => c.Row == r && c.RowSpan == 1).ToList();
            int height = RowHeight(r);
            // Per cell, adds the line extent on each page plus its margins and takes the largest.
            // Example: 0..800 on one page and 0..300 on the next needs 1100 plus margins.
            int needed = cells
                .Select(c => LinesOf(c)
                    .GroupBy(l => l.Page)
                    .Sum(g => g.Max(l => l.Seg.VertPos + l.Seg.VertSize) - g.Min(l => l.Seg.VertPos))
                    + c.MarginTop + c.MarginBottom)
                .DefaultIfEmpty(0)
                .Max();
            return height >= needed;
        }

        internal bool RemainingExceedsSpace(int r, int page, int y)
        {
            if (!SplitRowFillByRemaining)
            {
                return false;
            }
            // Height already used by row r on earlier pages is subtracted before comparing with
            // the space left below y.
            int used = rowTop.Where(kv => kv.Key.Item1 == r && kv.Key.Item2 < page).Sum(kv => kv.Value.Item2);
            return RowHeight(r) - used >= splitBottom - y;
        }

        internal bool NestedCellTableContinues(int r, int page)
        {
            // Looks for a nested table in a single-row cell that flows with text, is not over
            // text, and breaks by cell, with content both on this page and a later page.
            return table.Cells
                .Where(c => c.Row == r && c.RowSpan == 1)
                .Any(holder => CellTables(model, table.Index, holder.Index)
                    .Where(t => t.ParentTable == table.Index
                        && t.ParentCell == holder.Index
                        && t.FlowWithText
                        && !t.OverText
                        && t.PageBreak == "CELL")
                    .Any(inner =>
                    {
                        IEnumerable<int> linePages = inner.Cells
                            .SelectMany(c => PagedLines(model, audit, inner, c, first[r]))
                            .Select(l => l.Item2);
                        // Pages of deeper nested tables are counted only when
                        // NestedRowContinuesDeep is set.
                        IEnumerable<int> deepPages = NestedRowContinuesDeep
                            ? inner.Cells.SelectMany(c => NestedPages(model, audit, inner, c))
                            : Array.Empty<int>();
                        var pages = linePages.Concat(deepPages).ToList();
                        return pages.Contains(page) && pages.Any(pg => pg > page);
                    }));
        }

        internal bool ShouldCloseRow(int r, int page, int y)
        {
            if (SplitRowFill <= 0)
            {
                return false;
            }
            if (!SplitRowFillNatural || NestedCellTableContinues(r, page))
            {
                return true;
            }
            // A row covered by exactly one cell closes unless the overfull exception applies. That
            // exception requires the lines to outgrow the row height while still fitting the
            // remaining space, and also either the always-switch or a later page where row r has
            // no pictures or nested tables.
            bool singleCell = table.Cells.Count(c => c.Row <= r && c.Row + c.RowSpan > r) == 1;
            if (singleCell
                && !(OverfullSingleCellCloses
                    && !RowHeightCoversLines(r)
                    && !RemainingExceedsSpace(r, page, y)
                    && (OverfullSingleCellClosesAlways
                        || page > first[0]
                            && table.Cells
                                .Where(c => c.Row == r)
                                .All(c => c.Pictures.Count == 0
                                    && !model.Tables.Any(t => t.ParentTable == table.Index && t.ParentCell == c.Index)))))
            {
                return true;
            }
            if (!SplitRowFillBySlack)
            {
                // Without slack mode, a cell blocks closing only if it has lines on both this page
                // and the next and the break does not split a paragraph leaving at least two of
                // its lines on each side.
                return table.Cells
                    .Where(c => c.Row == r && c.RowSpan == 1)
                    .All(c =>
                    {
                        var cellLines = LinesOf(c).ToList();
                        var here = cellLines.Where(l => l.Page == page).ToList();
                        var next = cellLines.Where(l => l.Page == page + 1).ToList();
                        if (here.Count == 0 || next.Count == 0)
                        {
                            return true;
                        }
                        var lastHere = here.MaxBy(l => l.Seg.VertPos);
                        return !lastHere.EndsParagraph.GetValueOrDefault()
                            && here.Count(l => l.ParagraphKey == lastHere.ParagraphKey) >= 2
                            && next.Count(l => l.ParagraphKey == lastHere.ParagraphKey) >= 2;
                    });
            }
            return RowHeightCoversLines(r) || RemainingExceedsSpace(r, page, y);
        }
    }
}
