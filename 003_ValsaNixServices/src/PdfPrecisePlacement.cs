/*
 * Snaps outline line boxes onto the exact positions of matching characters in a PDF, and reads
 * text runs, images and vector-drawn line bands from it. Apply copies the file into memory, gets
 * per-page runs from Runs, and matches each page's non-empty lines longest first through Place.
 * Place marks the characters it takes as used in the shared run list, so later lines on that page
 * cannot claim them again. Matched lines replace their originals by reference in rebuilt page
 * records, and unmatched lines are kept as they were. The Read methods reuse the same loading step
 * and reshape the run or image data into tuples.
 */
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Util;

namespace ValsaNix.Services;

/// <summary>PDF의 글자 배열에서 줄의 정밀 위치를 읽어 outline의 줄 상자에 덧씌운다.</summary>
public static partial class PdfPrecisePlacement
{
    /// <summary>
    /// ShortText and ShortReach are used by Place: a text of at most two characters is rejected
    /// when its best run's baseline lies more than 15 away.
    /// </summary>
    private const double SameBaseline = 0.5, ShortReach = 15, MinPiece = 0.1;
    private const int ShortText = 2;

    /// <summary>
    /// A PDF with exactly one page more than the outline is accepted only when BlankTailPagesRead
    /// is set: for 5 outline pages, 6 PDF pages pass only with the flag.
    /// </summary>
    internal static bool SamePages(PdfDocument pdf, int pageCount) =>
        pdf.NumberOfPages == pageCount || (BlankTailPagesRead && pdf.NumberOfPages == pageCount + 1);

    // 벡터 상자를 왼쪽부터 가로로 이어지는 묶음으로 모으고, 묶음 높이 안에 가운데가 드는
    // 글꼴 상자 중 오른쪽 바로 옆(3 이내)과 왼쪽으로 이어지는 것을 더해 조각 구간으로 합친다.
    internal static List<LineBand> VectorBands(
        List<(double L, double T, double R, double B, List<(double, double)>? Vector)> boxes)
    {
        var bands = new List<LineBand>();
        // Font boxes, those with a null Vector, form no groups of their own; they only extend
        // groups below.
        var font = boxes.Where(b => b.Vector == null).ToList();
        // Only vector boxes 1 to 30 tall and at least 0.5 wide are grouped, and sorting by left
        // edge lets groups grow left to right.
        var vector = boxes.Where(b => b.Vector != null && b.B - b.T >= 1 && b.B - b.T <= 30
                                      && b.R - b.L >= 0.5).OrderBy(b => b.L).ToList();
        if (vector.Count == 0) return bands;
        var groups = new List<List<(double L, double T, double R, double B, List<(double, double)>? Vector)>>();
        foreach (var li in vector)
        {
            // A box joins the first matching group, or it starts a new one.
            var keep = groups.FirstOrDefault(
                             r =>
                             {
                                 var p = r[r.Count - 1];
                                 double o = Math.Min(p.B, li.B) - Math.Max(p.T, li.T);
                                 // The gap is measured from the rightmost edge of the whole group,
                                 // not of its last box, and is negative when they overlap.
                                 double g = li.L - r.Max(x => x.R);
                                 double h1 = p.B - p.T, h2 = li.B - li.T;
                                 // Past a 2.5 gap, heights must be within 75% of each other and
                                 // bottoms within 15% of the taller height; heights 10 and 8 with
                                 // bottoms 1 apart pass, since 8 ≥ 7.5 and 1 ≤ 1.5.
                                 if (g > 2.5 && (Math.Min(h1, h2) < 0.75 * Math.Max(h1, h2)
                                                 || Math.Abs(p.B - li.B) > 0.15 * Math.Max(h1, h2)))
                                     return false;
                                 // Vertical overlap must reach half the smaller height; the
                                 // allowed gap is 2.5, or 1.2 times the taller height if larger
                                 // and VectorRowGapHeights is set.
                                 return o >= 0.5 * Math.Min(h1, h2)
                                        && g <= Math.Max(VectorRowGapHeights ? 1.2 * Math.Max(h1, h2) : 0, 2.5);
                             });
            if (keep == null) groups.Add(new() { li });
            else keep.Add(li);
        }
        foreach (var group in groups)
        {
            var top = group.Min(x => x.T);
            var bottom = group.Max(x => x.B);
            // Groups taller than 32 yield no band.
            if (bottom - top > 32) continue;
            // Each box contributes its own Vector spans when it has any, otherwise its whole
            // left-to-right width.
            var fonts = group.SelectMany(x => (x.Vector ?? new()).Count > 0
                                                         ? x.Vector! : new List<(double, double)> { (x.L, x.R) })
                             .ToList();
            var left = group.Min(x => x.L);
            var right = group.Max(x => x.R);
            // Candidate font boxes are those whose vertical centre lies within the group's
            // top-to-bottom range.
            var tail = font.Where(b => (b.T + b.B) / 2 >= top && (b.T + b.B) / 2 <= bottom)
                .ToList();
            // A font box starting at most 3 right of the group is added; with VectorHeadMarksFar,
            // one lying strictly inside the group's span is added as well.
            foreach (var b in tail)
                if ((b.L >= right && b.L - right <= 3)
                    || (VectorHeadMarksFar && b.L > left && b.R < right))
                    fonts.Add((b.L, b.R));
            double tailCap = left;
            bool firstCap = true;
            // Nearest first, boxes ending left of the group are chained while each gap to the
            // current leftmost edge is within 3; the first may be 7 with the flag. With left 100,
            // a box 90–98 is added, then one ending at 85 stops the chain.
            foreach (var l in tail.Where(b => b.R <= left).OrderByDescending(b => b.R))
            {
                if (tailCap - l.R > (firstCap ? (VectorHeadMarksFar ? 7.0 : 3.0) : 3.0)) break;
                fonts.Add((l.L, l.R));
                tailCap = Math.Min(tailCap, l.L);
                firstCap = false;
            }
            fonts = fonts.OrderBy(x => x.Item1).ToList();
            var joined = new List<(double, double)>();
            // fonts has at least one span because every group holds a box.
            double start = fonts[0].Item1, end = fonts[0].Item2;
            foreach (var f in fonts.Skip(1))
            {
                // Spans merge unless the next one starts 0.6 or more past the current end: (0,5)
                // and (5.4,8) become (0,8), while (5.6,8) stays separate.
                if (f.Item1 - end >= 0.6)
                {
                    joined.Add((start, end));
                    start = f.Item1;
                }
                end = Math.Max(end, f.Item2);
            }
            joined.Add((start, end));
            double jl = joined.Min(x => x.Item1), jr = joined.Max(x => x.Item2);
            // Horizontally the band covers its joined segments, and vertically the group.
            bands.Add(new LineBand(jl, top, jr, bottom, jl, top, jr, bottom) { Segments = joined, Vector = true });
        }
        return bands;
    }

    /// <summary>outline의 줄을 PDF 글자 배열로 정밀하게 다듬고,
    /// 다듬은 outline과 (살핀 줄 수, 찾은 줄 수)를 돌려 준다.</summary>
    public static (List<PageOutline> Outline, int Total, int Found) Apply(
        IReadOnlyList<PageOutline> outline, string pdfPath)
    {
        // Sharing ReadWrite and Delete lets a file still open elsewhere be read; the PDF is then
        // parsed from a byte copy.
        using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var mem = new MemoryStream();
        fs.CopyTo(mem);
        var data = mem.ToArray();
        using var pdf = PdfDocument.Open(data, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });

        var sizes = outline.Select(p => (p.Width, p.Height)).ToList();
        // The print setup comes from the first page, or the default when there are no pages or
        // Print is null.
        var runs = Runs(pdf, sizes, outline.Count, outline.Count > 0 ? outline[0].Print ?? default : default, null, null).Item1;

        int total = 0, found = 0;
        var result = new List<PageOutline>();

        foreach (var page in outline)
        {
            // A page without runs gets an empty list, so its lines add to total but never to
            // found.
            var pr = runs.GetValueOrDefault(page.Page) ?? new();
            // Lines from blocks and their cells are sorted longest first, so a line like "abc"
            // claims its characters before "ab" could take them.
            var lines = page.Blocks.SelectMany(b => b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
                                   .Where(l => Clean(l.Text).Length > 0)
                                   .OrderByDescending(l => Clean(l.Text).Length)
                                   .ToList();
            // Reference equality keeps two value-equal lines apart so each maps to its own
            // placement.
            var placed = new Dictionary<OutlineLine, OutlineLine>(ReferenceEqualityComparer.Instance);
            foreach (var line in lines)
            {
                total++;
                var place = Place(line, pr);
                if (place != null)
                {
                    placed[line] = place;
                    found++;
                }
            }

            result.Add(page with
            {
                Blocks = page.Blocks.Select(b => b with
                {
                    LineBoxes = b.LineBoxes.Select(l => placed.GetValueOrDefault(l, l)).ToList(),
                    Cells = b.Cells.Select(c => c with
                    {
                        LineBoxes = c.LineBoxes.Select(l => placed.GetValueOrDefault(l, l)).ToList(),
                    }).ToList(),
                }).ToList()
            });
        }

        return (result, total, found);
    }

    // 아직 쓰이지 않은 글자 중 기준선과 왼쪽이 가장 가까운 자리에 줄을 맞춘다.
    private static OutlineLine? Place(OutlineLine box, List<Run> runs)
    {
        string text = Clean(box.Text);
        Run? bestRun = null;
        int bestIndex = 0;
        double bestScore = double.MaxValue;

        foreach (var run in runs)
        {
            // Each occurrence of the text in each run is tried, and searching from j + 1 allows
            // overlapping occurrences.
            int j = run.Text.IndexOf(text, StringComparison.Ordinal);
            while (j >= 0)
            {
                // A candidate touching any used character is skipped.
                if (!Enumerable.Range(j, text.Length).Any(i => run.Used[i]))
                {
                    // Baseline distance outweighs left distance a hundredfold: 3 off in Y and 50
                    // in X scores 3.5. On ties the earlier candidate stays.
                    double s = Math.Abs(run.Y - box.Baseline) + Math.Abs(run.Start[j] - box.Left) / 100.0;
                    if (bestRun == null || s < bestScore)
                        (bestRun, bestIndex, bestScore) = (run, j, s);
                }
                j = run.Text.IndexOf(text, j + 1, StringComparison.Ordinal);
            }
        }
        // 짧은 줄은 기준선에서 멀리 떨어진 후보를 받지 않는다
        if (bestRun == null || (text.Length <= ShortText && Math.Abs(bestRun.Y - box.Baseline) > ShortReach))
            return null;

        // Marking these characters used affects every later Place call on the same run list.
        for (int i = bestIndex; i < bestIndex + text.Length; i++)
            bestRun.Used[i] = true;
        // Top moves by the same offset as the baseline, so the height is kept, and the width runs
        // from the first character's start to the last one's end.
        double dy = bestRun.Y - box.Baseline;
        return box with
        {
            Left = bestRun.Start[bestIndex],
            Top = box.Top + dy,
            Width = bestRun.End[bestIndex + text.Length - 1] - bestRun.Start[bestIndex],
            Fill = 1,
            Baseline = bestRun.Y,
            Exact = true,
        };
    }

    /// <summary>
    /// Whitespace and U+FEFF are dropped so matching ignores spacing; a null text yields an empty
    /// string.
    /// </summary>
    private static string Clean(string text)
    {
        var sb = new StringBuilder();
        foreach (char ch in text ?? "")
            if (!char.IsWhiteSpace(ch) && ch != '\uFEFF')
                sb.Append(ch);
        return sb.ToString();
    }

    public static (Dictionary<int, List<(double, string)>>, int) ReadLines(
        string pdfPath, IReadOnlyList<(double, double)> sizes, int pageCount, PrintSetup print = default)
    {
        using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var mem = new MemoryStream();
        fs.CopyTo(mem);
        var data = mem.ToArray();
        using var pdf = PdfDocument.Open(data, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        var (runs, pages) = Runs(pdf, sizes, pageCount, print, null, null);
        // Only each run's Y and text are returned, with the second value from Runs passed through.
        return (runs.ToDictionary(r => r.Key, r => r.Value.Select(x => (x.Y, x.Text)).ToList()), pages);
    }

    public static (Dictionary<int, List<(double, string, double[], double[])>>, int) ReadLetterLines(
        string pdfPath, IReadOnlyList<(double, double)> sizes, int pageCount, PrintSetup print = default)
    {
        using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var mem = new MemoryStream();
        fs.CopyTo(mem);
        var data = mem.ToArray();
        using var pdf = PdfDocument.Open(data, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        var (runs, pages) = Runs(pdf, sizes, pageCount, print, null, null);
        // The per-character start and end arrays are returned along with each run's Y and text.
        return (runs.ToDictionary(r => r.Key, r => r.Value.Select(x => (x.Y, x.Text, x.Start, x.End)).ToList()), pages);
    }

    public static Dictionary<int, List<(double, double, double, double)>> ReadImages(
        string pdfPath, int pageCount, IReadOnlyList<(double, double)>? sizes = null, PrintSetup print = default)
    {
        using var fs = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var mem = new MemoryStream();
        fs.CopyTo(mem);
        var data = mem.ToArray();
        using var pdf = PdfDocument.Open(data, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        // sizes may be null here and goes to Images as given.
        return Images(pdf, pageCount, sizes, print, null, false);
    }

    public static (Dictionary<int, List<(double, string, double[], double[])>>, int, Dictionary<int, List<(double, double, double, double)>>) ReadLettersAndImages(
        string pdfPath, IReadOnlyList<(double, double)> sizes, int pageCount, PrintSetup print = default)
    {
        // Only the first three items of the combined result are returned.
        var all = ReadLettersImagesAndBands(pdfPath, sizes, pageCount, print, null, null, null, null);
        return (all.Item1, all.Item2, all.Item3);
    }
}
