using System.Text.Json.Serialization;

namespace ValsaNix.Models;

/// <summary>
/// 문서 복합 식별자. N개 한/글 인스턴스 세상에서 문서 ID 단독 식별 불가 → AppProcessId 포함.
/// 교차 인스턴스 연산(다른 인스턴스에서 열기)에서 타당한 값으로 채워진다.
/// </summary>
public readonly record struct HwpDocumentKey(int AppProcessId, int DocumentId) // lint-allow: C1 식별 토큰 키 record(문서 식별 즉답·쓰기 우회 방어 검증에 essential). C4 규칙 namespace 범위 확인.
{
    /// <summary>
    /// The pid comes first, so the same DocumentId in two instances gives two different strings.
    /// </summary>
    public override string ToString() => $"{AppProcessId}:{DocumentId}";
}

/// <summary>
/// 문서 식별 정보.
/// </summary>
/// <param name="DocumentId">Document.Id (한/글 런타임 1급 식별자)</param>
/// <param name="FullName">Document.FullName (경로) — FileSaveAs 후 변경됨</param>
/// <param name="FileName">Document.Name (파일명)</param>
/// <param name="Directory">Document.Path (디렉토리)</param>
/// <param name="AppProcessId">
/// 소유 한/글 인스턴스의 PID. HwpService.AppProcessId와 같은 값이며, 복합 키(AppProcessId, DocumentId)의 앞 절반이다.
/// 스냅샷에서는 타당한 PID이나, IPC 직렬화(14-1)에서는 0이 될 수 있다 — 호출마다 복합 키로 재검색해야 하므로
/// AI는 이 값을 PID로 쓰지 않는다. 기본값 0은 직렬화 계약(필드 누락 = 0)을 따른다.
/// </param>
public record HwpDocumentInfo(int DocumentId, string FullName, string FileName, string Directory, int AppProcessId = 0)
{
    /// <summary>
    /// Key is derived from the other fields and is not serialized, so a deserialized record
    /// rebuilds it, with AppProcessId 0 when that field is missing.
    /// </summary>
    [JsonIgnore]
    public HwpDocumentKey Key => new(AppProcessId, DocumentId);

    /// <summary>
    /// Same fallback as ComboDocItem, so both show an unsaved document with the same title.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrEmpty(FileName) ? FileName : "(새 문서)";

    public override string ToString() => DisplayTitle;
}
