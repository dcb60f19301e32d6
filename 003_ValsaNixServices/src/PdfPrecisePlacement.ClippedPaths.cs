/*
 * Reads a PDF with PdfPig and maps what it finds on the printed sheets back into layout
 * millimetres. ClippedPathBoxes walks one page's content stream and tracks the transformation
 * matrix, the q/Q state stack and the clip box to report each painted path's visible box.
 * InkOfPage measures inked bounds in a rendered BGRA bitmap while ignoring pixels along crossing
 * rules. NUpPlace and PagePlaces work out where each layout page sits on a 2-up or 4-up sheet.
 * Runs, which PagePlaces calls with placesOut, splits each sheet into page pieces and turns their
 * letters into text runs in layout coordinates.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.ClippingPaths;
using UglyToad.PdfPig.Graphics.Operations.PathConstruction;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using Box = (double X0, double Y0, double X1, double Y1);

namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
    /// <summary>The filled and stroked path boxes of one printed page, in layout millimetres, each
    /// with whether a clipping path cut it. Empty for 2-up/4-up set-ups or an unreadable PDF.</summary>
    internal static List<(double X0, double Y0, double X1, double Y1, bool Cut)> ClippedPathBoxes(string pdfPath,
        int pageNumber, (double W, double H) size, PrintSetup print)
    {
        // One PDF point is 1/72 inch, so 25.4 / 72 millimetres.
        const double PointsMm = 0.35277777777777775;
        var boxes = new List<(double X0, double Y0, double X1, double Y1, bool Cut)>();
        // The mapping below treats one printed page as one layout page, so 2-up and 4-up set-ups
        // get an empty list.
        if (print.TwoUp || print.FourUp) return boxes;
        try
        {
            // The share flags let the file be opened while another process holds it for writing or
            // deleting; its bytes are copied to memory and parsed from the array.
            using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using MemoryStream memory = new MemoryStream();
            fs.CopyTo(memory);
            // Lenient parsing and skipped fonts let damaged files still open; any exception that
            // remains is caught below and yields an empty list.
            using var doc = PdfDocument.Open(memory.ToArray(), new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
            // An out-of-range page number returns the empty list instead of calling GetPage.
            if (pageNumber < 1 || pageNumber > doc.NumberOfPages) return boxes;
            Page page = doc.GetPage(pageNumber);
            // The height is kept because ToPage flips y from PDF's bottom-up axis to top-down
            // millimetres.
            double height = page.Height * PointsMm, width = page.Width * PointsMm;
            var (scale, offsetX, offsetY) = Printed(width, height, size, print);
            // a sheet printed as laid out: a difference under half a millimetre is stretched to the layout
            bool asLaidOut = RulesSheetFit && scale == 1 && offsetX == 0 && offsetY == 0 && size.W > 0 && size.H > 0;
            // Example: a 210.3 mm page against a 210 mm layout differs by 0.3 < 0.4, so fx = 210.3
            // / 210 and ToPage maps x = 210.3 mm to 210.
            double fx = asLaidOut && Math.Abs(width - size.W) < 0.4 ? width / size.W : 1;
            double fy = asLaidOut && Math.Abs(height - size.H) < 0.4 ? height / size.H : 1;
            // ctm holds the PDF matrix [a b c d e f] from user space to page points, starting at
            // identity; path is the bounding box of the path under construction, clip the box of
            // the current clip.
            double[] ctm = { 1, 0, 0, 1, 0, 0 };
            Box? clip = null, path = null;
            // A W or W* operator sets this flag; the clip only takes effect at the next painting
            // operator, which the default case handles.
            bool clipNext = false;
            // Holds ctm and clip for each q so the matching Q can restore them.
            var saved = new Stack<(double[] Ctm, Box? Clip)>();

            void Extend(double x, double y)
            {
                // This applies the PDF transform x' = a·x + c·y + e and y' = b·x + d·y + f.
                double px = ctm[0] * x + ctm[2] * y + ctm[4], py = ctm[1] * x + ctm[3] * y + ctm[5];
                // The first point starts a zero-size box, and each later point widens it.
                path = path is { } p
                    ? (Math.Min(p.X0, px), Math.Min(p.Y0, py), Math.Max(p.X1, px), Math.Max(p.Y1, py))
                    : (px, py, px, py);
            }

            (double X, double Y) ToPage(double x, double y) =>
                ((x * PointsMm - offsetX) / scale / fx, (height - y * PointsMm - offsetY) / scale / fy);

            // Disjoint boxes give X0 > X1 or Y0 > Y1, so callers must check the result before
            // using it.
            static Box Intersect(Box a, Box b) =>
                (Math.Max(a.X0, b.X0), Math.Max(a.Y0, b.Y0), Math.Min(a.X1, b.X1), Math.Min(a.Y1, b.Y1));

            foreach (IGraphicsStateOperation op in page.Operations)
            {
                switch (op)
                {
                    case Push:
                        // The matrix array is cloned so that the saved state is not shared with
                        // the live ctm.
                        saved.Push(((double[])ctm.Clone(), clip));
                        break;
                    case Pop:
                        // A Q with no matching q is ignored rather than throwing.
                        if (saved.Count > 0) (ctm, clip) = saved.Pop();
                        break;
                    case ModifyCurrentTransformationMatrix cm:
                        // The new matrix is m × ctm, since PDF's cm premultiplies the current
                        // matrix. Example: with ctm a 2× scale, cm translating by (10, 0) gives e
                        // = 20.
                        double[] m = cm.Value.ToArray();
                        ctm = new[]
                        {
                            m[0] * ctm[0] + m[1] * ctm[2], m[0] * ctm[1] + m[1] * ctm[3],
                            m[2] * ctm[0] + m[3] * ctm[2], m[2] * ctm[1] + m[3] * ctm[3],
                            m[4] * ctm[0] + m[5] * ctm[2] + ctm[4], m[4] * ctm[1] + m[5] * ctm[3] + ctm[5],
                        };
                        break;
                    // The lower-left and upper-right corners of the rectangle extend the path box.
                    case AppendRectangle rect:
                        Extend(rect.LowerLeftX, rect.LowerLeftY);
                        Extend(rect.LowerLeftX + rect.Width, rect.LowerLeftY + rect.Height);
                        break;
                    case BeginNewSubpath move:
                        Extend(move.X, move.Y);
                        break;
                    case AppendStraightLineSegment line:
                        Extend(line.X, line.Y);
                        break;
                    // The control points are included so the box encloses the curve, which lies
                    // within the hull of its points; the start point is already in the box.
                    case AppendDualControlPointBezierCurve curve:
                        Extend(curve.X1, curve.Y1);
                        Extend(curve.X2, curve.Y2);
                        Extend(curve.X3, curve.Y3);
                        break;
                    case ModifyClippingByNonZeroWindingIntersect or ModifyClippingByEvenOddIntersect:
                        clipNext = true;
                        break;
                    default:
                        // These are the fill, fill-and-stroke and stroke operators, plus n, which
                        // ends a path without painting it; any other operator leaves path and clip
                        // untouched.
                        if (op.Operator is "f" or "f*" or "F" or "B" or "B*" or "b" or "b*" or "S" or "s" or "n")
                        {
                            // a painted path: its part inside the clip, in layout millimetres
                            if (op.Operator != "n" && path is { } drawn)
                            {
                                // With no clip, drawn intersects itself and stays whole.
                                Box shown = Intersect(drawn, clip ?? drawn);
                                // A path entirely outside the clip adds no box.
                                if (shown.X0 <= shown.X1 && shown.Y0 <= shown.Y1)
                                {
                                    // ToPage flips y, so the box's top edge Y1 gives the top-left
                                    // corner; the Min/Max calls then normalise the pair.
                                    var (ax, ay) = ToPage(shown.X0, shown.Y1);
                                    var (bx, by) = ToPage(shown.X1, shown.Y0);
                                    // The box counts as cut only when the clip trims more than 0.5
                                    // point on a side. Example: drawn X0 = 100 against shown X0 =
                                    // 100.3 is not cut, while 101 is.
                                    bool cut = shown.X0 > drawn.X0 + 0.5 || shown.Y0 > drawn.Y0 + 0.5
                                        || shown.X1 < drawn.X1 - 0.5 || shown.Y1 < drawn.Y1 - 0.5;
                                    boxes.Add((Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by), cut));
                                }
                            }
                            // The pending clip is the path's own box intersected with any earlier
                            // clip, so nested clips only shrink.
                            if (clipNext && path is { } outline)
                                clip = clip is { } current ? Intersect(current, outline) : outline;
                            // Both are reset so the next path starts a fresh box and a new W is
                            // needed to clip again.
                            clipNext = false;
                            path = null;
                        }
                        break;
                }
            }
        }
        catch (Exception)
        {
            // Any failure while reading or walking the page yields an empty list, matching the
            // n-up case.
            return new List<(double X0, double Y0, double X1, double Y1, bool Cut)>();
        }
        return boxes;
    }

    /// <summary>The inked bounds of each box in a rendered page (BGRA pixels), in layout millimetres;
    /// null for a box without ink. Pixels on rules crossing the boxes do not count as ink.</summary>
    private static List<Box?> InkOfPage(List<Box> list, byte[] bgra, int w, int h, double scale,
        double offsetX, double offsetY, double PxMm, List<PdfRule> rules)
    {
        // Marks pixels lying within half a millimetre of a rule that crosses one of the boxes; Ink
        // skips them.
        var near = new bool[w * h];

        // Converts layout millimetres to a clamped pixel index through the printed position.
        // Example: mm = 10, scale = 0.5, offset = 5 and PxMm = 10 give (5 + 5) × 10 = pixel 100.
        int Px(double mm, double offset, int size) => Math.Clamp((int)((mm * scale + offset) * PxMm), 0, size - 1);

        // A horizontal rule sits at y = At and spans x from From to To; a vertical rule is the
        // same with the axes swapped. It qualifies if it touches any box in the list.
        bool Crosses(PdfRule rule) => list.Any(b => rule.Horizontal
            ? rule.At >= b.Y0 && rule.At <= b.Y1 && rule.From <= b.X1 && rule.To >= b.X0
            : rule.At >= b.X0 && rule.At <= b.X1 && rule.From <= b.Y1 && rule.To >= b.Y0);

        bool Ink(int x, int y)
        {
            int i = (y * w + x) * 4;
            // Any of blue, green or red below 200 counts as ink, so the pixel (255, 255, 190) is
            // ink and pure white is not.
            return !near[y * w + x] && (bgra[i] < 200 || bgra[i + 1] < 200 || bgra[i + 2] < 200);
        }

        foreach (PdfRule rule in (rules ?? new List<PdfRule>()).Where(Crosses))
        {
            // The 1 mm band around the rule's line is then marked pixel by pixel.
            double lo = rule.At - 0.5, hi = rule.At + 0.5;
            var (x0, y0, x1, y1) = rule.Horizontal ? (rule.From, lo, rule.To, hi) : (lo, rule.From, hi, rule.To);
            int left = Px(x0, offsetX, w), right = Px(x1, offsetX, w);
            int top = Px(y0, offsetY, h), bottom = Px(y1, offsetY, h);
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                    near[y * w + x] = true;
        }

        var inks = new List<Box?>();
        foreach (var (x0, y0, x1, y1) in list)
        {
            int left = Px(x0, offsetX, w), right = Px(x1, offsetX, w);
            int top = Px(y0, offsetY, h), bottom = Px(y1, offsetY, h);
            int inkLeft = -1, inkRight = -1, inkTop = -1, inkBottom = -1;
            // Scans for the leftmost inked column first; the right, top and bottom scans are then
            // confined to the columns found, which shrinks the later loops.
            for (int x = left; x <= right && inkLeft < 0; x++)
                for (int y = top; y <= bottom; y++)
                    if (Ink(x, y)) { inkLeft = x; break; }
            // A null entry keeps the result aligned index for index with the input boxes.
            if (inkLeft < 0)
            {
                inks.Add(null);
                continue;
            }
            for (int x = right; x >= inkLeft && inkRight < 0; x--)
                for (int y = top; y <= bottom; y++)
                    if (Ink(x, y)) { inkRight = x; break; }
            for (int y = top; y <= bottom && inkTop < 0; y++)
                for (int x = inkLeft; x <= inkRight; x++)
                    if (Ink(x, y)) { inkTop = y; break; }
            for (int y = bottom; y >= inkTop && inkBottom < 0; y--)
                for (int x = inkLeft; x <= inkRight; x++)
                    if (Ink(x, y)) { inkBottom = y; break; }
            // Pixels convert back through the inverse of Px; the +1 includes the full width of the
            // last inked pixel on the right and bottom.
            inks.Add(((inkLeft / PxMm - offsetX) / scale, (inkTop / PxMm - offsetY) / scale,
                ((inkRight + 1) / PxMm - offsetX) / scale, ((inkBottom + 1) / PxMm - offsetY) / scale));
        }
        return inks;
    }

    /// <summary>The image's box, followed by its clipped part when a clip of the same box cuts it.</summary>
    private static IEnumerable<Box> Clipped(Box image, List<(Box Image, Box Clip)> clips)
    {
        // Only the first clip entry whose image box matches within 1 unit on every edge decides
        // the result.
        foreach (var (box, clip) in clips)
        {
            if (Math.Abs(box.X0 - image.X0) > 1 || Math.Abs(box.Y0 - image.Y0) > 1
                || Math.Abs(box.X1 - image.X1) > 1 || Math.Abs(box.Y1 - image.Y1) > 1)
                continue;
            Box cut = (Math.Max(image.X0, clip.X0), Math.Max(image.Y0, clip.Y0),
                Math.Min(image.X1, clip.X1), Math.Min(image.Y1, clip.Y1));
            // The cut part is added only when it is wider and taller than 1 unit and differs from
            // the image box.
            if (cut.X1 - cut.X0 > 1 && cut.Y1 - cut.Y0 > 1 && cut != image)
                return [image, cut];
            return [image];
        }
        return [image];
    }

    /// <summary>Where each page is printed, direct from the source PDF.</summary>
    /// <param name="print">The print setup (2-up/4-up); default = a plain layout.</param>
    public static Dictionary<int, SheetPlace> PagePlaces(string pdfPath, IReadOnlyList<(double W, double H)> sizes,
        int pageCount, PrintSetup print = default)
    {
        // The file is opened the same way as in ClippedPathBoxes, but here a failure to read it
        // propagates to the caller.
        using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using MemoryStream memory = new MemoryStream();
        fs.CopyTo(memory);
        using var doc = PdfDocument.Open(memory.ToArray(), new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        Dictionary<int, SheetPlace> places = new Dictionary<int, SheetPlace>();
        // Runs fills places through placesOut, and its text runs are discarded.
        Runs(doc, sizes, pageCount, print, placesOut: places);
        return places;
    }

    /// <summary>Where one page is printed on a 2-up or 4-up sheet, or null when the set-up prints
    /// one page per sheet.</summary>
    public static SheetPlace? NUpPlace(double sheetWidthMm, double sheetHeightMm,
        (double W, double H) page, int pageNumber, PrintSetup print)
    {
        if (FourUpSheets && print.FourUp)
        {
            double sectionW = sheetWidthMm / 2, sectionH = sheetHeightMm / 2;
            // Pages cycle through sections 0 to 3, with the column from section % 2 and the row
            // from section / 2; each page is vertically centred within its section. Example: page
            // 6 → section 1, the top-right quarter.
            int section = (pageNumber - 1) % 4;
            double fit = Math.Min(sectionW / page.W, sectionH / page.H);
            return new SheetPlace(0, sheetWidthMm, sheetHeightMm,
                (section % 2) * sectionW, (section / 2) * sectionH + (sectionH - page.H * fit) / 2, fit);
        }
        if (!print.TwoUp) return null;
        // A landscape sheet holds the two pages side by side, and a portrait sheet holds them one
        // above the other.
        bool sideBySide = sheetWidthMm >= sheetHeightMm;
        double halfW = sideBySide ? sheetWidthMm / 2 : sheetWidthMm;
        double halfH = sideBySide ? sheetHeightMm : sheetHeightMm / 2;
        int position = (pageNumber - 1) % 2;
        // Example: a 297 × 210 sheet and a 210 × 297 page give halves of 148.5 × 210 and k =
        // min(0.7071, 0.7071) = 0.7071.
        double k = Math.Min(halfW / page.W, halfH / page.H);
        // whole percents: the scale rounded to a whole percent, each page at the edge of its half sheet
        if (TwoUpWholePercent && sideBySide)
            return new SheetPlace(0, sheetWidthMm, sheetHeightMm,
                position * Math.Round(sheetWidthMm) / 2, 0, Math.Round(k * 100) / 100);
        return new SheetPlace(0, sheetWidthMm, sheetHeightMm,
            (sideBySide ? position * halfW : 0) + (sideBySide || !StackedPagesAtLeft ? (halfW - page.W * k) / 2 : 0),
            (sideBySide ? 0 : position * halfH) + (halfH - page.H * k) / 2, k);
    }

    /// <summary>
    /// Returns the runs for each layout page number and how many layout pages were placed on the
    /// given sheets.
    /// </summary>
    static (Dictionary<int, List<Run>> Runs, int Used) Runs(PdfDocument pdf,
        IReadOnlyList<(double W, double H)> sizes, int pageCount,
        PrintSetup print, IReadOnlyList<Page>? sheets = null, Dictionary<int, SheetPlace>? placesOut = null)
    {
        const double PointsMm = 0.35277777777777775;
        (double W, double H) Size(int page) => sizes[Math.Min(page, sizes.Count) - 1];
        Dictionary<int, List<Run>> runsByPage = new Dictionary<int, List<Run>>();

        // two pages to a sheet: more pages than sheets with the first sheet too small for a page,
        // a single sheet holding two pages, or a 2-up set-up with two pages on each sheet
        Page? probe = pageCount > pdf.NumberOfPages && pdf.NumberOfPages > 0 ? pdf.GetPage(1) : null;
        // Halves is true if any one of the three conditions in the comment above holds.
        bool halves = probe != null && FitFactor(probe.Width * PointsMm, probe.Height * PointsMm, Size(1)) < UnityFitFactor
            || OnePageTwoUp(pdf, Size(1), pageCount, print)
            || TwoUpByCount && print.TwoUp && pageCount > pdf.NumberOfPages
               && (pageCount + 1) / 2 == pdf.NumberOfPages;
        // Quarter sheets apply only when the layout has more pages than the PDF has sheets.
        bool quarter = FourUpSheets && print.FourUp && pageCount > pdf.NumberOfPages && pdf.NumberOfPages > 0;
        // This is the next layout page to place; it advances as each sheet consumes one, two or up
        // to four pages.
        int columnNumber = 1;
        foreach (Page sheet in sheets ?? pdf.GetPages())
        {
            double sw0 = sheet.Width * PointsMm, sh0 = sheet.Height * PointsMm;
            // Only letters with a horizontal baseline and visible text are kept.
            List<Letter> letters = sheet.Letters.Where(l => Math.Abs(l.StartBaseLine.Y - l.EndBaseLine.Y) < 0.01 && !string.IsNullOrWhiteSpace(l.Value)).ToList();
            var placed = new List<(int Page, double Ox, double Oy, double W, double H, double K, double InkX, double InkY)>();
            var first = Size(columnNumber);
            bool last = sheet.Number == pdf.NumberOfPages;
            int remaining = pageCount - columnNumber + 1;
            // For a last sheet with fewer than four pages left and text that SheetLetter flags,
            // the sections are sized with width and height swapped.
            bool laterText = quarter && FourUpLastTurned && last && remaining < 4 && letters.Any(l => SheetLetter(l, sh0, sw0));
            if (quarter)
            {
                // VBA: portrait sections of ps.W/2 × ps.H, turned to landscape only at the end
                double bw = (laterText ? sh0 : sw0) / 2, bh = (laterText ? sw0 : sh0) / 2;
                // Each placed tuple holds the piece's origin and size on the sheet, its scale, and
                // the page's offset inside the piece. The loop stops early when the layout runs
                // out of pages.
                for (int q = 0; q < 4 && columnNumber + q <= pageCount; q++)
                {
                    var size = Size(columnNumber + q);
                    double kq = Math.Min(bw / size.W, bh / size.H);
                    placed.Add((columnNumber + q, q % 2 * bw, q / 2 * bh, bw, bh, kq, 0, (bh - size.H * kq) / 2));
                }
                columnNumber += placed.Count;
            }
            else if (!halves)
                // one page onto this printed sheet, as printed
                {
                    var (scale, offsetX, offsetY) = Printed(sw0, sh0, first, print);
                    placed.Add((columnNumber, 0, 0, sw0, sh0, scale, offsetX, offsetY));
                    columnNumber++;
                }
            else
            {
                // the last page alone on a sheet it fits: at the half scale
                bool alone = last && columnNumber == pageCount && (sw0 < sh0 && first.W < first.H || pageCount == 1)
                    && FitFactor(sw0, sh0, first) >= UnityFitFactor;
                if (alone)
                {
                    double kh = HalfScale(sw0, sh0);
                    placed.Add((columnNumber, 0, 0, sw0, sh0, kh, 0, sw0 < sh0 ? (sw0 - first.H * kh) / 2 : 0));
                    columnNumber++;
                }
                else if (OddLastSheetAtCorner && last && columnNumber == pageCount)
                {
                    // the last page alone: in the sheet's corner, at the two-page scale
                    double ks = Math.Min(Math.Max(sw0, sh0) / (2 * Math.Min(first.W, first.H)),
                        Math.Min(sw0, sh0) / Math.Max(first.W, first.H));
                    placed.Add((columnNumber, 0, 0, sw0, sh0, ks, 0, 0));
                    columnNumber++;
                }
                else
                {
                    // 2-up: the two pages of the sheet, each on its half
                    bool sideBySide = sw0 >= sh0;
                    double halfW = sideBySide ? sw0 / 2 : sw0, halfH = sideBySide ? sh0 : sh0 / 2;
                    for (int position = 0; position < 2; position++)
                    {
                        var size = Size(columnNumber + position);
                        double k = Math.Min(halfW / size.W, halfH / size.H);
                        double ox = sideBySide ? position * halfW : 0;
                        double oy = sideBySide ? 0 : position * halfH;
                        if (TwoUpWholePercent && sideBySide)
                        {
                            // whole page percents: one ratio per half sheet, first page at the edge
                            k = Math.Round(k * 100) / 100;
                            ox = position * Math.Round(sw0) / 2;
                            placed.Add((columnNumber + position, ox, oy, halfW, halfH, k, 0, 0));
                        }
                        else
                            placed.Add((columnNumber + position, ox, oy, halfW, halfH, k,
                                sideBySide || !StackedPagesAtLeft ? (halfW - size.W * k) / 2 : 0, (halfH - size.H * k) / 2));
                    }
                    // the last sheet with a single page left: drop the second half when it holds no text
                    if (last && columnNumber + 1 > pageCount && !letters.Any(l => SheetInk(l, halfW, halfH, sw0, position: 1)))
                        placed.RemoveAt(1);
                    // This advances by one or two, depending on whether the empty second half was
                    // dropped.
                    columnNumber += placed.Count;
                }
            }
            if (placesOut != null)
                foreach (var t in placed)
                    placesOut[t.Page] = new SheetPlace(sheet.Number, sw0, sh0,
                        t.Ox + t.InkX, t.Oy + t.InkY, t.K);
            foreach (var t in placed)
            {
                double ox = t.Ox, oy = t.Oy, wMm = t.W, k = t.K, inkX = t.InkX, inkY = t.InkY;
                // With several pieces, each letter goes to the piece whose horizontal span
                // contains its starting x.
                List<Letter> pieceWords = placed.Count == 1 ? letters
                    : letters.Where(l => l.StartBaseLine.X * PointsMm >= ox
                        && l.StartBaseLine.X * PointsMm < ox + wMm).ToList();
                // A piece without letters gets no entry in runsByPage.
                if (pieceWords.Count == 0) continue;
                double originX = ox + inkX, originY = oy + inkY; // the printed page's printed top-left corner
                var runs = new List<Run>();
                foreach (List<Letter> line in Lines(pieceWords))
                {
                    var text = new System.Text.StringBuilder();
                    List<double> xStart = new(), xEnd = new();
                    var seen = new List<(char Ch, double X)>();
                    foreach (Letter letter in line.OrderBy(l => l.StartBaseLine.X))
                        foreach (char ch in letter.Value)
                        {
                            if (char.IsWhiteSpace(ch)) continue;
                            double x = letter.StartBaseLine.X * PointsMm;
                            // The duplicate tolerance is 0.3 mm, or half the glyph's advance if
                            // that is smaller. Example: a 1 pt wide glyph gives 0.176 mm.
                            double copy = LetterCopiesBySize ? Math.Min(0.3, Math.Abs(letter.EndBaseLine.X - letter.StartBaseLine.X) * PointsMm / 2) : 0.3;
                            // The same character starting within the tolerance of one already
                            // taken on this line is treated as a copy and skipped.
                            bool copyOfThis = seen.Any(s => s.Ch == ch && Math.Abs(s.X - x) < copy);
                            if (copyOfThis) continue; // the offset row under the vector text
                            seen.Add((ch, x));
                            text.Append(ch);
                            // Printed millimetres become layout millimetres by subtracting the
                            // page origin and dividing by the scale.
                            xStart.Add((letter.StartBaseLine.X * PointsMm - originX) / k);
                            xEnd.Add((letter.EndBaseLine.X * PointsMm - originX) / k);
                        }

                    // PDF y grows upward, so the baseline is measured down from the sheet top
                    // using the line's first letter.
                    double y = sh0 - line[0].StartBaseLine.Y * PointsMm;
                    runs.Add(new Run((y - originY) / k, text.ToString(),
                        xStart.ToArray(), xEnd.ToArray()));
                }
                runsByPage[t.Page] = runs;
            }
        }
        // columnNumber has moved one past the last placed page, so subtracting one gives the count
        // used.
        return (runsByPage, columnNumber - 1);
    }
}
