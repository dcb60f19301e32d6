/*
 * Helpers that prepare spots for pictures in a Hangul document driven over COM. ControlsAnchoredAt
 * walks the control chain from HeadCtrl and keeps controls anchored at a given list and paragraph.
 * IsPicture filters controls through CtrlId and their description. OpenParagraphAfter checks the
 * target paragraph's text, breaks a new paragraph at its end and can then shape it.
 */
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

// 원본 서식 중 "그림": 사본 문서에 그림을 끼워 넣을 자리를 만든다.
public partial class HwpComService
{
    // 특정 앵커(리스트·문단)에 고정된 개체를 모은다.
    private static List<object> ControlsAnchoredAt(object hwp, int list, int para)
    {
        dynamic com = hwp;
        var controls = new List<object>();
        object? ctrl = com.HeadCtrl;
        while (ctrl is not null)
        {
            try
            {
                // Item1 of the anchor is compared with the list and Item2 with the paragraph; a
                // control whose COM calls fail is skipped so the walk continues.
                var anchor = OriginalFormComRunner.Anchor((object)((dynamic)ctrl).GetAnchorPos(0));
                if (anchor.Item1 == list && anchor.Item2 == para)
                {
                    controls.Add(ctrl);
                }
            }
            catch (COMException)
            {
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }

            // Advancing to the next control is outside the try, so a failure here ends the method
            // with an exception.
            ctrl = ((dynamic)ctrl).Next;
        }

        return controls;
    }

    private static string CtrlId(object ctrl)
    {
        try
        {
            // A null CtrlID becomes "", so callers compare against a string and never see null.
            return (string)((dynamic)ctrl).CtrlID ?? "";
        }
        catch (COMException)
        {
            return "";
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return "";
        }
    }

    // CtrlID가 "gso"이고 설명에 "그림"이 들어간 개체만 그림으로 본다.
    private static bool IsPicture(object ctrl)
    {
        // Non-"gso" controls return false before UserDesc is read.
        if (CtrlId(ctrl) != "gso")
        {
            return false;
        }

        try
        {
            return ((string)((dynamic)ctrl).UserDesc ?? "").Contains("그림");
        }
        catch (COMException)
        {
            return false;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
    }

    // 대상 문단 끝에 빈 문단을 만들고, 요청하면 정렬과 왼쪽 여백·들여쓰기 0을 적용한다.
    private static void OpenParagraphAfter(object hwp, PictureTarget target)
    {
        dynamic com = hwp;
        var before = ParagraphText(hwp, target.List, target.Paragraph, out _, out var endPos);
        // Both texts are normalized before comparing, and a mismatch throws before the document is
        // changed.
        if (target.ExpectedText is not null && OriginalFormJob.Normalize(before) != OriginalFormJob.Normalize(target.ExpectedText))
        {
            throw new InvalidDataException($"문단 {target.List}:{target.Paragraph}은(는) \"{Clip(before)}\"입니다. expectedText와 다르니 다시 읽으세요.");
        }

        com.HAction.Run("Cancel");
        com.HAction.Run("Cancel");
        com.SetPos(target.List, target.Paragraph, endPos);
        com.HAction.Run("BreakPara");
        int newList = 0, newPara = 0, newPos = 0;
        com.GetPos(out newList, out newPara, out newPos);
        // For target 0:5 the cursor must be 0:6:0; otherwise the break stays in the document and
        // the message tells the user to undo it.
        if (newList != target.List || newPara != target.Paragraph + 1 || newPos != 0)
        {
            throw new InvalidOperationException($"문단 {target.List}:{target.Paragraph} 뒤에 새 문단을 만들지 못했습니다(커서 {newList}:{newPara}:{newPos}). 한글에서 확인하세요(Ctrl+Z).");
        }

        if (target.Align is not null || target.ZeroMargins)
        {
            // With ZeroMargins, left margin and indent are sent as 0; otherwise both are null.
            ParagraphShapeAt(
                hwp,
                newList,
                newPara,
                new ParagraphShapeRequest(
                    target.Align,
                    LeftMarginPt: target.ZeroMargins ? 0 : null,
                    IndentPt: target.ZeroMargins ? 0 : null));
            // The cursor is put back at the start of the new paragraph after shaping.
            com.SetPos(newList, newPara, 0);
        }
    }
}
