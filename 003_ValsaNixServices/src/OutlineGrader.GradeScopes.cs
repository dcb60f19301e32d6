/*
 * Holds small scope objects whose fields carry a band's geometry (top, height h, left l, right r)
 * and whose methods serve as predicates over text runs, rows, lines, pictures and images. Most
 * band tests share one shape: a run counts by its Top alone, from top to top + h + 0.5, while rows
 * and boxes get about 2 units of slack. The scope classes have parameterless constructors and
 * public fields, so callers fill every field a predicate reads before passing that predicate to a
 * query. GradeScope takes each GradeVerdict record and either returns it unchanged or returns a
 * `with` copy carrying a new Verdict and a new or prefixed Other note.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ValsaNix.Models;
using static ValsaNix.Services.PdfPrecisePlacement;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    private sealed partial class SuspectScope
    {
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the grader label is chosen when seen is
        /// non-null and WasSeen(a, b) is false, or when the verdict is not "x", or when Covers(a,
        /// b) holds. Only an "x" verdict that passes none of these reaches Blank(). A non-empty
        /// result from Blank() gives the width-blank label, and anything else gives width-glyph.
        /// Every label carries evidence.
        /// </summary>
        internal string Suspect(string evidence, double a, double b)
        {
            return seen != null
                && !WasSeen(a, b)
                || (v.Verdict != "x"
                    || Covers(a, b))
                    ? $"suspect=grader ({evidence})"
                    : Blank() is { Length: > 0 } blank
                    ? $"suspect=width-blank ({blank}; {evidence})"
                    : $"suspect=width-glyph ({evidence})";
        }

        /// <summary>
        /// A run counts when its Top lies in top..top + h + 0.5 and some non-whitespace glyph
        /// strictly overlaps l..r. With l = 10, a glyph spanning 8..10 is excluded, while one
        /// spanning 8..10.1 counts.
        /// </summary>
        internal bool HasInkInBand((double Top, string Text, double[] Start, double[] End) run)
        {
            return run.Top >= top
                && run.Top <= top + h + 0.5
                && Enumerable.Range(0, Math.Min(run.Start.Length, run.End.Length))
                    .Any(i => run.End[i] > l && run.Start[i] < r && !char.IsWhiteSpace(run.Text[i]));
        }
    }
    private sealed class BlockRowsScope
    {
        public GradeVerdict v;
        public double top;
        public double h;

        public BlockRowsScope()
        {
        }

        /// <summary>
        /// Compares within 0.05 rather than exactly, on both Left and Top.
        /// </summary>
        internal bool IsVerdictLine(OutlineLine x)
        {
            return System.Math.Abs(x.Left - v.Left) < 0.05
                && System.Math.Abs(x.Top - v.Top) < 0.05;
        }

        /// <summary>
        /// Rows under 0.15 tall never count. The overlap is strict at both ends: with top = 100 and
        /// h = 12, a row spanning 112..113 fails.
        /// </summary>
        internal bool OverlapsBlock((double Top, double Bottom, double X0, double X1) q)
        {
            return q.Bottom - q.Top >= 0.15
                && q.Bottom > top
                && q.Top < top + h;
        }
    }
    /// <summary>
    /// Inside tests against mine widened by 2 on every side. Number reads numeric groups from the
    /// regex match m.
    /// </summary>
    private sealed class ContainScope
    {
        public Match m;
        public (double l, double t, double r, double b) mine;

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads the same under any current culture.
        /// Group text that is not a number throws.
        /// </summary>
        internal double Number(int i)
        {
            return double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With mine = (10, 10, 50, 50), the box (8.5, 9, 52, 51) is inside, but a box whose left
        /// is 7.9 is not.
        /// </summary>
        internal bool Inside(double l, double t, double r, double b)
        {
            return l >= mine.l - 2
                && t >= mine.t - 2
                && r <= mine.r + 2
                && b <= mine.b + 2;
        }

        /// <summary>
        /// The picture flag is ignored. Only the four edges reach Inside, so this method and
        /// ImageInside agree for the same box.
        /// </summary>
        internal bool PictureInside((double l, double t, double r, double b, bool picture) q)
        {
            return Inside(q.l,q.t,q.r, q.b);
        }

        internal bool ImageInside((double l, double t, double r, double b) i)
        {
            return Inside(i.l,i.t,i.r,i.b);
        }
    }
    private sealed class BandScope
    {
        public double top;
        public double h;
        public double l;
        public double r;
        public Func<(double Top, double Bottom, double X0, double X1), bool>? rowInBand;

        public BandScope()
        {
        }

        /// <summary>
        /// Only Top is tested. It gets 0.5 of slack below the band bottom and none above the top.
        /// </summary>
        internal bool RunInBand((double Top, string Text, double[] Start, double[] End) run)
        {
            return run.Top >= top
                && run.Top <= top + h + 0.5;
        }

        /// <summary>
        /// This is a containment test, not an overlap test. With top = 100 and h = 12, a row
        /// spanning 98..114 passes, while a row starting at 97.9 fails.
        /// </summary>
        internal bool RowInBand((double Top, double Bottom, double X0, double X1) q)
        {
            return q.Top >= top - 2
                && q.Bottom <= top + h + 2;
        }
    }
    private sealed class WidthScope
    {
        public bool ownPrivate;
        /// <summary>
        /// Supplies l and r to GlyphWidths, so it has to be set before that method runs.
        /// </summary>
        public BandScope band;

        public WidthScope()
        {
        }

        /// <summary>
        /// Each width is End - Start of a kept glyph, so a glyph spanning 12.0..17.5 yields 5.5.
        /// The overlap with band.l..band.r is strict.
        /// </summary>
        internal IEnumerable<double> GlyphWidths((double Top, string Text, double[] Start, double[] End) run)
        {
            // The index is capped by Text as well as by Start and End, so a short Text cannot
            // throw here. When ownPrivate is set, glyphs that IsPrivateUseAt claims are left
            // out of the widths.
            return Enumerable.Range(0, Math.Min(Math.Min(run.Start.Length, run.End.Length), run.Text.Length))
                .Where(i => run.End[i] > band.l && run.Start[i] < band.r
                    && !char.IsWhiteSpace(run.Text[i]) && (!ownPrivate || !IsPrivateUseAt(run.Text, i)))
                .Select(i => run.End[i] - run.Start[i]);
        }
    }
    private sealed class RowFilterScope
    {
        public bool skip;
        public BandScope band;

        public RowFilterScope()
        {
        }

        /// <summary>
        /// When skip is false, every row is kept. Otherwise a row at most 0.6 tall that is at least
        /// 90% as wide as the band plus 4 is dropped. With l = 10 and r = 110 that threshold is
        /// 93.6. Any other row is kept if it strictly overlaps the band vertically or is wider than
        /// 0.6, because &amp;&amp; binds before ||.
        /// </summary>
        internal bool KeepRow((double Top, double Bottom, double X0, double X1) q)
        {
            return !skip
                || (q.Bottom - q.Top <= 0.6 && q.X1 - q.X0 >= 0.9 * (band.r - band.l + 4)
                    ? false
                    : q.Bottom > band.top && q.Top < band.top + band.h
                        || q.X1 - q.X0 > 0.6);
        }
    }
    private sealed class MiddleScope
    {
        public bool middle;
        public RowFilterScope rows;

        public MiddleScope()
        {
        }

        /// <summary>
        /// When middle is set, the row's vertical midpoint must fall inclusively within the band. A
        /// row spanning 108..118 has midpoint 113, which fails against a band of 100..112. The band
        /// is read through rows, so both rows and rows.band must be set.
        /// </summary>
        internal bool MiddleInBand((double Top, double Bottom, double X0, double X1) q)
        {
            return !middle || (q.Top + q.Bottom) / 2 >= rows.band.top && (q.Top + q.Bottom) / 2 <= rows.band.top + rows.band.h;
        }
    }
    private sealed class CoverScope
    {
        public double top;
        public double h;
        public double l;
        public double r;
        public Func<OutlineLine, bool>? lineAtTop;

        internal bool RunInBand((double Top, string Text, double[] Start, double[] End) run)
        {
            return run.Top >= top
                && run.Top <= top + h + 0.5;
        }

        /// <summary>
        /// The whole width of every non-whitespace glyph that touches l..r is added, even the part
        /// outside the band. A glyph spanning 5..15 with l = 10 adds 10. A run with no such glyph
        /// gives 0.
        /// </summary>
        internal double InkWidth((double Top, string Text, double[] Start, double[] End) run)
        {
            return Enumerable.Range(0, Math.Min(run.Start.Length, run.End.Length))
                .Where(i => run.End[i] > l && run.Start[i] < r && !char.IsWhiteSpace(run.Text[i]))
                .Sum(i => run.End[i] - run.Start[i]);
        }

        internal bool HasLine(OutlineCell c)
        {
            // The ??= stores the delegate made from IsLineAtTop on first use, so later calls reuse
            // it. A predicate assigned to lineAtTop beforehand is used instead.
            return c.LineBoxes.Any(lineAtTop ??= IsLineAtTop);
        }

        internal bool IsLineAtTop(OutlineLine x)
        {
            // Top must be within 0.05 of top, and the line's centre within half its width (plus
            // 0.05) of the band's centre. With l = 0 and r = 100 the band centre is 50. A line
            // with Left 30 and Width 30 has centre 45, and |45 - 50| = 5 < 15.05, so it matches.
            return System.Math.Abs(x.Top - top) < 0.05
                && System.Math.Abs(x.Left + x.Width / 2 - (l + r) / 2) < x.Width / 2 + 0.05;
        }

        /// <summary>
        /// A strict overlap with no slack, unlike the containment test in BandScope.RowInBand.
        /// </summary>
        internal bool RowOverlaps((double Top, double Bottom, double X0, double X1) q)
        {
            return q.Bottom > top
                && q.Top < top + h;
        }
    }
    private sealed class GlyphScope
    {
        public double top;
        public double h;
        public double l;
        public double r;

        internal bool RunInBand((double Top, string Text, double[] Start, double[] End) run)
        {
            return run.Top >= top
                && run.Top <= top + h + 0.5;
        }

        /// <summary>
        /// Each glyph must lie entirely within l - 2..r + 2, not merely overlap it. The index is
        /// capped by Text, Start and End, so uneven lengths cannot throw.
        /// </summary>
        internal IEnumerable<(char Ch, double Start, double End)> Glyphs((double Top, string Text, double[] Start, double[] End) run)
        {
            return Enumerable.Range(0, Math.Min(run.Text.Length, Math.Min(run.Start.Length, run.End.Length)))
                .Where(i => !char.IsWhiteSpace(run.Text[i]) && run.Start[i] >= l - 2 && run.End[i] <= r + 2)
                .Select(i => (run.Text[i], run.Start[i], run.End[i]));
        }

        internal bool RunInWideBand((double Top, string Text, double[] Start, double[] End) run)
        {
            return run.Top >= top
                && run.Top <= top + h + 0.5;
        }

        /// <summary>
        /// The right edge gets 25 of slack instead of 2. With r = 100, a glyph ending at 124 is
        /// kept here but dropped by Glyphs.
        /// </summary>
        internal IEnumerable<(char Ch, double Start, double End)> WideGlyphs((double Top, string Text, double[] Start, double[] End) run)
        {
            return Enumerable.Range(0, Math.Min(run.Text.Length, Math.Min(run.Start.Length, run.End.Length)))
                .Where(i => !char.IsWhiteSpace(run.Text[i]) && run.Start[i] >= l - 2 && run.End[i] <= r + 25)
                .Select(i => (run.Text[i], run.Start[i], run.End[i]));
        }
    }
    private sealed class RestScope
    {
        public List<char> rest;
        public GlyphScope glyphs;

        public RestScope()
        {
        }

        /// <summary>
        /// The key is a character and the value is a required count. The method is true when rest
        /// holds at least that many copies, so any count of 0 or below always passes. Each call
        /// scans the whole of rest.
        /// </summary>
        internal bool HasEnough(KeyValuePair<char, int> kv)
        {
            return rest.Count(c => c == kv.Key) >= kv.Value;
        }
    }
    private sealed class LineAtScope
    {
        public double l;
        public double top;

        public LineAtScope()
        {
        }

        /// <summary>
        /// Matches a line by its Left and Top, each within 0.05.
        /// </summary>
        internal bool IsLineAt(OutlineLine x)
        {
            return System.Math.Abs(x.Left - l) < 0.05
                && System.Math.Abs(x.Top - top) < 0.05;
        }
    }
    private sealed class PictureScope
    {
        public double b;
        public double a;
        public double top;
        public double h;
        public List<OutlinePicture> pics;
        public double l;
        public double r;

        public PictureScope()
        {
        }

        /// <summary>
        /// Only pictures of the two listed Kind values count. a..b is the horizontal span, and both
        /// axes need strict overlap.
        /// </summary>
        internal bool CoversSpan(OutlinePicture q)
        {
            return q.Kind is "그림" or "묶음"
                && q.Left < b
                && q.Left + q.Width > a
                && q.Top < top + h
                && q.Top + q.Height > top;
        }

        internal bool IsPictureImage((double X0, double Y0, double X1, double Y1) i)
        {
            // An image matches a picture when all four edges agree within 1.5.
            return Enumerable.Any(pics, q => Math.Abs(i.X0 - q.Left) <= 1.5
                && Math.Abs(i.X1 - q.Left - q.Width) <= 1.5
                && Math.Abs(i.Y0 - q.Top) <= 1.5
                && Math.Abs(i.Y1 - q.Top - q.Height) <= 1.5);
        }

        internal bool IsInkImage((double X0, double Y0, double X1, double Y1) i)
        {
            // Accepts images that match no picture, whose vertical centre lies strictly inside the
            // band, that are at most 2h tall, and that sit within l - 2..r + 2. With top = 100 and
            // h = 10, an image spanning 95..115 has centre 105 and height 20, so it passes.
            return !this.IsPictureImage(i)
                && (i.Y0 + i.Y1) / 2 > top
                && (i.Y0 + i.Y1) / 2 < top + h
                && i.Y1 - i.Y0 <= 2 * h
                && i.X0 >= l - 2
                && i.X1 <= r + 2;
        }
    }
    private sealed class MatchBandScope
    {
        public Match m;
        public double top;
        public double h;

        public MatchBandScope()
        {
        }

        internal double Number(int i)
        {
            return double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same containment rule as BandScope.RowInBand, with 2 units of slack.
        /// </summary>
        internal bool RowInBand((double Top, double Bottom, double X0, double X1) q)
        {
            return q.Top >= top - 2 && q.Bottom <= top + h + 2;
        }
    }
    private sealed class InkRunScope
    {
        public double top;
        public double h;
        public double l;
        public double r;

        internal bool HasInkInBand((double Top, string Text, double[] Start, double[] End) run)
        {
            // Uses the same test as SuspectScope.HasInkInBand: Top within top..top + h + 0.5 and a
            // strictly overlapping non-whitespace glyph.
            return run.Top >= top
                && run.Top <= top + h + 0.5
                && Enumerable.Range(0, Math.Min(run.Start.Length, run.End.Length))
                    .Any(i => run.End[i] > l && run.Start[i] < r && !char.IsWhiteSpace(run.Text[i]));
        }
    }
    private sealed partial class GradeScope
    {
        /// <summary>
        /// Keyed by page number. TextVerdicts and PictureVerdicts use the indexer, so a page not in
        /// the dictionary throws KeyNotFoundException.
        /// </summary>
        public Dictionary<int, CachedPage> pages;
        public HashSet<int> paper;
        public PdfAnalysisData data;
        public HashSet<int> textless;
        public IReadOnlyList<PageOutline> outline;
        public string pdf;

        public GradeScope()
        {
        }

        internal IEnumerable<GradeVerdict> TextVerdicts(PageOutline p)
        {
            return pages[p.Page].Text;
        }

        internal IEnumerable<GradeVerdict> PictureVerdicts(PageOutline p)
        {
            return pages[p.Page].Pictures;
        }

        internal GradeVerdict MarkPaper(GradeVerdict v)
        {
            // Only failing verdicts on pages in paper are relabelled. The earlier Other note is
            // kept after the new prefix.
            return !v.Fails || !paper.Contains(v.Page)
                ? v
                : v with
                {
                    Verdict = "paper",
                    Other = "pdf paper differs · " + v.Other,
                };
        }

        internal bool FewVectorBands(int p)
        {
            // Returns false only when VectorGlyphPagesJudged is on, the page has a band list, and
            // at least 3 of its bands are vector bands. In every other case it returns true.
            return !VectorGlyphPagesJudged
                || data.Bands is not Dictionary<int, List<LineBand>> bands
                || !bands.TryGetValue(p, out var own)
                || Enumerable.Count(own, b => b.Vector) < 3;
        }

        internal GradeVerdict MarkTextless(GradeVerdict v)
        {
            // Failing verdicts whose Verdict starts with "pic" keep their label even on textless
            // pages.
            return !v.Fails || !textless.Contains(v.Page) || v.Verdict.StartsWith("pic")
                ? v
                : v with
                {
                    Verdict = "textless",
                    Other = "pdf page without letters · " + v.Other,
                };
        }

        internal bool RuleSplitsTable(int page, string table)
        {
            // The scope takes page and table first, because IsPage and IsTable read them while the
            // block is searched.
            var scope = new TableRuleScope { page = page, table = table };
            scope.block = outline.FirstOrDefault(scope.IsPage)?.Blocks.FirstOrDefault(scope.IsTable);
            // Returns false when no block matches or data.Rules has no rule list for the page.
            if (scope.block == null
                || data.Rules?.GetValueOrDefault(scope.page) is not List<PdfRule> rules)
            {
                return false;
            }

            // across and others are stored on the scope before the Any call below runs Splits over
            // the crossing rules.
            scope.across = rules.Where(scope.Crosses).ToList();
            scope.others = outline.First(scope.IsSamePage).Blocks.Where(scope.IsOther).ToList();
            return scope.across.Any(scope.Splits);
        }

        internal bool HasTable(int page, string table)
        {
            // Matches the table against the block Location with ordinary string equality.
            return outline.FirstOrDefault(p => p.Page == page) is PageOutline p && p.Blocks.Any(b => b.Location == table);
        }

        internal GradeVerdict JudgeEquation(GradeVerdict v)
        {
            // Applies only to pic-skip verdicts whose Text is the listed value. Other is replaced
            // outright by EquationInk's result, not prefixed.
            return v.Verdict == "pic-skip" && v.Text == "수식"
                && outline.FirstOrDefault(p => p.Page == v.Page) is { } p
                ? v with { Other = EquationInk(pdf, p, v.Left, v.Top, v.Width, v.Height) }
                : v;
        }

        internal GradeVerdict JudgeTallInk(GradeVerdict v)
        {
            // v is returned as is when WantsTallInkRows declines or TallInkRows yields null. For
            // an "x" verdict under 6 tall, the INKROWS-S tag in t is renamed INKROWS-W. The height
            // tested is that of the incoming v.
            return !WantsTallInkRows(v)
                || TallInkRows(v, data, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is not { } t
                ? v
                : v.Height < 6 && v.Verdict == "x"
                ? t with { Other = t.Other.Replace("rule=INKROWS-S", "rule=INKROWS-W") }
                : t;
        }

        internal bool DarkInkOverPicture(GradeVerdict v)
        {
            // The flag checks group as (flag and "x") or (flag and "y"). The image must enclose
            // the box with 2 units of margin horizontally and 1 vertically. Its area must also be
            // at least four times the box area, taken as at least 1. A 10×5 box therefore needs an
            // image of area 200 or more.
            return (BandDarkInkOverPicture && v.Verdict == "x" || BandDarkInkY && v.Verdict == "y")
                && v.Other.Contains("band ink")
                && data.Images?.GetValueOrDefault(v.Page) is List<(double X0, double Y0, double X1, double Y1)> imgs
                && imgs.Any(i =>
                    i.X0 <= v.Left - 2
                    && i.X1 >= v.Left + v.Width + 2
                    && i.Y0 <= v.Top - 1
                    && i.Y1 >= v.Top + v.Height + 1
                    && (i.X1 - i.X0) * (i.Y1 - i.Y0) >= 4 * Math.Max(1, v.Width * v.Height));
        }

        internal GradeVerdict JudgeDarkInk(GradeVerdict v)
        {
            // Passes .9 to DarkInkRows and returns its result unchanged when non-null.
            return !this.DarkInkOverPicture(v)
                || DarkInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page), .9) is not { } jj
                ? v
                : jj;
        }

        internal bool FarDarkInk(GradeVerdict v)
        {
            // Applies only to "y" verdicts noting "pdf y " that are shifted by more than 6 in Dx.
            // The enclosure and area test is the same as in DarkInkOverPicture.
            return FarMatchDarkInk
                && v.Verdict == "y"
                && v.Other.Contains("pdf y ")
                && Math.Abs(v.Dx) > 6
                && data.Images?.GetValueOrDefault(v.Page) is List<(double X0, double Y0, double X1, double Y1)> imgs
                && imgs.Any(i =>
                    i.X0 <= v.Left - 2
                    && i.X1 >= v.Left + v.Width + 2
                    && i.Y0 <= v.Top - 1
                    && i.Y1 >= v.Top + v.Height + 1
                    && (i.X1 - i.X0) * (i.Y1 - i.Y0) >= 4 * Math.Max(1, v.Width * v.Height));
        }

        internal GradeVerdict JudgeFarDarkInk(GradeVerdict v)
        {
            return !this.FarDarkInk(v)
                || DarkInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page), .9) is not { } jj
                ? v
                : jj with { Other = "rule=FARDARK · " + jj.Other };
        }

        internal bool ColourInkOverPicture(GradeVerdict v)
        {
            // Uses the same enclosure margins as DarkInkOverPicture but has no area requirement.
            return BandColourInk
                && v.Verdict == "x"
                && v.Other.Contains("band ink")
                && data.Images?.GetValueOrDefault(v.Page) is List<(double X0, double Y0, double X1, double Y1)> imgs
                && imgs.Any(i =>
                    i.X0 <= v.Left - 2
                    && i.X1 >= v.Left + v.Width + 2
                    && i.Y0 <= v.Top - 1
                    && i.Y1 >= v.Top + v.Height + 1);
        }

        internal GradeVerdict JudgePictureOverText(GradeVerdict v)
        {
            // Only "x" verdicts whose note mentions band ink are tried. A null result from
            // PictureOverText leaves v unchanged.
            return v.Verdict == "x"
                && v.Other.Contains("band ink")
                && PictureOverText(v, data, outline.FirstOrDefault(p => p.Page == v.Page)) is { } r
                    ? r
                    : v;
        }

        internal GradeVerdict JudgeColourInk(GradeVerdict v)
        {
            return this.ColourInkOverPicture(v)
                && ColourInkJudged(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page)) is { } jj
                    ? jj
                    : v;
        }

        internal bool GreyCell(GradeVerdict v)
        {
            // Since && binds before ||, BandFillCell gates only the second GreyShare range. Either
            // range reaching a share of .5 makes the cell grey. When Print is null, its default
            // value is passed.
            return BandGreyCell
                && v.Verdict == "y"
                && v.Other.Contains("band ink")
                && v.Width > 0
                && v.Height > 0
                && outline.FirstOrDefault(p => p.Page == v.Page) is { } pp
                && (PdfPrecisePlacement.GreyShare(pdf, v.Page, (pp.Width, pp.Height), pp.Print ?? default,
                        v.Left, v.Left + v.Width, v.Top, v.Top + v.Height, 270, 420) >= .5
                    || BandFillCell
                    && PdfPrecisePlacement.GreyShare(pdf, v.Page, (pp.Width, pp.Height), pp.Print ?? default,
                        v.Left, v.Left + v.Width, v.Top, v.Top + v.Height, 180, 383) >= .5);
        }

        internal bool FillText(GradeVerdict v)
        {
            return BandFillText
                && v.Verdict == "y"
                && v.Other.Contains("band ink")
                && v.Width > 0
                && v.Height > 0
                && outline.FirstOrDefault(p => p.Page == v.Page) is { } pp
                && PdfPrecisePlacement.GreyShare(pdf, v.Page, (pp.Width, pp.Height), pp.Print ?? default,
                    v.Left, v.Left + v.Width, v.Top, v.Top + v.Height, 0, 179) >= .5;
        }

        internal GradeVerdict JudgeFillText(GradeVerdict v)
        {
            // The extra true argument to DarkInkRows is used only here. The result's rule tag
            // becomes FILLTEXT and "dark ink" becomes "light ink".
            return !this.FillText(v)
                || DarkInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page), .5, .05, true) is not { } jj
                ? v
                : jj with { Other = jj.Other.Replace("rule=DARKINK-Y", "rule=FILLTEXT").Replace("dark ink", "light ink") };
        }

        internal GradeVerdict JudgeGreyCell(GradeVerdict v)
        {
            // Passes .5 and .05 to DarkInkRows, then renames the rule tag in the result to
            // GREYCELL.
            return !this.GreyCell(v)
                || DarkInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page), .5, .05) is not { } jj
                ? v
                : jj with { Other = jj.Other.Replace("rule=DARKINK-Y", "rule=GREYCELL") };
        }

        internal GradeVerdict JudgeGreyCellX(GradeVerdict v)
        {
            // No feature flag gates this rule. The `is var` pattern always matches, so the null
            // check that follows is what screens out a page absent from outline. The grey range is
            // wider than both ranges used in GreyCell.
            return v is { Verdict: "x", Width: > 0, Height: > 0 }
                && outline.FirstOrDefault(p => p.Page == v.Page) is var pp
                && pp != null
                && PdfPrecisePlacement.GreyShare(pdf, v.Page, (pp.Width, pp.Height), pp.Print ?? default,
                    v.Left, v.Left + v.Width, v.Top, v.Top + v.Height, 180, 705) >= .5
                && DarkInkRows(v, pdf, outline.FirstOrDefault(p => p.Page == v.Page), .5, .05) is { } jj
                ? jj with { Other = "rule=GREYCELL-X · " + jj.Other }
                : v;
        }

        internal bool LetterFootOverPicture(GradeVerdict v)
        {
            // " base " is matched with surrounding spaces. The image must enclose the box with 2
            // units of margin horizontally and 1 vertically.
            return BandLetterFoot
                && v.Verdict == "y"
                && v.Other.Contains(" base ")
                && data.Images?.GetValueOrDefault(v.Page) is List<(double X0, double Y0, double X1, double Y1)> imgs
                && imgs.Any(i =>
                    i.X0 <= v.Left - 2
                    && i.X1 >= v.Left + v.Width + 2
                    && i.Y0 <= v.Top - 1
                    && i.Y1 >= v.Top + v.Height + 1);
        }
    }
}
