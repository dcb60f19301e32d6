/*
 * Immutable record holding the outcome for one table cell: where it sits, its text, page and line
 * counts, per-line entries, timing, and optional layout and style results supplied through object
 * initializers. Positional values are fixed at construction, while the init-only extras stay null
 * unless a caller sets them. Members marked JsonIgnore are left out of JSON serialization.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Docnet.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValsaNix.Services;

/// <summary>
/// As a record, equality compares each member, but the Lines list is compared by reference, so two
/// results with equal line contents in different lists are unequal.
/// </summary>
public sealed record CellTextResult(
    int TableIndex,
    int CellIndex,
    string Address,
    string Text,
    int Pages,
    int LineCount,
    List<CellLine> Lines,
    bool Rebound,
    long BindMs,
    long ElapsedMs
) {
    public double? LastLineFill { get; init; }
    public IReadOnlyList<ShortLine>? ShortLastLines { get; init; }
    public double? EstimatedLines { get; init; }
    public double? SpareLines { get; init; }

    // GUI 응답에는 싣지 않는다.
    [JsonIgnore]
    public int? HeightBefore { get; init; }

    [JsonIgnore]
    public int? HeightAfter { get; init; }

    /// <summary>
    /// Defaults to true, so a result counts as applied unless an initializer sets false.
    /// </summary>
    public bool Applied { get; init; } = true;
    public int? List { get; init; }
    public IReadOnlyList<HangingIndentResult>? HangingIndents { get; init; }
    public IReadOnlyList<int>? LineBreakParagraphs { get; init; }
    public IReadOnlyList<ParagraphShapeChange>? ParagraphShapes { get; init; }

    public IReadOnlyList<StyledParagraph>? ParagraphStyles { get; init; }
    public IReadOnlyList<StyleFix>? StyleApplied { get; init; }

    // GUI 응답에는 싣지 않는다.
    [JsonIgnore]
    public UndoBlockState Undo { get; init; }
}
