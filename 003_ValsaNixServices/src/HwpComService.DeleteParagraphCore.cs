/*
 * Deletes one paragraph of a list in a Hangul document through late-bound COM calls, but only
 * after its current text matches the text the caller expects. A paragraph holding controls is
 * refused unless every anchored control is of the kind the caller allowed: pictures, or drawing
 * objects ("gso"). The list's only paragraph is never removed; its allowed controls are deleted
 * instead. After each edit the affected text is read back, and any mismatch throws. The caret is
 * always put back in the finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Returns a result naming the surviving neighbours and joined notes. Any check that fails
    /// throws InvalidDataException or InvalidOperationException.
    /// </summary>
    private static DeleteParagraphResult DeleteParagraphCore(object h, int list, int paragraph, string expectedText, bool pictures, bool objects)
    {
        ((dynamic)h).GetPos(out int curList, out int curPara, out int curPos);
        (int, int, int)? caret = null;
        try
        {
            // ctrls and end come from ParagraphText, and end is reused later as the selection end
            // for this paragraph.
            string text = ParagraphText(h, list, paragraph, out int ctrls, out int end);
            if (OriginalFormJob.Normalize(text) != OriginalFormJob.Normalize(expectedText))
                throw new InvalidDataException($"문단 {list}:{paragraph}은(는) \"{Clip(text)}\"입니다. expectedText와 다르니 다시 읽으세요(get_cell_lines·get_document_layout).");

            int pictureCount = 0;
            string objectSummary = null;
            var anchored = new List<object>();
            // The paragraph is inspected when ctrls is positive or when end runs more than one
            // position past the text length.
            if (ctrls > 0 || end > text.Length + 1)
            {
                // When neither flag is set, anchored stays empty, so the check below always
                // refuses such a paragraph.
                anchored = pictures | objects ? ControlsAnchoredAt(h, list, paragraph) : new List<object>();
                // With objects set, only "gso" controls are allowed, even if pictures is also set.
                Func<object, bool> allowed = objects ? c => CtrlId(c) == "gso" : new Func<object, bool>(IsPicture);
                if (anchored.Count == 0 || anchored.Any(c => !allowed(c)))
                {
                    string reason = $"문단 {list}:{paragraph}에 표·그림·구역 정의 같은 개체가 있어 지우지 않습니다.";
                    string hint;
                    if (pictures || objects)
                    {
                        // Lists the disallowed control ids. It suggests objects:true only when
                        // pictures alone was set and every anchored control is "gso".
                        hint = anchored.Count != 0
                            ? " " + (objects ? "그리기 개체 아닌" : "그림 아닌") + " 개체: "
                              + string.Join(", ", anchored.Where(c => !allowed(c)).Select(c => CtrlId(c)).Distinct())
                              + (objects || !anchored.All(c => CtrlId(c) == "gso") ? "" : " — 글상자·도형이면 objects:true로 지울 수 있습니다.")
                            : "";
                    }
                    else
                    {
                        hint = " 그림만 든 문단이면 pictures:true, 글상자·도형이 든 문단이면 objects:true로 지울 수 있습니다.";
                    }
                    throw new InvalidOperationException(reason + hint);
                }
                if (objects)
                    objectSummary = string.Join(", ", anchored.GroupBy(c => ObjectName(c)).Select(g => $"{g.Key} {g.Count()}개"));
                else
                    pictureCount = anchored.Count;
            }

            // SetPos can succeed yet land in another list, so GetPos confirms the caret really
            // reached paragraph+1 of the same list.
            bool hasNext = (bool)((dynamic)h).SetPos(list, paragraph + 1, 0);
            if (hasNext)
            {
                ((dynamic)h).GetPos(out int nextList, out int nextPara, out int nextPos);
                hasNext = nextList == list && nextPara == paragraph + 1;
            }

            // A list's sole paragraph cannot go, so only its anchored controls are deleted and its
            // text must stay unchanged.
            if (paragraph == 0 && !hasNext && anchored.Count > 0)
            {
                int deleted = 0;
                foreach (object ctrl in anchored)
                {
                    if ((bool)((dynamic)h).DeleteCtrl(ctrl))
                        deleted++;
                }
                ((dynamic)h).HAction.Run("Cancel");
                // Recounts the allowed controls still anchored. Any left over, or changed text,
                // means the deletion was incomplete.
                int left = ControlsAnchoredAt(h, list, paragraph).Count(c => objects ? CtrlId(c) == "gso" : IsPicture(c));
                string textAfter = ParagraphText(h, list, paragraph, out _, out _);
                if (left > 0 || OriginalFormJob.Normalize(textAfter) != OriginalFormJob.Normalize(text))
                    throw new InvalidDataException($"문단 {list}:{paragraph}의 개체를 {deleted}개 지웠지만 {left}개가 남았거나 글이 달라졌습니다. 한글에서 확인하세요(Ctrl+Z).");
                // The caret goes to the top of the list. The result is flagged ObjectsOnly because
                // the paragraph itself remains.
                caret = (list, 0, 0);
                return new DeleteParagraphResult(list, paragraph, null, null,
                    "칸(목록)의 하나뿐인 문단이라 문단은 남기고 " + (objects ? "개체(" + objectSummary + ")" : $"그림 {deleted}개") + "만 지웠습니다"
                    + (text.Trim().Length > 0 ? " — 글은 그대로입니다." : " — 빈 칸이 되었습니다."))
                { ObjectsOnly = true };
            }

            if (paragraph == 0 && !hasNext)
                throw new InvalidOperationException($"문단 {list}:{paragraph}은(는) 그 목록(칸)의 하나뿐인 문단이라 지울 수 없습니다. 비우려면 set_paragraph_text에 text:\"\"를 주세요" + " (그림·글상자가 들어 있으면 pictures:true·objects:true로 그것만 지울 수 있습니다).");

            // Neighbour texts and looks are captured before the edit so they can be compared and
            // restored afterwards.
            string nextText = hasNext ? ParagraphText(h, list, paragraph + 1, out _, out _) : null;
            NeighbourLook previousLook = paragraph > 0 ? NeighbourLook.Read(h, list, paragraph - 1) : null;
            NeighbourLook nextLook = hasNext ? NeighbourLook.Read(h, list, paragraph + 1) : null;
            string prevText = null;
            if (paragraph > 0)
            {
                prevText = ParagraphText(h, list, paragraph - 1, out _, out int prevEnd);
                ((dynamic)h).SetPos(list, paragraph - 1, prevEnd);
                // Selecting from the end of paragraph-1 to the end of this paragraph takes the
                // break before it too. For paragraph 3 that is (2, prevEnd) to (3, end), so
                // paragraph 4 keeps its own break.
                if (!(bool)((dynamic)h).SelectText(paragraph - 1, prevEnd, paragraph, end))
                    throw new InvalidOperationException($"문단 {list}:{paragraph}을(를) 고르지 못했습니다.");
            }
            else
            {
                ((dynamic)h).SetPos(list, 0, 0);
                // The first paragraph has no break before it, so the selection runs from its start
                // to the start of paragraph 1.
                if (!(bool)((dynamic)h).SelectText(0, 0, 1, 0))
                    throw new InvalidOperationException($"문단 {list}:0을(를) 고르지 못했습니다.");
            }
            if (!(bool)((dynamic)h).HAction.Run("Delete"))
                throw new InvalidOperationException($"문단 {list}:{paragraph}을(를) 지우지 못했습니다.");
            ((dynamic)h).HAction.Run("Cancel");

            string prevAfter = paragraph > 0 ? ParagraphText(h, list, paragraph - 1, out _, out _) : null;
            // After the delete, the old paragraph+1 has moved up to index paragraph.
            string nextAfter = hasNext ? ParagraphText(h, list, paragraph, out _, out _) : null;
            if (prevAfter == null)
                prevAfter = "";
            if (OriginalFormJob.Normalize(prevAfter) != OriginalFormJob.Normalize(prevText ?? "")
                || OriginalFormJob.Normalize(nextAfter ?? "") != OriginalFormJob.Normalize(nextText ?? ""))
                throw new InvalidDataException($"문단 {list}:{paragraph}을(를) 지웠지만 앞뒤 문단이 달라졌습니다. 한글에서 확인하세요(Ctrl+Z).");

            // Non-short-circuit | makes both neighbours get their Restore call.
            bool restored = (previousLook?.Restore(h, list, paragraph - 1) ?? false) | (nextLook?.Restore(h, list, paragraph) ?? false);
            // < binds tighter than |, so paragraph-1 is checked when it exists, and index
            // paragraph only when a next paragraph moved up into it.
            List<EmptyNumberedParagraph> emptyNumbered = new[] { paragraph - 1, paragraph }
                .Where(p => p >= 0 && p < paragraph | hasNext)
                .Select(p => EmptyNumbered(h, list, p))
                .OfType<EmptyNumberedParagraph>()
                .ToList();
            // This caret overrides the fallback in finally: the previous paragraph with position
            // -1, or the top of the list.
            caret = paragraph > 0 ? (list, paragraph - 1, -1) : (list, 0, 0);

            NeighbourParagraph previous = paragraph > 0 ? new NeighbourParagraph(paragraph - 1, Clip(prevText)) : null;
            NeighbourParagraph next = hasNext ? new NeighbourParagraph(paragraph, Clip(nextText)) : null;
            string[] notes =
            {
                paragraph == 0 && !restored ? "다음 문단이 첫 문단 자리로 올라오며 첫 문단의 문단 모양을 이어받았습니다." : null,
                pictureCount > 0 ? $"그림 {pictureCount}개도 함께 지웠습니다." : null,
                !string.IsNullOrEmpty(objectSummary) ? "개체(" + objectSummary + ")도 함께 지웠습니다." : null,
                restored ? "한글이 앞(뒤) 문단에 지운 문단의 모양을 주어 원래 모양으로 되돌렸습니다." : null,
                emptyNumbered.Count > 0
                    ? $"BL020: 글 없는 문단 {string.Join("·", emptyNumbered.Select(e => e.Paragraph))}에 {emptyNumbered[0].Head}가 그려집니다(번호만 보이는 줄) — emptyNumbered의 fix를 보세요."
                    : null,
                (previousLook?.StyleWas ?? nextLook?.StyleWas) is int style
                    ? $"문단 {(previousLook?.StyleWas != null ? paragraph - 1 : paragraph)}의 스타일도 지운 문단의 것(스타일 {style})에서 원래대로 되돌렸습니다."
                    : null,
            };
            // Null notes are dropped, and an empty message becomes null.
            string message = string.Join(" ", notes.OfType<string>());
            return new DeleteParagraphResult(list, paragraph, previous, next, message.Length > 0 ? message : null)
            {
                EmptyNumbered = emptyNumbered.Count > 0 ? emptyNumbered : null
            };
        }
        finally
        {
            // caret is still null when an exception escapes, so the saved position is used
            // instead. It moves up one paragraph when it sat below the target in the same list,
            // and never goes below 0.
            LeaveCaret(h, caret, (curList, Math.Max(0, curList == list && curPara > paragraph ? curPara - 1 : curPara), 0));
        }
    }
}
