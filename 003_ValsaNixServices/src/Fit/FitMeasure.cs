
/*
 * Turns a rendered page outline and the HWPX layout model into measurements for fitting: ordered
 * per-page pieces (tables, paragraphs, pictures), merged-row spans, tables that cannot be split,
 * per-row table heights, grown table rows and per-paragraph line counts. Tables are keyed the same
 * way throughout: by anchor body paragraph and the nth top-level table in it, counted in ascending
 * Index after excluding nested and caption tables. Pages, RowSpans, Unsplittable, TableOf and
 * GrownRows each rebuild this numbering from model.Tables, so the keys they produce line up.
 * Stored model heights are converted with 25.4/7200 and compared directly with outline heights.
 */
namespace ValsaNix.Services.Fit;

/// <summary>
/// 페이지별 측정 조각(표·문단·그림)과 표 행 정보를 outline 과 레이아웃 모델에서 뽑는다.
/// 키는 (bodyPara, nth), (table, row) 같은 튜플이다.
/// </summary>
public static class FitMeasure
{
    /// <summary>
    /// Builds one measured page per outline page in page-number order; within a page, pieces are
    /// sorted by top rounded to 2 decimals, then by left, so pieces whose tops differ by less than
    /// about 0.005 are ordered left to right.
    /// </summary>
    public static IReadOnlyList<FitMeasuredPage> Pages(
        IReadOnlyList<PageOutline> outline, HwpxLayoutModel model)
    {
        // ToDictionary throws if two tables share an Index.
        var tableByIndex = model.Tables.ToDictionary(t => t.Index);
        // paragraphTables: anchorBody 문단별 표 순번(table 인덱스 오름차순). 중첩·캡션 표는 제외
        var paragraphTables = model.Tables
            .Where(t => t.ParentTable == null && t.CaptionHost == null && t.AnchorBody is int)
            .GroupBy(t => t.AnchorBody!.Value)
            .SelectMany(g => g.OrderBy(t => t.Index)
                .Select((t, k) => (t.Index, k)))
            .ToDictionary(x => x.Index, x => x.k);

        // Numbers list-0 pictures per body paragraph across all pages by distinct control
        // position, with a missing position read as 0; positions 40, 10, 40 in paragraph 5 give
        // (5,10)→0 and (5,40)→1.
        var picOcc = outline
            .SelectMany(p => p.Blocks).SelectMany(b => b.Pictures)
            .Where(q => q.List == 0 && q.Paragraph is int)
            .GroupBy(q => q.Paragraph!.Value)
            .SelectMany(g => g.Select(q => q.ControlPosition ?? 0).Distinct()
                .OrderBy(c => c).Select((c, k) => ((g.Key, c), k))) // paragraphPictures 순번
            .ToDictionary(x => x.Item1, x => x.k);

        var pages = new List<FitMeasuredPage>();
        foreach (var page in outline.OrderBy(p => p.Page))
        {
            var depos = new List<(double T, double L, FitPiece Piece)>();
            foreach (var b in page.Blocks)
            {
                if (b.Kind == "각주") continue; // 각주는 본문 배치와 무관
                if (b.Kind == "표" && b.TablePlacement is { } tp)
                {
                    // Nested, caption and unanchored tables are skipped here, so they add no piece
                    // at all.
                    if (!tableByIndex.TryGetValue(tp.TableIndex, out var table)
                        || !paragraphTables.TryGetValue(table.Index, out var occ))
                        continue; // anchorBody 밖의 표
                    // 반복되지 않은 셀의 문서 행 중 가장 작은 값이 시작 행
                    var firstRow = b.Cells.Where(c => c.RepeatedFrom == null)
                        .Select(c => table.Cells.FirstOrDefault(t => t.Index == c.CellIndex)?.Row)
                        .OfType<int>().ToList();
                    // If no non-repeated cell maps to a document row (for example only repeated
                    // header cells were drawn), the start row falls back to 0.
                    depos.Add((b.Top, b.Left, new FitPiece("table", table.AnchorBody!.Value, occ,
                        firstRow.Count > 0 ? firstRow.Min() : 0)));
                }
                else
                {
                    // Only list-0 line boxes that carry a paragraph count; a block with none adds
                    // no paragraph piece but may still add pictures below.
                    var tm = b.LineBoxes.Where(l => l.List == 0 && l.Paragraph is int).ToList();
                    if (tm.Count > 0)
                    {
                        // 문단당 한 조각: 첫 문단의 가장 작은 줄 번호가 시작 줄
                        var para = tm[0].Paragraph!.Value;
                        // Only the block's first paragraph gets a piece; lines of any later
                        // paragraph in the same block are not measured here, and a missing
                        // SourceLine counts as 0.
                        var psLines = tm.Where(l => l.Paragraph == para)
                            .Min(l => l.SourceLine ?? 0);
                        var group = tm.Where(l => l.Paragraph == para).ToList();
                        // Example: lines at top 30 and 36, each 5 high, with BodyTop 20 give
                        // HeightMm 11 and LineBottomsMm [15, 21].
                        depos.Add((b.Top, b.Left, new FitPiece("paragraph", para, 0, psLines)
                        {
                            // height 는 행상자 결합 높이 — 대표 줄의 텍스트높이 Height 와는 다르다.
                            HeightMm = group.Max(l => l.Top + l.Height) - group.Min(l => l.Top),
                            LineBottomsMm = group.OrderBy(l => l.SourceLine ?? 0).ThenBy(l => l.Top)
                                .Select(l => l.Top + l.Height - page.BodyTop).ToList()
                        }));
                    }
                    // Picture pieces have no start line; an unknown (paragraph, position) pair
                    // gets occurrence 0 from GetValueOrDefault.
                    foreach (var q in b.Pictures.Where(q => q.List == 0 && q.Paragraph is int))
                        depos.Add((q.Top, q.Left, new FitPiece("picture", q.Paragraph!.Value,
                            picOcc.GetValueOrDefault((q.Paragraph!.Value, q.ControlPosition ?? 0)), null)));
                }
            }
            // Setup is taken from the first model page in the same section, or left null when the
            // section has no page in the model.
            pages.Add(new FitMeasuredPage(page.Page, page.Section, page.Width, page.Height,
                page.BodyLeft, page.BodyTop, page.BodyWidth, page.BodyHeight,
                depos.OrderBy(p => Math.Round(p.T, 2)).ThenBy(p => p.L).Select(p => p.Piece).ToList())
            { Setup = model.Pages.FirstOrDefault(g => g.Section == page.Section) is { } firstPg
                ? FitPageSetup.Of(firstPg) : null }); // 구역의 페이지 설정
        }
        return pages;
    }

    /// <summary>anchorBody 표(중첩 제외) → (bodyPara, nth) → 병합 행과 rowSpan 목록.</summary>
    public static IReadOnlyDictionary<(int TableIndex, int Row), IReadOnlyList<(int Address, int RowSpan)>>
        RowSpans(HwpxLayoutModel model) =>
        model.Tables.Where(t => t.ParentTable == null && t.CaptionHost == null && t.AnchorBody is int)
            .GroupBy(t => t.AnchorBody!.Value)
            .SelectMany(g => g.OrderBy(t => t.Index).Select((t, k) =>
                (Outer: (g.Key, k),
                 Spans: (IReadOnlyList<(int, int)>)t.Cells.Where(c => c.RowSpan > 1)
                     .Select(c => (c.Row, c.RowSpan)).Distinct().ToList())))
            .ToDictionary(x => x.Outer, x => x.Spans);

    /// <summary>treatAsChar 표와 PageBreak="NONE" 표.</summary>
    public static IReadOnlySet<(int BodyPara, int Nth)> Unsplittable(HwpxLayoutModel model) =>
        model.Tables.Where(t => t.ParentTable == null && t.CaptionHost == null && t.AnchorBody is int)
            .GroupBy(t => t.AnchorBody!.Value)
            .SelectMany(g => g.OrderBy(t => t.Index).Select((t, k) =>
                ((g.Key, k), t.TreatAsChar || t.PageBreak == "NONE")))
            .Where(x => x.Item2).Select(x => x.Item1).ToHashSet();

    /// <summary>
    /// 표 행별 한컴 행높이(mm). 그려진 셀이 없으면 기록 높이를 쓰고, 쪽 하단에서 잘리거나
    /// 여러 쪽에 걸쳐 그려진 행은 빼며, 나머지는 그려진 높이와 기록 높이 중 큰 값이다.
    /// </summary>
    public static Dictionary<int, double> HancomRowHeights(
        IReadOnlyList<PageOutline> outline, HwpxTable table)
    {
        // Maps cell Index to document row; duplicate cell indices would throw.
        var rowOf = table.Cells.ToDictionary(c => c.Index, c => c.Row);
        var drawnBlk = outline.SelectMany(p => p.Blocks.Where(b => b.TablePlacement?.TableIndex == table.Index)
            .Select(b => (Page: p, Blk: b))).ToList();
        // Heights of a cell drawn in parts on several pages are summed; repeated header copies are
        // ignored.
        var drawn = drawnBlk.SelectMany(x => x.Blk.Cells.Where(c => c.RepeatedFrom == null))
            .GroupBy(c => c.CellIndex).ToDictionary(g => g.Key, g => g.Sum(c => c.Height));
        var heights = new Dictionary<int, double>();
        // With nothing drawn, only rows having at least one RowSpan-1 cell get an entry; 7200
        // stored units give 25.4 mm and 1440 give 5.08 mm.
        if (drawn.Count == 0)
        {
            // outline 에 그려진 셀이 없으면 기록 높이
            foreach (var g in table.Cells.Where(c => c.RowSpan == 1).GroupBy(c => c.Row))
                heights[g.Key] = g.Max(c => c.Height) * 25.4 / 7200;
            return heights;
        }
        var splitRows = new HashSet<int>();
        foreach (var (pg, blk) in drawnBlk)
        {
            var bl = blk.Cells.Where(c => !c.RepeatedFrom.HasValue && rowOf.ContainsKey(c.CellIndex))
                .Select(c => rowOf[c.CellIndex]).ToList();
            // A block whose bottom reaches within 0.5 of the body bottom counts as cut off, and
            // its highest row is dropped; with BodyTop 20 and BodyHeight 250 the threshold is
            // 269.5.
            if (bl.Count > 0 && blk.Top + blk.Height >= pg.BodyTop + pg.BodyHeight - 0.5)
                splitRows.Add(bl.Max());
        }
        // 여러 쪽에 걸쳐 그려진 행도 뺀다
        foreach (var g in drawnBlk.SelectMany(x => x.Blk.Cells
                .Where(c => !c.RepeatedFrom.HasValue && rowOf.ContainsKey(c.CellIndex))
                .Select(c => (Row: rowOf[c.CellIndex], x.Page.Page))).Distinct()
            .GroupBy(x => x.Row))
            if (g.Count() > 1) splitRows.Add(g.Key);
        // Rows made only of merged cells are never measured, and rows with no drawn cell are left
        // out.
        foreach (var g in table.Cells.Where(c => c.RowSpan == 1).GroupBy(c => c.Row))
        {
            if (splitRows.Contains(g.Key)) continue;
            var prev = g.Where(c => drawn.ContainsKey(c.Index)).Select(c => drawn[c.Index])
                .DefaultIfEmpty(double.NaN).Max();
            if (double.IsNaN(prev)) continue;
            // Example: drawn 6.2 and stored 1440 (5.08 mm) give 6.2.
            heights[g.Key] = Math.Max(prev, g.Max(c => c.Height) * 25.4 / 7200);
        }
        return heights;
    }

    /// <summary>
    /// Resolves a sidecar block to its model table using the same numbering as Pages; null
    /// NthInPara means 0, and a missing BodyPara or an out-of-range nth returns null.
    /// </summary>
    public static HwpxTable? TableOf(HwpxLayoutModel model, FitBlock block)
    {
        if (block.BodyPara is not int bp) return null;
        return model.Tables.Where(t => t.ParentTable == null && t.CaptionHost == null && t.AnchorBody == bp)
            .OrderBy(t => t.Index).ElementAtOrDefault(block.NthInPara ?? 0);
    }

    /// <summary>
    /// 커진 표 행 — 그려진 표 높이가 기대 높이를 넘는 표에서, 기록 높이보다 자란 행 가운데
    /// 한 문단의 실제 줄이 2개 이상인 행을 넘친 양이 허용치 안으로 들 때까지 모은다.
    /// </summary>
    /// <param name="toleranceMm">이 값을 넘어서면 행 자람으로 본다</param>
    public static List<GrownRow> GrownRows(FitSidecar sidecar,
        IReadOnlyList<PageOutline> outline, HwpxLayoutModel model, double toleranceMm = 0.3)
    {
        // Collects each table's non-repeated drawn cells from all pages.
        var outByTable = outline.SelectMany(p => p.Blocks).Where(b => b.TablePlacement != null)
            .GroupBy(b => b.TablePlacement!.TableIndex)
            .ToDictionary(g => g.Key, g => g.SelectMany(b => b.Cells)
                .Where(c => c.RepeatedFrom == null).ToList());
        var tablesByPara = model.Tables.Where(t => t.ParentTable == null && t.CaptionHost == null
                && t.AnchorBody is int)
            .GroupBy(t => t.AnchorBody!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.Index).ToList());
        var found = new List<GrownRow>();
        // Blocks repeating a BlockId are handled once, using the first.
        foreach (var b in sidecar.Blocks.Where(b => b.IsTable && b.BodyPara is int)
            .DistinctBy(b => b.BlockId))
        {
            if (!tablesByPara.TryGetValue(b.BodyPara!.Value, out var tables)
                || (b.NthInPara ?? 0) >= tables.Count) continue;
            var table = tables[b.NthInPara ?? 0];
            if (!outByTable.TryGetValue(table.Index, out var outCells)) continue;
            // A cell split across pages is merged into one: heights and line counts are summed,
            // line boxes joined, and other fields come from the first part.
            var byIndex = outCells.GroupBy(c => c.CellIndex).ToDictionary(g => g.Key,
                g => g.First() with { Height = g.Sum(c => c.Height),
                    Lines = g.Sum(c => c.Lines),
                    LineBoxes = g.SelectMany(c => c.LineBoxes).ToList() }); // 쪽에 나뉜 셀의 총량
            // A single missing expected height makes the sum NaN, which skips the table; an empty
            // Expected list gives 0.
            var expected = b.Expected.Sum(e => e.HeightMm ?? double.NaN);
            // Overage is total drawn height of all the table's blocks minus the expected height.
            var overage = outline.SelectMany(p => p.Blocks)
                .Where(b => b.TablePlacement?.TableIndex == table.Index).Sum(b => b.Height) - expected;
            if (double.IsNaN(overage) || overage <= toleranceMm) continue;
            // Rows are scanned top to bottom, so earlier grown rows are taken first.
            foreach (var rg in table.Cells.Where(c => c.RowSpan == 1).GroupBy(c => c.Row).OrderBy(g => g.Key))
            {
                var stored = rg.Max(c => c.Height) * 25.4 / 7200;
                var grown = rg.Where(c => byIndex.ContainsKey(c.Index)).Select(c => byIndex[c.Index]).ToList();
                if (grown.Count == 0) continue;
                var maxH = grown.Max(c => c.Height);
                if (maxH - stored <= toleranceMm) continue;
                // Ties on Lines keep the first cell in row order.
                var cell = grown.OrderByDescending(c => c.Lines).First();
                if (cell.Lines < 2) continue;
                // 실제 문단 줄이 가장 많은 (list, paragraph) 묶음을 고른다
                var line = cell.LineBoxes.Where(l => l.List is not null && l.Paragraph is not null)
                    .GroupBy(l => (l.List!.Value, l.Paragraph!.Value))
                    .OrderByDescending(g => g.Select(l => l.SourceLine ?? 0).Distinct().Count())
                    .FirstOrDefault();
                if (line is null) continue;
                var realLines = line.Select(l => l.SourceLine ?? 0).Distinct().Count();
                if (realLines < 2) continue;
                found.Add(new GrownRow(b, rg.Key, cell.Address, line.Key.Item1, line.Key.Item2,
                    realLines, stored, maxH));
                // Example: overage 4.0 and a row grown by 3.0 leave 1.0, so scanning continues; a
                // next row grown by 1.0 leaves 0 and stops.
                overage -= maxH - stored;
                if (overage <= toleranceMm) break;
            }
        }
        return found;
    }

    /// <summary>
    /// list 0 문단별 서로 다른 줄(lineseg) 개수. 각주 블록은 제외한다.
    /// </summary>
    public static IReadOnlyDictionary<int, int> LineCounts(IReadOnlyList<PageOutline> outline) =>
        outline.SelectMany(p => p.Blocks).Where(b => b.Kind != "각주")
            .SelectMany(b => b.LineBoxes)
            .Where(l => l.List == 0 && l.Paragraph is int && l.SourceLine is int)
            .GroupBy(l => l.Paragraph!.Value)
            .ToDictionary(g => g.Key,
                g => g.Select(l => l.SourceLine!.Value).Distinct().Count());

    /// <summary>한 행 자람 한 건(블록, 행, 셀 주소, 기록 높이, 한컴 높이)</summary>
    public sealed record GrownRow(FitBlock Block, int Row, string Address,
        int List, int Paragraph, int Lines, double StoredMm, double HancomMm);
}
