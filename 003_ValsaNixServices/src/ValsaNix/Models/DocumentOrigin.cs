namespace ValsaNix.Models;

/// <summary>편집 세션 문서의 출처: 사용자가 허락한 문서, 에이전트가 만든 문서.</summary>
public enum DocumentOrigin
{
    UserGranted,
    CreatedByAgent,
}
