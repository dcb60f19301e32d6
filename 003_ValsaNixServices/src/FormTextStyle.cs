using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>태그가 떼어진 양식 본문에서 같은 서식이 이어지는 글자 칸(run) 하나. 색·기울임·굵기·크기·글꼴을 가진다.</summary>
public sealed record StyledRun(
    int Start, int End, string Text, string Color, bool Italic, bool Bold, double SizePt, string Font)
{
    /// <summary>이 칸이 안내문("guide")인지 본문("text")인지를 나타낸다.</summary>
    public string Role => FormTextStyle.IsGuide(Color, Italic) ? "guide" : "text";
    /// <summary>
    /// Builds a short label such as "#808080 italic 10pt"; italic and bold are added only when set,
    /// and the size uses the current culture's number format.
    /// </summary>
    public string Describe() => $"{Color}{(Italic ? " italic" : "")}{(Bold ? " bold" : "")} {SizePt}pt";

    /// <summary>
    /// These flags are init-only and sit outside the constructor, so they default to false unless
    /// set in an object initializer.
    /// </summary>
    public bool Superscript { get; init; }
    public bool Subscript { get; init; }
    public bool Strikeout { get; init; }
    public bool Underline { get; init; }
}

/// <summary>양식 본문의 문단. 한 줄마다 그 안의 글자 칸(run) 목록을 가진다.</summary>
public sealed record StyledParagraph(
    int Paragraph, string Role, IReadOnlyList<string> Basis, IReadOnlyList<StyledRun> Runs);
