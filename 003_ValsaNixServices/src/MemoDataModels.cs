namespace ValsaNix.Services;

// 메모 관련 레코드를 한곳에 모음.
public sealed record AddMemoResult(HwpMemo Memo, int List, int Paragraph, int Start, int End, int MemoCount);
/// <summary>
/// Removed memo is returned with the memo count, so callers can report what went away without a
/// second lookup.
/// </summary>
public sealed record DeleteMemoResult(HwpMemo Deleted, int MemoCount);
/// <summary>
/// Before and After are both kept; Changed tells an edit apart from a no-op update.
/// </summary>
public sealed record UpdateMemoResult(HwpMemo Before, HwpMemo After, int MemoCount, bool Changed);
// AddMemo 위치를 본문 문단 또는 표→셀 안 문단, 찾을 텍스트로 지정하는 요청.
public sealed record MemoRequest(int? TableIndex, int? CellIndex, int? List, int? Paragraph, string? Find, int Occurrence, string Text);
// 구역의 용지 크기·방향·여백.
public sealed record SectionPageSetup(double PaperWidth, double PaperHeight, bool Landscape, double Left, double Right, double Top, double Bottom, double Header, double Footer);
