/*
 * Collects the image rectangles of each PDF page, converts them from points to millimetres on the
 * printed sheet with a top-left origin, and can merge them into larger regions. Images picks a
 * scale and offset per sheet (two-up half scale, the Printed placement, or identity), gets the
 * clip boxes that ImageClips finds by replaying the page's operators, passes each image box
 * through Clipped, and hands the result to Tiles. Tiles joins vertically touching pieces of one
 * column and, when enabled, groups stacked pieces into strips with a union-find. Several static
 * flags switch these steps on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.ClippingPaths;
using UglyToad.PdfPig.Graphics.Operations.PathConstruction;
using UglyToad.PdfPig.Graphics.Operations.PathPainting;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;

namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
/// <summary>시트마다 그림 영역을 출력 용지 좌표(mm)로 모은다. 한 시트에 2장씩 찍는
/// 경우는 반장 배율로, 아니면 sizes 의 출력 크기(Printed)로 환산한다. 클립 영역이
/// 있으면 그림을 잘라 내고, tiles 면 Tiles 로 조각을 합친다.</summary>
private static Dictionary<int, List<(double x0, double y0, double x1, double y1)>>? Images(
    PdfDocument pdf, int pageCount,
    IReadOnlyList<(double, double)>? sizes, PrintSetup print,
    IReadOnlyList<Page>? sheets = null, bool tiles = false)
{
    // If SamePages fails, the whole result is null rather than an empty dictionary.
    if (!SamePages(pdf, pageCount)) return null;
    var result = new Dictionary<int, List<(double x0, double y0, double x1, double y1)>>();

    // Two-up is decided once for the document from the first size, not per sheet.
    bool twoUp = TwoUpImages && sizes is not null && sizes.Count > 0 &&
                 OnePageTwoUp(pdf, sizes[0], pageCount, print);
    // Explicit sheets take priority; otherwise every page of the document is processed.
    foreach (var sheet in sheets ?? pdf.GetPages())
    {
        // 0.35277777777777775 is the point-to-millimetre factor (25.4/72), so an A4 page of 595.28
        // pt becomes about 210 mm.
        double h = sheet.Height * 0.35277777777777775, w = sheet.Width * 0.35277777777777775;
        double scale, offX, offY;
        if (twoUp)
        {
            // 한 시트에 2장씩 찍기: 출력 용지는 반장 크기로 그린 것이다.
            scale = HalfScale(w, h);
            offX = 0;
            // Only a portrait sheet gets a vertical offset, which centres the scaled-down page
            // height in the sheet width.
            offY = w < h ? (w - sizes![0].Item2 * HalfScale(w, h)) / 2 : 0;
        }
        else if (sizes is not null && sizes.Count > 0)
        {
            (scale, offX, offY) = Printed(w, h,
                sizes[Math.Min(sheet.Number, sizes.Count) - 1], print);
        }
        else { scale = 1; offX = offY = 0; }
        // 그림 중첩·건너뜀(0.3): 클립 영역으로 그림을 잘라 낸다.
        var clips = ClipImages ? ImageClips(sheet) : new();
        // Y is flipped against the sheet height, so the PDF top Y1 becomes y0. Example with scale
        // 1 and no offset: h = 297, Y1 = 800 pt gives 297 − 282.2 = 14.8 mm.
        var raw = sheet.GetImages()
            .SelectMany(i => Clipped(
                (i.Bounds.Left, i.Bounds.Bottom, i.Bounds.Right, i.Bounds.Top), clips))
            .Select(b => (
                (b.X0 * 0.35277777777777775 - offX) / scale, (h - b.Y1 * 0.35277777777777775 - offY) / scale,
                (b.X1 * 0.35277777777777775 - offX) / scale, (h - b.Y0 * 0.35277777777777775 - offY) / scale))
            .ToList();
        result[sheet.Number] = Tiles(tiles, raw);
    }
    return result;
}

/// <summary>같은 열(비슷한 x)에서 위아래로 맞닿은 그림 조각을 한 영역으로 합친다.
/// TilesKeepImages 가 켜졌으면 합치기 전 조각도 그대로 둔다.
/// 세로 띠 합치기(0.6): ImageStripsJoined 가 켜졌으면 위·아래로 겹치거나 가까운 조각을
/// 띠로 묶어, 띠 전체 영역과 가는 줄을 뺀 영역을 더한다.</summary>
private static List<(double, double, double, double)> Tiles(
    bool tiles, List<(double x0, double y0, double x1, double y1)> images)
{
    // Without merging, the list is copied unchanged, and a single image needs no merging.
    if (!tiles || !ImageTilesMerged || images.Count < 2)
        return images.Select(i => (i.x0, i.y0, i.x1, i.y1)).ToList();
    var merged = new List<(double x0, double y0, double x1, double y1)>();
    // Sorting by x0 then y0 makes each column's pieces arrive top to bottom, so a piece can only
    // extend an earlier one downward.
    foreach (var image in images.OrderBy(i => i.x0).ThenBy(i => i.y0))
    {
        // A piece continues a merged region when both side edges match within 0.3 mm and its top
        // meets the region's bottom within 0.3 mm: (10,0,50,20) then (10,20.1,50,40) becomes
        // (10,0,50,40).
        int i = merged.FindIndex(m => Math.Abs(m.x0 - image.x0) < 0.3 &&
                                      Math.Abs(m.x1 - image.x1) < 0.3 &&
                                      Math.Abs(m.y1 - image.y0) < 0.3);
        if (i >= 0) merged[i] = (merged[i].x0, merged[i].y0, merged[i].x1, image.y1);
        else merged.Add(image);
    }
    // Contains uses exact tuple equality, so only originals that survived unmerged are skipped.
    if (TilesKeepImages) merged.AddRange(images.Where(i => !merged.Contains(i)));
    if (ImageStripsJoined)
    {
        var parts = images.OrderBy(i => i.y0).ToList();
        // group is a union-find parent array; g walks to the root without path compression.
        var group = Enumerable.Range(0, parts.Count).ToArray();
        int g(int x) { while (group[x] != x) x = group[x]; return x; }
        // A piece under 1 mm tall counts as a thin line.
        bool line(int x) => parts[x].y1 - parts[x].y0 < 1;
        double link = ImageStripGaps ? 0.6 : 0.2;
        // Because parts are sorted by y0, the inner loop stops once a piece starts more than link
        // below the bottom of piece i.
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count && parts[j].y0 <= parts[i].y1 + link; j++)
                if (parts[j].y0 >= parts[i].y1 - 0.2 &&
                    (parts[j].y0 <= parts[i].y1 + 0.2 || line(i) && line(j)) &&
                    Math.Min(parts[i].x1, parts[j].x1) -
                    Math.Max(parts[i].x0, parts[j].x0) >
                    0.5 * Math.Min(parts[i].x1 - parts[i].x0, parts[j].x1 - parts[j].x0))
                    group[g(j)] = g(i);
        // Groups whose box, height reduced by 0.1, has an area under 1 mm² are dropped.
        foreach (var strip in Enumerable.Range(0, parts.Count)
                     .GroupBy(g).Where(k => (k.Max(h => parts[h].y1) -
                                             k.Min(h => parts[h].y0) - 0.1) *
                                            (k.Max(h => parts[h].x1) -
                                             k.Min(h => parts[h].x0)) >= 1))
        {
            double lo = strip.Min(h => parts[h].y0), hi = strip.Max(h => parts[h].y1);
            // Strips shorter than 2 mm add nothing.
            if (hi - lo < 2) continue;
            var gs = strip.Where(h => !line(h)).ToList();
            var two = new List<(double x0, double y0, double x1, double y1)>();
            // The first box spans every piece; the second spans only the non-line pieces
            // horizontally but keeps the full strip height.
            two.Add((strip.Min(h => parts[h].x0), lo, strip.Max(h => parts[h].x1), hi));
            if (gs.Count > 0) two.Add((gs.Min(h => parts[h].x0), lo,
                gs.Max(h => parts[h].x1), hi));
            foreach (var image in two)
                if (!merged.Contains(image)) merged.Add(image);
        }
    }
    return merged.Select(i => (i.x0, i.y0, i.x1, i.y1)).ToList();
}

/// <summary>출력본과 PDF 가 모두 1쪽이고, 쪽 크기가 size 와 3mm 안으로 맞으며,
/// 글자가 전부 반장 영역(+6) 안에 든 경우만 — 한 시트에 2장씩 찍는 인쇄다.</summary>
private static bool OnePageTwoUp(PdfDocument pdf, (double, double) size,
    int pageCount, PrintSetup print)
{
    if (!print.TwoUp || pageCount != 1 || pdf.NumberOfPages != 1) return false;
    var only = pdf.GetPage(1);
    if (Math.Abs(only.Width * 0.35277777777777775 - size.Item1) >= 3 ||
        Math.Abs(only.Height * 0.35277777777777775 - size.Item2) >= 3) return false;
    var small = only.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value));
    return small.Any() && small.All(l =>
        l.EndBaseLine.X < only.Width * HalfScale(only.Width, only.Height) + 6 &&
        only.Height - l.StartBaseLine.Y <
            only.Height * HalfScale(only.Width, only.Height) + 6);
}

/// <summary>반장 배율: 최장변/2/최단변 과 최단변/최장변 중 작은 값.</summary>
private static double HalfScale(double w, double h) =>
    Math.Min(Math.Max(w, h) / 2 / Math.Min(w, h), Math.Min(w, h) / Math.Max(w, h));

/// <summary>그림 중첩·건너뜀(0.3): 페이지의 클리핑 영역(사각형·직선 경로의 외곽 상자)을
/// 따라가며, 클립이 걸린 채 그린 그림마다 그림 외곽과 클립 영역을 모은다.</summary>
private static List<((double x0, double y0, double x1, double y1) bounds, (double, double, double, double) clip)>
    ImageClips(Page sheet)
{
    // The stack saves the matrix and clip box for each q and restores them on Q.
    var stack = new Stack<(double[] ctm, (double, double, double, double)? clip)>();
    var ctm = new double[] { 1, 0, 0, 1, 0, 0 };
    (double, double, double, double)? clip = null, path = null;
    bool bend = false;
    var images = new List<((double x0, double y0, double x1, double y1) bounds, (double, double, double, double) clip)>();
    (double X, double Y) Point(double x, double y) =>
        (ctm[0] * x + ctm[2] * y + ctm[4], ctm[1] * x + ctm[3] * y + ctm[5]);
    // Grows the path's bounding box by one point mapped through the current matrix.
    void pt(double x, double y)
    {
        var p = Point(x, y);
        path = path is { } q
            ? (Math.Min(q.Item1, p.X), Math.Min(q.Item2, p.Y), Math.Max(q.Item3, p.X), Math.Max(q.Item4, p.Y))
            : (p.X, p.Y, p.X, p.Y);
    }
    try
    {
        foreach (var op in sheet.Operations)
        {
            switch (op)
            {
                // The matrix is copied with ToArray so later changes do not alter the saved state.
                case Push: stack.Push((ctm.ToArray(), clip)); break;
                case Pop:
                    // A Q without a matching q is ignored instead of throwing.
                    if (stack.Count > 0) (ctm, clip) = stack.Pop();
                    break;
                case ModifyCurrentTransformationMatrix m:
                {
                    var v = m.Value.Select(v => (double)v).ToArray();
                    // New matrix = operand × current matrix, the usual PDF cm concatenation.
                    ctm = new[] { v[0] * ctm[0] + v[1] * ctm[2], v[0] * ctm[1] + v[1] * ctm[3],
                        v[2] * ctm[0] + v[3] * ctm[2], v[2] * ctm[1] + v[3] * ctm[3],
                        v[4] * ctm[0] + v[5] * ctm[2] + ctm[4],
                        v[4] * ctm[1] + v[5] * ctm[3] + ctm[5] };
                    break;
                }
                case AppendRectangle r:
                    pt((double)r.LowerLeftX, (double)r.LowerLeftY);
                    pt((double)(r.LowerLeftX + r.Width), (double)(r.LowerLeftY + r.Height));
                    break;
                case BeginNewSubpath b: pt((double)b.X, (double)b.Y); break;
                case AppendStraightLineSegment l: pt((double)l.X, (double)l.Y); break;
                // W or W* only marks the path; the clip takes effect when the path-ending operator
                // arrives.
                case ModifyClippingByNonZeroWindingIntersect or ModifyClippingByEvenOddIntersect:
                    bend = true; break;
                case var p when p.Operator is "f*" or "B*" or "b*" or "B" or "F" or "S"
                    or "b" or "f" or "n" or "s":
                    // 클립을 지정한 경로가 끝나면 그 외곽 상자로 클립 영역을 좁힌다.
                    if (bend && path is { } rc) clip = clip is { } c0
                        ? (Math.Max(c0.Item1, rc.Item1), Math.Max(c0.Item2, rc.Item2),
                           Math.Min(c0.Item3, rc.Item3), Math.Min(c0.Item4, rc.Item4)) : rc;
                    bend = false;
                    path = null;
                    break;
                case { Operator: "Do" } when clip is not null:
                {
                    var c = clip.Value;
                    // The image is the unit square mapped through the current matrix, so its box
                    // covers all four transformed corners.
                    var pts = new[] { Point(0, 0), Point(1, 0), Point(0, 1), Point(1, 1) };
                    images.Add(((pts.Min(q => q.X), pts.Min(q => q.Y),
                        pts.Max(q => q.X), pts.Max(q => q.Y)), c));
                    break;
                }
                // Curves reset the path box, so a clip path containing curves yields no box unless
                // later points rebuild it.
                case { Operator: "c" or "v" or "y" }: path = null; break;
            }
        }
    }
    catch (Exception) { return new(); }
    return images;
}
}
