using System.Text.Json.Nodes;

namespace ValsaNix.Services.Fit;

/// <summary>
/// 셀독스 쪽나눔(사이드카)과 한글이 지금 나눈 쪽을 대조해 판정한다. 셀독스의 쪽마다 그 쪽을 여는 블록의
/// 줄(표는 행)이 한글에서 어느 쪽 어디에 놓였는지 찾아, 같은 쪽을 열면 맞은 쪽으로 세고, 아니면 어긋난
/// 까닭을 <c>unmatched</c>에 적는다. 한글과 셀독스의 규칙 차이로 보이는 까닭은 <c>rule-diff:</c>로 시작한다.
/// </summary>
public static class FitJudge
{
    /// <summary>줄 수가 셀독스와 다른 본문 문단 하나: 셀독스의 줄 수와 한글의 줄 수.</summary>
    public sealed record LineDiff(FitBlock Block, int BodyPara, int CellDocs, int Hancom);

    private const string RuleDiff = "rule-diff:";

    /// <summary>
    /// 판정 결과: 맞은 쪽 수(<c>pagesMatched</c>/<c>pagesTotal</c>), 셀독스의 쪽 시작이 한글의 어느 쪽이든 쪽
    /// 시작인 수(<c>breaksFound</c>), 규칙 차이 수와 그 뒤의 어긋난 쪽 수, 줄 수가 다른 문단 수, 줄끝 요약,
    /// 어긋난 쪽 목록.
    /// </summary>
    public static JsonObject Judge(FitSidecar sidecar, IReadOnlyList<HwpxBodyParagraph> body,
        IReadOnlyList<FitMeasuredPage> pages, string version, string? hancom,
        IReadOnlyDictionary<int, int> lineCounts,
        IReadOnlyDictionary<(int BodyPara, int Nth), IReadOnlyList<(int Row, int RowSpan)>> rowSpans,
        IReadOnlyDictionary<FitLineKey, int[]> hancomStarts,
        IReadOnlySet<(int BodyPara, int Nth)> unsplittable)
    {
        var invalid = Invalid(sidecar, body);
        var blocks = sidecar.Blocks.GroupBy(b => b.BlockId).ToDictionary(g => g.Key, g => g.First());
        var measured = pages.OrderBy(p => p.Page).ToList();
        var unmatched = new JsonArray();
        int matched = 0, found = 0;
        FitPage? prior = null;
        foreach (var page in sidecar.Pages)
        {
            var before = prior;
            prior = page;
            if (page.FirstBlockId is not { } id || !blocks.TryGetValue(id, out var block))
            {
                unmatched.Add(Entry(page, null, "unknown-block"));
                continue;
            }
            if (invalid.Contains(block.BlockId))
            {
                unmatched.Add(Entry(page, block, "text-mismatch"));
                continue;
            }

            var start = ExpectedStart(block, page.Page) ?? 0;
            // A page that opens inside a later paragraph of a multi-paragraph block has no line
            // number of its own; it counts when Hancom's page opens inside the same block.
            if (block.ParagraphCount > 1 && start > 0)
            {
                var first = measured.FirstOrDefault(m => m.Page == page.Page)?.Pieces.FirstOrDefault();
                if (first is not null && Same(first, block) && (first.BodyPara != block.BodyPara || (first.Start ?? 0) > 0))
                {
                    found++;
                    matched++;
                }
                else
                    unmatched.Add(Entry(page, block, "break-moved"));
                continue;
            }

            if (Locate(measured, block, start) is not { } at)
            {
                unmatched.Add(Entry(page, block, "not-found"));
                continue;
            }

            var (hancomPage, index) = at;
            var piece = hancomPage.Pieces[index];
            var entry = Entry(page, block, "");
            entry["start"] = start;
            entry["hancomStart"] = piece.Start;
            if (index == 0 && (piece.Start ?? 0) == start)
            {
                found++;
                if (hancomPage.Page == page.Page)
                {
                    matched++;
                    continue;
                }
                entry["reason"] = "page-shift";
                entry["hancomPage"] = hancomPage.Page;
            }
            else
            {
                // The line (or row) sits in the last piece of a Hancom page: Hancom kept it on that
                // page, so this CellDocs page is Hancom's next one.
                var last = index == hancomPage.Pieces.Count - 1;
                entry["hancomPage"] = last ? hancomPage.Page + 1 : hancomPage.Page;
                entry["reason"] = block.IsTable ? TableReason(block, start, piece, measured, rowSpans, unsplittable)
                    : last && !block.IsPicture ? LastLineReason(hancomPage, index, start, before)
                    : "break-moved";
            }
            unmatched.Add(entry);
        }

        var rules = unmatched.Where(IsRuleDiff).Select(e => (int)e!["page"]!).ToList();
        var ends = FitLines.Compare(sidecar, hancomStarts, invalid);
        var result = new JsonObject
        {
            ["schema"] = FitSidecar.ResultSchema,
            ["version"] = version,
            ["hancom"] = hancom,
            ["pagesTotal"] = sidecar.Pages.Count,
            ["pagesMatched"] = matched,
            ["hancomPages"] = measured.Count,
            ["breaksFound"] = found,
            ["ruleDiffs"] = rules.Count,
            // A rule difference shifts everything after it, so later mismatches may only follow
            // from it.
            ["pagesAfterRuleDiff"] = rules.Count == 0 ? 0
                : unmatched.Count(e => !IsRuleDiff(e) && (int)e!["page"]! > rules.Min()),
            ["linesDiffer"] = LineDiffs(sidecar, body, lineCounts, invalid).Count,
        };
        if (ends.Count > 0)
            result["lineEnds"] = FitLines.Summary(ends);
        result["unmatched"] = unmatched;
        return result;
    }

    /// <summary>셀독스에서 그 쪽이 블록의 몇째 줄(표는 몇째 행)에서 시작하는가. 블록이 그 쪽에 없거나 모르면 null.</summary>
    public static int? ExpectedStart(FitBlock block, int page)
    {
        var fragment = block.Expected.FirstOrDefault(e => e.Page == page);
        if (fragment is null || block.IsPicture)
            return null;
        if (block.IsTable)
            return fragment.RowStart;
        // A paragraph continues on this page after the lines its earlier pages hold.
        return block.Expected.Any(e => e.Page < page) ? Lines(block, page) : 0;
    }

    /// <summary>
    /// 줄 수가 셀독스와 다른 본문 문단(한 문단짜리 문단 블록만, 문단마다 하나). <paramref name="invalid"/>가
    /// 없으면 본문과 맞지 않는 블록을 여기서 가린다.
    /// </summary>
    public static List<LineDiff> LineDiffs(FitSidecar sidecar, IReadOnlyList<HwpxBodyParagraph> body,
        IReadOnlyDictionary<int, int> lineCounts, ISet<string>? invalid)
    {
        invalid ??= Invalid(sidecar, body);
        var diffs = new List<LineDiff>();
        var seen = new HashSet<int>();
        foreach (var block in sidecar.Blocks.DistinctBy(b => b.BlockId))
        {
            if (block.IsTable || block.IsPicture || block.ParagraphCount != 1 || block.BodyPara is not { } para
                || invalid.Contains(block.BlockId) || Lines(block, null) is not { } expected
                || !lineCounts.TryGetValue(para, out var lines) || lines == expected || !seen.Add(para))
                continue;
            diffs.Add(new LineDiff(block, para, expected, lines));
        }
        return diffs;
    }

    /// <summary>블록이 <paramref name="beforePage"/> 앞 쪽들에(null이면 모든 쪽에) 가진 줄 수. 모르는 조각이 있으면 null.</summary>
    private static int? Lines(FitBlock block, int? beforePage)
    {
        if (block.Expected.Count == 0)
            return null;
        var sum = 0;
        foreach (var fragment in block.Expected.Where(e => beforePage is null || e.Page < beforePage))
        {
            if ((fragment.LineCount ?? fragment.Lines?.Count) is not { } count)
                return null;
            sum += count;
        }
        return sum;
    }

    /// <summary>문서 본문과 맞지 않는 블록: 문단 글자가 다르거나, 그 문단에 그 표·그림이 없다. 대조하지 않는다.</summary>
    private static HashSet<string> Invalid(FitSidecar sidecar, IReadOnlyList<HwpxBodyParagraph> body)
    {
        var invalid = new HashSet<string>();
        foreach (var block in sidecar.Blocks)
        {
            if (block.BodyPara is not { } at)
                continue;
            var paragraph = at >= 0 && at < body.Count ? body[at] : null;
            // The length only fits a one-paragraph block; a longer block is checked by its head.
            var fits = paragraph is not null && (block.IsTable ? paragraph.Tables > (block.NthInPara ?? 0)
                : block.IsPicture ? paragraph.Pictures > (block.NthInPara ?? 0)
                : FitText.Matches(block.TextHead, block.ParagraphCount == 1 ? block.TextLength : null, paragraph.Text));
            if (!fits)
                invalid.Add(block.BlockId);
        }
        return invalid;
    }

    /// <summary>한글 쪽들에서 블록의 그 줄(표는 행)이 든 조각: 시작이 그 줄 이하인 마지막 조각.</summary>
    private static (FitMeasuredPage Page, int Index)? Locate(IReadOnlyList<FitMeasuredPage> pages, FitBlock block, int start)
    {
        (FitMeasuredPage, int)? found = null;
        foreach (var page in pages)
            for (var i = 0; i < page.Pieces.Count; i++)
                if (Same(page.Pieces[i], block) && page.Pieces[i].BodyPara == block.BodyPara && (page.Pieces[i].Start ?? 0) <= start)
                    found = (page, i);
        return found;
    }

    /// <summary>한글 조각이 그 블록의 것인가(문단 블록은 그 블록이 걸친 문단 가운데 하나).</summary>
    private static bool Same(FitPiece piece, FitBlock block) => block.BodyPara is { } para && (block.IsTable
        ? piece.Kind == "table" && piece.BodyPara == para && piece.Nth == (block.NthInPara ?? 0)
        : block.IsPicture
            ? piece.Kind == "picture" && piece.BodyPara == para && piece.Nth == (block.NthInPara ?? 0)
            : piece.Kind == "paragraph" && piece.BodyPara >= para && piece.BodyPara < para + block.ParagraphCount);

    /// <summary>
    /// 표가 셀독스와 다른 행에서 나뉜 까닭: 한글이 나누지 않는 표를 셀독스가 나눴거나, 어느 한쪽의 나눔 행이
    /// 병합 행 안에 든다(규칙 차이). 표가 같은 행에서 시작하지만 앞에 다른 것이 있으면 쪽나눔이 옮은 것이다.
    /// </summary>
    private static string TableReason(FitBlock block, int start, FitPiece piece, IReadOnlyList<FitMeasuredPage> pages,
        IReadOnlyDictionary<(int BodyPara, int Nth), IReadOnlyList<(int Row, int RowSpan)>> rowSpans,
        IReadOnlySet<(int BodyPara, int Nth)> unsplittable)
    {
        if ((piece.Start ?? 0) == start)
            return "break-moved";
        var key = (block.BodyPara!.Value, block.NthInPara ?? 0);
        if (start > 0 && unsplittable.Contains(key))
            return RuleDiff + "unsplittable-table";
        // Hancom's own split nearest the expected one: the row where the table's next piece starts.
        var split = pages.SelectMany(p => p.Pieces)
            .Where(p => Same(p, block) && (p.Start ?? 0) > (piece.Start ?? 0))
            .Select(p => p.Start).FirstOrDefault();
        static bool Inside((int Row, int RowSpan) span, int? row) => row > span.Row && row < span.Row + span.RowSpan;
        return rowSpans.TryGetValue(key, out var spans) && spans.Any(s => Inside(s, start) || Inside(s, split))
            ? RuleDiff + "rowspan-break"
            : "table-break";
    }

    /// <summary>
    /// 한글이 셀독스의 다음 쪽 첫 줄을 제 쪽 끝에 담은 까닭. 그 줄이 셀독스가 앞 쪽 끝에 남긴 빈 자리에 줄
    /// 높이로는 들어가는데 셀독스가 넘겼으면, 쪽 끝 줄의 줄 간격을 세지 않는 한글과의 규칙 차이다. 그렇지 않으면
    /// 한글의 쪽이 그 앞에서 덜 찼다(page-underflow).
    /// </summary>
    private static string LastLineReason(FitMeasuredPage page, int index, int start, FitPage? before)
    {
        var piece = page.Pieces[index];
        var line = start - (piece.Start ?? 0);
        if (piece.LineBottomsMm is not { } bottoms || line < 0 || line >= bottoms.Count)
            return "page-underflow";
        double? above = line > 0 ? bottoms[line - 1]
            : index > 0 && page.Pieces[index - 1].LineBottomsMm is { Count: > 0 } previous ? previous[^1]
            : null;
        return above is { } top && before?.BottomWhitespaceMm is { } room
            && bottoms[line] - top <= room + FitRun.GapToleranceMm
            ? RuleDiff + "last-line-spacing"
            : "page-underflow";
    }

    private static bool IsRuleDiff(JsonNode? entry) =>
        ((string?)entry?["reason"])?.StartsWith(RuleDiff, StringComparison.Ordinal) == true;

    private static JsonObject Entry(FitPage page, FitBlock? block, string reason) => new()
    {
        ["page"] = page.Page,
        ["blockId"] = page.FirstBlockId,
        ["kind"] = block?.Kind,
        ["bodyPara"] = block?.BodyPara,
        ["reason"] = reason,
    };
}
