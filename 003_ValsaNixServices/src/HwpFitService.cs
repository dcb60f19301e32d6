/*
 * Defines the data records for fitting paragraphs and table cells: word widths with trailing gaps,
 * indents, cell spans and padding, plus a cost result and fitting options. Each cell holds
 * paragraphs and measures its text width against an array of column widths.
 */
using System.IO.Compression;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// Full drops the last word's gap, so words (10,2) and (8,3) give 10+2+8 = 20.
/// </summary>
public sealed record FitParagraph(
    IReadOnlyList<(int Need, int Space)> Words, int Extra, int LineHeight, int Indent = 0, int Condense = 0)
{
    /// <summary>첫 줄 들여쓰기 폭 — 내어 쓰기(-indent)면 0이다.</summary>
    public int FirstIndent => Math.Max(0, Indent);

    /// <summary>내어 쓰기로 바꾼 둘째 줄부터 더한 폭 — 들여쓰기로 바꿨을 땐 0이다.</summary>
    public int LaterIndent => Math.Max(0, -Indent);

    /// <summary>마지막 단어 뒤 간격을 뺀 전체 폭.</summary>
    public int Full => Words.Sum(w => w.Need + w.Space) - (Words.Count > 0 ? Words[^1].Space : 0);

    public int LongestWord => Words.Count == 0 ? 0 : Words.Max(w => w.Need);

    public int Spacing { get; init; }

    public int FixedHeight { get; init; }

    public int FixedLines { get; init; }

    public IReadOnlyList<string> Units { get; init; }

    public IReadOnlyList<int[]> Edges { get; init; }
}

/// <summary>
/// Inner sums widths for columns Col through Col+ColSpan-1 and skips any past the array's end; Col
/// 1, span 2, widths [5,10,20], Skew 0, Pad 4 gives 26.
/// </summary>
public sealed record FitCell(
    int Row, int Col, int RowSpan,
    int ColSpan, int Pad, int PadV, IReadOnlyList<FitParagraph> Paragraphs, int Objects = 0, int Skew = 0)
{
    public int Floor { get; init; }

    public int ObjectHeight { get; init; }

    /// <summary>안쪽 여백을 뺀 글 폭.</summary>
    public int Inner(int[] widths)
        => Enumerable.Range(Col, ColSpan).Where(i => i < widths.Length).Sum(i => widths[i]) + Skew - Pad;

    public string Text { get; init; } = "";
    public bool Header { get; init; }
    /// <summary>
    /// A cell with no paragraphs at all and no objects also counts as empty.
    /// </summary>
    public bool Empty => Paragraphs.All(p => p.Words.Count == 0) && Objects == 0;
}

public readonly record struct FitCost(int Height, int Penalty, int Lines)
{
    /// <summary>
    /// This two-value form leaves out Penalty, so (h, l) = cost takes only height and lines.
    /// </summary>
    public void Deconstruct(out int height, out int lines) { height = Height; lines = Lines; }
}

public sealed record FitOptions
{
    /// <summary>
    /// One shared instance; callers change settings through with-expressions, which copy it.
    /// </summary>
    public static readonly FitOptions Default = new();

    public bool AllowHeaderWrap { get; init; }

    public bool ValueRoom { get; init; } = true;

    public bool AutoGroups { get; init; } = true;

    public IReadOnlyList<IReadOnlyList<int>> Groups { get; init; } = [];
}
