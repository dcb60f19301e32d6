using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 한컴오피스 한글 COM 어댑터입니다. <see cref="IHwpComService"/> 시임의 기본 구현으로, 한글 COM 객체를 전담합니다.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>컴파일된 표 행 삭제의 결과를 받아 <see cref="TableRowDeleteResult"/>로 감쌉니다.</summary>
    public TableRowDeleteResult DeleteTableRow(HwpDocumentInfo doc, int tableIndex, int row, int count,
        string expectedText)
        => TraceCom($"DeleteTableRow(doc={doc.DocumentId}, t{tableIndex}:r{row}+{count})",
            () => RunTableRowDelete(doc, tableIndex, row, count, expectedText));

    private static bool IsSubsequence(List<string> part, List<string> whole)
    {
        int j = 0;
        foreach (var x in part)
        {
            while (j < whole.Count && whole[j] != x) j++;
            // The post-increment moves past the matched item, so each item of part needs its own
            // later occurrence: [a,a] is not a subsequence of [a,b]. Reaching the end of whole
            // without a match returns false.
            if (j++ >= whole.Count) return false;
        }
        return true;
    }

    /// <inheritdoc />
    public TableColumnFitResult FitTableColumns(HwpDocumentInfo doc, int tableIndex, double? widthMm,
        IReadOnlyCollection<int> keepColumns, bool dryRun, string rowHeights = "report",
        FitOptions options = null,
        bool optimize = true, double timeBudgetSec = 20.0, int maxRounds = 3)
        => TraceCom($"FitTableColumns(doc={doc.DocumentId}, t{tableIndex})",
            () => RunTableColumnFit(doc, tableIndex, widthMm, keepColumns, options, dryRun, optimize, maxRounds,
                timeBudgetSec, rowHeights));
    /// <summary>
    /// 7200 HWPUNIT make one inch, so 7200 gives 25.4 mm and 283 gives 1.0 mm.
    /// </summary>
    private static double Mm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    private static int MoveColumns(dynamic h, HwpDocumentInfo doc, int cols, Dictionary<int, int> handles,
        int[] from, int[] to, out int steps)
    {
        var moved = 0;
        steps = 0;
        using (HancomRedraw.Suspend(doc.FileName))
        foreach (var c in Enumerable.Range(0, cols).OrderBy(c => to[c] - from[c]))
        {
            // One resize step is taken as 283 HWPUNIT, about 1 mm, and the sign picks the
            // direction: a delta of -850 gives 3 steps to the left.
            var needed = (int)Math.Round((to[c] - from[c]) / 283.0);
            if (needed == 0 || !handles.TryGetValue(c, out var handle)) continue;
            h.SetPos(handle, 0, 0);
            h.HAction.Run("TableCellBlock");
            // Cancel in finally drops the cell block even when a resize throws.
            try
            {
                var did = 0;
                for (var k = 0; k < Math.Abs(needed); k++)
                {
                    // Stops at the first refused step, so steps counts only applied moves and may
                    // fall short of needed.
                    if (!(bool)h.HAction.Run(needed > 0 ? "TableResizeRight" : "TableResizeLeft")) break;
                    did++;
                }
                steps += did;
                if (did > 0) moved++;
            }
            finally { h.HAction.Run("Cancel"); }
        }
        return moved;
    }
    private static int[] RowLines(HwpxLayoutModel model, HwpxTable table)
    {
        var lines = new int[table.Rows];
        // A row's count is its largest cell's summed paragraph lines (a nested table is a table
        // of its own in the model, so its cells are not among these).
        foreach (var cell in table.Cells)
            lines[cell.Row] = Math.Max(lines[cell.Row],
                model.Paragraphs.Where(p => p.TableIndex == table.Index && p.CellIndex == cell.Index)
                    .Sum(p => p.Lines.Count));
        return lines;
    }

    /// <summary>머리행 줄 수 = 제목 칸 중 가장 많은 줄(같은 줄 그룹 해석). 제목이 없으면 없음.</summary>
    private static int? HeaderLinesOf(IReadOnlyList<FitCell> cells, int[] widths)
    {
        var headers = cells.Where(c => c.Header).ToList();
        return headers.Count == 0 ? null : headers.Max(c => TableColumnFit.CellLines(c, widths));
    }

    /// <summary>측정값(줄 수)과 적용된 칸의 예측 줄 수가 어긋난 문단 — 적용과 같은 가정으로 예측합니다(관용·최적화 판정의 공정성).</summary>
    private static int Mispredicted(HwpxLayoutModel model, HwpxTable table, IReadOnlyList<FitCell> cells,
        int[] widths)
    {
        var n = 0;
        // Zip pairs cells by position and stops at the shorter list.
        foreach (var (fc, tc) in cells.Zip(table.Cells))
        {
            var mine = model.Paragraphs.Where(p => p.TableIndex == table.Index && p.CellIndex == tc.Index).ToList();
            for (var i = 0; i < fc.Paragraphs.Count && i < mine.Count; i++)
            {
                var p = fc.Paragraphs[i];
                // Empty, fixed-height and unmeasured paragraphs are not judged.
                if (p.Words.Count == 0 || p.FixedHeight > 0 || mine[i].Lines.Count == 0) continue;
                if (TableColumnFit.Lines(p, fc.Inner(widths) - p.Extra) != mine[i].Lines.Count) n++;
            }
        }
        return n;
    }

    /// <summary>같은 줄 수인데 높이가 283(HWPUNIT) 초과로 벌어진 행을 보고용 문구로 돌려줍니다. 그런 행이 없으면 null.</summary>
    private static List<string> UnevenRows(HwpxTable table, int[] lines, HashSet<int> settled)
    {
        var notes = new List<string>();
        foreach (var grp in settled.Where(r => r < lines.Length).GroupBy(r => lines[r]))
        {
            var hs = grp.Select(r => (RowIndex: r, Height: RowHeight(table, r))).ToList();
            if (hs.Count < 2) continue;
            var min = hs.MinBy(x => x.Height);
            var max = hs.MaxBy(x => x.Height);
            // Rows with the same line count may differ by up to 283 HWPUNIT (about 1 mm) without
            // being reported.
            if (max.Height - min.Height > 283)
                notes.Add($"{grp.Key}줄 행 {min.RowIndex}·{max.RowIndex}: {Mm(min.Height)}·{Mm(max.Height)} mm");
        }
        return notes.Count > 0 ? notes : null;
    }

    /// <summary>채점 모델을 문서·표 단위로 둡니다. 지문이 없으면 버립니다.</summary>
    private void RememberFitModel(HwpDocumentKey key, int tableIndex, HwpxLayoutModel model, string fingerprint)
    {
        // With no fingerprint the cached model is dropped, so it cannot be checked against the
        // document.
        if (fingerprint is null) _fitModels.Remove((key, tableIndex));
        else _fitModels[(key, tableIndex)] = (model, fingerprint);
    }

    /// <summary>표가 속한 문단 덩어리의 지문 — 지문을 읽을 수 없으면 null(캐시 검증에 쓰면 안 됨).</summary>
    private string TableFingerprint(dynamic h, CellBinding binding, int tableIndex)
    {
        if (!binding.Anchors.TryGetValue(tableIndex, out var lines)) return null;
        try { return BlockFingerprint(h, lines.Item1, lines.Item2, lines.Item2); }
        catch (Exception ex) when (ex is COMException or UndoRefusedException or InvalidOperationException) { return null; }
    }
}
