/*
 * Re-checks grading verdicts one at a time. Each PageJudge rule takes a GradeVerdict and looks at
 * its Verdict code and at the tags written into its Other text. If they fit, it passes the verdict
 * and the matching page outline to a helper, returning the helper's verdict or else the input
 * unchanged. A few rules do their own geometry: they parse numbers back out of Other with
 * invariant-culture regexes and compare them, under a 2-unit tolerance, with line boxes, band ink
 * or ink runs sampled from the PDF. Accepted verdicts get codes such as ok-band, ok-ink or pic-ok
 * and a rule= tag in front of Other. Small scope classes hold state for lambdas: a page filter, a
 * regression marker and a table check.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    private sealed partial class PageJudge
    {
        /// <summary>
        /// Pattern shared by the helper-backed rules: the page outline is found by page number
        /// (null if none, passed on as is), and `is { } judged` takes the helper's result only when
        /// it is non-null, so a null leaves v untouched.
        /// </summary>
        internal GradeVerdict LetterFootRule(GradeVerdict v)
        {
            if (NeedsLetterFoot(v) && LetterFoot(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict TitleInkRule(GradeVerdict v)
        {
            if (NeedsTitleInk(v) && TitleInkRows(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict NarrowBandRule(GradeVerdict v)
        {
            // Only thin x verdicts (height under 6) that carry band-ink evidence reach the
            // narrow-band helper; FragmentInkRule uses the same gate.
            if (v.Verdict == "x" && v.Height < 6 && v.Other.Contains("band ink")
                && NarrowBandInkRows(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict FragmentInkRule(GradeVerdict v)
        {
            if (v.Verdict == "x" && v.Height < 6 && v.Other.Contains("band ink")
                && FragmentInk(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict CentreInkRule(GradeVerdict v)
        {
            if (v.Verdict == "x" && v.Other.Contains("centre-img · ")
                && CentreInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict HiddenTextRule(GradeVerdict v)
        {
            // Gate for x verdicts that name a PDF x position but have no band-ink evidence;
            // NeighbourTextRule shares it.
            if (v.Verdict == "x" && v.Other.Contains("pdf x ") && !v.Other.Contains("band ink")
                && HiddenText(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict NeighbourTextRule(GradeVerdict v)
        {
            if (v.Verdict == "x" && v.Other.Contains("pdf x ") && !v.Other.Contains("band ink")
                && NeighbourText(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict HiddenTextYRule(GradeVerdict v)
        {
            // Same gate as the x-text rules, for y verdicts that name a PDF y position.
            if (v.Verdict == "y" && v.Other.Contains("pdf y ") && !v.Other.Contains("band ink")
                && HiddenTextY(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        /// <summary>
        /// Handles a y verdict whose band-ink evidence belongs to the line above: it shows that
        /// band overlaps a line box above this one, finds the band that really lines up with this
        /// outline, and re-measures Dx and Dy against it.
        /// </summary>
        internal GradeVerdict StackBandRule(GradeVerdict v)
        {
            if (v.Verdict != "y") return v;
            var bands = data.Bands?.GetValueOrDefault(v.Page);
            if (bands == null) return v;
            var page = outline.FirstOrDefault(p => p.Page == v.Page);
            if (page == null) return v;

            var inv = CultureInfo.InvariantCulture;
            // The first regex reads the band's ink left, right and top; the second reads the
            // outline's width and alignment. Both must match or the verdict stays.
            var bandMatch = Regex.Match(v.Other, @"band ink (-?[\d.]+)–(-?[\d.]+) top (-?[\d.]+)");
            var ownMatch = Regex.Match(v.Other, @"outline top (-?[\d.]+) w ([\d.]+) (LEFT|RIGHT|CENTER|JUSTIFY|DISTRIBUTE)\b");
            if (!bandMatch.Success || !ownMatch.Success) return v;
            double pl = double.Parse(bandMatch.Groups[1].Value, inv);
            double pr = double.Parse(bandMatch.Groups[2].Value, inv);
            double pt = double.Parse(bandMatch.Groups[3].Value, inv);
            double top = v.Top;
            double h = double.Parse(ownMatch.Groups[2].Value, inv);
            string align = ownMatch.Groups[3].Value;
            // The matched band must start at least 2 units above this line's top, or it could be
            // the line's own band; widths under 0.5 give no usable edge.
            if (pt >= top - 2 || h < 0.5) return v;

            // Places the outline's ink span inside the box by alignment, e.g. CENTER, Left 100,
            // Width 200, h 80 gives ol 160 and or 240. JUSTIFY, DISTRIBUTE and LEFT all start at
            // Left.
            double ol = align switch
            {
                "CENTER" => v.Left + (v.Width - h) / 2,
                "RIGHT" => v.Left + v.Width - h,
                _ => v.Left,
            };
            double @or = ol + h;

            // Looks for a line box, in blocks or table cells, that starts above this line, covers
            // the band's top row and overlaps the band horizontally, proving the band is that
            // line's ink.
            bool lineAbove = page.Blocks
                .SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
                .Any(x => x.Top < top - 0.5 && x.Top <= pt + 2 && x.Top + x.Height > pt && x.Left < pr && x.Left + x.Width > pl);
            if (!lineAbove) return v;

            // The own band must have its top, less BandInkBelowTop, within 2 of this line's top
            // and must end by the line's bottom plus 2. It must also line up on the aligned edge
            // or centre; the nearest top wins.
            var own = bands
                .Where(b => Math.Abs(b.InkTop - BandInkBelowTop - top) <= 2 && b.InkBottom <= top + v.Height + 2
                    && (align == "CENTER" ? Math.Abs((b.InkLeft + b.InkRight) / 2 - (ol + @or) / 2) <= 2
                        : align == "RIGHT" ? Math.Abs(b.InkRight - @or) <= 2
                        : Math.Abs(b.InkLeft - ol) <= 2))
                .OrderBy(b => Math.Abs(b.InkTop - BandInkBelowTop - top))
                .FirstOrDefault();
            if (own == null) return v;

            // Dx compares the aligned edge or centre. With the CENTER example (centre 200) and a
            // band from 158 to 238 (centre 198), Dx is 2.
            double dx = align == "CENTER" ? (ol + @or) / 2 - (own.InkLeft + own.InkRight) / 2
                : align == "RIGHT" ? @or - own.InkRight
                : ol - own.InkLeft;
            return v with
            {
                Verdict = "ok-band",
                Dy = top - (own.InkTop - BandInkBelowTop),
                Dx = dx,
                Other = $"rule=STACKBAND · own band {own.InkLeft:F1}–{own.InkRight:F1} top {own.InkTop:F1} (not the line above's {pl:F1}–{pr:F1} top {pt:F1}) · {v.Other}"
            };
        }

        internal GradeVerdict PicTextSideRule(GradeVerdict v)
        {
            // The scope is filled step by step (bands, match, edges) before LettersBetween and
            // RightLetters read it.
            var side = new PicSideScope();
            if (v.Verdict != "pic") return v;
            side.bands = data.Bands?.GetValueOrDefault(v.Page);
            if (side.bands == null) return v;
            // Eight numbers: outline left,top-right,bottom, then PDF left,top-right,bottom.
            side.m = Regex.Match(v.Other, @"outline (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+) pdf (-?[\d.]+),(-?[\d.]+)-(-?[\d.]+),(-?[\d.]+)");
            if (!side.m.Success) return v;

            double oL = side.Number(1);
            side.oT = side.Number(2);
            side.oR = side.Number(3);
            side.oB = side.Number(4);
            double pL = side.Number(5);
            double pT = side.Number(6);
            side.pR = side.Number(7);
            side.Number(8);
            // Only the horizontal edges are judged, so the tops must agree within 2.
            if (Math.Abs(pT - side.oT) > 2) return v;

            // PDF box reaches 2 to 5 units past the outline's left edge while the right edges
            // agree, e.g. oL 50 and pL 46.5; it is accepted only if letters fill that gap, and Dx
            // is taken from the right edges.
            if (Math.Abs(side.pR - side.oR) <= 2 && pL < oL - 2 && pL >= oL - 5 && side.LettersBetween(pL, oL))
                return v with { Verdict = "pic-ok", Dx = side.oR - side.pR, Other = $"rule=PICTEXTSIDE · left {pL:F1}–{oL:F1} letters · {v.Other}" };
            // Mirror case: PDF box overhangs the right edge by 2 to 5 units, and some band must
            // show letters there; Dx is taken from the left edges.
            if (Math.Abs(pL - oL) <= 2 && side.pR > side.oR + 2 && side.pR <= side.oR + 5 && side.bands.Any(side.RightLetters))
                return v with { Verdict = "pic-ok", Dx = oL - pL, Other = $"rule=PICTEXTSIDE · right {side.oR:F1}–{side.pR:F1} letters · {v.Other}" };
            return v;
        }

        internal GradeVerdict PieceRowsRule(GradeVerdict v)
        {
            // Handles x verdicts built from pieces, accepting them when sampled ink fills the
            // outline box.
            if (v.Verdict != "x" || !v.Other.Contains(" pieces ")) return v;
            var page = outline.FirstOrDefault(p => p.Page == v.Page);
            if (page == null) return v;

            double left = v.Left;
            double right = v.Left + v.Width;
            double top = v.Top;
            double h = v.Height;
            try
            {
                // Samples ink in the outline box padded 2 units sideways and 1 vertically, keeping
                // only runs whose vertical span (Item1 to Item2) overlaps the row.
                var runs = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        left - 2, right + 2, top - 1, top + h + 1, h + 0.5, 0.5, 150, false, 0)
                    .Where(q => q.Item2 > top && q.Item1 < top + h)
                    .ToList();
                if (runs.Count == 0) return v;
                double inkLeft = runs.Min(q => q.Item3);
                double inkRight = runs.Max(q => q.Item4);
                double inkTop = runs.Min(q => q.Item1);
                double inkBottom = runs.Max(q => q.Item2);
                // The ink's bounding box must match both outline edges within 2 and stay within 2
                // of its top and bottom.
                if (Math.Abs(inkLeft - left) > 2 || Math.Abs(inkRight - right) > 2 || inkTop < top - 2 || inkBottom > top + h + 2)
                    return v;
                return v with { Verdict = "ok-ink", Dx = right - inkRight, Other = $"rule=P1ROWS · ink rows {inkLeft:F1}–{inkRight:F1} × {inkTop:F1}–{inkBottom:F1} · {v.Other}" };
            }
            catch (Exception)
            {
                // Any failure while sampling ink keeps the original verdict.
                return v;
            }
        }

        internal GradeVerdict InklessRule(GradeVerdict v)
        {
            // Handles x verdicts that are not built from pieces.
            if (v.Verdict != "x" || v.Other.Contains(" pieces ")) return v;
            var page = outline.FirstOrDefault(p => p.Page == v.Page);
            if (page == null) return v;

            // Reads the PDF text's x and width from a "pdf x … w … ·" tag at the start of Other or
            // after a separator.
            var match = Regex.Match(v.Other, @"(?:^|· )pdf x (-?[\d.]+) w ([\d.]+) ·");
            if (!match.Success) return v;
            double px = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double pw = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double top = v.Top;
            double h = v.Height;
            double ownX = px + v.Dx;
            // ownX is where the outline puts the text. Nothing to judge if the width is under 1 or
            // the two positions already agree within 2.
            if (pw < 1 || Math.Abs(ownX - px) <= 2) return v;
            try
            {
                var atPdf = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        px, px + pw, top - 1, top + h + 1, h + 0.5, 0.5, 150, false, 0)
                    .Where(q => q.Item2 > top && q.Item1 < top + h)
                    .ToList();
                // If ink spanning at least a third of the width sits at the PDF position, that
                // text is visibly printed and the x verdict stands.
                if (atPdf.Count > 0 && atPdf.Max(q => q.Item4) - atPdf.Min(q => q.Item3) >= pw / 3)
                    return v;

                // Samples around the outline's own position, dropping runs that touch the PDF span
                // [px, px+pw].
                var atOwn = PdfPrecisePlacement.InkRuns(pdf, v.Page, (page.Width, page.Height), page.Print ?? default,
                        ownX - 2, ownX + pw + 2, top - 1, top + h + 1, h + 0.5, 0.5, 150, false, 0)
                    .Where(q => q.Item2 > top && q.Item1 < top + h && (q.Item3 > px + pw || q.Item4 < px))
                    .ToList();
                if (atOwn.Count == 0) return v;
                double inkLeft = atOwn.Min(q => q.Item3);
                double inkRight = atOwn.Max(q => q.Item4);
                // E.g. px 100, pw 30, Dx 40 gives ownX 140. Runs from 141 to 168 pass: left within
                // 2, right under 172, width 27 at least 15. Dx becomes −1.
                if (Math.Abs(inkLeft - ownX) > 2 || inkRight > ownX + pw + 2 || inkRight - inkLeft < pw / 2)
                    return v;
                return v with { Verdict = "ok-ink", Dx = ownX - inkLeft, Other = $"rule=INKLESS · own ink {inkLeft:F1}–{inkRight:F1} (pdf text {px:F1} w {pw:F1} inkless) · {v.Other}" };
            }
            catch (Exception)
            {
                return v;
            }
        }

        internal GradeVerdict LeadInkRule(GradeVerdict v)
        {
            if (v.Verdict == "x" && v.Other.Contains("band ink")
                && LeadInkJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict OutBandRule(GradeVerdict v)
        {
            if (!NeedsOutBand(v)) return v;
            // First tries the ink-trim helper. Otherwise it renames "band ink" to "band-ink"
            // before calling the title-rows helper, so that phrase does not appear in the text the
            // helper receives.
            var judged = OwnInkTrimJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page))
                ?? TitleInkRows(v with { Other = v.Other.Replace("band ink", "band-ink") }, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page));
            if (judged == null) return v;
            // Restores the phrase and renames the rule tags, so reports credit this rule instead
            // of the helper's own.
            return judged with { Other = judged.Other.Replace("rule=INKTRIM", "rule=OUTBAND").Replace("rule=INKTITLE", "rule=OUTBAND-ROWS").Replace("band-ink", "band ink") };
        }

        internal GradeVerdict OwnInkTrimRule(GradeVerdict v)
        {
            // `is "y" or "x"` binds tighter than &&, so both codes still need the " pieces " tag.
            if (v.Verdict is "y" or "x" && v.Other.Contains(" pieces ")
                && OwnInkTrimJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict RuleInkRule(GradeVerdict v)
        {
            if (v.Verdict == "x" && v.Other.Contains("band ink")
                && RuleInkJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict BlankEndRule(GradeVerdict v)
        {
            if (v.Verdict == "x"
                && BlankEndJudged(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict GroupClipRule(GradeVerdict v)
        {
            // Only picture verdicts whose text equals this exact literal reach the group-clip
            // helper; GroupWindowRule uses the same gate.
            if (v.Verdict == "pic" && v.Text == "묶음"
                && GroupClipJudged(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict LeadSpeckRule(GradeVerdict v)
        {
            if (v.Verdict is "x" or "x-spaces" && v.Other.Contains("band ink")
                && LeadSpeckJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict AfterObjectRule(GradeVerdict v)
        {
            if (v.Verdict is "y" or "x" && v.Other.Contains("band ink") && v.Other.Contains(" base ")
                && AfterObjectJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict GroupWindowRule(GradeVerdict v)
        {
            if (v.Verdict == "pic" && v.Text == "묶음"
                && GroupWindowJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict OleTrimRule(GradeVerdict v)
        {
            if (v.Verdict == "pic" && v.Text == "OLE"
                && OleTrimJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict PrintRebreakRule(GradeVerdict v)
        {
            if (v.Verdict == "lines"
                && PrintRebreak(v, data, outline.FirstOrDefault(p => p.Page == v.Page)) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict OverlapRule(GradeVerdict v)
        {
            // Page- and line-level verdicts go to the overlap check with no page outline.
            if (v.Verdict is "page" or "lines" && OverlapLetters(v, data) is { } judged)
                return judged;
            return v;
        }

        internal GradeVerdict OverlapYRule(GradeVerdict v)
        {
            // The y version adds its own tag in front of the helper's, so both rule names show.
            if (v.Verdict == "y" && OverlapLetters(v, data) is { } judged)
                return judged with { Other = "rule=OVERLAPY · " + judged.Other };
            return v;
        }

        internal GradeVerdict SuspectRule(GradeVerdict v)
        {
            // Rewrites nothing: only failing verdicts of these four codes get the Suspect note put
            // in front of Other.
            if (!(v.Fails && v.Verdict is "y" or "x" or "lines" or "page")) return v;
            return v with { Other = Suspect(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page), null) + " · " + v.Other };
        }
    }

    /// <summary>
    /// Holds one page outline so the filter can be passed as a method group.
    /// </summary>
    private sealed class PageScope
    {
        public PageOutline page;

        internal bool OnPage(GradeVerdict v) => v.Page == page.Page;
    }

    /// <summary>
    /// Holds two sets of page numbers for tagging failures.
    /// </summary>
    private sealed class RegressionScope
    {
        public HashSet<int> before;
        public HashSet<int> now;

        internal GradeVerdict MarkG6a(GradeVerdict v)
        {
            // Tags only a failing verdict whose page is in before but not in now.
            if (!v.Fails || !before.Contains(v.Page) || now.Contains(v.Page)) return v;
            return v with { Other = "rule=G6a · " + v.Other };
        }
    }

    private sealed partial class TableScope
    {
        public List<GradeVerdict> all;
        /// <summary>
        /// Keyed by page, text and Left and Top rounded on a half-unit grid, e.g. Left 10.3 gives
        /// 21.
        /// </summary>
        public Dictionary<(int, string, double, double), HashSet<string>> placed;
        public HashSet<GradeVerdict> pairs;
        public PageJudge judge;

        /// <summary>
        /// A table is settled when each of its verdicts was placed more than once or already has an
        /// ok code; an empty table counts as settled. Each such verdict needs a key in placed, or
        /// the indexer throws.
        /// </summary>
        internal bool TableSettled(int page, string table) =>
            all.Where(v => v.Page == page && Slot(v.Where) == table)
               .All(v => placed[(v.Page, v.Text, Math.Round(v.Left * 2), Math.Round(v.Top * 2))].Count > 1 || v.Verdict.StartsWith("ok"));
    }
}
