
namespace ValsaNix.Services;

/// <summary>넣을 글 한 줄과 그 스타일·문단 모양</summary>
public sealed record InsertLineSpec(string Text, int? StyleId = null, ParagraphShapeRequest? Shape = null);

/// <summary>넣은 글이 들어간 문단 하나의 자리와 마지막 줄 채움도</summary>
public sealed record InsertedParagraph(
    int List,
    int Paragraph,
    int? LineCount,
    double? LastLineFill,
    string? ShortLastLine = null)
{
    /// <summary>
    /// Recomputed on each read from LineCount and LastLineFill alone, so ShortLastLine never
    /// affects it.
    /// </summary>
    public string? Warning => ParagraphFit.ShortLastLineWarning(LineCount, LastLineFill);
}
