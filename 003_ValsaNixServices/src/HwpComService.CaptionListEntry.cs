/*
 * Finds the list id of a control's caption by moving the hwp cursor from the control's anchor into
 * the caption and checking where it lands; any failed check throws InvalidOperationException.
 */
using System;
using Melnotor.Automation.JalveRa;
using ValsaNix.ViewModels;
using Microsoft.Win32;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// notList is a list id the result must not equal, and null turns that check off. The cursor is
    /// not restored, so it stays wherever the moves stopped, even when the method throws.
    /// </summary>
    private static int CaptionListOf(dynamic hwp, dynamic ctrl, int? notList)
    {
        int list = 0, para = 0, pos = 0;
        var a = hwp;
        (int listId, int paraId, int charPos) anchorBefore = OriginalFormComRunner.Anchor(ctrl.GetAnchorPos(0));
        a.SetPos(anchorBefore.listId, anchorBefore.paraId, anchorBefore.charPos);
        bool showsMarks = (Convert.ToInt32(a.ViewProperties.Item("OptionFlag")) & 2) != 0;
        bool treatAsChar = false;
        // A missing or unreadable TreatAsChar property leaves treatAsChar false.
        try
        {
            treatAsChar = Convert.ToBoolean(ctrl.Properties.Item("TreatAsChar"));
        }
        catch
        {
        }
        if (showsMarks | treatAsChar)
        {
            a.MovePos(16, 0, 0);
        }
        if (!(bool)a.MovePos(15, 0, 0))
        {
            throw new InvalidOperationException("캡션에 들어가지 못했습니다.");
        }
        a.GetPos(out list, out para, out pos);
        // Still being in the anchor's list means the move never reached a separate list.
        if (list == anchorBefore.listId || list == notList)
        {
            throw new InvalidOperationException("캡션 위치를 확인하지 못했습니다.");
        }
        object parent = a.ParentCtrl;
        if (parent == null)
        {
            throw new InvalidOperationException("들어간 캡션이 그 개체의 것인지 확인하지 못했습니다.");
        }
        (int p, int q, int r) = OriginalFormComRunner.Anchor((object)((dynamic)parent).GetAnchorPos(0));
        var (X, Y, Z) = anchorBefore;
        if (p != X || q != Y || r != Z) throw new InvalidOperationException("들어간 캡션이 그 개체의 것인지 확인하지 못했습니다.");
        return list;
    }
}
