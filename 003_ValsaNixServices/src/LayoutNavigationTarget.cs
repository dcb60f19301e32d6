/*
 * Record holding a navigation spot by list, paragraph, position and page, plus optional end,
 * texts, object type and caption flags.
 */
namespace ValsaNix.Services;

public sealed record LayoutNavigationTarget(int List, int Paragraph, int Position, int Page,
    string ParagraphText, int? EndPosition = null, string? LineText = null,
    string? HeadingText = null, bool IsPicture = false, string ObjectControlType = "gso",
    bool IsTableCaption = false, string? CaptionOwnerText = null);
