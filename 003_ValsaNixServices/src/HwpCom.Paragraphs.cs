/*
 * Duplicates a range of body paragraphs in the active Hangul document through COM. It validates
 * the range and the optional text guard, then selects the paragraphs and exports them as HWPML2X.
 * The selection reaches back to the previous paragraph's end when the caret cannot sit at offset
 * 0, and that extra paragraph is cut from the XML afterwards. The XML can be filtered through
 * WithoutPictures and WithFirstPageBreak, then inserted into a freshly opened paragraph after the
 * target. Source and copy texts are checked against a snapshot, with UndoUntil and an exception on
 * drift and a CopyRangeResult otherwise.
 */
using System;
using System.Linq;

namespace ValsaNix.Services;

public partial class HwpComService
{
    /// <summary>
    /// 본문 문단 <paramref name="from"/>~<paramref name="to"/>을 한컴 XML(HWPML2X)로 골라 받아, 문단 <paramref name="after"/>(없으면 문서 끝) 뒤에
    /// 새 문단(<paramref name="newPage"/>이면 새 쪽)을 열고 그 자리에 넣어 복제합니다.
    /// 문단 머리에 떠 있는 개체가 있으면 앞 문단 끝부터 고르고, 받은 XML에서 그 앞 문단을 뗍니다.
    /// 복제 뒤 원본이나 복제본 글이 어긋나면 복제를 되돌리고 예외를 냅니다. <paramref name="hwp"/>는 활성 문서의 한컴 COM 개체입니다.
    /// </summary>
    public CopyRangeResult CopyParagraphRange(object hwp, int from, int to, int? after, string? expectedFirstText, bool newPage, bool stripPictures)
    {
        dynamic com = hwp;
        // The starting caret is captured so the finally block can hand it to LeaveCaret whether
        // the copy succeeds or throws.
        com.GetPos(out int caretList, out int caretPara, out int caretPos);
        (int, int, int)? caretAfter = null;

        string Text(int p) => Cp949Fix(ParagraphText(hwp, 0, p, out _, out _));

        // This moves the caret as a side effect, and the page number comes from KeyIndicator's
        // third out value.
        int PageAt(int para, int pos)
        {
            com.SetPos(0, para, pos);
            com.KeyIndicator(out int _, out int _, out int page, out int _, out int _, out int _, out int _, out string _);
            return page;
        }

        try
        {
            com.HAction.Run("Cancel");
            com.HAction.Run("Cancel");
            var count = BodyParagraphCount(hwp);
            if (to >= count) throw new ArgumentException($"본문 문단 {to}이(가) 없습니다. 본문은 0~{count - 1}입니다.");
            // With after null the copy goes after the last paragraph, so a count of 10 gives 9.
            var insertAfter = after ?? count - 1;
            if (insertAfter < 0 || insertAfter >= count) throw new ArgumentException($"after {insertAfter}: 본문은 0~{count - 1}입니다(문서 끝은 \"end\").");
            var firstText = Cp949Fix(ParagraphText(hwp, 0, from, out _, out _));
            if (expectedFirstText is not null && !CompactText(firstText).Contains(CompactText(expectedFirstText)))
                throw new ArgumentException($"문단 0:{from}의 글이 expectedFirstText와 다릅니다(지금 「{Clip(firstText)}」). get_structure로 다시 확인하세요.");
            var lastText = Cp949Fix(ParagraphText(hwp, 0, to, out _, out var lastLen));
            int pageBefore = (int)com.PageCount;                                             // 비교는 글을 넣기 전의 쪽 수로 한다
            // This text snapshot is taken before anything changes and serves as the baseline for
            // both the drift check and the Restored undo test.
            var source = Enumerable.Range(from, to - from + 1).Select(Text).ToList();
            com.SetPos(0, from, 0);
            com.GetPos(out int startList, out int startPara, out int startPos);
            // 문단 머리로 옮긴 커서가 0에 서지 않으면(머리에 떠 있는 개체) 앞 문단 끝부터 고른다
            var needPad = from > 0 && startPara == from && startPos > 0;
            var byPads = from;
            var padLen = 0;
            if (needPad)
            {
                // padLen is the previous paragraph's length, so the selection starts at its end.
                // For example, from 5 with the caret landing at 5:2 selects from 4:padLen through
                // to:lastLen.
                ParagraphText(hwp, 0, from - 1, out _, out padLen);
                byPads = from - 1;
                com.HAction.Run("Cancel");
            }
            com.SetPos(0, byPads, padLen);
            if (!(bool)com.SelectText(byPads, padLen, to, lastLen))
                throw new InvalidOperationException($"문단 0:{from}~{to}을(를) 고르지 못했습니다.");
            var xml = (string?)com.GetTextFile("HWPML2X", "saveblock") ?? "";
            com.HAction.Run("Cancel");
            if (xml.Length == 0) throw new InvalidOperationException($"문단 0:{from}~{to}을(를) 한컴 XML로 받지 못했습니다.");
            if (needPad)
            {
                // The selection began in the previous paragraph, so that paragraph's tail comes
                // out of the XML. Keeping it would add one paragraph to the copy.
                xml = WithoutFirstParagraph(xml) ?? throw new InvalidOperationException(
                    $"문단 0:{from}의 앞 개체(떠 있는 표·그림)까지 고른 한컴 XML에서 앞 문단 끝을 떼지 못했습니다.");
            }
            var picturesRemoved = 0;
            if (stripPictures)
            {
                (xml, picturesRemoved) = WithoutPictures(xml);
            }
            ParagraphText(hwp, 0, insertAfter, out _, out var afterLen);
            com.HAction.Run("Cancel");
            com.SetPos(0, insertAfter, afterLen);
            // The break opens the empty paragraph at insertAfter+1 that receives the inserted XML.
            if (!(bool)com.HAction.Run(newPage ? "BreakPage" : "BreakPara"))
                throw new InvalidOperationException($"문단 0:{insertAfter} 뒤에 새 문단을 열지 못했습니다.");
            var pageBreak = false;
            if (newPage)
            {
                (xml, pageBreak) = WithFirstPageBreak(xml);
            }
            var hiddenHead = false;
            // A single top-level paragraph gets a trailing empty paragraph before insertion. The
            // leftover is cleaned up only if the count then grew by exactly 2.
            if (TopParagraphCount(xml) == 1 && WithTrailingEmptyParagraph(xml) is { } headed)
            {
                xml = headed;
                hiddenHead = true;
            }
            com.SetTextFile(xml, "HWPML2X", "insertfile");
            if (hiddenHead && BodyParagraphCount(hwp) == count + 2
                && Cp949Fix(ParagraphText(hwp, 0, insertAfter + 2, out _, out var headLen)).Trim().Length == 0
                && headLen == 0)
            {
                ParagraphText(hwp, 0, insertAfter + 1, out _, out var finalLen);
                com.HAction.Run("Cancel");
                // Delete at the end of the copied paragraph joins the empty paragraph that follows
                // into it, removing the extra line.
                com.SetPos(0, insertAfter + 1, finalLen);
                com.HAction.Run("Delete");
            }
            // As an example, with count 10, insertAfter 3 and 2 paragraphs added, pasted is 4 and
            // tail is 5.
            var added = BodyParagraphCount(hwp) - count;                                    // 추가된 문단 수
            var copied = to - from + 1;                                                      // 선택으로 고른 원본 문단 수
            var pasted = insertAfter + 1;                                                    // 복제본의 첫 문단 번호
            var tail = insertAfter + added;                                                  // 복제본의 끝 문단 번호
            var firstCopy = Cp949Fix(ParagraphText(hwp, 0, pasted, out _, out _));
            var lastCopy = added > 0 ? Cp949Fix(ParagraphText(hwp, 0, tail, out _, out _)) : "";
            string? notes = null;
            var span = source.Count;

            // UndoUntil keeps undoing until the paragraph count is back and the snapshot reads
            // again from its original position.
            bool Restored() => BodyParagraphCount(hwp) == count
                && Enumerable.Range(from, span).Select(Text).SequenceEqual(source);

            // For example, insertAfter 1, from 5 and span 3 push the source paragraphs to 8..10.
            var shift = insertAfter < from ? span : 0;                                       // 앞에 넣었으면 원본이 그만큼 밀린다
            var drift = added != span ? $"복제된 문단이 {added}개입니다(원본 {span}개)" : null;
            if (drift is null)
            {
                var nowSource = Enumerable.Range(from + shift, span).Select(Text).ToList();
                var copies = Enumerable.Range(pasted, span).Select(Text).ToList();
                // These counts are lengths of matching prefixes, so they also index the first
                // paragraph that differs.
                var sameSource = nowSource.Zip(source).TakeWhile(x => x.First == x.Second).Count();
                var sameCopy = copies.Zip(source).TakeWhile(x => x.First == x.Second).Count();
                drift = sameSource < span
                    ? $"원본 문단 0:{from + sameSource}의 글이 바뀌었습니다(전 「{Clip(source[sameSource])}」 → 지금 「{Clip(nowSource[sameSource])}」)"
                    : sameCopy < span
                        ? $"복제본 글이 원본과 다릅니다(문단 0:{pasted + sameCopy} 「{Clip(copies[sameCopy])}」, 원본 「{Clip(source[sameCopy])}」)"
                        : null;
            }
            // Drift never leaves a partial copy behind; the document is rolled back before the
            // exception is thrown.
            if (drift is not null)
            {
                UndoUntil(hwp, Restored, drift + ". 되돌리려 했지만 원래대로 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.", OutlineNumberingLevels);
                throw new InvalidOperationException(drift + ". 복제를 되돌렸습니다(문서는 복제 전 그대로). 표·그림이 문단에 떠 있으면 그 문단까지 범위에 넣었는지 확인하고 다시 부르세요.");
            }
            if (newPage && added > 0)
            {
                ParagraphText(hwp, 0, pasted - 1, out _, out var prevLen);
                // A missing page break in the XML, or a first copied paragraph not on a later
                // page, triggers the note.
                if (!pageBreak || PageAt(pasted, 0) <= PageAt(pasted - 1, prevLen))
                    notes = "복제본 첫 문단이 새 쪽에서 시작하지 않습니다 — insert_page_break로 넣으세요.";
            }
            // This check runs last, so its note replaces any page note.
            if (added != copied || CompactText(firstCopy) != CompactText(firstText) || CompactText(lastCopy) != CompactText(lastText))
                notes = $"복제한 문단이 {added}개입니다(원본 {copied}개). 첫 문단 「{Clip(firstCopy)}」·끝 문단 「{Clip(lastCopy)}」 — get_structure로 확인하고, 틀리면 Ctrl+Z.";
            int pageAfter = (int)com.PageCount;
            // caretAfter is set only on success, so a thrown exception leaves it null for
            // LeaveCaret.
            caretAfter = (0, tail, -1);
            return new CopyRangeResult(from, to, pasted, tail, count, BodyParagraphCount(hwp), pageBefore, pageAfter,
                Clip(OneLine(firstCopy)), Clip(OneLine(lastCopy)))
            {
                Note = notes,
                PicturesRemoved = picturesRemoved
            };
        }
        finally
        {
            LeaveCaret(hwp, caretAfter, (caretList, caretPara, caretPos));
        }
    }
}
