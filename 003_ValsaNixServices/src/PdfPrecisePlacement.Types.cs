namespace ValsaNix.Services;

public static partial class PdfPrecisePlacement
{
    /// <summary>
    /// 인쇄된 PDF에서 찾은 글줄 띠(mm): 띠 상자와 잉크가 묻은 상자, 잉크 구간들(Segments),
    /// 벡터 글자에서 나왔는지(Vector), 그림에서 찾은 띠의 줄이 옅은 막대로 남았는지(RowsKept).
    /// </summary>
    public sealed record LineBand(double Left, double Top, double Right, double Bottom,
        double InkLeft, double InkTop, double InkRight, double InkBottom)
    {
        /// <summary>그림(래스터)에서 찾은 띠: 잉크 상자는 띠 상자와 같다.</summary>
        public LineBand(double left, double top, double right, double bottom, bool rowsKept)
            : this(left, top, right, bottom, left, top, right, bottom) => RowsKept = rowsKept;

        public List<(double, double)> Segments { get; init; } = [(InkLeft, InkRight)];
        public bool Vector { get; init; }
        public bool RowsKept { get; init; }
    }

    /// <summary>쪽이 인쇄된 용지(1부터)와 그 용지 크기, 용지에서 쪽의 왼쪽·위(mm), 배율.</summary>
    public sealed record SheetPlace(int Sheet, double SheetWidthMm, double SheetHeightMm, double LeftMm, double TopMm, double Scale);
}
