/*
 * Ties a paragraph's page and text to an optional display page and head.
 */
namespace ValsaNix.Services;

public sealed record CellLine(int Paragraph, int Page, string Text, int? DisplayPage = null, string? Head = null);
