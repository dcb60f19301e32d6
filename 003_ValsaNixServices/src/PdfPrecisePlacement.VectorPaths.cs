/*
 * Turns a PDF's text letters and vector paths into placement aids measured in sheet millimetres
 * from the top-left corner. Letters are grouped into baseline lines, and into overlaid layers when
 * OverlapsApart is set. Paths, TextPaths and Rules share one pattern. Each returns null when
 * SamePages fails or the print is two-up or four-up. Otherwise it walks each page's operations
 * through PathBoxes or Segments and maps PDF points through a per-page ToSheet built from
 * Printed's scale and offsets.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.PathConstruction;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;

namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
    /// <summary>한/글 조각 칸 기울기가 차이 나도 조각마다 따로 놀지 않고 한 줄로 묶는다.</summary>
    private static List<List<Letter>> Lines(IEnumerable<Letter> letters)
    {
        // Letters are visited top to bottom. A letter joins the newest group while its baseline
        // lies less than 0.5 below that group's first letter, not its last. Example: baselines
        // 100, 99.7 and 99.4 give {100, 99.7} and {99.4}, since 100 - 99.4 = 0.6.
        var groups = new List<List<Letter>>();
        foreach (var current in letters.OrderByDescending(l => l.StartBaseLine.Y))
        {
            if (groups.Count > 0 && groups[^1][0].StartBaseLine.Y - current.StartBaseLine.Y < 0.5) groups[^1].Add(current);
            else groups.Add([current]);
        }
        if (!OverlapsApart) return groups;
        // Each baseline group is split into its overlaid layers, and the layers are flattened back
        // into one list of lines.
        return groups.SelectMany(Layers).ToList();
    }

    /// <summary>One line may hold overlaid glyph layers (display face + bold-overstrike).</summary>
    private static IEnumerable<List<Letter>> Layers(List<Letter> line)
    {
        var layers = new List<List<Letter>>();
        // Letters are placed left to right. Each goes into the existing layer where it continues
        // best, or into a new layer when no layer accepts it.
        foreach (var current in line.OrderBy(l => l.StartBaseLine.X))
        {
            var x = current.StartBaseLine.X;
            List<Letter>? target = null;
            var best = double.MaxValue;
            foreach (var layer in layers)
            {
                var previous = layer[^1];
                // The previous letter's width, floored at MinPiece, sets how far back a letter may
                // start and still continue that layer.
                var advance = Math.Max(MinPiece, Math.Abs(previous.EndBaseLine.X - previous.StartBaseLine.X));
                // A same letter at nearly the same X (within 1) is an overstrike copy. It skips
                // the layer that already has one, so the two copies stay in separate layers.
                if (previous.Value == current.Value && Math.Abs(previous.StartBaseLine.X - x) < 1) continue;
                // Among the accepting layers, the one with the smallest gap wins. Example: the
                // previous letter spans 10 to 15, so advance is 5 and the limit is -3.75. A letter
                // at 12 (gap -3) is accepted; one at 10.5 (gap -4.5) is not and opens a new layer.
                var gap = x - previous.EndBaseLine.X;
                if (gap >= -advance * 0.75 && gap < best) { best = gap; target = layer; }
            }
            if (target == null) layers.Add([current]); else target.Add(current);
        }
        return layers;
    }

    /// <summary>PDF가 칠하거나 긋는 경로(표·도장·밑줄 등)마다 테두리 상자를 페이지별로 모은다.</summary>
    internal static Dictionary<int, List<(double X1, double Y1, double X2, double Y2)>>? Paths(
        PdfDocument pdf, int pageCount, IReadOnlyList<(double Width, double Height)>? sizes, PrintSetup print,
        IReadOnlyList<Page> sheets)
    {
        // Null, not an empty dictionary, signals that no page mapping is available. Otherwise
        // every page in sheets gets an entry, possibly an empty one.
        if (!SamePages(pdf, pageCount) || print.TwoUp || print.FourUp) return null;
        var result = new Dictionary<int, List<(double X1, double Y1, double X2, double Y2)>>();
        foreach (var page in sheets)
        {
            // 0.35277777777777775 is 25.4/72, millimetres per PDF point, so height and pdfWidth
            // are the page size in mm.
            var height = page.Height * 0.35277777777777775;
            var pdfWidth = page.Width * 0.35277777777777775;
            // fit-to-page PDFs scale each line; map back to rule (glyph-space) coordinates.
            double scale, cropX, cropY;
            if (sizes != null && sizes.Count > 0)
            {
                // Page numbers are 1-based, and pages beyond the end of sizes reuse its last
                // entry.
                var part = Printed(pdfWidth, height, sizes[Math.Min(page.Number, sizes.Count) - 1], print);
                scale = part.Scale; cropX = part.OffsetX; cropY = part.OffsetY;
            }
            else { scale = 1; cropX = 0; cropY = 0; }
            var fitSize = sizes is { Count: > 0 } ? sizes[Math.Min(page.Number, sizes.Count) - 1] : default;
            // The sheet-fit correction applies only when Printed left the page unscaled and
            // unshifted and a positive target size is known.
            var fitSheet = RulesSheetFit && scale == 1 && cropX == 0 && cropY == 0 && fitSize.Width > 0 && fitSize.Height > 0;
            // A factor other than 1 arises only when the PDF size is within 0.4 mm of the target.
            // For example, 210.2 mm against 210 mm gives about 1.00095, which ToSheet divides out.
            // Larger differences leave that axis untouched.
            var rulesFitX = fitSheet && Math.Abs(pdfWidth - fitSize.Width) < 0.4 ? pdfWidth / fitSize.Width : 1;
            var rulesFitY = fitSheet && Math.Abs(height - fitSize.Height) < 0.4 ? height / fitSize.Height : 1;
            var list = new List<(double X1, double Y1, double X2, double Y2)>();
            // A PDF point (pt, y up) to sheet millimetres from the page's top-left, as printed.
            (double X, double Y) ToSheet((double X, double Y) p) =>
                ((p.X * 0.35277777777777775 - cropX) / scale / rulesFitX, (height - p.Y * 0.35277777777777775 - cropY) / scale / rulesFitY);
            // ToSheet flips Y so it runs down from the top. With scale 1 and no crop, y = 800 pt
            // on an 842 pt page gives 297.03 - 282.22 = 14.81 mm.
            foreach (var (left, firstY, right, secondY) in PathBoxes(page))
            {
                // PathBoxes yields (minX, minY, maxX, maxY). Because Y flips when mapped, the
                // corners are re-sorted with Min and Max.
                var (fx, fy) = ToSheet((left, secondY));
                var (tx, ty) = ToSheet((right, firstY));
                list.Add((Math.Min(fx, tx), Math.Min(fy, ty), Math.Max(fx, tx), Math.Max(fy, ty)));
            }
            result[page.Number] = list;
        }
        return result;
    }

    /// <summary>1.1.481: 글자로 칠해진 덩어리를 선으로 되살리는 후보.</summary>
    internal static Dictionary<int, List<(double X1, double Y1, double X2, double Y2, List<(double X, double Y)>? Polygon)>>? TextPaths(
        PdfDocument pdf, int pageCount, IReadOnlyList<(double Width, double Height)>? sizes, PrintSetup print, IReadOnlyList<Page> sheets)
    {
        // Same guard and null meaning as in Paths.
        if (!SamePages(pdf, pageCount) || print.TwoUp || print.FourUp) return null;
        var result = new Dictionary<int, List<(double X1, double Y1, double X2, double Y2, List<(double X, double Y)>? Polygon)>>();
        foreach (var page in sheets)
        {
            var height = page.Height * 0.35277777777777775;
            var pdfWidth = page.Width * 0.35277777777777775;
            double scale, cropX, cropY;
            if (sizes != null && sizes.Count > 0)
            {
                var part = Printed(pdfWidth, height, sizes[Math.Min(page.Number, sizes.Count) - 1], print);
                scale = part.Scale; cropX = part.OffsetX; cropY = part.OffsetY;
            }
            else { scale = 1; cropX = 0; cropY = 0; }
            (double X, double Y) ToSheet((double X, double Y) p) =>
                ((p.X * 0.35277777777777775 - cropX) / scale, (height - p.Y * 0.35277777777777775 - cropY) / scale);
            // ToSheetX maps X alone. Unlike Paths and Rules, TextPaths applies no sheet-fit factor
            // to its coordinates.
            double ToSheetX(double x) => (x * 0.35277777777777775 - cropX) / scale;
            var contours = new List<List<(double X, double Y)>>();
            var counts = new List<int>();
            // contours and counts are filled in step with boxes, one entry per kept painted path,
            // so index i refers to the same path in all three.
            var boxes = PathBoxes(page, 0, contours, counts);
            var list = new List<(double X1, double Y1, double X2, double Y2, List<(double X, double Y)>? Polygon)>();
            for (var i = 0; i < boxes.Count; i++)
            {
                var (left, firstY, right, secondY) = boxes[i];
                var (fx, fy) = ToSheet((left, secondY));
                var (tx, ty) = ToSheet((right, firstY));
                // A path is solid when it is filled with at least 20 segments. With
                // VectorStrokedLetters set, a path stroked with at least 100 segments and at least
                // four entries in its contour list also counts. Stroke counts are stored negated,
                // hence the test <= -100.
                var solid = counts[i] >= 20 || VectorStrokedLetters && counts[i] <= -100 && contours[i].Count >= 4;
                var w = Math.Abs(tx - fx);
                var h = Math.Abs(ty - fy);
                // A non-solid path is used only when it is at most 8 mm tall and w + h is at least
                // 0.25 mm. Each of its subpath X spans that is 3 mm wide or less then becomes its
                // own entry. That entry spans the whole path's vertical extent and has no polygon.
                if (!solid)
                {
                    // 채움이 아닌 낮은 경로는 하위 경로마다 좁은 X 구간만 남긴다.
                    if (!(h > 8) && !(w + h < 0.25))
                    {
                        foreach (var (spanLeft, spanRight) in contours[i])
                        {
                            var from = Math.Min(ToSheetX(spanLeft), ToSheetX(spanRight));
                            var to = Math.Max(ToSheetX(spanLeft), ToSheetX(spanRight));
                            if (to - from <= 3) list.Add((from, Math.Min(fy, ty), to, Math.Max(fy, ty), null));
                        }
                    }
                }
                else
                {
                    List<(double X, double Y)> pts = contours[i].Select(p => ToSheet(p)).ToList();
                    // A solid path keeps its whole bounding box.
                    list.Add((Math.Min(fx, tx), Math.Min(fy, ty), Math.Max(fx, tx), Math.Max(fy, ty), pts));
                }
            }
            result[page.Number] = list;
        }
        return result;
    }

    /// <summary>경로마다 테두리 상자만 돌려준다.</summary>
    private static List<(double X1, double Y1, double X2, double Y2)> PathBoxes(Page sheet) =>
        PathBoxes(sheet, 0, null, null);

    /// <summary>
    /// 경로의 점마다 CTM 변환을 반영해 칠한 경로의 테두리 상자를 낸다. counts에는 선분 수(채움은 양수, 선 긋기는 음수)를,
    /// contours에는 하위 경로마다 X 구간을 담는다.
    /// </summary>
    private static List<(double X1, double Y1, double X2, double Y2)> PathBoxes(
        Page sheet, int minSegments, List<List<(double X, double Y)>>? contours, List<int>? counts)
    {
        // segments counts drawing operators since the last paint or n: four per rectangle and one
        // per line or curve. Subpath starts add none.
        var segments = 0;
        var breaks = new List<int>();   // contour break indices (a point starting a new ring)
        var result = new List<(double X1, double Y1, double X2, double Y2)>();
        var ctm = new[] { 1d, 0, 0, 1, 0, 0 };   // PDF CTM is a,b,c,d where X' = a*x+c*y+e, Y' = b*x+d*y+f
        // Push saves a copy of the CTM and Pop restores it. A Pop with nothing saved leaves the
        // CTM as it is.
        var ctmSaves = new Stack<double[]>();
        var points = new List<(double X, double Y)>();

        // 점에 현재 CTM을 곱한다.
        (double X, double Y) Transform(double x, double y)
        {
            return (ctm[0] * x + ctm[2] * y + ctm[4], ctm[1] * x + ctm[3] * y + ctm[5]);
        }

        try
        {
            foreach (var op in sheet.Operations)
            {
                switch (op)
                {
                    case Push:
                        ctmSaves.Push((double[])ctm.Clone());
                        continue;
                    case Pop:
                        if (ctmSaves.Count > 0) ctm = ctmSaves.Pop();
                        continue;
                    case ModifyCurrentTransformationMatrix transform:
                        var m = transform.Value.Select(v => (double)v).ToArray();
                        // The new CTM is m applied before the current one, so cm coordinates pass
                        // first through m and then through the old CTM. Example: a translate of
                        // (10, 20) under a scale of 2 moves points by (20, 40).
                        ctm = new[]
                        {
                            m[0] * ctm[0] + m[1] * ctm[2], m[0] * ctm[1] + m[1] * ctm[3],
                            m[2] * ctm[0] + m[3] * ctm[2], m[2] * ctm[1] + m[3] * ctm[3],
                            m[4] * ctm[0] + m[5] * ctm[2] + ctm[4], m[4] * ctm[1] + m[5] * ctm[3] + ctm[5]
                        };
                        continue;
                    case AppendRectangle rectangle:
                        {
                            // All four corners are added, so the box stays correct under a rotated
                            // CTM. Rectangles record no subpath break, so their corners join the
                            // current subpath's X span.
                            var ox = (double)rectangle.LowerLeftX;
                            var oy = (double)rectangle.LowerLeftY;
                            points.Add(Transform(ox, oy));
                            points.Add(Transform(ox + (double)rectangle.Width, oy + (double)rectangle.Height));
                            points.Add(Transform(ox + (double)rectangle.Width, oy));
                            points.Add(Transform(ox, oy + (double)rectangle.Height));
                            segments += 4;
                            continue;
                        }
                    case BeginNewSubpath newSubpath:
                        // breaks records the index in points where each subpath's points begin.
                        breaks.Add(points.Count);
                        points.Add(Transform((double)newSubpath.X, (double)newSubpath.Y));
                        continue;
                    case AppendStraightLineSegment line:
                        points.Add(Transform((double)line.X, (double)line.Y));
                        segments++;
                        continue;
                    case AppendDualControlPointBezierCurve curve:
                        // Bezier control points are included, so a curve's box may be larger than
                        // the drawn curve but never smaller.
                        points.Add(Transform((double)curve.X1, (double)curve.Y1));
                        points.Add(Transform((double)curve.X2, (double)curve.Y2));
                        points.Add(Transform((double)curve.X3, (double)curve.Y3));
                        segments++;
                        continue;
                    // f, F and f* fill; B, B*, b and b* fill and stroke; S and s only stroke. Any
                    // of them ends the current path.
                    case IGraphicsStateOperation { Operator: "f" or "F" or "S" or "B" or "B*" or "b" or "b*" or "f*" or "s" } paint:
                        // Both callers here pass minSegments 0, so every painted path with at
                        // least one point yields a box. A positive minimum would also drop
                        // stroke-only paths.
                        if (points.Count > 0 && (minSegments == 0 || segments >= minSegments && paint.Operator is "f" or "F" or "B" or "B*" or "b" or "b*" or "f*"))
                        {
                            result.Add((points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y)));
                            // Stroke-only paths store their segment count negated, which TextPaths
                            // reads as the stroke marker.
                            counts?.Add(paint.Operator is "f" or "F" or "B" or "B*" or "b" or "b*" or "f*" ? segments : -segments);
                            if (contours != null)
                            {
                                var contour = new List<(double X, double Y)>();
                                // When the points do not begin with a subpath start, for example a
                                // lone rectangle, a start at 0 is prepended. Example: six points
                                // with breaks [2, 4] give runs 0-1, 2-3 and 4-5, and each run is
                                // reduced to its minimum and maximum X.
                                var starts = breaks.Count > 0 && breaks[0] == 0 ? breaks : new List<int> { 0 }.Concat(breaks).ToList();
                                for (var s = 0; s < starts.Count; s++)
                                {
                                    var from = starts[s];
                                    var to = s + 1 < starts.Count ? starts[s + 1] : points.Count;
                                    if (to > from) contour.Add((points.Skip(from).Take(to - from).Min(q => q.X), points.Skip(from).Take(to - from).Max(q => q.X)));
                                }
                                contours.Add(contour);
                            }
                        }
                        // The path state is reset after painting so the next path starts empty.
                        points.Clear(); segments = 0; breaks.Clear();
                        continue;
                    case IGraphicsStateOperation { Operator: "n" }:
                        // n ends the path without painting, so its points are discarded without
                        // producing a box.
                        points.Clear(); segments = 0; breaks.Clear();
                        continue;
                }
            }
        }
        catch (Exception)
        {
            // Any exception while reading the operations makes this call return an empty list.
            return [];
        }
        return result;
    }

    /// <summary>Segments that are dots in a single row read as a dotted leader line.</summary>
    private static IEnumerable<PdfRule> DottedRules(List<(double X, double Y)> dots)
    {
        // Horizontal leaders are found by grouping dots on Y, vertical ones by grouping on X.
        foreach (var horizontal in new[] { true, false })
        {
            var sorted = dots.OrderBy(d => horizontal ? d.Y : d.X).ToList();
            // Clusters are anchored on their first dot in sorted order. Each following dot within
            // 0.05 of that dot's coordinate joins the cluster.
            for (var i = 0; i < sorted.Count;)
            {
                var coord = horizontal ? sorted[i].Y : sorted[i].X;
                var j = i;
                while (j < sorted.Count && (horizontal ? sorted[j].Y : sorted[j].X) - coord <= 0.05) j++;
                // A cluster needs at least 20 dots. Vertical rows are transposed so one loop
                // handles both directions, with Item1 running along the row and Item2 across it.
                if (j - i >= 20)
                {
                    var row = sorted.Skip(i).Take(j - i).Select(d => horizontal ? d : (d.Y, d.X)).OrderBy(d => d.Item1).ToList();
                    var rowLevel = row.Average(d => d.Item2);
                    for (var k = 0; k < row.Count;)
                    {
                        // Within a row, a step of more than 2 breaks the run. Example: 25 dots 1
                        // apart, a gap of 10, then 15 more dots give one rule from the first 25
                        // and none for the 15. Each rule sits at the whole cluster's average level
                        // and has thickness 0.
                        var m = k + 1;
                        while (m < row.Count && row[m].Item1 - row[m - 1].Item1 <= 2) m++;
                        // 리이더는 좁은 간격으로 점이 스무 개 넘게 이어진다.
                        if (m - k >= 20) yield return new PdfRule(horizontal, rowLevel, row[k].Item1, row[m - 1].Item1, 0);
                        k = m;
                    }
                }
                i = j;
            }
        }
    }

    /// <summary>Horizontal and vertical vector rules per page, dotted leaders included.</summary>
    internal static Dictionary<int, List<PdfRule>>? Rules(PdfDocument pdf, int pageCount,
        IReadOnlyList<(double Width, double Height)>? sizes, PrintSetup print, IReadOnlyList<Page> sheets)
    {
        // Same guard and null meaning as in Paths.
        if (!SamePages(pdf, pageCount) || print.TwoUp || print.FourUp) return null;
        var result = new Dictionary<int, List<PdfRule>>();
        foreach (var page in sheets)
        {
            var height = page.Height * 0.35277777777777775;
            var pdfWidth = page.Width * 0.35277777777777775;
            double scale, cropX, cropY;
            if (sizes != null && sizes.Count > 0)
            {
                var part = Printed(pdfWidth, height, sizes[Math.Min(page.Number, sizes.Count) - 1], print);
                scale = part.Scale; cropX = part.OffsetX; cropY = part.OffsetY;
            }
            else { scale = 1; cropX = 0; cropY = 0; }
            var fitSize = sizes is { Count: > 0 } ? sizes[Math.Min(page.Number, sizes.Count) - 1] : default;
            var fitSheet = RulesSheetFit && scale == 1 && cropX == 0 && cropY == 0 && fitSize.Width > 0 && fitSize.Height > 0;
            var rulesFitX = fitSheet && Math.Abs(pdfWidth - fitSize.Width) < 0.4 ? pdfWidth / fitSize.Width : 1;
            var rulesFitY = fitSheet && Math.Abs(height - fitSize.Height) < 0.4 ? height / fitSize.Height : 1;
            var list = new List<PdfRule>();
            (double X, double Y) ToSheet((double X, double Y) p) =>
                ((p.X * 0.35277777777777775 - cropX) / scale / rulesFitX, (height - p.Y * 0.35277777777777775 - cropY) / scale / rulesFitY);
            var dots = new List<(double X, double Y)>();   // 1.1.467: crushed leader dashes
            // Segments fills dots only when RulesDots is set; otherwise dots stays empty and no
            // leaders are added.
            foreach (var (from, to, width, rect) in Segments(page, RulesDots ? dots : null))
            {
                var first = ToSheet(from);
                var last = ToSheet(to);
                // A rectangle becomes a horizontal rule when it is at most 1 mm tall and at least
                // 2 mm wide, with its height as thickness. The transposed case becomes a vertical
                // rule, and any other rectangle is dropped.
                if (rect is { } r)
                {
                    var (x1, y1) = ToSheet((r.Item1, r.Item2));
                    var (x2, y2) = ToSheet((r.Item3, r.Item4));
                    var w = Math.Abs(x2 - x1);
                    var hgt = Math.Abs(y2 - y1);
                    if (hgt <= 1 && w >= 2)
                        list.Add(new PdfRule(true, (y1 + y2) / 2, Math.Min(x1, x2), Math.Max(x1, x2), hgt));
                    else if (w <= 1 && hgt >= 2)
                        list.Add(new PdfRule(false, (x1 + x2) / 2, Math.Min(y1, y2), Math.Max(y1, y2), w));
                }
                else
                {
                    // The stroke width is converted from points to mm and divided by the print
                    // scale, but it gets no sheet-fit factor.
                    var ptW = width * 0.35277777777777775 / scale;
                    var (fx, fy) = first;
                    var (tx, ty) = last;
                    // A line within 0.05 mm of level and at least MinPiece long becomes a
                    // horizontal rule, and the same test on X gives a vertical one. Slanted lines
                    // are dropped.
                    if (Math.Abs(fy - ty) < 0.05 && Math.Abs(fx - tx) >= MinPiece)
                        list.Add(new PdfRule(true, (fy + ty) / 2, Math.Min(fx, tx), Math.Max(fx, tx), ptW));
                    else if (Math.Abs(fx - tx) < 0.05 && Math.Abs(fy - ty) >= MinPiece)
                        list.Add(new PdfRule(false, (fx + tx) / 2, Math.Min(fy, ty), Math.Max(fy, ty), ptW));
                }
            }
            // 점선 리이더의 점들은 곧은 규칙선으로 모은다.
            if (dots.Count > 0) list.AddRange(DottedRules(dots.Select(d => ToSheet(d)).ToList()));
            // Every page in sheets gets an entry, even when it holds no rules.
            result[page.Number] = list;
        }
        return result;
    }
}
