/*
 * Measures how tall each row of a nested table piece is on a given page, using cell lines that
 * have already been assigned to pages. RowHeight chooses a case: repeated header rows and rows
 * that sit on one page take their full Size, rows that miss the page take 0, and split rows are
 * measured from their lines on that page through Origin plus cell margins. Optional flags can
 * raise a split row's height to fit deeper nested tables, which are rebuilt as NestedRows from
 * PagedLines, or to fit what remains after an earlier page's fill. PieceHeight sums Height over
 * the page's non-header rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    private sealed partial class NestedRows
    {
        /// <summary>
        /// 한 행이 주어진 쪽에서 차지하는 높이 — 반복 머리행은 전체 크기, 그 행이 걸치지 않은 쪽은 0,
        /// 한 쪽에만 놓인 행은 전체 크기, 쪼개진 행은 그 쪽 줄들(및 더 깊은 중첩 표)의 높이로 잡는다.
        /// </summary>
        private int RowHeight(int r, int page)
        {
            if (Repeating(page) && r < HeaderRows)
                return Size[r];
            if (page < First[r] || page > Last[r])
                return 0;
            if (First[r] == Last[r])
                return Size[r];
            // When this flag is on and a single-row cell of row r has a line on this page, cells
            // spanning further rows are left out of the measurement.
            bool ownLinesHere = NestedSplitRowOwnCells && _inner.Cells.Any(c => c.Row == r && c.RowSpan == 1 && _lines[c.Index].Any(l => l.Item2 == page));
            int height = _inner.Cells.Where(c => c.Row == r && (!ownLinesHere || c.RowSpan == 1))
                .Select(c =>
                {
                    List<(HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int))> here = _lines[c.Index].Where(l => l.Item2 == page).ToList();
                    if (here.Count != 0)
                        return here.Max(l => l.Item1.VertPos + l.Item1.VertSize) - Origin(c, here.Min(l => l.Item1.VertPos), page) + c.MarginTop + c.MarginBottom;
                    return 0;
                })
                .DefaultIfEmpty(0).Max();
            if (NestedRowsHoldDeep && building is { } doc)
            {
                // The two conditions together keep only cells with RowSpan 1 on row r.
                foreach (HwpxCell c in _inner.Cells.Where(c => c.Row + c.RowSpan - 1 == r && c.Row == r))
                {
                    foreach (HwpxTable t in CellTables(doc.Item1, _inner.Index, c.Index).Where(t => t.ParentTable == _inner.Index && t.ParentCell == c.Index && !t.TreatAsChar))
                    {
                        Dictionary<int, List<(HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int))>> lines = t.Cells.ToDictionary(x => x.Index, x => PagedLines(doc.Item1, doc.Item2, t, x, First[r]));
                        List<int> pages = lines.Values.SelectMany(l => l).Select(l => l.Item2).ToList();
                        // A nested table counts only on a page after its first page where it still
                        // has lines.
                        if (pages.Count != 0 && page > pages.Min() && pages.Contains(page))
                        {
                            NestedRows nested = new NestedRows(doc.Item1, t, lines, pages.Min());
                            int header = nested.Repeating(page) ? nested.Size.Take(nested.HeaderRows).Sum() : 0;
                            // The row grows to fit the nested piece plus its outer margins, any
                            // repeated header and the cell margins.
                            height = Math.Max(height, t.OutMarginTop + header + nested.PieceHeight(page) + t.OutMarginBottom + c.MarginTop + c.MarginBottom);
                        }
                    }
                }
            }
            // On the second and last page of a two-page row, the remainder after the recorded fill
            // sets a minimum. For example, Size 500 with 320 filled gives 180.
            if (NestedTailTakesRemainder && page == Last[r] && page - First[r] == 1 && nestedFilled != null
                && nestedFilled.TryGetValue((_inner.Index, r), out (int, int) filled) && filled.Item1 == page - 1)
                height = Math.Max(height, Size[r] - filled.Item2);
            return height;
        }

        /// <summary>셀 줄의 쪽 안 시작 위치 — 앞 쪽에 이미 놓인 줄보다 위에서 다시 시작하면 0부터 센다.</summary>
        public int Origin(HwpxCell c, int top, int page)
        {
            // Math.Min keeps the row index within First for cells whose Row is past the last row.
            if (NestedFirstPieceFromTop && page == First[Math.Min(c.Row, Count - 1)])
                return 0;
            List<(HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int))> before = _lines[c.Index].Where(l => l.Item2 < page).ToList();
            // The origin restarts at 0 only when lines on this page begin above the highest
            // VertPos already placed on earlier pages.
            if (!NestedRestartKeepsSpace || before.Count <= 0 || top >= before.Max(l => l.Item1.VertPos))
                return top;
            return 0;
        }

        /// <summary>주어진 쪽에 놓인 표 조각의 높이(반복 머리행 제외).</summary>
        public int PieceHeight(int page)
        {
            // Header rows are skipped on repeating pages, so the caller can add them separately.
            return Enumerable.Range(Repeating(page) ? HeaderRows : 0, Count - (Repeating(page) ? HeaderRows : 0)).Sum(r => Height(r, page));
        }
    }
}
