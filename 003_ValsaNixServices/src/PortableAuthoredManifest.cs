namespace ValsaNix.Services;

/// <summary>
/// 다른 사람과 공유할 수 있는 이식형 지문입니다.
/// 원본 경로는 사용자의 폴더 이름을 드러낼 수 있으므로 경로 대신 문서의 SHA-256 만 보관합니다.
/// </summary>
public sealed record PortableAuthoredManifest(
    int Version,
    string DocumentSha256,
    string SourceSha256,
    IReadOnlyList<AuthoredRange> Ranges);
