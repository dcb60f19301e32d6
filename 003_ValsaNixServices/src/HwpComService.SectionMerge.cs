using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 구역(BodySection) 목록 — backbone.get_sections와 같은 모양.
    private static List<BodySection> BodySections(dynamic hwp) => ((List<(int Index, int FirstParagraph, int Paragraphs)>)SectionStarts(hwp))
        .Select((s, i) => new BodySection(i, s.FirstParagraph, s.Paragraphs,
            Clip(OneLine(Cp949Fix(ParagraphText((object)hwp, 0, s.FirstParagraph, out _, out _)))), PageSetupAt(hwp, s.FirstParagraph)))
        .ToList();

    // ---- MergeSection — 섹션 합치기. ----
    // 개별 섹션(sectionIndex: 로컬)의 맨 앞 줄바꿈을 지워 앞 구역에 붙인다 — DeleteCtrl(첫 문단에서 구역 정의).
    // 바꾸기와 같은 냉정함으로(커밋 없이), 구역·문단 수나 이웃 문단의 글이 달라지면 자동 되돌림.
    public MergeSectionResult MergeSection(HwpDocumentInfo doc, int sectionIndex, string? expectedFirstText, bool dryRun)
        => TraceCom($"MergeSection(doc={doc.DocumentId}, s{sectionIndex}, dry={dryRun})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var result = OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic h = hwp.hwp.hwp;
                // The caret position is saved before any action so finally can put it back on
                // every path, including throws.
                h.GetPos(out int lb, out int la, out int lp);
                try
                {
                    // Cancel clears any selection so the reads and the control deletion start from
                    // a plain caret.
                    h.HAction.Run("Cancel"); // 앵커에 진입(03)
                    var before = BodySections((object)h);
                    if (before.Count < 2)
                    {
                        throw new ArgumentException("구역이 하나뿐이라 합칠 구역이 없습니다.");
                    }
                    // 구역 0은 원본의 맨 앞 구역이라 합칠 대상이 아니다(원본 로컬 번호).
                    if (sectionIndex < 1 || sectionIndex >= before.Count)
                    {
                        throw new ArgumentException($"sectionIndex는 1~{before.Count - 1}입니다(그 구역을 앞 구역에 합침; 구역은 0~{before.Count - 1}).");
                    }

                    var target = before[sectionIndex];
                    // Both sides are compacted before the substring test, so spacing differences
                    // alone do not reject the check; null skips it.
                    if (expectedFirstText != null && !CompactText(target.FirstText).Contains(CompactText(expectedFirstText)))
                    {
                        throw new ArgumentException($"구역 {sectionIndex}의 첫 문단이 expectedFirstText와 다릅니다(지금 「{target.FirstText}」). get_sections로 다시 확인하세요.");
                    }
                    int pages0 = (int)h.PageCount;
                    var left = before[before.Count - 1];
                    // Total paragraph count is the end of the last section; the merge must keep it
                    // unchanged, because deleting the definition must not remove or add a
                    // paragraph.
                    int lastFlat = left.FirstParagraph + left.Paragraphs;            // 합침 전 전체 문단 수
                    var prevSetup = before[sectionIndex - 1].PageSetup;

                    // A dry run returns the before state and both page setups without touching the
                    // document; the caret is still restored by finally.
                    if (dryRun)
                    {
                        return new MergeSectionResult(false, sectionIndex, before, null, pages0, null, lastFlat, null, prevSetup, target.PageSetup, null);
                    }

                    // 지울 대상: 구역 정의(secd) — 첫 문단에서 찾는다(조각 수와 무관).
                    var ctrls = BodySectionControls((object)h, new HashSet<int> { target.FirstParagraph });
                    var ids = ctrls.TryGetValue(target.FirstParagraph, out var cs) ? cs : new List<object>();
                    var secds = ids.Where(c => CtrlId(c) == "secd").ToList();
                    if (secds.Count != 1)
                    {
                        throw new InvalidOperationException($"구역 {sectionIndex}의 첫 문단(0:{target.FirstParagraph})에서 구역 정의를 찾지 못했습니다(찾은 것 {secds.Count}개).");
                    }

                    // 합치기 전 이웃 문단(최대 3개)의 글 — 합친 뒤 바뀌지 않았는지 비교한다.
                    var around = Enumerable.Range(Math.Max(0, target.FirstParagraph - 1), Math.Min(3, lastFlat - Math.Max(0, target.FirstParagraph - 1)))
                        .Select(p => (Para: p, Text: CompactText(Cp949Fix(ParagraphText((object)h, 0, p, out _, out _))))).ToList();

                    // Deletes only the section definition control found in the first paragraph; if
                    // exactly one is not found, the method throws before anything is changed, so
                    // nothing needs undoing.
                    bool deleted = (bool)h.DeleteCtrl(secds[0]); // 구역 정의만(옆의 글·표는 그대로)
                    if (!deleted)
                    {
                        throw new InvalidOperationException("한글이 구역 정의 지우기를 거절했습니다."); // finally가 커서 복원
                    }
                    h.HAction.Run("Cancel");                // 선택 상태를 앵커에 맞추기(03)

                    var after = BodySections((object)h);
                    int lastFlatAfter = after[after.Count - 1].FirstParagraph + after[after.Count - 1].Paragraphs;
                    string? problem = null;
                    if (after.Count != before.Count - 1)
                    {
                        problem = $"구역이 {before.Count} → {after.Count}개입니다";
                    }
                    else if (lastFlatAfter != lastFlat)
                    {
                        problem = $"문단이 {lastFlat} → {lastFlatAfter}개입니다";
                    }
                    else
                    {
                        // 합쳐진 첫 문단(앞 구역 끝 문단)의 글이 바뀌지 않아야 한다 — 줄바꿈을 정확히 지웠다는 증거.
                        var changed = around.Where(t => CompactText(Cp949Fix(ParagraphText((object)h, 0, t.Para, out _, out _))) != t.Text)
                            .Select(t => (int?)t.Para).FirstOrDefault();
                        if (changed != null)
                        {
                            problem = $"문단 0:{changed}의 글이 바뀌었습니다";
                        }
                    }
                    if (problem != null)
                    {
                        // Undo repeats until the section count is back to the original; if it
                        // never returns, that message is thrown instead, telling the user to check
                        // by hand.
                        UndoUntil((object)h, () => BodySections((object)h).Count == before.Count,
                            $"{problem}. 되돌리려 했지만 구역 수가 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.");
                        throw new InvalidOperationException($"{problem}. 합치기를 되돌렸습니다(문서는 전과 같음).");
                    }

                    var inherited = PageSetupAt(h, target.FirstParagraph);
                    // A differing page setup does not fail the merge; it is only reported as a
                    // note.
                    string? note = inherited != prevSetup ? "합친 부분의 쪽 설정이 앞 구역과 다르게 읽힙니다 — get_page_layout으로 확인하세요." : null;
                    return new MergeSectionResult(true, sectionIndex, before, after, pages0, (int)h.PageCount, lastFlat, lastFlatAfter,
                        prevSetup, target.PageSetup, inherited) { Note = note };
                }
                finally
                {
                    LeaveCaret(h, null, ((int)lb, (int)la, (int)lp));
                }
            });
            // Cell bindings are invalidated only after a real merge, because paragraph positions
            // shift; dry runs and failures keep them.
            if (result.Applied)
            {
                InvalidateCellBindings(doc.Key);
            }
            return result;
        });

    public NavigatorResult ReadNavigator(HwpDocumentInfo doc, bool fromHancom = false)
    {
        // 이동 가능한 파일로 읽기(harp/DocumentNavigator)는 외부에서 IR(글)을 따라 지침을 찾으려 할 때만,
        // 문서 관리자의 더 확실한 출처로 돌릴 수 없을 때만이다(fromHancom=false, 문서가 디스크에 있을 때만).
        bool canReadFile = !fromHancom && !string.IsNullOrEmpty(doc.FullName) && File.Exists(doc.FullName)
            && HancomFiles.Detect(doc.FullName).Format == "HWPX" && !IsDocumentModified(doc);

        if (canReadFile)
        {
            // HWPX에선 파일 원본을 그대로 파싱해도 안전하다(한글 표시와 IR 번호가 굵게까지 전부 확인된 경우가 대다수).
            return DocumentNavigator.Read(doc.FullName!, "저장된 파일");
        }
        // 문서 관리자의 스냅샷 또는 live 추정: 열린 문서에서 — 메뉴에 파일이 없어도(Document1.hwpx) 읽힌다.
        return TraceCom($"ReadNavigator({doc.FileName})", () => ReadHwpxSnapshotFile(
            FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
            doc.DocumentId, "jalvera_navigator",
            path => DocumentNavigator.Read(path, "한글 사본"), "HWPX", "lock:false"));
    }
}
