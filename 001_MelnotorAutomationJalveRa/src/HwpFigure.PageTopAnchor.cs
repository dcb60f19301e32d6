/*
 * Sets a figure's placement and inner-margin properties, then applies them in a single
 * "ShapeObjDialog" action run. Both methods build the same property set in the same order.
 */
namespace Melnotor.Automation.JalveRa;

public partial class HwpFigure : HwpCtrl
{
    internal void MovePageUpper()
    {
        var a = code.code.CreateAction("ShapeObjDialog");

        // All values are written into this one set before Execute, so the action receives them
        // together.
        var pset = code.Properties;
        pset.SetItem("TreatAsChar", 0);
        pset.SetItem("VertRelTo", 1);
        pset.SetItem("VertAlign", 0);
        pset.SetItem("HorzRelTo", 1);
        pset.SetItem("HorzAlign", 1);

        // The margins go into an item set created from pset, so executing pset carries them as
        // well.
        var shrDrawImageAttr = pset.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
        shrDrawImageAttr.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(0));
        shrDrawImageAttr.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(7));


        a.Execute(pset);
    }
    /// <summary>
    /// Builds the same property set and action as MovePageUpper.
    /// </summary>
    internal void MovePageUpper_old()
    {
        var a = code.code.CreateAction("ShapeObjDialog");

        var pset = code.Properties;
        pset.SetItem("TreatAsChar", 0);
        pset.SetItem("VertRelTo", 1);
        pset.SetItem("VertAlign", 0);
        pset.SetItem("HorzRelTo", 1);
        pset.SetItem("HorzAlign", 1);

        var shrDrawImageAttr = pset.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
        shrDrawImageAttr.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(0));
        shrDrawImageAttr.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(7));


        a.Execute(pset);
    }
}
