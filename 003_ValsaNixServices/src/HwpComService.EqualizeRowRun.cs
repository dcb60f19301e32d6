/*
 * Equalizes the heights of a run of table rows in the HWP editor through its COM automation. The
 * run's first cell is located via the binding's cursor positions, a cell block is started there
 * and extended down to the run's last row and then right to the last column. The editor is then
 * asked to distribute cell heights across the block. Every mismatch or refusal is logged and
 * returns false, and the selection is cancelled both before and after.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography;
using Docnet.Core;
using Docnet.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static bool EqualizeRun(
        dynamic h, HwpxTable table, CellBinding binding, int tableIndex, List<int> run)
    {
        int r0 = run[0], r1 = run[^1];
        // Logs why the run was left to the stepped heights and reports that it was not equalized.
        bool Fail(string why)
        {
            ComLog.Info($"EqualizeRun t{tableIndex} 행 {r0}~{r1}: {why}");
            return false;
        }
        // Any merged cell in the table aborts, even one outside the run.
        if (table.Cells.Any(c => c.RowSpan > 1 || c.ColSpan > 1)) return Fail("세로 합친 칸이 있음");
        var first = table.Cells.FirstOrDefault(c => c.Row == r0 && c.Col == 0);
        if (first == null || !binding.Positions.TryGetValue((tableIndex, first.Index), out var origin))
            return Fail("첫 칸 위치 없음");
        var byList = new Dictionary<int, HwpxCell>();
        foreach (var cell in table.Cells)
            if (binding.Positions.TryGetValue((tableIndex, cell.Index), out var p)) byList.TryAdd(p.List, cell);
        dynamic ha = h.HAction;
        ha.Run("Cancel");
        h.SetPos(origin.List, 0, 0);
        ha = h.HAction;
        ha.Run("TableCellBlock");
        ha = h.HAction;
        ha.Run("TableCellBlockExtend");
        try
        {
            HwpxCell cur = first;
            // Caps the moves; a 5-row, 3-column table allows 10 steps, more than reaching the
            // bottom-right corner needs.
            for (int g = 0; g < table.Rows + table.Cols + 2; g++)
            {
                // Moves down until the current cell covers r1, then right until it reaches the
                // last column.
                bool down = r1 < cur.Row || r1 >= cur.Row + cur.RowSpan;
                bool right = !down && cur.Col + cur.ColSpan < table.Cols;
                if (!down && !right) break;
                ha = h.HAction;
                ha.Run(down ? "TableLowerCell" : "TableRightCell");
                int list, para, pos;
                h.GetPos(out list, out para, out pos);
                // Landing on an unknown list, or on the same cell, means the cursor no longer
                // matches the model.
                if (!byList.TryGetValue(list, out var next) || next.Index == cur.Index)
                    return Fail($"{(down ? "아래" : "오른쪽")}로 옮긴 칸이 list {list} ({Address(cur.Row, cur.Col)}에서)");
                cur = next;
            }
            // Checked again because the loop can also end by hitting its cap.
            if (r1 < cur.Row || r1 >= cur.Row + cur.RowSpan || cur.Col + cur.ColSpan < table.Cols)
                return Fail("블록 끝 " + Address(cur.Row, cur.Col));
            try
            {
                // A false result from the editor is logged through Fail, which also returns false.
                return (bool)h.HAction.Run("TableDistributeCellHeight") || Fail("한글이 거절");
            }
            catch (COMException e)
            {
                return Fail(e.Message);
            }
        }
        finally
        {
            // Runs on every return and exception, so the block selection is always released.
            ha = h.HAction;
            ha.Run("Cancel");
        }
    }
}
