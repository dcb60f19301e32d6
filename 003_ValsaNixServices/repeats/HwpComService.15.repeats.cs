// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.15.cs, lines 102-184: CopyRange through RequireWindow/PastePlan/PdfPlugin/SetSectionData/LoadFileStore (another generation; CopyRange now runs CopyParagraphRange, HwpCom.Paragraphs.cs)
        {
            var window = RequireWindow(doc);
            window.SaveAs();

            int srcTop = TopLevelParagraph(doc.Hwp, from);
            // Both ends must share one top-level paragraph, or the copy would cut across a table
            // or text box.
            if (TopLevelParagraph(doc.Hwp, to) != srcTop)
                throw new InvalidOperationException("복사할 구간이 표·글상자 등 다른 문단으로 이어집니다.");

            string sel = SectionData(doc.Hwp, TopParagraphIndex(doc.Hwp, from));
            string orig = sel, data = orig;
            // A section with a single direct paragraph gets an empty trailing one appended. The
            // paste then always ends on a paragraph break.
            if (SectionParagraphs(sel).Count == 1) { data = WithTrailingEmptyParagraph(data); if (data != null) sel = data; }
            if (stripPictures)
                (data, _) = WithoutPictures(data);
            if (data != null) sel = data;
            // Null at this point means the section markup could not be reshaped, so nothing is
            // written.
            if (data == null) throw new InvalidOperationException("복사할 문단 구간의 구조를 읽지 못했습니다.");
            // The timestamp plus 6 GUID hex digits keeps concurrent payload names distinct within
            // one second.
            string payload = doc.WorkDir + "\\payload_" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N")[..6] + ".hwp";
            try
            {
                CreateDocument(payload);
                doc.Hwp.Run("Select All"); PdfPlugin.DeleteSelection(doc.Hwp);
                SetSectionData(doc.Hwp, 0, WithFirstPageBreak(sel).data);
                if (newPage) FillFormattingAtLineStart(doc.Hwp);
                Save(doc, payload);
            }
            finally { TryDeleteFile(payload); }

            try
            {
                string originFaces = FaceNames(doc.Hwp);
                window.MoveDocEnd();
                // The paragraph text must equal expectedFirstText exactly. Otherwise the copy is
                // refused before anything is pasted.
                if (!window.GoToParagraph(from) || window.ParagraphText() != expectedFirstText)
                    throw new InvalidOperationException("원본의 중간 복사는 from을 마지막 문단으로 두지 않으면 안전하지 않습니다.");

                var buffer = PastePlan.PasteEndLineSym(window);
                window.MoveDocEnd();
                TraceCom("MovePos", () => window.MovePos(20, 0, 0));

                window.EnterText("\n");
                TraceCom("Paste", () => window.Paste());
                // Face names captured before the paste are restored after it, so pasted fonts do
                // not replace the original list.
                RestoreFaceNames(doc.Hwp, originFaces);
                TraceCom("StrFaceName", () => doc.Hwp.Run("StrFaceName"));
                int parasAfter = 0;
                // If the count fails, it stays 0 rather than aborting a paste that already
                // happened.
                try { parasAfter = DocParagraphCount(doc.Hwp); } catch { }
                BorderAtCopiedParagraph(window, int.MaxValue, -1);
                string pasted = "";
                using (var ctx = PdfPlugin.TransientSelection(doc.Hwp))
                    if (ctx.Query("Paste"))
                        try { pasted = (doc.Hwp.GetTextFile("UNICODE", "")?.ToString() ?? "").Replace("\x03", "", StringComparison.Ordinal); }
                        catch { }

                window.SaveAs();
                int copiedParagraphs = stripPictures ? TopParagraphCount(sel) : CopiedParagraphCountFromWindow(window) - buffer;
                // When the current paragraph matches the pasted text with all whitespace removed,
                // one paragraph is treated as consumed and is subtracted from the count.
                int consumed = window.ParagraphText() == CompactText(pasted) ? 1 : 0;
                parasAfter -= consumed ;
                return new CopyRangeResult(copiedParagraphs, parasAfter, consumed);
            }
            catch
            {
                // On any failure the window is closed and the file is dropped from the store
                // before rethrowing. The next open therefore starts fresh.
                window.Close();
                var store = LoadFileStore();
                if (store.HwpFiles.Remove(new NormPath(doc.OriginalName)))
                    SaveFileStore(store);
                throw;
            }
        });
