// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.52.cs, lines 68-153: InsertPageBreak through doc.hwp/OverlayColumns/EnsureOverlayColumns/ExpandCollapsedParagraph/PageContaining and a PageBreakResult { Page, IntendedPage, Saved } that saves the file (another generation; the tool now runs PageBreakAt, HwpComService.LostA.cs)
            dynamic hwp = doc.hwp.hwp;
            Activate(hwp);
            OverlayColumns.BackoutForSave(hwp);
            // `0:{paragraph}` 주소는 본문(Body) 문단 목록을 가리키는데, RHWP 변환 문단
            // 수에는 한글의 머리말·꼬리말·각주 본문 문단도 들어간다(실제 예: 머리말 3 +
            // 본문 48 = RHWP 51). 문단 수가 크게 다르면 본문 기준 B4 조각으로 바로
            // 전환해 페이지 경계가 명목상 정확해지게 한다.
            var bodyParas = BodyParagraphCount(hwp);
            if (bodyParas >= 0 && bodyParas != paragraph + 1)
                EnsureOverlayColumns(hwp);
            ExpandCollapsedParagraph(hwp, paragraph, after);

            if (!force && expectedText is not null)
            {
                var current = ParagraphText(hwp, paragraph);
                if (!TextMatches(current, expectedText))
                    throw new InvalidOperationException($"예상 문단을 찾지 못했습니다. HWP: [{Snippet(current)}], PDF: [{Snippet(expectedText)}]");
            }

            hwp.HAction.Run("MoveDocEnd");
            hwp.GetPos(out int endList, out int endPara, out int endPos);
            if (endList != 0)
            {
                hwp.SetPos(0, 0, 0);
                hwp.HAction.Run("MoveListEnd");
                hwp.GetPos(out endList, out endPara, out endPos);
            }

            // The page is read before the break is inserted, so the result reports the paragraph's
            // page as it was before the edit.
            var page = PageContaining(hwp, paragraph);
            if (remove)
            {
                hwp.SetPos(0, paragraph, 0);
                // Removal counts as done only when exactly one break control is removed. A missing
                // action key or any other count throws before the save.
                if (!HasKey(hwp, "BreakPageColumn") || hwp.HParameterSet.HBreakPageColumn.RemoveNoText(1) != 1)
                    throw new InvalidOperationException("문단 앞 나누기 컨트롤을 제거하지 못했습니다.");
            }
            else
            {
                if (after)
                {
                    hwp.SetPos(0, paragraph, 0);
                    hwp.HAction.Run("MoveParaEnd");
                    if (!hwp.HAction.Run("BreakPageColumn") || !hwp.HAction.Run("MoveLineEnd"))
                        throw new InvalidOperationException("문단 끝에서 줄바꿈 삽입에 실패했습니다.");
                }
                else
                {
                    // 문단 첫 위치에 나누기를 넣으면 그 문단은 다음 쪽에서 시작한다(머리말의
                    // '새 쪽에서 시작' 토글과 같은 효과). B4 뒤 B=1 서로게이트처럼 SetPos로
                    // 도달하지 않는 컨트롤 커서 위치는 커서의 실제 지점에 넣는다.
                    if (ReliableParagraphCaret(hwp, paragraph))
                    {
                        hwp.SetPos(0, paragraph, 0);
                        if (!hwp.HAction.Run("BreakPageColumn") || !hwp.HAction.Run("MoveLineEnd"))
                            throw new InvalidOperationException("문단 앞 줄바꿈 삽입에 실패했습니다.");
                    }
                    else
                    {
                        // Unlike the branch above, this path ignores the action results, so a
                        // failed insert here does not throw.
                        ParagraphIndex(hwp, paragraph);
                        hwp.HAction.Run("BreakPageColumn");
                        hwp.HAction.Run("MoveLineEnd");
                    }
                }
            }
            // The save runs on every path that reached this point, including forced inserts that
            // skipped the text check.
            hwp.Save();

            // ParagraphIndex moves the caret, so the caret position is saved first and restored
            // afterwards. This leaves the caret where the break was inserted.
            hwp.GetPos(out int list, out int para, out int pos);
            ParagraphIndex(hwp, paragraph);
            hwp.SetPos(list, para, pos);
            return new PageBreakResult
            {
                Page = page,
                // 사용자가 탭까지 "/hwp-breaks"로 넘기면 나중에 탭을 전환해 검증할 때
                // 다시 쓴다(그 시점의 현재 쪽과 무관하게 같은 쪽을 개별 검증하도록).
                IntendedPage = page,
                Saved = true
            };
        });
