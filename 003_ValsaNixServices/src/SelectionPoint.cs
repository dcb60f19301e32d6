namespace ValsaNix.Services;

/// <summary>캐럿이나 선택 끝의 위치(목록, 문단, 글자).</summary>
public sealed record SelectionPoint(int List, int Paragraph, int Pos);
