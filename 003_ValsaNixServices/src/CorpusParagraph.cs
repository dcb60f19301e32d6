/*
 * Records one paragraph's optional table and cell position, kind, line count and look.
 */
namespace ValsaNix.Services;


public sealed record CorpusParagraph(int? Table, int? Cell, int? Row, int? Col, string Kind, int Lines, ParagraphLook? Look)
{
    public string? CellKind { get; init; }
}
