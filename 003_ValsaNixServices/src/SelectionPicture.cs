/*
 * Immutable record locating a picture by list, paragraph and index, with optional millimetre
 * sizes.
 */
namespace ValsaNix.Services;

public sealed record SelectionPicture(
    int List,
    int Paragraph,
    int Picture,
    double? WidthMm,
    double? HeightMm);
