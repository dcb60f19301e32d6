namespace ValsaNix.Services;
/// <summary>
/// 타겟 표(tbl) 배치 property 변경 요청.
///  - 페이지 나눔: BeforePageBreak / AfterPageBreak
///  - 글자처럼 취급: BeforeTreatAsChar / AfterTreatAsChar
/// </summary>
public sealed record TableLayoutSet(
    int TableIndex,
    int BeforePageBreak,
    int AfterPageBreak,
    bool BeforeTreatAsChar,
    bool AfterTreatAsChar);
