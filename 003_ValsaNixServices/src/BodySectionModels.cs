using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>List of body sections from the analysis (sectionInfo).</summary>
public sealed record BodySection(
    int SectionIndex,
    int FirstParagraph,
    int Paragraphs,
    string FirstText,
    SectionPageSetup PageSetup);

/// <summary>
/// Result of redistributing body sections (Applied can be false: error / no change).
/// Used by both the editor GUI and (maybe) CLI; lives in one place.
/// </summary>
public sealed record MergeSectionResult(
    bool Applied,
    int SectionIndex,
    IReadOnlyList<BodySection> Before,
    IReadOnlyList<BodySection> After,
    int PagesBefore,
    int? PagesAfter,
    int ParagraphsBefore,
    int? ParagraphsAfter,
    // the two sectionDef that remained physically in the 'after', and the combined definition
    SectionPageSetup Keeps,
    SectionPageSetup Drops,
    SectionPageSetup MergedPartNow)
{
    /// <summary>
    /// Free-form explanation, mainly useful when Applied is false (error or nothing changed);
    /// PagesAfter and ParagraphsAfter may then be null while Before counts stay set.
    /// </summary>
    public string? Note { get; init; }
}

/// <summary>
/// Request for ONE outline edit (GUI replacement for CLI --outline-* options).
/// StyleId: existing id (int) in header refList (from StyleCatalog / CLI --outline-style-id).
/// Shape: height/offset/line (&lt;hh:charPr&gt;) — applied with the style; if StyleId is null,
///        the field charShapeIds are updated to match the existing shape with that style or  added as a new shape.
/// </summary>
public sealed record OutlineEdit(
    string Id,
    int Paragraph,
    string MarkerFrom,
    string MarkerTo,
    bool RemoveLeadingSpaces,
    int? StyleId,
    CharShapeRequest Shape)
{
    /// <summary>"keep" / "nextLevel" / "continuous" (default: keep — CLI's default).</summary>
    public string Numbering { get; init; } = "keep";

    /// <summary>OverrideNumber level (0-based; only for nextLevel when the scheme sequence needs to be overridden).</summary>
    public int Level { get; init; } = 0;

    /// <summary>If not empty: expected marker text (MarkerTo) of the number — if it doesn't match, the field is skipped.</summary>
    public string? NumberLabel { get; init; }
}

/// <summary>Result of outline editing (Applied/Skipped based on tags in CLI, now directly as a list).</summary>
public sealed record OutlineEditResult(
    string Id,
    int Paragraph,
    IReadOnlyList<string> Applied,
    IReadOnlyList<(string Tag, string Reason)> Skipped)
{
    /// <summary>
    /// Filled only when NumberLabel was given; Expected holds that label and Actual the marker text
    /// found, so a mismatch explains why the field was skipped.
    /// </summary>
    public string? NumberLabelExpected { get; init; }
    /// <summary>
    /// Can differ from Expected only in case of a skip; compare both before reporting the edit as
    /// applied.
    /// </summary>
    public string? NumberLabelActual { get; init; }
}
