/*
 * Compares where each paragraph's lines start in the document's own layout against where Hancom's
 * layout starts them. Paragraphs walks an audit report and gives each body paragraph, or each cell
 * paragraph of a top-level table, a FitLineKey. HancomStarts uses those keys to turn Hancom line
 * starts into document offsets. Compare pairs them with the sidecar's line starts under the same
 * keys, and Summary reduces the pairs to JSON counts. The key built in Paragraphs must equal the
 * key built in Compare field by field, or that paragraph is silently left out.
 */
using System.Text.Json.Nodes;
namespace ValsaNix.Services.Fit;

/// <summary>
/// 문단 단위 줄끝 비교. 본문 문단과 표 셀 문단의 줄 시작 위치를 한컴 줄 시작과 대조한다.
/// </summary>
public static class FitLines
{
    public sealed record LineEnds(
        FitLineKey Key,
        FitBlock Block,
        IReadOnlyList<int> CellDocs,
        IReadOnlyList<int> Hancom)
    {
        public bool CountDiffers => CellDocs.Count != Hancom.Count;
        /// <summary>
        /// Needs equal counts and equal starts in order, so a paragraph whose CountDiffers is true
        /// never matches.
        /// </summary>
        public bool Matches => CellDocs.SequenceEqual(Hancom);
    }

    /// <summary>
    /// 줄마다 (시작, 다음 줄 시작) 구간을 만들어 한컴 쪽에도 같은 구간이 있는 줄의 수를 센다.
    /// </summary>
    public static int SameLines(LineEnds e) =>
        Pairs(e.CellDocs)
            .Count(Pairs(e.Hancom).ToHashSet().Contains);

    /// <summary>
    /// 감사 보고서의 문단마다 한컴 줄 시작을 문서 위치로 옮겨 키별로 모은다.
    /// </summary>
    public static Dictionary<FitLineKey, int[]> HancomStarts(
        LayoutAuditReport report, HwpxLayoutModel model,
        IReadOnlyDictionary<FitLineKey, int[]> positions)
    {
        Dictionary<FitLineKey, int[]> result = new();
        foreach ((FitLineKey key, LayoutAuditParagraph para, _) in Paragraphs(report, model))
            if (positions.TryGetValue(key, out int[]? map))
            {
                // Lines that map to the same offset collapse to one start. If the smallest start
                // is not 0, it is replaced rather than kept, so [3, 12, 20] becomes [0, 12, 20].
                int[] starts = para.Lines.Select(l => HwpxBodyText.OffsetOf(map, l.Start))
                    .Distinct().Order().ToArray();
                // 문단의 첫 줄은 항상 문단 시작이므로 첫 값을 0으로 맞춘다.
                result[key] = starts is [0, ..] ? starts : starts.Skip(1).Prepend(0).ToArray();
            }
        return result;
    }

    /// <summary>감사 보고서의 문단을 줄끝 키와 함께 돌려 호출부가 중복 순회하지 않게 한다.</summary>
    public static IEnumerable<(FitLineKey Key, LayoutAuditParagraph Para, (int, int) Com)> Paragraphs(
        LayoutAuditReport report, HwpxLayoutModel model)
    {
        // ToDictionary throws if two tables share an Index.
        Dictionary<int, HwpxTable> tables = model.Tables.ToDictionary(t => t.Index);
        // Gives each top-level anchored table its rank by Index among the tables anchored to the
        // same body paragraph. Tables 7 and 4 on paragraph 2 get 1 and 0. Nested and caption
        // tables get no rank, so their cells are skipped below.
        Dictionary<int, int> nthTable = model.Tables.Where(t => t.ParentTable is null && t.CaptionHost is null && t.AnchorBody is not null)
            .GroupBy(t => t.AnchorBody!.Value)
            .SelectMany(g => g.OrderBy(t => t.Index).Select((t, k) => (t.Index, k)))
            .ToDictionary(x => x.Index, x => x.k);
        foreach (LayoutAuditParagraph item in report.Items)
        {
            if (item.Lines.Count == 0)
                continue;
            // Items with no lines or no Com position cannot be keyed.
            if (item.ComList is not { } list || item.ComParagraph is not { } nth)
                continue;
            FitLineKey key;
            if (item.TableIndex is { } ix)
            {
                if (!tables.TryGetValue(ix, out HwpxTable? table) || !nthTable.TryGetValue(table.Index, out int n))
                    continue;
                HwpxCell? cell = table.Cells.FirstOrDefault(c => c.Index == item.CellIndex);
                if (cell is null)
                    continue;
                key = new FitLineKey(table.AnchorBody!.Value, n, cell.Row, cell.Col, item.Paragraph);
            }
            else if (list == 0)
                key = FitLineKey.Body(nth);
            else
                continue;
            yield return (key, item, (list, nth));
        }
    }

    public static List<LineEnds> Compare(
        FitSidecar sidecar, IReadOnlyDictionary<FitLineKey, int[]> hancom,
        ISet<string>? invalid = null)
    {
        List<LineEnds> list = new();
        // When BlockIds repeat, only the first block is compared.
        foreach (FitBlock b in sidecar.Blocks.DistinctBy(b => b.BlockId))
        {
            if (invalid is not null && invalid.Contains(b.BlockId))
                continue;
            // 본문 문단
            if (b.BodyPara is { } body && !b.LinesUnaligned && !b.IsTable && b.ParagraphCount == 1
                && b.Lines is { } doc && hancom.TryGetValue(FitLineKey.Body(body), out int[]? han))
                list.Add(new LineEnds(FitLineKey.Body(body), b, doc.Select(l => l.Start).ToList(), han));
            // 표 셀
            if (b.IsTable && !b.LinesUnaligned && b.BodyPara is { } tableBody)
                foreach (FitCell cell in b.Cells)
                foreach (FitCellParagraph cp in cell.Paragraphs)
                {
                    // A missing NthInPara counts as 0, the rank Paragraphs gives the first table
                    // on a body paragraph.
                    FitLineKey key = new(tableBody, b.NthInPara.GetValueOrDefault(), cell.Row, cell.Col, cp.Nth);
                    if (hancom.TryGetValue(key, out int[]? hanCell))
                        list.Add(new LineEnds(
                            key, b, cp.Lines.Select(l => l.Start).ToList(), hanCell));
                }
        }
        return list;
    }

    /// <summary>
    /// 본문과 셀을 분리해 읽고 리스트 문단을 따로 센다.
    /// </summary>
    public static JsonObject Summary(IReadOnlyList<LineEnds> ends)
    {
        JsonObject Of(IEnumerable<LineEnds> part)
        {
            // Materialized once because the part is counted several times below.
            List<LineEnds> v = part.ToList();
            // breaksDiffer counts same-length paragraphs whose starts differ. linesDiffer counts
            // the differing positions only for those paragraphs, so unequal-length paragraphs add
            // nothing to it.
            return new JsonObject
            {
                ["paragraphs"] = v.Count,
                ["matched"] = v.Count(e => e.Matches),
                ["countDiffers"] = v.Count(e => e.CountDiffers),
                ["breaksDiffer"] = v.Count(e => !e.CountDiffers && !e.Matches),
                ["linesDiffer"] = v.Where(e => !e.CountDiffers).Sum(e => e.CellDocs.Zip(e.Hancom).Count(z => z.First != z.Second)),
                // 문서 쪽 전체 줄 수. 줄끝 일치율의 분모가 "몇 줄인지"가 보이게 한다.
                ["lines"] = v.Sum(e => e.CellDocs.Count),
                ["linesMatched"] = v.Sum(SameLines)
            };
        }
        List<LineEnds> body = ends.Where(e => !e.Key.IsCell).ToList();
        // Only the first 40 unmatched body paragraphs are listed, so the JSON stays small.
        JsonArray diff = new(body.Where(e => !e.Matches).Take(40).Select(e => (JsonNode)new JsonObject
        {
            ["blockId"] = e.Block.BlockId, ["bodyPara"] = e.Key.BodyPara, ["type"] = e.Block.ParagraphType,
            ["cellDocs"] = new JsonArray([.. e.CellDocs.Select(v => (JsonNode)v)]),
            ["hancom"] = new JsonArray([.. e.Hancom.Select(v => (JsonNode)v)])
        }).ToArray());
        // A block whose ParagraphType is null fails the == true test and is left out of "list".
        return new JsonObject
        {
            ["body"] = Of(body),
            ["cells"] = Of(ends.Where(e => e.Key.IsCell)),
            ["list"] = Of(body.Where(e => e.Block.ParagraphType?.StartsWith("List", StringComparison.Ordinal) == true)),
            ["bodyDiffer"] = diff
        };
    }

    /// <summary>
    /// The last line ends at int.MaxValue, so last lines match when their starts agree. Document
    /// [0, 10, 20] against Hancom [0, 10, 25] shares only (0, 10), so SameLines gives 1.
    /// </summary>
    static IEnumerable<(int, int)> Pairs(IReadOnlyList<int> starts) =>
        starts.Select((s, i) => (s, i + 1 < starts.Count ? starts[i + 1] : int.MaxValue));
}
