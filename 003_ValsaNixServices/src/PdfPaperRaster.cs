/*
 * Renders a PDF page with Docnet into a bitmap cropped to a paper size, then cuts display frames
 * from that bitmap. Read returns a frozen page image sized to the paper at the given dpi. Frame
 * takes such an image and returns a fixed-size window at a pixel offset, gray wherever the image
 * runs out.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace ValsaNix.Services;

public static class PdfPaperRaster
{
    public static BitmapSource Read(string path, int index, double widthMm, double heightMm, int dpi = 200)
    {
        // A scale of dpi/72 renders each point as 200/72 ≈ 2.78 pixels at the default dpi.
        using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(dpi / 72d));
        using var page = reader.GetPageReader(index);
        // Paper size in pixels: 210 mm at 200 dpi is 210 / 25.4 × 200 ≈ 1653.5, rounded to 1654.
        int w = page.GetPageWidth(), h = page.GetPageHeight(), cw = (int)Math.Round(widthMm / 25.4 * dpi), ch = (int)Math.Round(heightMm / 25.4 * dpi);
        // Allows two pixels of rounding slack; a paper size larger than the rendered page is
        // rejected.
        if (cw <= 0 || ch <= 0 || cw > w + 2 || ch > h + 2) throw new InvalidOperationException("PDF 공급 용지가 실제 문서 용지보다 작습니다. 잘린 쪽을 늘려 표시하지 않습니다.");
        byte[] bgra = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
        // The crop starts at the top-left corner; the stride is w × 4 because each Bgra32 pixel
        // takes 4 bytes.
        var visible = new System.Windows.Media.Imaging.CroppedBitmap(BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, bgra, w * 4), new System.Windows.Int32Rect(0, 0, Math.Min(w, cw), Math.Min(h, ch)));
        visible.Freeze();
        return visible;
    }

    // DrawingVisual draws at arbitrary offsets without allocating a page-size bitmap for every mouse or scroll step.
    public static BitmapSource Frame(BitmapSource source, int x, int y, int requestedWidth, int requestedHeight)
    {
        // The area is computed in long so that the 100-million-pixel cap cannot be bypassed by int
        // overflow.
        if (requestedWidth <= 0 || requestedHeight <= 0 || (long)requestedWidth * requestedHeight > 100_000_000) throw new InvalidOperationException("PDF 표시 크기가 범위를 벗어났습니다.");
        // Clamps the frame to what remains of the source: with a source 1654 px wide, x = 1500 and
        // a requested width of 400 leave 154 px, and the rest stays gray.
        int w = Math.Min(source.PixelWidth - x, requestedWidth), h = Math.Min(source.PixelHeight - y, requestedHeight);
        if (x < 0 || y < 0 || w <= 0 || h <= 0) throw new InvalidOperationException("PDF 표시 영역이 없습니다.");
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.LightGray, null, new Rect(0, 0, requestedWidth, requestedHeight));
            dc.DrawImage(new CroppedBitmap(source, new System.Windows.Int32Rect(x, y, w, h)), new Rect(0, 0, w, h));
        }
        var output = new RenderTargetBitmap(requestedWidth, requestedHeight, 96, 96, PixelFormats.Pbgra32);
        output.Render(visual);
        output.Freeze();
        return output;
    }
}
