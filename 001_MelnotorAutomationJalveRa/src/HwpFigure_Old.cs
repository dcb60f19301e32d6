/*
 * Selects a figure control through the document handle and works with its caption. Select moves
 * the cursor before the control and selects it, and HasCaption and MoveIntoCaption both start from
 * that selection.
 */
namespace Melnotor.Automation.JalveRa;

internal class HwpFigure_Old : HwpCtrl
{
    public HwpFigure_Old(object code, JalveRa hwp)
        : base(code, hwp)
    {
    }

    internal bool HasCaption()
    {
        Select();
        hwp.CreateActionAndParameterSet(Act.ShapeObjDialog, true);
        // True when the shape dialog parameter set, which is created just above, contains a
        // caption item.
        return hwp.SetItemExist((object)PsetShapeObjDialog.ShapeCaption);
    }

    internal void Select()
    {
        SetPosBefore();
        hwp.SelectCtrlFront();
    }

    internal void SelectCaption()
    {
        MoveIntoCaption();
        hwp.SelectAll();
    }

    internal bool SetWidthNormal()
    {
        GetSize();
        return true;
    }

    private int GetSize()
    {
        _ = base.code.Properties;
        hwp.GetItem((object)PsetShapeObject.Width);
        return 1;
    }

    private void MoveIntoCaption()
    {
        Select();
        hwp.MovePos(14, 1);
    }
}
