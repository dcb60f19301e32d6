/*
 * Checks where a picture from a graded outline landed on a rendered PDF page, and supplies the
 * geometry predicates the grader uses around pictures, bands and lines. FindImage builds an
 * ImageSearch and calls TryBox once for the shown box and, when the picture is cropped, once more
 * for the uncropped box. TryBox filters PictureMatch.ownImages through an ExpectedBox and scores
 * candidates by EdgeOffset; FindImage keeps the best result and may upgrade "pic" to "pic-ok"
 * under feature flags, recording a tag in picFired. The small scope classes hold the state their
 * predicate methods read when those methods are passed to LINQ queries. Boxes are four-tuples read
 * as left, top, right, bottom.
 */
using System.Linq;

namespace ValsaNix.Services;

public static partial class OutlineGrader
{

    private sealed partial class LineBandScope
    {
        /// <summary>
        /// True for another, non-vertical line that looks like a rule: it has an inline advance or
        /// a leading object, or its cleaned text holds at least three of the listed line
        /// characters. Its vertical overlap with the word's line must also exceed 20% of the
        /// shorter height, and band.InkLeft must fall within the line's horizontal span grown by 2.
        /// For example, heights 10 and 12 need more than 2 units of overlap.
        /// </summary>
        internal bool IsRuleLineAtBand(System.ValueTuple<OutlineLine, string> o) { if ((object)o.Item1 != (object)this.word.lineScope.line && !o.Item1.Vertical) { if (o.Item1.InlineAdvance > 0 || o.Item1.LeadingObjectWidth > 0 || OutlineGrader.Clean(o.Item1.Text).Count(ch => "─━―—_＿".Contains(ch)) >= 3) { if ((System.Math.Min(o.Item1.Top + o.Item1.Height, this.word.lineScope.line.Top + this.word.lineScope.line.Height) - System.Math.Max(o.Item1.Top, this.word.lineScope.line.Top)) > (0.2 * System.Math.Min(o.Item1.Height, this.word.lineScope.line.Height)) && this.band.InkLeft >= (o.Item1.Left - 2)) { return this.band.InkLeft <= (o.Item1.Left + o.Item1.Width + 2); } } } return false; }
        /// <summary>
        /// Keeps only segments whose midpoint passes MiddleInBox and appends b.InkTop to each one.
        /// The filter delegate is created once and kept in middleInBoxCache, so later calls reuse
        /// it.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.ValueTuple<double, double, double>> SegmentsWithTop(PdfPrecisePlacement.LineBand b) { var scope = new OutlineGrader.BandTopScope { b = b }; return scope.b.Segments.Where(this.middleInBoxCache ??= new System.Func<System.ValueTuple<double, double>, bool>(this.MiddleInBox)).Select(scope.WithBandTop); }
        /// <summary>
        /// Tests the segment midpoint against the box shrunk by 2 on each side. For example,
        /// segment (10, 20) has midpoint 15, which passes for boxFrom 12 and boxTo 30 because 15
        /// lies between 14 and 28.
        /// </summary>
        internal bool MiddleInBox(System.ValueTuple<double, double> s) { return (s.Item1 + s.Item2) / 2 >= this.boxFrom + 2 && (s.Item1 + s.Item2) / 2 <= this.boxTo - 2; }
    }

    private sealed class SideMarkScope
    {
        public double bt;
        public double bb;
        public double bh;
        public OutlineGrader.LineBandScope outer;
        /// <summary>
        /// A mark must sit vertically between bt and bb and be at least 20% of bh tall. It must be
        /// at most 40 wide and lie within boxFrom..boxTo. It must also end at or before the ink's
        /// left edge or start at or after its right edge, each with 0.3 slack. With
        /// PathOverHeadMark on, a vector band with at least two segments also accepts a mark that
        /// starts left of the ink, provided the first segment is at most 3 long and the mark ends
        /// by that segment's end.
        /// </summary>
        internal bool IsSideMark(System.ValueTuple<double, double, double, double> q) { return q.Item2 >= this.bt && q.Item4 <= this.bb && (q.Item4 - q.Item2) >= (0.2 * this.bh) && (q.Item3 - q.Item1) <= 40 && q.Item1 >= this.outer.boxFrom && q.Item3 <= this.outer.boxTo && (q.Item3 <= (this.outer.withPaths.InkLeft + 0.3) || q.Item1 >= (this.outer.withPaths.InkRight - 0.3) || (OutlineGrader.PathOverHeadMark && this.outer.withPaths.Vector && this.outer.withPaths.Segments.Count >= 2 && q.Item1 < (this.outer.withPaths.InkLeft - 0.3) && (this.outer.withPaths.Segments[0].Item2 - this.outer.withPaths.Segments[0].Item1) <= 3 && q.Item3 <= (this.outer.withPaths.Segments[0].Item2 + 0.3))); }
    }

    private sealed class BandAboveScope
    {
        public double h;
        public OutlineGrader.LineBandScope outer;
        /// <summary>
        /// Accepts a band other than the outer one. Its ink bottom must sit at least 0.2h above the
        /// outer band's, stay below the line's top, and its ink top may rise at most 0.5h above
        /// that top, with an ink height under 0.8h. For example, with h = 10, outer InkBottom 100
        /// and line Top 90, the bottom must lie in (90, 98], the top at 85 or lower, and the height
        /// under 8.
        /// </summary>
        internal bool IsShorterBandAbove(PdfPrecisePlacement.LineBand b) { return (object)b != (object)this.outer.band && b.InkBottom <= (this.outer.band.InkBottom - 0.2 * this.h) && b.InkBottom > this.outer.word.lineScope.line.Top && b.InkTop >= this.outer.word.lineScope.line.Top - 0.5 * this.h && (b.InkBottom - b.InkTop) < 0.8 * this.h; }
    }

    private sealed class InkPairing
    {
        public System.Collections.Generic.List<System.ValueTuple<double, double, double, double>?> inks;
        /// <summary>
        /// Pairs a segment with the ink entry at the same index n. When inks is null the pair
        /// carries null. Otherwise n must be a valid index into inks.
        /// </summary>
        internal System.ValueTuple<System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>?> PairWithInk(System.ValueTuple<double, double, double, double> s, int n) { return new System.ValueTuple<System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>?>(s, this.inks?[n]); }
    }

    private sealed class BandTopScope
    {
        public PdfPrecisePlacement.LineBand b;
        /// <summary>
        /// Appends the captured band's InkTop as the third item, so every segment from one band
        /// carries the same top.
        /// </summary>
        internal System.ValueTuple<double, double, double> WithBandTop(System.ValueTuple<double, double> s) { return new System.ValueTuple<double, double, double>(s.Item1, s.Item2, this.b.InkTop); }
    }

    private sealed class PagePictures
    {
        public PageOutline page;
        public OutlineGrader.GradedPage gradedPage;
        /// <summary>
        /// Created lazily by TryBox the first time a page-clipped search needs it, then reused for
        /// every later picture that shares this PagePictures.
        /// </summary>
        public System.Func<System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>? clampToPage;
    }

    private sealed class PageImages
    {
        public System.Collections.Generic.List<PdfPrecisePlacement.LineBand> pageBandBoxes;
        public System.Collections.Generic.HashSet<System.ValueTuple<double, double, double, double>> bandImages;
        public System.Collections.Generic.List<System.ValueTuple<double, double, double, double>> onPage;
        public OutlineGrader.PagePictures pictures;
        public System.Func<System.ValueTuple<double, double, double, double>, bool>? imageTestCache;
        /// <summary>
        /// An image lies in a band when it sits inside any band box on the page, allowing 0.3 slack
        /// on every side.
        /// </summary>
        internal bool LiesInBand(System.ValueTuple<double, double, double, double> i) { return this.pageBandBoxes.Any(b => i.Item1 >= (b.Left - 0.3) && i.Item3 <= (b.Right + 0.3) && i.Item2 >= (b.Top - 0.3) && i.Item4 <= (b.Bottom + 0.3)); }
        internal bool IsNotBandImage(System.ValueTuple<double, double, double, double> i) { return !this.bandImages.Contains(i); }
        /// <summary>
        /// True unless some other on-page image sits inside this one (0.3 slack horizontally, 0.05
        /// vertically) and is more than 0.3 shorter. The check uses tuple value equality, so an
        /// exact duplicate of the image is skipped as well.
        /// </summary>
        internal bool IsShortestInStack(System.ValueTuple<double, double, double, double> i) { return !this.onPage.Any(o => o != i && o.Item1 >= (i.Item1 - 0.3) && o.Item3 <= (i.Item3 + 0.3) && o.Item2 >= (i.Item2 - 0.05) && o.Item4 <= (i.Item4 + 0.05) && (o.Item4 - o.Item2) < (i.Item4 - i.Item2 - 0.3)); }
    }

    private sealed class GradedPicture
    {
        public string where;
        public OutlinePicture picture;
        public OutlineGrader.PageImages images;
        /// <summary>
        /// Builds the verdict from the picture's page, location, kind and geometry. Only the
        /// verdict text, the two offsets and the other string come from the caller.
        /// </summary>
        internal GradeVerdict Verdict(string verdict, double dy, double dx, string other) { return new GradeVerdict(verdict, this.images.pictures.page.Page, this.where, dy, dx, this.picture.Kind, other, this.picture.Left, this.picture.Top, this.picture.Width, this.picture.Height); }
    }

    private sealed class PictureMatch
    {
        public System.Collections.Generic.List<System.ValueTuple<double, double, double, double>> ownImages;
        /// <summary>
        /// Collects the tags EDGE, AROUNDCUT and ROT as FindImage accepts a picture through one of
        /// its relaxed rules.
        /// </summary>
        public System.Collections.Generic.List<string> picFired;
        public System.ValueTuple<double, double, double, double> mineBox;
        public System.ValueTuple<double, double, double, double> pdfBox;
        /// <summary>
        /// Read by InkAt through the index carried with each page image.
        /// </summary>
        public System.Collections.Generic.List<System.ValueTuple<double, double, double, double>?> pageInk;
        public OutlineGrader.GradedPicture pic;
        /// <summary>
        /// Returns the verdict text, the offset, the matched image box and the searched box, or
        /// null when neither search finds a candidate.
        /// </summary>
        internal System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>? FindImage(double left, double top, double width, double height, System.ValueTuple<double, double, double, double> crop, bool clipped, bool group)
        {
            var scope = new OutlineGrader.ImageSearch { match = this, clipped = clipped, group = group, crop = crop };
            // The scale is the placed size divided by the crop's fractional span. For example,
            // width 50 with crop (0.5, 0, 1, 1) gives sx = 100.
            double sx = width / (scope.crop.Item3 - scope.crop.Item1);
            double sy = height / (scope.crop.Item4 - scope.crop.Item2);
            var full = new System.ValueTuple<double, double, double, double>(left, top, left + width, top + height);
            // Expected is where the whole uncropped image would lie. Continuing the example, left
            // 100 gives an expected left of 100 - 100 * 0.5 = 50 and an expected right of 150.
            var expected = new System.ValueTuple<double, double, double, double>(left - sx * scope.crop.Item1, top - sy * scope.crop.Item2, left - sx * scope.crop.Item1 + sx, top - sy * scope.crop.Item2 + sy);
            // The second search runs only when the crop differs from (0, 0, 1, 1). Null results
            // are dropped and the rest are sorted by offset, so fired[0] is the closest. OrderBy
            // is stable, so on a tie the shown-box result stays first.
            var fired = new System.Collections.Generic.List<System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>?> { scope.TryBox(full), (scope.crop.Item1 != 0 || scope.crop.Item2 != 0 || scope.crop.Item3 != 1 || scope.crop.Item4 != 1) ? scope.TryBox(expected) : (System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>?)null }.Where(j => j.HasValue).Select(j => j!.Value).OrderBy(j => j.Item2).ToList();
            if (fired.Count == 0) { return null; }
            // A cropped picture that still misses is accepted when the largest NearestEdgeDistance over the
            // four edges is at most 2. The uncropped box here is clipped to the page first. The
            // reported expected box becomes the shown box.
            if (OutlineGrader.PictureEdgesShownOrWhole && fired[0].Item1 == "pic" && (scope.crop.Item1 != 0 || scope.crop.Item2 != 0 || scope.crop.Item3 != 1 || scope.crop.Item4 != 1))
            {
                var placed = fired[0].Item3;
                var clip = new System.ValueTuple<double, double, double, double>(System.Math.Max(expected.Item1, 0), System.Math.Max(expected.Item2, 0), System.Math.Min(expected.Item3, this.pic.images.pictures.page.Width), System.Math.Min(expected.Item4, this.pic.images.pictures.page.Height));
                double off = System.Linq.Enumerable.Max(new double[] { OutlineGrader.NearestEdgeDistance(placed.Item1, full.Item1, clip.Item1), OutlineGrader.NearestEdgeDistance(placed.Item2, full.Item2, clip.Item2), OutlineGrader.NearestEdgeDistance(placed.Item3, full.Item3, clip.Item3), OutlineGrader.NearestEdgeDistance(placed.Item4, full.Item4, clip.Item4) });
                if (off <= 2)
                {
                    fired[0] = fired[0] with { Item1 = "pic-ok", Item2 = off, Item4 = full };
                    this.picFired.Add("EDGE");
                }
            }
            // This rule is for a clipped picture with no crop that is still "pic". It accepts an
            // image that covers the clip box to within 2 on each side.
            if (scope.clipped && scope.crop.Item1 == 0 && scope.crop.Item2 == 0 && scope.crop.Item3 == 1 && scope.crop.Item4 == 1 && fired[0].Item1 == "pic")
            {
                var placed = fired[0].Item3;
                // With PictureAroundCutAtPaper on, the clip box is the shown box cut to the page.
                // For example, full (-10, 50, 200, 300) on a page 150 wide becomes (0, 50, 150,
                // 300).
                var clip = OutlineGrader.PictureAroundCutAtPaper ? new System.ValueTuple<double, double, double, double>(System.Math.Max(full.Item1, 0), System.Math.Max(full.Item2, 0), System.Math.Min(full.Item3, this.pic.images.pictures.page.Width), System.Math.Min(full.Item4, this.pic.images.pictures.page.Height)) : full;
                if (placed.Item1 <= (clip.Item1 + 2) && placed.Item2 <= (clip.Item2 + 2) && placed.Item3 >= (clip.Item3 - 2) && placed.Item4 >= (clip.Item4 - 2))
                {
                    fired[0] = fired[0] with { Item1 = "pic-ok" };
                    // AROUNDCUT is recorded only when cutting at the page edge actually changed
                    // the box.
                    if (OutlineGrader.PictureAroundCutAtPaper && clip != full) { this.picFired.Add("AROUNDCUT"); }
                }
            }
            if (OutlineGrader.PictureTurnedBox && fired[0].Item1 == "pic" && this.pic.picture.Angle % 90 != 0)
            {
                // Folds any angle into [0, 90), including negative ones. For example, -30 gives
                // -30 % 90 = -30, then 60.
                double d = (this.pic.picture.Angle % 90 + 90) % 90;
                // Uses the smaller of the angle and its complement, so 60 and 30 degrees give the
                // same slack.
                double phi = System.Math.Min(d, 90 - d) * System.Math.PI / 180;
                double w = full.Item3 - full.Item1;
                double h = full.Item4 - full.Item2;
                // Slack allowed per side for the rotated image's bounding box. For example, w =
                // 100, h = 50 and a 30-degree angle give mw = 25 + 13.4 + 1 = 39.4 and mh = 50 +
                // 6.7 + 1 = 57.7.
                double mw = h * System.Math.Sin(phi) + w * (1 - System.Math.Cos(phi)) + 1;
                double mh = w * System.Math.Sin(phi) + h * (1 - System.Math.Cos(phi)) + 1;
                var placedB = fired[0].Item3;
                // Each edge of the found box may lie up to 2 inside the shown box, and outside it
                // by at most mw horizontally or mh vertically.
                if ((full.Item1 - placedB.Item1) >= -2 && (full.Item1 - placedB.Item1) <= mw && (placedB.Item3 - full.Item3) >= -2 && (placedB.Item3 - full.Item3) <= mw && (full.Item2 - placedB.Item2) >= -2 && (full.Item2 - placedB.Item2) <= mh && (placedB.Item4 - full.Item4) >= -2 && (placedB.Item4 - full.Item4) <= mh)
                {
                    fired[0] = fired[0] with { Item1 = "pic-ok" };
                    this.picFired.Add("ROT");
                }
            }
            return fired[0];
        }
        /// <summary>
        /// Forwards the group image's geometry, crop and clip flag, with group passed as false, so
        /// the search runs as a single-image search.
        /// </summary>
        internal System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>? FindGroupImage(OutlineGroupImage i) { return this.FindImage(i.Left, i.Top, i.Width, i.Height, i.Crop, i.Clipped, false); }
        /// <summary>
        /// Accepts blocks whose location has the given prefix and that have positive size. The
        /// block must not be this picture's location or a parent of it, and must not cover mineBox
        /// to within 2. It must overlap mineBox by more than 1 on each axis and lie inside pdfBox
        /// grown by 2.
        /// </summary>
        internal bool IsOtherTableBlock(OutlineBlock b) { return b.Location.StartsWith("표", System.StringComparison.Ordinal) && b.Width > 0 && b.Height > 0 && this.pic.where != b.Location && !this.pic.where.StartsWith(b.Location + " ", System.StringComparison.Ordinal) && !(b.Left <= (this.mineBox.Item1 + 2) && b.Top <= (this.mineBox.Item2 + 2) && (b.Left + b.Width) >= (this.mineBox.Item3 - 2) && (b.Top + b.Height) >= (this.mineBox.Item4 - 2)) && (System.Math.Min(b.Left + b.Width, this.mineBox.Item3) - System.Math.Max(b.Left, this.mineBox.Item1)) > 1 && (System.Math.Min(b.Top + b.Height, this.mineBox.Item4) - System.Math.Max(b.Top, this.mineBox.Item2)) > 1 && b.Left >= (this.pdfBox.Item1 - 2) && b.Top >= (this.pdfBox.Item2 - 2) && (b.Left + b.Width) <= (this.pdfBox.Item3 + 2) && (b.Top + b.Height) <= (this.pdfBox.Item4 + 2); }
        /// <summary>
        /// The image must match pdfBox's left and right edges to within 0.3, stay inside its height
        /// with 0.1 slack, and be at least 8 tall. It must also have no shorter on-page image
        /// nested inside it, using the same test as IsShortestInStack.
        /// </summary>
        internal bool SpansPdfWidth(System.ValueTuple<double, double, double, double> i) { return System.Math.Abs(i.Item1 - this.pdfBox.Item1) < 0.3 && System.Math.Abs(i.Item3 - this.pdfBox.Item3) < 0.3 && i.Item2 >= (this.pdfBox.Item2 - 0.1) && i.Item4 <= (this.pdfBox.Item4 + 0.1) && (i.Item4 - i.Item2) >= 8 && !this.pic.images.onPage.Any(o => o != i && o.Item1 >= (i.Item1 - 0.3) && o.Item3 <= (i.Item3 + 0.3) && o.Item2 >= (i.Item2 - 0.05) && o.Item4 <= (i.Item4 + 0.05) && (o.Item4 - o.Item2) < (i.Item4 - i.Item2 - 0.3)); }
        internal bool MatchesMineSides(System.ValueTuple<double, double, double, double> i) { return System.Math.Abs(i.Item1 - this.mineBox.Item1) < 0.5 && System.Math.Abs(i.Item3 - this.mineBox.Item3) < 0.5; }
        internal bool WithinMineHeight(System.ValueTuple<double, double, double, double> i) { return i.Item2 >= (this.mineBox.Item2 - 0.3) && i.Item4 <= (this.mineBox.Item4 + 0.3); }
        internal bool PictureMatchesMineSides(OutlinePicture q) { return System.Math.Abs(q.Left - this.mineBox.Item1) < 0.5 && System.Math.Abs(q.Left + q.Width - this.mineBox.Item3) < 0.5; }
        internal bool MatchesMineTopBottom(System.ValueTuple<double, double> q) { return System.Math.Abs(q.Item1 - this.mineBox.Item2) < 0.5 && System.Math.Abs(q.Item2 - this.mineBox.Item4) < 0.5; }
        /// <summary>
        /// Same 2-unit grown-box test as WithinMineGrown and LiesInMineGrown. The three are reached
        /// through different wrappers.
        /// </summary>
        internal bool InsideMineGrown(double l, double t, double r, double b) { return l >= (this.mineBox.Item1 - 2) && t >= (this.mineBox.Item2 - 2) && r <= (this.mineBox.Item3 + 2) && b <= (this.mineBox.Item4 + 2); }
        internal bool ImageInsideMineGrown(System.ValueTuple<double, double, double, double> i) { return this.InsideMineGrown(i.Item1, i.Item2, i.Item3, i.Item4); }
        internal bool PieceInsideMineGrown(System.ValueTuple<double, double, double, double> q) { return this.InsideMineGrown(q.Item1, q.Item2, q.Item3, q.Item4); }
        internal bool WithinMineGrown(double l, double t, double r, double b) { return l >= (this.mineBox.Item1 - 2) && t >= (this.mineBox.Item2 - 2) && r <= (this.mineBox.Item3 + 2) && b <= (this.mineBox.Item4 + 2); }
        internal bool ImageWithinMineGrown(System.ValueTuple<double, double, double, double> i) { return this.WithinMineGrown(i.Item1, i.Item2, i.Item3, i.Item4); }
        internal bool PieceWithinMineGrown(System.ValueTuple<double, double, double, double> q) { return this.WithinMineGrown(q.Item1, q.Item2, q.Item3, q.Item4); }
        /// <summary>
        /// The horizontal edges must match pdfBox, while the vertical extent is bounded by mineBox
        /// grown by 2, not by pdfBox.
        /// </summary>
        internal bool SpansPdfWidthNearMine(System.ValueTuple<double, double, double, double> i) { return System.Math.Abs(i.Item1 - this.pdfBox.Item1) < 0.3 && System.Math.Abs(i.Item3 - this.pdfBox.Item3) < 0.3 && i.Item2 >= (this.mineBox.Item2 - 2) && i.Item4 <= (this.mineBox.Item4 + 2); }
        internal bool LiesInMineGrown(System.ValueTuple<double, double, double, double> q) { return q.Item1 >= (this.mineBox.Item1 - 2) && q.Item2 >= (this.mineBox.Item2 - 2) && q.Item3 <= (this.mineBox.Item3 + 2) && q.Item4 <= (this.mineBox.Item4 + 2); }
        /// <summary>
        /// Compares by reference, so only the picture object being graded is excluded, even when
        /// another picture has identical geometry.
        /// </summary>
        internal bool OtherPictureCoversPdf(OutlinePicture q) { return (object)q != (object)this.pic.picture && q.Left <= (this.pdfBox.Item1 + 2) && q.Top <= (this.pdfBox.Item2 + 2) && (q.Left + q.Width) >= (this.pdfBox.Item3 - 2) && (q.Top + q.Height) >= (this.pdfBox.Item4 - 2); }
        /// <summary>
        /// The index item is ignored here. It only matters to InkAt, which reads pageInk at that
        /// index.
        /// </summary>
        internal bool IndexedInPdfBox(System.ValueTuple<System.ValueTuple<double, double, double, double>, int> x) { return x.Item1.Item1 >= (this.pdfBox.Item1 - 0.1) && x.Item1.Item3 <= (this.pdfBox.Item3 + 0.1) && x.Item1.Item2 >= (this.pdfBox.Item2 - 0.1) && x.Item1.Item4 <= (this.pdfBox.Item4 + 0.1); }
        internal System.ValueTuple<double, double, double, double>? InkAt(System.ValueTuple<System.ValueTuple<double, double, double, double>, int> x) { return this.pageInk[x.Item2]; }
        internal bool LiesInMineTight(System.ValueTuple<double, double, double, double> i) { return i.Item1 >= (this.mineBox.Item1 - 0.3) && i.Item2 >= (this.mineBox.Item2 - 0.3) && i.Item3 <= (this.mineBox.Item3 + 0.3) && i.Item4 <= (this.mineBox.Item4 + 0.3); }
        internal bool PictureInPdfBox(OutlinePicture q) { return q.Left >= (this.pdfBox.Item1 - 2) && q.Top >= (this.pdfBox.Item2 - 2) && (q.Left + q.Width) <= (this.pdfBox.Item3 + 2) && (q.Top + q.Height) <= (this.pdfBox.Item4 + 2); }
    }

    private sealed class ImageSearch
    {
        public bool clipped;
        public bool group;
        public System.ValueTuple<double, double, double, double> crop;
        public OutlineGrader.PictureMatch match;
        /// <summary>
        /// Returns null when no candidate image qualifies. Otherwise it returns the verdict, the
        /// offset, the chosen box and the box actually searched.
        /// </summary>
        internal System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>? TryBox(System.ValueTuple<double, double, double, double> mine)
        {
            var box = new OutlineGrader.ExpectedBox { search = this, l = mine.Item1, t = mine.Item2, r = mine.Item3, b = mine.Item4 };
            bool pageClipped = false;
            // Clipping happens only when the box extends past the page. Reassigning mine makes the
            // returned searched box the clipped one.
            if (OutlineGrader.PictureClippedAtPaper && (box.l < 0 || box.t < 0 || box.r > this.match.pic.images.pictures.page.Width || box.b > this.match.pic.images.pictures.page.Height))
            {
                box.l = System.Math.Max(box.l, 0);
                box.t = System.Math.Max(box.t, 0);
                box.r = System.Math.Min(box.r, this.match.pic.images.pictures.page.Width);
                box.b = System.Math.Min(box.b, this.match.pic.images.pictures.page.Height);
                mine = new System.ValueTuple<double, double, double, double>(box.l, box.t, box.r, box.b);
                pageClipped = true;
            }
            // The floor keeps the area positive, so a zero-width or zero-height box gets 1e-06
            // instead of 0.
            box.area = System.Math.Max(1e-06, (box.r - box.l) * (box.b - box.t));
            // Group and single searches use different candidate filters on ownImages. The Select
            // rebuilds each image as a plain four-tuple before the list is made.
            var cand = (this.group ? this.match.ownImages.Where(box.InGrownBox).Where(box.HasVisibleSize) : this.match.ownImages.Where(box.OverlapsHalf)).Select(i => new System.ValueTuple<double, double, double, double>(i.Item1, i.Item2, i.Item3, i.Item4)).ToList();
            if (cand.Count == 0) { return null; }
            System.Collections.Generic.List<System.ValueTuple<double, double, double, double>> pool;
            // Narrowing to InsideClipBox matches happens only if at least one exists; otherwise every
            // candidate stays.
            if (this.clipped && this.crop.Item1 == 0 && this.crop.Item2 == 0 && this.crop.Item3 == 1 && this.crop.Item4 == 1 && cand.Any(box.InsideClipBox))
            {
                pool = cand.Where(box.InsideClipBox).ToList();
            }
            else
            {
                pool = cand;
            }
            if (pageClipped && OutlineGrader.PictureImageClippedAtPaper)
            {
                // Built on the first page-clipped search and stored on PagePictures. Every later
                // search for the same page reuses the same delegate.
                var clamp = this.match.pic.images.pictures.clampToPage ??= new System.Func<System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>(i => new System.ValueTuple<double, double, double, double>(System.Math.Max(i.Item1, 0), System.Math.Max(i.Item2, 0), System.Math.Min(i.Item3, this.match.pic.images.pictures.page.Width), System.Math.Min(i.Item4, this.match.pic.images.pictures.page.Height)));
                pool = pool.Select(clamp).ToList();
            }
            // A group is matched against the union of all candidates. That union is taken from
            // cand, so neither the narrowing nor the page clamp applies to it. A single image
            // takes the candidate in the pool with the smallest EdgeOffset value.
            var best = this.group ? new System.ValueTuple<double, double, double, double>(cand.Min(i => i.Item1), cand.Min(i => i.Item2), cand.Max(i => i.Item3), cand.Max(i => i.Item4)) : pool.MinBy(i => box.EdgeOffset(i));
            // For a group this scores the union box. For a single image it recomputes the offset
            // of the winner.
            double off = box.EdgeOffset(best);
            // An offset of at most 2 is "pic-ok". A larger offset is "pic", which FindImage may
            // still relax.
            return new System.ValueTuple<string, double, System.ValueTuple<double, double, double, double>, System.ValueTuple<double, double, double, double>>(off <= 2 ? "pic-ok" : "pic", off, best, mine);
        }
    }

    private sealed partial class ExpectedBox
    {
        /// <summary>
        /// Set by TryBox from the searched box's four items, and clamped to the page there when
        /// PictureClippedAtPaper applies.
        /// </summary>
        public double l;
        public double t;
        public double r;
        public double b;
        /// <summary>
        /// Derived in TryBox from the possibly clamped box, with a floor of 1e-06.
        /// </summary>
        public double area;
        public OutlineGrader.ImageSearch search;
    }
}
