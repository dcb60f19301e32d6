namespace ValsaNix.Services;

/// <summary>
/// 쪽 배치 읽기의 진행: 단계 이름, 센 것(Done/Total; Total이 0 이하면 모름), 읽는 자리의 캐럿(목록, 문단, 글자).
/// </summary>
public sealed record LayoutReadProgress(string Stage)
{
    public int Done { get; init; }
    public int Total { get; init; }
    public (int, int, int)? Caret { get; init; }

    /// <summary>0~1. 전체 수를 모르면 null.</summary>
    public double? Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : null;

    public string Text => Total > 0 ? $"{Stage} {Done}/{Total}" : Stage;
}
