namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    private sealed partial class SuspectScope
    {
        public GradeVerdict v;
        public Action<double, double>? seen;
        public double l;
        public double r;
        public double top;
        public double h;
        public string? own;
        public List<(double Y, string FlatKey, double[] Value, double[] Feature)>? runs;

        // The named extent is handed to the caller's callback; once handed on it counts as seen.
        internal bool WasSeen(double a, double b)
        {
            seen!(a, b);
            return true;
        }

        // The printed glyphs over the box, from every run in its band, reach both box edges
        // (within Tolerance): the box is as wide as the print, so the width is not in question.
        internal bool Covers(double a, double b)
        {
            var glyphs = (runs ?? new()).Where(run => HasInkInBand(run))
                .SelectMany(run => Enumerable.Range(0, Math.Min(run.Value.Length, run.Feature.Length))
                    .Where(i => run.Feature[i] > l && run.Value[i] < r && !char.IsWhiteSpace(run.FlatKey[i]))
                    .Select(i => (run.Value[i], run.Feature[i])))
                .ToList();
            return glyphs.Count > 0 && glyphs.Min(g => g.Item1) <= l + Tolerance && glyphs.Max(g => g.Item2) >= r - Tolerance;
        }

        // The blanks of the line's own text that can widen its box: leading, trailing and inner.
        internal string Blank()
        {
            if (string.IsNullOrEmpty(own) || !own.Any(char.IsWhiteSpace)) return "";
            int lead = own.TakeWhile(char.IsWhiteSpace).Count(), trail = own.Reverse().TakeWhile(char.IsWhiteSpace).Count();
            int inner = lead == own.Length ? 0 : own.Count(char.IsWhiteSpace) - lead - trail;
            return string.Join(", ", new[] { (lead, "lead"), (trail, "trail"), (inner, "inner") }
                .Where(x => x.Item1 > 0).Select(x => $"{x.Item2} {x.Item1}")) + " blank";
        }
    }

    private sealed partial class GradeScope
    {
        // Band rows the ink-rows judge takes: tall band rows, short y rows and wide-ink x rows.
        internal bool WantsTallInkRows(GradeVerdict v) => IsBandInkRow(v);
    }

    /// <summary>Grade's page judge: the PDF, the outline and what was read from the PDF.</summary>
    private sealed partial class PageJudge
    {
        public string pdf;
        public IReadOnlyList<PageOutline> outline;
        public PdfAnalysisData data;
        public GradeScope grade;

        // A y verdict quoting a baseline ("… base …") over a printed picture.
        internal bool NeedsLetterFoot(GradeVerdict v) => grade.LetterFootOverPicture(v);

        // Title and text rows without band ink.
        internal bool NeedsTitleInk(GradeVerdict v) => IsInkRow(v);

        // An x verdict whose band ink lies wholly beside the box.
        internal bool NeedsOutBand(GradeVerdict v) => IsBandInkOutsideSpan(v);
    }

    /// <summary>PicTextSideRule's scope: the page's bands, the verdict's boxes and its outline
    /// top, right and bottom and its PDF right edge.</summary>
    private sealed class PicSideScope
    {
        public List<PdfPrecisePlacement.LineBand>? bands;
        public System.Text.RegularExpressions.Match m;
        public double oT;
        public double oR;
        public double oB;
        public double pR;

        internal double Number(int i) => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);

        // A band of letters within the picture's rows (2 either way) reaching into the strip.
        private bool InRows(PdfPrecisePlacement.LineBand b) => b.InkTop >= oT - 2 && b.InkBottom <= oB + 2;

        internal bool LettersBetween(double from, double to) =>
            bands != null && bands.Any(b => InRows(b) && b.InkRight > from && b.InkLeft < to);

        internal bool RightLetters(PdfPrecisePlacement.LineBand b) => InRows(b) && b.InkRight > oR && b.InkLeft < pR;
    }

    /// <summary>RuleSplitsTable's scope: the table block on its page, the page rules crossing it
    /// and the page's other blocks.</summary>
    private sealed class TableRuleScope
    {
        public int page;
        public string table;
        public OutlineBlock? block;
        public List<PdfRule> across;
        public List<OutlineBlock> others;

        internal bool IsPage(PageOutline p) => p.Page == page;

        internal bool IsSamePage(PageOutline p) => p.Page == page;

        internal bool IsTable(OutlineBlock b) => b.Location == table;

        internal bool IsOther(OutlineBlock b) => !ReferenceEquals(b, block) && b.Location != table;

        // A horizontal rule across the table's whole width, strictly inside its height.
        internal bool Crosses(PdfRule rule) =>
            rule.Horizontal && rule.At > block!.Top + 1 && rule.At < block.Top + block.Height - 1
            && rule.From <= block.Left + 1 && rule.To >= block.Left + block.Width - 1;

        // The crossing rule belongs to no other block drawn at its place.
        internal bool Splits(PdfRule rule) =>
            !others.Any(o => rule.At >= o.Top - 1 && rule.At <= o.Top + o.Height + 1
                             && o.Left < rule.To && o.Left + o.Width > rule.From);
    }

    // A tall-row verdict whose own band ink covers only part of its box: it is tagged with this
    // instead of "text".
    private const string PartialBandTag = "band-part";

    private static bool PartialBandOwn(GradeVerdict v) =>
        System.Text.RegularExpressions.Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+)") is { Success: true } m
        && double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
           - double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 0.5 * v.Width;

    /// <summary>How a text reads: 0 without visible letters, 1 with unreadable ones among them,
    /// 2 when every visible letter is readable (an index into "a+p").</summary>
    private static int VisibleLetters(char[] letters) =>
        !letters.Any(c => !char.IsWhiteSpace(c)) ? 0 : letters.Any(Unreadable) ? 1 : 2;

    /// <summary>The outline text of one page, when the PDF has that page; empty otherwise.</summary>
    private static string ExtractedText(int pdfPages, IReadOnlyList<PageOutline> outline, int page) =>
        page > pdfPages ? "" : string.Concat(outline.Where(p => p.Page == page).SelectMany(p => p.Blocks)
            .SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes))).Select(l => l.Text ?? ""));
}
