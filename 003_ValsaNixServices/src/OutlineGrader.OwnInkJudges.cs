using System.Text.RegularExpressions;
using PdfPig = UglyToad.PdfPig.PdfDocument;

namespace ValsaNix.Services;

public static partial class OutlineGrader {
    /// <summary>Window groups whose PDF box spills more than 2 past the outline box: pic-ok when
    /// the ink inside the widened outline box keeps clear of its edges and lies within 2 of the
    /// outline box on every side.</summary>
    private static GradeVerdict GroupWindowJudged(GradeVerdict v, string pdf, PageOutline page) {
        // Both boxes are read back from the verdict's own text. A verdict without them, or with no
        // page outline, is left to other judges.
        if (page is null || Regex.Match(v.Other, @"outline (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+) pdf (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+)") is not { Success: true } m) return null;
        double G(int i) => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        var (ol, ot, or_, ob) = (G(1), G(2), G(3), G(4));
        var (pl, pt, pr, pb) = (G(5), G(6), G(7), G(8));
        // This rule applies only when the PDF box spills more than 2 past the outline box on at
        // least one side. Otherwise another judge handles the verdict.
        if (!(pl < ol - 2 || pt < ot - 2 || pr > or_ + 2 || pb > ob + 2)) return null;
        var (il, it, ir, ibm) = (ol - 2, ot - 2, or_ + 2, ob + 2);
        try {
            if (PdfPrecisePlacement.NonWhiteBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default, il, it, ir, ibm, 235, true) is not { } i)
                return null;
            // Ink within 0.3 of the widened window's edge is taken to continue outside it, so the
            // window would be cutting the group and its box cannot be trusted. For example, a
            // window left of 98 with ink starting at 98.2 is rejected.
            if (i.Left - il < 0.3 || i.Top - it < 0.3 || ir - i.Right < 0.3 || ibm - i.Bottom < 0.3) return null;
            // The worst of the four side offsets decides. One side off by more than 2 fails the
            // whole group.
            if (new[] { i.Left - ol, i.Top - ot, i.Right - or_, i.Bottom - ob }.Max(Math.Abs) > 2) return null;
            return v with { Verdict = "pic-ok", Dy = i.Top - ot, Dx = i.Left - ol,
                Other = $"rule=GROUPWINDOW · ink in its box {i.Left:F1},{i.Top:F1}-{i.Right:F1},{i.Bottom:F1} · {v.Other}" };
        } catch { return null; }
    }

    /// <summary>RULEINK: a ruler-line caption (five or more glyphs, all line-shape filler
    /// characters) whose band ink is thinner than BandInkBelowTop × width. True when the dark
    /// ink around the box spans at least half its width and lies within 2 of the edge its
    /// alignment names; null otherwise.</summary>
    private static GradeVerdict RuleInkJudged(GradeVerdict v, string pdf, PageOutline page) {
        string s = Clean(v.Text);
        if (page is null || s.Length < 5 || !s.All(c => "_＿-－=＝─━―—~～".Contains(c)))
            return null;
        var band = Regex.Match(v.Other, @"band ink (-?[\d.]+)–(-?[\d.]+)");
        if (!band.Success) return null;
        double bt = double.Parse(band.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // The band must be thinner than BandInkBelowTop times the width. A thicker band means real
        // glyph ink, which other judges handle.
        if (double.Parse(band.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) - bt
                >= BandInkBelowTop * v.Width) return null;
        var (l, r) = (v.Left, v.Left + v.Width);
        // The alignment is the last space-separated word of Other. Any word other than CENTER or
        // RIGHT, including an empty one, is measured as left-aligned.
        string grammar = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        try {
            // The search spans 2.5 past each side, 0.5 above and 1.5 below the box, so a rule
            // drawn just under the caption baseline is still caught.
            var ink = PdfPrecisePlacement.DarkInkBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                l - 2 - 0.5, r + 2 + 0.5, v.Top - 0.5, v.Top + v.Height + 1.5, 128, 0, 1.1, false);
            if (ink is null) return null;
            var (il, ir, _, _, _, _) = ink.Value;
            // Ink shorter than half the caption's width is more likely a stray mark than the rule
            // itself.
            if (ir - il < 0.5 * v.Width) return null;
            double dx = grammar switch {
                "CENTER" => (l + r) / 2 - (il + ir) / 2,
                "RIGHT" => r - ir,
                _ => l - il };
            if (Math.Abs(dx) > 2) return null;
            return v with { Verdict = "ok-ink", Dx = dx,
                Other = $"rule=RULEINK · dark ink {il:F1}–{ir:F1} · {v.Other}" };
        } catch { return null; }
    }

    /// <summary>INKTRIM: text judged by its own non-white box. The ink must cover at least half
    /// the box width and 0.4 of its height; its vertical middle must match the box's and its
    /// aligned edge (alignment from the matching outline line, else from the verdict text) the
    /// box's, each within 2.</summary>
    private static GradeVerdict OwnInkTrimJudged(GradeVerdict v, string pdf, PageOutline page) {
        if (page is null || v.Height < 1) return null;
        var (l, r) = (v.Left, v.Left + v.Width);
        double top = v.Top, H = v.Height;
        // CENTER is tested before RIGHT, so text that names both is taken as centred.
        var align = v.Other.Contains("CENTER") ? "CENTER" : v.Other.Contains("RIGHT") ? "RIGHT" : "LEFT";
        // The outline line must match the verdict's left and top within 0.05. Its Align wins over
        // the alignment guessed from the text, unless that Align is null.
        var line = page.Blocks.SelectMany(b => b.LineBoxes).FirstOrDefault(x => Math.Abs(x.Left - l) < 0.05 && Math.Abs(x.Top - top) < 0.05);
        if (line is not null) align = line.Align ?? align;
        try {
            if (PdfPrecisePlacement.NonWhiteBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    l - 2, top - 2, r + 2, top + H + 2, 235, false) is not { } i) return null;
            if (i.Right - i.Left < 0.5 * v.Width || i.Bottom - i.Top < 0.4 * H) return null;   // whatever painted, it's the glyphs
            // Middle against middle: for a box with top 100 and height 10 (middle 105) and ink
            // from 101 to 111 (middle 106), dy is 1.
            double dy = (i.Top + i.Bottom) / 2 - (top + H / 2);
            double dx = align switch { "CENTER" => (l + r) / 2 - (i.Left + i.Right) / 2,
                "RIGHT" => r - i.Right, _ => l - i.Left };
            // Roman numeral first: when the aligned edge misses but the ink starts within 0.4 em
            // inside the left edge and ends within 2 of the right edge, the right edge is measured.
            string roman = "";
            var c0 = Clean(v.Text);
            // The first character is tested against U+2160–U+217F, the Unicode Number Forms roman
            // numerals.
            bool limb = c0.Length > 0 && c0[0] is >= '\u2160' and <= '\u217F';
            // The right-edge fallback is taken only when the aligned edge has already failed, so a
            // passing left edge is never replaced.
            if (Math.Abs(dx) > 2 && limb && i.Left - l >= 0 && i.Left - l <= 0.4 * H && Math.Abs(r - i.Right) <= 2
                && align is "CENTER" or "LEFT" or "JUSTIFY") {
                dx = r - i.Right;
                roman = "+ROMAN";
            }
            if (Math.Abs(dy) > 2 || Math.Abs(dx) > 2) return null;
            return v with { Verdict = "ok-ink", Dy = dy, Dx = dx,
                Other = $"rule=INKTRIM{roman} · ink {i.Left:F1}–{i.Right:F1} × {i.Top:F1}–{i.Bottom:F1} · {v.Other}" };
        } catch { return null; }
    }

    /// <summary>OLETRIM: an image judged by the raster's own non-white box inside its PDF box;
    /// pic-ok when that box lies within 2 of the outline box on every side.</summary>
    private static GradeVerdict OleTrimJudged(GradeVerdict v, string pdf, PageOutline page) {
        if (page is null || Regex.Match(v.Other, @"outline (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+) pdf (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+)") is not { Success: true } m) return null;
        double G(int i) => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        var (ol, ot, or_, ob) = (G(1), G(2), G(3), G(4));
        var (il, it, ir, ibm) = (G(5), G(6), G(7), G(8));
        // Left, top and bottom come from the outline, and the right side is compared against or_
        // directly.
        var (img_l, img_t, img_b) = (ol, ot, ob);
        try {
            // The search window is the PDF box, not the outline box, so the raster's white margins
            // are trimmed away before comparing.
            if (PdfPrecisePlacement.NonWhiteBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default, il, it, ir, ibm, 235, false) is not { } i)
                return null;
            if (new[] { i.Left - img_l, i.Top - img_t, i.Right - or_, i.Bottom - img_b }.Max(Math.Abs) > 2) return null;
            return v with { Verdict = "pic-ok", Dy = i.Top - img_t, Dx = i.Left - img_l,
                Other = $"rule=OLETRIM · raster's ink {i.Left:F1},{i.Top:F1}-{i.Right:F1},{i.Bottom:F1} · {v.Other}" };
        } catch { return null; }
    }

    /// <summary>Equation ink census: the equation's own ink read back from the file (clip to the
    /// box ±0.5). Empty ink → suspect=eq-empty; ink span under BandInkBelowTop × box width on a
    /// box wider than 5 → suspect=eq-thin.</summary>
    private static string EquationInk(string pdf, PageOutline page, double l, double t, double w, double h) {
        // Boxes of 0.3 or less on either side are not measured at all.
        if (w <= 0.3 || h <= 0.3) return "eq small";
        try {
            var ink = PdfPrecisePlacement.InkRuns(pdf, page.Page, (page.Width, page.Height), page.Print ?? default,
                l - 0.5, l + w + 0.5, t - 0.5, t + h + 0.5, 0, 0.5, 150, false, 0);
            // Ink is clipped to the box grown by 0.5 on each side. No run at all marks the
            // equation as drawn blank.
            if (ink.Count == 0) return "suspect=eq-empty";
            double ix0 = ink.Min(q => q.Left), ix1 = ink.Max(q => q.Right), iy0 = ink.Min(q => q.Top), iy1 = ink.Max(q => q.Bottom);
            return $"eq ink {ix0:F1}–{ix1:F1} × {iy0:F1}–{iy1:F1}{(ix1 - ix0 < BandInkBelowTop * w && w > 5 ? " · suspect=eq-thin" : "")}";
        } catch { return "eq ink ?"; }
    }

    /// <summary>
    /// Tries to pass a title or text line by the ink rows drawn in its box. Each pass widens the
    /// box by up to 2 and the first pass that fits wins, so adding a pass or changing the order can
    /// change the verdict and its rule tag. Null means this judge declines.
    /// </summary>
    private static GradeVerdict TitleInkRows(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline page) {
        if (page is null) return null;
        var (l, r) = (v.Left, v.Left + v.Width);
        double top = v.Top, h = v.Height;
        // A page with no text lines skips the glyph check and goes straight to the ink passes.
        if (data.Lines.GetValueOrDefault(v.Page) is { } rows) {
            // With TitlePrivateLetters set, private-use and high-surrogate characters (for which
            // IsPrivateUseAt also holds) are not counted as glyphs already inside the box.
            var pt = TitlePrivateLetters && v.Text.Any(c => c is >= '\uE000' and <= '\uF8FF' or >= '\uDB80' and <= '\uDBFF');
            var extra = rows.Where(run => run.Y >= top && run.Y <= top + h + 0.5)
                .SelectMany(run => Enumerable.Range(0, Math.Min(Math.Min(run.Value.Length, run.Feature.Length), run.FlatKey.Length))
                    .Where(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i]) && !(pt && IsPrivateUseAt(run.FlatKey, i)))
                    .Select(i => run.Feature[i] - run.Value[i])).ToList();
            // Text glyphs already inside the box rule this out, unless fragment letters are
            // allowed and their widths sum under the band threshold.
            if (extra.Count > 0 && !(TitleFragmentLetters && extra.Sum() < BandInkBelowTop * v.Width)) return null;
        }
        try {
            // Ink-run passes: the base pass, skip mode, and for short titles the tight-gap,
            // clipped and slanted passes.
            var rules = (InkTitleSkipRules
                    ? new[] { (false, 0.5, 150d, false, false), (true, 0.5, 150d, false, false) }
                    : new[] { (false, 0.5, 150d, false, false) }).ToList();
            // The tight-gap, clipped and slanted passes run only for titles shorter than 6. They
            // follow the skip setting of the base passes.
            if (InkTitleTightGap && h < 6) rules.Add((InkTitleSkipRules, 0.15, 150d, false, false));
            if (InkTitleClipped && h < 6) rules.Add((InkTitleSkipRules, 0.08, 300d, true, false));
            if (InkTitleSlants && h < 6) rules.Add((InkTitleSkipRules, 0.08, 300d, true, true));
            foreach (var (skip, band, gap, mid, dyn) in rules) {
                bool middle = mid && InkTitleMiddle;
                // A middle pass keeps only runs whose vertical middle lies inside the box, so it
                // can afford a slop of 1 instead of 2.
                double slop = middle ? 1 : 2;
                var ink = skip
                    ? PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        l - slop, r + slop, top - 2, top + h + 2, h + 1, band, gap, mid, dyn ? h + 1 : 0)
                    : PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        l - slop, r + slop, top - 2, top + h + 2, 0, band, gap, mid, dyn ? h + 1 : 0);
                // Runs must lie wholly within the box grown by 2 vertically. A run crossing that
                // band belongs to a neighbouring line.
                ink = ink.Where(q => q.Top >= top - 2 && q.Bottom <= top + h + 2)
                    .Where(q => !middle || (q.Top + q.Bottom) / 2 >= top && (q.Top + q.Bottom) / 2 <= top + h)
                    // Skip mode drops ruling lines (flat runs nearly as wide as the box) and thin
                    // slivers lying wholly outside the band.
                    .Where(q => !skip || (q.Bottom - q.Top <= 0.6 && q.Right - q.Left >= 0.9 * (r - l + 4) ? false
                        : (q.Bottom > top && q.Top < top + h) || q.Right - q.Left > 0.6))
                    .ToList();
                if (ink.Count > 0) {
                    double nl = ink.Min(q => q.Left), nr = ink.Max(q => q.Right), nt = ink.Min(q => q.Top), nb = ink.Max(q => q.Bottom);
                    double slack = h >= 6 ? 2 : 1;   // title height: the block's Top/Height have 1px slop
                    bool whole = Math.Abs(nl - l) <= 2 && Math.Abs(nr - r) <= 2
                        && Math.Abs(nt - top) <= slack && Math.Abs(nb - (top + h)) <= slack;
                    // Bearing: ink centred on the box whose sides may overshoot it by up to a
                    // third of an em plus 2.
                    bool bearing = !whole && InkTitleBearing && h >= 6 && nt >= top - 2 && nb <= top + h + 2 && nb - nt >= 0.5 * h
                        && Math.Abs((l + r) / 2 - (nl + nr) / 2) <= 2 && nl - l >= -2 && nl - l <= 2 + 0.35 * h
                        && r - nr >= -2 && r - nr <= 2 + 0.35 * h;
                    // Short titles whose ink top alone starts below the box top, by at most
                    // BandInkBelowTop of the height.
                    bool topin = !whole && !bearing && InkTitleTopIn && h < 6 && nt >= top && nt - top <= BandInkBelowTop * h
                        && nb - nt >= 0.6 * h && Math.Abs(nb - (top + h)) <= slack
                        && Math.Abs(nl - l) <= 2 && Math.Abs(nr - r) <= 2;
                    // Titles shorter than 6, or verdicts of lines or text, are tagged INKTITLE-S.
                    // The tag does not change the pass test.
                    bool small = h < 6 || v.Verdict is "lines" or "text";
                    if (whole || bearing || topin) {
                        return v with {
                            Verdict = "ok-ink",
                            Dy = top - nt,
                            Dx = bearing ? (l + r) / 2 - (nl + nr) / 2 : l - nl,
                            Other = $"rule={(bearing ? "INKTITLE-B" : small ? "INKTITLE-S" : "INKTITLE")}" +
                                    $"{(skip ? "+R" : "")}{(mid ? middle ? "+M" : "+C" : band < 0.5 ? "+G" : "")}{(topin ? "+T" : "")}{(dyn ? "+D" : "")} · ink rows {nt:F1}–{nb:F1} x {nl:F1}–{nr:F1} · {v.Other}" };
                    }
                }
            }
            return null;
        } catch { return null; }
    }

    /// <summary>
    /// Passes a thin band with no text glyphs in it when its ink rows sit strictly inside the box
    /// and match its left and right edges within 2.
    /// </summary>
    private static GradeVerdict NarrowBandInkRows(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline page) {
        if (page is null) return null;
        var band = Regex.Match(v.Other, @"band ink ([\d.]+)–([\d.]+)");
        if (!band.Success) return null;
        double bt = double.Parse(band.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        double bb = double.Parse(band.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        var (l, r) = (v.Left, v.Left + v.Width);
        double top = v.Top, h = v.Height;
        // A band at least BandInkBelowTop times the width is ordinary text and is left alone.
        if (bb - bt >= BandInkBelowTop * v.Width) return null;
        // Any non-white glyph already inside the box rules this judge out.
        if (data.Lines.GetValueOrDefault(v.Page) is { } rows
            && rows.Any(run => run.Y >= top && run.Y <= top + h + 0.5
                && Enumerable.Range(0, Math.Min(run.Value.Length, run.Feature.Length))
                   .Any(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i])))) return null;
        try {
            var ink = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                l - 2, r + 2, top, top + h, 0, 0.5, 150, false, 0).ToList();
            if (ink.Count == 0) return null;
            double nt = ink.Min(q => q.Top), nb = ink.Max(q => q.Bottom), nl = ink.Min(q => q.Left), nr = ink.Max(q => q.Right);
            // Ink reaching within 0.05 of the box's top or bottom is taken as clipped by the
            // window, so its true extent is unknown.
            if (nt <= top + 0.05 || nb >= top + h - 0.05) return null;
            if (Math.Abs(nl - l) > 2 || Math.Abs(nr - r) > 2) return null;
            return v with { Verdict = "ok-band", Dx = l - nl,
                Other = $"rule=INKROWS-X · ink rows {nt:F1}–{nb:F1} x {nl:F1}–{nr:F1} · {v.Other}" };
        } catch { return null; }
    }
}
