namespace ValsaNix.Services;
/// <summary>
/// 표 위·아래 간격 변경 요청.
///   BeforeTop    = 표 위쪽 간격
///   BeforeBottom = 표 아래 간격
///   AfterTop     = 다음 표 위 간격
///   AfterBottom  = 다음 표 아래 간격
/// </summary>
public sealed record TableMarginSet(
    int TableIndex,
    int BeforeTop,
    int BeforeBottom,
    int AfterTop,
    int AfterBottom);
