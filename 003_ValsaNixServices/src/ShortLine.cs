/*
 * Pairs a paragraph number with its text.
 */
namespace ValsaNix.Services;

public sealed record ShortLine(int Paragraph, string Text);
