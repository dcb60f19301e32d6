// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.117.cs, lines 21-34: the body DeleteParagraph ran on the document: it calls CountAttachedControls, DeleteAttachments and SelectMarkedToken, which exist nowhere, and builds a DeleteParagraphResult of another shape; DeleteParagraphCore (HwpComService.DeleteParagraphCore) does the job and gives the result McpPipeServer reads (neighbours, note, emptyNumbered, objectsOnly)
            if (list < 0 || paragraph < 0) throw new InvalidOperationException("삭제 위치가 올바르지 않습니다.");
            var before = ParagraphText(hwp, list, paragraph, out _, out _);
            // A mismatch aborts before anything is removed, so a stale position never deletes the
            // wrong paragraph.
            if (!OriginalFormJob.Normalize(before).Equals(OriginalFormJob.Normalize(expectedText), StringComparison.Ordinal)) throw new InvalidOperationException("행 ID가 가리키는 현재 문단 내용이 카드 원본과 다릅니다. 문서를 다시 스캔하세요.");
            var picCount = pictures ? CountAttachedControls(hwp, list, paragraph, new[] { "pic", "gso" }) : 0;
            var ctrlCount = objects ? CountAttachedControls(hwp, list, paragraph, new[] { "dokp", "objp" }) : 0;
            if (picCount > 0 || ctrlCount > 0) DeleteAttachments(hwp, list, paragraph, pictures, objects);
            // Text is read again because removing attachments can change it; if it no longer
            // matches, the marked token is selected instead.
            var after = ParagraphText(hwp, list, paragraph, out _, out _);
            if (!OriginalFormJob.Normalize(after).Equals(OriginalFormJob.Normalize(expectedText), StringComparison.Ordinal)) SelectMarkedToken(hwp, expectedText);
            hwp.Delete(1);
            return new DeleteParagraphResult(before, after, picCount, ctrlCount);
