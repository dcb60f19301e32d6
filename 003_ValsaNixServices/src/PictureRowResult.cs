/*
 * Immutable per-row record holding width and height pairs, gap, line count, and optional space,
 * page and warning.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record PictureRowResult(
    int List,
    int Paragraph,
    IReadOnlyList<(double Width, double Height)> Pictures,
    double? AvailableMm,
    double GapMm,
    int LineCount,
    int? Page,
    int? DisplayPage,
    string? Warning);
