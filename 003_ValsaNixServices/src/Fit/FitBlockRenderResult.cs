using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValsaNix.Services.Fit
{
    /// <summary>
    /// One reference block (paragraph, table or picture) with its expected page slices in Expected;
    /// Kind is compared against the literals "table" and "picture", so the JSON values must match
    /// exactly in case and spelling.
    /// </summary>
    public sealed record FitBlock(
        [property: JsonPropertyName("blockId"   )] string BlockId,
        [property: JsonPropertyName("kind"      )] string Kind,
        [property: JsonPropertyName("paragraphType")] string? ParagraphType,
        [property: JsonPropertyName("section"   )] int? Section,
        [property: JsonPropertyName("para"      )] int? Para,
        [property: JsonPropertyName("paraEnd"   )] int? ParaEnd,
        [property: JsonPropertyName("bodyPara"  )] int? BodyPara,
        [property: JsonPropertyName("nthInPara" )] int? NthInPara,
        [property: JsonPropertyName("tableOrdinal")] int? TableOrdinal,
        [property: JsonPropertyName("textHead"  )] string? TextHead,
        [property: JsonPropertyName("textLength")] int? TextLength,
        [property: JsonPropertyName("tableRows" )] int? TableRows,
        [property: JsonPropertyName("headerRows")] int? HeaderRows,
        [property: JsonPropertyName("expected"  )] IReadOnlyList<FitFragment> Expected)
    {
        /// <summary>Number of paragraphs the block spans (1 unless it is a multi-paragraph span).</summary>
        public int ParagraphCount =>
            Para is int p && ParaEnd is int pe && pe > p ? pe - p : 1;

        /// <summary>Table cells from the reference sidecar (empty for paragraph blocks or
        /// when the sidecar carries no cells).</summary>
        [property: JsonPropertyName("cells")]
        public IReadOnlyList<FitCell> Cells { get; init; } = Array.Empty<FitCell>();

        /// <summary>True when this block's expected fragments do not carry a per-line
        /// list. Such a block is excluded from per-line geometry comparison because the
        /// reference has no line data to compare against. Defaults to false.</summary>
        [property: JsonPropertyName("linesUnaligned")]
        public bool LinesUnaligned { get; init; } = false;

        /// <summary>Reference per-row heights (mm) for the table row-height comparison: every
        /// row maps to its total height across the page slices. Null for non-table blocks or
        /// when a fragment has no row data.</summary>
        public IReadOnlyDictionary<int, double>? RowHeights =>
            Kind == "table" && Expected.Count > 0 &&
            Expected.All(e => e.Rows is { Count: > 0 })
                ? Expected.SelectMany(e => e.Rows!)
                          .GroupBy(r => r.Row)
                          .ToDictionary(g => g.Key, g => g.Sum(r => r.HeightMm))
                : null;

        /// <summary>Flattened per-paragraph line list across all page slices (a split paragraph
        /// spans several slices). Null when the sidecar has no line data for this block.</summary>
        public IReadOnlyList<FitLine>? Lines =>
            Expected.Count > 0 && Expected.All(e => e.Lines is { Count: > 0 })
                ? Expected.SelectMany(e => e.Lines!).ToList()
                : null;

        /// <summary>True when the block is a table.</summary>
        public bool IsTable => Kind == "table";

        /// <summary>True when the block is a picture.</summary>
        public bool IsPicture => Kind == "picture";
    }

    /// <summary>
    /// One page slice of a block. For tables, rows that continue across slices reappear here with
    /// the same Row number, so FitBlock.RowHeights sums them: row 3 at 4.0 mm on page 1 and 2.5 mm
    /// on page 2 gives 6.5 mm. Rows and Lines are all-or-nothing at the block level: if any slice
    /// lacks them, the block-level total or list is null rather than partial.
    /// </summary>
    public sealed record FitFragment(
        [property: JsonPropertyName("page"       )] int Page,
        [property: JsonPropertyName("lineCount"  )] int? LineCount,
        [property: JsonPropertyName("rowStart"   )] int? RowStart,
        [property: JsonPropertyName("rowEnd"     )] int? RowEnd,
        [property: JsonPropertyName("repeatedHeaderRows")] int? RepeatedHeaderRows,
        [property: JsonPropertyName("topMm"      )] double? TopMm,
        [property: JsonPropertyName("heightMm"   )] double? HeightMm)
    {
        /// <summary>Per-line geometry for the slice. Null when the sidecar carries no line data.</summary>
        [property: JsonPropertyName("lines")]
        public IReadOnlyList<FitLine>? Lines { get; init; }

        /// <summary>True when the reference sidecar explicitly declared its line data unaligned
        /// for this slice. Defaults to false.</summary>
        [property: JsonPropertyName("linesUnaligned")]
        public bool LinesUnaligned { get; init; } = false;

        /// <summary>Per-row heights (mm) of a table-kind block's fragment (present only in
        /// sidecars that carry row data).</summary>
        [property: JsonPropertyName("rows")]
        public IReadOnlyList<FitRowHeight>? Rows { get; init; }
    }

    /// <summary>One table row's measured height inside a fragment.</summary>
    public sealed record FitRowHeight(
        [property: JsonPropertyName("row")] int Row,
        [property: JsonPropertyName("heightMm")] double HeightMm);
}
