namespace ValsaNix.Services;

/// <summary>
/// 캡처 파일 경로와 그 스냅샷.
/// </summary>
public sealed record LiveCapture(string Path, OriginalFormSnapshot Snapshot);
