using System.IO.Compression;

namespace ValsaNix.Services;

/// <summary>
/// StyledChange — 고친 문단 주소.
/// </summary>
/// <remarks>
/// List/Paragraph = 큰 문단 순번, Where = 문단이 놓인 자리(본문/표/머리말/꼬리말/상자).
/// 표는 Table/Cell/Row/Col 로 셀 주소까지 준다.
///
/// Start/End = 첫 줄/끝 줄 문단의 code-point 경계.
///
/// EndParagraph = 변경 레인지에서 마지막 문단 순번. null = 후퇴 없음(단일 문단 변경의
/// 기본) — End 로만 검증한다.
///
/// HostList/HostParagraph = 글상자(draw-text) 안의 문단에 대한 "주인 큰 문단" 좌표.
/// 해당하지 않으면 null.
/// </remarks>
public sealed record StyledChange(
    string Where, int List, int Paragraph, int Start, int End,
    int? Table, int? Cell, int? Row, int? Col, int? EndParagraph = null)
{
    /// <summary>글상자(draw-text) 안 문단일 때의 "주인 큰 문단" 순번 — 그게 아니면 null.</summary>
    public int? HostList { get; init; }

    /// <summary>글상자(draw-text) 안 문단일 때의 "주인 큰 문단" 문단 순번 — 그게 아니면 null.</summary>
    public int? HostParagraph { get; init; }
}

/// <summary>
/// ChangedParagraphLines — 변경된 문단이 현재 몇 줄로 쪼개져 나왔는지와 마지막 줄의
/// 채움 비율.
/// </summary>
public sealed record ChangedParagraphLines(int List, int Paragraph, int LineCount, double? LastLineFill, string? ShortLastLine = null)
{
    /// <summary>마지막 줄이 짧으면 "화면이 안 되는 줄" 경고 문구, 아니면 null.</summary>
    /// <remarks>경고 조건(LineCount 검사 포함)은 ParagraphFit.ShortLastLineWarning 이 판정한다 —
    /// Warning 이 null 이 아니면 곧 경고해야 한다는 뜻.</remarks>
    public string? Warning => ParagraphFit.ShortLastLineWarning(LineCount, LastLineFill);
}

/// <summary>StyledReplaceResult — 스타일 보존 치환 1회의 결과.</summary>
/// <remarks>Changes = 변경 기록, Paragraphs = 변경된 문단의 줄 수.
/// SpecialSpaces = 특수공백 문자 수.</remarks>
public sealed record StyledReplaceResult(
    IReadOnlyList<StyledChange> Changes,
    int OutsideScope,
    IReadOnlyList<HangingIndentResult>? HangingIndents = null,
    IReadOnlyList<ChangedParagraphLines>? Paragraphs = null,
    int SkippedParagraphs = 0)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set with an object initializer,
    /// takes no part in deconstruction, but still counts in record equality.
    /// </summary>
    public IReadOnlyList<string> AnswerStyled { get; init; }
    /// <summary>
    /// Nullable, unlike the int counts in the constructor, so a result can be built without this
    /// count; like AnswerStyled, it is set only through an initializer.
    /// </summary>
    public int? SpecialSpaces { get; init; }
}
