using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        internal HwpFigure GetCurrentSelectedFigure()
        {
            //엘리먼트가 선택된 엘리먼트 중에서 가장 왼쪽, 위에 있는 엘리먼트.

            HwpCtrl hc = CurSelectedCtrl;
            // Returns null when the selected control is not a figure; with nothing selected,
            // CurSelectedCtrl throws.
            if (hc.IsFigure())
            {
                return new HwpFigure(hc.code.code, this);
            }
            return null;
        }
    }
}
