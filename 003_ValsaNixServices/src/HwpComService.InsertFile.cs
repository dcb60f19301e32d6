/*
 * Inserts the contents of a file on disk into an open HWP document, after a chosen body paragraph
 * or at the end, through the document's late-bound automation object. The work runs inside
 * TraceCom and OnActiveDocument. It first opens a new paragraph, page or section at the end of the
 * target paragraph, then runs the InsertFile action. It then works out which paragraphs came in,
 * using the change in paragraph count, section ids and a text match on the paragraph that used to
 * follow. It also reads the page setup of the first inserted paragraph, returns everything in an
 * InsertFileResult, and hands the caret to LeaveCaret on every exit from the inner work.
 */
using System.IO;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // ---------------- 그 밖에 HAction — 파일을 넣고(InsertFile) -------------

    public InsertFileResult InsertFile(HwpDocumentInfo doc, string file, int? after,
        bool newPage, bool keepSection, bool keepStyle,
        HwpxRange.PageSpec? page = null)
    {
        // The file is checked before any COM work starts, so a missing path fails without touching
        // the document.
        if (!File.Exists(file))
        {
            throw new FileNotFoundException("넣을 파일이 없습니다: " + file);
        }

        return TraceCom(
            $"InsertFile(doc={doc.DocumentId}, {Path.GetFileName(file)} → " +
            $"{(after.HasValue ? after.Value.ToString() : "end")}, section={keepSection})",
            () =>
            {
                var hwp = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                var result = OnActiveDocument(hwp, doc.DocumentId, () =>
                {
                    // pi is passed to the helper methods, while action is the same object used
                    // through dynamic binding for GetPos, SetPos, HAction and CreateAction.
                    object pi = hwp.hwp.hwp;
                    dynamic action = pi;

                    // The starting caret position is saved so it can be given to LeaveCaret as the
                    // fallback position when leaveAt has not been set.
                    action.GetPos(out int slistIdBefore, out int paraBefore, out int posBefore);
                    (int, int, int)? leaveAt = null;
                    try
                    {
                        action.HAction.Run("Cancel");
                        action.HAction.Run("Cancel");
                        int count = BodyParagraphCount(pi);
                        // With after null the target is the last body paragraph: a count of 10
                        // gives target 9, and any after outside 0..9 is rejected.
                        int target = after ?? count - 1;
                        if (target < 0 || target >= count)
                        {
                            throw new ArgumentException(
                                $"after {target}: 본문은 0~{count - 1}입니다(문서 끝은 \"end\").");
                        }

                        int pageBefore = (int)action.PageCount;
                        // Only the length is kept: paraLen is the character count of the target
                        // paragraph and becomes the in-paragraph offset for the caret.
                        ParagraphText(pi, 0, target, out _, out int paraLen);
                        int slistBefore = SectionOfPara(pi, target, paraLen).Item1;
                        // The compacted text of the paragraph after the target is kept so it can
                        // be found again after the insert; it is null when the target is the last
                        // paragraph, and the inserted range then runs to the document end.
                        string tail = target < count - 1
                            ? CompactText(Cp949Fix(ParagraphText(pi, 0, target + 1, out _, out _)))
                            : null;

                        action.HAction.Run("Cancel");
                        action.SetPos(0, target, paraLen);      // 문단 끝(문단 내 오프셋=문단 글자 수): 본문 시작이 아니라 문단의 끝에 둔다
                        string op = keepSection
                            // 구역을 넣을 때는 '구역 나누기'를 쓴다.
                            // JALVERA_INSERTFILE_MODE=direct 로 호출하면 시험용 '문단 나누기'+InsertFile 경로를 쓴다.
                            ? Environment.GetEnvironmentVariable("JALVERA_INSERTFILE_MODE") == "direct"
                                ? "BreakPara" : "BreakSection"
                            : (newPage ? "BreakPage" : "BreakPara");
                        // If the break reports failure nothing has been inserted yet, so the
                        // method stops before running InsertFile.
                        if (!(bool)action.HAction.Run(op))
                        {
                            throw new InvalidOperationException(
                                $"문단 0:{target} 뒤에 새 {(keepSection ? "구역" : "문단")}을 열지 못했습니다({op}).");
                        }
                        dynamic insert = action.CreateAction("InsertFile");
                        dynamic set = insert.CreateSet();
                        insert.GetDefault(set);
                        set.SetItem("FileName", file);
                        // Each Keep flag is passed as 1 or 0, and KeepCharshape, KeepParashape and
                        // KeepStyle all follow the single keepStyle argument.
                        set.SetItem("KeepSection", keepSection ? 1 : 0);
                        set.SetItem("KeepCharshape", keepStyle ? 1 : 0);
                        set.SetItem("KeepParashape", keepStyle ? 1 : 0);
                        set.SetItem("KeepStyle", keepStyle ? 1 : 0);
                        if (!(bool)insert.Execute(set))
                        {
                            // On failure, steps are undone until the paragraph count is back to
                            // count, which removes the paragraph opened by the break; 3 is passed
                            // as UndoUntil's last argument.
                            UndoUntil(pi, () => BodyParagraphCount(pi) == count,
                                "파일을 넣지 못했고, 열어 둔 새 문단도 되돌리지 못했습니다 — 한글에서 Ctrl+Z로 확인하세요.", 3);
                            throw new InvalidOperationException(
                                $"한글이 파일을 넣지 못했습니다(InsertFile): {Path.GetFileName(file)}. " +
                                "한글에서 열리는 파일인지 확인하세요.");
                        }

                        // 결과 위치: 실제로 늘어난 문단 수만큼 뒤로 민 뒤, 그 범위를 글로 다시 잡아 본다
                        int countAfter = BodyParagraphCount(pi);
                        // First estimate from counts: with count 10, target 4 and countAfter 15
                        // the range is 5..9, and the old paragraph 5 now sits at 10.
                        int firstInserted = target + 1;
                        int lastInserted = target + (countAfter - count);
                        string note = null, info = null;
                        if (keepSection)
                        {
                            SectionOfPara(pi, target, 0);
                            // The boundary is the first paragraph from target-1 up to target+2,
                            // clipped to 0 and countAfter-1, whose section list id is higher than
                            // the target's before the insert; it is -1 if none qualifies.
                            int boundary = Enumerable.Range(Math.Max(0, target - 1),
                                Math.Min(countAfter, target + 3) - Math.Max(0, target - 1))
                                .FirstOrDefault(p => SectionOfPara(pi, p, 0).Item1 > slistBefore, -1);
                            if (boundary >= 0)
                            {
                                firstInserted = boundary;
                                // When the boundary is at or before the target, the target
                                // paragraph became the first of the new section and one more
                                // paragraph is counted: target 4, delta 5 and boundary 4 give
                                // 4..9, while boundary 5 gives 5..9.
                                lastInserted = boundary + (countAfter - count)
                                    + (boundary <= target ? 1 : 0) - 1;
                            }
                            if (boundary >= 0 && boundary <= target)
                            {
                                info = $"이 문서 끝의 빈 문단 0:{target}이(가) 새 구역의 첫 문단이 되어 " +
                                    $"넣은 부분이 0:{boundary}부터입니다.";
                            }
                            // The page spec is applied only in the section path, and only to the
                            // first inserted paragraph.
                            if (page is not null)
                            {
                                ApplyPageSpec(pi, firstInserted, page);
                            }
                        }
                        if (tail is not null)
                        {
                            int expected = lastInserted + 1;
                            // Candidates run from firstInserted+1 to the last paragraph. Of those
                            // whose compacted text equals tail, the one closest to the count-based
                            // estimate wins, so repeated text elsewhere loses to the nearest
                            // match.
                            int next = Enumerable.Range(firstInserted + 1, Math.Max(0, countAfter - firstInserted - 1))
                                .Where(p => CompactText(Cp949Fix(
                                    ParagraphText(pi, 0, p, out _, out _))) == tail)
                                .OrderBy(p => Math.Abs(p - expected))
                                .FirstOrDefault(-1);
                            // Any match lies above firstInserted, so the range ends just before
                            // it; with no match the count-based lastInserted stays and a note says
                            // so.
                            if (next > firstInserted)
                            {
                                lastInserted = next - 1;
                            }
                            else
                            {
                                note = $"넣은 뒤 원래 다음 문단을 글로 찾지 못해 문단 수로 범위를 셌습니다" +
                                    $"(0:{firstInserted}~0:{lastInserted}) — get_structure로 확인하세요.";
                            }
                        }
                        else
                        {
                            lastInserted = countAfter - 1;     // 문서 끝에 넣었다: 더는 기준이 없다
                        }

                        string head = Cp949Fix(ParagraphText(
                            pi, 0, firstInserted, out _, out _));
                        string end = Cp949Fix(ParagraphText(
                            pi, 0, lastInserted, out _, out int endLen));

                        // 넣은 부분 첫 문단의 용지·여백을 읽어 둔다(읽지 못하면 null)
                        var (slistAfter, atSlist) = SectionOfPara(pi, firstInserted, 0);
                        object pageSetup = null;
                        try
                        {
                            // PageSetup defaults are read at the caret, so the caret is moved to
                            // the start of the first inserted paragraph first.
                            action.SetPos(0, firstInserted, 0);
                            dynamic pageAction = action.CreateAction("PageSetup");
                            dynamic set2 = pageAction.CreateSet();
                            pageAction.GetDefault(set2);
                            dynamic pd = set2.Item("PageDef");
                            double[] hwp5Pt = { HwpPt(pd, "PaperWidth"), HwpPt(pd, "PaperHeight") };
                            pageSetup = new
                            {
                                Paper = hwp5Pt,
                                Landscape = Convert.ToInt32(pd.Item("Landscape")) == 1,
                                Margins = new
                                {
                                    TopMargin = (double)HwpPt(pd, "TopMargin"), BottomMargin = (double)HwpPt(pd, "BottomMargin"),
                                    LeftMargin = (double)HwpPt(pd, "LeftMargin"), RightMargin = (double)HwpPt(pd, "RightMargin"),
                                    HeaderLen = (double)HwpPt(pd, "HeaderLen"), FooterLen = (double)HwpPt(pd, "FooterLen"),
                                },
                            };
                        }
                        catch (Exception ex) when (ex is COMException || ex is RuntimeBinderException)
                        {
                            // 읽지 못한 치수가 있으면 덮어쓰기보다 쓰지 않는 쪽을 택한다
                        }
                        // A note set here replaces any note from the tail search; it reports that
                        // section mode did not raise the section id.
                        if (keepSection && slistAfter <= slistBefore)
                        {
                            note = $"구역이 늘지 않았습니다(전 {slistBefore}, 후 {slistAfter}) — 원본 용지·여백이 따로 적용되지 않았을 수 있습니다.";
                        }

                        // On success the caret is left at the end of the last inserted paragraph,
                        // endLen being its character count.
                        leaveAt = (0, lastInserted, endLen);
                        return new InsertFileResult(firstInserted, lastInserted, count, countAfter, pageBefore, (int)action.PageCount,
                            slistBefore, slistAfter, atSlist, Clip(OneLine(head)), Clip(OneLine(end)))
                        {
                            PageSetup = pageSetup, Note = note, Info = info,
                        };
                    }
                    finally
                    {
                        // Runs on success and on every exception; leaveAt is still null if
                        // anything threw before it was set.
                        LeaveCaret(pi, leaveAt, (slistIdBefore, paraBefore, posBefore));
                    }
                });
                // Cell bindings for this document key are invalidated only after the inner work
                // has returned without throwing.
                InvalidateCellBindings(doc.Key);
                return result;
            });
    }

}
