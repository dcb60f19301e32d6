namespace ValsaNix.ViewModels;

/// <summary>최근 파일 목록(recent_files.json)의 한 줄.</summary>
public sealed record RecentEntry(string FullPath, string FileName, DateTime LastOpened);
