/*
 * Declares immutable records that carry paragraph layout data: page-break outcomes, printed page
 * numbers, character formatting and full paragraph details.
 */
namespace ValsaNix.Services;

public sealed record PageBreakResult(int List, int Paragraph, string Status, int? PageBefore, int? PageAfter, int ParagraphsBefore, int ParagraphsAfter, string Text)
{
    /// <summary>
    /// Note is not a positional parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public string? Note { get; init; }
}

public sealed record PrintedPageNumber(int Page, int? Number, string? Label, string Format, string Shown, int Section, string NotShown);
public sealed record ParagraphCharLook(string Font, double? SizePt, bool Bold, bool Italic, string Color);
/// <summary>
/// DisplayPage and Controls default to null when callers omit them.
/// </summary>
public sealed record ParagraphInfo(
    int List,
    int Paragraph,
    string Text,
    ParagraphStyleRef Style,
    ParagraphShapeValues Shape,
    ParagraphCharLook Look,
    int? Page,
    bool StartsPage,
    int? DisplayPage = null,
    IReadOnlyList<ParagraphControl>? Controls = null);
