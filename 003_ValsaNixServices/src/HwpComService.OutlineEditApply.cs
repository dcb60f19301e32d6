using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static void ApplyOne(object hwp, OutlineEdit e, List<string> applied,
        List<(string Key, string Reason)> skipped)
    {
        dynamic com = hwp;

        // 문단 텍스트와 본문 글자가 시작하는 위치를 읽는다.
        int startPos;
        var text = ParagraphText(hwp, 0, e.Paragraph, out startPos, out _);

        // 앞공백: 탭·공백·전각공백 몇 글자인지 센다.
        var leadingSpaceCount = text.TakeWhile(c => c is '\t' or ' ' or '\u3000').Count();

        // 캐럿을 문단 맨 앞으로 옮긴 뒤 문단 모양의 번호 종류와 수준을 읽어 둔다.
        com.SetPos(0, e.Paragraph, 0);

        // 번호 결정. 상호배타 2안이라 한 건에서 둘이 함께 진행되지 않는다.
        //  toAuto: 문단을 개요번호(1), Level=(Level-1) 로 바꾸면 한글이 자체 번호를 붙인다.
        //          줄 머리의 라벨과 한글이 붙인 라벨이 같을 때만 바꾸고, 적어 둔 라벨은 지운다.
        //  toManual: 머리 문단을 "본문"으로 돌려 자체 번호를 없앤 뒤, 라벨과 공백 하나(U+0020)를
        //          본문 시작 위치에 넣어 번호를 글자로 남긴다.
        // keep: 현재 형태를 그대로 둔다.
        var paraShape = com.ParaShape;
        int headingType = Convert.ToInt32(paraShape.Item("HeadingType"));
        int level = Convert.ToInt32(paraShape.Item("Level"));
        if (e.Numbering == "toAuto")
        {
            string label;
            // 줄 머리에 기대한 라벨이 있는지 먼저 확인한다.
            if (string.IsNullOrEmpty(e.NumberLabel) ||
                !text[leadingSpaceCount..].StartsWith(e.NumberLabel, StringComparison.Ordinal))
            {
                skipped.Add(("numbering", "marker-changed"));
                return;
            }
            SetOutlineHead(hwp, 1, e.Level - 1);
            try
            {
                label = OutlineNumberLabel(hwp, e.Paragraph);
            }
            finally
            {
                // Restoring the saved shape undoes the trial outline head, so the label comparison
                // never changes the paragraph; the finally also restores it when reading the label
                // throws.
                com.ParaShape = paraShape;
            }
            if (label != e.NumberLabel)
            {
                skipped.Add(("numbering", "numbering-mismatch"));
                return;
            }
            // 건 뒤에서 지울 길이: 라벨 + 그 뒤 붙은 공백. 삭제 전에 문서에서 읽는다.
            var trailing = text[(leadingSpaceCount + e.NumberLabel.Length)..]
                .TakeWhile(c => c is '\t' or ' ' or '\u3000').Count();
            // The marker becomes the label plus the spaces after it, with an empty replacement, so
            // the shared delete path below removes exactly what the automatic number will replace.
            e = e with { MarkerFrom = e.NumberLabel + text.Substring(leadingSpaceCount + e.NumberLabel.Length, trailing), MarkerTo = "" };
            // These are the final head values, applied only at the end, after the label text is
            // gone, so the paragraph never shows both numbers at once.
            headingType = 1;
            level = e.Level - 1;
        }
        else if (e.Numbering == "toManual")
        {
            // 개요번호가 아니거나 라벨이 없으면 본문으로 돌릴 수 없어 건너뛴다.
            if (headingType != 1 || string.IsNullOrEmpty(e.NumberLabel))
            {
                skipped.Add(("numbering", "numbering-unavailable"));
                return;
            }
            SetOutlineHead(hwp, 0, level);                // Outline 없음 → 본문
            headingType = 0;
            // Removing the outline head can move where the body text starts, so the text, start
            // position and leading count are read again before any selection.
            text = ParagraphText(hwp, 0, e.Paragraph, out startPos, out _);
            leadingSpaceCount = text.TakeWhile(c => c is '\t' or ' ' or '\u3000').Count();
        }

        // 표식: 줄 처음의 문자열. 비어 있으면 그대로 둔다.
        var hasMarker = false;
        if (e.MarkerTo is not null)
        {
            var markerFrom = e.MarkerFrom;
            if (markerFrom is { Length: > 0 } &&
                text[leadingSpaceCount..].StartsWith(markerFrom, StringComparison.Ordinal))
                hasMarker = true;
            else
                skipped.Add(("marker", "marker-changed"));
        }

        // 앞공백: 줄 처음 안의 탭·공백·전각공백. 없으면 그대로 둔다.
        var hasLeading = e.RemoveLeadingSpaces && leadingSpaceCount > 0;

        // 지울 길이(UTF-16 단위): 표식이 맞으면 앞공백과 표식, 아니면 앞공백만.
        var deleteLength = hasMarker ? leadingSpaceCount + e.MarkerFrom!.Length
                         : hasLeading ? leadingSpaceCount : 0;

        if (deleteLength > 0)
        {
            // Leading spaces are put back when they are not being removed, so a marker swap keeps
            // the original indentation.
            var head = (hasLeading ? "" : text.Substring(0, leadingSpaceCount)) + (hasMarker ? e.MarkerTo : "");

            if (!(bool)com.SelectText(e.Paragraph, startPos, e.Paragraph, startPos + deleteLength))
                throw new InvalidOperationException(
                    $"문단 0:{e.Paragraph} 앞 글자를 고르지 못했습니다.");

            // 고른 영역이 삭제 예상과 일치하는지 확인한다(불일치 시 건너뛴다)
            string? selected = null;
            try { selected = (string?)com.GetTextFile("UNICODE", "saveblock"); }
            catch (COMException) { }
            selected = selected?.TrimEnd('\r', '\n');
            // The block text is compared with the first deleteLength characters of the paragraph;
            // if reading it threw, selected stays null and the step is treated as a mismatch.
            if (selected != text.Substring(0, deleteLength))
            {
                com.HAction.Run("Cancel");
                // For toAuto, skipping only the marker would leave the written label next to the
                // automatic one, so the whole edit is abandoned.
                if (e.Numbering == "toAuto")
                {
                    // toAuto 는 라벨을 지우지 못하면 번호가 겹치므로, 읽어 둔 문단 모양으로
                    // 되돌리고 건 전체를 실패로 남긴다.
                    com.SetPos(0, e.Paragraph, 0);
                    com.ParaShape = paraShape;
                    skipped.Add(("numbering", "marker-position"));
                    return;
                }
                else
                {
                    if (hasMarker) skipped.Add(("marker", "marker-position"));
                    if (hasLeading) skipped.Add(("leadingSpaces", "marker-position"));
                }
            }
            else
            {
                com.HAction.Run("Delete");
                if (head.Length > 0) OriginalFormComRunner.InsertText(com, head);
                if (hasMarker) applied.Add("marker");
                // Numbering counts as applied for toAuto only after its label was actually deleted
                // here.
                if (hasMarker && e.Numbering == "toAuto") applied.Add("numbering");
                if (hasLeading) applied.Add("leadingSpaces");
            }
        }

        // 본문이 된 문단은 본문 글자 시작 위치에 라벨과 공백 하나를 넣는다.
        if (e.Numbering == "toManual")
        {
            // The insert position is read again because the delete and head insert above moved the
            // body start.
            ParagraphText(hwp, 0, e.Paragraph, out var insertPos, out _);
            com.SetPos(0, e.Paragraph, insertPos);
            OriginalFormComRunner.InsertText(com, e.NumberLabel + " ");
            applied.Add("numbering");
        }

        // 문단 스타일 — 다르면 문단 맨 앞에서 입히고 다시 읽어 확인한다.
        if (e.StyleId is { } sid && ReadStyleId(hwp, 0, e.Paragraph) != sid)
        {
            com.SetPos(0, e.Paragraph, 0);
            // The style is checked by reading it back, since a successful apply call alone is not
            // taken as proof.
            if (ApplyStyleAtCaret(hwp, sid) && ReadStyleId(hwp, 0, e.Paragraph) == sid)
                applied.Add("style");
            else
                skipped.Add(("style", "style-not-applied"));
        }

        // 글자모양 — 문단 글자 전체를 골라 요청한 값을 입히고 선택을 푼다.
        if (e.Shape is { IsEmpty: false } sh)
        {
            ParagraphText(hwp, 0, e.Paragraph, out var ss, out var se);
            // An empty paragraph has no characters to select, so the character shape step is
            // skipped without a record.
            if (se > ss)
            {
                if (!(bool)com.SelectText(e.Paragraph, ss, e.Paragraph, se))
                    throw new InvalidOperationException(
                        $"문단 0:{e.Paragraph}을(를) 고르지 못했습니다.");
                try
                {
                    if (sh.ApplyToSelection(hwp)) applied.Add("charShape");
                    else skipped.Add(("charShape", "char-shape-not-applied"));
                }
                finally
                {
                    // The selection is cancelled even when applying the shape throws, so later
                    // steps start from a caret.
                    com.HAction.Run("Cancel");
                }
            }
        }

        // 번호를 바꾼 문단은 머리 위치로 돌아가 개요 머리를 최종 값으로 맞춘다.
        if (e.Numbering != "keep")
        {
            com.SetPos(0, e.Paragraph, 0);
            // This runs last because the style step can reset the outline head.
            SetOutlineHead(hwp, headingType, level);                 // 마지막에 맞춘다
        }
    }
}
