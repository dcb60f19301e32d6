/*
 * Immutable value records with no behaviour: per-paragraph features with defaults for unset
 * values, overrides keyed by fingerprint or hint, and small warning and marker tuples.
 */
namespace ValsaNix.Services.Outline;

public sealed record OutlineFeature
{
    /// <summary>
    /// Required, so every object initializer must set Id or the code does not compile.
    /// </summary>
    public required string Id { get; init; }
    public string Kind { get; init; } = "paragraph";
    public string Place { get; init; } = "body";
    public string Text { get; init; } = "";
    public int TextLength { get; init; }
    public int LeadingSpaces { get; init; }
    public string? StyleName { get; init; }
    public string HeadType { get; init; } = "NONE";
    public int HeadLevel { get; init; }
    public double? SizePt { get; init; }
    public bool? Bold { get; init; }
    public string? Face { get; init; }
    public string? Align { get; init; }
    public bool TocLine { get; init; }
    public bool EndsAsSentence { get; init; }
    public bool FormBoundary { get; init; }
    public string? Fingerprint { get; init; }
}

/// <summary>
/// Id sits outside the positional list, so Deconstruct omits it, though record equality still
/// compares it.
/// </summary>
public sealed record OutlineOverride(
    string? Fingerprint,
    string? Hint,
    string Op,
    int? Level,
    bool Subtree,
    string? Source,
    string? RequestKey,
    string? By,
    string? At)
{
    public string? Id { get; init; }
}

public sealed record OutlineWarning(string Code, string? Id);

public sealed record OutlineMarker(string Kind, int Value, string Text);
