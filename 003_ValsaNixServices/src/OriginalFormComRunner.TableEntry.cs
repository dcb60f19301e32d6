/*
 * Puts the HWP caret inside the given table control through COM automation. It moves to the
 * control's anchor and steps the control selection until the selected control has the same anchor,
 * then enters cell selection. If that fails or throws a COMException, it falls back to the raw
 * anchor position and reverse control selection. A final Cancel ends the selection state.
 */
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// HWP COM automation runner.
/// </summary>
public sealed partial class OriginalFormComRunner
{
    internal static void EnterTable(object hwp, object tableCtrl)
    {
        dynamic ctrl = tableCtrl;
        dynamic hwpDyn = hwp;
        var anchor = ctrl.GetAnchorPos(0);
        bool didEnter = false;
        try
        {
            (int, int, int) target = Anchor(anchor);
            if ((bool)hwpDyn.SetPosBySet(anchor))
            {
                if ((string)hwpDyn.FindCtrl() == "tbl")
                {
                    // 같은 앵커의 컨트롤을 만날 때까지 앞/뒤로 컨트롤 선택을 옮긴다.
                    for (var i = 0; i < 32 && hwpDyn.CurSelectedCtrl != null; i++)
                    {
                        (int, int, int) cur = Anchor(hwpDyn.CurSelectedCtrl.GetAnchorPos(0));
                        if (cur == target)
                        {
                            didEnter = (string)hwpDyn.CurSelectedCtrl.CtrlID == "tbl"
                                && (bool)hwpDyn.HAction.Run("ShapeObjTableSelCell");
                            break;
                        }
                        // A differing first anchor component means stepping further cannot reach
                        // the target, so the search stops.
                        if (cur.Item1 != target.Item1) break;
                        // Tuples compare item by item, so an anchor past the target steps backward
                        // and an earlier one steps forward.
                        if (!(bool)hwpDyn.HAction.Run(cur.CompareTo(target) > 0 ? "SelectCtrlReverse" : "SelectCtrlFront")) break;
                    }
                }
            }
        }
        catch (COMException)
        {
        }

        if (!didEnter)
        {
            // The fallback runs after any partial selection from the search, so that selection is
            // cancelled first.
            hwpDyn.HAction.Run("Cancel");
            hwpDyn.SetPos(Convert.ToInt32(anchor.Item("List")), Convert.ToInt32(anchor.Item("Para")), Convert.ToInt32(anchor.Item("Pos")));
            dynamic v = hwpDyn.ViewProperties;
            bool optionFlagSet = (Convert.ToInt32(v.Item("OptionFlag")) & 2) != 0;
            bool treatAsChar = Convert.ToBoolean(ctrl.Properties.Item("TreatAsChar"));
            if (optionFlagSet | treatAsChar)
            {
                hwpDyn.MovePos(16, 0, 0);
            }
            hwpDyn.HAction.Run("SelectCtrlReverse");
            hwpDyn.HAction.Run("ShapeObjTableSelCell");
        }
        hwpDyn.HAction.Run("Cancel");
    }
}
