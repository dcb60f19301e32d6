/*
 * Rows, Cols, HeightType, WidthType and TableProperties, valued 0 to 4.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetTableCreate
    {
        Rows,
        Cols,
        HeightType,
        WidthType,
        TableProperties
    }
}
