/*
 * Supplies the tests and the placement step used when one piece of a table cell is laid out on a
 * single page. CellPieceScope compares nested tables anchored in the cell, and the cell's own
 * lines, against its current page: whether they appear there, started earlier, or carry on to
 * later pages. CellPlacementScope holds the state of one placement (spanned rows, cell height,
 * opening lines, offsets, tail tables) and uses it to choose the pictures and nested tables that
 * go with the lines placed here. Its PlaceLine turns each CellLine into an OutlineLine. Predicate
 * delegates are cached in scope fields with ??=, so each scope builds each delegate only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNix.Models;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    private sealed partial class CellPieceScope
    {
        /// <summary>
        /// A table belongs here only if its parent table and parent cell are this cell; when
        /// WithinSavedFloatsOnly is set, inline (TreatAsChar) tables are rejected and only floating
        /// ones go on to the page test.
        /// </summary>
        internal bool IsNestedTableHere(HwpxTable t)
        {
            // The helper object carries the table and this piece, so PagedLinesOf can read both
            // while it walks each cell.
            NestedTableLines tableScope = new NestedTableLines();
            tableScope.piece = this;
            tableScope.t = t;
            if (tableScope.t.ParentTable == cellScope.outer.table.Index && tableScope.t.ParentCell == cellScope.cell.Index)
            {
                if (!WithinSavedFloatsOnly || !tableScope.t.TreatAsChar)
                {
                    if (WithinSavedTablesHere && !tableScope.t.TreatAsChar)
                    {
                        // A floating nested table counts here only when at least one of its cell
                        // lines was paged onto this page; the delegate is cached in isOnPage so it is
                        // built once per scope.
                        return tableScope.t.Cells.SelectMany(tableScope.PagedLinesOf).Any(isOnPage ??= IsOnPage);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The second tuple element is the page a nested line was paged onto; only that element is
        /// compared.
        /// </summary>
        internal bool IsOnPage((HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int)) l)
        {
            return l.Item2 == page;
        }

        internal bool HasRowTopOnPage(int r)
        {
            // rowTop is keyed by (row, page), so this asks whether the row has a top position
            // recorded on the current page.
            return cellScope.outer.rowTop.ContainsKey((r, page));
        }

        /// <summary>
        /// True only when the floating nested table touches this page and also reaches a later one.
        /// For example, with pages {3, 4} it is true on page 3 and false on page 4.
        /// </summary>
        internal bool NestedTableRunsPastPage(HwpxTable t)
        {
            NestedTablePages tableScope = new NestedTablePages();
            tableScope.piece = this;
            tableScope.t = t;
            if (tableScope.t.ParentTable == cellScope.outer.table.Index && tableScope.t.ParentCell == cellScope.cell.Index && !tableScope.t.TreatAsChar)
            {
                // Pages come from two sources, the paged lines of every cell and the pages from
                // NestedPagesOf, joined into one list before the check.
                List<int> pages = tableScope.t.Cells.SelectMany(tableScope.PagedLinesOf).Select(PageSelectors.pageOfNestedLine ??= PageSelectors.Instance.PageOfNestedLine)
                    .Concat(tableScope.t.Cells.SelectMany(tableScope.NestedPagesOf)).ToList();
                if (pages != null && pages.Contains(page))
                {
                    return pages.Any(isLaterPage ??= IsLaterPage);
                }
            }

            return false;
        }

        internal bool IsLaterPage(int pg)
        {
            return pg > page;
        }

        internal bool IsAfterPage((HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int)) l)
        {
            return l.Item2 > page;
        }

        /// <summary>
        /// Works cell by cell rather than over the whole table: one cell must itself have lines on
        /// this page and on a later page. The row's first page, first[row], is passed as the
        /// starting page for paging.
        /// </summary>
        internal bool NestedCellRunsPastPage(HwpxTable t)
        {
            if (t.ParentTable == cellScope.outer.table.Index && t.ParentCell == cellScope.cell.Index && !t.TreatAsChar)
            {
                return t.Cells.Any(c =>
                {
                    List<int> pages = PagedLines(cellScope.outer.model, cellScope.outer.audit, t, c, cellScope.outer.first[cellScope.row]).Select(l => l.Item2).ToList();
                    if (pages != null && pages.Contains(page))
                    {
                        return pages.Any(isLaterLinePage ??= pg => pg > page);
                    }

                    return false;
                });
            }

            return false;
        }

        internal bool CellLineAfterPage(CellLine l)
        {
            return l.Page > page;
        }

        internal bool CellLineOnNextPage(CellLine l)
        {
            // Matches only the page directly after this one, not any later page.
            return l.Page == page + 1;
        }

        internal bool CellLineStillAfterPage(CellLine l)
        {
            return l.Page > page;
        }

        internal bool PagesInclude(List<int> tp)
        {
            return tp.Contains(page);
        }

        internal bool PagesStartBefore(List<int> tp)
        {
            // Min throws on an empty list, so callers must pass at least one page.
            return tp.Min() < page;
        }

        internal bool CellLineRemainsAfterPage(CellLine l)
        {
            return l.Page > page;
        }

        /// <summary>
        /// Unlike the nested variants, this does not check parentage, so any table passed in is
        /// tested against the current page.
        /// </summary>
        internal bool TableRunsPastPage(HwpxTable t)
        {
            AnyTableLines tableScope = new AnyTableLines();
            tableScope.piece = this;
            tableScope.t = t;
            List<int> pages = tableScope.t.Cells.SelectMany(tableScope.PagedLinesOf).Select(PageSelectors.pageOfLine ??= PageSelectors.Instance.PageOfLine).ToList();
            if (pages != null && pages.Contains(page))
            {
                return pages.Any(isLaterPageNumber ??= IsLaterPageNumber);
            }

            return false;
        }

        internal bool IsLaterPageNumber(int pg)
        {
            return pg > page;
        }

        internal bool NestedTableTouchesPage(HwpxTable t)
        {
            // Both inline and floating children count here, because TreatAsChar is not tested.
            if (t.ParentTable == cellScope.outer.table.Index && t.ParentCell == cellScope.cell.Index)
            {
                return t.Cells.Any(c => NestedPages(cellScope.outer.model, cellScope.outer.audit, t, c).Contains(page));
            }

            return false;
        }

        internal bool ContinuesOnNextPage(CellLine l)
        {
            // Picks out a line on the next page whose paragraph also has a line on this page,
            // meaning the paragraph is split across the page break.
            return l.Page == page + 1 && cellScope.cellLines.Any(h => h.Page == page && h.ParagraphKey == l.ParagraphKey);
        }

        internal bool CarriedToNextPage(CellLine l)
        {
            return l.Page == page + 1;
        }
    }

    /// <summary>
    /// Per-placement state for one cell fragment on one page. The fields are filled in by the
    /// caller before the predicates and PlaceLine are used, and piece supplies the current page and
    /// the enclosing cell.
    /// </summary>
    private sealed class CellPlacementScope
    {
        public List<int> spanned;

        public int cellHeight;

        public PageOutlineBuilder.CellLine opening;

        public PageOutlineBuilder.CellLine nextOpening;

        public List<PageOutlineBuilder.CellLine> here;

        public PageOutlineBuilder.CellLine opener;

        public string firstKey;

        public int firstParagraph;

        public double x;

        public double cellY;

        public int shift;

        public int origin;

        public PageOutlineBuilder.CellLine goingOpening;

        public int anchorBody;

        public List<HwpxTable> tailTables;

        public PageOutlineBuilder.CellPieceScope piece;

        internal bool IsRowBeyondSpan((int, int) k)
        {
            // True for rows on the current page that lie below the last spanned row; spanned must
            // not be empty.
            if (k.Item2 == piece.page)
            {
                return k.Item1 > spanned[spanned.Count - 1];
            }

            return false;
        }

        internal bool FitsInCell(CellLine l)
        {
            // VertPos counts from the top of the cell's content area, so the room left is the cell
            // height minus both margins. For example, height 5000 with margins 500 and 500 lets
            // lines with VertPos below 4000 fit.
            return l.Seg.VertPos < cellHeight - piece.cellScope.cell.MarginTop - piece.cellScope.cell.MarginBottom;
        }

        internal bool OverflowsCell(CellLine l)
        {
            return l.Seg.VertPos >= cellHeight - piece.cellScope.cell.MarginTop - piece.cellScope.cell.MarginBottom;
        }

        internal bool StaysInCell(CellLine l)
        {
            return l.Seg.VertPos < cellHeight - piece.cellScope.cell.MarginTop - piece.cellScope.cell.MarginBottom;
        }

        internal bool IsInOpening(HwpxPicture q)
        {
            if (q.Inline)
            {
                // A paragraph key ends in "/p" followed by the paragraph index, and pictures are
                // matched on that suffix. A null key gives false.
                return opening.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false;
            }

            return false;
        }

        internal bool IsInNextOpening(HwpxPicture q)
        {
            if (q.Inline)
            {
                return nextOpening.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false;
            }

            return false;
        }

        internal bool IsInlineHere(HwpxPicture q)
        {
            if (q.Inline)
            {
                // An inline picture is kept when the topmost line here sits at VertPos 3000 or
                // lower, or when a line here belongs to the picture's paragraph. here must not be
                // empty, because Min throws on an empty list.
                return here.Min(l => l.Seg.VertPos) >= 3000 || here.Any(l => l.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false);
            }

            return false;
        }

        internal bool ContinuesHereLater(CellLine l)
        {
            return l.Page > piece.page && here.Any(h => h.ParagraphKey == l.ParagraphKey);
        }

        internal bool IsInOpener(HwpxPicture q)
        {
            // There is no inline or null check here: opener and its ParagraphKey must be set.
            return opener.ParagraphKey.EndsWith($"/p{q.Paragraph}");
        }

        internal bool IsInlineTableHere(HwpxTable t)
        {
            if (t.ParentTable == piece.cellScope.outer.table.Index && t.ParentCell == piece.cellScope.cell.Index && t.TreatAsChar)
            {
                return here.Min(l => l.Seg.VertPos) >= 3000 || here.Any(l => l.ParagraphKey?.EndsWith($"/p{t.AnchorParagraph}") ?? false);
            }

            return false;
        }

        /// <summary>
        /// A table is left aside when its pages do not include this page. If every page it has is
        /// this page, it is left aside only when its anchor line is here, the lines here reach at
        /// least the anchor plus the table height less 1000, and some line lies above the anchor.
        /// In every other case it is not left aside.
        /// </summary>
        internal bool LeavesTableAside((HwpxTable, List<int>) x)
        {
            if (!x.Item2.Contains(piece.page))
            {
                return true;
            }

            if (x.Item2.All(piece.isThisPage ??= pg => pg == piece.page))
            {
                CellLine? anchorLine = here.FirstOrDefault(l => l.ParagraphKey?.EndsWith($"/p{x.Item1.AnchorParagraph}") ?? false);
                if (anchorLine is not null && here.Any(l => l.Seg.VertPos >= anchorLine.Seg.VertPos + x.Item1.Height - 1000))
                {
                    return here.Any(l => l.Seg.VertPos < anchorLine.Seg.VertPos);
                }
            }

            return false;
        }

        internal bool IsPictureInFragment(HwpxPicture q)
        {
            // Each flag, when set, adds its own condition. InlinePicturesInFragment keeps out
            // inline pictures, and CentreFragmentBesideNestedTable requires the picture's
            // paragraph to have a line here.
            return (!InlinePicturesInFragment || !q.Inline)
                   && (!CentreFragmentBesideNestedTable || here.Any(l => l.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false));
        }

        /// <summary>
        /// The checks run in order. The table must be a child of this cell and, under the centring
        /// flag, be anchored in a line here. A floating table must have a line on this page. When
        /// WholeNestedLetsCentre is set, its lines on pages above 0 must span more than one page.
        /// </summary>
        internal bool NestedTableLetsCentre(HwpxTable t)
        {
            if (t.ParentTable == piece.cellScope.outer.table.Index && t.ParentCell == piece.cellScope.cell.Index)
            {
                if (!CentreFragmentBesideNestedTable || here.Any(l => l.ParagraphKey?.EndsWith($"/p{t.AnchorParagraph}") ?? false))
                {
                    if (NestedElsewhereLetsCentre && !t.TreatAsChar)
                    {
                        var lines = t.Cells.SelectMany(c => PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]));
                        if (!lines.Any(piece.isLineOnPage ??= l => l.Item2 == piece.page))
                        {
                            return false;
                        }
                    }

                    if (WholeNestedLetsCentre)
                    {
                        return t.Cells.SelectMany(c => PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]))
                            .Where(l => l.Item2 > 0)
                            .Select(l => l.Item2)
                            .Distinct()
                            .Count() > 1;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the lowest bottom edge of the floating nested tables that lie wholly on this
        /// page. For example, anchor VertPos 1200, VertOffset -300 (raised to 0), margins 100 and
        /// 100, and height 2000 give 3400. It returns null when such a table also reaches another
        /// page or has no anchor line here, and 0 when no table applies.
        /// </summary>
        internal int? NestedTablesBottom()
        {
            int bottom = 0;
            IReadOnlyList<HwpxTable> tables = CellTables(piece.cellScope.outer.model, piece.cellScope.outer.table.Index, piece.cellScope.cell.Index);
            // The floating-child predicate is cached on cellScope, so it is shared by every
            // placement in the same cell.
            Func<HwpxTable, bool> floating = piece.cellScope.floating ??= nested =>
                nested.ParentTable == piece.cellScope.outer.table.Index && nested.ParentCell == piece.cellScope.cell.Index && !nested.TreatAsChar;
            foreach (HwpxTable t in tables.Where(floating))
            {
                List<int> pages = t.Cells.SelectMany(c => PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]))
                    .Select(l => l.Item2)
                    .Distinct()
                    .ToList();
                if (pages.Contains(piece.page))
                {
                    if (pages.Any(piece.isOtherPage ??= pg => pg != piece.page))
                    {
                        return null;
                    }

                    CellLine? anchorLine = here.FirstOrDefault(l => l.ParagraphKey?.EndsWith($"/p{t.AnchorParagraph}") ?? false);
                    if (anchorLine is null)
                    {
                        return null;
                    }

                    bottom = Math.Max(bottom, anchorLine.Seg.VertPos + Math.Max(0, t.VertOffset) + t.OutMarginTop + t.Height + t.OutMarginBottom);
                }
            }

            return bottom;
        }

        /// <summary>
        /// firstKey must be set; only floating tables anchored in that first paragraph match.
        /// </summary>
        internal bool IsAnchoredAtFirst(HwpxTable t)
        {
            if (t.ParentTable == piece.cellScope.outer.table.Index && t.ParentCell == piece.cellScope.cell.Index && !t.TreatAsChar)
            {
                return firstKey.EndsWith($"/p{t.AnchorParagraph}");
            }

            return false;
        }

        internal bool IsEarlierTableOnPage(HwpxTable t)
        {
            // Picks out floating tables anchored before the fragment's first paragraph that began
            // on an earlier page and still have lines on this one.
            if (t.ParentTable == piece.cellScope.outer.table.Index && t.ParentCell == piece.cellScope.cell.Index && !t.TreatAsChar && t.AnchorParagraph < firstParagraph)
            {
                List<int> pages = t.Cells.SelectMany(c => PagedLines(piece.cellScope.outer.model, piece.cellScope.outer.audit, t, c, piece.cellScope.outer.first[piece.cellScope.row]))
                    .Select(l => l.Item2)
                    .ToList();
                if (pages != null && pages.Count > 0 && pages.Min() < piece.page)
                {
                    return pages.Contains(piece.page);
                }
            }

            return false;
        }

        /// <summary>
        /// Positions are offset from the cell origin (x, cellY). The vertical offset subtracts
        /// origin and adds shift, so the fragment starts at the top of the cell on this page. For
        /// example, margin 200, shift 0, VertPos 5000 and origin 4800 give Mm(400). Slide moves the
        /// line across by a fraction of its width, and the same amount is kept as InkOffset.
        /// </summary>
        internal OutlineLine PlaceLine(CellLine l)
        {
            OutlineLine line = new OutlineLine(x + Mm(piece.cellScope.cell.MarginLeft + l.Seg.HorzPos) + Mm(l.Seg.HorzSize) * l.Slide,
                cellY + Mm(piece.cellScope.cell.MarginTop + shift + l.Seg.VertPos - origin), Mm(l.Seg.HorzSize), Mm(l.Seg.VertSize), l.Fill)
            {
                Baseline = cellY + Mm(piece.cellScope.cell.MarginTop + shift + l.Seg.VertPos - origin + l.Seg.Baseline),
                Text = l.Text,
                InkOffset = Mm(l.Seg.HorzSize) * l.Slide,
                List = l.List,
                Paragraph = l.Paragraph,
                ParagraphKey = l.ParagraphKey,
                SourceLine = l.SourceLine,
                StartsParagraph = l.StartsParagraph,
                EndsParagraph = l.EndsParagraph,
                Align = l.Align
            };
            // The paragraph index is parsed from the text after the last "/p". If the parse fails
            // or the cell has no such paragraph, Shadow is null. ParagraphKey must not be null
            // here.
            line = line with { Shadow = int.TryParse(l.ParagraphKey.Substring(l.ParagraphKey.LastIndexOf("/p", StringComparison.Ordinal) + 2), out int shadowIndex)
                          && CellParagraph(piece.cellScope.outer.model, piece.cellScope.outer.table.Index, piece.cellScope.cell.Index, shadowIndex) is { } shadowParagraph
                ? TextShadowAt(piece.cellScope.outer.model, shadowParagraph, l.Seg)
                : null };
            // The same lookup is repeated for Hollow, which is false when the index does not parse
            // or the paragraph is missing.
            line = line with { Hollow = int.TryParse(l.ParagraphKey.Substring(l.ParagraphKey.LastIndexOf("/p", StringComparison.Ordinal) + 2), out int hollowIndex)
                          && CellParagraph(piece.cellScope.outer.model, piece.cellScope.outer.table.Index, piece.cellScope.cell.Index, hollowIndex) is { } hollowParagraph
                          && HollowAt(piece.cellScope.outer.model, hollowParagraph, l.Seg) };
            return line;
        }

        internal bool IsInGoingOpening(HwpxPicture q)
        {
            if (q.Inline)
            {
                return goingOpening.ParagraphKey?.EndsWith($"/p{q.Paragraph}") ?? false;
            }

            return false;
        }

        /// <summary>
        /// Only body-level paragraphs (no TableIndex) can match the anchor body index.
        /// </summary>
        internal bool IsAnchorBody(HwpxLayoutParagraph q)
        {
            if (!q.TableIndex.HasValue)
            {
                return q.BodyIndex == anchorBody;
            }

            return false;
        }

        internal bool IsAfterTailTables(OutlineLine b)
        {
            // Only top-level lines (Nested null) with a parseable paragraph index are compared.
            // They count as after the tail tables when that index exceeds the highest anchor
            // paragraph among them, so tailTables must not be empty.
            if (b.Nested == null && int.TryParse(b.ParagraphKey.Substring(b.ParagraphKey.LastIndexOf("/p", StringComparison.Ordinal) + 2), out int paragraph))
            {
                return paragraph > tailTables.Max(t => t.AnchorParagraph);
            }

            return false;
        }
    }

    private sealed partial class PieceTableScope
    {
        /// <summary>
        /// Holds the table and piece that a per-table query reads.
        /// </summary>
        public HwpxTable t;

        public PageOutlineBuilder.CellPieceScope piece;
    }
}
