/*
 * Four outside margins then ShapeCaption, valued 0 to 4 in declaration order.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetTablePropertyDialog
    {
        OutsideMarginLeft,
        OutsideMarginRight,
        OutsideMarginTop,
        OutsideMarginBottom,
        ShapeCaption
    }
}
