/*
 * Record pointing at a list and paragraph; the trailing fields default to null or false.
 */
namespace ValsaNix.Services;

public sealed record PictureTarget(int List, int Paragraph, string? ExpectedText = null, int? Align = null, bool ZeroMargins = false);
