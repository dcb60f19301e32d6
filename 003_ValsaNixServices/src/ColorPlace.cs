namespace ValsaNix.Services;

/// <summary>A piece of colored text and where it was found.</summary>
public sealed record ColorPlace(string Where, string Text, string Color)
{
    /// <summary>
    /// Each position is null where it does not apply to the place found.
    /// </summary>
    public int? List { get; init; }

    public int? Paragraph { get; init; }

    public int? TableIndex { get; init; }

    public int? CellIndex { get; init; }
}
