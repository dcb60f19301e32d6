/*
 * Reads and writes a figure's size and margins through its property set, converting between HWP
 * units and millimetres. The view size is the original image size minus the crop offsets on both
 * sides. Setters that edit the property set write their changes and then assign the whole set back
 * to code.Properties.
 */
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        internal double ViewWidth
        {
            get
            {
                dynamic item = code.Properties;
                dynamic item2 = item.Item("ShapeDrawImageAttr");
                dynamic left = item2.Item("SkipLeft");
                dynamic right = item2.Item("SkipRight");
                dynamic orgx = item2.Item("OriginalSizeX");
                // The integer cast truncates before conversion. For example, OriginalSizeX 10000,
                // SkipLeft 1000 and SkipRight 500 give 8500 units.
                var result = (int)(orgx - left - right);
                return JalveRa.HwpUnitToMili(result);
            }
        }
        internal double ViewHeight
        {
            get
            {
                dynamic item = code.Properties;
                dynamic item2 = item.Item("ShapeDrawImageAttr");
                dynamic top = item2.Item("SkipTop");
                dynamic bottom = item2.Item("SkipBottom");
                dynamic orgy = item2.Item("OriginalSizeY");
                var result = (int)(orgy - top - bottom);
                return JalveRa.HwpUnitToMili(result);
            }
        }

        public void SetWidthNormal()
        {
            Width = this.hwp.GetPageWidth();
            // Setting ZoomY from ZoomX makes the vertical scale follow the horizontal one after
            // the width changes.
            ZoomY = ZoomX;
        }


        private void MoveIntoCaption()
        {
            // Selecting first anchors the move at this figure.
            Select();
            hwp.MovePos(14, 1);   // 다음사진의 캡션위치로 이동
        }


        internal double MarginTop
        {
            set
            {
                dynamic item = code.Properties;
                // Inside margins go into the image-attribute subset, while outside margins go onto
                // the parent set. Both get the same converted value.
                var item2 = item.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
                var unit = JalveRa.MiliToHwpUnit(value);
                item2.SetItem("InsideMarginTop", unit);   // 글자 안쪽여백 - 위쪽
                item.SetItem("OutsideMarginTop", unit);  //글자 바깥쪽여백 - 위쪽

                // The edited set, including its subset, is assigned back as one whole.
                code.Properties = item;
            }
        }

        internal double MarginBottom
        {
            set
            {
                dynamic item = code.Properties;
                var item2 = item.CreateItemSet("ShapeDrawImageAttr", "DrawImageAttr");
                // The value is converted separately for each margin, which yields identical units.
                item2.SetItem("InsideMarginBottom", JalveRa.MiliToHwpUnit(value));   // 글자 안쪽여백 - 아래쪽
                item.SetItem("OutsideMarginBottom", JalveRa.MiliToHwpUnit(value));  //글자 바깥쪽여백 - 아래쪽

                code.Properties = item;
            }
        }


        internal double Height
        {
            get
            {
                return JalveRa.HwpUnitToMili(code.GetItemInt("Height"));
            }
            set
            {
                var unit = JalveRa.MiliToHwpUnit(value);
                code.SetItem("Height", unit);
            }
        }

        internal int HeightRelTo
        {
            get
            {
                dynamic item = code.Properties;
                dynamic item2 = item.Item("HeightRelTo");
                // Returns the stored integer code unchanged.
                return (int)item2;
            }
            set
            {
                dynamic item = code.Properties;
                item.SetItem("HeightRelTo", value);
                code.Properties = item;
            }
        }
    }
}
