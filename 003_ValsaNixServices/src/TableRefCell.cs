namespace ValsaNix.Services;

/// <summary>표 셀의 행·열 위치와 단락 텍스트.</summary>
public sealed record TableRefCell(int Row, int Col, IReadOnlyList<string> Paragraphs);
