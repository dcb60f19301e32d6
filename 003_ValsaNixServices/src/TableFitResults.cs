namespace ValsaNix.Services;

/// <summary>행 높이 맞춤에서 건너뛴 행과 그 이유.</summary>
public sealed record RowFitSkip(int Row, string Reason);

/// <summary>행 높이 보정 한 행: 전/후 높이와 최소 높이(mm), 건너뛴 이유나 알림.</summary>
public sealed record RowHeightFit(int Row, double HeightBeforeMm, double HeightAfterMm, double MinimumMm, string? Note)
{
    /// <summary>칸 글의 최소 높이만 알고 높이를 바꾸지 않은 행: 글이 칸에 꼭 맞는지(Fits)와 건너뛴 이유.</summary>
    public RowHeightFit(int row, double minimumMm, bool fits, string? skipped)
        : this(row, minimumMm, minimumMm, minimumMm, skipped) => Fits = fits;

    /// <summary>글이 칸에 꼭 맞으면 true(최소 높이만 읽은 행에서만 값이 있다).</summary>
    public bool? Fits { get; init; }
}

/// <summary>행 높이 바꾸기 결과.</summary>
public sealed record RowHeightsResult(
    int TableIndex,
    string Mode,
    IReadOnlyList<RowHeightSet> Rows,
    IReadOnlyList<RowFitSkip> Skipped,
    double TableBeforeMm,
    double TableAfterMm,
    int PageCountBefore,
    int PageCountAfter,
    double SetMm,
    IReadOnlyList<RowHeightBlock>? BlockedBy,
    string Method,
    string Note)
{
    /// <summary>맞춘 행들 사이에 남은 높이 차이(mm).</summary>
    public double SpreadMm { get; init; }
    /// <summary>표 높이 한도(mm). 한도가 없으면 null.</summary>
    public double? LimitMm { get; set; }
    /// <summary>한도 안에 들었는지. 한도가 없으면 null.</summary>
    public bool? LimitReached { get; set; }
}

/// <summary>열 너비 바꾸기 결과.</summary>
public sealed record ColumnWidthsResult(
    int TableIndex,
    string Mode,
    IReadOnlyList<ColumnWidth> Columns,
    double WidthBeforeMm,
    double WidthAfterMm,
    double HeightBeforeMm,
    double HeightAfterMm,
    string Method,
    string Note);

/// <summary>열 너비 맞춤 결과: 전후 너비·높이(mm)와 줄 수, 잰 방법("hancom" 또는 "estimate").</summary>
public sealed record TableColumnFitResult(
    int TableIndex,
    bool Applied,
    double WidthBeforeMm,
    double WidthAfterMm,
    IReadOnlyList<ColumnWidth> Columns,
    double HeightBeforeMm,
    double HeightAfterMm,
    int LinesBefore,
    int LinesAfter,
    string Measured,
    string Note)
{
    /// <summary>너비를 같게 맞춘 열 묶음.</summary>
    public IReadOnlyList<IReadOnlyList<int>>? EqualGroups { get; init; }
}

/// <summary>칸의 마지막 줄에 홀로 남은 낱말: 행·열, 문단 번호, 낱말.</summary>
public sealed record LoneTail(int Row, int Col, int Paragraph, string Word);
