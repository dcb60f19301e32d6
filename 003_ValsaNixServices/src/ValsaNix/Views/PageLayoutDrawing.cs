/*
 * Turns one page outline into a frozen WPF drawing, plus hit rectangles that let a later mouse
 * point be mapped back to a line, an empty-paragraph marker or a picture. Create works out a
 * canvas that covers the page and any cells that stick out of it. It then draws everything through
 * one DrawingContext: paper, body margin, a status frame, table diagnostics, paragraph regions,
 * line bars, pictures and cell borders. Its local functions add entries to the hit lists they
 * capture. HitAt searches those lists afterwards, and fills are faded only after the context
 * closes and before the drawing is frozen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ValsaNix.Services;
using ValsaNix.Views;

namespace ValsaNix.Views;

public static class PageLayoutDrawing
{
    /// <summary>
    /// Blends each channel in a straight line, with fraction clamped to 0..1, so 0 gives light and
    /// 1 gives dark. For example, R 218 toward 164 at 0.5 gives 218 + (-54 × 0.5) = 191. The byte
    /// cast truncates, and the result is always opaque.
    /// </summary>
    private static Color Mix(Color light, Color dark, double fraction)
    {
        var t = Math.Clamp(fraction, 0, 1);
        return Color.FromRgb((byte)(light.R + (dark.R - light.R) * t), (byte)(light.G + (dark.G - light.G) * t), (byte)(light.B + (dark.B - light.B) * t));
    }

    /// <summary>
    /// Walks nested groups recursively and scales only fill brushes of geometry drawings. Pens, and
    /// therefore every DrawLine stroke and outline, keep full strength, and text drawings are
    /// untouched.
    /// </summary>
    private static void FadeFills(DrawingGroup group, double opacity)
    {
        foreach (var d in group.Children)
        {
            if (d is DrawingGroup g) FadeFills(g, opacity);
            else if (d is GeometryDrawing gd && gd.Brush is { } b && !ReferenceEquals(b, Brushes.Transparent))
            {
                // A clone is needed because predefined brushes such as Brushes.White are frozen
                // and their Opacity cannot be set. The clone is modifiable, and the original stays
                // shared.
                var m = b.Clone();
                m.Opacity = b.Opacity * opacity;
                gd.Brush = m;
            }
        }
    }

    // Drawing geometry avoids a few thousand WPF visual objects on dense HWP pages.
    private static IReadOnlyList<OutlineLine> WithInlineObjects(
        IReadOnlyList<OutlineLine> lines, IReadOnlyList<OutlinePicture> objects)
    {
        // Only objects that carry an inline paragraph key take part; with none, the input list is
        // returned as is.
        var byParagraph = objects.Where(o => o.InlineParagraphKey != null)
            .GroupBy(o => o.InlineParagraphKey!).ToDictionary(g => g.Key, g => g.ToList());
        if (byParagraph.Count == 0) return lines;
        return lines.Select(line =>
        {
            // Only anchor-kind empty lines whose paragraph has inline objects are rewritten; every
            // other line passes through unchanged.
            if (line.EmptyKind != "anchor"
                || line.ParagraphKey is not { } key
                || !byParagraph.TryGetValue(key, out var paragraph)) return line;
            // Keeps objects that overlap the line vertically, with 1 unit of slack. For example, a
            // line at Top 10, Height 5 and an object at Top 14, Height 8 overlap, because 14 < 16
            // and 22 > 9. If no object overlaps, every object of the paragraph is used.
            var row = paragraph.Where(o => o.Top < line.Top + line.Height + 1 && o.Top + o.Height > line.Top - 1)
                .ToList();
            if (row.Count == 0) row = paragraph;
            // Horizontal extent comes from the objects alone, while the vertical extent is the
            // union of the line and the objects.
            var left = row.Min(o => o.Left);
            var top = Math.Min(line.Top, row.Min(o => o.Top));
            var right = row.Max(o => o.Left + o.Width);
            var bottom = Math.Max(line.Top + line.Height, row.Max(o => o.Top + o.Height));
            // With EmptyKind cleared and Fill 1, the line is drawn as an ordinary full-width bar
            // instead of a ¶ marker.
            return line with
            {
                Left = left, Top = top, Width = right - left, Height = bottom - top,
                Fill = 1, EmptyKind = null, HeadWidth = 0
            };
        }).ToList();
    }

    /// <summary>
    /// Hits are searched in three tiers, and LastOrDefault prefers the entry added last, which was
    /// drawn on top. The tiers are the line rectangle, then paragraph bounds, then the vertical gap
    /// between consecutive lines of one paragraph within the upper line's width. For example, with
    /// a bottom at 20, b top at 24 and a point at Y 22, line a is returned.
    /// </summary>
    public static LayoutLineHit? HitAt(LayoutPagePresentation page, Point at) =>
        page.Lines.LastOrDefault(l => l.Bounds.Contains(at))
        ?? page.Lines.LastOrDefault(l => !l.ParagraphBounds.IsEmpty && l.ParagraphBounds.Contains(at))
        ?? page.Lines.GroupBy(l => l.ParagraphKey).SelectMany(g => g.Zip(g.Skip(1), (a, b) => (a, b)))
            .Where(pair => pair.b.Bounds.Top >= pair.a.Bounds.Bottom
                && at.X >= pair.a.Bounds.Left && at.X <= pair.a.Bounds.Right
                && at.Y >= pair.a.Bounds.Bottom && at.Y <= pair.b.Bounds.Top)
            .Select(pair => pair.a).LastOrDefault();

    /// <summary>
    /// The flags switch paragraph backgrounds and corner marks, line bars, pictures and cell
    /// borders. A key equal to selected gets warm highlight colours, paperless drops the paper
    /// fills, and fillOpacity below 1 fades fills afterwards.
    /// </summary>
    public static LayoutPagePresentation Create(
        PageOutline page, bool paragraphs = true, bool lines = true, bool pictures = true,
        bool borders = true, string? selected = null, bool paperless = false,
        double fillOpacity = 1.0)
    {
        var visual = new DrawingGroup();
        var hits = new List<LayoutLineHit>();
        var pictureHits = new List<LayoutPictureHit>();
        var paragraphCount = 0;
        // Negative cell sizes are clamped to 0 before the union. The 5-unit margin is added only
        // when some cell lies outside the page rectangle.
        var body = new Rect(0, 0, page.Width, page.Height);
        var bounds = body;
        foreach (var b in page.Blocks)
        {
            foreach (var c in b.Cells)
            {
                bounds.Union(new Rect(c.Left, c.Top, Math.Max(0, c.Width), Math.Max(0, c.Height)));
            }
        }
        if (bounds != body) bounds.Inflate(5, 5);
        {
            // The context writes into visual when this block's scope ends. The local functions
            // below capture dc, so they work only inside this block.
            using var dc = visual.Open();
            // The tinted canvas shows any overflow area, and the white page is painted over it.
            dc.DrawRectangle(paperless ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(245, 230, 230)), null, bounds);
            if (!paperless) dc.DrawRectangle(Brushes.White, null, body);
            // Everything on the page is clipped to the canvas; the matching Pop follows the block
            // loop.
            dc.PushClip(new RectangleGeometry(bounds));
            dc.DrawRectangle(null, new Pen(Brushes.LightGray, 0.12), new(page.BodyLeft, page.BodyTop, Math.Max(0, page.BodyWidth), Math.Max(0, page.BodyHeight)));
            // Only one status frame is drawn, with Uncertain taking precedence over
            // MissingLocalFonts, which takes precedence over MissingFontsFrom.
            if (page.Uncertain.Count > 0)
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(192, 48, 192)), 0.8) { DashStyle = DashStyles.DashDot }, body);
            else if (page.MissingLocalFonts.Count > 0)
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(230, 138, 0)), 0.8) { DashStyle = DashStyles.Dash }, body);
            else if (page.MissingFontsFrom.HasValue)
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(242, 196, 138)), 0.4) { DashStyle = DashStyles.Dot }, body);
            foreach (var block in page.Blocks)
            {
                // For blocks of kind "표" with diagnostic reasons, Exclude removes the body area
                // from the block rectangle. Only the part outside the body is tinted, while the
                // dashed outline covers the whole block.
                if (block.Kind == "표")
                {
                    var d = TableLayoutDiagnostics.Inspect(page, block);
                    if (d.Reasons.Length != 0)
                    {
                        var r = new Rect(block.Left, block.Top, Math.Max(0, block.Width), Math.Max(0, block.Height));
                        var clip = new RectangleGeometry(new(page.BodyLeft, page.BodyTop, page.BodyWidth, page.BodyHeight));
                        var area = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(r), clip);
                        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(35, 220, 50, 50)), null, area);
                        dc.DrawRectangle(null, new Pen(Brushes.IndianRed, 0.25) { DashStyle = DashStyles.Dash }, r);
                    }
                }
                // Drawing order sets stacking and hit order: block lines, then captions, then
                // pictures, then each cell's contents. Because HitAt prefers later entries, later
                // layers win.
                Paragraphs(WithInlineObjects(block.LineBoxes, block.Pictures), body, block.Location);
                foreach (var pic in block.Pictures)
                    Paragraphs(pic.CaptionLines, body, block.Location + " 캡션");
                if (pictures) Pictures(block.Pictures, body, block.Location);
                foreach (var cell in block.Cells)
                {
                    // Cell contents are clipped to the cell intersected with the canvas, so
                    // overflowing text is hidden and cells fully off-canvas are skipped.
                    var cbounds = Rect.Intersect(bounds, new Rect(cell.Left, cell.Top, Math.Max(0, cell.Width), Math.Max(0, cell.Height)));
                    if (cbounds.IsEmpty) continue;
                    Paragraphs(WithInlineObjects(cell.LineBoxes, cell.Pictures), cbounds, block.Location + " " + cell.Address);
                    foreach (var pic in cell.Pictures)
                        Paragraphs(pic.CaptionLines, cbounds, block.Location + " " + cell.Address + " 그림 캡션");
                    if (pictures) Pictures(cell.Pictures, cbounds, block.Location + " " + cell.Address);
                }
                // Borders run in a separate pass after every cell's contents, so they are drawn on
                // top of neighbouring cells' text.
                if (borders)
                    foreach (var cell in block.Cells) CellBorders(cell, dc);
            }
            dc.Pop();

            // The picture hit uses only the visible part of the rectangle. The selected colour
            // overrides the equation colour, and the picture's own text lines are drawn under the
            // same clip.
            void Pictures(IReadOnlyList<OutlinePicture> source, Rect clip, string location)
            {
                dc.PushClip(new RectangleGeometry(clip));
                foreach (var p in source)
                {
                    var r = new Rect(p.Left, p.Top, Math.Max(0, p.Width), Math.Max(0, p.Height));
                    var visibleRect = Rect.Intersect(r, clip);
                    if (!visibleRect.IsEmpty) pictureHits.Add(new(visibleRect, p, location));
                    var equation = p.Kind == "수식";
                    var pen = new Pen(equation ? Brushes.MediumPurple : Brushes.SlateGray, 0.2)
                        { DashStyle = equation ? DashStyles.Solid : DashStyles.Dash };
                    dc.DrawRectangle(new SolidColorBrush(p.Key == selected ? Color.FromRgb(255, 229, 183) : equation ? Color.FromRgb(239, 232, 249) : Color.FromRgb(234, 231, 222)), pen, r);
                    // Equations and the "글상자" kind are drawn without the diagonal cross that marks
                    // other pictures.
                    if (!equation && p.Kind != "글상자")
                    {
                        dc.DrawLine(pen, r.TopLeft, r.BottomRight);
                        dc.DrawLine(pen, r.TopRight, r.BottomLeft);
                    }
                    Paragraphs(p.TextLines, clip, location + " 글상자");
                }
                dc.Pop();
            }

            // For one paragraph, perimeter lines and rectangular background layers
            // both contribute geometry. This avoids per-line rounded fill shapes and
            // their translucent overlap seams; each drawing primitive is clipped to
            // the requested canvas and drawn within a single stacking context.
            void Paragraphs(
                IReadOnlyList<OutlineLine> source, Rect clip, string location)
            {
                // The grouping key is the paragraph key if present, else one built from List,
                // Paragraph and Nested. Otherwise it is "unknown/location/index", which makes each
                // unkeyed line its own paragraph. GroupBy keeps first-occurrence order.
                var keyed = source.Select((line, index) =>
                {
                    var k = line.ParagraphKey ?? (line.List is int list && line.Paragraph is int para
                        ? $"list{list}/p{para}/{line.Nested}" : $"unknown/{location}/{index}");
                    return (line, k);
                }).GroupBy(x => x.k);
                dc.PushClip(new RectangleGeometry(clip));
                foreach (var paragraph in keyed)
                {
                    var key = paragraph.Key;
                    var paragraphLines = paragraph.Select(x => x.line).ToList();
                    // A paragraph counts here only if all its lines are empty markers. Mixed
                    // paragraphs are counted later, if any ordinary line stays visible.
                    if (paragraphLines.Any(l => l.EmptyKind != null))
                    {
                        var empty = paragraphLines.All(l => l.EmptyKind != null);
                        if (empty) paragraphCount++;
                        for (var index = 0; index < paragraphLines.Count; index++)
                        {
                            var line = paragraphLines[index];
                            // Summing the coordinates rejects a line when any of them is NaN or
                            // infinite. Width is not part of this check.
                            if (line.EmptyKind is null || !double.IsFinite(line.Left + line.Top + line.Height)) continue;
                            var label = line.EmptyKind switch
                            {
                                "anchor" => "¶ 앵커", "whitespace" => "¶ 공백·탭", _ => "¶"
                            };
                            var symbol = new FormattedText(label, CultureInfo.GetCultureInfo("ko-KR"),
                                FlowDirection.LeftToRight, new Typeface("Malgun Gothic"), 2.8, Brushes.SlateGray, 1);
                            var width = symbol.WidthIncludingTrailingWhitespace + 0.8;
                            // The label is placed by alignment within the free space. For example,
                            // Width 20, label width 6 and CENTER give x = Left + 7, and a label
                            // wider than the line starts at Left.
                            var alignment = line.Align switch { "CENTER" => 0.5, "RIGHT" => 1.0, _ => 0 };
                            var x = line.Left + Math.Max(0, line.Width - width) * alignment;
                            var visibleSymbol = Rect.Intersect(clip, new(x, line.Top, width, 4));
                            if (visibleSymbol.IsEmpty) continue;
                            // The selection zone is at least 1 wide and 4 tall and includes
                            // trailing spacing, so a short marker line still gets a usable
                            // highlight.
                            var selectionZone = Rect.Intersect(clip, new(line.Left, line.Top,
                                Math.Max(1, line.Width),
                                Math.Max(4, line.Height + line.TrailingSpacing)));
                            // The hit is recorded whatever the flags are; only the highlight and
                            // the label depend on them.
                            if (key == selected && paragraphs)
                                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(65, 248, 218, 157)),
                                    null, selectionZone);
                            if (paragraphs || lines) dc.DrawText(symbol, new Point(x, line.Top));
                            hits.Add(new(visibleSymbol, key, index + 1, line, location)
                            {
                                ParagraphBounds = key == selected ? selectionZone : visibleSymbol
                            });
                        }
                        // All-empty paragraphs are finished here. Mixed ones drop their markers,
                        // so the row numbers in later hits count only the remaining lines.
                        if (empty) continue;
                        paragraphLines.RemoveAll(l => l.EmptyKind != null);
                    }
                    var regions = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    for (int index = 0; index < paragraphLines.Count; index++)
                    {
                    var line = paragraphLines[index];
                    // The bar starts HeadWidth to the left of the line and spans the filled width.
                    // For example, Left 30, Width 100, Fill 0.6 and HeadWidth 5 give 25..90.
                    if (!double.IsFinite(line.Left + line.Top + line.Width + line.Height + line.Fill)) continue;
                    var tab = Math.Max(0, line.HeadWidth);
                    var lineWidth = Math.Max(0, line.Width * line.Fill) + tab;
                    var lineHeight = Math.Max(0, line.Height);
                    var rect = new Rect(line.Left - tab, line.Top, lineWidth, lineHeight);
                    var visible = Rect.Intersect(rect, clip);
                    if (visible.IsEmpty) continue;
                    // The zone reaches 0.35 above the line, plus ParagraphBefore on a first line.
                    // Downward it stretches to the next line of the same paragraph to close the
                    // gap, or on an ending line adds trailing spacing and ParagraphAfter.
                    var hitTop = line.Top - 0.35 - (line.StartsParagraph == true ? Math.Max(0, line.ParagraphBefore) : 0);
                    var hitBottom = rect.Bottom + 0.35;
                    if (index + 1 < paragraphLines.Count && paragraphLines[index + 1].Top >= line.Top)
                        hitBottom = Math.Max(hitBottom, paragraphLines[index + 1].Top);
                    else if (line.EndsParagraph == true) hitBottom += Math.Max(0, line.TrailingSpacing)
                        + Math.Max(0, line.ParagraphAfter);
                    // Lines of other paragraphs that overlap horizontally, with 0.4 slack, limit
                    // the zone. The nearest one above and below leave a 0.15 gap, so zones of
                    // stacked paragraphs do not overlap.
                    var siblingRows = source.Where(n => n.ParagraphKey != line.ParagraphKey
                        && n.Left < rect.Right + 0.4 && n.Left + n.Width * n.Fill > rect.Left - 0.4).ToList();
                    var previous = siblingRows.Where(n => n.Top + n.Height <= rect.Top)
                        .Select(n => (double?)n.Top + n.Height).Max();
                    var following = siblingRows.Where(n => n.Top >= rect.Bottom)
                        .Select(n => (double?)n.Top).Min();
                    if (previous is { } above) hitTop = Math.Max(hitTop, above + 0.15);
                    if (following is { } below) hitBottom = Math.Min(hitBottom, below - 0.15);
                    // The clamping never cuts into the line's own rectangle.
                    hitTop = Math.Min(hitTop, rect.Top); hitBottom = Math.Max(hitBottom, rect.Bottom);
                    var paragraphZone = new Rect(rect.Left - 0.4, hitTop, lineWidth + 0.8, hitBottom - hitTop);
                    regions.Children.Add(new RectangleGeometry(paragraphZone));
                        hits.Add(new(visible, key, index + 1, line, location)
                        { ParagraphBounds = Rect.Intersect(paragraphZone, clip) });
                    }
                    // Paragraphs with no visible line are neither counted nor drawn.
                    if (regions.Children.Count == 0) continue;
                    paragraphCount++;
                    if (paragraphs) dc.DrawGeometry(new SolidColorBrush(key == selected
                        ? Color.FromRgb(255, 244, 222) : Color.FromRgb(237, 242, 250)), null,
                        regions.GetOutlinedPathGeometry());
                    // Bars are at least 0.12 in each dimension, so zero-width lines stay visible.
                    // Colour darkens with BoldFraction, and a null fraction is treated as 0.
                    if (lines) for (int index = 0; index < paragraphLines.Count; index++)
                    {
                        var line = paragraphLines[index];
                        if (double.IsFinite(line.Left + line.Top + line.Width + line.Height + line.Fill))
                        {
                            var tab = Math.Max(0, line.HeadWidth);
                            var rect = new Rect(line.Left - tab, line.Top,
                                Math.Max(0.12, line.Width * line.Fill + tab), Math.Max(0.12, line.Height));
                            var fill = key == selected
                                ? Mix(Color.FromRgb(250, 226, 184), Color.FromRgb(232, 192, 129), line.BoldFraction ?? 0)
                                : Mix(Color.FromRgb(218, 231, 247), Color.FromRgb(164, 190, 224), line.BoldFraction ?? 0);
                            dc.DrawRectangle(new SolidColorBrush(fill), null, rect);
                        }
                    }
                    if (paragraphs) foreach (var line in paragraphLines)
                    {
                        if (!double.IsFinite(line.Left + line.Top + line.Width + line.Height + line.Fill)) continue;
                        var tab = Math.Max(0, line.HeadWidth);
                        var width = Math.Max(0.12, line.Width * line.Fill + tab);
                        var outline = new Pen(
                            key == selected ? Brushes.DarkGoldenrod : Brushes.SlateGray,
                            key == selected ? 0.75 : 0.6);
                        // A first line gets a top-left corner mark and an ending line a
                        // bottom-right one. For example, Height 10 and width 5 give a leg of 8 and
                        // a notch of 5, because the notch never exceeds the bar width.
                        var leg = Math.Max(0.12, line.Height * 0.8);
                        var notch = Math.Min(width, leg);
                        if (line.StartsParagraph == true)
                        {
                            var p = new Point(line.Left - tab, line.Top);
                            dc.DrawLine(outline, p + new Vector(0, leg), p);
                            dc.DrawLine(outline, p, p + new Vector(notch, 0));
                        }
                        if (line.EndsParagraph == true)
                        {
                            var p = new Point(line.Left - tab + width, line.Top + line.Height);
                            dc.DrawLine(outline, p - new Vector(notch, 0), p);
                            dc.DrawLine(outline, p, p - new Vector(0, leg));
                        }
                    }
                }
                dc.Pop();
            }

            // Nested cells are drawn first, so the outer cell's edges lie over them. A missing
            // border is treated as four NONE sides, which Edge marks with faint red dashes.
            void CellBorders(OutlineCell cell, DrawingContext dc)
            {
                foreach (var nested in cell.NestedCells) CellBorders(nested, dc);
                var none = new HwpxBorderLine("NONE", 0, "#FF0000");
                var b = cell.Border ?? new HwpxBorder(none, none, none, none);
                Edge(b.Top, new(cell.Left, cell.Top), new(cell.Left + cell.Width, cell.Top));
                Edge(b.Bottom, new(cell.Left, cell.Top + cell.Height), new(cell.Left + cell.Width, cell.Top + cell.Height));
                Edge(b.Left, new(cell.Left, cell.Top), new(cell.Left, cell.Top + cell.Height));
                Edge(b.Right, new(cell.Left + cell.Width, cell.Top), new(cell.Left + cell.Width, cell.Top + cell.Height));
                var d = b.Diagonal;
                // Diagonals appear only for a non-NONE Diagonal line. The slash runs from
                // bottom-left to top-right and the back slash from top-left to bottom-right.
                // CENTER_BELOW, CENTER_ABOVE and ALL add lines to edge midpoints.
                if (d is { Type: not "NONE" })
                {
                    var tl = new Point(cell.Left, cell.Top);
                    var tr = new Point(cell.Left + cell.Width, cell.Top);
                    var bl = new Point(cell.Left, cell.Top + cell.Height);
                    var br = new Point(cell.Left + cell.Width, cell.Top + cell.Height);
                    var top = new Point(cell.Left + cell.Width / 2, cell.Top);
                    var bottom = new Point(cell.Left + cell.Width / 2, cell.Top + cell.Height);
                    var right = new Point(cell.Left + cell.Width, cell.Top + cell.Height / 2);
                    if (b.Slash is { } slash)
                    {
                        Edge(d, bl, tr);
                        if (slash is "CENTER_BELOW" or "ALL") Edge(d, bl, right);
                        if (slash is "CENTER_ABOVE" or "ALL") Edge(d, bl, top);
                    }
                    if (b.BackSlash is { } back)
                    {
                        Edge(d, tl, br);
                        if (back is "CENTER_BELOW" or "ALL") Edge(d, tl, bottom);
                        if (back is "CENTER_ABOVE" or "ALL") Edge(d, tl, right - new Vector(0, 2.1166666666666667));
                    }
                }
            }

            void Edge(HwpxBorderLine edge, Point from, Point to)
            {
                // A NONE edge is still drawn, as a thin, sparse red dash, so cells without borders
                // remain visible.
                if (edge.Type == "NONE")
                {
                    dc.DrawLine(new Pen(Brushes.Red, 0.12) { DashStyle = new DashStyle(new[] { 2d, 15 }, 0) }, from, to);
                    return;
                }
                Brush brush;
                // A colour string that ColorConverter cannot parse falls back to black instead of
                // aborting the page.
                try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(edge.Color)); } catch { brush = Brushes.Black; }
                var width = Math.Max(0.12, edge.WidthMm);
                var pen = new Pen(brush, width) { DashStyle = edge.Type switch
                {
                    "DASH" or "LONG_DASH" => DashStyles.Dash,
                    "DOT" or "CIRCLE" => DashStyles.Dot,
                    "DASH_DOT" => DashStyles.DashDot,
                    "DASH_DOT_DOT" => DashStyles.DashDotDot,
                    _ => DashStyles.Solid } };
                // These types are all drawn as two equal strokes of a third of the width, each
                // offset half the width sideways. For example, width 0.6 gives 0.2-thick strokes
                // 0.3 either side; diagonal edges shift along (1, −1).
                if (edge.Type is "DOUBLE_SLIM" or "SLIM_THICK" or "THICK_SLIM" or "SLIM_THICK_SLIM")
                {
                    pen.Thickness = Math.Max(0.08, width / 3);
                    var offset = from.X == to.X ? new Vector(width / 2, 0)
                        : from.Y == to.Y ? new Vector(0, width / 2) : new Vector(width / 2, -width / 2);
                    dc.DrawLine(pen, from - offset, to - offset);
                    dc.DrawLine(pen, from + offset, to + offset);
                }
                else dc.DrawLine(pen, from, to);
            }
        }
        // Fading must happen after the context has closed and before Freeze, because a frozen
        // drawing cannot be changed.
        if (fillOpacity < 1) FadeFills(visual, fillOpacity);
        visual.Freeze();
        var image = new DrawingImage(visual); image.Freeze();
        // CanvasBounds is returned because the canvas can extend past the page when cells
        // overflow.
        return new(page, image, hits, paragraphCount) { Pictures = pictureHits, CanvasBounds = bounds };
    }
}
