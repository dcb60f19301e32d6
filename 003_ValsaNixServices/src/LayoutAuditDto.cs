/*
 * Immutable records that describe a layout dump: page size and margins in millimetres, plus
 * paragraphs whose lines can also sit inside numbered sub-lists of sub-paragraphs.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>한컴 페이지별 레이아웃 덤프(하네스 전용) 스키마.</summary>
public sealed record LayoutAuditPage(
    int Section,
    double WidthMm,
    double HeightMm,
    bool Landscape,
    double LeftMm,
    double RightMm,
    double TopMm,
    double BottomMm,
    double TextWidthMm);

/// <summary>
/// Holds the lines of one paragraph inside a sub-list, keyed by that paragraph's number.
/// </summary>
public sealed record LayoutAuditSubParagraph(
    int Paragraph,
    IReadOnlyList<LayoutAuditLine> Lines);

/// <summary>
/// One nested list, identified by its number and control string, that holds its paragraphs.
/// </summary>
public sealed record LayoutAuditSubList(
    int List,
    string Control,
    IReadOnlyList<LayoutAuditSubParagraph> Paragraphs);

/// <summary>
/// Fields such as TableIndex, LastLineFill and MatchesSaved are nullable, so a paragraph can leave
/// them null when no value is recorded.
/// </summary>
public sealed record LayoutAuditParagraph(
    string Location,
    int? TableIndex,
    int? CellIndex,
    string Cell,
    int Paragraph,
    int? ComList,
    int? ComParagraph,
    string Text,
    int LineCount,
    double? LastLineFill,
    double? EstimatedLines,
    bool? MatchesSaved,
    int[] SavedStarts,
    bool ShortLastLine,
    bool TailOnNextPage,
    IReadOnlyList<LayoutAuditLine> Lines,
    string Note);
