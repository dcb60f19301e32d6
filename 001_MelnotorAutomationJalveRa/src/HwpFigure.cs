/*
 * Wraps one figure control: ZoomX reads and writes its horizontal scale from the control's
 * property set, while Select, HasCaption and SelectCaption move the cursor onto the figure or into
 * its caption before acting.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        internal double ZoomX
        {
            get
            {
                dynamic p = code!.Properties;
                dynamic width = p.Item("Width");
                dynamic drawImageAttr = p.Item("ShapeDrawImageAttr");
                dynamic left = drawImageAttr.Item("SkipLeft");
                dynamic right = drawImageAttr.Item("SkipRight");
                dynamic originalSizeX = drawImageAttr.Item("OriginalSizeX");

                // Scale is shown width over the uncropped source width, e.g. Width 3000,
                // OriginalSizeX 8000, SkipLeft 1000, SkipRight 1000 gives 3000 / 6000 = 0.5.
                return (double)width / (double)(originalSizeX - left - right);
            }
            set
            {
                dynamic p = code!.Properties;
                dynamic drawImageAttr = p.Item("ShapeDrawImageAttr");
                dynamic left = drawImageAttr.Item("SkipLeft");
                dynamic right = drawImageAttr.Item("SkipRight");
                dynamic originalSizeX = drawImageAttr.Item("OriginalSizeX");

                // Inverse of the getter: 0.5 × 6000 gives width 3000.
                double width = value * (double)(originalSizeX - left - right);
                p.SetItem("Width", width);
                code!.Properties = p;
            }
        }

        public HwpFigure(object code, JalveRa hwp) : base(code, hwp)
        {
        }

        internal bool HasCaption()
        {
            // The figure is selected before the dialog parameter set is created.
            Select();
            hwp.CreateActionAndParameterSet(Act.ShapeObjDialog, true);
            return hwp.SetItemExist(PsetShapeObjDialog.ShapeCaption);
        }

        internal void Select()
        {
            // The cursor is placed before the figure first, so the front-control selection takes
            // this figure.
            SetPosBefore();
            hwp.SelectCtrlFront();
        }

        internal void SelectCaption()
        {
            // Enters the caption first, so SelectAll covers the caption text.
            MoveIntoCaption();
            hwp.SelectAll();
        }
    }
}
