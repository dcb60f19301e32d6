namespace ValsaNix.Services;

/// <summary>
/// 감사 단계에서 한글이 실제 조판한 줄의 판독 결과.
/// </summary>
public sealed record LayoutAuditLine(int Start, int End, int Page, string Text,
    int Column = 0, int PageLine = 0);
