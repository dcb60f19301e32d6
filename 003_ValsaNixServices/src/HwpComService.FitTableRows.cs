/*
 * Fits table row heights in an HWP document through the COM automation object. FitTableRows runs
 * FitTableRowsCore inside TraceCom, labelled with the document and table index. ShrinkRows visits
 * the rows picked by RowsToSettle and selects each row's cell. It shrinks the cell with
 * TableResizeUp until the height stops dropping, then grows it by that row's padding count with
 * TableResizeDown. It records each changed height in millimetres and counts an undo step for every
 * row where a resize action succeeded. Pages reads the page count and falls back to 0.
 */
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

/// <summary>
/// HWP.exe COM 으로 서식 표를 편집한다.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public TableRowFitResult FitTableRows(
        HwpDocumentInfo doc,
        int tableIndex, IReadOnlyCollection<int> rows,
        int paddingSteps, double? targetHeightMm, int? targetPages,
        string? distribute = null) =>
        TraceCom($"FitTableRows(doc={doc.DocumentId}, t{tableIndex})",
            () => FitTableRowsCore(doc, tableIndex, rows, paddingSteps,
                targetHeightMm, targetPages, distribute));

    /// <summary>대표 행을 차례로 TableResizeUp 으로 줄인 뒤 패딩 단계만큼
    /// TableResizeDown 으로 키운다. mode=="report" 가 아니면 원래 높이를 넘지 않는다.</summary>
    private static List<RowHeightChange> ShrinkRows(
        dynamic h, HwpxTable before, HwpxLayoutModel model,
        IReadOnlyList<FitCell> cells, ColumnFitPlan plan, CellBinding binding,
        int tableIndex, string mode, out int undoSteps)
    {
        undoSteps = 0;
        var changes = new List<RowHeightChange>();
        var settle = RowsToSettle(before, model, cells, plan);
        var padding = RowPadding(before, cells, plan, settle, mode);
        foreach (var (idx, row) in settle)
        {
            // Rows absent from the padding map get 0, so they are only shrunk, never padded back.
            int repeat = padding.GetValueOrDefault(idx);
            // Rows without a recorded cell position are skipped and add no change and no undo
            // step.
            if (!binding.Positions.TryGetValue((tableIndex, row.Index), out var p))
            {
                continue;
            }
            h.SetPos(p.List, 0, 0);
            if (!(bool)h.HAction.Run("TableCellBlock"))
            {
                continue;
            }
            try
            {
                int baseline = CellHeight(h);
                int current = baseline;
                bool narrowed = false;
                // Each pass tries up to four TableResizeUp actions and stops once the height no
                // longer decreases; 200 passes bound the loop.
                for (int step = 0; step < 200; step++)
                {
                    for (int u = 0; u < 4; u++)
                    {
                        if (!(bool)h.HAction.Run("TableResizeUp"))
                        {
                            break;
                        }
                        narrowed = true;
                    }
                    int next = CellHeight(h);
                    if (next >= current)
                    {
                        break;
                    }
                    current = next;
                }
                for (int step = 0; step < repeat; step++)
                {
                    narrowed |= (bool)h.HAction.Run("TableResizeDown");
                    int grown = CellHeight(h);
                    if (grown > baseline && mode != "report")
                    {
                        // 원래 높이를 넘으면 한 단계 되돌리고 멈춘다
                        h.HAction.Run("TableResizeUp");
                        current = CellHeight(h);
                        break;
                    }
                    // A TableResizeDown that does not raise the height ends the padding loop.
                    if (grown <= current)
                    {
                        break;
                    }
                    current = grown;
                }
                // Heights are compared in CellHeight units; Mm converts them only for the recorded
                // change.
                if (current != baseline)
                {
                    changes.Add(new RowHeightChange(idx, Mm(baseline), Mm(current)));
                }
                if (narrowed)
                {
                    undoSteps++;
                }
            }
            finally
            {
                // Cancel runs even after an exception, so the cell block is left before the next
                // row is positioned.
                h.HAction.Run("Cancel");
            }
        }
        return changes;
    }
    private static int Pages(dynamic h)
    {
        // Any failure while reading or converting PageCount yields 0.
        try { return Convert.ToInt32(h.PageCount); } catch { return 0; }
    }
}
