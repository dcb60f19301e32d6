/*
 * Values do not follow declaration order: cell is 3 and ctrl 4, while range_by_f3, rectangle_range
 * and cells are 17 to 19.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum HwpSelectionMode
    {
        none = 0,
        range = 1,
        range_by_f3 = 17,
        rectangle_range = 18,
        cell = 3,
        cells = 19,
        ctrl = 4
    }
}
