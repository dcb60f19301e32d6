using System;
using System.Runtime.InteropServices;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace ValsaNix.Services;

/// <summary>
/// 한/글 COM 자동화.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ─── 커서 위치에서 쓸 수 있는 폭 — 표 칸 안이면 칸 폭, 본문이면 쪽 본문 폭
    //
    //   문단 여백   = (문단 LeftMargin + 문단 RightMargin) / 2
    //   본문 폭     = 용지 폭 - 쪽 LeftMargin - 쪽 RightMargin - GutterLen - 문단 여백
    //   용지 폭     = Landscape == 1 ? PaperHeight : PaperWidth
    //   칸 폭       = 칸 Width - MarginLeft - MarginRight - 문단 여백
    private static (double? widthPt, string source) AvailableWidthAtCaret(dynamic hwp) {
        try {
            // listId 0 is the main text; any other list id is treated as a table cell or other
            // sub-list and goes on to the control check below.
            hwp.GetPos(out int listId, out int paraId, out int pos);
            dynamic paraShape   = hwp.CreateAction("ParagraphShape").CreateSet();
            hwp.CreateAction("ParagraphShape").GetDefault(paraShape);
            // The indent used is the average of the two paragraph margins, e.g. 2000 + 1000 gives
            // 1500; integer division drops a half unit.
            int paraMargin      = (Int(paraShape.Item("LeftMargin")) + Int(paraShape.Item("RightMargin"))) / 2;

            // 본문(list 0)이면 쪽 설정으로 본문 폭 계산
            if (listId == 0) {
                dynamic pageSet    = hwp.CreateAction("PageSetup").CreateSet();
                hwp.CreateAction("PageSetup").GetDefault(pageSet);
                dynamic pageDef    = pageSet.Item("PageDef");
                bool landscape     = Int(pageDef.Item("Landscape")) == 1;
                // In landscape the paper's height is the horizontal extent, so it is used as the
                // width.
                int pageW          = landscape ? Int(pageDef.Item("PaperHeight")) : Int(pageDef.Item("PaperWidth"));
                int bodyHUnit      = pageW - Int(pageDef.Item("LeftMargin")) - Int(pageDef.Item("RightMargin")) - Int(pageDef.Item("GutterLen")) - paraMargin;
                // A zero or negative width is reported as unmeasurable rather than returned.
                return bodyHUnit > 0 ? ((double?)Math.Round(bodyHUnit / HwpPerMm, 1), "쪽 본문 폭") : (null, null);
            }

            // 표 칸 안이면 칸 폭으로 계산
            hwp.KeyIndicator(out int _, out int _, out int _, out int _, out int _, out int _, out short _, out string ctrlName);
            // Only a control name starting with '(' is taken as a table cell; anything else falls
            // through to (null, null).
            if ((ctrlName ?? "").StartsWith('(')) {
                dynamic tableSet    = hwp.CreateAction("TablePropertyDialog").CreateSet();
                hwp.CreateAction("TablePropertyDialog").GetDefault(tableSet);
                dynamic cell        = tableSet.Item("ShapeTableCell");
                int cellW           = Int(cell.Item("Width")) - Int(cell.Item("MarginLeft")) - Int(cell.Item("MarginRight")) - paraMargin;
                return cellW > 0 ? ((double?)Math.Round(cellW / HwpPerMm, 1), "칸 폭") : (null, null);
            }
        } catch (Exception e) when (e is COMException or RuntimeBinderException) {
            // 측정 불가 시 null 반환 → 호출자가 자체 폴백 결정
        }
        // Reached for a failed COM or late-bound call, or when the caret is in neither body text
        // nor a table cell.
        return (null, null);
    }
}
