/*
 * Records holding per-column width changes and per-row height and line-count changes, each as
 * before and after values in millimetres.
 */
using System.IO.Compression;

namespace ValsaNix.Services;

public sealed record ColumnWidth(int Col, double BeforeMm, double AfterMm, bool Kept)
{
    /// <summary>
    /// These two are set only through an object initializer, so they stay null unless the creator
    /// supplies them.
    /// </summary>
    public double? FloorMm { get; init; }
    public string? FloorReason { get; init; }
}
public sealed record RowFitDetail(int Row, double BeforeMm, double AfterMm, int LinesBefore, int LinesAfter);
public sealed record RowHeightChange(int Row, double BeforeMm, double AfterMm);
