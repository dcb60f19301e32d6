// Left out of the build: members that repeat others of the same class.
namespace Melnotor.Automation.JalveRa
{
    public partial class HwpFigure : HwpCtrl
    {
        // From HwpFigure.cs: placeholders for the late-bound OriginalSizeX (HwpFigure.2.cs) and Width (HwpFigure.4.cs).
        internal double OriginalSizeX { get; }

        internal double Width { get; set; }

        // From HwpFigure.4.cs: placeholder for the late-bound HeightRelTo (HwpFigure.3.cs).
        /// <summary>
        /// 개체 세로 위치의 배치 기준(77)
        /// 0(용지), 1(쪽), 2(문단)
        /// </summary>
        internal int HeightRelTo { get; set; }

    }
}
