/*
 * Kinds 0 to 5 are consecutive, while none and unDefined jump to 99 and 100.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum HwpNumberingType
    {
        page = 0,
        footNote = 1,
        endNote = 2,
        figure = 3,
        table = 4,
        equation = 5,
        none = 99,
        unDefined = 100
    }
}
