using System;
using System.Runtime.InteropServices;

using Melnotor.Automation.JalveRa;

using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    ///     문서를 들고 있지 않은 JalveRa-소유 한글을 모두 정리하고, 정리한 개수를 돌려준다.
    ///     JalveRa-소유 한글이 하나도 없으면 아무것도 건드리지 않는다.
    /// </summary>
    public int QuitEmptyOwned()
    {
        return TraceCom("QuitEmptyOwned", () => {
            var quit = 0;
            var owned = OwnedHancoms.List();
            // With no owned instances, the running apps are never enumerated.
            if (owned.Count == 0)
                return 0;
            foreach (var running in RunningApps())
            {
                var ownedPid = AppProcessId(running);
                // Only owned instances that hold no document are quit.
                if (!owned.Contains(ownedPid) || HoldsDocument(running))
                    continue;
                QuitOwned(ownedPid, running);
                quit++;
            }
            return quit;
        });
    }

    private void QuitOwned(int pid, JalveRa? found = null)
    {
        // Taking the instance out of the map first means a second call for the same pid cannot
        // quit or release it again.
        if (_ownedApps.TryRemove(pid, out var app))
        {
            dynamic hwp = app;
            // 문서 변경분은 버리고(Clear(1)) 종료한다.
            try { hwp.Clear(1); hwp.Quit(); }
            catch (Exception ex) { ComLog.Warn($"MelnotorHWP용 한글({pid})을 종료하지 못했습니다: {ex.Message}"); }
            // This releases the runtime wrapper even when Clear or Quit failed, so the process
            // reference is not held.
            try { Marshal.FinalReleaseComObject(app); } catch { }
        }
        else if (found is not null && OwnedHancoms.Contains(pid))
        {
            dynamic found_hwp = found.hwp.hwp;
            try { found_hwp.Clear(1); found_hwp.Quit(); }
            catch (Exception ex) { ComLog.Warn($"MelnotorHWP용 한글({pid})을 종료하지 못했습니다: {ex.Message}"); }
        }
        // The record is dropped even if quitting failed, so a failed instance is not retried
        // later.
        OwnedHancoms.Remove(pid);
    }

    public PageBreakResult InsertPageBreak(HwpDocumentInfo doc, int paragraph, bool after, bool remove, string? expectedText, bool force)
    {
        // This is checked before any COM call, so a negative index never touches the document.
        if (paragraph < 0)
            throw new ArgumentException("paragraph는 0 이상입니다.");
        return TraceCom($"InsertPageBreak(doc={doc.DocumentId}, 0:{paragraph}, {(after ? "after" : "before")}{(remove ? ", remove" : "")})", () => {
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
    }

    /// <summary>본문(Body) 문단 수. 문서 끝(본문 목록이 아니면 본문 목록 끝)의 문단 색인 + 1.</summary>
    internal static int BodyParagraphCount(dynamic hwp)
    {
        // This moves the caret to the document start and end, so a caller loses its caret
        // position.
        hwp.SetPos(0, 0, 0);
        hwp.HAction.Run("MoveDocEnd");
        hwp.GetPos(out int list, out int para, out int pos);
        if (list != 0)
        {
            hwp.SetPos(0, 0, 0);
            hwp.HAction.Run("MoveListEnd");
            hwp.GetPos(out list, out para, out pos);
        }
        // The paragraph index is zero-based, so a last body paragraph at index 47 gives a count of
        // 48.
        return para + 1;
    }
}
