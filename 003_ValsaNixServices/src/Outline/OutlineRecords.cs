namespace ValsaNix.Services.Outline;

/// <summary>개요 판정 결과 레코드.</summary>
public sealed record OutlineDecision(
    string Id,
    bool IsHeading,
    int? Level,
    OutlineMarker Marker,
    string Rule,
    double? Confidence,
    IReadOnlyList<string> Flags);

/// <summary>레벨의 문서상 지정 글꼴 정보.</summary>
public sealed record OutlineLevelStyle(string? StyleName, double? SizePt, bool? Bold)
{
    /// <summary>글꼴 이름.</summary>
    public string? Face { get; init; }
}

/// <summary>레벨별 글꼴 정보 기록.</summary>
public sealed record OutlineLevelStyleRecord(
    int Level,
    string? StyleName,
    string? Face,
    double? SizePt,
    bool? Bold,
    string? By,
    string? At)
{
    /// <summary>마커 종류.</summary>
    public string? MarkerKind { get; init; }
}

/// <summary>개요 레벨별 집계 값.</summary>
public sealed record OutlineLevel(
    int Level,
    string MarkerKind,
    string? Numbering,
    OutlineLevelStyle? Style,
    int Count)
{
    /// <summary>마커 종류 모드.</summary>
    public string? MarkerKindMode { get; init; }

    /// <summary>마커 종류 출처.</summary>
    public string? MarkerKindSource { get; init; }
}
