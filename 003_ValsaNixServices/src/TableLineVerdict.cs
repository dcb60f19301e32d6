using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// Structured A/B/C verdict for one table line (horizontal row or vertical
/// column), written by TableVerify.VerdictLog (env
/// BCKHWP_TABLE_VERDICT_LOG=path). The table fixers measure their predictions
/// against the source PDF on the bck output and emit one row per line.
/// </summary>
/// <param name="Verdict">A (natural/protected) • B (we broke it) • C (missing).</param>
/// <param name="Page">1-based page the line was measured on.</param>
/// <param name="Table">Name of the fixer that owns the line: "spillHeaderRule",
/// "tableHeaderClass", "artikelRowSplit", "articleOneRowFlowCell",
/// "articleOneRowSplit", "interTableTrailingRowMerge" or
/// "interTableCommentaryMerge".</param>
/// <param name="Depth">Nesting depth of the owning table, root table = 1.</param>
/// <param name="Kind">Line category: header, body, grid, spill, artikel,
/// singleRow, multiRow, articleRow, or trailing.</param>
/// <param name="Horizontal">True for a horizontal line (row), false for a
/// vertical one (column).</param>
/// <param name="At">Fixed coordinate of the line in PDF points (y for a
/// horizontal line, x for a vertical one).</param>
/// <param name="From">Start of the spanned range along the line's axis (PDF
/// points).</param>
/// <param name="To">End of the spanned range along the line's axis (PDF
/// points).</param>
/// <param name="D">Perpendicular distance from the line to the nearest output
/// border (PDF points).</param>
/// <param name="Pdf">Signed net of the prediction outcomes, or null.</param>
/// <param name="Cells">Per-column spans of a horizontal line, "l-r,l-r,…" in PDF
/// points; "" for vertical lines and for horizontal lines with no measured
/// segment.</param>
public sealed record TableLineVerdict(
    string Verdict,
    int Page,
    string Table,
    int Depth,
    string Kind,
    bool Horizontal,
    double At,
    double From,
    double To,
    double D,
    double? Pdf,               // fp − fn
    string Cells)              // per-column spans of a horizontal line
{
    /// <summary>
    /// Committed structural style of the owning table —
    /// "RowSpan", "CellSpan", or "None" — so A/B/C is attributable per arm.
    /// </summary>
    public string Style { get; init; }
}
