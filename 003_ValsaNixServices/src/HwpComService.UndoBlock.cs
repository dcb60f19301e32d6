/*
 * Restores an earlier block of paragraphs in a document driven through a COM automation object.
 * UndoBlock does its work inside OnDocumentKeepingCaret: Guard checks the recorded fingerprint,
 * RestoreBlock puts the paragraphs back, and the restored range is fingerprinted. It then drops
 * the document's cell bindings. RestoreBlockText deletes a paragraph range and inserts HWPML2X
 * content in its place.
 */
using System;
using System.Collections.Generic;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// <paramref name="list"/>의 first~last 문단을 지우고, 그 자리에 <paramref name="xml"/>(HWPML2X)을 다시 넣는다.
    /// 지우기나 넣기에 실패하면 예외를 던진다. 돌려주는 값은 복원 후 마지막 문단 번호다.
    /// </summary>
    internal static int RestoreBlockText(object hwp, int list, int first, int last, string xml)
    {
        // dynamic lets the COM members resolve at run time.
        dynamic com = hwp;
        // Paragraph count taken before editing, so the count afterwards can shift the returned
        // last index.
        var before = LastParagraph(hwp, list);

        com.SetPos(list, last, 0);
        com.HAction.Run("MoveParaEnd");
        // endPos is the character offset at the end of the last paragraph, used as the end of the
        // selection.
        com.GetPos(out int curList, out int curPara, out int endPos);
        com.SetPos(list, first, 0);

        // A single empty paragraph (first == last, endPos 0) has nothing to select, so deletion is
        // skipped and only the insert runs.
        if (first != last || endPos != 0)
        {
            if (!(bool)com.SelectText(first, 0, last, endPos))
                throw new UndoRefusedException("not_found", $"문단 {list}:{first}~{last}을(를) 고르지 못했습니다. 문서는 그대로입니다.");

            if (!(bool)com.HAction.Run("Delete"))
            {
                // Cancel clears the selection left by SelectText before throwing.
                com.HAction.Run("Cancel");
                throw new InvalidOperationException("되돌릴 자리를 지우지 못했습니다. 문서는 그대로입니다.");
            }
        }

        // An empty xml leaves the range deleted with nothing put back.
        if (xml.Length > 0)
        {
            com.SetPos(list, first, 0);
            if (Convert.ToInt32(com.SetTextFile(xml, "HWPML2X", "insertfile")) == 0)
                throw new InvalidOperationException($"문단 {list}:{first}을(를) 지운 뒤 원래 내용을 넣지 못했습니다. 한글에서 Ctrl+Z로 지운 것을 되살리세요.");
        }

        // Moves last by the change in paragraph count: with last 5, before 10 and 12 afterwards,
        // the result is 7.
        return last + LastParagraph(hwp, list) - before;
    }

    /// <summary>
    /// first~last 문단에 걸린 구역 정의(secd)·단 정의(cold) 컨트롤을 모은다.
    /// </summary>
    private static List<object> SectionControls(object hwp, int list, int first, int last)
    {
        var found = new List<object>();
        // Both bounds are inclusive.
        for (var para = first; para <= last; para++)
        {
            foreach (var ctrl in ControlsAnchoredAt(hwp, list, para))
            {
                var id = CtrlId(ctrl);
                if (id == "secd" || id == "cold")
                    found.Add(ctrl);
            }
        }
        return found;
    }

    /// <summary>
    /// 기록한 지문을 확인한 뒤 한 블록을 되돌리고, 복원한 블록의 새 지문을 돌려준다.
    /// </summary>
    public (int affected, string newFingerprint, string actualFingerprint) UndoBlock(
        HwpDocumentInfo doc, int list, int first, int last, string xml, string expected) =>
        TraceCom($"UndoBlock(doc={doc.DocumentId}, {list}:{first}-{last})", () =>
        {
            var result = OnDocumentKeepingCaret(doc, hwp =>
            {
                var actual = Guard(hwp, list, first, last, expected);
                var affected = RestoreBlock(hwp, list, first, last, xml);
                // The new fingerprint spans first through the restored last paragraph, while
                // actual is what Guard returned before the edit.
                return (affected, BlockFingerprint(hwp, list, first, affected), actual);
            });

            // Runs after the document callback has returned.
            InvalidateCellBindings(doc.Key);
            return result;
        });
}
