using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>
/// Read an outline file's verdicts and grade them straight against the PDF's ink.
/// </summary>
public static partial class OutlineGrader
{
    /// <summary>
    /// Upgrades a band verdict when letter ink ends at the baseline quoted in Other ("band ink a–b
    /// top t base y"). It needs letter rows covering at least 0.4 × the box height, with the
    /// letters' foot within 2 pt of that baseline.
    /// </summary>
    static GradeVerdict LetterFoot(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null)
            return null;
        var m = Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+) top (-?[\\d.]+) base (-?[\\d.]+)");
        // D is only called after the Success check below. Calling it on a failed match would parse
        // an empty group and throw a FormatException.
        double D(int i) => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        if (!m.Success)
            return null;
        var (bl, bs, bbase) = (D(1), D(2), D(4));
        try
        {
            // The search runs 3 pt below the box bottom so that letters hanging slightly low are
            // still found. The check below then rejects any that end more than 2 pt below it.
            var rows = PdfPrecisePlacement.LetterInkRows(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                bl, bs, v.Top, v.Top + v.Height + 3);
            if (rows is not { } lr || lr.Item2 - lr.Item1 < 0.4 * v.Height)
                return null;
            // Dy is the quoted baseline minus the letters' foot lifted by BandInkBelowBaseline. It
            // is 0 when the lifted foot lands exactly on the baseline.
            var dy = bbase - (lr.Item2 - BandInkBelowBaseline);
            if (Math.Abs(dy) > 2 || lr.Item2 > v.Top + v.Height + 2)
                return null;
            return v with { Verdict = "ok-band", Dy = dy, Other = $"rule=LETTERFOOT · {lr.Item3} letters {lr.Item1:F1}–{lr.Item2:F1} · {v.Other}" };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A line box judged by the dark ink inside it: the ink must cover at least half the box's width and 0.4 × its
    /// height, and sit at the box's aligned edge within 2 pt. A `y` verdict also needs the ink inside the box's rows.
    /// </summary>
    static GradeVerdict DarkInkRows(GradeVerdict v, string pdf, PageOutline page, double ruleRowShare = 0.9, double? minRowShare = null, bool lightOnDark = false)
    {
        if (page == null)
            return null;
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        // The alignment keyword is the last word of Other. An empty or unrecognised word falls
        // through to left alignment.
        var tail = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        if (DarkInkLeadObject)
        {
            var line = page.Blocks.SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
                                  .FirstOrDefault(x => Math.Abs(x.Left - l) < 0.05 && Math.Abs(x.Top - top) < 0.05);
            // A leading object is taken off the left edge only when it is narrower than half the
            // box. Otherwise the ink is measured from the box's own left.
            if (line != null && line.LeadingObjectWidth > 0 && line.LeadingObjectWidth < 0.5 * v.Width)
                l += line.LeadingObjectWidth;
        }
        // A second, denser row share (0.3) is tried only for `y` verdicts when DarkInkDenseRows is
        // on and no minimum is given. An explicit minRowShare always means a single pass.
        var rowShares = !DarkInkDenseRows || v.Verdict != "y" || minRowShare.HasValue
            ? new[] { minRowShare ?? (v.Verdict == "y" ? 0.02 : 0) }
            : new[] { 0.02, 0.3 };
        foreach (var rowShare in rowShares)
        {
            try
            {
                if (PdfPrecisePlacement.DarkInkBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        l - 2 - 0.5, r + 2 + 0.5, top - 0.5, top + h + 0.5,
                        lightOnDark ? 150 : v.Verdict == "y" ? 30 : 60, rowShare, ruleRowShare, lightOnDark) is not { } box)
                    continue;
                var (x1, x2, y1, y2, leadEnd, altLeft) = box;
                if (y2 - y1 < 0.4 * h || x2 - x1 < 0.5 * (r - l))
                    continue;
                // A `y` verdict needs both ink edges strictly inside the box's rows, give or take
                // 0.3 pt.
                if (v.Verdict == "y" && (y1 <= top - 0.3 || y2 >= top + h + 0.3 || y1 < top - 2 || y2 > top + h + 2))
                    continue;
                // A positive dx means the box edge lies right of the ink. For DISTRIBUTE the
                // smaller of the two edge gaps wins: left gap 1.5 and right gap −0.4 give −0.4.
                // When the lead ends within 0.6 × h of the ink's start, the ink after the lead may
                // also stand for the left edge.
                var dx = tail == "CENTER" ? (l + r) / 2 - (x1 + x2) / 2
                         : tail == "RIGHT" ? r - x2
                         : tail is "DISTRIBUTE" or "DISTRIBUTE_SPACE" ? new[] { l - x1, r - x2 }.MinBy(Math.Abs)
                         : !double.IsNaN(altLeft) && leadEnd - x1 <= 0.6 * h ? new[] { l - x1, l - altLeft }.MinBy(Math.Abs)
                         : l - x1;
                if (Math.Abs(dx) > 2)
                    continue;
                return v with
                {
                    Verdict = "ok-band",
                    Dx = dx,
                    Dy = v.Verdict == "y" ? top - y1 : v.Dy,
                    Other = $"rule={(v.Verdict == "y" ? "DARKINK-Y" : "DARKINK")}{(rowShare >= 0.3 ? "+DENSE" : "")} · dark ink {x1:F1}–{x2:F1} × {y1:F1}–{y2:F1} · {v.Other}"
                };
            }
            catch (Exception) { return null; }
        }
        return null;
    }

    /// <summary>
    /// A line box under a picture judged by the print strips beside the picture over the line: `ok-band` when the
    /// strips span at least 0.6 × the box's width and sit at the box's aligned edge within 2 pt.
    /// </summary>
    static GradeVerdict PictureOverText(GradeVerdict v, PdfAnalysisData data, PageOutline page)
    {
        if (page == null || Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+)") is not { Success: true } ge)
            return null;
        double bigA = double.Parse(ge.Groups[1].Value, CultureInfo.InvariantCulture),
               b = double.Parse(ge.Groups[2].Value, CultureInfo.InvariantCulture),
               l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        var pics = page.Blocks.SelectMany(x => x.Pictures.Concat(x.Cells.SelectMany(c => c.Pictures)))
                              .Where(p => p.Width > 0 && p.Height > 0 && p.Left < r && p.Left + p.Width > l).ToList();
        // Both a picture in the outline and a printed image overlapping the box's width are
        // required. Without either, the box is left ungraded.
        if (pics.Count == 0
            || data.Images?.GetValueOrDefault(v.Page) is not { } imgs
            || imgs.Where(i => i.Item2 < r && i.Item2 + i.Item4 > l && i.Item1 < top + h - bigA && i.Item1 + i.Item3 > top + bigA + b).ToList() is not { Count: > 0 } onBand)
            return null;
        var band = (Min: onBand.Min(i => i.Item1), Max: onBand.Max(i => i.Item3));
        if (band.Max - band.Min < 0.6 * (r - l))
            return null;
        var tail = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        var dx = tail is "DISTRIBUTE" or "DISTRIBUTE_SPACE" ? (new[] { l - band.Min, r - band.Max }).MinBy(Math.Abs)
                 : tail == "CENTER" ? (l + r) / 2 - (band.Min + band.Max) / 2
                 : tail == "RIGHT" ? r - band.Max
                 : l - band.Min;
        return Math.Abs(dx) <= 2 ? v with { Verdict = "ok-band", Dx = dx, Other = $"rule=SIGNPIC · print strips {band.Min:F1}–{band.Max:F1} beside the picture over the line · {v.Other}" } : null;
    }

    /// <summary>
    /// A line box judged by the ink of a single colour inside its band: `ok-band` if the ink lies within the box's
    /// rows, spans at least half its width, and the box's aligned edge (both edges for DISTRIBUTE) is within 2 pt of it.
    /// </summary>
    static GradeVerdict ColourInkJudged(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null || Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+)") is not { Success: true } ge)
            return null;
        var (bl, bs, l, r, top, h) = (double.Parse(ge.Groups[1].Value, CultureInfo.InvariantCulture),
                                      double.Parse(ge.Groups[2].Value, CultureInfo.InvariantCulture),
                                      v.Left, v.Left + v.Width, v.Top, v.Height);
        // Boxes under 1 pt tall are never graded here.
        if (h < 1)
            return null;
        var tail = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        try
        {
            if (PdfPrecisePlacement.ColourInkBox(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    bl, bs, l - 2, r + 2, top - 1, top + h + 1) is not ({ } x1, { } x2, { } y1, { } y2, var cr, var cg, var cb))
                return null;
            if (y1 < top - 2 || y2 > top + h + 2 || x2 - x1 < 0.5 * (r - l))
                return null;
            // DISTRIBUTE needs both edges within 2 pt. Otherwise dx becomes NaN and is rejected
            // below.
            double dx = tail is "DISTRIBUTE" or "DISTRIBUTE_SPACE"
                ? (Math.Abs(l - x1) <= 2 && Math.Abs(r - x2) <= 2 ? new[] { l - x1, r - x2 }.MinBy(Math.Abs) : double.NaN)
                : tail == "CENTER" ? (l + r) / 2 - (x1 + x2) / 2
                : tail == "RIGHT" ? r - x2
                : l - x1;
            return double.IsNaN(dx) || Math.Abs(dx) > 2 ? null
                : v with { Verdict = "ok-band", Dx = dx, Other = $"rule=COLOURINK · ink of ({cr},{cg},{cb}) {x1:F1}–{x2:F1} × {y1:F1}–{y2:F1} · {v.Other}" };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Centre-judged content: the block's ink pieces centre on the block within 2 pt, cover at least 0.4 × its height,
    /// and stay no more than 2 pt plus 0.35 × the block height inside each side.
    /// </summary>
    static GradeVerdict CentreInkRows(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null || Regex.Match(v.Other, "ink \\d+ pieces ([\\d.]+)–([\\d.]+) × ([\\d.]+)–([\\d.]+)") is not { Success: true } m)
            return null;
        double D(int i) => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        try
        {
            // The ink search is padded by 0.1 pt around the quoted ink. Only pieces within 2 pt of
            // the box's rows count.
            var pieces = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                D(1) - 0.1, D(2) + 0.1, D(3) - 0.1, D(4) + 0.1, 0, 0.5, 150, false, 0)
                .Where(q => q.Top >= top - 2 && q.Bottom <= top + h + 2).ToList();
            if (pieces.Count == 0)
                return null;
            double d1 = pieces.Min(q => q.Left), d2 = pieces.Max(q => q.Right), d3 = pieces.Min(q => q.Top), bottom = pieces.Max(q => q.Bottom);
            // Slack grows with the height. For h = 10 it is 5.5, so the ink may start up to 5.5 pt
            // inside either side or 2 pt outside it.
            double dx = (l + r) / 2 - (d1 + d2) / 2, slack = 2 + 0.35 * h;
            return Math.Abs(dx) <= 2 && bottom - d3 >= 0.4 * h
                && d1 - l >= -2 && d1 - l <= slack && r - d2 >= -2 && r - d2 <= slack
                ? v with { Verdict = "ok-ink", Dx = dx, Other = $"rule=CINK · ink rows {d1:F1}–{d2:F1} × {d3:F1}–{bottom:F1} · {v.Other}" }
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A line box holding no text, judged against the ink rows the PDF has: a run that starts at the box's top and
    /// ends at its bottom, within 2 pt, and sits at the box's aligned edge within 2 pt. A box under 6 pt tall also
    /// needs the run's left and right ends at the box's own edges.
    /// </summary>
    static GradeVerdict TallInkRows(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline page)
    {
        if (page == null)
            return null;
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        // This rule is only for boxes without text. Any non-blank glyph in the box's rows and
        // width rules it out. Math.Min guards against arrays of unequal length.
        if (data.Lines.GetValueOrDefault(v.Page) is { } glyphRuns
            && glyphRuns.Any(run => run.Y >= top && run.Y <= top + h + 0.5 && Enumerable.Range(0, Math.Min(run.Value.Length, run.Feature.Length))
                                          .Any(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i]))))
            return null;
        var dots = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        try
        {
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default, l - 2, r + 2,
                top - 2, top + h + 2, 0, 0.5, 150, false, 0);
            // Pass 0 reuses the runs already read. Pass 1, tagged +R, exists only when
            // InkRowsSkipRules is on and rescans with h + 1 in place of 0.
            foreach (var (pass, cands) in (IEnumerable<(int, List<(double Top, double Bottom, double Left, double Right)>)>)new[] { (0, runs) }.Concat(!InkRowsSkipRules
                ? Array.Empty<(int, List<(double Top, double Bottom, double Left, double Right)>)>() : [(1, null)]))
            foreach (var run in cands ?? PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default, l - 2, r + 2,
                         top - 2, top + h + 2, h + 1, 0.5, 150, false, 0))
            {
                // within a glyph row of the block
                if (run.Top < top - 0.5 || run.Top > top + 2 || Math.Abs(run.Bottom - (top + h)) > 2)
                    continue;
                var dx2 = dots == "CENTER" ? (l + r) / 2 - (run.Left + run.Right) / 2
                          : dots == "RIGHT" ? r - run.Right
                          : dots is "DISTRIBUTE" or "DISTRIBUTE_SPACE" ? new[] { l - run.Left, r - run.Right }.MinBy(Math.Abs)
                          : l - run.Left;
                if (Math.Abs(dx2) > 2)
                    continue;
                // Boxes under 6 pt need the run to fill the box at both ends, not just at the
                // aligned edge.
                if (h < 6 && (Math.Abs(run.Left - l) > 2 || Math.Abs(run.Right - r) > 2))
                    continue;
                return v with { Verdict = "ok-band", Dy = top - run.Top, Dx = dx2, Other = $"rule={(h < 6 ? "INKROWS-S" : "INKROWS")}{(pass == 1 ? "+R" : "")} · ink rows {run.Top:F1}–{run.Bottom:F1} x {run.Left:F1}–{run.Right:F1} · {v.Other}" };
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// The square and small-ring marks join the leader characters only when BandSquareLeadBlank is
    /// on, and "∘" only when RingOperatorLead is also on.
    /// </summary>
    static string DotLeads => !BandSquareLeadBlank
        ? "∙‧‣․·•"
        : "∙‧‣․·•▪▫◦" + (RingOperatorLead ? "∘" : "");
}
