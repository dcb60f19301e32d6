/*
 * Estimates and adjusts table row heights after a column-width plan, using the plan's before and
 * after layouts in a ColumnFitPlan. RowsToSettle picks the rows to touch. RowPadding or
 * ReportRowPadding gives each picked row a padding count in 283-unit steps. EstimatedRowHeights
 * turns those counts into projected heights. ReportPadFix compares the plan with a freshly read
 * layout and resizes cells live through the Hancom automation object. StillBoundTo checks whether
 * a CellBinding's stored cell positions still match the open document.
 */
namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 열어 둔 문서의 표가 스냅숏을 뜰 때와 같은 표이고, 첫 행·첫 열 칸의 위치가 그대로인지 확인한다.
    private static bool StillBoundTo(object h, CellBinding b, HwpxLayoutModel m, int tableIndex)
    {
        // Any mismatch in table count, or a missing anchor for this table, returns false before
        // any automation call is made.
        if (b.Snapshot.Tables.Count != m.Tables.Count || !b.Anchors.TryGetValue(tableIndex, out var anchor)) return false;
        var table = m.Tables[tableIndex];
        if (b.Snapshot.Tables[tableIndex].Cells.Count != table.Cells.Count) return false;
        // Only the first-row and first-column cells are probed. DistinctBy keeps the shared corner
        // cell from being checked twice.
        var cells = Enumerable.Range(0, table.Cols).Select(c => table.Cells.FirstOrDefault(x => x.Row == 0 && x.Col == c))
            .Concat(Enumerable.Range(0, table.Rows).Select(r => table.Cells.FirstOrDefault(x => x.Row == r && x.Col == 0)))
            .OfType<HwpxCell>().DistinctBy(c => c.Index);
        foreach (var cell in cells)
        {
            if (!b.Positions.TryGetValue((tableIndex, cell.Index), out var pos)) return false;
            var now = CellAnchor(h, pos.List, cell.Row, cell.Col);
            // A null anchor, or any of the three tuple parts differing from the stored anchor,
            // counts as unbound.
            if (now is not { } at || at.Item1 != anchor.Item1 || at.Item2 != anchor.Item2 || at.Item3 != anchor.Item3) return false;
        }
        return true;
    }

    internal static List<System.ValueTuple<int, HwpxCell>> RowsToSettle(HwpxTable table, HwpxLayoutModel model, IReadOnlyList<FitCell> cells, ColumnFitPlan plan)
    {
        // Slack is the recorded row height minus the height the before-layout needs. TypicalSlack
        // gives the baseline that outlier rows are measured against.
        var form = FormForRows(cells);
        var needBefore = TableColumnFit.RowHeights(plan.Before, cells).Item1;
        var slacks = Enumerable.Range(0, Math.Min(table.Rows, needBefore.Length)).Select(r => RowHeight(table, r) - needBefore[r]).ToList();
        var slack = TableColumnFit.TypicalSlack(slacks);
        var rows = new List<(int Row, HwpxCell Cell)>();
        for (int r = 0; r < table.Rows && r < needBefore.Length; r++)
        {
            // The leftmost cell that starts on this row and spans no other rows represents the
            // row; rows without such a cell are never settled.
            var cell = table.Cells.Where(c => c.Row == r && c.RowSpan <= 1).OrderBy(c => c.Col).FirstOrDefault();
            if (cell is null) continue;
            // 양식형 표에서는 내용이 전혀 없는 칸이 걸친 행을 건너뛴다.
            if (form && table.Cells.Where(c => c.Row <= r && r < c.Row + Math.Max(1, c.RowSpan)).Any(c => model.Paragraphs.Where(p => p.TableIndex == table.Index && p.CellIndex == c.Index).All(p => string.IsNullOrWhiteSpace(p.Text.Replace("\uFEFF", ""))))) continue;
            // Rows with far more spare height than usual are kept as they are. For example, with a
            // typical slack of 300, a row with slack 900 exceeds 866 and is skipped.
            if (RowHeight(table, r) - needBefore[r] > slack + 566) continue;
            rows.Add((r, cell));
        }
        return rows;
    }

    // 빈 칸이 둘 이상이거나, 하나뿐이어도 칸 수가 적으면 양식형 표로 본다.
    internal static bool FormForRows(IReadOnlyList<FitCell> cells)
    {
        var empty = cells.Count(c => c.Empty);
        // With exactly one empty cell, a table of up to 20 cells counts as a form; one empty cell
        // among 21 does not.
        return empty >= 2 || (empty == 1 && empty * 20 >= cells.Count);
    }


    internal static Dictionary<int, int> RowPadding(HwpxTable table, IReadOnlyList<FitCell> cells, ColumnFitPlan plan, IReadOnlyList<(int Row, HwpxCell Cell)> rows, string mode = "uniform")
    {
        var padding = new Dictionary<int, int>();
        if (rows.Count == 0) return padding;
        var needBefore = TableColumnFit.RowHeights(plan.Before, cells).Item1;
        if (mode == "report") return ReportRowPadding(table, cells, plan, rows);
        var typical = TableColumnFit.TypicalSlack(rows.Select(x => RowHeight(table, x.Row) - needBefore[x.Row]));
        foreach (var (r, _) in rows)
            padding[r] = (int)Math.Round((mode == "shrink-only" ? Math.Max(0, RowHeight(table, r) - needBefore[r]) : typical) / 283d);
        return padding;
    }

    internal static Dictionary<int, int> ReportRowPadding(HwpxTable table, IReadOnlyList<FitCell> cells, ColumnFitPlan plan, IReadOnlyList<(int Row, HwpxCell Cell)> rows)
    {
        if (rows.Count == 0) return new();
        var lines = TableColumnFit.RowLineCounts(plan.After, cells, table.Rows);
        // The most common line count among the rows wins, and a tie goes to the smaller count.
        // Zero-line rows are treated as one line.
        var usual = rows.Select(x => Math.Max(1, lines[x.Row])).GroupBy(n => n).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        return rows.ToDictionary(x => x.Row, x => ReportPad(Math.Max(1, lines[x.Row]), usual));
    }

    // 실제 줄 수로 다시 잡은 여백과 계획한 여백이 다른 칸을 한글에서 직접 늘리거나 줄이고, 높이가 바뀐 칸 수를 돌려준다.
    private static int ReportPadFix(dynamic h, ValsaNix.Models.HwpDocumentInfo doc, HwpxTable table, HwpxLayoutModel model, IReadOnlyList<FitCell> cells, ColumnFitPlan plan, CellBinding binding, int tableIndex, HwpxLayoutModel fresh, HwpxTable now)
    {
        var rows = RowsToSettle(table, model, cells, plan);
        if (rows.Count == 0) return 0;
        var straight = ReportRowPadding(table, cells, plan, rows);
        var lines = RowLines(fresh, now);
        // The usual line count is taken again from the freshly read layout, so the same rule as
        // ReportRowPadding is applied to actual lines.
        var usual = rows.Select(x => Math.Max(1, lines[x.Item1])).GroupBy(n => n).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        var fix = 0;
        // Redraw stays suspended until the method returns, across every resize below.
        using var draw = HancomRedraw.Suspend(doc.FileName);
        foreach (var (r, cell) in rows)
        {
            var delta = ReportPad(Math.Max(1, lines[r]), usual) - straight.GetValueOrDefault(r);
            if (delta == 0 || !binding.Positions.TryGetValue((tableIndex, cell.Index), out var pos)) continue;
            h.SetPos(pos.List, 0, 0);
            // If the cell block cannot be selected, the row is skipped without resizing.
            if (!(bool)h.HAction.Run("TableCellBlock")) continue;
            try
            {
                int before = (int)CellHeight(h);
                // Each resize action moves the height by one step, so the absolute delta sets how
                // many times it runs.
                for (int i = 0; i < Math.Abs(delta); i++) h.HAction.Run(delta > 0 ? "TableResizeDown" : "TableResizeUp");
                if (CellHeight(h) != before) fix++;
            }
            finally { h.HAction.Run("Cancel"); }
        }
        return fix;
    }

    internal static int ReportPad(int lines, int usual)
    {
        // A single-line row gets 3 steps. Otherwise 1 step is given for two-line rows or when the
        // usual count exceeds 1. For example, 4 lines with usual 1 gives 0.
        if (lines <= 1) return 3;
        return usual > 1 || lines < 3 ? 1 : 0;
    }

    internal static int EstimatedRowChange(HwpxTable table, HwpxLayoutModel model, IReadOnlyList<FitCell> cells, ColumnFitPlan plan, bool shrinkRows)
        => EstimatedRowHeights(table, model, cells, plan, shrinkRows ? "uniform" : "keep").Sum() - Tall(table);

    internal static int[] EstimatedRowHeights(HwpxTable table, HwpxLayoutModel model, IReadOnlyList<FitCell> cells, ColumnFitPlan plan, string rowHeights)
    {
        var heights = TableColumnFit.RowHeights(plan.After, cells).Item1;
        var before = TableColumnFit.RowHeights(plan.Before, cells).Item1;
        // Need that already overflowed the recorded height is removed. For example, a before-need
        // of 1200 on a 1000-high row lowers the after-need by 200.
        for (int i = 0; i < heights.Length && i < before.Length; i++) heights[i] -= Math.Max(0, before[i] - RowHeight(table, i));
        var rows = rowHeights != "keep" ? RowsToSettle(table, model, cells, plan) : [];
        var padding = RowPadding(table, cells, plan, rows, rowHeights);
        var result = new int[table.Rows];
        for (int r = 0; r < table.Rows; r++)
        {
            if (RowHeight(table, r) == 0 || r >= heights.Length) { result[r] = RowHeight(table, r); continue; }
            // Unpadded rows never shrink below their recorded height.
            var changed = Math.Max(RowHeight(table, r), heights[r]);
            result[r] = padding.TryGetValue(r, out var p)
                ? rowHeights == "report" ? heights[r] + p * 283 : Math.Min(changed, heights[r] + p * 283) : changed;
        }
        // 단독 칸이 없어 높이가 0인 행은 병합 칸 높이에서 나눈 값으로 채운다.
        var projected = PageOutlineBuilder.Sizes(table.Rows, table.Cells.Select(c => (c.Row, c.RowSpan, c.Height)), table.Height, true);
        for (int r = 0; r < table.Rows; r++) if (RowHeight(table, r) == 0 && r < projected.Length) result[r] = projected[r];
        return result;
    }
}
