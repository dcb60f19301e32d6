/*
 * Eight page names valued 0 to 7: four margins, header and footer lengths, PaperWidth and
 * GutterLen.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetPageDef
    {
        TopMargin,
        BottomMargin,
        LeftMargin,
        RightMargin,
        HeaderLen,
        FooterLen,
        PaperWidth,
        GutterLen
    }
}
