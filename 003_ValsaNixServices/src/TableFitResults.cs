namespace ValsaNix.Services;

using System.Text.Json.Serialization;

/// <summary>행 높이 맞춤에서 건너뛴 행과 그 이유.</summary>
public sealed record RowFitSkip(int Row, string Reason);

/// <summary>행 높이 보정 한 행: 전/후 높이와 최소 높이(mm), 건너뛴 이유나 알림.</summary>
public sealed record RowHeightFit(int Row, double HeightBeforeMm, double HeightAfterMm, double MinimumMm, string? Note);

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

    /// <summary>높이가 바뀐 행: 전후 높이(mm).</summary>
    public IReadOnlyList<RowHeightChange>? RowDetails { get; init; }

    /// <summary>머리행 줄 수(가장 많은 줄의 제목 칸). 제목 칸이 없으면 null.</summary>
    public int? HeaderLines { get; init; }

    /// <summary>바꾼 뒤에도 남은 외톨이 줄.</summary>
    public IReadOnlyList<LoneTail>? LoneTails { get; init; }

    /// <summary>예측과 한글 줄 수가 다른 칸 문단 수.</summary>
    public int? Mispredicted { get; init; }

    /// <summary>같은 줄 수인데 높이가 벌어진 행.</summary>
    public IReadOnlyList<string>? RowWarnings { get; init; }

    /// <summary>optimize 로 다시 본 횟수.</summary>
    public int? Rounds { get; init; }

    /// <summary>적용했을 때 표 문단 덩어리를 되돌리는 기록(작성 이력에 남긴다). 응답에는 싣지 않는다.</summary>
    [JsonIgnore]
    public UndoBlockState? Undo { get; init; }
}

/// <summary>칸의 마지막 줄에 홀로 남은 낱말: 행·열, 문단 번호, 낱말.</summary>
public sealed record LoneTail(int Row, int Col, int Paragraph, string Word);
