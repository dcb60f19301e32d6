/*
 * Copies one PDF page into a new file and returns its size in millimetres. Optionally it first
 * checks the source page count and trims the page to a requested paper size. Values convert at 72
 * points per 25.4 mm.
 */
using static ValsaNix.Services.HiddenPdfConversion;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ValsaNix.Services;

public static class PdfPageExport
{
    public static (double WidthMm, double HeightMm) Extract(string source, int page, string output, int? expectedPages = null, PaperSize? paper = null)
    {
        using var input = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        if (expectedPages is { } expected && input.PageCount != expected) throw new InvalidOperationException("사본의 PDF 쪽 수가 달라졌습니다(" + input.PageCount + "/" + expected + "). 다시 읽어 주세요.");
        // page is 1-based.
        if (page is < 1 || page > input.PageCount) throw new ArgumentOutOfRangeException(nameof(page));
        using var result = new PdfDocument();
        var exported = result.AddPage(input.Pages[page - 1]);
        double width = exported.Width.Point, height = exported.Height.Point;
        // A PDF exporter's fixed supply paper cannot be enlarged without adding blank margins or inventing clipped content.
        if (paper is PaperSize requested)
        {
            double minimumW = requested.Width / 25.4 * 72.0, minimumH = requested.Height / 25.4 * 72.0;
            // Half a point of tolerance; a page smaller than the requested paper is refused rather
            // than enlarged.
            if (width + .5 < minimumW || height + .5 < minimumH)
                throw new InvalidOperationException($"프린터 공급 용지 {width * 25.4 / 72.0:0.##}×{height * 25.4 / 72.0:0.##}mm, 한컴 편집 용지 {requested.Width:0.##}×{requested.Height:0.##}mm: 공급 용지가 작아 잘린 PDF를 사용하지 않습니다.");
            // Keeps the top-left region: A4 (210×297 mm) becomes a box 595.28 pt wide reaching
            // 841.89 pt down from the top edge.
            var box = exported.MediaBox; var clipped = new PdfRectangle(new PdfSharp.Drawing.XPoint(box.X1, box.Y2 - minimumH), new PdfSharp.Drawing.XPoint(box.X1 + minimumW, box.Y2));
            exported.MediaBox = clipped; exported.CropBox = clipped; width = minimumW; height = minimumH;
        }
        result.Save(output);
        return (Math.Round(width * 25.4 / 72.0, 3), Math.Round(height * 25.4 / 72.0, 3));
    }
}
