/*
 * Holds process-wide on/off switches and reads a PDF page's vector drawing into straight segments,
 * filled rectangles and tiny dots. Each switch's default is fixed when the type is first
 * initialised: every one starts true, except that those tied to a --no- command-line argument
 * start false when that argument is present. Segments walks the page's operators once, in order.
 * It tracks the transformation matrix and line width through q/Q, builds the current path in page
 * coordinates, and empties it into its results at each paint or end-path operator. Run is a record
 * of a Y value, a text and two arrays, with one flag per character of the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docnet.Core;
using Docnet.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.General;
using UglyToad.PdfPig.Graphics.Operations.InlineImages;
using UglyToad.PdfPig.Graphics.Operations.PathConstruction;
using UglyToad.PdfPig.Graphics.Operations.PathPainting;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Graphics.Operations.TextObjects;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
    /// <summary>
    /// Switches without a command-line test start true and change only through their setters.
    /// </summary>
    public static bool StackedPagesAtLeft { get; set; } = true;
    public static bool OddLastSheetAtCorner { get; set; } = true;
    public static bool FourUpSheets { get; set; } = true;
    public static bool FourUpLastTurned { get; set; } = true;
    public static bool FitAtTop { get; set; } = true;
    public static bool LetterCopiesBySize { get; set; } = true;
    public static bool OverlapsApart { get; set; } = true;
    public static bool BandLines { get; set; } = true;
    public static bool ImageTilesMerged { get; set; } = true;
    public static bool TilesKeepImages { get; set; } = true;
    public static bool ImageStripsJoined { get; set; } = true;
    /// <summary>
    /// The argument list is checked once, at type initialisation; starting with
    /// --no-image-strip-gaps makes this false, and a later set still overrides it.
    /// </summary>
    public static bool ImageStripGaps { get; set; } = Environment.GetCommandLineArgs().Contains("--no-image-strip-gaps") != true;
    public static bool BandGreyInk { get; set; } = true;
    public static bool BandFewStrips { get; set; } = true;
    public static bool BandSmallStrips { get; set; } = true;
    public static bool BandSmallLineStrips { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-small-line-strips") != true;
    public static bool BandStackedStrips { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-stacked-strips") != true;
    public static bool BandSplitAtStrips { get; set; } = true;
    public static bool MsPrintWithoutBands { get; set; } = true;
    public static bool BandInkInStrips { get; set; } = true;
    public static bool BandRowRulesApart { get; set; } = true;
    public static bool BandShadedGroundColumns { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-shaded-ground-columns") != true;
    public static bool VectorStrokedLetters { get; set; } = Environment.GetCommandLineArgs().Contains("--no-vector-stroked-letters") != true;
    public static bool BandColouredGround { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-coloured-ground") != true;
    public static bool BandColouredGroundLightEdge { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-coloured-ground-light-edge") != true;
    public static bool BandRowRulesToEnds { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-row-rules-to-ends") != true;
    public static bool VectorRowGapHeights { get; set; } = Environment.GetCommandLineArgs().Contains("--no-vector-row-gap-heights") != true;
    public static bool VectorHeadMarksFar { get; set; } = Environment.GetCommandLineArgs().Contains("--no-vector-head-marks-far") != true;
    public static bool VectorGlyphBands { get; set; } = Environment.GetCommandLineArgs().Contains("--no-vector-glyph-bands") != true;
    public static bool BlankTailPagesRead { get; set; } = Environment.GetCommandLineArgs().Contains("--no-blank-tail-pages-read") != true;
    public static bool TwoUpByCount { get; set; } = true;
    public static bool TwoUpWholePercent { get; set; } = true;
    public static bool BandFeetClustered { get; set; } = true;
    public static bool BandBarsInk { get; set; } = true;
    public static bool BandStackedRunApart { get; set; } = Environment.GetCommandLineArgs().Contains("--no-band-stacked-run-apart") != true;
    public static bool ClipImages { get; set; } = true;
    public static bool MetafileInk { get; set; } = Environment.GetCommandLineArgs().Contains("--no-metafile-ink") != true;
    public static bool TwoUpImages { get; set; } = true;
    public static bool RulesDots { get; set; } = true;
    public static bool RulesSheetFit { get; set; } = true;

    // Collects the page's stroked line segments, each with its drawn width,
    // and its filled axis-aligned rectangles (zero width, with Fill set) in
    // page coordinates from its vector operators. When dots is given, every
    // painted shape smaller than 0.3 mm both ways is recorded there by its centre.
    private static List<(ValueTuple<double, double> A, ValueTuple<double, double> B, double Width, ValueTuple<double, double, double, double>? Fill)> Segments(Page sheet, List<(double X, double Y)>? dots = null)
    {
        // Fill holds (left, top, right, bottom) for filled rectangles and is null for stroked
        // segments.
        var res = new List<(ValueTuple<double, double> A, ValueTuple<double, double> B, double Width, ValueTuple<double, double, double, double>? Fill)>();
        var ctm = new double[] { 1, 0, 0, 1, 0, 0 };     // current transformation matrix (page coordinates)
        // Line width starts at 1 and is saved and restored along with the matrix.
        double lineW = 1;
        var saved = new Stack<(double[] Ctm, double Width)>();        // q..Q save/restore stack
        // Segments of the current, unpainted path, already in page coordinates.
        var path = new List<((double X, double Y) A, (double X, double Y) B)>();
        // Once curved is set, the path can no longer count as a filled rectangle; curve keeps move
        // points and Bezier points, which are used only for the dot bounds.
        bool curved = false; var curve = new List<(double X, double Y)>();
        (double X, double Y)? start = null, current = null;
        // Any exception while reading the operators returns an empty list rather than a partial
        // one.
        try
        {
        foreach (var op in sheet.Operations)
        {
            switch (op)
            {
                case Push:
                    saved.Push(((double[])ctm.Clone(), lineW));
                    break;
                case Pop:
                    // An unmatched Q is ignored and keeps the current state.
                    if (saved.Count > 0) { var prev = saved.Pop(); ctm = prev.Ctm; lineW = prev.Width; }
                    break;
                case ModifyCurrentTransformationMatrix cm:
                    var m = cm.Value.Select(v => (double)v).ToArray();
                    // Example: translating by (10, 20) under a scale of 2 ([2,0,0,2,0,0]) gives
                    // [2,0,0,2,20,40], since 10*2 = 20 and 20*2 = 40.
                    ctm = new double[] { // new matrix = m * ctm (PDF row-vector convention)
                        m[0]*ctm[0] + m[1]*ctm[2], m[0]*ctm[1] + m[1]*ctm[3],
                        m[2]*ctm[0] + m[3]*ctm[2], m[2]*ctm[1] + m[3]*ctm[3],
                        m[4]*ctm[0] + m[5]*ctm[2] + ctm[4], m[4]*ctm[1] + m[5]*ctm[3] + ctm[5]
                    };
                    break;
                case SetLineWidth w:
                    // Kept in user units; the matrix is applied at paint time through LineScale,
                    // so the matrix in force when the path is painted decides the drawn width.
                    lineW = (double)w.Width; break;
                case AppendRectangle rectOp:
                    double x0 = (double)rectOp.LowerLeftX, y0 = (double)rectOp.LowerLeftY;
                    double x1 = x0 + (double)rectOp.Width, y1 = y0 + (double)rectOp.Height;
                    var corners = new[] { Transform(x0, y0), Transform(x1, y0), Transform(x1, y1), Transform(x0, y1) };
                    // The four edges form a closed loop, so a later h adds nothing, because
                    // current equals start.
                    for (int i = 0; i < 4; i++) path.Add((corners[i], corners[(i + 1) % 4]));
                    current = start = corners[0]; break;
                case BeginNewSubpath sp:
                    current = start = Transform((double)sp.X, (double)sp.Y);
                    // The move point joins curve so that a dot's bounds include where the shape
                    // starts.
                    curve.Add(current.Value); break;
                case AppendDualControlPointBezierCurve cb:
                    // Only the end point and the first control point are kept for dot bounds; the
                    // second control point is not recorded.
                    curved = true; current = null; curve.Add(Transform((double)cb.X3, (double)cb.Y3)); curve.Add(Transform((double)cb.X1, (double)cb.Y1)); break;
                case AppendStraightLineSegment ln:
                    var t = Transform((double)ln.X, (double)ln.Y);
                    if (current.HasValue) path.Add((current.Value, t)); current = t; break;
                default:
                    switch (op.Operator)
                    {
                        // Closes the subpath with an edge back to its start, unless the pen is
                        // already there.
                        case "h":
                            if (start.HasValue && current.HasValue &&
                                (current.Value.X != start.Value.X || current.Value.Y != start.Value.Y))
                                path.Add((current.Value, start.Value));
                            current = start; break;
                        // Curve operators that reach here by name only mark the path as curved and
                        // add no points.
                        case "c":
                        case "v":
                        case "y":
                            curved = true; current = null; break;
                        case "b*":
                        case "B*":
                        case "B":
                        case "S":
                        case "b":
                        case "s":
                            // Dots are measured before the path is cleared below.
                            RecordDot();
                            string stroked = op.Operator;
                            // "s", "b" and "b*" close the path before painting it.
                            if ((stroked == "s" || stroked == "b" || stroked == "b*") && current.HasValue && start.HasValue
                                && (current.Value.X != start.Value.X || current.Value.Y != start.Value.Y))
                                path.Add((current.Value, start.Value));
                            // Example: a width of 0.5 under a matrix scaling by 2 gives a drawn
                            // width of 1.
                            double sw = lineW * LineScale();
                            // Every edge of the painted path, rectangle edges included, gets the
                            // same width and no fill.
                            foreach (var s in path) res.Add((s.A, s.B, sw, null));
                            path.Clear(); curved = false; start = null; current = null; curve.Clear(); break;
                        case "f*":
                        case "F":
                        case "f":
                            RecordDot();
                            // Needs no curve, at least three edges, and each edge horizontal or
                            // vertical within 0.01; the fill is the bounding box of all the edges,
                            // so an L-shaped outline becomes its enclosing rectangle.
                            if (!curved && path.Count >= 3 && path.All(p => Math.Abs(p.A.X - p.B.X) < 0.01 || Math.Abs(p.A.Y - p.B.Y) < 0.01))
                            {
                                var xs = path.SelectMany(p => new[] { p.A.X, p.B.X }).ToList();
                                var ys = path.SelectMany(p => new[] { p.A.Y, p.B.Y }).ToList();
                                // With y growing upward, Item2 (the largest y) is the top edge and
                                // Item4 (the smallest y) is the bottom edge.
                                var fill = (xs.Min(), ys.Max(), xs.Max(), ys.Min());
                                // Stored as top-left to bottom-right with a width of 0, which
                                // marks it as a fill.
                                res.Add(((fill.Item1, fill.Item2), (fill.Item3, fill.Item4), 0, fill));
                            }
                            path.Clear(); curved = false; start = null; current = null; curve.Clear(); break;
                        // Ends the path without painting it, so nothing is recorded, not even a
                        // dot.
                        case "n":
                            path.Clear(); curved = false; start = null; current = null; curve.Clear(); break;
                    }
                    break;
            }
        }
        } catch (Exception) { return new(); }
        return res;

        // Current transformation, applied to a point.
        (double X, double Y) Transform(double x, double y) =>
            (ctm[0] * x + ctm[2] * y + ctm[4], ctm[1] * x + ctm[3] * y + ctm[5]);

        // The current matrix's mean scale: the drawn width of a one-point line.
        double LineScale() =>
            (Math.Sqrt(ctm[0] * ctm[0] + ctm[1] * ctm[1]) + Math.Sqrt(ctm[2] * ctm[2] + ctm[3] * ctm[3])) / 2;

        // Records the painted shape's centre as a dot when it spans less than
        // 0.3 mm both ways.
        void RecordDot()
        {
            if (dots == null) return;
            // Draws on both the curve points and the straight edges, so curved shapes count too.
            var pts = curve.Concat(path.SelectMany(p => new[] { p.A, p.B })).ToList();
            // A lone move point gives no bounds to measure.
            if (pts.Count < 2) return;
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            // 0.8503937 points is 0.3 mm (0.3 / 25.4 * 72).
            if (maxX - minX < 0.8503937007874015 && maxY - minY < 0.8503937007874015)
                dots.Add(((minX + maxX) / 2, (minY + maxY) / 2));
        }
    }

    private sealed record Run(double Y, string Text, double[] Start, double[] End)
    {
        /// <summary>
        /// Sized from Text when the record is built, with one false flag per character; the
        /// elements can be set, but the array itself stays the same object.
        /// </summary>
        public bool[] Used { get; } = new bool[Text.Length];
    }
}
