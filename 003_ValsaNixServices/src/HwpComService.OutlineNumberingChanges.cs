/*
 * Applies a batch of per-level outline numbering changes to every section of an open HWP document
 * through its COM automation object, and returns one result per section. In each section it reads
 * the current numbering at the section's first paragraph. It then loads the OutlineNumber defaults
 * at the first outline paragraph, patches them from the change list and executes them there. All
 * sections share one BeginAction/EndAction pair, and the caret goes back to its starting position
 * even when a section fails.
 */
using ValsaNix.Models;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static IReadOnlyList<OutlineNumberingSectionChange> ApplyOutlineNumberingChanges(Melnotor.Automation.JalveRa.JalveRa jalveRa, HwpDocumentInfo doc, IReadOnlyList<OutlineNumberingChange> changes)
    {
        // 개요 번호 모양 바꾸기: per section the OutlineNumber defaults are loaded, then
        // StrFormatLevelN / NumFormatLevelN / StartNumberN are replaced per level and
        // OutlineNumber is executed once per section.
        // Runs on the document that ChangeOutlineNumberingInDocument has made active.
        var shapes = new Func<List<OutlineNumberingSectionChange>>(() =>
        {
            dynamic hwp = jalveRa.hwp.hwp;

            // The caret position is saved here so the finally block can restore it, since every
            // SetPos below moves the caret.
            hwp.GetPos(out int originalList, out int originalPara, out int originalPos);
            var results = new List<OutlineNumberingSectionChange>();
            // One action for the whole batch, so Ctrl+Z returns to the pre-apply state.
            try { hwp.BeginAction("OutlineNumber"); } catch { }
            try
            {
                List<(int, int, int)> sectionStarts = SectionStarts(hwp);
                foreach (var (sec, firstParagraph, paragraphs) in sectionStarts)
                {
                    hwp.SetPos(0, firstParagraph, 0);
                    var current = ReadOutlineNumberingAtCaret(hwp);

                    // A section with no outline paragraph is skipped and reported with its
                    // unchanged numbering as both the before and after state.
                    int? anchorPara = FirstOutlineParagraph(hwp, firstParagraph, paragraphs);
                    if (anchorPara is not int anchor)
                    {
                        results.Add(new OutlineNumberingSectionChange(sec, firstParagraph, current, current)
                        {
                            Status = "no-outline-paragraph"
                        });
                        continue;
                    }
                    // This fingerprint is compared after execution to flag whether the anchor
                    // paragraph's own content changed.
                    string anchorFingerprint = BlockFingerprint(hwp, 0, anchor, anchor);

                    hwp.SetPos(0, anchor, 0);
                    dynamic hSecDef = hwp.HParameterSet.HSecDef;
                    hwp.HAction.GetDefault("OutlineNumber", hSecDef.HSet);
                    dynamic shape = hSecDef.OutlineShape;
                    foreach (var change in changes)
                    {
                        // Levels are 1-based in a change but 0-based in the item names, so Level 1
                        // writes StrFormatLevel0; a null field leaves that item at its loaded
                        // default.
                        int idx = change.Level - 1;
                        if (change.Format != null) shape.SetItem($"StrFormatLevel{idx}", change.Format);
                        // The number type is written as its index in OutlineNumberTypes, and a
                        // name missing from that array gives -1.
                        if (change.NumberType != null) shape.SetItem($"NumFormatLevel{idx}", Array.IndexOf(OutlineNumberTypes, change.NumberType));
                        if (change.Start is { } start) shape.SetItem($"StartNumber{idx}", start);
                    }

                    hSecDef.HSet.SetItem("ApplyClass", 24);
                    hSecDef.HSet.SetItem("ApplyTo", 2);
                    // A refusal throws at once, and the message says whether an earlier section
                    // was already applied.
                    if (!(bool)hwp.HAction.Execute("OutlineNumber", hSecDef.HSet))
                    {
                        throw new InvalidOperationException(
                            $"한글이 구역 {sec}의 개요 번호 모양 바꾸기를 거절했습니다(OutlineNumber 실행 실패)." +
                            (results.Any(r => r.Status == "applied") ? " 앞 구역은 바뀌었습니다(Ctrl+Z로 되돌림)." : " 문서는 바뀌지 않았습니다."));
                    }

                    bool anchorChanged = BlockFingerprint(hwp, 0, anchor, anchor) != anchorFingerprint;
                    // The after-state is read at the section's first paragraph, where the
                    // before-state was read, so the two can be compared.
                    hwp.SetPos(0, firstParagraph, 0);

                    var result = new OutlineNumberingSectionChange(sec, firstParagraph, current, ReadOutlineNumberingAtCaret(hwp))
                    {
                        Status = "applied",
                        Anchor = anchor,
                        AnchorChanged = anchorChanged ? true : null,
                    };
                    results.Add(result);
                }
            }
            finally
            {
                // Removable in HWP itself as well: the apply is one ordinary undo item.
                try { hwp.EndAction(); } catch { }
                LeaveCaret(hwp, null, (originalList, originalPara, originalPos));
            }
            return results;
        })();
        return shapes ?? throw new InvalidOperationException(
            changes.Count == 0 ? "개요 번호 모양 목록을 읽지 못했습니다." : "개요 번호 모양 바꾸기가 COM 작업을 시작하지 못했습니다.");
    }
}
