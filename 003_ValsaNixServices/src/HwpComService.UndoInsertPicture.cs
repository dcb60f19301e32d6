/*
 * Reverses and replays a picture insertion in an open document, and saves and restores blocks of
 * paragraphs as XML. Undo selects the picture by its anchor and deletes it. If the insertion had
 * added a paragraph that is now empty, undo also merges that paragraph away. A position of -1 in
 * the undo result marks that case, and redo reads it as a negative pos to place the picture at
 * paragraph level again. Both public methods edit inside a document callback and then clear the
 * document's cached cell bindings.
 */
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>넣은 그림(<paramref name="nth"/>번째)을 골라 지운다. 그림을 넣으며 새 문단이 생겼고
    /// 그 문단이 비었으면 앞 문단 끝에서 문단도 지운다</summary>
    public (int, int, int, string) UndoInsertPicture(
        HwpDocumentInfo doc, int list, int para, int nth, bool newParagraph, string expected)
    {
        return TraceCom($"UndoInsertPicture(doc={doc.DocumentId}, {list}:{para})", () =>
        {
            (int, int, int, string) result = OnDocumentKeepingCaret<(int, int, int, string)>(doc, h =>
            {
                dynamic hwp = h;
                Guard(h, list, para, para, expected);
                object picture = NthPicture(h, list, para, nth);
                (int, int, int) anchor = OriginalFormComRunner.Anchor((object)((dynamic)picture).GetAnchorPos(0));
                hwp.SetPos(anchor.Item1, anchor.Item2, anchor.Item3);
                hwp.FindCtrl();
                object selected = hwp.CurSelectedCtrl;
                // Reading back the selected control's anchor confirms that FindCtrl picked the
                // same picture. Nothing has been deleted yet, so refusing here leaves the document
                // unchanged.
                if (selected == null ||
                    OriginalFormComRunner.Anchor((object)((dynamic)selected).GetAnchorPos(0)) != anchor)
                {
                    throw new UndoRefusedException("not_found", "넣은 그림을 고르지 못했습니다. 문서는 그대로입니다.");
                }
                if (!(bool)hwp.HAction.Run("Delete"))
                {
                    throw new InvalidOperationException("그림을 지우지 못했습니다. 문서는 그대로입니다.");
                }
                // The paragraph is removed only when it is not the first one and has no text and
                // no anchored controls left, so content added to it later is kept.
                if (newParagraph && para > 0 &&
                    ParagraphText(h, list, para, out _, out _).Length == 0 &&
                    ControlsAnchoredAt(h, list, para).Count == 0)
                {
                    // Running Delete at the end of the previous paragraph removes the paragraph
                    // break, which joins the empty paragraph into that one.
                    ParagraphText(h, list, para - 1, out _, out int end);
                    hwp.SetPos(list, para - 1, end);
                    hwp.HAction.Run("Delete");
                    return (list, para - 1, -1, BlockFingerprint(h, list, para - 1, para - 1));
                }
                return (list, para, anchor.Item3, BlockFingerprint(h, list, para, para));
            });
            InvalidateCellBindings(doc.Key);
            return result;
        });
    }

    /// <summary>지웠던 그림을 같은 자리에 다시 넣는다. <paramref name="pos"/>가 음수면 문단 단위로 넣는다</summary>
    public PicturePlacement RedoInsertPicture(
        HwpDocumentInfo doc, string path, int list, int para, int pos,
        double widthMm, double heightMm, int? align, string expected)
    {
        return TraceCom($"RedoInsertPicture(doc={doc.DocumentId}, {list}:{para})", () =>
        {
            if (!File.Exists(path))
            {
                throw new UndoRefusedException("not_found", "그림 파일이 없습니다: " + path);
            }
            JalveRa hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            PicturePlacement placement = OnActiveDocument<PicturePlacement>(hwp, doc.DocumentId, () =>
            {
                object h = hwp.hwp.hwp;
                Guard(h, list, para, para, expected);
                // A negative pos builds a paragraph-level target. Otherwise the caret is moved to
                // pos and the picture is placed there.
                PictureTarget? target = pos < 0 ? new PictureTarget(list, para, null, align, false) : null;
                if (target is null)
                {
                    ((dynamic)h).SetPos(list, para, pos);
                }
                (object control, PicturePlacement placed) = PlacePicture(h, path, true, widthMm, heightMm, null, target, false);
                return WithJournal(h, control, placed, target is not null);
            });
            InvalidateCellBindings(doc.Key);
            return placement;
        });
    }

    /// <summary>되돌리기 전에 문단 묶음(<paramref name="first"/>~<paramref name="last"/>)의 XML을 읽어 둔다.
    /// <paramref name="last"/>가 없으면 마지막 문단까지 읽는다</summary>
    internal static (string, int)? UndoBlockBefore(object hwp, int list, int first, int? last)
    {
        int end = last ?? LastParagraph(hwp, list);
        string? xml = ReadBlockXml(hwp, list, first, end, out bool empty);
        // An empty block is checked before null, so it gives an empty string. Null means no XML
        // could be read.
        if (empty)
        {
            return ("", end);
        }
        if (xml != null)
        {
            return (xml, end);
        }
        return null;
    }

    /// <summary>읽어 둔 XML로 문단 묶음을 되돌리고, 그 사이 늘어난 틀을 지운다. 되돌린 묶음의 마지막 문단을 돌려준다</summary>
    internal static int RestoreBlock(object hwp, int list, int first, int last, string xml)
    {
        dynamic com = hwp;
        int lastParagraph = LastParagraph(hwp, list);
        // Only applies in list 0 when paragraphs follow the block. For example, first 3 and last 4
        // span two paragraphs, so XML holding three top paragraphs is refused.
        if (list == 0 && last < lastParagraph)
        {
            int count = TopParagraphCount(xml);
            if (count > last - first + 1)
            {
                throw new UndoRefusedException("paragraphs",
                    $"문단 {list}:{first}~{last}에 원래 {count}문단을 되돌려 넣으면 뒤 문단 모양이 바뀌어 되돌리지 않았습니다. 한글에서 Ctrl+Z로 되돌리세요.");
            }
        }
        // Controls are counted before the restore so that the extra ones can be removed
        // afterwards. With 1 before and 3 after, indices 0 and 1 are deleted, and controls that
        // fail to delete stay.
        int before = SectionControls(hwp, list, first, last).Count;
        int end = RestoreBlockText(hwp, list, first, last, xml);
        List<object> controls = SectionControls(hwp, list, first, end);
        for (int index = 0; index < controls.Count - before; index++)
        {
            try
            {
                com.DeleteCtrl(controls[index]);
            }
            catch (Exception ex) when (ex is COMException || ex is RuntimeBinderException)
            {
                // 지우지 못한 틀은 그대로 둔다.
            }
        }
        // The returned end comes from RestoreBlockText and can differ from last.
        return end;
    }
}
