/*
 * Sets a figure's outer margins, inner margins and size through the "ShapeObjDialog" action. Each
 * method first calls Select, then fills code.Properties and runs the action with it. Margin values
 * go through JalveRa.MiliToHwpUnit. The single-value overloads and MarginZero call the
 * four-argument forms.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        internal bool OutsideMargin(double top, double bottom, double left, double right)
        {

            Select();
            dynamic pset = code.code.CreateAction("ShapeObjDialog");
            dynamic param = code.Properties;
            param.SetItem("OutsideMarginTop", JalveRa.MiliToHwpUnit(top));
            param.SetItem("OutsideMarginBottom", JalveRa.MiliToHwpUnit(bottom));
            param.SetItem("OutsideMarginLeft", JalveRa.MiliToHwpUnit(left));
            param.SetItem("OutsideMarginRight", JalveRa.MiliToHwpUnit(right));
            // Returns the action's Execute result.
            return pset.Execute(param);
        }
        internal bool OutsideMargin(double margin)
        {

            return OutsideMargin(margin, margin, margin, margin);
        }
        internal void MarginZero()
        {

            // Runs two separate select-and-execute passes and discards both results.
            InsideMargin(0);
            OutsideMargin(0);
        }
        internal bool InsideMargin(double top, double bottom, double left, double right)
        {

            Select();
            dynamic pset = code.code.CreateAction("ShapeObjDialog");
            dynamic param = code.Properties;
            // Inner margins go into a nested "ShapeDrawImageAttr" item set, not onto param
            // directly as the outer margins do.
            dynamic item = param.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
            item.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(top));
            item.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(bottom));
            item.SetItem("InsideMarginLeft", JalveRa.MiliToHwpUnit(left));
            item.SetItem("InsideMarginRight", JalveRa.MiliToHwpUnit(right));
            return pset.Execute(param);
        }
        internal bool InsideMargin(double margine)
        {

            return InsideMargin(margine, margine, margine, margine);
        }
        internal void SetSize(int figHeight, int figWidth)
        {

            Select();
            dynamic pset = code.code.CreateAction("ShapeObjDialog");
            dynamic param = code.Properties;
            // Width and height are set as given, without MiliToHwpUnit, and the Execute result is
            // not returned.
            param.SetItem("Width", figWidth);
            param.SetItem("Height", figHeight);
            pset.Execute(param);
        }
    }
}
