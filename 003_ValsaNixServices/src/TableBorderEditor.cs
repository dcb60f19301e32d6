/*
 * Immutable records describe table cells' borders and fills, and changes to them keyed by cell
 * index.
 */
namespace ValsaNix.Services;

public sealed record BorderLine(string Type, double WidthMm, string Color);

public sealed record CellBorders(int CellIndex, int Row, int Col,
    int RowSpan, int ColSpan,
    BorderLine? Top, BorderLine? Bottom, BorderLine? Left, BorderLine? Right,
    string? Fill);

/// <summary>
/// Fill comes with its own SetFill flag, unlike the four nullable border sides.
/// </summary>
public sealed record CellBorderChange(int CellIndex,
    BorderLine? Top, BorderLine? Bottom, BorderLine? Left, BorderLine? Right,
    bool SetFill, string? Fill);
