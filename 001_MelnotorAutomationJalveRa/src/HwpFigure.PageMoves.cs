/*
 * Pins a figure to the top or bottom of its page and sets its inside top and bottom margins,
 * either by editing and writing back its own property set or by running a shape-object dialog
 * action with a new parameter set.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        internal void MovePageUpper_NonRedo()
        {
            dynamic Prop = this.code.Properties;
            Prop.SetItem("TreatAsChar", 0); // 글자처럼 취급
            Prop.SetItem("VertRelTo", 1); // PAGE
            Prop.SetItem("VertAlign", 0); // TOP
            Prop.SetItem("HorzRelTo", 1);
            Prop.SetItem("HorzAlign", 1);
            var ShapeTable = Prop.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
            ShapeTable.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(0));
            // The margins mirror the other method: 0 mm top and 7 mm bottom here, against 7 mm top
            // and 0 mm bottom there.
            ShapeTable.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(7));
            this.code.Properties = Prop;
        }

        internal bool MovePageBottom_CaptionDelete()
        {
            dynamic? Prop = this.code.code.CreateAction("ShapeObjDialog");
            dynamic? roProp = Prop.CreateSet();
            roProp.SetItem("TreatAsChar", 0); // 글자처럼 취급
            roProp.SetItem("VertRelTo", 1); // PAGE
            roProp.SetItem("VertAlign", 2); // BOTTOM
            roProp.SetItem("HorzRelTo", 1);
            roProp.SetItem("HorzAlign", 1);
            var ShapeTable = roProp.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
            ShapeTable.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(7));
            ShapeTable.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(0));
            // Returns what Execute reports for the action run with roProp; this method never
            // writes the control's Properties.
            return Prop.Execute(roProp);
        }
    }
}
