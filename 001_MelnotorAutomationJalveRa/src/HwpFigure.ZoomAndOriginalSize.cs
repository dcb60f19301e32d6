/*
 * Reads and sets a figure's vertical zoom and reads its original image size through the control's
 * property set, where ZoomY compares the figure height with the image's original height minus its
 * top and bottom trims, and the size getters return millimetres.
 */
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {

        /// <summary>
        /// 도형의 세로 확대비율을 구한다.
        /// </summary>
        internal double ZoomY
        {
            get
            {
                // For example, Height 6000 with OriginalSizeY 10000, SkipTop 1000 and SkipBottom
                // 1000 gives 6000 / 8000 = 0.75; both sides stay in raw HWP units.
                return (double)(code.Properties.Item("Height")) / (double)(code.Properties.Item("ShapeDrawImageAttr").Item("OriginalSizeY") - code.Properties.Item("ShapeDrawImageAttr").Item("SkipTop") - code.Properties.Item("ShapeDrawImageAttr").Item("SkipBottom"));
            }

            set
            {
                dynamic temp;
                temp = code.Properties;
                // Setting 0.75 on that image stores Height 6000, and the changed property set is
                // then assigned back to Properties.
                temp.SetItem("Height", value * (double)(temp.Item("ShapeDrawImageAttr").Item("OriginalSizeY") - temp.Item("ShapeDrawImageAttr").Item("SkipTop") - temp.Item("ShapeDrawImageAttr").Item("SkipBottom")));
                code.Properties = temp;
            }
        }

        /// <summary>
        /// 도형의 개체 너비(수정할 수 없음)
        /// </summary>
        internal double OriginalSizeX
        {
            get
            {
                return JalveRa.HwpUnitToMili((int)code.Properties.Item("ShapeDrawImageAttr").Item("OriginalSizeX"));
            }
        }

        /// <summary>
        /// 도형의 개체 높이(수정할 수 없음)
        /// </summary>
        internal double OriginalSizeY
        {
            get
            {
                return JalveRa.HwpUnitToMili((int)code.Properties.Item("ShapeDrawImageAttr").Item("OriginalSizeY"));
            }
        }


    }
}
