/*
 * Computes the vertical space, in millimetres rounded to one decimal, that the default page setup
 * leaves between margins, header and footer, but only when the caret is in list 0; otherwise it
 * returns null.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static double? AvailableHeightAtCaret(dynamic hwp)
    {
        try
        {
            hwp.GetPos(out int list, out int _, out int _);
            // A caret outside list 0 gets no height.
            if (list != 0) return null;
            dynamic setup = hwp.CreateAction("PageSetup").CreateSet();
            hwp.CreateAction("PageSetup").GetDefault(setup);
            dynamic pageDef = setup.Item("PageDef");
            bool landscape = Int(pageDef.Item("Landscape")) == 1;
            // In landscape the paper width serves as the vertical extent.
            int paperHeight = (int)(landscape ? Int(pageDef.Item("PaperWidth")) : Int(pageDef.Item("PaperHeight")));
            int avail = (int)(paperHeight - Int(pageDef.Item("TopMargin")) - Int(pageDef.Item("BottomMargin")) - Int(pageDef.Item("HeaderLen")) - Int(pageDef.Item("FooterLen")));
            return avail <= 0 ? null : Math.Round(avail / HwpPerMm, 1);
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // COM or late-binding failures give null.
            return null;
        }
    }
}
