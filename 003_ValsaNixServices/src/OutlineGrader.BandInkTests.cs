/*
 * Sorts grading verdict rows using the free-text annotation in their Other string, and offers
 * small geometry tests on boxes plus a test for private-use characters. A row counts as "band ink"
 * when that text holds a "band ink a–b" range. Which such rows are selected depends on row height,
 * verdict and static switches, and ink rows are drawn only from rows without that range. Parsed
 * ranges are compared against the row's horizontal span with fixed tolerances. Two private records
 * hold cached text and picture verdict lists per page, keyed by an int.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ValsaNix;
using ValsaNix.Services;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValsaNix.Services;

public static partial class OutlineGrader {
    /// <summary>
    /// True for a BMP private-use char (U+E000–U+F8FF), for a high surrogate in U+DB80–U+DBFF (the
    /// start of a supplementary private-use pair), or for a low surrogate whose predecessor is such
    /// a high surrogate.
    /// </summary>
    internal static bool IsPrivateUseAt(string s, int i) {
        char a = s[i];
        if (a < '\uE000' || a > '\uF8FF') {
            a = s[i];
            if (a < '\uDB80' || a > '\uDBFF') {
                // A low surrogate at index 0 has no predecessor to check, so it yields false.
                if (char.IsLowSurrogate(s[i]) && i > 0) {
                    a = s[i - 1];
                    return a >= '\uDB80' && !(a > '\uDBFF');
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the text from the last "표 " up to the next space. For "a 표 3 b", a=2 and the space
    /// search from 4 finds 5, giving "표 3".
    /// </summary>
    internal static string Slot(string @where) {
        int a = @where.LastIndexOf("표 ", StringComparison.Ordinal);
        if (a < 0) {
            return null;
        }
        int b = @where.IndexOf(' ', a + 2);
        // Null when there is no later space, or when a space directly follows "표 ", which would
        // leave an empty label.
        if (b <= a + 2) {
            return null;
        }
        string d = @where;
        int c = a;
        return d.Substring(c, b - c);
    }

    internal static bool IsWideBandInk(GradeVerdict v) {
        // The en dash in the pattern must match the annotation text exactly. Hyphens inside the
        // range are read as minus signs.
        if (BandWideInkRows && v.Verdict == "x") {
            Match a = Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+)");
            if (a != null && a.Success) {
                // Wide means the ink overshoots the row's span by more than 4 on either side. With
                // Left 10 and Width 20, a start below 6 or an end above 34 qualifies.
                return double.Parse(a.Groups[1].Value,
                           CultureInfo.InvariantCulture) <
                       v.Left - 4.0 ||
                    double.Parse(a.Groups[2].Value,
                        CultureInfo.InvariantCulture) >
                    v.Left + v.Width + 4.0;
            }
        }
        return false;
    }

    internal static bool IsBandInkRow(GradeVerdict v) {
        bool a = v.Other.Contains("band ink");
        if (a) {
            bool b;
            // Tall rows (height 6 or more) qualify under BandTallInkRows with verdict y or x.
            // Shorter rows qualify under BandSmallInkRows with verdict y, and otherwise only
            // through the wide-ink test.
            if (v.Height >= 6.0) {
                bool c = BandTallInkRows;
                if (c) {
                    string d = v.Verdict;
                    bool e;
                    if (d == "y" || d == "x") {
                        e = true;
                    } else {
                        e = false;
                    }

                    c = e;
                }

                b = c;
            } else {
                b = BandSmallInkRows &&
                        v.Verdict == "y"
                    ? true
                    : IsWideBandInk(v);
            }

            a = b;
        }

        return a;
    }

    internal static bool IsInkRow(GradeVerdict v) {
        // Rows carrying a band-ink range are never ink rows, so this and IsBandInkRow never both
        // return true.
        bool a = !v.Other.Contains("band ink");
        if (a) {
            bool b = InkTitleRows;
            bool c;
            string d;
            bool e;
            if (b) {
                d = v.Verdict;
                if (d == "page" || d == "y") {
                    e = true;
                } else {
                    e = false;
                }

                b = e;
            }

            // The title rule requires height 6. The looser InkRowsAnyLine rule is tried only when
            // the title rule fails, and accepts more verdicts down to height 1.5.
            c = b && v.Height >= 6.0;
            if (!c) {
                e = InkRowsAnyLine;
                if (e) {
                    d = v.Verdict;
                    bool f;
                    if (d == "page" || d == "y" || d == "lines" ||
                        d == "text") {
                        f = true;
                    } else {
                        f = false;
                    }

                    e = f;
                }

                c = e && v.Height >= 1.5;
            }

            a = c;
        }

        return a;
    }

    internal static string BandInkText(GradeVerdict v) {
        // The match includes the trailing "top" value, so rows with the same range but a different
        // top yield different strings.
        Match a = Regex.Match(v.Other,
            "band ink -?[\\d.]+–-?[\\d.]+ top -?[\\d.]+");
        if (a == null || !a.Success) {
            return null;
        }

        return a.Value;
    }

    internal static string BandInkKey(GradeVerdict v) {
        Match a = Regex.Match(v.Other,
            "band ink -?[\\d.]+–-?[\\d.]+ top -?[\\d.]+");
        if (a == null || !a.Success) {
            return null;
        }

        return a.Value;
    }

    internal static bool IsBandInkOutsideSpan(GradeVerdict v) {
        if (BandOutsideSpanInk && v.Verdict == "x") {
            Match a = Regex.Match(v.Other, "band ink (-?[\\d.]+)–(-?[\\d.]+)");
            if (a != null && a.Success) {
                // True only when the ink range lies wholly beside the span with a 0.3 margin. With
                // Left 10 and Width 20, that means a start above 30.3 or an end below 9.7.
                return double.Parse(a.Groups[1].Value,
                           CultureInfo.InvariantCulture) >
                       v.Left + v.Width + 0.3 ||
                    double.Parse(a.Groups[2].Value,
                        CultureInfo.InvariantCulture) <
                    v.Left - 0.3;
            }
        }

        return false;
    }

    internal static double BandInkWidth(PdfPrecisePlacement.LineBand b) {
        // Adds each segment's end minus its start, with Item1 as the start and Item2 as the end.
        return b.Segments.Sum(s => s.Item2 - s.Item1);
    }

    internal static double NearestEdgeDistance(double e, double a, double b2) {
        return Math.Min(Math.Abs(e - a), Math.Abs(e - b2));
    }

    internal static bool IsNearlySameBox(
        (double l0, double t0, double l1, double t1) a,
        (double l0, double t0, double l1, double t1) b) {
        (double, double, double, double) c = a;
        (double l0, double t0, double l1, double t1) e = b;
        // Identical boxes match at once. Otherwise b must fit inside a grown by 0.5, and at least
        // three of the four edge differences must be within 0.5.
        if (c.Item1 != e.l0 || c.Item2 != e.t0 || c.Item3 != e.l1 ||
            c.Item4 != e.t1) {
            if (b.l0 >= a.l0 - 0.5 && b.t0 >= a.t0 - 0.5 &&
                b.l1 <= a.l1 + 0.5 && b.t1 <= a.t1 + 0.5) {
                return new[]
                    {
                        a.l0 - b.l0, a.t0 - b.t0, a.l1 - b.l1, a.t1 - b.t1
                    }.Count(d => Math.Abs(d) <= 0.5) >=
                    3;
            }

            return false;
        }

        return true;
    }

    internal static bool IsMostlyCovering(
        (double l0, double t0, double l1, double t1) a,
        (double l0, double t0, double l1, double t1) b) {
        // b must lie inside a (0.5 tolerance) and cover at least 75% of a's area. A 10×10 a needs
        // b ≥ 75. The 1e-06 floor keeps a zero-area a from accepting any b.
        return b.l0 >= a.l0 - 0.5 && b.t0 >= a.t0 - 0.5 &&
            b.l1 <= a.l1 + 0.5 && b.t1 <= a.t1 + 0.5 &&
            (b.l1 - b.l0) * (b.t1 - b.t0) >=
            0.75 * Math.Max(1e-06, (a.l1 - a.l0) * (a.t1 - a.t0));
    }

    internal static bool IsPdfPositionOnly(GradeVerdict v) {
        return v.Other.Contains("pdf x ", StringComparison.Ordinal) &&
            !v.Other.Contains("band ink", StringComparison.Ordinal);
    }

    private sealed record CachedPage(
        string Key,
        List<GradeVerdict> Text,
        List<GradeVerdict> Pictures);

    private sealed record CachedDocument(
        Dictionary<int, OutlineGrader.CachedPage> Pages);
}
