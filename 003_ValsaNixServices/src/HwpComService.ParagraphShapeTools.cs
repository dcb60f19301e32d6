/*
 * Reads and changes paragraph properties in an HWP document through late-bound COM calls.
 * ParagraphText moves the caret to read one paragraph's text and its offsets. ObjectName labels a
 * control. The two public methods share ParagraphShapes, and the read path passes a null request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>문단 하나의 본문.</summary>
    internal static string ParagraphText(dynamic hwp, int list, int paragraph, out int start, out int length)
    {
        if (!(bool)hwp.SetPos(list, paragraph, 0))
            throw new ArgumentException($"문단 {list}:{paragraph}이(가) 없습니다.");

        // Checks that the caret actually landed on the requested list and paragraph.
        hwp.GetPos(out int lst, out int pra, out int _);
        if (lst != list || pra != paragraph)
            throw new ArgumentException($"문단 {list}:{paragraph}이(가) 없습니다.");

        hwp.HAction.Run("MoveLineBegin");
        hwp.GetPos(out int _, out int para, out int pos);
        // If the line start falls in another paragraph, start becomes 0.
        start = para != paragraph ? 0 : pos;

        hwp.HAction.Run("MoveParaEnd");
        hwp.GetPos(out int _, out int _, out int end);
        // length is the end offset from the paragraph start, not a count from start.
        length = end;

        if (end <= start) return "";

        hwp.SetPos(list, paragraph, start);
        hwp.HAction.Run("MoveSelParaEnd");
        string raw = null;
        // Tries a Unicode block export first; a COM or binding failure, or an empty result, falls
        // back to HTML-decoded plain text.
        try { raw = (string)hwp.GetTextFile("UNICODE", "saveblock"); }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        { }
        var text = !string.IsNullOrEmpty(raw)
            ? raw
            : System.Net.WebUtility.HtmlDecode((string)hwp.GetTextFile("TEXT", "saveblock") ?? "");
        // Cancel clears the selection before returning.
        hwp.HAction.Run("Cancel");
        return text.TrimEnd('\r', '\n');
    }

    private static string ObjectName(dynamic ctrl)
    {
        // UserDesc는 사용자가 붙인 개체 설명이다.
        try
        {
            string desc = (string)ctrl.UserDesc;
            // A null or empty description falls back to CtrlId.
            return desc != null && desc.Length > 0 ? desc : CtrlId(ctrl);
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return CtrlId(ctrl);
        }
    }

    public IReadOnlyList<ParagraphShapeChange> SetParagraphShape(
        HwpDocumentInfo doc, ParagraphShapeScope scope, ParagraphShapeRequest shape)
    {
        if (shape.IsEmpty)
            throw new ArgumentException("바꿀 항목(align·indent·leftMargin·lineSpacing·pageBreakBefore·keepWithNext·spaceBefore·spaceAfter)을 하나 이상 주세요.");
        return ParagraphShapes(doc, scope, shape);
    }

    /// <summary>
    /// A null request selects the read-only path.
    /// </summary>
    public IReadOnlyList<ParagraphShapeChange> ReadParagraphShapes(
        HwpDocumentInfo doc, ParagraphShapeScope scope)
        => ParagraphShapes(doc, scope, null);
}
