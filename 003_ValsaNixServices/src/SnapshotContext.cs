namespace ValsaNix.Services;

/// <summary>스냅숏 상태.</summary>
public enum SnapshotState
{
    Ready,
}

/// <summary>
/// 패널이 고른 파일의 스냅숏: 에이전트 창구가 문서를 열지 않고도 get_status로 알리는 파일 정보.
/// 쪽·표·그림 수와 개요, 첫 문단은 읽은 때만 채운다.
/// </summary>
public sealed record SnapshotContext(
    SnapshotState State,
    int SnapshotVersion,
    DateTime SnapshotCreatedAt,
    string? Error,
    string FileName,
    string FullPath,
    long FileSizeBytes,
    DateTime LastModified,
    DateTime CreatedAt,
    IReadOnlyList<DateTime>? RecentAccess,
    int? PageCount,
    int? TableCount,
    int? ImageCount,
    IReadOnlyList<string>? Outline,
    string? FirstParagraphPreview,
    bool IsModified,
    bool IsReadOnly);
