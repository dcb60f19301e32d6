/*
 * Reads a JSON sidecar that records, by block ID, which body blocks land on each page and how many
 * lines they take, and turns it into immutable records. Parse first checks the root object, the
 * schema string and the source hash, and fails outright if any of these is wrong. It then collects
 * sections, blocks with their fragments and cell line predictions, spacers and pages, silently
 * skipping entries that are malformed. Load adds an existence and size check before Parse, and
 * Sha256 yields a hash string in the same lowercase form as SourceSha256. Failures come back as an
 * error string in the tuple, with Fit left null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services.Fit;

/// <summary>
/// 'bckhwp-fit/1' 사이드카의 GUI 쪽 읽기 전용 경계.
///
/// 페이지마다 어떤 본문 블록이 몇 줄 놓이는지를 블록 ID로 적은 JSON을 읽는다.
/// 파싱은 관대하게 한다(예측치가 없는 블록도 받는다).
/// </summary>
public sealed record FitSidecar(
    string SourceSha256,
    IReadOnlyList<FitSection> Sections,
    IReadOnlyList<FitBlock> Blocks,
    IReadOnlyList<FitSpacer> Spacers,
    IReadOnlyList<FitPage> Pages)
{
    /// <summary>
    /// Compared with the root "schema" value by exact ordinal equality, so a case difference or a
    /// missing or non-string value is rejected.
    /// </summary>
    public const string Schema = "mironia.bckhwp-fit/1";
    public const string ResultSchema = "mironia.bckhwp-fit-result/1";

    /// <summary>사이드카 파일 크기 상한, 8 MiB.</summary>
    public const long MaxBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Returns exactly one non-null member. Only JSON syntax errors and a non-object root are
    /// turned into the error string; other exceptions still propagate to the caller.
    /// </summary>
    public static (FitSidecar? Fit, string? Error) Parse(string json)
    {
        JsonObject root;
        try
        {
            // A root that is an array, a scalar or the literal null fails the cast, and the throw
            // routes it into the same catch as malformed JSON.
            root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("not an object");
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return (null, "invalid-sidecar: JSON이 아닙니다.");
        }

        if (Str(root["schema"]) != Schema)
        {
            return (null, "unsupported-schema");
        }

        // The hash is trimmed and lowercased before the check, so " ABC…" with 64 hex digits is
        // accepted and stored as "abc…"; 64 hex digits are the 32 bytes of a SHA-256 digest.
        var source = Str(root["source"]?["hwpxSha256"])?.Trim().ToLowerInvariant();
        if (source is null || source.Length != 64 || !source.All(Uri.IsHexDigit))
        {
            return (null, "invalid-sidecar: source.hwpxSha256이 없습니다.");
        }

        var sections = new List<FitSection>();
        foreach (var node in Items(root["sections"]))
        {
            // Sections without a non-negative integer number are dropped, and duplicate section
            // numbers are all kept in input order.
            if (Int(node["section"]) is not { } section || section < 0)
            {
                continue;
            }

            sections.Add(new FitSection(
                section,
                Num(node["pageWidthMm"]),
                Num(node["pageHeightMm"]),
                Num(node["bodyTopMm"]),
                Num(node["bodyHeightMm"]),
                Num(node["bodyLeftMm"]),
                Num(node["bodyWidthMm"])));
        }

        var blocks = new List<FitBlock>();
        foreach (var node in Items(root["blocks"]))
        {
            // Blocks with no blockId, a non-string one or an empty one are skipped, and IDs are
            // not checked for uniqueness.
            if (Str(node["blockId"]) is not { Length: > 0 } blockId)
            {
                continue;
            }

            var hwpx = node["hwpx"];
            var fragments = new List<FitFragment>();
            foreach (var item in Items(node["expected"]))
            {
                // Page numbers are 1-based, so a fragment with page 0 or no page is dropped rather
                // than failing the block.
                if (Int(item["page"]) is not { } page || page < 1)
                {
                    continue;
                }

                var fragment = new FitFragment(
                    page,
                    Int(item["lineCount"]),
                    Int(item["rowStart"]),
                    Int(item["rowEnd"]),
                    Int(item["repeatedHeaderRows"]),
                    Num(item["topMm"]),
                    Num(item["heightMm"]))
                {
                    Lines = Lines(item["lines"], page),
                    LinesUnaligned = Bool(item["linesUnaligned"]),
                    Rows = Rows(item["rows"]),
                };
                fragments.Add(fragment);
            }

            // 셀 예측치 — (행, 셀)마다 문단별 줄바꿈 예상치를 적는다.
            // 줄 예측치가 있는 문단이 없는 셀은 넣지 않는다.
            var cells = new List<FitCell>();
            foreach (var item in Items(node["cells"]))
            {
                if (Int(item["row"]) is not { } row || row < 0 || Int(item["col"]) is not { } col || col < 0)
                {
                    continue;
                }

                var paragraphs = new List<FitCellParagraph>();
                foreach (var cellParagraph in Items(item["paragraphs"]))
                {
                    if (Int(cellParagraph["nth"]) is not { } nth || nth < 0)
                    {
                        continue;
                    }

                    // No page is passed here, so each cell line must carry its own page field or
                    // the whole list becomes null.
                    var cellLines = Lines(cellParagraph["lines"], null);
                    if (cellLines is { Count: > 0 })
                    {
                        paragraphs.Add(new FitCellParagraph(nth, cellLines));
                    }
                }

                if (paragraphs.Count > 0)
                {
                    cells.Add(new FitCell(row, col, paragraphs));
                }
            }

            blocks.Add(new FitBlock(
                blockId,
                Str(node["kind"]) ?? "paragraph",
                Str(node["paragraphType"]),
                Int(hwpx?["section"]),
                Int(hwpx?["para"]),
                Int(hwpx?["paraEnd"]),
                Int(hwpx?["bodyPara"]),
                Int(hwpx?["nthInPara"]),
                Int(hwpx?["tableOrdinal"]),
                Str(node["text"]?["head"]),
                Int(node["text"]?["length"]),
                Int(node["table"]?["rows"]),
                Int(node["table"]?["headerRows"]),
                fragments)
            {
                Cells = cells,
                // linesUnaligned는 블록 단위이기도 하고 조각 단위이기도 하다.
                LinesUnaligned = Bool(node["linesUnaligned"]) || fragments.Any(fragment => fragment.LinesUnaligned),
            });
        }

        // This runs after filtering, so a blocks array in which every entry was skipped fails the
        // same way as a missing one.
        if (blocks.Count == 0)
        {
            return (null, "invalid-sidecar: blocks가 비어 있습니다.");
        }

        var spacers = new List<FitSpacer>();
        foreach (var node in Items(root["spacers"]))
        {
            var hwpx = node["hwpx"];
            // Spacers need a non-negative bodyPara, and a missing role becomes an empty string.
            if (Int(hwpx?["bodyPara"]) is not { } bodyPara || bodyPara < 0)
            {
                continue;
            }

            spacers.Add(new FitSpacer(bodyPara, Int(hwpx?["section"]), Int(hwpx?["para"]),
                Str(node["role"]) ?? "", Str(node["ownerBlockId"])));
        }

        var pages = new List<FitPage>();
        foreach (var node in Items(root["pages"]))
        {
            if (Int(node["page"]) is not { } page || page < 1)
            {
                continue;
            }

            var firstBlockId = Str(node["firstBlockId"]);
            // firstBlockId is only required to be non-empty. It is not matched against the parsed
            // blocks.
            if (firstBlockId is not { Length: > 0 })
            {
                continue;
            }

            pages.Add(new FitPage(page, firstBlockId, Str(node["endReason"]))
            {
                BottomWhitespaceMm = Num(node["bottomWhitespaceMm"]),
            });
        }

        if (pages.Count == 0)
        {
            return (null, "invalid-sidecar: pages가 비어 있습니다.");
        }

        // The pages are sorted by page number. OrderBy is stable, so duplicate page numbers keep
        // their input order.
        return (new FitSidecar(source, sections, blocks, spacers, pages.OrderBy(p => p.Page).ToList()), null);
    }

    public static (FitSidecar? Fit, string? Error) Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return (null, "invalid-sidecar: 파일이 없습니다.");
        }

        // The length is checked before reading, so an oversized file is never loaded into memory.
        // Exactly 8,388,608 bytes still passes.
        if (info.Length > MaxBytes)
        {
            return (null, "invalid-sidecar: 8 MiB를 넘습니다.");
        }

        return Parse(File.ReadAllText(path, Encoding.UTF8));
    }

    public static string Sha256(string path)
    {
        // The share flags let the file be hashed while another process has it open for writing or
        // deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.ReadWrite | FileShare.Delete);
        // Lowercase hex gives the same form that Parse stores in SourceSha256, so the two strings
        // can be compared directly.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static IReadOnlyList<FitRowHeight>? Rows(JsonNode? node)
    {
        // 행별 실제 높이 — 잘못된 행이 하나라도 있으면 목록 전체를 버린다.
        if (node is not JsonArray array)
        {
            return null;
        }

        var rows = new List<FitRowHeight>();
        foreach (var item in array)
        {
            // A missing row, a non-object item, a negative row or a negative or non-numeric height
            // rejects the entire list, not just that row.
            if (Int(item?["row"]) is not { } row || row < 0
                || Num(item?["heightMm"]) is not { } height || height < 0 || double.IsNaN(height))
            {
                return null;
            }

            rows.Add(new FitRowHeight(row, height));
        }

        return rows;
    }

    private static IReadOnlyList<FitLine>? Lines(JsonNode? node, int? page)
    {
        // 줄 예측치 — 한 조각 안에 '시작' 오름차순으로 겹치지 않는다.
        if (node is not JsonArray array)
        {
            return null;
        }

        var lines = new List<FitLine>();
        var previousEnd = 0;
        foreach (var item in Items(node))
        {
            // Lines must be in ascending, non-overlapping order. [0,5] then [5,9] is accepted,
            // while [0,5] then [4,9] gives start 4 < previousEnd 5 and returns null. previousEnd
            // starts at 0, so a negative first start is also rejected.
            if (Int(item["start"]) is not { } start || Int(item["end"]) is not { } end || start < previousEnd || end < start)
            {
                return null;
            }

            // 페이지는 조각에서 받고, 조각이 없으면(셀 문단) 줄마다 적힌 값을 쓴다.
            if ((page ?? Int(item["page"])) is not { } lineage || lineage < 1)
            {
                return null;
            }

            lines.Add(new FitLine(start, end, Str(item["tail"]), lineage));
            previousEnd = end;
        }

        return lines;
    }

    /// <summary>
    /// Only a JSON true gives true. The string "true", numbers and missing values all give false.
    /// </summary>
    private static bool Bool(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out bool flag) && flag;

    /// <summary>
    /// Null array elements are skipped, and a missing or non-array node yields an empty sequence,
    /// so callers never see null.
    /// </summary>
    private static IEnumerable<JsonNode> Items(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonNode>() : [];

    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// The integer types are tried in turn, then a whole-valued double. 7 and 7.0 give 7, while
    /// 7.5, 3e9 and strings give null.
    /// </summary>
    private static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<int>(out var whole))
        {
            return whole;
        }

        if (value.TryGetValue<long>(out var wide))
        {
            return wide is >= int.MinValue and <= int.MaxValue ? (int)wide : null;
        }

        if (value.TryGetValue<double>(out var real) && real == Math.Floor(real) && Math.Abs(real) < 2147483647d)
        {
            return (int)real;
        }

        return null;
    }

    /// <summary>
    /// Integers are accepted as doubles, and non-finite values, strings and missing nodes give
    /// null.
    /// </summary>
    private static double? Num(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<double>(out var real) && double.IsFinite(real) ? real : null;
}

/// <summary>
/// 구역의 종이·본문 창(mm).
/// </summary>
public sealed record FitSection(
    int Section,
    double? PageWidthMm,
    double? PageHeightMm,
    double? BodyTopMm,
    double? BodyHeightMm,
    double? BodyLeftMm,
    double? BodyWidthMm);
