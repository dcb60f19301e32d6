// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.33.cs, lines 84-99: SetHeader through EnsureInHand/Active/EditHeaderFooter/GuardedUndo (another generation; SetHeader now runs InsertHeaderCopies, HwpComService.HeaderCopies)
            EnsureInHand(doc);
            object hwp = Active;
            var list = ResolveSectionIndex(hwp, doc.Section);
            ActivateDocument(doc);
            // The undo guard is opened before any edit so the whole header or footer replacement
            // can be undone as one step.
            var undo = GuardedUndo(hwp, $"{kind}: 0:{paragraph}{(pageType == "Both" ? "" : $" ({pageType})")} 바꾸기");
            bool had = EditHeaderFooter(hwp, list, paragraph, footer, pageType, replace, out var seq);

            // 실제로 들어간 머리말/꼬리말을 그대로 돌려준다.
            string contents = HeaderFooterContents(hwp, list, paragraph, footer, seq);
            // This reassigns seq, so the result carries the sequence read after the edit, not the
            // one from EditHeaderFooter.
            int ctrlId = HeaderFooterCtrlId(hwp, list, paragraph, out seq);
            return new SetHeaderResult(contents, Apply: undo, PageType: HeaderFooterPageType(hwp, list, paragraph), DocumentId: ctrlId, ListIndex: list, Replaced: had,
                ParaIndex: paragraph, Footer: footer, Seq: seq);
