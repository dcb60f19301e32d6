// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.53.cs, lines 126-138: PageNumberMap through OriginalFormComRunner.LeaveCaretAndSelection/SelectedText/GoToPage scripts and a 3-argument PrintedPageNumber (another generation; now PrintedPageNumbers, HwpComService.LostA.cs)
            // 쪽마다 GoToPage+선택 한 번 — 편집 중인 문서에서는 캐럿·선택을 들어냈다가 되돌린다.
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // Disposing restores the caret and selection after all pages are visited.
                using var _ = OriginalFormComRunner.LeaveCaretAndSelection(hwp.hwp.hwp);
                // A section that cannot be read is recorded as 0.
                int total = this.PageCount(hwp), section = SectionNumber(hwp.hwp.hwp) ?? 0;
                // Each sheet gets one GoToPage and paragraph selection, and the selected text is
                // parsed as a printed number; a null label means nothing readable was found there.
                return Enumerable.Range(1, total).Select(p => new PrintedPageNumber(section, p,
                    OriginalFormComRunner.SelectedText(hwp.hwp.hwp, $"GoToPage {p - 1} 0;Selection previousParagraph;Selection nextParagraph;Select All", HancomPage.MaxProbeChars)
                        ?.AsPrintedPageNumber())).ToList();
            });
