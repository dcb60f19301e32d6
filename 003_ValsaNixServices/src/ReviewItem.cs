using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// 심사자 가이드 review results, one per place where something on the checklist matched.
/// </summary>
public sealed record ReviewItem(string Kind, string Text)
{
    /// <summary>List number where the finding starts.</summary>
    public int? List { get; init; }

    /// <summary>
    /// Paragraph number where the finding starts; ToParagraph marks where a run of reported
    /// paragraphs ends.
    /// </summary>
    public int? Paragraph { get; init; }

    /// <summary>Where a run of reported paragraphs ends.</summary>
    public int? ToParagraph { get; init; }

    /// <summary>Ordinal of the table among the document's tables, in document order.</summary>
    public int? TableIndex { get; init; }

    /// <summary>Cell within the table.</summary>
    public int? CellIndex { get; init; }

    /// <summary>What was found.</summary>
    public string? Match { get; init; }

    /// <summary>Page number in the document.</summary>
    public int? Page { get; init; }

    /// <summary>The page number as printed.</summary>
    public int? DisplayPage { get; init; }

    /// <summary>Memo number.</summary>
    public int? MemoNumber { get; init; }

    /// <summary>Additional note for the finding.</summary>
    public string? Note { get; init; }

    /// <summary>Stable identity of the finding.</summary>
    public string? Code { get; init; }

    /// <summary>&quot;error&quot; (red) or &quot;warn&quot; (yellow).</summary>
    public string? Severity { get; init; }

    /// <summary>
    /// &quot;수정 방법 복사&quot; for this finding.
    /// </summary>
    public ReviewFix? Fix { get; init; }
}

/// <summary>Options for a review run: the placeholder and figure caption patterns and the guide colours.</summary>
public sealed record ReviewOptions(string PlaceholderPattern, string FigureCaptionPattern, IReadOnlyList<string>? GuideColors)
{
    /// <summary>Default pattern for placeholder text.</summary>
    public const string DefaultPlaceholders = @"ㅇ{2,}|○{2,}|◯{2,}|O{3,}|Ｏ{2,}|X{3,}|ㅁ{2,}|△{2,}|\(\s{2,}\)|（\s{2,}）|\[\s{2,}\]";

    /// <summary>Default pattern for a figure caption line.</summary>
    public const string DefaultFigureCaption = @"^\s*(\[\s*그림\s*\]|<\s*그림|【\s*그림|그림\s*\d)";

    /// <summary>
    /// A fresh instance on every read, with no guide colours set; both patterns are the defaults
    /// above and are meant to be used as regular expressions.
    /// </summary>
    public static ReviewOptions Default => new(DefaultPlaceholders, DefaultFigureCaption, null);
}
