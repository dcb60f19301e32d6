/*
 * Five paragraph-shape names valued 0 to 4, BreakNonLatinWord first and Level last.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetParagraphShape
    {
        BreakNonLatinWord,
        LeftMargin,
        AlignType,
        HeadingType,
        Level
    }
}
