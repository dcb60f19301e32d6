using UglyToad.PdfPig.Content;

namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
    // A sheet counts as holding a page at full size down to this fit factor: about 3 mm short on
    // an A4 side, the slack Printed allows between sheet and page sizes.
    private const double UnityFitFactor = 0.985;

    /// <summary>The largest scale at which a page of the given size fits the sheet (mm).</summary>
    private static double FitFactor(double sheetWidthMm, double sheetHeightMm, (double W, double H) page) =>
        page.W <= 0 || page.H <= 0 ? 1 : Math.Min(sheetWidthMm / page.W, sheetHeightMm / page.H);

    /// <summary>The horizontal overlap of two (left, top, right, bottom) boxes; negative when apart.</summary>
    private static double OverlapX((double, double, double, double) a, (double, double, double, double) b) =>
        Math.Min(a.Item3, b.Item3) - Math.Max(a.Item1, b.Item1);

    /// <summary>Millimetres on the sheet to a pixel index of the page rendered at 150 dpi.</summary>
    private static int OfMm(double mm) => (int)(mm * 150 / 25.4);

    /// <summary>Whether a letter is printed on a sheet of the given height and width (mm).</summary>
    private static bool SheetLetter(Letter letter, double sheetHeightMm, double sheetWidthMm)
    {
        double x = letter.StartBaseLine.X * 0.35277777777777775, y = letter.StartBaseLine.Y * 0.35277777777777775;
        return x >= 0 && x < sheetWidthMm && y >= 0 && y < sheetHeightMm;
    }

    /// <summary>Whether a letter lies on the given half (0 = first, 1 = second) of a 2-up sheet whose
    /// halves are halfWidth × halfHeight: side by side when a half is narrower than the sheet,
    /// else stacked, the first half on top.</summary>
    private static bool SheetInk(Letter letter, double halfWidth, double halfHeight, double sheetWidthMm, int position)
    {
        double x = letter.StartBaseLine.X * 0.35277777777777775, y = letter.StartBaseLine.Y * 0.35277777777777775;
        bool sideBySide = halfWidth < sheetWidthMm - 0.01;
        // PDF y grows upwards, so the lower (second) stacked half holds the small y values.
        bool second = sideBySide ? x >= halfWidth : y < halfHeight;
        return position == 1 ? second : !second;
    }
}
