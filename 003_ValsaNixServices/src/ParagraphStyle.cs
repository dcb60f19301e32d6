/*
 * Immutable records describing one paragraph's style change, optionally with before and after
 * styles.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record ParagraphStyleRef(int Id, string Name);

public sealed record ParagraphStyleChange(
    int List,
    int Paragraph,
    string Status,
    ParagraphStyleRef? Before = null,
    ParagraphStyleRef? After = null,
    string? Text = null)
{
    /// <summary>
    /// Optional table position stays null unless set in an initializer.
    /// </summary>
    public int? TableIndex { get; init; }
    public int? CellIndex { get; init; }
    public string? Cell { get; init; }
}
