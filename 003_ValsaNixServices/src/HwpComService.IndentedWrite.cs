/*
 * Writes multi-line text into a document's active Hangul window over COM, one paragraph per line,
 * then gives bullet-prefixed lines a hanging indent. The caret position is recorded before the
 * insert, and paragraph startPara + i is taken to hold lines[i]. The caret is put back at the end
 * of the inserted text afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Moves the caret to the start of the list and checks through GetPos that it really is in that
    /// list. It then runs MoveListEnd and returns that paragraph index, leaving the caret at the
    /// list end.
    /// </summary>
    private static int LastParagraph(dynamic hwp, int list)
    {
        if (!(bool)hwp.SetPos(list, 0, 0))
            throw new ArgumentException($"문단 목록 {list}이(가) 없습니다.");

        int foundList, para, pos;
        hwp.GetPos(out foundList, out para, out pos);
        if (foundList != list)
            throw new ArgumentException($"문단 목록 {list}이(가) 없습니다.");

        hwp.HAction.Run("MoveListEnd");
        hwp.GetPos(out foundList, out para, out pos);
        if (foundList != list)
            throw new InvalidOperationException($"문단 목록 {list}의 끝을 찾지 못했습니다.");
        return para;
    }

    /// <summary>
    /// 대상 한글 창 하나에 텍스트를 넣습니다.
    /// numEnter: 본문 뒤에 넣을 줄바꿈 횟수.
    /// </summary>
    public IReadOnlyList<HangingIndentResult> WriteTextIndented(
        HwpDocumentInfo doc, string text, int numEnter, bool hangingIndent = true)
    {
        // Rejects text with surrogate characters before any COM call, so nothing gets partly
        // inserted.
        if (text.Any(char.IsSurrogate))
            throw new ArgumentException("text has characters Hancom COM cannot insert");

        return TraceCom<IReadOnlyList<HangingIndentResult>>($"WriteTextIndented({text.Length}ch, enter={numEnter})", () =>
        {
        var hwp = FindHwpForDocument(doc.Key)
            ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
        return OnActiveDocument<IReadOnlyList<HangingIndentResult>>(hwp, doc.DocumentId, () =>
        {
        dynamic raw = hwp.hwp.hwp;
        // Turns CRLF and lone CR into LF, so "a\r\nb\rc" becomes three lines and three paragraphs.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        raw.GetPos(out int startList, out int startPara, out int startPos);
        var hangingIndentResults = new List<HangingIndentResult>();
        // Failures of BeginAction and EndAction are ignored, so the text is still written.
        try { raw.BeginAction("WriteText"); } catch { }
        try
        {
        for (int i = 0; i < lines.Length; i++)
        {
            // A break comes before each line after the first, so the first line joins the caret's
            // current paragraph.
            if (i > 0 && !(bool)raw.HAction.Run("BreakPara"))
                throw new InvalidOperationException("새 문단을 열지 못했습니다.");
            if (lines[i].Length > 0) OriginalFormComRunner.InsertText(raw, lines[i]);
        }
        for (int i = 0; i < numEnter; i++) raw.HAction.Run("BreakPara");
        }
        finally
        {
            try { raw.EndAction(); } catch { }
        }

        raw.GetPos(out int endList, out int endPara, out int endPos);
        // Paragraph indexes only match lines when the caret ends in the list where it started.
        if (!hangingIndent || endList != startList)
            return hangingIndentResults;
        try
        {
            // With startPara 5 and three lines, paragraphs 5 to 7 are checked; the endPara bound
            // stops the mapping from running past the inserted text.
            for (int i = 0; i < lines.Length && startPara + i <= endPara; i++)
            {
                if (BulletPrefixLength(lines[i]).HasValue)
                {
                    HangingIndentResult hangingIndentResult = HangingIndentIfStarts(
                        raw, startList, startPara + i, lines[i]);
                    // Lines whose result status is "moved" are left out of the returned list.
                    if (hangingIndentResult.Status != "moved")
                        hangingIndentResults.Add(hangingIndentResult);
                }
            }
        }
        finally
        {
            // Puts the caret back at the end of the inserted text even if indenting throws.
            raw.SetPos(endList, endPara, endPos);
        }
        return hangingIndentResults;
        });
        });
    }
}
