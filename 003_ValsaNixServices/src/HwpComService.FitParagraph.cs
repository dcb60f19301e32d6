/*
 * Replaces the text of one paragraph in an open Hangul document through its COM automation object
 * and reports how the result fits. FitParagraph first checks that the paragraph still reads as the
 * caller expects and contains no embedded objects. It then selects either the whole text span or
 * only the part that differs, and writes the new text. It carries over the first-letter look,
 * color, strikeout and superscript/subscript, and optionally answer styling, hanging indent and
 * paragraph shape. If the measured line count exceeds maxLines, it undoes the edit, and it always
 * restores the caret in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public (ParagraphFit Fit, bool Applied, HangingIndentResult? HangingIndent, ParagraphShapeChange? ParaShape, List<StyleFix>? Styles)
        FitParagraph(HwpDocumentInfo doc, int list, int paragraph, string text, int? color, bool colorHead,
            int? maxLines, bool answerStyle = false, bool keepCommon = false, bool hangingIndent = false,
            ParagraphShapeRequest? paraShape = null, string? expectedText = null)
    {
        object hwp = EnsureHwp(doc).hwp.hwp;
        dynamic com = hwp;
        // The caret is saved before any work so the finally block can hand it to LeaveCaret
        // whether the edit succeeds, throws or is undone.
        com.GetPos(out int savedList, out int savedPara, out int savedPos);
        (int, int, int)? done = null;
        try
        {
            // 대조 읽기·선택·글 넣기가 같은 순간의 문서를 본 것인지 확인한다.
            var before = ParagraphText(hwp, list, paragraph, out int start, out int end);
            if (OriginalFormJob.Normalize(before) != OriginalFormJob.Normalize(expectedText!))
            {
                throw new InvalidDataException($"문단 {list}:{paragraph}은(는) " +
                    $"\"{Clip(before)}\"입니다. expectedText와 다르니 다시 읽으세요(get_document_layout).");
            }
            // 글 사이에 표·그림이 있으면 그 자리 글은 id 없이 바꿀 수 없다. 한 줄이든 전체든 마찬가지다.
            if (end - start > before.Length + 1)
            {
                throw new InvalidOperationException(
                    $"문단 {list}:{paragraph}의 글 사이에 표·그림 같은 개체가 있어 글을 통째로 바꾸지 않습니다. find_replace를 쓰세요.");
            }

            // 글머리 글자는 문단 첫 글이 아니다. 주어진 글이 그 글자로 시작하면 글자 자리는 남겨 두고 그 다음부터 바꾼다.
            string bullet = before.Length > end - start ? BulletPrefixLength(before) is { } bp && bp <= before.Length - (end - start) ? before[..bp] : "" : "";
            if (bullet.Length > 0 && text.StartsWith(bullet.TrimEnd())) text = text[bullet.TrimEnd().Length..].TrimStart();
            // 덜 바꾸는 교정: 공통된 앞 머리·꼬리를 뺀다.
            string middle = before.Length >= end - start ? before[^(end - start)..] : before;
            int lead = 0, trail = 0;
            // Prefix and suffix matching needs keepCommon and a middle exactly as long as the
            // span. For example, with middle "abcXdef" and text "abcYdef", lead=3 and trail=3, and
            // only "Y" replaces "X". The trail bound of Length-lead stops the suffix from
            // overlapping the prefix.
            if (keepCommon && middle.Length == end - start && text.Length > 0)
            {
                while (lead < middle.Length && lead < text.Length && middle[lead] == text[lead]) lead++;
                while (trail < middle.Length - lead && trail < text.Length - lead && middle[^(1 + trail)] == text[^(1 + trail)]) trail++;
            }
            bool minimal = lead + trail > 0;
            int cs = start + lead, ce = end - trail;                     // 남길 앞 머리 뒤 ~ 남길 꼬리 앞
            string msg = minimal ? text[lead..(text.Length - trail)] : text;
            // Answer styling is used only for a whole-paragraph rewrite that starts at offset 0
            // with no explicit color.
            bool kept = answerStyle && color is null && text.Length > 0 && start == 0 && !minimal;
            var origStyles = kept ? ReadBlockStyles(hwp, list, paragraph, paragraph) : null;
            var look = origStyles != null ? AnswerLookNear(hwp, doc, list, paragraph, paragraph) : null;
            // 새 글은 양쪽에 붙은 스타일을 물려받는다. 앞머리만 남긴 덜바꿈은 그 앞머리를 받으니 양쪽을 본다.
            int lookAt = minimal ? (ce > cs ? cs : cs - 1) : start;
            var pos = !kept && msg.Length > 0 && end > start && lookAt >= start
                ? FirstLetterLook(hwp, list, paragraph, lookAt) : null;
            // Strikeout and script states are read before writing so the checks after writing can
            // tell whether the original span already had them.
            var strike = msg.Length > 0 && end > start
                ? StrikeoutOf(hwp, list, paragraph, start, end) : 0;
            var script1 = msg.Length > 0 && end > start
                ? ScriptOf(hwp, list, paragraph, start, end) : 0;
            com.SetPos(list, paragraph, cs);
            // Selecting is skipped for a pure insertion, where the caret at cs is enough.
            if (ce > cs && !(bool)com.SelectText(paragraph, cs, paragraph, ce))
                throw new InvalidDataException($"문단 {list}:{paragraph}의 바꿀 글을 고르지 못했습니다.");
            if (msg.Length > 0)
            {
                OriginalFormComRunner.InsertText(hwp, msg);
                if (pos is { } shape)
                {
                    // After insertion the caret sits just past the inserted text, so cs..srcPos
                    // selects exactly what was written.
                    com.GetPos(out int _, out int _, out int srcPos);
                    if (srcPos > cs && (bool)com.SelectText(paragraph, cs, paragraph, srcPos))
                    {
                        try
                        {
                            shape.Item1.Execute(shape.Item2);
                        }
                        finally { com.HAction.Run("Cancel"); com.SetPos(list, paragraph, srcPos); }
                    }
                }
                if (color is int textColor)
                {
                    com.GetPos(out int _, out int _, out int runPos);
                    // A whole rewrite starts coloring after the bullet in the new text unless
                    // colorHead asks to color it too.
                    int textStart = minimal ? cs : start + (colorHead ? 0 : BulletPrefixLength(text) ?? 0);
                    if (runPos > textStart)
                    {
                        if (!(bool)com.SelectText(paragraph, textStart, paragraph, runPos))
                            throw new InvalidDataException($"문단 {list}:{paragraph}에 쓴 글을 고르지 못했습니다.");
                        OriginalFormComRunner.SetColor(hwp, textColor);
                        com.HAction.Run("Cancel");
                    }
                }
            }
            else if (ce > cs)
            {
                // An empty msg with a non-empty selection means the change is a pure deletion.
                if (!(bool)com.HAction.Run("Delete")) throw new InvalidOperationException("Delete failed");
            }
            var after = ParagraphText(hwp, list, paragraph, out _, out _);
            // The paragraph must now read as the kept bullet plus the new text, or the caller is
            // told to check and undo by hand.
            if (OriginalFormJob.Normalize(after) != OriginalFormJob.Normalize(bullet + text))
                throw new InvalidDataException(
                    $"문단 {list}:{paragraph}에 썼지만 \"{Clip(after)}\"로 읽힙니다. 한글에서 확인하세요(Ctrl+Z).");

            done = (list, paragraph, -1);
            var styles = kept
                ? (origStyles == null
                    ? new List<StyleFix> { new(paragraph, 0, 0, "read", "", "") { Reason = "original runs unavailable; automatic styling not verified" } }
                    : AnswerStyle(hwp, list, origStyles, look, paragraph, paragraph))
                : null;
            string? struck = null, scripted = null;
            if (msg.Length > 0)
            {
                ParagraphText(hwp, list, paragraph, out int f, out int e);
                // A minimal edit checks only the inserted range cs..cs+msg.Length. A full rewrite
                // checks the whole new text span.
                var fo = minimal ? cs : f;
                var eo = minimal ? cs + msg.Length : e;
                var afterStrike = eo > fo ? StrikeoutOf(hwp, list, paragraph, fo, eo) : (int?)0;
                // Strikeout on the new text is left when the pre-write reading was 1, and is
                // otherwise removed.
                if (afterStrike != 0 && strike == 1)
                    struck = "kept";
                else if (afterStrike != 0)
                    if (HwpComService.ApplyTo(hwp, list, paragraph, fo, eo, new CharShapeRequest(Strikeout: false)))
                        struck = "removed";
                var afterScript = eo > fo ? ScriptOf(hwp, list, paragraph, fo, eo) : (int?)0;
                if (afterScript != 0 && script1 != 1)
                    if (HwpComService.ApplyTo(hwp, list, paragraph, fo, eo, new CharShapeRequest(Superscript: false, Subscript: false)))
                        scripted = "removed";
            }
            var hanging = hangingIndent ? HwpComService.HangingIndentAt(hwp, list, paragraph, null, null) : null;
            var shapeChange = paraShape is null ? null : HwpComService.ParagraphShapeAt(hwp, list, paragraph, paraShape);
            // Measurement takes the fit with strikeout and script outcomes, plus the lead/trail
            // counts when the minimal path was used.
            var fit = ParagraphFitReader.Measure(hwp, list, paragraph, null) with
                { Strikeout = struck, Script = scripted, KeptCommon = minimal ? new[] { lead, trail } : null };
            if (maxLines is int max && fit.LineCount > max)
            {
                // Undoes up to 8 steps until the paragraph reads as before. The hanging-indent
                // result is still returned, but paragraph shape and styles are dropped.
                HwpComService.UndoUntil(hwp,
                    () => OriginalFormJob.Normalize(ParagraphText(hwp, list, paragraph, out _, out _)) == OriginalFormJob.Normalize(before),
                    null, 8);
                return (fit, false, hanging, null, null);
            }
            // An empty style list is returned as null.
            return (fit, true, hanging, shapeChange, styles is { Count: > 0 } ? styles : null);
        }
        finally { LeaveCaret(hwp, done, (savedList, savedPara, savedPos)); }
    }
}
