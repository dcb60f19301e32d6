/*
 * Turns a page outline, with sizes in millimetres, blocks, table cells and line boxes, into an
 * image of a whole page, one table or one cell. Area picks the rectangle to show and PageOf finds
 * which page holds a table. The SVG path writes the outline straight into rect and polygon
 * elements and merges the lines of one paragraph into a single shape. The PNG path first builds a
 * shape list with Scene and then draws it with WPF on its own STA thread. Both paths skip anything
 * that lies outside the area, and OutputDirectory and FileName decide where the result is saved.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNix.Services;

/// <summary>구조 개요(outline)에서 쪽 그림을 만든다.</summary>
public static class PageRender
{
    /// <summary>page=쪽 전체, table=표 하나, cell=표의 칸. 표·칸에는 보이는 마진을 둔다.</summary>
    public static readonly string[] Crops = ["page", "table", "cell"];
    public static readonly string[] Formats = ["png", "svg", "pdf"];

    /// <summary>그릴 영역(mm). table·cell은 표(칸)를 감싸고 보기 좋게 마진을 더한다.</summary>
    public static (double X, double Y, double Width, double Height) Area(
        PageOutline page, string crop, int? table, int? cell)
    {
        // A page crop always starts at the origin and ignores the table and cell arguments.
        if (crop == "page") return (0, 0, page.Width, page.Height);

        // Tables are found by their Location text, so t = 2 matches only blocks whose Location is
        // exactly "표 2". If several blocks match, the box covers all of them.
        var t = table ?? throw new ArgumentException("crop table·cell에는 tableIndex가 필요합니다.");
        var blocks = page.Blocks.Where(b => b.Kind == "표" && b.Location == $"표 {t}").ToList();
        if (blocks.Count == 0) throw new ArgumentException($"표 {t}이(가) {page.Page}쪽에 없습니다.");

        (double X, double Y, double Right, double Bottom) box;
        // Any crop value other than "page" and "cell" takes the table branch, so an unknown crop
        // acts like "table".
        if (crop == "cell")
        {
            var c = cell ?? throw new ArgumentException("crop cell에는 cellIndex가 필요합니다.");
            // Cells are collected from every matching block, and the box is the union of all cells
            // with that index.
            var cells = blocks.SelectMany(b => b.Cells).Where(x => x.CellIndex == c).ToList();
            if (cells.Count == 0) throw new ArgumentException($"표 {t} 칸 {c}이(가) {page.Page}쪽에 없습니다.");
            box = (cells.Min(x => x.Left), cells.Min(x => x.Top),
                   cells.Max(x => x.Left + x.Width), cells.Max(x => x.Top + x.Height));
        }
        else
        {
            box = (blocks.Min(b => b.Left), blocks.Min(b => b.Top),
                   blocks.Max(b => b.Left + b.Width), blocks.Max(b => b.Top + b.Height));
        }
        // Three millimetres of padding on each side. A cell at Left 20, Top 30, Width 40, Height
        // 10 gives the box (20, 30, 60, 40) and returns (17, 27, 46, 16).
        const double pad = 3;
        return (box.X - pad, box.Y - pad, box.Right - box.X + pad * 2, box.Bottom - box.Y + pad * 2);
    }

    /// <summary>표(또는 칸)가 든 쪽 번호.</summary>
    public static int? PageOf(IReadOnlyList<PageOutline> pages, int table, int? cell) =>
        pages.FirstOrDefault(p => p.Blocks.Any(
            b => b.Kind == "표" && b.Location == $"표 {table}" &&
                 (cell is null || b.Cells.Any(x => x.CellIndex == cell))))?.Page;

    // ---- 그림 묘사: 도형 목록. ----

    /// <summary>추출한 선·칸 테두리·그림 배치를 모아 보여 줄 도형 목록을 만든다.</summary>
    private static List<Shape> Scene(PageOutline page)
    {
        // The sheet and the dashed body frame come first so that later shapes paint over them in
        // the PNG drawing order.
        var shapes = new List<Shape>
        {
            new Box(0, 0, page.Width, page.Height, "#ffffff", "#c8c8c8", 0.3),
            new Box(page.BodyLeft, page.BodyTop, page.BodyWidth, page.BodyHeight, "none", "#dddddd", 0.2, "1,1"),
        };
        foreach (var block in page.Blocks)
        {
            var inner = new List<Shape>();
            switch (block.Kind)
            {
                case "표":
                    foreach (var cell in block.Cells)
                    {
                        var drawn = new List<Shape>();
                        // Border edges whose type is NONE or empty are skipped. A width under 0.1
                        // mm is raised to 0.1 so hairlines stay visible, and Css turns any colour
                        // that is not #rrggbb into black.
                        void Side(HwpxBorderLine line, double x1, double y1, double x2, double y2)
                        {
                            if (line.Type is "NONE" or "") return;
                            drawn.Add(new Rule(x1, y1, x2, y2, Css(line.Color), Math.Max(0.1, line.WidthMm)));
                        }

                        // Each of the four edges is drawn on its own, so an edge shared by two
                        // neighbouring cells is drawn once for each cell.
                        if (cell.Border is { } w)
                        {
                            var (l, t, r, b) = (cell.Left, cell.Top, cell.Left + cell.Width, cell.Top + cell.Height);
                            Side(w.Top, l, t, r, t);
                            Side(w.Bottom, l, b, r, b);
                            Side(w.Left, l, t, l, b);
                            Side(w.Right, r, t, r, b);
                        }
                        else
                        {
                            // 칸 테두리를 못 읽으면 칸 윤곽을 옅은 선으로 그린다.
                            drawn.Add(new Box(cell.Left, cell.Top, cell.Width, cell.Height, "none", "#999999", 0.12));
                        }

                        // A picture appears only as a placeholder box the size of its frame, not
                        // as its content.
                        foreach (var picture in cell.Pictures)
                        {
                            // 그림 틀이 있다는 표시.
                            drawn.Add(new Box(picture.Left, picture.Top, picture.Width, picture.Height, "#eeeeee", "#aaaaaa", 0.2, "1,0.5"));
                        }
                        drawn.AddRange(cell.LineBoxes.Select(Line));
                        inner.Add(new Group($"data-cell=\"{Xml(cell.Address)}\" data-cell-index=\"{cell.CellIndex}\"{Repeated(cell)}", drawn));
                    }
                    break;
                default:
                    inner.AddRange(block.LineBoxes.Select(Line));
                    break;
            }
            // Every block becomes a group, even one with no children. An empty group fails Visible
            // because Any on an empty list is false, so it is never drawn.
            shapes.Add(new Group($"data-block=\"{Xml(block.Location)}\"", inner));
        }
        return shapes;
    }

    /// <summary>줄 하나. 글자가 있으면 한컴이 적은 글자 폭에 맞춘 글자로, 없으면 회색 사각형으로 그린다.</summary>
    private static Shape Line(OutlineLine line)
    {
        // The used width is the line width times Fill, clamped to 0..1. For example, Width 100 and
        // Fill 0.4 give 40 mm.
        var width = line.Width * Math.Clamp(line.Fill, 0, 1);
        var text = line.Text?.TrimEnd();
        // Blank text or a width of 0.5 mm or less gives a grey bar. The bar starts 15% down the
        // line, is 70% of its height and is at least 0.5 mm wide.
        if (string.IsNullOrWhiteSpace(text) || width <= 0.5)
            return new Box(line.Left, line.Top + line.Height * 0.15, Math.Max(width, 0.5), line.Height * 0.7, "#d9d9d9", "none", 0);
        // With no stored baseline, the code assumes it lies 85% of the way down the line box.
        var baseline = line.Baseline > 0 ? line.Baseline : line.Top + line.Height * 0.85;
        // The font size is 88% of the line height, and the text is trimmed at both ends.
        return new Words(line.Left, baseline, width, line.Height * 0.88, text.TrimStart());
    }

    // ---- 방식 1: SVG. 브라우저에서 바로 확인한다. ----

    public static string Svg(PageOutline page, (double X, double Y, double Width, double Height) area)
    {
        // Overlap is strict, so a box that only touches the area's edge counts as outside.
        bool In(double x, double y, double w, double h) =>
            x < area.X + area.Width && x + w > area.X &&
            y < area.Y + area.Height && y + h > area.Y;

        var sb = new StringBuilder();
        // The width and height are given in mm with the same numbers as the viewBox, so one user
        // unit is one millimetre. All numbers are rounded to 0.1.
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(area.Width, 1)}mm\" height=\"{N(area.Height, 1)}mm\" viewBox=\"{N(area.X, 1)} {N(area.Y, 1)} {N(area.Width, 1)} {N(area.Height, 1)}\" data-page=\"{page.Page}\">\n");
        // Class c is a cell outline, p a paragraph with text, e a paragraph with no text and i a
        // picture frame. Repeated cells get a dashed grey stroke.
        sb.Append("<style>.pg{fill:#fff;stroke:#bbb;stroke-width:.3}.bd{fill:none;stroke:#ddd;stroke-width:.2;stroke-dasharray:1}.c{fill:none;stroke:#777;stroke-width:.2}.p{fill:#555}.e{fill:#ccc}.i{fill:#eee;stroke:#aaa;stroke-width:.2}.c[data-repeated]{stroke:#aaa;stroke-dasharray:.8}</style>\n");

        // The sheet and body frame are written for a page crop, and also for a table or cell crop
        // whose padded box reaches the top-left corner.
        if (area.X <= 0 && area.Y <= 0)
        {
            sb.Append($"<rect class=\"pg\" x=\"0\" y=\"0\" width=\"{N(page.Width, 1)}\" height=\"{N(page.Height, 1)}\"/>\n");
            sb.Append($"<rect class=\"bd\" x=\"{N(page.BodyLeft, 1)}\" y=\"{N(page.BodyTop, 1)}\" width=\"{N(page.BodyWidth, 1)}\" height=\"{N(page.BodyHeight, 1)}\"/>\n");
        }

        foreach (var block in page.Blocks)
        {
            // A block outside the area is dropped whole. Inside a table, each cell is then tested
            // on its own.
            if (!In(block.Left, block.Top, block.Width, block.Height)) continue;
            if (block.Kind == "표")
            {
                // data-table keeps only the number part of the Location.
                sb.Append($"<g data-table=\"{Xml(block.Location.Replace("표 ", ""))}\">\n");
                foreach (var cell in block.Cells)
                {
                    if (!In(cell.Left, cell.Top, cell.Width, cell.Height)) continue;
                    sb.Append($" <rect class=\"c\" data-cell=\"{Xml(cell.Address)}\" data-ci=\"{cell.CellIndex}\"{Repeated(cell)} x=\"{N(cell.Left, 1)}\" y=\"{N(cell.Top, 1)}\" width=\"{N(cell.Width, 1)}\" height=\"{N(cell.Height, 1)}\"/>\n");
                    // Nested cells are written only as flat outlines tagged with their table
                    // index. Their lines are not written here.
                    foreach (var nested in cell.NestedCells)
                    {
                        if (!In(nested.Left, nested.Top, nested.Width, nested.Height)) continue;
                        sb.Append($" <rect class=\"c\" data-cell=\"{Xml(nested.Address)}\" data-t=\"{nested.TableIndex}\" data-ci=\"{nested.CellIndex}\"{Repeated(nested)} x=\"{N(nested.Left, 1)}\" y=\"{N(nested.Top, 1)}\" width=\"{N(nested.Width, 1)}\" height=\"{N(nested.Height, 1)}\"/>\n");
                    }
                    // Pictures are not tested against the area, so every picture of a visible cell
                    // is written.
                    foreach (var picture in cell.Pictures)
                    {
                        sb.Append($" <rect class=\"i\" x=\"{N(picture.Left, 1)}\" y=\"{N(picture.Top, 1)}\" width=\"{N(picture.Width, 1)}\" height=\"{N(picture.Height, 1)}\"/>\n");
                    }
                    WriteParagraphs(sb, cell.LineBoxes, " ");
                }
                sb.Append("</g>\n");
            }
            else
            {
                WriteParagraphs(sb, block.LineBoxes, "");
            }
        }
        sb.Append("</svg>\n");
        return sb.ToString();
    }

    /// <summary>다른 쪽에서 되풀이된 칸에 표시를 단다.</summary>
    private static string Repeated(OutlineCell cell) =>
        cell.RepeatedFrom is { } from ? $" data-repeated=\"1\" data-from=\"{from}\"" : "";

    /// <summary>같은 문단의 줄을 묶어 도형 하나로 적는다.</summary>
    private static void WriteParagraphs(StringBuilder sb, IReadOnlyList<OutlineLine> lines, string indent)
    {
        var paragraphs = new List<List<OutlineLine>>();
        // Lines are sorted top to bottom, then left to right. Only lines that are next to each
        // other in this order can share a group.
        foreach (var line in lines.OrderBy(l => l.Top).ThenBy(l => l.Left))
        {
            var last = paragraphs.Count > 0 ? paragraphs[^1] : null;
            // A line joins the current group only when the group's first line has a Paragraph and
            // both Paragraph and List match. Lines without a Paragraph each get a group of their
            // own.
            if (last is { Count: > 0 } && last[0].Paragraph is { } p && line.Paragraph == p && line.List == last[0].List)
                last.Add(line);
            else
                paragraphs.Add([line]);
        }
        foreach (var group in paragraphs)
        {
            var first = group[0];
            // data-p is written only when both List and Paragraph are set.
            var attr = first.List is { } list && first.Paragraph is { } para ? $" data-p=\"{list}:{para}\"" : "";
            var align = first.Align is { } alignment ? $" data-align=\"{AlignName(alignment)}\"" : "";
            // 글자를 하나도 얻지 못한 문단은 e로 구분한다.
            var mode = group.All(x => string.IsNullOrWhiteSpace(x.Text)) && group.Any(x => x.Text is null) ? "e" : "p";
            // Each part is at least 0.5 mm wide. For lines at Top 10 (height 4) and Top 15, the
            // first part's bottom becomes 15.
            var parts = group.Select((x, i) => (
                Left: x.Left,
                Right: x.Left + Math.Max(0.5, x.Width * Math.Clamp(x.Fill, 0, 1)),
                Top: x.Top,
                // 다음 줄 꼭대기까지 펼쳐 줄 사이 틈을 없앤다
                Bottom: i + 1 < group.Count && group[i + 1].Top > x.Top ? group[i + 1].Top : x.Top + x.Height)).ToList();
            if (parts.Count == 1)
            {
                var (l, r, t, b) = parts[0];
                sb.Append($"{indent}<rect class=\"{mode}\"{attr}{align} x=\"{N(l, 1)}\" y=\"{N(t, 1)}\" width=\"{N(r - l, 1)}\" height=\"{N(b - t, 1)}\"/>\n");
            }
            else
            {
                // The polygon walks down the right edges and then back up the left edges, which
                // gives a staircase outline around the paragraph's lines.
                var points = new List<(double X, double Y)>();
                foreach (var (_, r, t, b) in parts)
                {
                    points.Add((r, t));
                    points.Add((r, b));
                }
                foreach (var (l, _, t, b) in parts.AsEnumerable().Reverse())
                {
                    points.Add((l, b));
                    points.Add((l, t));
                }
                // Simplify removes the duplicate and straight-run corners that this walk leaves
                // behind.
                sb.Append($"{indent}<polygon class=\"{mode}\"{attr} data-lines=\"{group.Count}\"{align} points=\"{string.Join(" ", Simplify(points).Select(q => $"{N(q.X, 1)},{N(q.Y, 1)}"))}\"/>\n");
            }
        }
    }

    /// <summary>겹친 꼭짓점과 일직선 위의 꼭짓점을 줄인다.</summary>
    private static List<(double X, double Y)> Simplify(List<(double X, double Y)> points)
    {
        // Points closer than 0.05 mm on an axis count as equal.
        bool Same(double a, double b) => Math.Abs(a - b) < 0.05;
        var out_ = new List<(double X, double Y)>();
        foreach (var p in points)
        {
            // Drops points that repeat the point just before them.
            if (out_.Count == 0 || !Same(out_[^1].X, p.X) || !Same(out_[^1].Y, p.Y)) out_.Add(p);
        }
        // Walks backwards so that RemoveAt does not shift the points still to be checked. The
        // first and last points are never removed. A middle point goes when it shares X, or shares
        // Y, with both of its neighbours.
        for (var i = out_.Count - 2; i >= 1; i--)
        {
            var (p, q, r) = (out_[i - 1], out_[i], out_[i + 1]);
            if (Same(p.X, q.X) && Same(q.X, r.X) || Same(p.Y, q.Y) && Same(q.Y, r.Y)) out_.RemoveAt(i);
        }
        return out_;
    }

    /// <summary>
    /// Turns the alignment codes into lowercase names. DISTRIBUTE and DISTRIBUTE_SPACE both become
    /// distribute, and unknown codes are simply lowercased.
    /// </summary>
    private static string AlignName(string hwpx) => hwpx switch
    {
        "LEFT" => "left",
        "CENTER" => "center",
        "RIGHT" => "right",
        "JUSTIFY" => "justify",
        "DISTRIBUTE" or "DISTRIBUTE_SPACE" => "distribute",
        _ => hwpx.ToLowerInvariant(),
    };

    /// <summary>
    /// Box overlap is strict, but a Rule counts even when it lies exactly on the area's edge. Words
    /// uses its baseline minus its font size as its top. Any other shape counts as visible.
    /// </summary>
    private static bool Visible(Shape shape, (double X, double Y, double Width, double Height) a) => shape switch
    {
        Box b => b.X < a.X + a.Width && b.X + b.W > a.X && b.Y < a.Y + a.Height && b.Y + b.H > a.Y,
        Rule r => Math.Max(r.X1, r.X2) >= a.X && Math.Min(r.X1, r.X2) <= a.X + a.Width &&
                  Math.Max(r.Y1, r.Y2) >= a.Y && Math.Min(r.Y1, r.Y2) <= a.Y + a.Height,
        Words w => w.X < a.X + a.Width && w.X + w.Width > a.X && w.Baseline > a.Y && w.Baseline - w.Size < a.Y + a.Height,
        Group g => g.Children.Any(c => Visible(c, a)),
        _ => true,
    };

    /// <summary>
    /// Writes a shape tree as SVG and indents each nested group by one more space. Fill, stroke,
    /// dash and group attributes are inserted as they are.
    /// </summary>
    private static void WriteSvg(StringBuilder sb, Shape shape, (double X, double Y, double Width, double Height) area, string indent)
    {
        if (!Visible(shape, area)) return;
        switch (shape)
        {
            case Box b:
                sb.Append($"{indent}<rect x=\"{N(b.X, 1)}\" y=\"{N(b.Y, 1)}\" width=\"{N(b.W, 1)}\" height=\"{N(b.H, 1)}\" fill=\"{b.Fill}\"");
                // Stroke widths keep two decimals because border lines can be thinner than 0.1 mm.
                if (b.Stroke != "none") sb.Append($" stroke=\"{b.Stroke}\" stroke-width=\"{N(b.StrokeWidth, 2)}\"");
                if (b.Dash is not null) sb.Append($" stroke-dasharray=\"{b.Dash}\"");
                sb.Append("/>\n");
                break;
            case Rule r:
                sb.Append($"{indent}<line x1=\"{N(r.X1, 1)}\" y1=\"{N(r.Y1, 1)}\" x2=\"{N(r.X2, 1)}\" y2=\"{N(r.Y2, 1)}\" stroke=\"{r.Color}\" stroke-width=\"{N(r.Width, 2)}\"/>\n");
                break;
            case Words w:
                // textLength with spacingAndGlyphs stretches the text to the width taken from the
                // outline.
                sb.Append($"{indent}<text x=\"{N(w.X, 1)}\" y=\"{N(w.Baseline, 1)}\" font-size=\"{N(w.Size, 1)}\" textLength=\"{N(w.Width, 1)}\" lengthAdjust=\"spacingAndGlyphs\">{Xml(w.Text)}</text>\n");
                break;
            case Group g:
                sb.Append($"{indent}<g {g.Attributes}>\n");
                foreach (var child in g.Children) WriteSvg(sb, child, area, indent + " ");
                sb.Append($"{indent}</g>\n");
                break;
        }
    }

    // ---- 방식 2: PNG. WPF가 그린다. 글꼴은 Malgun Gothic으로 고정한다. ----

    public static void Png(PageOutline page, (double X, double Y, double Width, double Height) area, int dpi, string path)
    {
        // WPF 그림은 STA 스레드에서 그려야 하므로 그릴 때마다 STA 스레드를 하나 만든다.
        Exception? failure = null;
        // Any exception is stored and thrown again on the calling thread, wrapped with the
        // original as its inner exception.
        var thread = new Thread(() =>
        {
            try { DrawPng(page, area, dpi, path); }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits at most 60 seconds for the drawing to finish.
        if (!thread.Join(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("쪽 그림을 60초 안에 그리지 못했습니다.");
        if (failure is not null)
            throw new InvalidOperationException("쪽 그림을 그리지 못했습니다: " + failure.Message, failure);
    }

    private static void DrawPng(PageOutline page, (double X, double Y, double Width, double Height) area, int dpi, string path)
    {
        // Pixels per millimetre, which is about 3.78 at 96 dpi. A 46 mm area gives 173.9, rounded
        // up to 174 px.
        var scale = dpi / 25.4; // mm → px
        var w = Math.Max(1, (int)Math.Ceiling(area.Width * scale));
        var h = Math.Max(1, (int)Math.Ceiling(area.Height * scale));
        var typeface = new Typeface(new FontFamily("Malgun Gothic"), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white background is drawn in pixel units before the mm transform is pushed.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            // Scales millimetres to pixels and shifts the area's corner to (0, 0).
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, -area.X * scale, -area.Y * scale));
            foreach (var shape in Scene(page)) Draw(dc, shape, area, typeface, scale);
            dc.Pop();
        }
        // The bitmap uses 96 dpi so that one WPF unit is one pixel. The requested dpi only changes
        // the pixel size through scale.
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void Draw(DrawingContext dc, Shape shape, (double X, double Y, double Width, double Height) area, Typeface typeface, double scale)
    {
        if (!Visible(shape, area)) return;
        switch (shape)
        {
            case Box b:
                // Any Dash value is drawn as a dotted line, and a "none" fill or stroke is left
                // out.
                var fill = b.Fill == "none" ? null : Brush(b.Fill);
                System.Windows.Media.Pen? pen = b.Stroke == "none"
                    ? null
                    : new System.Windows.Media.Pen(Brush(b.Stroke), b.StrokeWidth) { DashStyle = b.Dash is null ? DashStyles.Solid : DashStyles.Dot };
                dc.DrawRectangle(fill, pen, new Rect(b.X, b.Y, b.W, b.H));
                break;
            case Rule r:
                dc.DrawLine(new System.Windows.Media.Pen(Brush(r.Color), r.Width), new System.Windows.Point(r.X1, r.Y1), new System.Windows.Point(r.X2, r.Y2));
                break;
            case Words w:
                // scale is passed as pixels-per-DIP for glyph rendering.
                var ft = new FormattedText(w.Text, CultureInfo.GetCultureInfo("ko-KR"),
                    System.Windows.FlowDirection.LeftToRight, typeface, w.Size, Brushes.Black, scale);
                // Stretches the text sideways to the target width, limited to 0.3–3. For example,
                // a target of 40 against a measured 50 gives 0.8.
                var stretch = ft.WidthIncludingTrailingWhitespace > 0
                    ? Math.Clamp(w.Width / ft.WidthIncludingTrailingWhitespace, 0.3, 3.0) : 1.0;
                // DrawText places the text by its top edge, so the text is shifted up by its
                // baseline to sit on the stored baseline.
                dc.PushTransform(new MatrixTransform(stretch, 0, 0, 1, w.X, w.Baseline - ft.Baseline));
                dc.DrawText(ft, new System.Windows.Point(0, 0));
                dc.Pop();
                break;
            case Group g:
                foreach (var child in g.Children) Draw(dc, child, area, typeface, scale);
                break;
        }
    }

    /// <summary>
    /// A colour string that cannot be parsed falls back to black.
    /// </summary>
    private static SolidColorBrush Brush(string css)
    {
        try { return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(css)); }
        catch (FormatException) { return Brushes.Black; }
    }

    /// <summary>
    /// Only #rrggbb colours pass through, and anything else, including null, becomes black.
    /// </summary>
    private static string Css(string color) => Regex.IsMatch(color ?? "", "^#[0-9A-Fa-f]{6}$") ? color : "#000000";

    // ---- 공통 ----

    private static string N(double value, int digits = 1) => Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string Xml(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>그림 파일을 담을 폴더(LocalAppData). 하루 넘은 파일은 지운다.</summary>
    public static string OutputDirectory()
    {
        // Creates the folder if needed and returns its path.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "renders");
        Directory.CreateDirectory(dir);
        // Deletes files last written more than 24 hours ago. Files that cannot be deleted are left
        // in place without an error.
        foreach (var old in new DirectoryInfo(dir).GetFiles().Where(f => f.LastWriteTime < DateTime.Now.AddDays(-1)))
        {
            try { old.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return dir;
    }

    public static string FileName(string document, int page, string crop, string format)
    {
        // The name is made of the cleaned file stem, the page number and the crop, and the crop
        // suffix is left out for a page crop.
        var stem = SafeName(Path.GetFileNameWithoutExtension(document));
        // The name contains the time of day to the second plus a random part, so two renders of
        // the same page and crop in the same second get different names.
        return $"{stem}-p{page}{(crop == "page" ? "" : "-" + crop)}-{DateTime.Now:HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.{format}";
    }

    private static string SafeName(string name)
    {
        // Invalid file-name characters become '_'. The name is cut to 40 characters, and an empty
        // name becomes "document".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Length > 40 ? name[..40] : (name.Length == 0 ? "document" : name);
    }

    // ---- 도형 ----

    private abstract record Shape;

    /// <summary>
    /// Coordinates and sizes are in millimetres. A null Dash means a solid stroke, and "none"
    /// leaves out the fill or stroke.
    /// </summary>
    private sealed record Box(double X, double Y, double W, double H, string Fill, string Stroke, double StrokeWidth, string? Dash = null) : Shape;

    private sealed record Rule(double X1, double Y1, double X2, double Y2, string Color, double Width) : Shape;

    /// <summary>
    /// X is the left edge, Baseline is the y of the baseline, Width is the width the text is
    /// stretched to and Size is the font size.
    /// </summary>
    private sealed record Words(double X, double Baseline, double Width, double Size, string Text) : Shape;

    /// <summary>
    /// Attributes are pasted as raw text into the group's start tag.
    /// </summary>
    private sealed record Group(string Attributes, List<Shape> Children) : Shape;
}
