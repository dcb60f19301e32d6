/*
 * Reads the formatting of the paragraph at a given list, paragraph and character position through
 * the HWP COM object and returns it as a ParagraphShapeValues record. It moves the caret there,
 * fills a ParagraphShape parameter set with that paragraph's current values, and converts the
 * length items to points.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// HWP COM 범용 서비스(IHwpComService).
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ══════════════════════════════════════════════════
    // 단락모양 읽기
    // ══════════════════════════════════════════════════

    private static ParagraphShapeValues ReadParagraphShape(dynamic hwp, int list, int paragraph, int start)
    {
        // SetPos must run first, because GetDefault fills the set from wherever the caret is; it
        // also leaves the caret moved.
        hwp.SetPos(list, paragraph, start);
        var action = hwp.CreateAction("ParagraphShape");
        var set = action.CreateSet();
        action.GetDefault(set);
        int alignType = (int)Convert.ToInt32(set.Item("AlignType"));
        // Raw lengths are divided by 200 and rounded to two decimals, so Indentation 3000 becomes
        // 15.0.
        double indentPt = Math.Round((int)Convert.ToInt32(set.Item("Indentation")) / 200.0, 2);
        double leftPt = Math.Round((int)Convert.ToInt32(set.Item("LeftMargin")) / 200.0, 2);
        // A percentage is returned only when LineSpacingType is 0; any other type yields null.
        int? lineSpacingPercent = Convert.ToInt32(set.Item("LineSpacingType")) == 0
            ? Convert.ToInt32(set.Item("LineSpacing")) : null;

        // If this item cannot be read, the listed exception types are swallowed and the flag stays
        // false.
        bool pageBreakBefore = false;
        try { pageBreakBefore = Convert.ToInt32(set.Item("PagebreakBefore")) != 0; }
        catch (Exception ex) when (ex is InvalidCastException or COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        bool keepWithNext = false;
        try { keepWithNext = Convert.ToInt32(set.Item("KeepWithNext")) != 0; }
        catch (Exception ex) when (ex is InvalidCastException or COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

        // Both spacings share one try: if PrevSpacing fails, both stay 0, but if only NextSpacing
        // fails, PrevSpacing keeps its value.
        double prevSpacingPt = 0, nextSpacingPt = 0;
        try
        {
            prevSpacingPt = Math.Round((int)Convert.ToInt32(set.Item("PrevSpacing")) / 200.0, 2);
            nextSpacingPt = Math.Round((int)Convert.ToInt32(set.Item("NextSpacing")) / 200.0, 2);
        }
        catch (Exception ex) when (ex is InvalidCastException or COMException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

        return new ParagraphShapeValues(
            ParagraphShapeRequest.AlignName(alignType),
            indentPt, leftPt, lineSpacingPercent,
            pageBreakBefore, keepWithNext, prevSpacingPt, nextSpacingPt);
    }
}
