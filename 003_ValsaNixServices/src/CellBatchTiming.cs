/*
 * Holds timing totals for a cell batch and its cell count.
 */
namespace ValsaNix.Services;

public sealed record CellBatchTiming(long Bind, long Check, long Write, long Style, long Verify, long Total, int Cells)
{
    /// <summary>
    /// Only write, style and verify count, and zero cells gives 0; for example 30+10+5 over 3 cells
    /// is 15.
    /// </summary>
    public double PerCellMs => Cells == 0 ? 0 : Math.Round((Write + Style + Verify) / (double)Cells, 1);
}
