namespace ValsaNix.Services;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>문단 하나의 줄 채움 진단.</summary>
public sealed record ParagraphFit(int List, int Paragraph, string Text, int LineCount, double? LastLineFill,
                                  double? EstimatedLines, double? SpareLines,
                                  IReadOnlyList<LayoutAuditLine> Lines, string WidthBasis)
{
    /// <summary>마지막 줄(글자가 없으면 문단 끝에서 그 줄 길이만큼)로 판정한 짧은 마지막 줄, 아니면 <c>null</c>.</summary>
    public string? ShortLastLine
    {
        get
        {
            // The last line alone decides; with no lines there is nothing to judge, so the result
            // is null.
            var last = Lines.LastOrDefault();
            if (last is null)
                return null;

            string? lastLine;
            if (string.IsNullOrEmpty(last.Text))
            {
                // When the line carries no text, its span length is taken from the end of the
                // paragraph text. For example, a span of 2 in a 40-character paragraph yields its
                // last 2 characters. A span of zero, a negative span, or one longer than the text
                // gives null.
                var length = last.End - last.Start;
                lastLine = length <= 0 || length > Text.Length ? null : Text.Substring(Text.Length - length);
            }
            else
            {
                lastLine = last.Text;
            }

            return ShortLast(LineCount, lastLine);
        }
    }

    /// <summary>여러 줄 문단의 마지막 줄이 다듬어 한두 글자면 그 글자, 아니면 <c>null</c>.</summary>
    public static string? ShortLast(int lineCount, string? lastLine)
    {
        // Single-line paragraphs never count. Whitespace is trimmed before the length test, so " 다
        // " counts as one character.
        var trimmed = lineCount > 1 ? lastLine?.Trim() : null;
        return trimmed is { Length: >= 1 and <= 2 } ? trimmed : null;
    }

    /// <summary>두 줄 이상 문단의 마지막 줄 채움(0–1 비율)이 30 % 미만이면 그 진단, 아니면 <c>null</c>.</summary>
    public static string? ShortLastLineWarning(int? lineCount, double? lastLineFill)
    {
        double fill;
        // A null fill or a null line count makes the condition false, so the result is null. P0
        // formats 0.25 as 25 %.
        return lineCount >= 2 && lastLineFill is { } f && (fill = f) < 0.3
                   ? $"짧은 마지막 줄: {lineCount}줄 문단의 마지막 줄이 {fill:P0}만 찹니다"
                       + "(기준 30 %). 조사·어미를 줄여 한 줄 줄이거나 내용을 보태세요."
                   : null;
    }

    [JsonIgnore]
    public int? CellHeight { get; init; }

    [JsonIgnore]
    public string? Strikeout { get; init; }

    [JsonIgnore]
    public string? Script { get; init; }

    [JsonIgnore]
    public int[]? KeptCommon { get; init; }
}
