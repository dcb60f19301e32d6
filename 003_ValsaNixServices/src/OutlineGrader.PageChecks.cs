/*
 * Checks PDF pages against a page outline: finding pages with nothing in the lower part, pages
 * whose paper size differs from the outline, and pages whose outline text appears in the PDF only
 * as vector paths. It also provides a grading entry that reads letters, images and bands from the
 * PDF and passes them to the shared grader. Each PDF check opens the document with PdfPig and
 * skips outline pages outside the document's page range. It swallows any exception and returns the
 * pages collected up to that point.
 */
using UglyToad.PdfPig;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    /// <summary>
    /// Returns false when the page has any line with a non-blank key, at any height. It also
    /// returns false when any image, path or band ends below 80.1% of the height; for example, with
    /// height 1000 anything past 801 counts.
    /// </summary>
    private static bool BlankTail(PdfAnalysisData data, int page, double height)
    {
        if ((data.Lines.TryGetValue(page, out var _r) &&
             _r.Any(r => !string.IsNullOrWhiteSpace(r.FlatKey))) ||
            (data.Images?.GetValueOrDefault(page) is { } im && im.Any(b => b.Bottom > height * 0.801)) ||
            (data.Paths?.GetValueOrDefault(page) is { } p && p.Any(b => b.Item2 > height * 0.801)) ||
            (data.Bands?.GetValueOrDefault(page) is { } br && br.Any(b => b.Bottom > height * 0.801)))
        {
            return false;
        }

        return true;
    }

    public static HashSet<int> PaperMismatches(string pdf,
        IReadOnlyList<PageOutline> outline, bool? largerJudged = null)
    {
        var printed = new HashSet<int>();
        try
        {
            using var doc = PdfDocument.Open(pdf);
            foreach (var page in outline)
            {
                if (page.Page < 1 || page.Page > doc.NumberOfPages)
                {
                    continue;
                }

                var pdfPage = doc.GetPage(page.Page);
                // PdfPig sizes are in points, and multiplying by 25.4/72 gives millimetres, so 595
                // pt becomes about 209.9 mm.
                double pw = pdfPage.Width * 25.4 / 72, ph = pdfPage.Height * 25.4 / 72;
                // Sorting each pair into short and long sides makes the comparison ignore
                // orientation.
                var (smallW, largeW) = pw < ph ? (pw, ph) : (ph, pw);
                var (smallH, largeH) = page.Width < page.Height
                    ? (page.Width, page.Height) : (page.Height, page.Width);
                // When larger paper is accepted, a PDF page at least as large on both sides,
                // within a 5 mm tolerance, is not flagged.
                if ((largerJudged ?? PaperLargerJudged) && smallW >= smallH - 5 && largeW >= largeH - 5)
                {
                    continue;
                }

                // A side that differs by more than 5 mm flags the page; for example, 216 against
                // 210 is flagged.
                if (Math.Abs(smallW - smallH) > 5 || Math.Abs(largeW - largeH) > 5)
                {
                    printed.Add(page.Page);
                }
            }
        }
        catch (Exception)
        {
        }

        return printed;
    }

    public static HashSet<int> TextlessPages(string pdf, IReadOnlyList<PageOutline> outline)
    {
        var missing = new HashSet<int>();
        try
        {
            using var doc = PdfDocument.Open(pdf);
            foreach (var page in outline)
            {
                if (page.Page < 1 || page.Page > doc.NumberOfPages)
                {
                    continue;
                }

                var length = page.Blocks
                    .SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
                    .Sum(l => Clean(l.Text).Length);
                // Pages whose outline holds fewer than 40 cleaned characters are skipped.
                if (length < 40)
                {
                    continue;
                }

                // 글자가 거의 없고 이미지 없이 경로만 많은 페이지를 텍스트 누락으로 수집
                var pdfPage = doc.GetPage(page.Page);
                int letters = pdfPage.Letters.Count(l => !string.IsNullOrWhiteSpace(l.Value));
                int imageCount = pdfPage.GetImages().Count();
                int pathCount = pdfPage.ExperimentalAccess.Paths.Count();
                // A page is flagged only when the PDF has under 5% of that many letters, no images
                // and at least 50 paths; a length of 400 needs fewer than 20 letters.
                if (letters >= 0.05 * length || imageCount > 0 || pathCount < 50)
                {
                    continue;
                }

                missing.Add(page.Page);
            }
        }
        catch (Exception)
        {
        }

        return missing;
    }

    internal static GradeResult GradeReference(
        IReadOnlyList<PageOutline> outline, string pdf, bool xCounted = false)
    {
        // Uses the first page's print setup, or the default setup when the outline is empty.
        var analysis = PdfPrecisePlacement.ReadLettersImagesAndBands(
            pdf, outline.Select(p => (p.Width, p.Height)).ToList(), outline.Count,
            outline.FirstOrDefault()?.Print ?? default(PrintSetup));
        // Reference grading passes appendUris as false.
        return GradeCore(outline,
            new PdfAnalysisData(analysis.Item1, analysis.Item2, analysis.Item3,
                analysis.Item4, analysis.Item5),
            xCounted, appendUris: false);
    }

}
