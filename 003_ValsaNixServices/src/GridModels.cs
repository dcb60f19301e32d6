/*
 * Immutable records model a table grid parsed from observation JSON. FromJson builds its cells and
 * paragraphs, defaulting missing spans to 1 and header to false. RefCells turns each cell into a
 * reference cell holding its non-table paragraph text. GridValue holds one cell's lines and kinds
 * under its row and column labels.
 */
using System.Text.Json.Nodes;

namespace ValsaNix.Services;

public sealed record GridParagraph(string Text, string? Kind = null);

public sealed record GridCell(
    int Row,
    int Col,
    IReadOnlyList<GridParagraph> Paragraphs,
    int RowSpan = 1,
    int ColSpan = 1,
    bool Header = false);

/// <summary>관찰 JSON(rows/columns/cells[].paragraphs[])에서 읽은 표 격자.</summary>
public sealed record TableGridModel(int Rows, int Columns, IReadOnlyList<GridCell> Cells, int? HeaderRows = null)
{
    /// <summary>
    /// A missing rows, columns, cells, row, col or paragraphs entry makes parsing fail, while a
    /// missing text becomes an empty string.
    /// </summary>
    public static TableGridModel FromJson(JsonNode g) => new(
        (int)g["rows"]!, (int)g["columns"]!,
        g["cells"]!.AsArray().Select(c => new GridCell(
            (int)c!["row"]!, (int)c!["col"]!,
            c!["paragraphs"]!.AsArray().Select(p => new GridParagraph((string?)p!["text"] ?? "", (string?)p!["kind"])).ToList(),
            (int?)c!["rowSpan"] ?? 1, (int?)c!["colSpan"] ?? 1, (bool?)c!["header"] ?? false)).ToList(),
        (int?)g["headerRows"]);

    /// <summary>셀마다 표 문단을 뺀 텍스트 줄로 참조 셀을 만든다.</summary>
    public TableRefCell[] RefCells() => Cells
        .Select(c => new TableRefCell(c.Row, c.Col, c.Paragraphs.Where(p => p.Kind != "table").Select(p => p.Text).ToList()))
        .ToArray();
}

/// <summary>
/// KindNode gives ["a","a"] as "a" and ["a","b"] as an array, and an empty Kinds list gives an
/// empty array.
/// </summary>
public sealed record GridValue(
    int Row, int Col, string RowLabel, string ColLabel,
    IReadOnlyList<string> Lines, IReadOnlyList<string> Kinds, IReadOnlyList<string> Refs)
{
    // kind가 모두 같으면 단일 값, 아니면 kind 배열.
    public JsonNode KindNode => Kinds.Distinct().Count() == 1 ? JsonValue.Create(Kinds[0])! : new JsonArray(Kinds.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray());
}
