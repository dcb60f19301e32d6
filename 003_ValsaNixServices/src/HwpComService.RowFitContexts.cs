/*
 * Holds the state for fitting table rows and columns, and exposes small predicates and actions
 * over that state. The caller fills each class's fields before calling its methods. Row resizing
 * drives the dynamic automation object in a fixed order: select the cell block, resize, then
 * cancel. Each resize records the new cell height.
 */
using System.Collections.Generic;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed partial class RowFitState
    {
        /// <summary>
        /// A failed page text lookup counts as not blank. GetPageText is given p - 1, which treats
        /// p as one-based.
        /// </summary>
        internal bool IsPageBlank(int p)
        {
            try
            {
                return string.IsNullOrWhiteSpace((string)((dynamic)h).GetPageText(p - 1, 0));
            }
            catch
            {
                return false;
            }
        }
    }

    private sealed class RowFilter
    {
        public int r;

        internal bool IsInRow(HwpxCell c) => c.Row == r;

        /// <summary>
        /// Covers merged cells too: a cell with Row 2 and RowSpan 3 covers rows 2, 3 and 4, because
        /// 4 &lt; 5.
        /// </summary>
        internal bool CoversRow(HwpxCell c) => c.Row <= r && r < c.Row + c.RowSpan;
    }

    private sealed class TableAnchorContext
    {
        public int anchor;
        public dynamic h;
        public HwpxTable t;
        public bool breakAfter;

        internal bool IsBodyParagraphFromAnchor(HwpxLayoutParagraph p)
            => p.BodyIndex >= anchor && !p.TableIndex.HasValue;

        internal bool IsAfterAnchor(HwpxLayoutParagraph p) => p.BodyIndex > anchor;

        internal int CurrentPageNumber()
        {
            try
            {
                // CurrentPage plus one gives a one-based page number, and -1 means the lookup
                // threw.
                return (int)h.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// True when the cell's last spanned row is the table's final row, as when Row 3 and
        /// RowSpan 2 meet Rows 5.
        /// </summary>
        internal bool IsLastRowCell(HwpxCell c) => c.Row + c.RowSpan == t.Rows;

        /// <summary>
        /// With breakAfter set, only the anchor paragraph counts as following; otherwise only
        /// paragraphs after it count.
        /// </summary>
        internal bool IsFollowing(HwpxLayoutParagraph p)
            => breakAfter ? p.BodyIndex == anchor : p.BodyIndex > anchor;
    }

    private sealed class RowResizeContext
    {
        public int tableHeight;
        public int added;
        public int limit;
        public dynamic h;
        public int maxPages;
        public Dictionary<int, (int, int, int)> heights;
        public Dictionary<int, int> steps;
        public HashSet<int> stuck;

        /// <summary>
        /// Both limits must hold: tableHeight plus added within limit, and the page count within
        /// maxPages.
        /// </summary>
        internal bool FitsLimits() => tableHeight + added <= limit && Pages(h) <= maxPages;

        /// <summary>
        /// r.Item1 keys heights, steps and stuck, and r.Item2 is the position given to SetPos. The
        /// method returns 0 without resizing when the block action fails. Otherwise it returns the
        /// height change. The finally block runs Cancel even if resizing throws. Only the third
        /// height slot is replaced.
        /// </summary>
        internal int ResizeRow((int, int, bool) r, bool down)
        {
            h.SetPos(r.Item2, 0, 0);
            if (!(bool)h.HAction.Run("TableCellBlock")) return 0;
            try
            {
                int before = CellHeight(h);
                h.HAction.Run(down ? "TableResizeDown" : "TableResizeUp");
                int after = CellHeight(h);
                var current = heights[r.Item1];
                heights[r.Item1] = (current.Item1, current.Item2, after);
                return after - before;
            }
            finally
            {
                h.HAction.Run("Cancel");
            }
        }

        internal int StepOf((int, int, bool) r) => steps[r.Item1];

        internal bool IsNotStuck((int, int, bool) r) => !stuck.Contains(r.Item1);
    }

    private sealed class ColumnWidthContext
    {
        public int[] before;
        public int[] after;
        public bool[] kept;
        public ColumnFitPlan plan;

        internal ColumnWidth ToColumnWidth(int c)
        {
            var width = new ColumnWidth(c, HwpunitToMm(before[c]), HwpunitToMm(after[c]), kept[c]);
            var floors = plan.Floors;
            // Floors are optional, so a column past the end of the list, or with no list, gets
            // null.
            width = width with { FloorMm = floors != null && c < floors.Count ? HwpunitToMm(floors[c].Item1) : null };
            floors = plan.Floors;
            width = width with { FloorReason = floors != null && c < floors.Count ? floors[c].Item2 : null };
            return width;
        }
    }

    private sealed partial class AnchorPosition
    {
        public (int, int, int) anchor;
    }
}
