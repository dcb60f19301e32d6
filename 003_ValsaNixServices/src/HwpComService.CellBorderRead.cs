/*
 * Reads one table cell's borders and fill through the dynamic automation object: it selects the
 * cell, loads the CellBorderFill settings, reads four sides and the fill, then cancels the action.
 */
using System;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using PdfSharp.Drawing;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static CellBorders ReadCellBorders(dynamic hwp, OriginalFormTarget t, int list)
    {
        dynamic h = hwp;
        SelectCell(hwp, list);
        dynamic bf = h.CreateAction("CellBorderFill");
        dynamic set = bf.CreateSet();
        BorderLine Side(string side)
        {
            int bt = Convert.ToInt32(set.Item("BorderType" + side));
            int bw = Convert.ToInt32(set.Item("BorderWidth" + side));
            return new BorderLine(LineTypeName(h, bt), LineWidthMm(h, bw), ColorText(Convert.ToInt32(set.Item("BorderColor" + side))));
        }
        // Side reads from set, so GetDefault must fill it before any Side call.
        bf.GetDefault(set);
        var top = Side("Top");
        var bottom = Side("Bottom");
        var left = Side("Left");
        var right = Side("Right");
        string? fill = null; // 채우기 (단색 면)
        try
        {
            dynamic fa = set.Item("FillAttr");
            int ft = Convert.ToInt32(fa.Item("Type"));
            // Bit 0 of Type takes the solid face color; another nonzero type keeps only its
            // number, and zero leaves fill null.
            if ((ft & 1) != 0) fill = ColorText(Convert.ToInt32(fa.Item("WinBrushFaceColor")));
            else if (ft != 0) fill = $"type-{ft}";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                   or InvalidCastException or FormatException) { /* 채우기 정보 없음 */ }
        h.HAction.Run("Cancel"); // 셀 선택만 취소 — 서식 변경 없음
        return new CellBorders(t.CellIndex, t.Row, t.Col, t.RowSpan, t.ColSpan, top, bottom, left, right, fill);
    }

    /// <summary>
    /// The value is low byte red, so 0x112233 becomes "#332211".
    /// </summary>
    private static string ColorText(int bgr) => $"#{bgr & 0xFF:X2}{(bgr >> 8) & 0xFF:X2}{(bgr >> 16) & 0xFF:X2}";
}
