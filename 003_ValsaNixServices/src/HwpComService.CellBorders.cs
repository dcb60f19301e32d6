/*
 * Applies border and background changes to single cells of one table in an open Hangul document,
 * then reads back the resulting borders of every changed cell. The document is located and made
 * active first. The caret position is saved up front and restored in the finally block on success
 * or failure. While redraw is suspended, each change selects its cell, fills a CellBorderFill
 * parameter set from its defaults, executes it and cancels the selection.
 */
using System.Linq;
using HwpDocumentInfo = ValsaNix.Models.HwpDocumentInfo;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 표 칸 테두리·배경 설정: 칸마다 바꾼 뒤, 바꾼 칸들의 결과 테두리를 다시 읽어 돌려준다
    public IReadOnlyList<CellBorders> SetCellBorders(HwpDocumentInfo doc, int tableIndex,
        IReadOnlyList<CellBorderChange> changes) => TraceCom(
        $"SetCellBorders(doc={doc.DocumentId}, table {tableIndex}, {changes.Count} cells)", () =>
    {
        var item = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument(item, doc.DocumentId, () =>
        {
            // 작업 전 커서 위치를 저장해두고, 끝나면 돌려놓는다
            int list = 0, para = 0, pos = 0;
            item.hwp.hwp.GetPos(out list, out para, out pos);
            try
            {
                // Cells are keyed by cell index, so ToDictionary throws if two table cells report
                // the same index; the paired Index is what SelectCell takes.
                Dictionary<int, (OriginalFormTarget Target, int Index)> cells =
                    TableCells(item, doc, tableIndex).ToDictionary(x => x.Target.CellIndex);
                var results = new List<CellBorders>();
                using (HancomRedraw.Suspend(doc.FileName))
                {
                    foreach (CellBorderChange change in changes)
                    {
                        // An unknown cell index aborts the whole call, but changes already
                        // executed for earlier cells stay in the document.
                        if (!cells.TryGetValue(change.CellIndex, out (OriginalFormTarget Target, int Index) cell))
                            throw new ArgumentException($"표 {tableIndex}에 칸 {change.CellIndex}이(가) 없습니다(get_tables).");
                        SelectCell(item.hwp.hwp, cell.Index);
                        dynamic action = item.hwp.hwp.CreateAction("CellBorderFill");
                        dynamic set = action.CreateSet();
                        // GetDefault loads the selection's current settings, so any side left null
                        // keeps its existing border.
                        action.GetDefault(set);
                        foreach ((string side, BorderLine? line) in new (string Name, BorderLine? Line)[]
                        {
                            ("Top", change.Top), ("Bottom", change.Bottom), ("Left", change.Left), ("Right", change.Right),
                        })
                        {
                            if (line is null)
                                continue;
                            set.SetItem("BorderType" + side, LineTypeCode(item.hwp.hwp, line.Type));
                            set.SetItem("BorderWidth" + side, LineWidthCode(item.hwp.hwp, line.WidthMm));
                            set.SetItem("BorderColor" + side, ParseColor(line.Color));
                        }
                        // SetFill with a null Fill writes Type 0 and clears the background; when
                        // SetFill is false the fill is left untouched.
                        if (change.SetFill)
                        {
                            dynamic fill = set.CreateItemSet("FillAttr", "DrawFillAttr");
                            if (change.Fill is null)
                                fill.SetItem("Type", 0);
                            else
                            {
                                fill.SetItem("Type", 1);
                                fill.SetItem("WinBrushFaceColor", ParseColor(change.Fill));
                                fill.SetItem("WinBrushHatchColor", ParseColor(change.Fill));
                                fill.SetItem("WinBrushFaceStyle", -1);
                            }
                        }
                        // A false result throws and skips the remaining changes.
                        if (!(bool)action.Execute(set))
                            throw new InvalidOperationException($"표 {tableIndex} 칸 {change.CellIndex}의 테두리·배경을 바꾸지 못했습니다.");
                        // Cancel drops the cell selection before the next cell is selected.
                        item.hwp.hwp.HAction.Run("Cancel");
                    }
                }
                // Results are read after redraw resumes, in the order of the changes, so a
                // repeated cell index yields a repeated entry.
                foreach (CellBorderChange change in changes)
                    results.Add(ReadCellBorders(item.hwp.hwp, cells[change.CellIndex].Target, cells[change.CellIndex].Index));
                return (IReadOnlyList<CellBorders>)results;
            }
            finally
            {
                // Errors from Cancel are swallowed so that the caret is still restored.
                try
                {
                    item.hwp.hwp.HAction.Run("Cancel");
                }
                catch
                {
                }
                LeaveCaret(item.hwp.hwp, null, (list, para, pos));
            }
        });
    });
}
