/*
 * Eleven cell-border names valued 0 to 10 with FillAttr as 0; the BorderWidth members run left,
 * right, top, bottom, unlike the BorderType members.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetCellBorder
    {
        FillAttr,
        BorderTypeTop,
        BorderTypeBottom,
        BorderTypeLeft,
        BorderTypeRight,
        TypeVert,
        TypeHorz,
        BorderWidthLeft,
        BorderWidthRight,
        BorderWidthTop,
        BorderWidthBottom
    }
}
