/*
 * Reads and changes a figure control's width and placement, and runs the ShapeObjDialog action to
 * resize the shape or move it to the top of the page. Each property accessor reads
 * code.Properties, gets or sets one item, and assigns the set back to code.Properties. Width is
 * converted with JalveRa.HwpUnitToMili and MiliToHwpUnit, while the action-based methods pass
 * their numbers through unchanged.
 */
using Melnotor.Automation.JalveRa;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        /// <summary>
        /// 개체 가로 위치의 배치 기준(77)
        /// 0(용지), 1(쪽), 2(단), 4(cell or column), 5(paper?)
        /// </summary>
        internal int WidthRelTo
        {
            get
            {
                dynamic properties = code.Properties;
                // The item comes back as dynamic, so it is cast to int.
                return (int)properties.Item("WidthRelTo");
            }
            set
            {
                dynamic properties = code.Properties;
                properties.SetItem("WidthRelTo", value);
                // Assigning the changed set back to code.Properties is the step that applies the
                // new value to the control.
                code.Properties = properties;
            }
        }

        internal double Width
        {
            get
            {
                dynamic properties = code.Properties;
                return JalveRa.HwpUnitToMili((int)properties.Item("Width"));
            }
            set
            {
                dynamic properties = code.Properties;
                int hwpunit = JalveRa.MiliToHwpUnit(value);
                properties.SetItem("Width", hwpunit);
                code.Properties = properties;
            }
        }

        internal void SetWidthRelToColum(int ratio)
        {
            // https://help.hancom.com/hwpctrl/v2.0.0.5/ko/action/OverridePictureWidthInCell.htm#Return%20Value
            // .Width와 .WidthRelTo는 같이 움직임.
            // WidthRelTo의 0은 용지(전체), 1은 쪽(inner),  2은 단(inner),(3? not used), 4은 열(cell)
            // 문서간 가져오기를 하여도, 아래 값이면 잘 변하지 않음.
            dynamic properties = code.Properties;
            properties.SetItem("WidthRelTo", 2); // 2(단)
            // Both items go into the same set before one write-back. For example, ratio 50 stores
            // 5000.
            properties.SetItem("Width", ratio * 100);
            code.Properties = properties;
        }
        internal bool SetHeightWidth_ActionBase(int height, int width)
        {
            // Builds the action and its parameter set on hwp. The SetItem calls below fill this
            // set, and Act_Execute_set runs it, so this must come first.
            hwp.CreateActionAndParameterSet(Act.ShapeObjDialog, true);

            hwp.SetItemExist("ShapeCaption");
            // The caption subset is built only when the set has a ShapeCaption item.
            if (hwp.SetItemExist("ShapeCaption"))
            {
                hwp.CreateActionAndParameterSetAndSubset(Act.ShapeObjDialog, PsetShapeObject.ShapeCaption, Pset.Caption, true, true);
                hwp.GetSubsetItemInt(PsetHCaptoin.Side);
            }

            hwp.SetItemExist("ShapeType");
            hwp.SetRemoveItem("ShapeType");

            hwp.SetItem("HeightRelTo", 2);
            // Width and height are stored as given, with no millimetre conversion.
            hwp.SetItem("Width", width);
            hwp.SetItem("Height", height);
            hwp.GetItem("ShapeType");

            return hwp.Act_Execute_set();
        }

        internal bool MovePageUpper_ActionBase()
        {
            // This path uses code.code directly. The set from CreateSet is filled and then passed
            // to Execute.
            var p = code.code.CreateAction("ShapeObjDialog");
            dynamic set = p.CreateSet();
            set.SetItem("TreatAsChar", 0);
            set.SetItem("VertRelTo", 1); //세로기준
            set.SetItem("VertAlign", 0); //세로배치 - 위
            set.SetItem("HorzRelTo", 1); //가로기준
            set.SetItem("HorzAlign", 1); //가로배치 - 가운데
            // The nested image set is filled in place, so its margins go with the same Execute
            // call.
            dynamic imageattr = set.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
            imageattr.SetItem("InsideMarginTop", JalveRa.MiliToHwpUnit(0));
            imageattr.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(7)); //이 값은 보류
            return p.Execute(set);
        }
    }
}
