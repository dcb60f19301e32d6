namespace ValsaNix.Services;

/// <summary>표 요약(크기, 위치, 제목).</summary>
public sealed record TableSummary(
    int Index, int Rows, int Cols,
    int? Paragraph, string? Title, string? Heading,
    bool Nested, string Where)
{
    /// <summary>계산된 page.</summary>
    public int? Page { get; init; }
    /// <summary>표기 page.</summary>
    public int? DisplayPage { get; init; }
}

/// <summary>행 높이 보정 결과.</summary>
public sealed record TableRowFitResult(
    int TableIndex,
    IReadOnlyList<RowHeightFit> Rows,
    IReadOnlyList<RowFitSkip> Skipped,
    double HeightBeforeMm,
    double HeightAfterMm,
    int PageCountBefore,
    int PageCountAfter,
    int PaddingSteps,
    bool PaddingDropped,
    bool? TargetReached,
    IReadOnlyList<TrailingEmpty> TrailingEmpty,
    string Note)
{
    /// <summary>표 높이 목표 도달 여부.</summary>
    public bool? HeightReached { get; init; }
    /// <summary>남은 빈 page 목록.</summary>
    public IReadOnlyList<int>? BlankPagesSpill { get; init; }
    /// <summary>짝수 보정 단계 수.</summary>
    public IReadOnlyDictionary<int, int>? EvenSteps { get; init; }
    /// <summary>짝수 보정 한계.</summary>
    public string? EvenLimit { get; init; }
}

/// <summary>표 끝의 빈 문단.</summary>
public sealed record TrailingEmpty(int CellIndex, int Row, int Col, int EmptyParagraphs);
