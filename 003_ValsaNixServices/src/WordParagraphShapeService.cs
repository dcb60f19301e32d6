/*
 * Immutable records that describe a paragraph's layout values, one paragraph change with optional
 * before and after values and table-cell location, and a scope of cells, paragraphs, column and
 * rows.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record ParagraphShapeValues(
    string Align,
    double IndentPt,
    double LeftMarginPt,
    int? LineSpacing,
    bool PageBreakBefore = false,
    bool KeepWithNext = false,
    double SpaceBeforePt = 0,
    double SpaceAfterPt = 0);

public sealed record ParagraphShapeChange(
    int List,
    int Paragraph,
    string Status,
    ParagraphShapeValues? Before = null,
    ParagraphShapeValues? After = null,
    int? LineCount = null,
    string Text = null)
{
    /// <summary>Optional table/cell coordinates of the changed paragraph.</summary>
    public int? TableIndex { get; init; }
    public int? CellIndex { get; init; }
    public string? Cell { get; init; }
}

/// <summary>
/// Only Cells and Paragraphs are required. FromRow defaults to 0, and the other members default to
/// null.
/// </summary>
public sealed record ParagraphShapeScope(
    IReadOnlyList<(int ColumnTable, int CellPara)> Cells,
    IReadOnlyList<(int List, int Paragraph)> Paragraphs,
    int? ColumnTable = null,
    int? Column = null,
    int FromRow = 0,
    int? ToRow = null,
    int? StyleId = null);
