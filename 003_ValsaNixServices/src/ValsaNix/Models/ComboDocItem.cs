namespace ValsaNix.Models;

/// <summary>
/// 콤보박스에 표시되는 열린 문서 항목 (별표 Task 2).
/// 열린 문서 목록 + 별표(현재 세션 잠금 문서)로 항상 재빌드된다 — 닫힌 외부 잠금은 표시하지 않음(그레이 텍스트 폐지).
/// </summary>
/// <param name="Doc">열린 문서 식별 정보 (닫힌 잠금은 null — 현재 문서 규칙으로 정책 차단됨).</param>
/// <param name="FullPath">문서 정규 전체경로 — 콤보-직접지정 해소 키.</param>
/// <param name="FileName">파일명 (Doc 없는 표시용으로 유지).</param>
/// <param name="IsOpen">열려 있으면 true (별표 마커 + 직접 지정 대상). DocumentId는 Key로 간접 파생(C1 리뷰 반영).</param>
public record ComboDocItem(HwpDocumentInfo? Doc, string FullPath, string FileName, bool IsOpen)
{
    /// <summary>콤보박스에 표시되는 제목 (열린 문서는 별표).</summary>
    public string DisplayTitle
    {
        get
        {
            // An empty file name is shown as "(새 문서)", so unsaved documents still get a label.
            var name = string.IsNullOrEmpty(FileName) ? "(새 문서)" : FileName;
            // Only open documents get the "● " marker, and closed items keep their plain name.
            return IsOpen ? "● " + name : name;
        }
    }
}
