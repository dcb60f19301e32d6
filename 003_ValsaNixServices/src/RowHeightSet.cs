namespace ValsaNix.Services;

/// <summary>
/// 행 높이 세 값: 전 / 후 / 최소 필요.
/// </summary>
public sealed record RowHeightSet(int Row, double BeforeMm, double AfterMm, double MinimumMm)
{
    /// <summary>
    /// Optional note for the minimum value; null when there is none.
    /// </summary>
    public string? MinimumNote { get; init; }
}

public sealed record RowHeightBlock(int Row, double MinimumMm, string Note);
