namespace ValsaNix.Models;

/// <summary>
/// 현재 편집 세션. 특정 HWP 인스턴스 + 특정 Document.
/// 이 세션이 살아있는 동안 다른 어떤 문서도 쓰기 불가 — 단, 사용자 콤보선택 플래그(UpdateCurrentDocument, 별표 Task 2) 켜진 경우는 예외(18-4).
/// </summary>
/// <param name="LockedDocument">쓰기 허용 문서 키 (COM 객체 아님 — 도구 경계 호출마다 조회, 18-2).</param>
/// <param name="IssuedAt">발급 시각.</param>
/// <param name="Origin">문서 출처 — ExistingInstance는 스냅샷/닫기 배제, CreatedByApp만 닫기 허용(18-3,12-1).</param>
/// <param name="LockedDocumentPath">쓰기 허용 문서의 경로 — 현재 세션은 세션 시작 시 스냅샷에서 채움.
/// 외부 세션(콤보선택 해제 복귀 세션 포함)은 null 유지 → 경로 판정 시 {0x12} 플레이스홀더(절대 기본 매칭 안 됨, IDEA-075 M1/M2).</param>
public record EditSession(HwpDocumentKey LockedDocument, DateTime IssuedAt,
                          DocumentOrigin Origin, string? LockedDocumentPath = null);
