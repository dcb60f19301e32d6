using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace ValsaNix.Services;

/// <summary>
/// Render a Hancom PDF page and draw each live text "part" box on top of it.
/// </summary>
public static class HancomPageImage
{
    /// <summary>
    /// 문단마다 글줄 상자를 하나로 묶는다.
    /// 표에서는 반복 제목 칸이 아닌 셀만 본다(반복 제목 칸은 다른 칸의 내용을 베낀 것이다).
    /// </summary>
    public static List<(int List, int Paragraph, string Key, double Left, double Top, double Width, double Height, (int Lines, bool InCell, int? Table, int? Cell, double MinX) Meta)> Paragraphs(PageOutline page)
    {
        var found = new List<(int List, int Paragraph, string Key, double Left, double Top, double Width, double Height, (int Lines, bool InCell, int? Table, int? Cell, double MinX) Meta)>();
        foreach (var block in page.Blocks)
        {
            if (block.Kind == "표")
            {
                // The table number comes from the location text; if it is not a number the table
                // stays null but the cells are still grouped.
                int? table = int.TryParse(block.Location.Replace("표 ", ""), out var t) ? t : null;
                foreach (var c in block.Cells.Where(c => c.RepeatedFrom is null))
                    Group(c.LineBoxes, inCell: true, table, c.CellIndex, c.Left);
            }
            else
                Group(block.LineBoxes, inCell: false, null, null, 0);
        }
        // Sorted top-to-bottom, then left-to-right, so reading order does not depend on block
        // order.
        return found.OrderBy(f => f.Top).ThenBy(f => f.Left).ToList();

        void Group(IReadOnlyList<OutlineLine> lines, bool inCell, int? table, int? cell, double minX)
        {
            // Lines without a list or paragraph number are dropped; the rest are merged by the
            // pair, so one paragraph split across pages or columns within a block becomes a single
            // box.
            foreach (var g in lines.Where(l => l.List is not null && l.Paragraph is not null).GroupBy(l => (l.List!.Value, l.Paragraph!.Value)))
            {
                var part = g.ToList();
                double left = part.Min(l => l.Left), top = part.Min(l => l.Top);
                // Hancom draws the paragraph shading over the blank tail of its last line, which
                // would make the block look taller than the writer's own line boxes.
                double right = part.Max(l => l.Left + Math.Max(3.0, l.Width * Math.Clamp(l.Fill, 0, 1))), bottom = part.Max(l => l.Top + l.Height);
                found.Add((g.Key.Item1, g.Key.Item2, part[0].ParagraphKey ?? "", left, top, right - left, bottom - top, (part.Count, inCell, table, cell, minX)));
            }
        }
    }

    /// <summary>
    /// One labelled box drawn over the page image, in the same units as the page area.
    /// </summary>
    public sealed record Mark(string Label, double X, double Y, double W, double H, bool InCell, double MinX = 0);

    /// <summary>
    /// `area` is in mm of the paper width; only that region of the page is drawn.
    /// Returns the image size in pixels.
    /// </summary>
    public static (int Width, int Height) Render(string pdf, double paperWidthMm, int dpi, (double Left, double Top, double Width, double Height) area,
        IReadOnlyList<Mark> marks, string path)
    {
        // WPF 그리기가 STA 스레드를 요구하므로 전용 STA 스레드에서 그린다(타임아웃 포함)
        var size = default((int Width, int Height));
        Exception? failure = null;
        var staThread = new System.Threading.Thread(() =>
        {
            try
            {
                size = Draw(pdf, paperWidthMm, dpi, area, marks, path);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        staThread.SetApartmentState(System.Threading.ApartmentState.STA);
        staThread.Start();
        // The join is bounded; on timeout the thread is left running and the caller sees
        // TimeoutException.
        if (!staThread.Join(TimeSpan.FromSeconds(90))) throw new TimeoutException("쪽 그림을 90초 안에 만들지 못했습니다.");
        // A failure inside the STA thread is rethrown here with the original as inner exception,
        // since exceptions do not cross threads.
        if (failure is not null) throw new InvalidOperationException($"쪽 그림을 만들지 못했습니다: {failure.Message}", failure);
        return size;
    }

    private static (int Width, int Height) Draw(string pdf, double paperWidthMm, int dpi,
        (double Left, double Top, double Width, double Height) area, IReadOnlyList<Mark> marks, string path)
    {
        BitmapSource full;
        // Docnet scales from PDF points (72 per inch), so dpi / 72 gives the requested resolution,
        // e.g. 144 dpi doubles a 595 pt page to 1190 px.
        using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(dpi / 72.0)))
        using (var page = reader.GetPageReader(0))
        {
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            byte[] raw = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
            full = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, raw, width * 4);
        }
        // Page pixels per millimetre of paper; every mark and the area are scaled by this, so
        // paperWidthMm must be the width of the page as rendered, or all boxes drift.
        double k = full.PixelWidth / paperWidthMm; // px per mm
        // Floor on the origin and Ceiling on the size keep every pixel the area touches, e.g. Left
        // 10.4 px starts at 10.
        int x0 = Math.Clamp((int)Math.Floor(area.Left * k), 0, full.PixelWidth - 1);
        int y0 = Math.Clamp((int)Math.Floor(area.Top * k), 0, full.PixelHeight - 1);
        // Width is at least one pixel and never runs past the right edge, so an area partly off
        // the page is cut short rather than failing in CroppedBitmap.
        int cw = Math.Clamp((int)Math.Ceiling(area.Width * k), 1, full.PixelWidth - x0);
        int ch = Math.Clamp((int)Math.Ceiling(area.Height * k), 1, full.PixelHeight - y0);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(new CroppedBitmap(full, new Int32Rect(x0, y0, cw, ch)), new Rect(0, 0, cw, ch));
            var inner = new SolidColorBrush(Color.FromArgb(0x1A, 0x25, 0x63, 0xEB));
            var innerCell = new SolidColorBrush(Color.FromArgb(0x1A, 0xD9, 0x77, 0x06));
            var outer = new Pen(new SolidColorBrush(Color.FromArgb(0xC0, 0x25, 0x63, 0xEB)), 1);
            var outerCell = new Pen(new SolidColorBrush(Color.FromArgb(0xC0, 0xD9, 0x77, 0x06)), 1);
            var typeface = new Typeface(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // Label size grows with resolution but never below 9, e.g. 144 dpi gives 16.
            double cellPt = Math.Max(9, dpi / 9.0);
            foreach (var m in marks)
            {
                // Marks are shifted into the cropped frame, so a mark left of the area gets a
                // negative X and is still drawn if it overlaps.
                Rect r = new((m.X * k) - x0, (m.Y * k) - y0, m.W * k, m.H * k);
                // Marks wholly outside the crop are skipped, label included.
                if (!r.IntersectsWith(new Rect(0, 0, cw, ch))) continue;
                dc.DrawRectangle(m.InCell ? innerCell : inner, m.InCell ? outerCell : outer, r);
                var ft = new FormattedText(m.Label, CultureInfo.GetCultureInfo("ko-KR"), FlowDirection.LeftToRight, typeface, cellPt, Brushes.White, 1);
                // 본문 글줄은 일부가 오른쪽 빈 칸(단 나누기 앞에 남은)으로 넘어갈 수 있어 라벨 폭 때문에 칸 왼쪽으로 밀리지 않게 묶는다.
                double label = r.X - Math.Max(0, m.MinX * k - x0) >= ft.Width + 6 ? r.X - ft.Width - 5 : r.X;
                Rect tag = new(Math.Clamp(label, 0, Math.Max(0, cw - ft.Width - 4)), Math.Clamp(r.Y, 0, Math.Max(0, ch - ft.Height)), ft.Width + 4, ft.Height);
                dc.DrawRoundedRectangle(m.InCell ? outerCell.Brush : outer.Brush, null, tag, 2, 2);
                dc.DrawText(ft, new Point(tag.X + 2, tag.Y));
            }
        }

        var bmp = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var stream = File.Create(path)) encoder.Save(stream);
        return (cw, ch);
    }
}
