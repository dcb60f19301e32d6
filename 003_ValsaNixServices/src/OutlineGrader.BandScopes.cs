/*
 * Grades where an outline line sits against the ink actually drawn on a PDF page, for lines whose
 * text is drawn wholly or partly as paths and images, and supplies the tests used to pick and
 * compare ink bands for a line. OwnInk and PartInk build a scope holding the line's box widened by
 * 2 on every side, measure the ink inside it, and return a GradeVerdict or null when the case does
 * not apply. The small sealed classes carry one captured value each, such as a run index, a word
 * start or a glyph, so that their methods can serve as predicates that reach the page's runs and
 * used table through their chain of outer references. LineBandScope's predicates read its fields
 * (picked, main, withPaths, band), so those must be set before the matching test is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    private sealed partial class PageGradeScope
    {
        // Judges a line by the ink of the paths and images inside its box.
        internal GradeVerdict? OwnInk(OutlineLine line, string where, string text)
        {
            var scope = new OwnInkScope();
            scope.pageScope = this;
            scope.line = line;
            // The drawn length is the box width scaled by Fill clamped to 0..1; for example, width
            // 80 with Fill 0.5 gives 40.
            double drawn = scope.line.Width * Math.Clamp(scope.line.Fill, 0, 1);
            // The search box spans the box and the drawn span together, plus a 2-unit margin on
            // each side.
            scope.l = Math.Min(scope.line.BoxLeft, scope.line.Left) - 2;
            scope.r = Math.Max(scope.line.BoxLeft + scope.line.Width, scope.line.Left + drawn) + 2;
            scope.t = scope.line.Top - 2;
            scope.b = scope.line.Top + scope.line.Height + 2;
            // When any text run matches this line, the line is left to the letter-based grading
            // and this method gives no verdict.
            if (runs.Select((x, ri) => (x, ri)).Any(scope.MatchesRun))
                return null;
            var images = (gradedPage.core.images?.GetValueOrDefault(gradedPage.page.Page) ?? new())
                .Select(i => (i.Item1, i.Item2, i.Item3, i.Item4))
                .Where(scope.LiesInBox)
                .ToList();
            var paths = gradedPage.core.paths?.GetValueOrDefault(gradedPage.page.Page) ?? new();
            var pieces = paths.Where(scope.LiesInBox).Concat(images).ToList();
            if (pieces.Count == 0)
                return null;
            double inkLeft = pieces.Min(q => q.Item1), inkRight = pieces.Max(q => q.Item3);
            double inkTop = pieces.Min(q => q.Item2), inkBottom = pieces.Max(q => q.Item4);
            // Ink narrower than half the drawn length or shorter than 0.4 of the line height is
            // too small to stand for the line, so no verdict is given.
            if (inkRight - inkLeft < 0.5 * drawn || inkBottom - inkTop < 0.4 * scope.line.Height)
                return null;
            // A positive dy means the ink's vertical centre lies below the line's centre.
            double dy = (inkTop + inkBottom) / 2 - (scope.line.Top + scope.line.Height / 2);
            // dx compares the edge that the alignment fixes: centres for CENTER, right ends for
            // RIGHT, left ends otherwise. A positive value means the ink lies left of where it
            // should be.
            double dx = scope.line.Align switch
            {
                "CENTER" => scope.line.Left + drawn / 2 - (inkLeft + inkRight) / 2,
                "RIGHT" => scope.line.Left + drawn - inkRight,
                _ => scope.line.Left - inkLeft,
            };
            string startRule = "";
            // For a left-aligned line that misses by more than 2, the ink's left edge may come
            // from an image sticking out to the left. In that case the start is taken from an
            // image whose left edge lies inside another image and within 2 of the line's left
            // edge.
            if (OwnInkOverlappedStart && scope.line.Align is not ("CENTER" or "RIGHT") && Math.Abs(dx) > 2)
            {
                foreach (var q in images)
                {
                    // Example: with line.Left 100 and inkLeft 90, an image starting at 101 that is
                    // covered by one spanning 90–110 gives dx = -1, which passes.
                    if (q.Item1 > inkLeft && q.Item1 <= scope.line.Left + 2
                        && images.Any(o => o.Item1 < q.Item1 - 0.5 && o.Item3 > q.Item1 + 0.5)
                        && Math.Abs(scope.line.Left - q.Item1) <= 2)
                    {
                        dx = scope.line.Left - q.Item1;
                        startRule = "rule=P1o · ";
                        break;
                    }
                }
            }
            string centreRule = "";
            // A centred line whose ink starts within 2 of its left edge but runs more than 2 past
            // its drawn end, because an image reaches the ink's right edge, is measured by left
            // edges instead. Example: Left 100, drawn 50, ink 100–170 gives a centre dx of -10,
            // which this rule turns into 0.
            if (InkImageCentreLeft && scope.line.Align == "CENTER" && Math.Abs(dx) > 2
                && Math.Abs(scope.line.Left - inkLeft) <= 2 && inkRight > scope.line.Left + drawn + 2
                && images.Count > 0 && images.Max(q => q.Item3) >= inkRight - 1e-6)
            {
                dx = scope.line.Left - inkLeft;
                centreRule = "rule=U1 · ";
            }
            // This only adds a label to the detail text and leaves dx unchanged.
            string centreImage = OwnInkCentreInkRows && scope.line.Align == "CENTER" && Math.Abs(dx) > 2
                && Math.Abs(dy) <= 2 && images.Count > 0 ? "centre-img · " : "";
            // The vertical miss is checked first, so a line that is off in both directions is
            // reported as "y". The reported width is at least 0.5.
            return new GradeVerdict(Math.Abs(dy) > 2 ? "y" : Math.Abs(dx) > 2 ? "x" : "ok-ink", gradedPage.page.Page, where, dy, dx, text,
                $"{startRule}{centreRule}{centreImage}ink {pieces.Count} pieces {inkLeft:F1}–{inkRight:F1} × {inkTop:F1}–{inkBottom:F1}",
                scope.line.Left, scope.line.Top, Math.Max(0.5, drawn), scope.line.Height);
        }

        // Judges a line whose text is only partly drawn as letters, the rest as paths or images.
        internal GradeVerdict? PartInk(OutlineLine line, string where, string text)
        {
            var scope = new PartInkScope();
            scope.line = line;
            double drawn = scope.line.Width * Math.Clamp(scope.line.Fill, 0, 1);
            scope.l = Math.Min(scope.line.BoxLeft, scope.line.Left) - 2;
            scope.r = Math.Max(scope.line.BoxLeft + scope.line.Width, scope.line.Left + drawn) + 2;
            scope.t = scope.line.Top - 2;
            scope.b = scope.line.Top + scope.line.Height + 2;
            // The expected text has its whitespace removed so that it can be compared with the
            // glyphs read from the runs, which skip whitespace too.
            string wanted = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var lineRuns = runs.Where(scope.RunInBox).ToList();
            var letters = new List<(char c, double l, double r)>();
            foreach (var run in lineRuns)
            {
                for (int i = 0; i < run.Item2.Length; i++)
                {
                    // Run tuples hold the characters in Item2 and each glyph's left and right
                    // edges in Item3 and Item4. Only glyphs lying wholly inside the widened box
                    // count.
                    if (!char.IsWhiteSpace(run.Item2[i]) && run.Item3[i] >= scope.l && run.Item4[i] <= scope.r)
                        letters.Add((run.Item2[i], run.Item3[i], run.Item4[i]));
                }
            }
            // At least two letters are needed, and fewer than the text has. If every character is
            // drawn as a letter, the line is not partly inked.
            if (letters.Count < 2 || letters.Count >= wanted.Length)
                return null;
            letters = letters.OrderBy(g => g.l).ToList();
            string read = new string(letters.Select(g => g.c).ToArray());
            // The letters, read left to right, must be the end (tail) or the start (head) of the
            // expected text; the rest is taken to be drawn as ink.
            scope.tail = wanted.EndsWith(read, StringComparison.Ordinal);
            bool head = wanted.StartsWith(read, StringComparison.Ordinal);
            if (!scope.tail && !head)
                return null;
            // ts and te are the left edge of the first letter and the right edge of the last one.
            scope.ts = letters[0].l;
            scope.te = letters[letters.Count - 1].r;
            var paths = (gradedPage.core.paths?.GetValueOrDefault(gradedPage.page.Page) ?? new()).Where(scope.LiesInBox);
            var images = gradedPage.core.images?.GetValueOrDefault(gradedPage.page.Page) ?? new();
            var pieces = paths
                .Concat(images.Select(i => (i.Item1, i.Item2, i.Item3, i.Item4)).Where(scope.LiesInBox))
                .Where(scope.OnRestSide)
                .ToList();
            if (pieces.Count == 0)
                return null;
            double from = Math.Min(pieces.Min(q => q.Item1), scope.ts);
            double to = Math.Max(pieces.Max(q => q.Item3), scope.te);
            // A gap of more than 2 between the ink and the letters, on the side where the missing
            // text should be, rejects the match.
            if (scope.tail && pieces.Max(q => q.Item3) < scope.ts - 2
                || head && pieces.Min(q => q.Item1) > scope.te + 2)
                return null;
            double dx = scope.line.Align switch
            {
                "CENTER" => scope.line.Left + drawn / 2 - (from + to) / 2,
                "RIGHT" => scope.line.Left + drawn - to,
                _ => scope.line.Left - from,
            };
            // Beyond the alignment check, both ends of the joined letters and ink must lie within
            // 2 of the drawn span, so that the joined extent stands for the whole line.
            if (Math.Abs(dx) > 2 || Math.Abs(from - scope.line.Left) > 2 || Math.Abs(to - (scope.line.Left + drawn)) > 2)
                return null;
            // A match is always reported as "ok-ink" with dy 0. No vertical offset is measured
            // here.
            return new GradeVerdict("ok-ink", gradedPage.page.Page, where, 0, dx, text,
                $"rule=PARTINK · letters '{read}' {scope.ts:F1}–{scope.te:F1}, pieces {pieces.Count} from {from:F1} to {to:F1}",
                scope.line.Left, scope.line.Top, Math.Max(0.5, drawn), scope.line.Height);
        }

        // The band's ink bottom, widened to bands sharing its top when enabled.
        internal double BandFoot(PdfPrecisePlacement.LineBand of)
        {
            // With BandFootSameTop, the foot is the lowest bottom among bands whose top is within
            // 0.3 of this band's top and whose horizontal overlap is more than half this band's
            // width. Appending the band's own bottom keeps Max from running on an empty sequence.
            if (BandFootSameTop)
            {
                return pageBands
                    .Where(b => Math.Abs(b.InkTop - of.InkTop) <= 0.3
                        && Math.Min(b.InkRight, of.InkRight) - Math.Max(b.InkLeft, of.InkLeft) > 0.5 * (of.InkRight - of.InkLeft))
                    .Select(b => b.InkBottom)
                    .Append(of.InkBottom)
                    .Max();
            }
            return of.InkBottom;
        }

        /// <summary>
        /// used is indexed by run first and glyph second.
        /// </summary>
        internal bool IsUsed((int r, int i) e) => used[e.Item1][e.Item2];
    }

    private sealed class RunUse
    {
        public int r;
        public LineWord outer;

        internal bool IsUsed(int i) => outer.lineScope.pageScope.used[r][i];
    }

    private sealed class GlyphNear
    {
        public (double, double, char, int, int) glyph;

        /// <summary>
        /// Two glyphs count as the same when their characters match and their Item1 positions
        /// differ by less than 0.6.
        /// </summary>
        internal bool SameGlyphNear((double, double, char, int, int) p) =>
            p.Item3 == glyph.Item3 && Math.Abs(p.Item1 - glyph.Item1) < 0.6;
    }

    private sealed class WordStart
    {
        public double start;
        public LineWord outer;
    }

    private sealed class HeadInkScope
    {
        public double headFrom;
        public WordStart outer;

        /// <summary>
        /// Yields the left edges of the non-whitespace glyphs in run r that start from 2 before
        /// headFrom up to just short of the word's start.
        /// </summary>
        internal IEnumerable<double?> HeadInk(int r) =>
            Enumerable.Range(0, outer.outer.lineScope.pageScope.runs[r].Item2.Length)
                .Where(i => !char.IsWhiteSpace(outer.outer.lineScope.pageScope.runs[r].Item2[i])
                    && outer.outer.lineScope.pageScope.runs[r].Item3[i] >= headFrom - 2
                    && outer.outer.lineScope.pageScope.runs[r].Item3[i] < outer.start - 0.1)
                .Select(i => (double?)outer.outer.lineScope.pageScope.runs[r].Item3[i]);
    }

    private sealed class StartRunUse
    {
        public int r;
        public WordStart outer;

        internal bool IsUsed(int i) => outer.outer.lineScope.pageScope.used[r][i];
    }

    private sealed class LetterCompare
    {
        public int at;
        public StartRunUse outer;

        /// <summary>
        /// True where the run's glyph at offset at+i differs from the line text's character i.
        /// </summary>
        internal bool Differs(int i) =>
            !(outer.outer.outer.lineScope.pageScope.runs[outer.r].Item2[at + i] == outer.outer.outer.text[i]);
    }

    private sealed class RunRead
    {
        public string read;
        public LineWord outer;

        /// <summary>
        /// Checks that wanted appears in read starting at s, with characters that Unreadable
        /// accepts treated as matching anything. The caller must keep s + wanted.Length within
        /// read, or the indexer throws.
        /// </summary>
        internal bool MatchesAt(int s) =>
            Enumerable.Range(0, outer.wanted.Length)
                .All(i => read[s + i] == outer.wanted[i] || Unreadable(read[s + i]));
    }

    private sealed partial class LineBandScope
    {
        public bool objects;
        public bool inCell;
        public double cellFrom;
        public double cellTo;
        public double boxFrom;
        public double boxTo;
        public double drawnWidth;
        public PdfPrecisePlacement.LineBand picked;
        public PdfPrecisePlacement.LineBand main;
        public PdfPrecisePlacement.LineBand withPaths;
        public PdfPrecisePlacement.LineBand band;
        public LineWord outer;

        // Vertical offset of a band from the line: by top, or by baseline when objects are drawn.
        internal double Offset(PdfPrecisePlacement.LineBand b)
        {
            // Without objects, the band's top, less BandInkBelowTop, is compared with the line's
            // top. With objects, the band's bottom, less BandInkBelowBaseline, is compared with
            // the line's baseline.
            if (!objects)
                return b.InkTop - BandInkBelowTop - outer.lineScope.line.Top;
            return b.InkBottom - BandInkBelowBaseline - outer.lineScope.line.Baseline;
        }

        // The band cut down to the segments inside the cell or the box; null when none remain.
        internal PdfPrecisePlacement.LineBand? Clip(PdfPrecisePlacement.LineBand b)
        {
            // In a cell with BandCellClip, segments are cut to the cell range, and slivers 0.05
            // wide or less are dropped. Otherwise, segments that touch the box are kept whole, and
            // with BandInkMiddleInBox their midpoint must also lie 2 inside each box edge.
            // Example: for box 100–200, segment 95–105 has midpoint 100 and is dropped.
            var segments = BandCellClip && inCell
                ? b.Segments
                    .Select(s => (Math.Max(s.Item1, cellFrom), Math.Min(s.Item2, cellTo)))
                    .Where(s => s.Item2 - s.Item1 > 0.05)
                    .ToList()
                : b.Segments
                    .Where(s => s.Item2 > boxFrom && s.Item1 < boxTo
                        && (!BandInkMiddleInBox
                            || (s.Item1 + s.Item2) / 2 >= boxFrom + 2 && (s.Item1 + s.Item2) / 2 <= boxTo - 2))
                    .ToList();
            // The copy's ink left and right are recomputed from the kept segments.
            if (segments.Count != 0)
                return b with { InkLeft = segments.Min(s => s.Item1), InkRight = segments.Max(s => s.Item2), Segments = segments };
            return null;
        }

        internal double AlignMiss(PdfPrecisePlacement.LineBand b)
        {
            // RIGHT and left alignment take the best segment, not the band's outer edge, so one
            // matching segment is enough to score well.
            return outer.lineScope.line.Align switch
            {
                "CENTER" => Math.Abs((b.InkLeft + b.InkRight) / 2 - (outer.lineScope.line.Left + drawnWidth / 2)),
                "RIGHT" => b.Segments.Min(g => Math.Abs(g.Item2 - (outer.lineScope.line.Left + drawnWidth))),
                _ => b.Segments.Min(g => Math.Abs(g.Item1 - outer.lineScope.line.Left)),
            };
        }

        /// <summary>
        /// A band at least twice as wide wins when it aligns better and overlaps vertically by at
        /// least 60% of the narrow band's height.
        /// </summary>
        internal bool WiderWins(PdfPrecisePlacement.LineBand wide, PdfPrecisePlacement.LineBand narrow) =>
            BandWidestFirst && BandInkWidth(wide) >= 2 * BandInkWidth(narrow) && AlignMiss(wide) < AlignMiss(narrow)
            && Math.Min(wide.InkBottom, narrow.InkBottom) - Math.Max(wide.InkTop, narrow.InkTop) >= 0.6 * (narrow.InkBottom - narrow.InkTop);

        /// <summary>
        /// Horizontal overlap of the band with the drawn span [Left, Left+drawnWidth], never
        /// negative.
        /// </summary>
        internal double OwnOverlap(PdfPrecisePlacement.LineBand b) =>
            Math.Max(0, Math.Min(b.InkRight, outer.lineScope.line.Left + drawnWidth) - Math.Max(b.InkLeft, outer.lineScope.line.Left));

        /// <summary>
        /// This band wins when it covers at least half of the shorter of the drawn span and its own
        /// width, while the other band's overlap stays below the BandInkBelowTop fraction of both
        /// the drawn span and the other band's own width.
        /// </summary>
        internal bool OwnSpanWins(PdfPrecisePlacement.LineBand mine, PdfPrecisePlacement.LineBand other) =>
            BandOwnSpanFirst && !objects && drawnWidth > 10
            && OwnOverlap(mine) >= 0.5 * Math.Min(drawnWidth, mine.InkRight - mine.InkLeft)
            && OwnOverlap(other) < BandInkBelowTop * drawnWidth
            && OwnOverlap(other) < BandInkBelowTop * (other.InkRight - other.InkLeft);

        /// <summary>
        /// A band counts only when its rows are not kept and its offset is within 2 of the line.
        /// </summary>
        internal bool FreeOnLine(PdfPrecisePlacement.LineBand b) => !b.RowsKept && Math.Abs(Offset(b)) <= 2;

        internal bool CoversDrawn(PdfPrecisePlacement.LineBand b) =>
            OwnOverlap(b) >= 0.5 * Math.Min(drawnWidth, b.InkRight - b.InkLeft);

        internal double Miss(PdfPrecisePlacement.LineBand b) => Math.Abs(Offset(b));

        internal bool NearAndSlim(PdfPrecisePlacement.LineBand b) =>
            Math.Abs(Offset(b)) <= 2 && b.InkBottom - b.InkTop <= 1.5 * outer.lineScope.line.Height;

        internal bool SharesDrawn(PdfPrecisePlacement.LineBand b) =>
            OwnOverlap(b) >= 0.5 * Math.Min(drawnWidth, b.InkRight - b.InkLeft);

        internal double MissInLine(PdfPrecisePlacement.LineBand b) => Math.Abs(Offset(b));

        /// <summary>
        /// The band must sit within 2 of the line and overlap its vertical extent; touching edges
        /// count.
        /// </summary>
        internal bool NearAndInLine(PdfPrecisePlacement.LineBand b) =>
            Math.Abs(Offset(b)) <= 2 && b.InkTop <= outer.lineScope.line.Top + outer.lineScope.line.Height
            && b.InkBottom >= outer.lineScope.line.Top;

        /// <summary>
        /// The required width is 10 or the BandInkBelowTop fraction of the drawn length, whichever
        /// is smaller.
        /// </summary>
        internal bool WideEnough(PdfPrecisePlacement.LineBand b) =>
            b.InkRight - b.InkLeft >= Math.Min(10, BandInkBelowTop * drawnWidth);

        internal double MissWide(PdfPrecisePlacement.LineBand b) => Math.Abs(Offset(b));

        /// <summary>
        /// The band on the line wins when it is at least 90% as wide as the other band and covers
        /// at least half the drawn length.
        /// </summary>
        internal bool FootSpanWins(PdfPrecisePlacement.LineBand on, PdfPrecisePlacement.LineBand off) =>
            BandFootSpan && on.InkRight - on.InkLeft >= 0.9 * (off.InkRight - off.InkLeft)
            && on.InkRight - on.InkLeft >= 0.5 * drawnWidth;

        /// <summary>
        /// Only when VectorBandFirst is set and the picked band is vector are non-vector bands
        /// refused.
        /// </summary>
        internal bool VectorMatches(PdfPrecisePlacement.LineBand b) => !VectorBandFirst || !picked.Vector || b.Vector;

        /// <summary>
        /// In cell clipping, matching bottoms within 0.8 are also accepted, even when the offsets
        /// differ.
        /// </summary>
        internal bool SameOffsetAsPicked(PdfPrecisePlacement.LineBand b) =>
            Math.Abs(Offset(b) - Offset(picked)) <= 0.5
            || BandCellClip && inCell && Math.Abs(b.InkBottom - picked.InkBottom) <= 0.8;

        /// <summary>
        /// The band must start more than 0.3 left of main and share at least 60% of the shorter
        /// band's height.
        /// </summary>
        internal bool LeftOfMain(PdfPrecisePlacement.LineBand b) =>
            b.InkLeft < main.InkLeft - 0.3
            && Math.Min(b.InkBottom, main.InkBottom) - Math.Max(b.InkTop, main.InkTop)
                >= 0.6 * Math.Min(b.InkBottom - b.InkTop, main.InkBottom - main.InkTop);

        /// <summary>
        /// The segment must end by main's left edge, with 0.3 slack, and must not start more than 2
        /// left of the line's box.
        /// </summary>
        internal bool SegmentLeftOfMain((double, double) s) =>
            s.Item2 <= main.InkLeft + 0.3 && s.Item1 >= outer.lineScope.line.BoxLeft - 2;

        internal bool PieceOverWithPaths((double, double, double, double) q) =>
            q.Item3 > withPaths.InkLeft + 0.3 && q.Item1 < withPaths.InkRight - 0.3;

        internal bool SegmentBeforeBand((double, double) s) =>
            s.Item1 >= outer.lineScope.line.Left - 2 && s.Item1 < band.InkLeft - 0.3;

        /// <summary>
        /// Only the first rectangle is tested. It must lie within the line's height (±0.5), start
        /// between Left-2 and the band's left edge, and end no more than 1.5 past that edge.
        /// </summary>
        internal bool PieceBeforeBand(((double, double, double, double), (double, double, double, double)?) x) =>
            x.Item1.Item2 >= outer.lineScope.line.Top - 0.5
            && x.Item1.Item4 <= outer.lineScope.line.Top + outer.lineScope.line.Height + 0.5
            && x.Item1.Item1 >= outer.lineScope.line.Left - 2
            && x.Item1.Item1 < band.InkLeft - 0.3
            && x.Item1.Item3 <= band.InkLeft + 1.5;
    }
}
