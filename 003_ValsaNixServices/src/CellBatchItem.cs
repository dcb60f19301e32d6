/*
 * Describes one cell write in a batch; settable fields record the result.
 */
namespace ValsaNix.Services;

public sealed record CellBatchItem(int Table, int Cell, string Expected, string Text)
{
    public string Before { get; set; } = "";
    public string? Error { get; set; }

    public bool Written { get; set; }

    public string? Address { get; set; }
}
