using System.Text.Json.Nodes;

namespace ValsaNix.Services;

/// <summary>세션(=문서.파라미터.MSG_KEY)마다 AI가 실제로 읽은 식별자(표/셀/문단 번호) 목록.

/// 1차 읽기에 나온 것만 다음 호출에 인자로 올 수 있으므로 값은 "첫 관찰 원천" 한 줄이면 충분하다.</summary>
public sealed class McpIdSources
{
    private readonly Dictionary<(string, string), string> _seen = [];   // (문서, 식별자) → 원천 도구
    private readonly object _gate = new();
    private const int MaxIds = 200_000;

    /// <summary>이름표 있는 인자에서 식별자를 뽑는다(전역으로 고유해 평탄화해도 정확하다 — 검증에서만 쓴다).
    /// tableIndex로 셀 인덱스만 올 수도 있어 c:<테이블>:<셀>은 get_tables "cells"에서 따로 학습한다.</summary>
    public static List<string> Named(JsonNode? args)
    {
        var ids = new List<string>();
        if (args is not JsonObject o)
        {
            return ids;
        }
        if (Int(o["tableIndex"]) is int t && Int(o["cellIndex"]) is int cell)
        {
            ids.Add($"c:{t}:{cell}");
        }
        if (Int(o["list"]) is int l && (Int(o["para"]) ?? Int(o["paragraph"])) is int p)
        {
            ids.Add($"p:{l}:{p}");
        }
        return ids;
    }

    /// <summary>(문서, 식별자)로 처음 관찰한 원천 도구를 찾는다.
    /// null = 인자에 식별자 없음, "unseen" = 식별자가 있는데 이 문서에서 관찰된 적 없음.</summary>
    public string? SourceOf(string document, JsonNode? args)
    {
        var ids = Named(args);
        if (ids.Count == 0)
        {
            return null;
        }
        lock (_gate)
        {
            foreach (var id in ids)
            {
                // The first named identifier that was seen decides. A cell id that was seen still
                // returns its source even if the paragraph id in the same call was never seen.
                if (_seen.TryGetValue((document ?? "", id), out var source))
                {
                    return source;
                }
            }
        }
        return "unseen";
    }

    public static readonly HashSet<string> Readers = ["get_page_layout", "get_document_layout", "get_cell_lines", "get_tables", "get_structure", "get_paragraph_lines", "inspect_table_layout", "get_text", "resolve_ref", "report_layout_issue"];
    // get_text 도 셀 좌표 주소(c:N:C)를 반환하므로 reader 로 학습한다.

    /// <summary>읽기 도구의 결과 JSON에서 식별자를 학습한다.</summary>
    public void Learn(string document, string tool, string resultText)
    {
        // Only reader tools teach identifiers, and only results that begin with "[" or "{" are
        // parsed, so error text or plain text is ignored.
        if (!Readers.Contains(tool) || resultText.Length == 0 || resultText[0] is not ('[' or '{'))
        {
            return;
        }
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(resultText);
        }
        catch
        {
            return;
        }
        var found = new HashSet<string>();
        // get_tables lists cells by position without a cellIndex field, so each position c becomes
        // c:<index>:c here. Two cells under table 3 give c:3:0 and c:3:1.
        if (tool == "get_tables" && root is JsonArray tables)
        {
            foreach (var t in tables)
            {
                if (Int(t?["index"]) is not int ti)
                {
                    continue;
                }
                if (t?["cells"] is JsonArray cells)
                {
                    for (var c = 0; c < cells.Count; c++)
                    {
                        found.Add($"c:{ti}:{c}");
                    }
                }
            }
        }
        Walk(root, null, found);
        lock (_gate)
        {
            // Once more than MaxIds entries exist, everything is forgotten at once rather than
            // trimmed, and later edits report "unseen" until the document is read again.
            if (_seen.Count > MaxIds)
            {
                _seen.Clear();
            }
            foreach (var id in found)
            {
                // TryAdd keeps the first tool that showed an identifier; later reads never
                // overwrite it.
                _seen.TryAdd((document ?? "", id), tool);   // 두 단계 키 — SourceOf 와 짝
            }
        }
    }

    private static void Walk(JsonNode? node, int? table, HashSet<string> found)
    {
        switch (node)
        {
            case JsonObject o:
                // A table index found on an object is passed down to nested objects, so a
                // cellIndex deep inside a table entry still pairs with that table.
                if ((Int(o["tableIndex"]) ?? Int(o["tablePlacement"]?["tableIndex"]) ?? table) is int ti)
                {
                    table = ti;
                    if (Int(o["cellIndex"]) is int ci)
                    {
                        found.Add($"c:{ti}:{ci}");
                    }
                }
                if (Int(o["list"]) is int l && (Int(o["para"]) ?? Int(o["paragraph"])) is int p)
                {
                    found.Add($"p:{l}:{p}");
                }
                foreach (var (_, v) in o)
                {
                    Walk(v, table, found);
                }
                break;
            case JsonArray a:
                foreach (var v in a)
                {
                    Walk(v, table, found);
                }
                break;
        }
    }

    private static int? Int(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
}
