using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

// Checks a line's verdict against the page's own printed text runs, ink bands and ink.
// No model, no network.
public static partial class OutlineGrader
{
    // X tolerance in points.
    public const double Tolerance = 2.0;

    // Where a band's ink sits below its line box.
    public const double BandInkBelowTop = 0.25;
    public const double BandInkBelowBaseline = 0.7;

    public const string GraderVersion = "outline-grade-v159";

    // Given a verdict that passed but is suspect, name what the verdict read and say
    // why it looks wrong. `pdf`+`page` let the judgement read the pdf's ink itself;
    // `seen` receives the x extent that was named.
    internal static string Suspect(GradeVerdict v, PdfAnalysisData data, string? pdf = null,
                                   PageOutline? page = null, Action<double, double>? seen = null)
    {
        // Falls back to a height of 1 pt so the vertical windows below never collapse on a zero or
        // negative height.
        double l = v.Left, r = v.Left + v.Width, mid = (l + r) / 2.0;
        double top = v.Top, h = Math.Max(v.Height, 1.0);
        string? own = page?.Blocks.SelectMany(b => b.LineBoxes.Concat(
            b.Cells.SelectMany(c => c.LineBoxes))).FirstOrDefault(x => x.Left == v.Left && x.Top == v.Top)?.Text;
        var scope = new SuspectScope { v = v, seen = seen, l = l, r = r, top = top, h = h, own = own, runs = data.Lines?.GetValueOrDefault(v.Page) };
        // A printed extent inside the box (Tolerance either side), and one narrower than the box.
        bool contains(double a, double b) => a >= l - Tolerance && b <= r + Tolerance;
        bool narrow(double a, double b) => !SuspectInkWidth || b - a < r - l - Tolerance;
        string named(string evidence, double a, double b) => scope.Suspect(evidence, a, b);
        string what() => $"outline {l:F1}–{r:F1} top {top:F1}";

        // 1. the judged run sits INSIDE a longer printed run on its own row.
        string key = new string(v.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Reads the pdf y the verdict already reported, if any. The regex allows an optional sign
        // and fraction, and parsing is invariant, so "pdf y 12.5" gives 12.5 under any culture.
        double? ownY = Regex.Match(v.Other, @"pdf y (-?\d+(?:\.\d+)?)") is { Success: true } ym
            ? double.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        // A one-character key would match inside almost any longer run, so this step needs at
        // least two non-blank characters.
        if (key.Length >= 2)
        {
            if (data.Lines.GetValueOrDefault(v.Page) is { } lines)
                foreach (var (y, text, left, right) in lines)
                {
                    // Only rows within 2 pt of the judged box's vertical span count, and the row
                    // at the verdict's own reported pdf y is skipped so the run cannot match
                    // itself.
                    if (y < top - 2 || y > top + h + 2 || ownY is { } oy && Math.Abs(y - oy) < 0.5) continue;
                    // Indices of the non-blank characters, so a match found in the compacted text
                    // maps back to positions in left/right. For "a b" idx is [0,2] and compact is
                    // "ab".
                    var idx = Enumerable.Range(0, text.Length).Where(i => !char.IsWhiteSpace(text[i])).ToList();
                    var compact = new string(idx.Select(i => text[i]).ToArray());
                    for (var at = compact.IndexOf(key, StringComparison.Ordinal); at >= 0;
                         at = compact.IndexOf(key, at + 1, StringComparison.Ordinal))
                    {
                        // Guards the per-character extent arrays: if the printed line has fewer
                        // extents than characters, the match cannot be placed, and later matches
                        // sit further right, so the scan stops.
                        if (idx[at] >= left.Length || idx[at + key.Length - 1] >= right.Length) break;
                        var (pl, pr) = (left[idx[at]], right[idx[at + key.Length - 1]]);
                        if (contains(pl, pr)) return named($"pdf text {pl:F1}–{pr:F1} y {y:F1} = {what()}", pl, pr);
                    }
                }
        }

        // 2. the row sits on a printed text line at its own height.
        if (data.Lines.GetValueOrDefault(v.Page) is { } lns && lns.Any(l => Math.Abs(l.Y - v.Top) < 2))
            return "suspect=outline";

        // 3. the page's own ink band sits at box.Top + BandInkBelowTop under the box's x run.
        var bands = data.Bands?.GetValueOrDefault(v.Page);
        // A band matches when its ink top, less BandInkBelowTop, lies within 2 pt of the box top
        // and its x run is contained and narrow enough.
        if (bands != null)
            foreach (var b in bands)
                if (Math.Abs(b.InkTop - BandInkBelowTop - top) <= 2 && contains(b.InkLeft, b.InkRight)
                    && narrow(b.InkLeft, b.InkRight))
                    return named($"band ink {b.InkLeft:F1}–{b.InkRight:F1} top {b.InkTop:F1} = {what()}", b.InkLeft, b.InkRight);

        // 4. the page's ink holds a run at the judged height that contains the box's x
        //    and reaches its bottom edge.
        if (pdf != null && page != null)
        {
            // Failures while reading the page ink are swallowed, so the result falls through to
            // the plain suspect name.
            try
            {
                foreach (var (rt, rb, rl, rr) in PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height),
                             page.Print ?? default, l - 2, r + 2, top - 2, top + h + 2, 0, 0.5, 150, false, 0))
                {
                    // The run's top must lie between 0.5 pt above and 2 pt below the box top, and
                    // its bottom within 2 pt of the box bottom, so ink from the neighbouring rows
                    // is not taken.
                    if (rt < top - 0.5 || rt > top + 2 || Math.Abs(rb - (top + h)) > 2 || !contains(rl, rr)
                        || !narrow(rl, rr)) continue;
                    // With strict mode on, the run must also fill at least 40% of the box height.
                    // For a "y" verdict its top must be nearer the box top than the reported
                    // shift, less 0.5 pt.
                    if (SuspectInkRowsStrict && !(rb - rt >= 0.4 * h
                        && (v.Verdict != "y" || Math.Abs(rt - top) < Math.Abs(v.Dy) - 0.5)))
                        continue;
                    return named($"ink rows {rt:F1}–{rb:F1} x {rl:F1}–{rr:F1} = {what()}–{top + h:F1}", rl, rr);
                }
            }
            catch (Exception) { }
        }

        return "suspect=outline";
    }

    // ---- automatic verdicts ----
    // (1) LEFT/JUSTIFY line whose band ink starts right of its box left edge while
    //     a lead mark left of the band begins at the box's left edge.
    private static GradeVerdict? LeadInkJudged(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null
            || Regex.Match(v.Other, @"band ink (-?[\d.]+)–(-?[\d.]+)") is not { Success: true } bm) return null;
        var box = page.Blocks.SelectMany(b => b.LineBoxes.Concat(
            b.Cells.SelectMany(c => c.LineBoxes))).FirstOrDefault(x =>
            Math.Abs(x.Left - v.Left) < 0.05 && Math.Abs(x.Top - v.Top) < 0.05);
        if (box?.Align is not ("LEFT" or "JUSTIFY")) return null;
        double bl = double.Parse(bm.Groups[1].Value, CultureInfo.InvariantCulture),
               br = double.Parse(bm.Groups[2].Value, CultureInfo.InvariantCulture),
               l = v.Left, r = v.Left + v.Width, top = v.Top, h = Math.Max(v.Height, 1.0);
        // Applies only when the band ink starts clearly right of the box's left edge and its right
        // end meets the box's right edge within Tolerance.
        if (bl <= l + Tolerance || Math.Abs(br - r) > Tolerance) return null;
        try
        {
            // Scans only the strip between the box's left edge and just short of the band ink,
            // from half a line above the box to its bottom. This way a lead mark is measured apart
            // from the band.
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default, l - Tolerance, bl - 0.3, top - 0.5 * h, top + h, h + 1.0, 0.5, 150, false, 0)
                .Where(q => q.Bottom - q.Top >= 0.15 && q.Bottom > top && q.Top < top + h).ToList();
            if (runs.Count == 0) return null;
            var lead = runs.Min(q => q.Left);
            if (Math.Abs(l - lead) > Tolerance) return null;
            return v with { Verdict = "ok-band", Dx = l - lead,
                Other = $"rule=LEADINK · lead ink {lead:F1}–{runs.Max(q => q.Right):F1} · {v.Other}" };
        }
        catch (Exception) { }
        return null;
    }

    // (2) a line whose blanks widen its box past the page's own ink: the shift is
    //     measured against the ink on the side the alignment anchors.
    private static GradeVerdict? BlankEndJudged(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline page)
    {
        if (page == null) return null;
        var box = page.Blocks.SelectMany(q => q.LineBoxes.Concat(
            q.Cells.SelectMany(c => c.LineBoxes))).FirstOrDefault(x =>
            Math.Abs(x.Left - v.Left) < 0.05 && Math.Abs(x.Top - v.Top) < 0.05);
        var otxt = box?.Text;
        // Only a line whose own text holds a blank can have its box widened by blanks.
        if (otxt == null || otxt.Length == 0 || !otxt.Any(char.IsWhiteSpace)) return null;
        bool ownTrailing = char.IsWhiteSpace(otxt[^1]), ownLeading = char.IsWhiteSpace(otxt[0]);
        double? il = null, ir = null;
        // Runs the suspect check to learn which x extent it named. The callback fills il/ir only
        // when a named extent is reported.
        var name = Suspect(v, data, pdf, page, (x, y) => { il = x; ir = y; });
        if (il == null || ir == null || !name.StartsWith("suspect=width-blank")) return null;
        double ink = il.Value, inkR = ir.Value, l = v.Left, r = v.Left + v.Width;
        // An anchored side that itself starts or ends with a blank gives no ink edge to compare,
        // so no shift is measured there.
        double? dx = box!.Align switch
        {
            "LEFT" or "JUSTIFY" or "DISTRIBUTE" => ownLeading ? null : l - ink,
            "RIGHT" => ownTrailing ? null : r - inkR,
            "CENTER" => ownLeading ? null : (l + r) / 2 - (ink + inkR) / 2,
            _ => null,
        };
        if (dx is not double d || Math.Abs(d) > Tolerance) return null;
        return v with { Verdict = "ok-blank", Dx = d, Other = $"rule=BLANKEND · {box.Align} print {ink:F1}–{inkR:F1} · {v.Other}" };
    }

    // (3) a picture group whose paths are cut to their clip: the clipped paths together
    //     with the page's images span the outline's box on at least three edges.
    private static GradeVerdict? GroupClipJudged(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline page)
    {
        if (page == null
            || Regex.Match(v.Other, @"outline (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+) pdf (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+)") is not { Success: true } m) return null;
        var contain = new ContainScope { m = m };
        double num(int i) => contain.Number(i);
        bool keepsPath((double, double, double, double, bool) q) => contain.PictureInside(q);
        bool keepsImage((double, double, double, double) i) => contain.ImageInside(i);
        var mine = (Left: num(1), Top: num(2), Right: num(3), Bottom: num(4));
        contain.mine = mine;
        var printed = (Left: num(5), Top: num(6), Right: num(7), Bottom: num(8));
        var clipped = PdfPrecisePlacement.ClippedPathBoxes(pdf, v.Page, (page.Width, page.Height), page.Print ?? default)
            .Where(keepsPath).ToList();
        // Needs at least one path flagged as cut to its clip. Otherwise this is not a clipped
        // picture group.
        if (!clipped.Any(q => q.Item5)) return null;
        var images = data.Images?.GetValueOrDefault(v.Page) ?? new List<(double, double, double, double)>();
        var boxes = clipped.Select(q => (q.Item1, q.Item2, q.Item3, q.Item4))
            .Concat(images.Where(keepsImage).Select(i => (i.Item1, i.Item2, i.Item3, i.Item4))).ToList();
        // The boxes list is never empty here, because the check above found at least one clipped
        // path.
        var union = (Left: boxes.Min(q => q.Item1), Top: boxes.Min(q => q.Item2),
                     Right: boxes.Max(q => q.Item3), Bottom: boxes.Max(q => q.Item4));
        // The printed box must lie within the union, with 0.3 pt of slack on each side.
        bool inside = printed.Left >= union.Left - 0.3 && printed.Top >= union.Top - 0.3
                      && printed.Right <= union.Right + 0.3 && printed.Bottom <= union.Bottom + 0.3;
        int edges = new[] { union.Left - mine.Left, union.Top - mine.Top, union.Right - mine.Right, union.Bottom - mine.Bottom }
            .Count(d => Math.Abs(d) <= Tolerance);
        // At least three union edges must sit within Tolerance of the outline box, and the union
        // must cover at least half the box's area. A few small paths cannot pass.
        if (!inside || edges < 3
            || (union.Right - union.Left) * (union.Bottom - union.Top) < 0.5 * (mine.Right - mine.Left) * (mine.Bottom - mine.Top))
            return null;
        return v with { Verdict = "pic-ok", Dy = union.Top - mine.Top, Dx = union.Left - mine.Left,
            Other = $"rule=GROUPCLIP · paths cut to their clip {union.Left:F1},{union.Top:F1}-{union.Right:F1},{union.Bottom:F1} ({clipped.Count(q => q.Item5)} cut) · {v.Other}" };
    }

    // (4) a line that opens with a punctuation speck: the dark ink, lead mark counted,
    //     must meet the box on the side its alignment anchors.
    private static GradeVerdict? LeadSpeckJudged(GradeVerdict v, string pdf, PageOutline page)
    {
        string text = (v.Text ?? "").TrimStart();
        // Only text whose first non-blank character is one of these punctuation marks qualifies,
        // and it needs at least two characters and a box of at least 1 pt.
        if (page == null || text.Length < 2 || !";:,.'`·".Contains(text[0]) || v.Height < 1.0) return null;
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        // The alignment is taken as the last space-separated word of Other.
        string align = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        try
        {
            if (PdfPrecisePlacement.DarkInkBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    l - Tolerance - 0.5, r + Tolerance + 0.5, top, top + h, 128, 0.0, 0.9, false) is not { } ink)
                return null;
            double inkL = ink.Item1, inkR = ink.Item2;
            // Ink narrower than half the box is treated as too partial to judge.
            if (inkR - inkL < 0.5 * v.Width) return null;
            double dl = l - inkL, dr = r - inkR;
            string? own = page.Blocks.SelectMany(b => b.LineBoxes.Concat(
                b.Cells.SelectMany(c => c.LineBoxes))).FirstOrDefault(x =>
                Math.Abs(x.Left - l) < 0.05 && Math.Abs(x.Top - top) < 0.05)?.Text;
            // A trailing blank in the line's own text lets a justified line's ink stop short of
            // the right edge, as long as the ink does not run past it.
            bool blankEnd = own != null && own.Length > 0 && char.IsWhiteSpace(own[^1]) && inkR <= r + Tolerance;
            bool fits = align switch
            {
                "JUSTIFY" or "DISTRIBUTE" or "DISTRIBUTE_SPACE" => Math.Abs(dl) <= Tolerance && (Math.Abs(dr) <= Tolerance || blankEnd),
                "RIGHT" => Math.Abs(dr) <= Tolerance,
                "CENTER" => Math.Abs((dl + dr) / 2) <= Tolerance,
                _ => Math.Abs(dl) <= Tolerance,
            };
            if (!fits) return null;
            return v with { Verdict = "ok-ink", Dx = align == "RIGHT" ? dr : dl,
                Other = $"rule=LEADSPECK · dark ink {inkL:F1}–{inkR:F1} (lead mark counted) · {v.Other}" };
        }
        catch (Exception)
        {
            return null;
        }
    }

    // (5) a line that starts behind pictures standing in it: only the ink after the
    //     objects is measured against the box's top and right edges.
    private static GradeVerdict? AfterObjectJudged(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null || v.Height < 1.0) return null;
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        var objects = page.Blocks.SelectMany(b => b.Pictures.Concat(b.Cells.SelectMany(c => c.Pictures)))
            .Where(q => q.Left >= l - 1 && q.Left + q.Width <= r + 1 && q.Top <= top + 0.5
                        && q.Top + q.Height >= top + h - 0.5 && q.Height > h).ToList();
        if (objects.Count == 0) return null;
        // Measuring starts 0.5 pt past the rightmost picture, so the picture's own edge is not
        // counted as text ink.
        double start = objects.Max(q => q.Left + q.Width) + 0.5;
        // Fewer than Tolerance points left after the pictures leaves too little room for ink to
        // measure.
        if (r - start < Tolerance) return null;
        try
        {
            if (PdfPrecisePlacement.DarkInkBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    start, r + Tolerance, top - 0.5, top + h + 0.5, 128, 0.0, 0.9, false) is not { } ink)
                return null;
            double inkL = ink.Item1, inkR = ink.Item2, inkT = ink.Item3, inkB = ink.Item4;
            // Ink shorter than 40% of the line height is treated as too thin to be the line's
            // text.
            if (inkB - inkT < 0.4 * h) return null;
            double dy = top - inkT, dx = r - inkR;
            if (Math.Abs(dy) > Tolerance || Math.Abs(dx) > Tolerance) return null;
            return v with { Verdict = "ok-ink", Dy = dy, Dx = dx,
                Other = $"rule=AFTEROBJ · ink after its objects (from {start:F1}) {inkL:F1}–{inkR:F1} × {inkT:F1}–{inkB:F1} · {v.Other}" };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
