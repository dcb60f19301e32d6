namespace ValsaNix.Services;

/// <summary>
/// 탐색 목록의 한 줄: 종류("개요"·"표"·"그림"), 개요 수준, 번호, 제목, 자동 번호인지, 본문 문단 번호.
/// </summary>
public sealed record NavigatorItem(string Kind, int Level, string Number, string Title, bool Auto, int Body)
{
    /// <summary>번호 검사에서 찾은 문제(겹침·빠짐·섞임). 없으면 null.</summary>
    public string? Problem { get; init; }

    public bool HasProblem => Problem is not null;

    public string Display => Number.Length > 0 ? Number + " " + Title : Title;
}

/// <summary>탐색 목록과 그것을 읽은 곳, 걸린 시간(초).</summary>
public sealed record NavigatorResult(IReadOnlyList<NavigatorItem> Items, string Source, double Seconds)
{
    public IReadOnlyList<NavigatorItem> Problems => Items.Where(i => i.HasProblem).ToList();
}
