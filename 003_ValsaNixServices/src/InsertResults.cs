/*
 * Immutable result records that carry the outcome of insert operations and a memo's details; each
 * fixes its core values in the positional constructor, while the optional extras are init-only
 * properties set with object-initializer syntax.
 */
namespace ValsaNix.Services;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// insert 결과를 GUI용 typed로 변환한 DTO.
/// </summary>
public sealed record InsertAfterResult(
    int Inserted,
    IReadOnlyList<HangingIndentResult> Indents,
    IReadOnlyList<InsertedParagraph> Paragraphs,
    int OutsideScope)
{
    /// <summary>
    /// Stays null unless the creator sets it in an initializer.
    /// </summary>
    public IReadOnlyList<ParagraphShapeChange>? ParagraphShapes { get; init; }
    public IReadOnlyList<StyleFix>? StyleApplied { get; init; }
    public int SplitTail { get; init; }
    public UndoBlockBefore UndoBefore { get; init; }
}

/// <summary>
/// Each count comes as a before/after pair, so the change is the difference, e.g. PagesBefore 3 and
/// PagesAfter 5 means two pages were added.
/// </summary>
public sealed record InsertFileResult(
    int NewFrom,
    int NewTo,
    int ParagraphsBefore,
    int ParagraphsAfter,
    int PagesBefore,
    int PagesAfter,
    int SectionsBefore,
    int SectionsAfter,
    int? Section,
    string FirstText,
    string LastText)
{
    /// <summary>
    /// Declared as object, so System.Text.Json writes it using its runtime type.
    /// </summary>
    public object? PageSetup { get; init; }
    public string? Note { get; init; }
    public string? Info { get; init; }
}

/// <summary>한글 메모 1개.</summary>
public sealed record HwpMemo(
    int Number,
    string Id,
    string? Author,
    string? CreatedAt,
    string Text,
    string? AnchorText,
    string Where,
    int Section,
    int? Paragraph,
    int? Table,
    int? Cell,
    int? Row,
    int? Col)
{
    /// <summary>
    /// Redeclaring the positional Id lets the attribute apply, so System.Text.Json leaves Id out of
    /// the JSON.
    /// </summary>
    [JsonIgnore]
    public string Id { get; init; } = Id;
}
