namespace ValsaNix.Services;

/// <summary>
/// HWPX의 다단 구성 (hp:colPr / hp:colLine). COLUMNS 파서 규칙 19:
/// 다단이면 colCount + type + sameGap 이 반드시 있고, type=NEWSPAPER &amp; 단 크기 다양이면 colSz 시퀀스가 있으며, 그 뒤에 hp:colLine.
/// </summary>
public sealed record HwpxColumns(
    int Count,
    string Type,
    int SameGap,
    System.Collections.Generic.IReadOnlyList<(int Width, int Gap)> Sizes)
{
    /// <summary>본문 폭에서 k 번째 단 (X시작, 폭). 크기 시퀀스가 단 수와 맞지 않으면 SameGap 등분.</summary>
    public (int Start, int Width) Span(int k, int bodyWidth)
    {
        // Out-of-range column indexes are clamped, so a negative k maps to the first column and a
        // too-large k to the last.
        k = System.Math.Clamp(k, 0, Count - 1);
        if (Count == 1)
            return (0, bodyWidth);
        if (Sizes.Count != Count)
        {
            // Equal split after removing gaps, e.g. body 1000, 3 columns, gap 50: width
            // (1000-100)/3 = 300, starts 0, 350, 700.
            var w = (bodyWidth - SameGap * (Count - 1)) / Count;
            return (k * (w + SameGap), w);
        }
        // Start is the sum of widths and gaps of earlier columns; the last column's own gap is
        // never used.
        return (System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(Sizes, k), c => c.Width + c.Gap), Sizes[k].Width);
    }

    public static readonly HwpxColumns One = new(1, "NEWSPAPER", 0, System.Array.Empty<(int, int)>());
}
