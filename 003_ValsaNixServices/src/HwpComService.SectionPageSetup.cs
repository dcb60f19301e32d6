/*
 * Reads the page setup in effect at a given paragraph by moving the caret there and filling a
 * section-definition parameter set from the "PageSetup" action's defaults.
 */
using System;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static SectionPageSetup PageSetupAt(dynamic hwp, int paragraph)
    {
        // Caret moves first so the defaults fetched below reflect this paragraph's position.
        hwp.SetPos(0, paragraph, 0);

        dynamic set = hwp.HParameterSet.HSecDef;
        // GetDefault fills the set without running the action, so the document stays unchanged.
        hwp.HAction.GetDefault("PageSetup", set.HSet);
        dynamic pdef = set.PageDef;

        // Landscape counts as true for any nonzero value.
        return new SectionPageSetup(
            HwpMm(pdef.PaperWidth),
            HwpMm(pdef.PaperHeight),
            Convert.ToInt32(pdef.Landscape) != 0,
            HwpMm(pdef.LeftMargin),
            HwpMm(pdef.RightMargin),
            HwpMm(pdef.TopMargin),
            HwpMm(pdef.BottomMargin),
            HwpMm(pdef.HeaderLen),
            HwpMm(pdef.FooterLen));
    }
}
