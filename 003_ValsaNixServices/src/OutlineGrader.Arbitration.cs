using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>Step 51: second-opinion arbitration for borderline lines — removes, from the residual
/// and the tally, drift the PDF itself attests is not drift (speckle / page-number colophon
/// merged into the run; widow-joined-back; justify-stretch), while never hiding a differently-drawn
/// separator or any real line displacement. Pure, deterministic, network-free.</summary>
public static partial class OutlineGrader
{
    /// <summary>Band lines with no words start at the cell left and can drag in ink that isn't their
    /// own (the paragraph-attr strip above, a marker/back-knock originating in a neighbouring
    /// paragraph that spills across the bands). When the pdf band is shallow against the box width
    /// and the pdf letters inside the box are few, the ink rows of the box's cell decide the shift:
    /// ok within 2 of the alignment edge, otherwise the measured shift is kept.</summary>
    private static GradeVerdict FragmentInk(GradeVerdict v, PdfAnalysisData data, string pdf, PageOutline? page)
    {
        if (page == null) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The band extent is read back from the verdict's own text, so the wording that produced
        // v.Other must keep the "band ink A–B" form; without a match the rule does not apply.
        var bm = System.Text.RegularExpressions.Regex.Match(v.Other, @"band ink ([\d.]+)–([\d.]+)");
        if (!bm.Success) return null;
        double bandH = double.Parse(bm.Groups[2].Value, inv) - double.Parse(bm.Groups[1].Value, inv);
        // A pdf band at least BandInkBelowTop times the box width tall is a different shape, so
        // this rule is not used for it.
        if (bandH >= BandInkBelowTop * v.Width) return null; // pdf band too tall — not the same shape
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        var band = data.Lines.GetValueOrDefault(v.Page);
        // Only non-whitespace letters that overlap the box horizontally count, and runs are taken
        // whose top lies within the box band plus 0.5. For example, letters 1.2 and 0.8 wide
        // inside the box give 2.0.
        double bandInkW = band == null ? 0 : band.Where(run => run.Y >= top && run.Y <= top + h + 0.5)
            .Sum(run => Enumerable.Range(0, Math.Min(run.Value.Length, run.Feature.Length))
                .Where(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i]))
                .Sum(i => run.Feature[i] - run.Value[i]));
        // Zero letter width means nothing to compare against, and a width at or above the
        // threshold means the letters alone can grade the line, so ink is only consulted for a few
        // letters.
        if (bandInkW <= 0 || bandInkW >= BandInkBelowTop * v.Width) return null;
        // The cell is found by a line box at the same top (within 0.05) whose horizontal span
        // holds the box centre; the first such cell on the page wins.
        var cell = page.Blocks.SelectMany(b => b.Cells).FirstOrDefault(c =>
            c.LineBoxes.Any(x => Math.Abs(x.Top - top) < 0.05 && Math.Abs(x.Left + x.Width / 2 - (l + r) / 2) < x.Width / 2 + 0.05));
        if (cell == null) return null;
        // The alignment is taken as the last space-separated word of v.Other; an unknown word
        // falls through to left alignment below.
        string align = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
        try
        {
            // The 0.3 inset keeps the cell's own border strokes out of the ink rows.
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    cell.Left + 0.3, cell.Left + cell.Width - 0.3, top, top + h, skipRulesOver: h + 0.5, gapMm: 0.5)
                .Where(q => q.Bottom > top && q.Top < top + h).ToList();
            if (runs.Count == 0) return null;
            double L = runs.Min(q => q.Left), R = runs.Max(q => q.Right);
            // Ink spanning less than half the box width is too little to stand for the line, so
            // the verdict is left unchanged.
            if (R - L < 0.5 * v.Width) return null;
            // For example, with CENTER, a box 10–30 and ink 11–33 give dx = 20 − 22 = −2, which is
            // still within 2 and so is graded ok.
            double dx = align switch
            {
                "CENTER" => (l + r) / 2 - (L + R) / 2,
                "RIGHT" => r - R,
                _ => l - L
            };
            string head = $"rule=FRAGINK · ink rows x {L:F1}–{R:F1} in the cell (PDF letters {bandInkW:F1} mm) · ";
            // Beyond 2 the measured ink shift replaces Dx but the verdict is kept, so a real
            // displacement is never hidden.
            return Math.Abs(dx) <= 2.0
                ? v with { Verdict = "ok-band", Dx = dx, Other = head + v.Other }
                : v with { Dx = dx, Other = head + v.Other };
        }
        catch (Exception)
        {
            // Any failure while reading ink leaves the verdict to the other rules rather than
            // changing it.
            return null;
        }
    }

    /// <summary>Overlap / double-space stamped text: the row's letters are present in the pdf text
    /// layer, but another paragraph's letters fall between ours. Match rule: the letter sequence
    /// appears IN ORDER among the row's letters with bounded interleaving; ok iff one edge of that
    /// subsequence's span sits on the box's edge. A word followed by trailing digits may instead
    /// match the word in order with the digits among the following letters (tab + number).</summary>
    private static GradeVerdict? OverlapLetters(GradeVerdict v, PdfAnalysisData data)
    {
        var line = data.Lines.GetValueOrDefault(v.Page);
        if (line == null) return null;
        // Only CJK letters form the sequence, so spaces, punctuation and Latin text in the box
        // never need to match.
        string seq = new(v.Text.Where(OutlineText.IsCjk).ToArray());
        if (seq.Length < 6 || v.Width <= 0) return null; // short runs are common as subsequences
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = Math.Max(v.Height, 1);
        // Runs must have their baseline inside the box's rows (0.5 below allowed); otherwise a
        // different row's letters could join the match.
        var inks = line.Where(run => run.Y >= top && run.Y <= top + h + 0.5)
            .SelectMany(run => Enumerable.Range(0, Math.Min(run.FlatKey.Length, Math.Min(run.Value.Length, run.Feature.Length)))
                .Where(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i]))
                .Select(i => (ch: run.FlatKey[i], L: run.Value[i], R: run.Feature[i])))
            .OrderBy(q => q.L).ToList();
        int i0 = 0, k = 0;
        double spanL = double.NaN, spanR = double.NaN;
        int gaps = 0;
        // The match is greedy and in order. Once the first letter is found, each non-matching
        // letter before the end counts as a gap, which is the interleaving that marks overlapping
        // text.
        void Runs(IEnumerable<(char ch, double L, double R)> xs, ref int i, ref double sl, ref double sr, ref int g)
        {
            foreach (var (ch, L, R) in xs)
            {
                if (i < seq.Length && ch == seq[i])
                {
                    if (i == 0) sl = L;
                    sr = R;
                    i = i + 1;
                }
                else if (i > 0 && i < seq.Length)
                {
                    g++;
                }
            }
        }
        Runs(inks, ref k, ref spanL, ref spanR, ref gaps);
        string why = "OVERLAPTEXT";
        // Tab-number fallback: runs only when the whole sequence didn't match.
        if (k < seq.Length && OverlapTabNumber && seq.Length > 3 && char.IsDigit(seq[^1]))
        {
            int e = seq.Length;
            while (e > 0 && char.IsDigit(seq[e - 1])) e--;
            string rest = seq[..e], digits = seq[e..];
            // With fewer than four letters before the digits, the word is too short to trust, so k
            // stays from the failed match and the result is rejected.
            if (rest.Length >= 4)
            {
                k = 0;
                spanL = double.NaN;
                spanR = double.NaN;
                gaps = 0;
                var restCh = new List<char>();
                foreach (var q in inks.OrderBy(z => z.L))
                {
                    if (k < rest.Length && q.ch == rest[k])
                    {
                        if (k == 0) spanL = q.L;
                        spanR = q.R;
                        k++;
                    }
                    else if (k > 0)
                    {
                        restCh.Add(q.ch);
                        if (k < rest.Length) gaps++;
                    }
                }
                // The digits must occur with exactly the same counts among the letters after the
                // word starts, in any order, and the word must start within 2 of the box left.
                if (k == rest.Length && digits.GroupBy(ch => ch).ToDictionary(gg => gg.Key, gg => gg.Count())
                        .All(gg => restCh.Count(d => d == gg.Key) == gg.Value) && Math.Abs(spanL - l) <= 2.0)
                {
                    k = seq.Length;
                    // At least one gap is forced because the check at 145 rejects zero gaps; the
                    // right edge is pinned to the box so that the left edge decides Dx.
                    gaps = Math.Max(gaps, 1);
                    spanR = r;
                    why = "TABNUM";
                }
                else
                {
                    k = 0;
                }
            }
        }
        // A match with no gaps is plain text and not overlap, so other rules grade it.
        if (k < seq.Length || gaps == 0) return null;
        // For overlap, a span more than 4 wider than the box has spread over too much foreign text
        // to be the same line.
        if (seq.Length < 6 || gaps > seq.Length || why == "OVERLAPTEXT" && spanR - spanL > r - l + 4) return null;
        // One span edge must sit within 2 of the box edge.
        if (Math.Abs(spanL - l) > 2.0 && Math.Abs(spanR - r) > 2.0) return null;
        return v with
        {
            Verdict = "ok-overlap",
            Dx = Math.Abs(spanL - l) <= 2.0 ? l - spanL : r - spanR,
            Dy = 0,
            Other = $"rule={why} · letters {spanL:F1}–{spanR:F1} in order among {gaps} others' on its row · {v.Other}"
        };
    }

    /// <summary>PDF-proven paragraph re-break: every saved line of the box's paragraph is known, and
    /// the pdf rows inside the paragraph's box (±2) spell out exactly the paragraph's letters, in
    /// order, split into a row count at most one off the saved line count. The screen shows the saved
    /// lines; the print merely breaks the paragraph again.</summary>
    private static GradeVerdict? PrintRebreak(GradeVerdict v, PdfAnalysisData data, PageOutline page)
    {
        if (page == null) return null;
        var rowsOnPage = data.Lines.GetValueOrDefault(v.Page);
        if (rowsOnPage == null) return null;
        var all = page.Blocks.SelectMany(blk => blk.LineBoxes.Concat(blk.Cells.SelectMany(c => c.LineBoxes))).ToList();
        var own = all.FirstOrDefault(x => Math.Abs(x.Left - v.Left) < 0.05 && Math.Abs(x.Top - v.Top) < 0.05);
        // Every line of the paragraph must have ComStart set, which is why a single unknown saved
        // line, here or at 172, rejects the re-break.
        if (own == null || !own.ComStart.HasValue || own.ParagraphKey == null) return null;
        string key = own.ParagraphKey;
        var para = all.Where(x => x.ParagraphKey == key).OrderBy(x => x.Top).ToList();
        if (para.Any(x => !x.ComStart.HasValue)) return null;
        // U+FEFF is removed along with whitespace, so the comparison is made on visible letters
        // only.
        static string Packed(string s) => new(s.Where(c => !char.IsWhiteSpace(c) && c != '\uFEFF').ToArray());
        string want = Packed(string.Concat(para.Select(x => x.Text)));
        // Under six letters, an exact spell-out proves too little.
        if (want.Length < 6) return null;
        double l = para.Min(x => x.Left) - 2, r = para.Max(x => x.Left + x.Width) + 2;
        double t = para.Min(x => x.Top) - 2, b = para.Max(x => x.Top + x.Height) + 2;
        var rows = rowsOnPage.Where(run => run.Y >= t && run.Y <= b + 0.5).OrderBy(run => run.Y)
            .Select(run => new string(Enumerable.Range(0, Math.Min(run.FlatKey.Length, Math.Min(run.Value.Length, run.Feature.Length)))
                .Where(i => run.Value[i] >= l && run.Feature[i] <= r && !char.IsWhiteSpace(run.FlatKey[i]))
                .Select(i => run.FlatKey[i]).ToArray()))
            .Where(x => x.Length > 0 && want.Contains(x, StringComparison.Ordinal)).ToList();
        // The rows must rebuild the paragraph's letters exactly, and the row count may differ from
        // the line count by at most one. For example, 4 saved lines accept 3, 4 or 5 rows.
        if (Math.Abs(rows.Count - para.Count) > 1 || string.Concat(rows) != want) return null;
        return v with
        {
            Verdict = "print-rebreak",
            Other = $"rule=PRINTREBREAK · screen = saved lines ({para.Count}), the print breaks the paragraph again ({rows.Count} rows) · {v.Other}"
        };
    }

    /// <summary>Inkless + "pdf x X w W": the pdf text layer sits elsewhere, but the box's own ink
    /// fills the box edge to edge while no ink fills the text layer's span — the text is hidden
    /// behind a strip or image. Grade from the ink at the alignment edge.</summary>
    private static GradeVerdict? HiddenText(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var m = System.Text.RegularExpressions.Regex.Match(v.Other, @"pdf x (-?[\d.]+) w (-?[\d.]+)");
        if (!m.Success) return null;
        // wp is the right edge (x plus width), not the width itself.
        double xp = double.Parse(m.Groups[1].Value, inv), wp = xp + double.Parse(m.Groups[2].Value, inv);
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        if (h < 1) return null;
        try
        {
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    Math.Min(l, xp) - 2, Math.Max(r, wp) + 2, top - 1, top + h + 1, skipRulesOver: h + 0.5, gapMm: 0.5)
                .Where(q => q.Bottom > top && q.Top < top + h).ToList();
            if (runs.Count == 0) return null;
            double left = runs.Min(q => q.Left), right = runs.Max(q => q.Right);
            // The ink must match the box at both edges and must not match the text layer's span;
            // if it fills the text layer's span, the text is not hidden.
            bool ours = Math.Abs(left - l) <= 2.0 && Math.Abs(right - r) <= 2.0;
            bool theirs = Math.Abs(left - xp) <= 2.0 && Math.Abs(right - wp) <= 2.0;
            if (!ours || theirs) return null;
            string align = v.Other.TrimEnd().Split(' ').LastOrDefault() ?? "";
            double dx = align switch
            {
                "CENTER" => (l + r) / 2 - (left + right) / 2,
                "RIGHT" => r - right,
                _ => l - left
            };
            return v with
            {
                Verdict = "ok-ink",
                Dx = dx,
                Other = $"rule=TEXTHID · ink {left:F1}–{right:F1} (text layer {xp:F1}–{wp:F1}) · {v.Other}"
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Inkless + "pdf x X w W · outline w WO of NO &lt;align&gt;" with the pdf text lying
    /// wholly outside the box (a neighbour's text): grade from the box's own ink, which must span
    /// the outline width at the alignment-derived position within 2.</summary>
    private static GradeVerdict? NeighbourText(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null || v.Height < 1) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var m = System.Text.RegularExpressions.Regex.Match(v.Other,
            @"(?:^|· )pdf x (-?[\d.]+) w ([\d.]+) · outline w ([\d.]+) of ([\d.]+) (LEFT|RIGHT|CENTER|JUSTIFY|DISTRIBUTE)\b");
        if (!m.Success) return null;
        double xp = double.Parse(m.Groups[1].Value, inv), wp = xp + double.Parse(m.Groups[2].Value, inv);
        double wo = double.Parse(m.Groups[3].Value, inv);
        double lo = v.Left, ro = v.Left + v.Width, top = v.Top, h = v.Height;
        // Any horizontal overlap between the pdf text and the box means the text could be the
        // box's own, so the neighbour reading does not hold.
        if (wo < 1 || wp > lo && xp < ro) return null; // pdf text overlaps the box — not a neighbour's
        string align = m.Groups[5].Value;
        // For example, with CENTER, box 10–30 and outline width 16, the ink is expected at 12–28.
        double wantLeft = align == "CENTER" ? (lo + ro - wo) / 2 : align == "RIGHT" ? ro - wo : lo;
        double wantRight = wantLeft + wo;
        try
        {
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                lo, ro, top - 1, top + h + 1, skipRulesOver: h + 0.5, gapMm: 0.5);
            var inBand = runs.Where(q => q.Bottom > top && q.Top < top + h && q.Right > lo && q.Left < ro).ToList();
            if (inBand.Count == 0) return null;
            double left = inBand.Min(q => q.Left), right = inBand.Max(q => q.Right);
            if (Math.Abs(left - wantLeft) > 2.0 || Math.Abs(right - wantRight) > 2.0) return null;
            double dx = align switch
            {
                "CENTER" => (lo + ro) / 2 - (left + right) / 2,
                "RIGHT" => ro - right,
                _ => lo - left
            };
            return v with
            {
                Verdict = "ok-ink",
                Dx = dx,
                Other = $"rule=NEIGHBOUR · own ink {left:F1}–{right:F1} (pdf text {xp:F1}–{wp:F1} outside the box {lo:F1}–{ro:F1}) · {v.Other}"
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Hidden text with a real shift in both axes: the box's own ink fills the box edge to
    /// edge and stays within its band, while the place the shift points to holds no ink of the box's
    /// width — the text layer there is hidden. Dx and Dy come from the box's own ink.</summary>
    private static GradeVerdict? HiddenTextY(GradeVerdict v, string pdf, PageOutline page)
    {
        if (page == null || v.Height < 1) return null;
        // Dx and Dy must both exceed 2. A small Dx belongs to the plain hidden-text rule, and a
        // small Dy is not a real vertical shift.
        if (Math.Abs(v.Dx) <= 2.0 || Math.Abs(v.Dy) <= 2.0) return null; // HIDTEXT's domain, or not a real Dy
        double l = v.Left, r = v.Left + v.Width, top = v.Top, h = v.Height;
        try
        {
            var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                    l - 2, r + 2, top - 1, top + h + 1, skipRulesOver: h + 0.5, gapMm: 0.5)
                .Where(q => q.Bottom > top && q.Top < top + h).ToList();
            if (runs.Count == 0) return null;
            double left = runs.Min(q => q.Left), right = runs.Max(q => q.Right);
            double inkTop = runs.Min(q => q.Top), inkBottom = runs.Max(q => q.Bottom);
            if (Math.Abs(left - l) > 2.0 || Math.Abs(right - r) > 2.0) return null;
            // Ink reaching more than 2 past the band would mean the box's ink is itself shifted
            // vertically.
            if (inkTop < top - 2 || inkBottom > top + h + 2) return null;
            // This is the place the reported shift points to; the text layer there is what is
            // tested for ink.
            double xp = l - v.Dx, yp = top - v.Dy;
            var there = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                xp - 2, xp + (r - l) + 2, yp - 1, yp + h + 1, skipRulesOver: h + 0.5, gapMm: 0.5)
                .Where(q => q.Bottom > yp && q.Top < yp + h).ToList();
            // Ink of the box's width at the shifted place means the text really moved, so the
            // shift stays.
            if (there.Count > 0 && Math.Abs(there.Min(q => q.Left) - xp) <= 2.0 && Math.Abs(there.Max(q => q.Right) - (xp + (r - l))) <= 2.0) return null; // not hidden text
            return v with
            {
                Verdict = "ok-ink",
                Dy = top - inkTop,
                Dx = l - left,
                Other = $"rule=TEXTHID-Y · ink {left:F1}–{right:F1} × {inkTop:F1}–{inkBottom:F1} (text layer at {xp:F1}, {yp:F1}) · {v.Other}"
            };
        }
        catch (Exception) { return null; }
    }
}
