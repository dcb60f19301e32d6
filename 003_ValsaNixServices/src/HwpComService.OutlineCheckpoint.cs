/*
 * Restores saved outline checkpoint blocks into the open document and reads the outline numbering
 * of each section, all through late-bound COM calls. RestoreOutlineCheckpoint checks every block's
 * paragraph against its saved fingerprint. It records the controls of those paragraphs, restores
 * the blocks from the highest paragraph down, and then deletes controls by how much each
 * paragraph's count grew. GetOutlineNumbering moves the caret to the start of each section to read
 * its numbering, and puts the caret back afterwards.
 */
using System.Runtime.InteropServices;
using ValsaNix.Models;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>문단의 개요 번호 문자열을 읽는다.</summary>
    internal static string OutlineNumberLabel(dynamic hwp, int paragraph)
    {
        // GetHeadingString reads the caret's paragraph, so the caret moves to section 0, offset 0
        // first; a null result becomes an empty string.
        hwp.SetPos(0, paragraph, 0);
        return ((string)hwp.GetHeadingString() ?? "").Trim();
    }

    /// <summary>개요 번호 방식 한 개를 적용한다.</summary>
    internal static void SetOutlineHead(dynamic hwp, int type, int level)
    {
        var paramSet = hwp.CreateAction("ParagraphShape");
        var item = paramSet.CreateSet();
        // GetDefault fills the set from the current paragraph shape, so only HeadingType and Level
        // are changed.
        paramSet.GetDefault(item);
        item.SetItem("HeadingType", type);
        item.SetItem("Level", level);
        if (!(bool)paramSet.Execute(item))
        {
            throw new InvalidOperationException("개요 번호 방식을 바꾸지 못했습니다.");
        }
    }

    public List<(int Paragraph, bool Verified)> RestoreOutlineCheckpoint(
        HwpDocumentInfo doc,
        IReadOnlyList<OutlineCheckpointBlock> blocks) => TraceCom($"RestoreOutlineCheckpoint(doc={doc.DocumentId}, {blocks.Count})", () =>
    {
        var result = OnDocumentKeepingCaret(doc, hwp =>
        {
            foreach (var block in blocks)
            {
                // Every block is checked before any is restored.
                Guard(hwp, 0, block.Paragraph, block.Paragraph, block.FingerprintAfter);
            }
            var checkpointSet = blocks.Select(b => b.Paragraph).ToHashSet();
            var controlsBefore = BodySectionControls(hwp, checkpointSet);

            // 아래에서 위로 하나씩 되돌린다.
            var verified = new List<(int, bool)>();
            // Restoring the highest paragraph first keeps the indices of lower blocks still
            // waiting from shifting; for blocks 3 and 7, block 7 goes first.
            foreach (var block in blocks.OrderByDescending(b => b.Paragraph))
            {
                int after = RestoreBlockText(hwp, 0, block.Paragraph, block.Paragraph, block.Xml);
                verified.Add((block.Paragraph, after == block.Paragraph));
                if (after != block.Paragraph)
                {
                    throw new InvalidOperationException(
                        $"문단 0:{block.Paragraph}을(를) 되돌리자 문단 수가 바뀌어 멈췄습니다. 한글에서 Ctrl+Z로 되돌리세요.");
                }
            }

            // 되돌리는 동안 늘어난 컨트롤 수만큼 지운다.
            foreach (var (paragraph, before) in BodySectionControls(hwp, checkpointSet))
            {
                int made;
                // A paragraph missing from the snapshot counts all its controls as new. Otherwise,
                // 2 before and 5 now gives made = 3, and entries 0 to 2 of the current list are
                // deleted.
                if (!controlsBefore.TryGetValue(paragraph, out var kept)) { made = before.Count; }
                else { made = before.Count - kept.Count; }

                for (int i = 0; i < made; i++)
                {
                    // A COM or binding failure on one deletion is ignored, so the remaining
                    // deletions still run.
                    try { ((dynamic)hwp).DeleteCtrl(before[i]); }
                    catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                }
            }
            return verified;
        });
        InvalidateCellBindings(doc.Key);
        return result;
    });

    /// <summary>구역마다 개요 번호 상태를 읽는다.</summary>
    public IReadOnlyList<OutlineNumberingSection> GetOutlineNumbering(HwpDocumentInfo doc) => TraceCom($"GetOutlineNumbering(doc={doc.DocumentId})", () =>
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        return OnActiveDocument(hwp, doc.DocumentId, () =>
        {
            // 캐럿 위치를 끝에 되돌린다.
            dynamic target = hwp.hwp.hwp;
            // The caret is saved here so the finally block can restore it even if reading throws.
            target.GetPos(out int sl, out int sp, out int sc);
            try
            {
                List<(int Index, int FirstParagraph, int Paragraphs)> sections = SectionStarts(target);
                return sections
                    .Select(st =>
                    {
                        target.SetPos(0, st.FirstParagraph, 0);
                        return new OutlineNumberingSection(st.Index, st.FirstParagraph, st.Paragraphs, ReadOutlineNumberingAtCaret(target));
                    })
                    .ToList();
            }
            finally
            {
                LeaveCaret(target, null, (sl, sp, sc));
            }
        });
    });
}
