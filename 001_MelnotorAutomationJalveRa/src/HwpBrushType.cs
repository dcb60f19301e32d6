namespace Melnotor.Automation.JalveRa
{
    public enum HwpBrushType
    {
        /// <summary>
        /// Values are sent as numbers; the comments give the fill each one stands for.
        /// </summary>
        none = 0, //메뉴지
        colorOrShape = 1, //단색
        picture = 2, //그림
        gradation = 3 //그라데이션
    }
}
