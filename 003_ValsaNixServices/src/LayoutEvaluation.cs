namespace ValsaNix.Services;

/// <summary>글줄별 차이가 컸던 한 건.</summary>
public sealed record LayoutMiss(string Where, double Dx, double Dy, double DEnd);

/// <summary>한 쪽의 채점 결과.</summary>
/// <param name="Lines">한컴 PDF에서 추출한 전체 글줄 수.</param>
/// <param name="Matched">PDF 글줄과 직접 쌍을 이룬 모델 글줄 수.</param>
public sealed record LayoutPageScore(
    int Page, int Lines, int Matched, int Bars, double MeanDy, double MaxDy, double MeanDx, double MaxDx,
    double MeanDEnd, double MaxDEnd, int Over1Mm, int Over2Mm, IReadOnlyList<LayoutMiss> Worst)
{
    /// <summary>
    /// An empty PDF page counts as fully matched rather than dividing by zero.
    /// </summary>
    public double MatchRate => Lines == 0 ? 1 : Math.Round((double)Matched / Lines, 3);
    public int Paragraphs { get; init; }
    public int ParagraphsExact { get; init; }
    public int WidthWithinChar { get; init; }

    /// <summary>직접 쌍을 이룬 글줄 가운데 1 mm 안에 든 비율.</summary>
    public double Within1Mm => Matched == 0 ? 1 : Math.Round((double)(Matched - Over1Mm) / Matched, 3);
}
