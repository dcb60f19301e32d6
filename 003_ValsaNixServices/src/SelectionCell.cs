/*
 * Immutable record locating one table cell by index, grid position and span.
 */
namespace ValsaNix.Services;

public sealed record SelectionCell(
    int TableIndex,
    int CellIndex,
    string Address,
    int Row,
    int Col,
    int RowSpan,
    int ColSpan,
    int? List = null);
