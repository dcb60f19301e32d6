namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    /// <summary>
    /// Grades the outline's lines and pictures against what one reading of the PDF holds: each
    /// line by its letters on the PDF's text rows, else by the page's ink bands, else by the
    /// paths and images in its box; each picture by the printed images. Verdicts keep the
    /// outline's box and say outline − PDF in Dy/Dx (mm); their Other names what was read, in the
    /// forms the later rules read back ("pdf y", "pdf x … w … · outline w … of …", "band ink
    /// … top …", "outline l,t-r,b pdf l,t-r,b") and ends with the line's alignment. Without
    /// <paramref name="xCounted"/>, an x shift of a line holding wide blank runs is "x-spaces";
    /// with <paramref name="appendUris"/>, a line's Where ends with " / " and its paragraph key.
    /// </summary>
    private static GradeResult GradeCore(IReadOnlyList<PageOutline> outline, PdfAnalysisData data, bool xCounted,
        bool appendUris = true)
    {
        var verdicts = new List<GradeVerdict>();
        // A failed band read is one verdict for the whole document, on page 0.
        if (data.BandError != null)
            verdicts.Add(new GradeVerdict("band-error", 0, "", 0, 0, "", data.BandError, 0, 0, 0, 0));
        var core = new CoreScope { images = data.Images, paths = data.Paths };
        foreach (var page in outline)
        {
            var runs = data.Lines?.GetValueOrDefault(page.Page) ?? new();
            var scope = new PageGradeScope
            {
                runs = runs,
                used = runs.Select(r => new bool[r.FlatKey.Length]).ToList(),
                pageBands = data.Bands?.GetValueOrDefault(page.Page) ?? new(),
                gradedPage = new GradedPage { page = page, core = core },
            };
            // Longer lines go first, so a short line cannot take the letters of a longer one.
            var lines = page.Blocks.SelectMany(b => b.LineBoxes.Select(l => (Line: l, Where: b.Location, Cell: (OutlineCell?)null))
                    .Concat(b.Cells.SelectMany(c => c.LineBoxes.Select(l => (Line: l, Where: b.Location + " " + c.Address, Cell: (OutlineCell?)c)))))
                .Where(x => Clean(x.Line.Text).Length > 0)
                .OrderByDescending(x => Clean(x.Line.Text).Length)
                .ToList();
            foreach (var (line, where, cell) in lines)
            {
                var at = appendUris && line.ParagraphKey != null ? where + " / " + line.ParagraphKey : where;
                var v = scope.Line(line, at, cell, xCounted);
                // A line the page does not hold may stand on another printed page.
                if ((v.Other.StartsWith("not one row") || v.Other.StartsWith("no pdf letters"))
                    && OnOtherPage(data, page.Page, v.Text) is { } other)
                    v = v with { Verdict = "page", Other = $"pdf page {other} · {v.Other}" };
                verdicts.Add(v);
            }
            verdicts.AddRange(PictureVerdicts(page, scope, data));
        }
        return new GradeResult(data.Pages, outline.Count, verdicts);
    }

    // The first other PDF page whose rows hold the whole text (four letters or more).
    private static int? OnOtherPage(PdfAnalysisData data, int page, string text)
    {
        string key = Clean(text);
        if (key.Length < 4 || data.Lines == null) return null;
        foreach (var (number, rows) in data.Lines.OrderBy(p => p.Key))
            if (number != page && rows.Any(r => r.FlatKey.Contains(key, StringComparison.Ordinal)))
                return number;
        return null;
    }

    // Each picture of the page against the printed images, through the picture scope.
    private static IEnumerable<GradeVerdict> PictureVerdicts(PageOutline page, PageGradeScope scope, PdfAnalysisData data)
    {
        var onPage = (data.Images?.GetValueOrDefault(page.Page) ?? new())
            .Select(i => ((double, double, double, double))(i.Left, i.Top, i.Right, i.Bottom)).ToList();
        var pictures = new PagePictures { page = page, gradedPage = scope.gradedPage };
        var images = new PageImages { pictures = pictures, pageBandBoxes = scope.pageBands, onPage = onPage };
        // Images lying inside a line band are the band's letter strips, not pictures.
        images.bandImages = onPage.Where(images.LiesInBand).ToHashSet();
        var own = onPage.Where(images.IsNotBandImage).ToList();
        var pageInk = data.ImageInk?.GetValueOrDefault(page.Page);
        foreach (var block in page.Blocks)
            foreach (var (picture, where) in block.Pictures.Select(p => (p, block.Location))
                         .Concat(block.Cells.SelectMany(c => c.Pictures.Select(p => (p, block.Location + " " + c.Address)))))
            {
                var pic = new GradedPicture { images = images, where = where, picture = picture };
                var mine = (picture.Left, picture.Top, picture.Left + picture.Width, picture.Top + picture.Height);
                // Equations are drawn as letters and paths: they are not graded by images.
                if (picture.Kind == "수식")
                {
                    yield return pic.Verdict("pic-skip", 0, 0, $"outline {mine.Item1:F1},{mine.Item2:F1}-{mine.Item3:F1},{mine.Item4:F1} · equation");
                    continue;
                }
                var match = new PictureMatch { pic = pic, ownImages = own, picFired = new(), mineBox = mine, pdfBox = mine, pageInk = pageInk };
                var found = match.FindImage(picture.Left, picture.Top, picture.Width, picture.Height, picture.Crop, picture.Clipped,
                    picture.Images.Count > 1);
                if (found is not { } f)
                {
                    yield return pic.Verdict("pic-none", 0, 0, $"outline {mine.Item1:F1},{mine.Item2:F1}-{mine.Item3:F1},{mine.Item4:F1} · no printed image");
                    continue;
                }
                var (verdict, _, placed, box) = f;
                yield return pic.Verdict(verdict, box.Item2 - placed.Item2, box.Item1 - placed.Item1,
                    $"outline {box.Item1:F1},{box.Item2:F1}-{box.Item3:F1},{box.Item4:F1} pdf {placed.Item1:F1},{placed.Item2:F1}-{placed.Item3:F1},{placed.Item4:F1}"
                    + (match.picFired.Count > 0 ? " · " + string.Join("+", match.picFired) : ""));
            }
    }

    private sealed partial class PageGradeScope
    {
        // One line: its letters on the page's text rows, else the page's ink bands, else the paths
        // and images in its box.
        internal GradeVerdict Line(OutlineLine line, string where, OutlineCell? cell, bool xCounted)
        {
            string text = line.Text ?? "";
            var word = new LineWord { lineScope = new LineScope { line = line, pageScope = this }, text = text, wanted = Clean(text) };
            double drawn = line.Width * Math.Clamp(line.Fill, 0, 1);
            string align = line.Align ?? "LEFT";
            GradeVerdict Verdict(string verdict, double dy, double dx, string other) =>
                new(verdict, gradedPage.page.Page, where, dy, dx, text, other, line.Left, line.Top, Math.Max(0.5, drawn), line.Height);
            if (CellClippedApart && line.CellClipped)
                return Verdict("clipped", 0, 0, $"cell clips the line {align}");
            if (UnprintedFieldApart && line.UnprintedField)
                return Verdict("text", 0, 0, $"unprinted field {align}");
            if (line.Vertical)
                return Verdict(VerticalAbsentIsText ? "text" : "vertical", 0, 0, $"vertical line: the pdf rows are level {align}");
            double baseline = line.Baseline > 0 ? line.Baseline : line.Top + line.Height - BandInkBelowBaseline;

            // 1. The letters: the unused place on a row nearest to the baseline, then to the left.
            (int Run, int At, double Score)? best = null;
            for (int r = 0; r < runs.Count; r++)
            {
                var read = new RunRead { read = runs[r].FlatKey, outer = word };
                var free = new RunUse { r = r, outer = word };
                for (int s = 0; s + word.wanted.Length <= read.read.Length; s++)
                {
                    if (!read.MatchesAt(s) || Enumerable.Range(s, word.wanted.Length).Any(free.IsUsed)) continue;
                    double score = Math.Abs(runs[r].Y - baseline) + Math.Abs(runs[r].Value[s] - line.Left) / 100;
                    if (best == null || score < best.Value.Score) best = (r, s, score);
                }
            }
            if (best is { } hit)
            {
                var run = runs[hit.Run];
                for (int i = hit.At; i < hit.At + word.wanted.Length; i++) used[hit.Run][i] = true;
                double left = run.Value[hit.At], right = run.Feature[hit.At + word.wanted.Length - 1];
                double dy = baseline - run.Y;
                double dx = Aligned(align, line.Left, drawn, left, right);
                string verdict = Math.Abs(dy) > Tolerance ? "y"
                    : Math.Abs(dx) <= Tolerance ? "ok"
                    : !xCounted && line.SpaceRuns.Count > 0 ? "x-spaces" : "x";
                return Verdict(verdict, dy, dx,
                    $"pdf y {run.Y:F1} · pdf x {left:F1} w {right - left:F1} · outline w {drawn:F1} of {line.Width:F1} {align}");
            }

            // 2. The page's ink bands.
            if (Band(word, cell, drawn, align) is { } band)
                return Verdict(Math.Abs(band.Dy) > Tolerance ? "y" : Math.Abs(band.Dx) > Tolerance ? "x" : "ok-band", band.Dy, band.Dx,
                    band.Other + $" · outline top {line.Top:F1} w {drawn:F1} {align}");

            // 3. Letters only in part, the rest drawn; or the line drawn as paths and images.
            if (PartInk(line, where, text) is { } part) return part;
            if (OwnInk(line, where, text) is { } ink) return ink with { Other = ink.Other + " " + align };

            // 4. Nothing on this page reads as the line: broken into other rows where the page
            // has letters, unknown where it has none.
            return runs.Count > 0
                ? Verdict("lines", 0, 0, $"not one row of the pdf {align}")
                : Verdict("text", 0, 0, $"no pdf letters, bands or ink for the line {align}");
        }

        // Outline − PDF on the edge the alignment fixes: centres, right edges or left edges.
        private static double Aligned(string align, double left, double drawn, double inkLeft, double inkRight) => align switch
        {
            "CENTER" => left + drawn / 2 - (inkLeft + inkRight) / 2,
            "RIGHT" => left + drawn - inkRight,
            _ => left - inkLeft,
        };

        // The band of the line: the bands cut to its cell or box, the nearest one free on the
        // line, a wider or own-span band preferred, joined with the bands at the same offset.
        private (double Dy, double Dx, string Other)? Band(LineWord word, OutlineCell? cell, double drawn, string align)
        {
            var line = word.lineScope.line;
            if (pageBands.Count == 0) return null;
            var scope = new LineBandScope
            {
                outer = word, word = word, drawnWidth = Math.Max(0.5, drawn),
                objects = line.LeadingObjectWidth > 0 || line.InlineAdvance > 0,
                inCell = cell != null, cellFrom = cell?.Left ?? 0, cellTo = cell != null ? cell.Left + cell.Width : 0,
                boxFrom = line.BoxLeft - 2, boxTo = line.BoxLeft + line.Width + 2,
            };
            var near = pageBands.Select(scope.Clip).OfType<PdfPrecisePlacement.LineBand>()
                .Where(b => scope.Miss(b) <= 2 + line.Height && scope.WideEnough(b)).ToList();
            var free = near.Where(scope.FreeOnLine).ToList();
            var pool = free.Count > 0 ? free : near.Where(scope.NearAndInLine).ToList();
            if (pool.Count == 0) return null;
            var picked = pool.MinBy(scope.Miss)!;
            foreach (var other in pool)
                if (!ReferenceEquals(other, picked) && (scope.WiderWins(other, picked) || scope.OwnSpanWins(other, picked)))
                    picked = other;
            scope.picked = scope.main = scope.band = scope.withPaths = picked;
            var joined = near.Where(scope.SameOffsetAsPicked).Where(scope.VectorMatches).Append(picked).ToList();
            double left = joined.Min(b => b.InkLeft), right = joined.Max(b => b.InkRight);
            double foot = BandFoot(picked);
            return (-scope.Offset(picked), Aligned(align, line.Left, scope.drawnWidth, left, right),
                $"band ink {left:F1}–{right:F1} top {picked.InkTop:F1}"
                + (scope.objects ? $" base {line.Baseline:F1}" : "") + $" foot {foot:F1}");
        }
    }
}
