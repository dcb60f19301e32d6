/*
 * Immutable records hold a document's rendered layout, grouping lines into paragraphs with page
 * spans and bundling those paragraphs into one report.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// HWP 문서 작업을 위한 PDF 렌더링 기반 페이지 레이아웃 결과.
/// </summary>
public sealed record RenderedLine(
    int List,
    int Paragraph,
    int Start,
    int End,
    int Page,
    string Text,
    int? DisplayPage = null);

public sealed record RenderedParagraph(
    int List,
    int Paragraph,
    int FirstPage,
    int LastPage,
    IReadOnlyList<RenderedLine> Lines,
    bool ShortLastLine,
    bool TailOnNextPage);

/// <summary>
/// LineCount is stored apart from Paragraphs, and nothing here checks that it matches the lines
/// they hold.
/// </summary>
public sealed record RenderedLayoutReport(
    int DocumentId,
    string Basis,
    IReadOnlyList<RenderedParagraph> Paragraphs,
    int LineCount,
    bool Truncated,
    string? NextCursor,
    long ElapsedMs);
