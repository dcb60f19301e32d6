/*
 * Helpers for an HWP document service that drive a dynamic COM handle: they move the cursor,
 * adjust paragraph spacing and read back line counts, pages, sheets and property values. The page
 * and sheet probes call SetPos first and never restore the cursor, so they leave it at the probed
 * spot. SetSpacing's ref state caches the last delta and its line count.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static int SetSpacing(int delta, ref (dynamic h, int list, int para, int[] from, bool fewer, int want) a, ref (int set, int setLines) b)
    {
        // Reapplying the same delta returns the cached line count instead of recounting.
        if (delta == b.set) return b.setLines;
        // Each original spacing is shifted by delta and clamped; for example, 48 with a delta of 5
        // becomes 50.
        SetSpacings(a.h, a.list, a.para, a.from.Select(v => Math.Clamp(v + delta, MinFitSpacing, 50)).ToArray());
        b.set = delta;
        return b.setLines = Lines(a.h, a.list, a.para);
    }
    /// <summary>
    /// With fewer set, the target is met once the count drops to want or below; otherwise it is met
    /// once the count reaches want or above.
    /// </summary>
    private static bool AtOrOver(int n, ref (dynamic h, int list, int para, int[] from, bool fewer, int want) a) =>
        a.fewer ? n <= a.want : n >= a.want;

    /// <summary>Reads an HWPUNIT item and converts it to millimetres (one decimal).</summary>
    private static double ItemMm(string item, dynamic props) =>
        Math.Round(Convert.ToDouble(props.Item(item)) * 25.4 / 7200, 1);

    private static string Param(XDocument begin, string name) =>
        begin.Element(_ht + "parameters")?.Elements().FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value;

    private static void Set(object shape, string name, object value) =>
        shape.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, shape, [value]);

    private static int PageAt(int para, int pos, object h)
    {
        ((dynamic)h).SetPos(0, para, pos);
        // Adds one to the document info's CurrentPage value.
        return (int)((dynamic)h).XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
    }

    /// <summary>Page at the end of the paragraph before <paramref name="target"/>; null for the first paragraph.</summary>
    private static int? PageBefore(object h, int target)
    {
        if (target == 0)
            return null;
        // Only endPos is used, to place the cursor at the end of that paragraph.
        ParagraphText(h, 0, target - 1, out int unused, out int endPos);
        return PageAt(target - 1, endPos, h);
    }

    internal static string FingerprintOrEmpty(string x) => x != null ? FingerprintOf(x) : "";

    /// <summary>Elides text to a 40-char prefix.</summary>
    internal static string Elide(string s) => s.Length > 40 ? s[..40] + "…" : s;

    private static int SheetAt(int para, object h)
    {
        ((dynamic)h).SetPos(0, para, 0);
        // Falls back to 0 when no sheet is reported.
        return HancomPage.Sheet(h).GetValueOrDefault();
    }

    private static int IntOr(string name, int fallback, dynamic props)
    {
        try
        {
            // A null props object, a missing item, or any exception while reading or converting
            // yields fallback.
            return props is not null && (bool)props.ItemExist(name) ? Convert.ToInt32(props.Item(name)) : fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
