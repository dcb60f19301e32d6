namespace ValsaNix.Services;

/// <summary>두 본문 좌표계를 대조한다: 윤곽 페이지(진리값) 대 저장 PDF로 보정한 페이지</summary>
/// <remarks>
/// 페이지마다 줄 수, 정확히 놓인 줄 수, 빈 줄 수, 세로·가로·채움 오차의 평균과 최대,
/// 문단 수와 전부 정확히 놓인 문단 수, 채움 폭이 한 글자 안에 드는 줄 수를 낸다.
/// </remarks>
public static class LayoutEvaluation
{
    public static List<LayoutPageScore> Score(IReadOnlyList<PageOutline> pages, string pdfPath)
        => Score(pages, pdfPath, null);

    /// <param name="all">
    /// 정확히 놓인 줄마다 그 오차가 붙는다. 이 값으로 어떤 판정도 내리지 않는다: 측정만 붙는다.
    /// </param>
    public static List<LayoutPageScore> Score(IReadOnlyList<PageOutline> pages, string pdfPath,
        List<(int Page, LayoutMiss Miss)>? all)
    {
        // 페이지 번호를 순번으로 다시 매긴 뒤 보정을 붙인다.
        var serial = pages.Select((p, i) => p with
        {
            Page = i + 1,
        }).ToList();
        // Indexing applied[i] beside serial[i] assumes Apply returns one page per input page in
        // the same order.
        var applied = PdfPrecisePlacement.Apply(serial, pdfPath).Outline;

        var scores = new List<LayoutPageScore>();
        for (var i = 0; i < pages.Count; i++)
        {
            // Lines from the renumbered outline and the adjusted pages are paired in order, and
            // Zip stops at the shorter sequence, so surplus lines on either side are dropped.
            var gizmo = Lines(serial[i]).Zip(Lines(applied[i])).ToList();
            var truth = gizmo.Where(x => !string.IsNullOrWhiteSpace(x.Item1.Item2.Text)).ToList();
            var blanks = gizmo.Count - truth.Count;
            var pairs = truth.Where(x => x.Item2.Item2.Exact)
                .Select(x =>
                {
                    var t = x.Item1.Item2;
                    var g = x.Item2.Item2;
                    // This is the signed distance between the placed right edge and the truth's
                    // filled right edge, with Fill clamped to 0..1. For example, Left 10, Width
                    // 100, Fill 0.5 on the truth side against a placed line at Left 12, Width 52
                    // gives 64 − 60 = 4.
                    var gFill = g.Left + g.Width - (t.Left + t.Width * Math.Clamp(t.Fill, 0.0, 1.0));
                    // The offsets are returned as address, horizontal, vertical and fill, each
                    // placed minus truth, and Miss reads them in that order.
                    return (x.Item1.Item1, g.Left - t.Left, g.Baseline - t.Baseline, gFill);
                }).ToList();
            // 정확히 놓인 줄 중 채움까지 맞는 줄. "문단이 위치 정확"을 채움에도 적용한다.
            var exact = truth.Where(x => x.Item2.Item2.Exact).ToList();
            // A line counts as within a character when its placed width differs from the truth's
            // filled width by no more than the line height, or by 1 if the height is smaller.
            var fillOnly = exact.Where(x =>
                Math.Abs(x.Item2.Item2.Width -
                         x.Item1.Item2.Width * Math.Clamp(x.Item1.Item2.Fill, 0.0, 1.0))
                <= Math.Max(x.Item1.Item2.Height, 1.0)).ToList();
            // The groups are built from all non-blank lines rather than only exact ones, so
            // ParagraphsExact can check that every line in the paragraph is Exact.
            var exactByBlock = truth.GroupBy(x => x.Item1.Item1).ToList();

            // The collected misses carry the caller's page number, not the serial number used for
            // placement.
            all?.AddRange(pairs.Select(m => (pages[i].Page, new LayoutMiss(m.Item1,
                Math.Round(m.Item2, 2), Math.Round(m.Item3, 2), Math.Round(m.Item4, 2)))));
            scores.Add(new LayoutPageScore(pages[i].Page, truth.Count, pairs.Count, blanks,
                Mean(pairs.Select(m => Math.Abs(m.Item3))), AbsMax(pairs.Select(m => Math.Abs(m.Item3))),
                Mean(pairs.Select(m => Math.Abs(m.Item2))), AbsMax(pairs.Select(m => Math.Abs(m.Item2))),
                Mean(pairs.Select(m => Math.Abs(m.Item4))), AbsMax(pairs.Select(m => Math.Abs(m.Item4))),
                pairs.Count(m => Miss(m) > 1.0),
                pairs.Count(m => Miss(m) > 2.0),
                pairs.OrderByDescending(Miss).Take(5).Where(m => Miss(m) > 1.0)
                    .Select(m => new LayoutMiss(m.Item1, Math.Round(m.Item2, 1), Math.Round(m.Item3, 1),
                        Math.Round(m.Item4, 1))).ToList())
            {
                Paragraphs = exactByBlock.Count,
                // 줄 수가 같은 것과 맞는 것은 다른 수치다: 문단의 모든 줄이 정확해야 센다.
                ParagraphsExact = exactByBlock.Count(g => g.All(x => x.Item2.Item2.Exact)),
                WidthWithinChar = fillOnly.Count,
            });
        }
        return scores;

        // An empty page yields 0 instead of the exception Average throws on an empty sequence.
        double Mean(IEnumerable<double> v) => v.Any() ? Math.Round(v.Average(), 2) : 0;
    }

    /// <summary>한 줄이 어긋난 양: 세 오차 중 가장 멀리 벗어난 곳</summary>
    internal static double Miss((string, double, double, double) m)
        => Math.Max(Math.Abs(m.Item3), Math.Max(Math.Abs(m.Item2), Math.Abs(m.Item4)));

    private static IEnumerable<(string, OutlineLine)> Lines(PageOutline page)
    {
        foreach (var block in page.Blocks)
        {
            foreach (var line in block.LineBoxes)
            {
                yield return (Address(block.Location, null, line), line);
            }
            foreach (var cell in block.Cells)
            {
                foreach (var line in cell.LineBoxes)
                {
                    yield return (Address(block.Location, cell.Address, line), line);
                }
            }
        }
    }

    private static string Address(string block, string? cell, OutlineLine line)
    {
        if (line.Nested is { } nested)
        {
            // A nested line names both the block and the cell, and cell may be null here.
            return $"{block} {cell} > {nested}" + (line.Paragraph is { } np ? $"/{np}" : "");
        }

        if (cell is null)
        {
            // Outside a cell, a line that has both a list and a paragraph is addressed by them;
            // otherwise every line of the block shares the block address and falls into one
            // paragraph group.
            return line.List is { } lw && line.Paragraph is { } par ? $"{lw}:{par}" : block;
        }

        return block + " " + cell + (line.Paragraph is { } ip ? $"/{ip}" : "");
    }

    internal static double AbsMax(IEnumerable<double> v) => v.Any() ? Math.Round(v.Max(), 2) : 0;
}
