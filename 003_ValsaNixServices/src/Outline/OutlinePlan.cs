namespace ValsaNix.Services.Outline;

/// <summary>
/// One paragraph's row in the outline plan: its level and style before and after, and the changes made.
/// </summary>
public sealed record OutlinePlanRow(
    string Id,
    int Paragraph,
    string MarkerLabel,
    string Text,
    string Rule,
    double? Confidence,
    IReadOnlyList<string> Flags,
    int? LevelBefore,
    int? LevelAfter,
    OutlineLevelStyle StyleBefore,
    int LeadingSpacesBefore,
    OutlineLevelStyle StyleAfter,
    string Numbering,
    IReadOnlyList<string> Changes,
    bool Review)
{
    /// <summary>
    /// These are init-only, so they can be set with an object initializer without widening the
    /// positional constructor.
    /// </summary>
    public int? Page { get; init; }
    public int? DisplayPage { get; init; }
    /// <summary>
    /// Null when the row has no marker change recorded.
    /// </summary>
    public OutlineMarkerChange? Marker { get; init; }
}

/// <summary>What the body-text rewrite did to the paragraph's leading marker characters.</summary>
public sealed record OutlineMarkerChange(string From, string To, string Reason, bool Review, string? Skipped = null);
