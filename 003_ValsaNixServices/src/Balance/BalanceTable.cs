namespace ValsaNix.Services.Balance;



/// <summary>
/// A table's own descriptor: its row heights, optional per-row minimum heights, the number
/// of header rows, whether rows may split and the pagination mode.
/// </summary>
public sealed record BalanceTable(
    IReadOnlyList<double> RowHeightsMm,
    IReadOnlyList<double>? MinRowHeightsMm = null,
    int HeaderRows = 0,
    bool RowSplit = false,
    string Pagination = "auto");
