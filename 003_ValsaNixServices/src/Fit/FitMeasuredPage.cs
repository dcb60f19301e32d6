namespace ValsaNix.Services.Fit;

/// <summary>페이지 설정(쪽 크기·본문 바깥 둘레, mm).</summary>
public sealed record FitPageSetup(double WidthMm, double HeightMm,
    double BodyLeftMm, double BodyTopMm, double BodyWidthMm, double BodyHeightMm)
{
    public static FitPageSetup Of(HwpxPage g)
    {
        // 7200 units to the inch and 25.4 mm to the inch, e.g. 59528 units gives 209.99 mm.
        double Mm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 2);
        // With TOP_BOTTOM the gutter is added above the body; otherwise it moves the body to the
        // right and narrows it.
        bool headerAbove = g.GutterType == "TOP_BOTTOM";
        // A negative gutter is treated as zero.
        var gutter = Math.Max(0, g.Gutter);
        var contentTop = g.Top + g.Header + (headerAbove ? gutter : 0);
        return new(
            Mm(g.PaperWidth), Mm(g.PaperHeight),
            Mm(g.Left + (headerAbove ? 0 : gutter)), Mm(contentTop),
            Mm(g.PaperWidth - g.Left - g.Right - (headerAbove ? 0 : gutter)),
            Mm(g.PaperHeight - contentTop - g.Bottom - g.Footer));
    }
}

/// <summary>측정된 한 쪽의 조각(<see cref="Kind"/>).</summary>
public sealed record FitPiece(string Kind, int BodyPara, int Nth, int? Start)
{
    /// <summary>조각의 높이(mm).</summary>
    public double? HeightMm { get; init; }

    /// <summary>조각의 줄마다 아래 둘레(mm).</summary>
    public IReadOnlyList<double>? LineBottomsMm { get; init; }
}

/// <summary>측정된 한 쪽의 정보. <see cref="Section"/>은 구역 번호,
/// <see cref="BodyLeftMm"/>/<see cref="BodyTopMm"/>/<see cref="BodyWidthMm"/>/<see cref="BodyHeightMm"/>은 본문 영역(mm),
/// <see cref="Pieces"/>는 이 쪽의 조각 목록.</summary>
public sealed record FitMeasuredPage(
    int Page, int Section,
    double WidthMm, double HeightMm,
    double BodyLeftMm, double BodyTopMm, double BodyWidthMm, double BodyHeightMm,
    IReadOnlyList<FitPiece> Pieces)
{
    /// <summary>이 쪽의 페이지 설정.</summary>
    public FitPageSetup? Setup { get; init; }
}
