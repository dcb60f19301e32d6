using Melnotor.Automation.JalveRa;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private List<(OriginalFormTarget Target, int ListIndex)> TableCells(Melnotor.Automation.JalveRa.JalveRa hwp, HwpDocumentInfo doc, int tableIndex)
    {
        // 칸을 묶는 동안 화면을 다시 그리지 않는다.
        CellBinding binding;
        // Redraw is suspended only for BindCells; it resumes when the using block ends, even if
        // binding throws.
        using (HancomRedraw.Suspend(doc.FileName)) binding = BindCells(hwp, doc.Key, null, null);
        var cells = binding.Snapshot.Targets
            .Where(t => t.TableIndex == tableIndex)
            .OrderBy(t => t.CellIndex)
            .Select(t => (t, binding.Positions[(t.TableIndex, t.CellIndex)].List))
            .ToList();
        // No targets for this index means the table does not exist.
        if (cells.Count == 0)
            throw new ArgumentException($"표 {tableIndex}이(가) 없습니다. 문서의 표는 {binding.Snapshot.Tables.Count}개입니다.");
        return cells;
    }

    // 칸을 고른다(커서를 그 칸 안에 둔다).
    private static void SelectCell(dynamic hwp, int list)
    {
        // 그림 개체를 골라 둔 채(ShapeObject 포커스)면 표 동작이 먹지 않는다. Cancel로 선택을 푼 뒤
        // SetPos로 칸에 옮긴다.
        hwp.HAction.Run("Cancel");

        // SetPos(list, 0, 0) puts the cursor at the start of that list; a false return means the
        // list index is not valid in the current document.
        if (!(bool)hwp.SetPos(list, 0, 0))
            throw new InvalidOperationException($"칸(목록 {list})으로 가지 못했습니다.");

        // TableCellBlock turns the cursor position into a cell selection, so later edits go to
        // that cell.
        if (!(bool)hwp.HAction.Run("TableCellBlock"))
            throw new InvalidOperationException($"칸(목록 {list})을 고르지 못했습니다.");
    }
}
