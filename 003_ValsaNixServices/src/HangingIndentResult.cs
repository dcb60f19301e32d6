namespace ValsaNix.Services;

/// <summary>
/// apply-hanging-indent.ps1 가 출력하는 JSON 객체 한 개에 대응하는 모델.
/// </summary>
public sealed record HangingIndentResult(
    int List,
    int Paragraph,
    string Status,
    int? Offset = null,
    string? Prefix = null,
    double? IndentBeforePt = null,
    double? IndentAfterPt = null,
    int? LinesBefore = null,
    int? LinesAfter = null
)
{
    /// <summary>
    /// Kept outside the positional parameters, so they are set only by initializer or deserializer
    /// and stay null when absent.
    /// </summary>
    public string? Reason { get; init; }
    public int? HeadSpaces { get; init; }
}
