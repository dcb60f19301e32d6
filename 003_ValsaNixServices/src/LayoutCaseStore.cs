namespace ValsaNix.Services;

/// <summary>
/// 레이아웃 문제 사례 보관소: 사용자가 알린 문제(report_layout_issue)와 그때 읽은 쪽 배치를 사례로 남긴다.
/// </summary>
public static partial class LayoutCaseStore
{
    /// <summary>알릴 수 있는 문제 종류: 쪽이 다름, 줄 바뀜 위치, 줄 수, 위치(mm), 행 높이, 그 밖.</summary>
    public static readonly string[] ReportKinds = ["page", "line-break", "line-count", "position", "row-height", "other"];

    /// <summary>사용자가 알린 문제: 종류, 쪽, 표·칸, 목록·문단, 줄, 바라는 모습, 설명.</summary>
    public sealed record Report(string Kind, int? Page, int? TableIndex, int? CellIndex,
        int? List, int? Para, int? Line, string? Expected, string Note)
    {
        /// <summary>알릴 때 쓴 문단 ID.</summary>
        public string? RefId { get; init; }
        /// <summary>문단 ID가 반복된 줄이면 그 원래 쪽.</summary>
        public int? RefRepeatedFrom { get; init; }
    }

    /// <summary>사례를 남긴 까닭: 본문 순서가 쪽 글과 다름, 조판 뒤 다시 읽음, 추정 없이 읽음.</summary>
    public sealed record Signals(bool TextOrderMiss, bool Relaid, bool NoEstimate);
}
