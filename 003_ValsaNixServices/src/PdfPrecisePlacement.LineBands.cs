/*
 * Reads a saved PDF with PdfPig and returns, per page, text runs, image rectangles and line bands,
 * with a few extra per-page results passed back through optional callbacks.
 * ReadLettersImagesAndBands copies the file into memory and opens it once. It then calls Runs,
 * Images, Rules, Paths, Bands and TextPaths on the same page list, and guards most of these steps
 * so that a failure leaves that result null instead of ending the read. Bands and
 * BandStripsUncovered both take their strip rectangles from BandStrips, which filters images with
 * BandSamples or BandStrip and merges pieces with Stacked. Bands then groups strips by bottom edge
 * with Feet, splits each group into horizontal runs, and renders the page with Docnet to measure
 * the pixels left of each run. Static flags such as BandLines, BandStackedStrips and
 * BandSmallStrips choose between these variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValsaNix.Services
{
    public static partial class PdfPrecisePlacement
    {
        /// 저장된 PDF에서 글줄·그림·줄 띠를 쪽마다 읽는다. 위치·폭은 mm, mm/포인트는 0.352777777777778.
        public static (Dictionary<int, List<(double, string, double[], double[])>>, int, Dictionary<int, List<(double, double, double, double)>>, Dictionary<int, List<LineBand>>, string) ReadLettersImagesAndBands(
            string pdfPath, IReadOnlyList<(double, double)> sizes, int pageCount, PrintSetup print = default,
            Action<Exception> imageFailure = null, Action<Dictionary<int, List<PdfRule>>> rules = null,
            Action<Dictionary<int, List<(double, double, double, double)>>> paths = null,
            Action<Dictionary<int, List<(double, double, double, double)?>>> imageInk = null)
        {
            // Sharing Read, Write and Delete lets the file open while another process still holds
            // it; copying it into memory means the PdfDocument never reads from this stream.
            using var file = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var memory = new MemoryStream();
            file.CopyTo(memory);
            byte[] mem = memory.ToArray();
            using var pdf = PdfDocument.Open(mem, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
            var sheets = pdf.GetPages().ToList();
            var (runs, runCount) = Runs(pdf, sizes, pageCount, print, sheets, null);
            // A null Producer is treated as empty so Contains cannot throw; msPrint gates ink,
            // line bands and vector glyph bands below.
            bool msPrint = (pdf.Information.Producer ?? "").Contains("Microsoft: Print To PDF", StringComparison.OrdinalIgnoreCase);
            Dictionary<int, List<(double, double, double, double)>> images = null;
            // An image failure goes only to imageFailure and leaves images null, which later
            // disables ink collection.
            try
            {
                images = Images(pdf, pageCount, sizes, print, sheets, msPrint);
            }
            catch (Exception e)
            {
                imageFailure?.Invoke(e);
            }
            Dictionary<int, List<PdfRule>> pageRules = null;
            // Rules are read when either callback is given because pageRules is also passed into
            // Bands for ink; a failure gives null, and rules still receives that null.
            if (rules != null || imageInk != null)
            {
                try
                {
                    pageRules = Rules(pdf, pageCount, sizes, print, sheets);
                }
                catch (Exception)
                {
                    pageRules = null;
                }
                rules?.Invoke(pageRules);
            }
            if (paths != null)
            {
                try
                {
                    // On failure the paths callback gets null, so a supplied callback is called
                    // once either way.
                    paths(Paths(pdf, pageCount, sizes, print, sheets));
                }
                catch (Exception)
                {
                    paths(null);
                }
            }
            Dictionary<int, List<LineBand>> bands = null;
            string bandError = null;
            // Ink is collected only for Microsoft Print To PDF output with images read,
            // MetafileInk set and no two-up or four-up layout; otherwise ink stays null, Bands
            // skips ink, and imageInk receives null.
            var ink = imageInk != null && msPrint && images != null && MetafileInk && !print.TwoUp && !print.FourUp
                ? new Dictionary<int, List<(double, double, double, double)?>>()
                : null;
            try
            {
                // A Bands exception is kept as type name and message, and bands stays null; this
                // error also blocks the vector glyph step.
                bands = BandLines && msPrint ? Bands(pdfPath, pdf, pageCount, sizes, print, sheets, images, pageRules, ink) : null;
            }
            catch (Exception e)
            {
                bandError = e.GetType().Name + ": " + e.Message;
            }
            // Vector glyph bands are appended to the page's existing list, and the dictionary and
            // list are created if missing. An exception stops the remaining pages silently, but
            // bands added before it stay.
            if (VectorGlyphBands && msPrint && bandError == null && SamePages(pdf, pageCount) && !print.TwoUp && !print.FourUp)
            {
                try
                {
                    var textPaths = TextPaths(pdf, pageCount, sizes, print, sheets);
                    if (textPaths != null)
                        foreach (var (number, glyphs) in textPaths)
                        {
                            var vector = VectorBands(glyphs);
                            if (vector != null && vector.Count > 0)
                            {
                                bands ??= new Dictionary<int, List<LineBand>>();
                                if (!bands.TryGetValue(number, out var list))
                                    bands[number] = list = new List<LineBand>();
                                list.AddRange(vector);
                            }
                        }
                }
                catch (Exception)
                {
                }
            }
            imageInk?.Invoke(ink);
            // Each text run is reduced to a tuple of Y, Text, Start and End.
            return (runs.ToDictionary(r => r.Key, r => r.Value.Select(x => (x.Y, x.Text, x.Start, x.End)).ToList()),
                runCount, images, bands, bandError);
        }

        /// <summary>
        /// Groups strips that share a bottom edge (Item4). Without clustering, bottoms fall into
        /// 0.3 mm bins by rounding, so close values can still split at a bin edge. With clustering,
        /// strips sorted by bottom start a new group once a bottom exceeds the group's first bottom
        /// by more than 0.3; for example, 10.0, 10.2, 10.25 and 10.4 give {10.0, 10.2, 10.25} and
        /// {10.4}.
        /// </summary>
        static IEnumerable<List<(double, double, double, double)>> Feet(List<(double, double, double, double)> strips)
        {
            if (!BandFeetClustered)
            {
                foreach (var group in strips.GroupBy(s => Math.Round(s.Item4 / 0.3)))
                    yield return group.ToList();
                yield break;
            }
            List<(double, double, double, double)> current = null;
            foreach (var strip in strips.OrderBy(s => s.Item4))
            {
                if (current != null && strip.Item4 - current[0].Item4 > 0.3)
                {
                    yield return current;
                    current = null;
                }
                (current ?? (current = new List<(double, double, double, double)>())).Add(strip);
            }
            if (current != null)
                yield return current;
        }

        /// 높이·폭이 범위 안이고 mm당 표본 수가 가로·세로 모두 18~30이면 조각 그림으로 본다.
        static bool BandSamples(IPdfImage image, double heightMm, double widthMm)
        {
            // Densities are samples per mm. For example, a 3 mm high, 20 mm wide image of 72 by
            // 480 samples gives 24 both ways and passes. Heights down to 0.05 mm are accepted
            // here.
            if (heightMm >= 0.05 && heightMm <= 25 && widthMm >= 1 &&
                image.HeightInSamples / heightMm is var v && v >= 18 && v <= 30 &&
                image.WidthInSamples / widthMm is var u && u >= 18 && u <= 30)
                return true;
            return false;
        }

        /// 옆으로 잇닿은 같은 높이의 조각이 없고, 높이가 같은 조각이 바로 위(above) 또는 아래에 겹쳐 있으면 참.
        static bool InRun(List<(double, double, double, double)> list, (double, double, double, double) p, bool above)
            => !list.Any(q => q != p && System.Math.Abs(q.Item2 - p.Item2) < MinPiece && System.Math.Abs(q.Item4 - p.Item4) < MinPiece
                           && (System.Math.Abs(q.Item1 - p.Item3) < MinPiece || System.Math.Abs(q.Item3 - p.Item1) < MinPiece))
            && list.Any(q => q != p && System.Math.Abs((q.Item4 - q.Item2) - (p.Item4 - p.Item2)) <= 0.15
                              && System.Math.Min(q.Item3, p.Item3) - System.Math.Max(q.Item1, p.Item1) > 0.5 * System.Math.Min(q.Item3 - q.Item1, p.Item3 - p.Item1)
                              && (above ? System.Math.Abs(q.Item4 - p.Item2) <= 0.2 : System.Math.Abs(q.Item2 - p.Item4) <= 0.2));

        /// 왼쪽·오른쪽이 같고 위아래로 맞닿은 조각을 하나로 잇는다(조각마다 3.5mm 이하, 합쳐 6mm 이하).
        static List<(double, double, double, double)> Stacked(List<(double, double, double, double)> pieces)
        {
            // Pieces are sorted by left, then top. Each merge sets changed, which ends both loops
            // and restarts the scan, so the loop stops only when no pair can merge.
            var stack = pieces.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int a = 0; a < stack.Count && !changed; a++)
                    for (int b = 0; b < stack.Count && !changed; b++)
                    {
                        // A pair merges only if the lefts and rights differ by less than 0.05, a's
                        // bottom meets b's top within MinPiece, neither piece is taller than 3.5,
                        // and a's top to b's bottom spans at most 6. For example, (10,20,30,22.5)
                        // and (10,22.5,30,25) become (10,20,30,25). With BandStackedRunApart set,
                        // pieces that InRun places in a run are left apart.
                        if (a == b || System.Math.Abs(stack[a].Item1 - stack[b].Item1) >= 0.05 || System.Math.Abs(stack[a].Item3 - stack[b].Item3) >= 0.05
                            || System.Math.Abs(stack[a].Item4 - stack[b].Item2) >= MinPiece
                            || System.Math.Max(stack[a].Item4 - stack[a].Item2, stack[b].Item4 - stack[b].Item2) > 3.5 ||
                            stack[b].Item4 - stack[a].Item2 > 6 ||
                            (BandStackedRunApart && (InRun(stack, stack[a], true) || InRun(stack, stack[b], false))))
                            continue;
                        // The merged piece keeps a's top and takes b's bottom; b is removed, so
                        // indexes shift and the scan must restart.
                        stack[a] = (stack[a].Item1, stack[a].Item2, stack[a].Item3, stack[b].Item4);
                        stack.RemoveAt(b);
                        changed = true;
                    }
            }
            return stack.Select(p => (p.Item1, p.Item2, p.Item3, p.Item4)).ToList();
        }

        /// 글줄 높이 안의 그림 가운데 mm당 표본 수가 가로·세로 모두 18~30인 것을 조각 그림으로 본다.
        static bool BandStrip(IPdfImage image, double heightMm, double widthMm)
        {
            // Same density test as BandSamples, but the minimum height is 3 mm, or 2.5 mm with
            // BandSmallStrips.
            if (heightMm >= (BandSmallStrips ? 2.5 : 3) && heightMm <= 25 && widthMm >= 1 &&
                image.HeightInSamples / heightMm is var v && v >= 18 && v <= 30 &&
                image.WidthInSamples / widthMm is var u && u >= 18 && u <= 30)
                return true;
            return false;
        }

        /// 글줄 조각 그림을 쪽마다 모은다(쪽번호 → 왼쪽·위·오른쪽·아래, mm, 쪽 좌상단
        /// 기준). 조각이 5개 이상인 쪽만 남긴다.
        static (Dictionary<int, List<(double, double, double, double)>>, HashSet<(int, double, double)>) BandStrips(PdfDocument pdf, IReadOnlyList<(double, double)> sizes, PrintSetup print, IReadOnlyList<Page> sheets)
        {
            var result = new Dictionary<int, List<(double, double, double, double)>>();
            var smallLines = new HashSet<(int, double, double)>();
            foreach (var sheet in sheets)
            {
                // Page sizes in points become mm through the points-to-mm factor.
                double sheetHeight = sheet.Height * 0.35277777777777775;
                double sheetWidth = sheet.Width * 0.35277777777777775;
                double scale; double ox; double oy;
                // The target size is picked by page number, clamped to the last entry, so pages
                // past the end of sizes reuse the final size; with no sizes, coordinates are left
                // unscaled.
                if (sizes != null && sizes.Count > 0)
                    (scale, ox, oy) = Printed(sheetWidth, sheetHeight, sizes[System.Math.Min(sheet.Number, sizes.Count) - 1], print);
                else
                { scale = 1; ox = 0; oy = 0; }
                var mine = new List<(double, double, double, double)>();
                // Each accepted image's bounds become top-left-origin mm by subtracting from the
                // sheet height, then are mapped back through Printed's offsets and scale as (mm −
                // offset) / scale.
                foreach (var image in sheet.GetImages())
                {
                    double hMm = (image.Bounds.Top - image.Bounds.Bottom) * 0.35277777777777775;
                    if (BandStackedStrips
                        ? BandSamples(image, hMm, (image.Bounds.Right - image.Bounds.Left) * 0.35277777777777775)
                        : BandStrip(image, hMm, (image.Bounds.Right - image.Bounds.Left) * 0.35277777777777775))
                        mine.Add(((image.Bounds.Left * 0.35277777777777775 - ox) / scale, (sheetHeight - image.Bounds.Top * 0.35277777777777775 - oy) / scale,
                                  (image.Bounds.Right * 0.35277777777777775 - ox) / scale, (sheetHeight - image.Bounds.Bottom * 0.35277777777777775 - oy) / scale));
                }
                // After merging, a strip shorter than the floor is dropped if it is at least 350
                // mm wide, or if two or more taller strips whose tops are less than 5 mm below its
                // top cover at least half its width. Each dropped strip is recorded in smallLines
                // by page, left and top.
                if (BandStackedStrips)
                {
                    mine = Stacked(mine);
                    double floor = BandSmallStrips ? 2.5 : 3;
                    foreach (var strip in mine.Where(s => s.Item4 - s.Item2 < floor
                        && (s.Item3 - s.Item1 >= 350 || mine.Count(o => o.Item2 < s.Item2 + 5 && s.Item4 - s.Item2 < o.Item4 - o.Item2 && OverlapX(o, s) * 2 >= s.Item3 - s.Item1) >= 2)))
                        smallLines.Add((sheet.Number, strip.Item1, strip.Item2));
                    // The snapshot lets the RemoveAll test count neighbours in the unchanged list,
                    // which matches the test used for smallLines just above.
                    var before = mine.ToList();
                    mine.RemoveAll(s => s.Item4 - s.Item2 < floor
                        && (s.Item3 - s.Item1 >= 350 || before.Count(o => o.Item2 < s.Item2 + 5 && s.Item4 - s.Item2 < o.Item4 - o.Item2 && OverlapX(o, s) * 2 >= s.Item3 - s.Item1) >= 2));
                }
                // In small-strip mode only strips from 2.5 to 3.5 mm tall survive.
                if (BandSmallStrips)
                    mine.RemoveAll(s => s.Item4 - s.Item2 < 2.5 || s.Item4 - s.Item2 > 3.5);
                // A page is kept with five or more strips; with BandFewStrips, fewer are enough
                // when every strip is at least 3 mm tall.
                if (mine.Count >= 5)
                    result[sheet.Number] = mine;
                else if (BandFewStrips && mine.Count > 0 && mine.All(s => s.Item4 - s.Item2 >= 3))
                    result[sheet.Number] = mine;
            }
            return (result, smallLines);
        }

        /// <summary>
        /// Returns true as soon as a strip's vertical centre falls outside every band of its page,
        /// allowing 0.3 mm slack, or no band overlaps it horizontally. It returns false for other
        /// producers or when the page count differs.
        /// </summary>
        public static bool BandStripsUncovered(string pdfPath, IReadOnlyList<(double, double)> sizes, int pageCount,
            PrintSetup print, Dictionary<int, List<LineBand>> bands)
        {
            byte[] mem = File.ReadAllBytes(pdfPath);
            using var pdf = PdfDocument.Open(mem, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
            if (!(pdf.Information.Producer ?? "").Contains("Microsoft: Print To PDF", System.StringComparison.OrdinalIgnoreCase) || !SamePages(pdf, pageCount))
                return false;
            var sheets = pdf.GetPages().ToList();
            foreach (var (number, strips) in BandStrips(pdf, sizes, print, sheets).Item1)
            {
                // A page missing from bands gets an empty list, so any strip on it counts as
                // uncovered. For example, a strip from 50 to 53 has centre 51.5, which lies
                // outside a band ending at 51.0 plus 0.3.
                var groups = bands.GetValueOrDefault(number) ?? new List<LineBand>();
                foreach (var (l, t, r, b) in strips)
                {
                    double cy = (t + b) / 2;
                    if (!groups.Any(band => band.Top - 0.3 <= cy && cy <= band.Bottom + 0.3 && System.Math.Min(r, band.Right) - System.Math.Max(l, band.Left) > 0))
                        return true;
                }
            }
            return false;
        }

        static Dictionary<int, List<LineBand>> Bands(string pdfPath, PdfDocument pdf, int pageCount, IReadOnlyList<(double, double)> sizes, PrintSetup print, IReadOnlyList<Page> sheets, Dictionary<int, List<(double, double, double, double)>> images = null, Dictionary<int, List<PdfRule>> rules = null, Dictionary<int, List<(double, double, double, double)?>> ink = null)
        {
            // Page counts must match, because strips are located by PdfPig page number and
            // rendered by Docnet index.
            if (!SamePages(pdf, pageCount))
                return null;
            var bands = new Dictionary<int, List<LineBand>>();
            var (byPage, smallLines) = BandStrips(pdf, sizes, print, sheets);
            // Pages without strips get no entry; if no page has any, the result is an empty
            // dictionary or null, depending on MsPrintWithoutBands.
            if (byPage.Count == 0)
                return MsPrintWithoutBands ? new Dictionary<int, List<LineBand>>() : null;
            // Docnet reopens the file from its path, not from the memory copy, and renders at the
            // given dimension scale.
            var reader = Docnet.Core.DocLib.Instance.GetDocReader(pdfPath, new Docnet.Core.Models.PageDimensions(2.0833333333333335));
            try
            {
                foreach (var (number, strips) in byPage)
                {
                // Docnet page indexes start at 0 and PdfPig page numbers at 1.
                using var page = reader.GetPageReader(number - 1);
                int w = page.GetPageWidth(), h = page.GetPageHeight();
                // Transparent pixels are replaced by white so they add to the row sums as light
                // pixels.
                var bgra = page.GetImage(new Docnet.Core.Converters.NaiveTransparencyRemover(255, 255, 255));
                var sheet = sheets[number - 1];
                double sheetHeight = sheet.Height * 0.35277777777777775;
                double scale; double offsetX; double offsetY;
                if (sizes != null && sizes.Count > 0)
                    (scale, offsetX, offsetY) = Printed(sheet.Width * 0.35277777777777775, sheetHeight, sizes[System.Math.Min(number, sizes.Count) - 1], print);
                else
                { scale = 1; offsetX = 0; offsetY = 0; }
                if (ink != null)
                {
                    var groups = images != null ? images.GetValueOrDefault(number) : null;
                    // Ink is measured only on pages with at least ten image rectangles.
                    if (groups != null && groups.Count >= 10)
                        ink[number] = InkOfPage(groups, bgra, w, h, scale, offsetX, offsetY, 5.905511811023622,
                            rules != null ? rules.GetValueOrDefault(number) : null);
                }
                int darkSum = 480;
                var found = new List<LineBand>();
                // Within each bottom-edge group, strips are processed left to right so gaps can be
                // measured in order.
                foreach (var foot in Feet(strips).Select(group => group.OrderBy(s => s.Item1).ToList()))
                {
                    var run = new List<(double, double, double, double)>();
                    void Run()
                    {
                        // A run becomes a band only with at least five strips and a first strip
                        // starting at 15 mm or more. The band spans from its computed left edge to
                        // that first strip.
                        if (run.Count >= 5 && run[0].Item1 >= 15)
                        {
                            double top = run.Min(s => s.Item2), bottom = run.Max(s => s.Item4);
                            // Left edge is 15 minus 1.5 times the run height, floored at 0; for a
                            // run from 40 to 44 it is 15 − 6 = 9.
                            double left = System.Math.Max(0, 15 - 1.5 * (bottom - top));
                            // Band positions go from page mm to sheet mm (times scale, plus
                            // offset) and through OfMm to the column range, which ends one column
                            // before the first strip.
                            int x0 = OfMm(left * scale + offsetX), x1 = OfMm(run[0].Item1 * scale + offsetX) - 1;
                            bool lighter = BandBarsInk;
                            // The band stays lighter only if every row, skipping two rows at the
                            // top and bottom, has a channel sum across the columns of at least
                            // darkSum; one darker row clears it. With BandBarsInk off, no scan is
                            // made and lighter is false.
                            if (lighter)
                                for (int cy = OfMm(top * scale + offsetY) + 2; cy <= OfMm(bottom * scale + offsetY) - 2 && lighter; cy++)
                                {
                                    int sum = 0;
                                    for (int cx = x0; cx <= x1; cx++)
                                    {
                                        // Each pixel takes four bytes; the first three channels
                                        // are summed and the fourth is ignored.
                                        int i = ((cy * w) + cx) * 4;
                                        sum += bgra[i] + bgra[i + 1] + bgra[i + 2];
                                    }
                                    if (sum < darkSum)
                                        lighter = false;
                                }
                            found.Add(new LineBand(left, top, run[0].Item1, bottom, lighter));
                        }
                        // The run is reset whether or not a band was produced.
                        run = new List<(double, double, double, double)>();
                    }
                    foreach (var strip in foot)
                    {
                        // A strip starting more than 1.5 mm right of the run's largest right edge
                        // closes the run; with rights up to 80, a strip at 81.4 joins and one at
                        // 81.6 starts a new run.
                        if (run.Count > 0 && strip.Item1 > run.Max(s => s.Item3) + 1.5)
                            Run();
                        run.Add(strip);
                    }
                    // Flushes the last run of the group.
                    Run();
                }
                // A page with strips but no qualifying run still gets an empty list.
                bands[number] = found;
                }
                return bands;
            }
            finally
            {
                // The document reader is disposed even if rendering throws; each page reader is
                // disposed by its using declaration.
                reader?.Dispose();
            }
        }
    }
}
