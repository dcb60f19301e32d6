namespace ValsaNix.Models
{
    /// <summary>
    /// DocInfo GUI 표시용 데이터 모델.
    /// KoHiggs의 CharShape/ParaShape/Style 엔티티에서 GUI에 필요한 필드만 추출.
    /// </summary>
    public record HwpCharShape(
        int Id,
        string FontHangul,
        string FontLatin,
        double Pt,
        bool Bold,
        bool Italic,
        bool Underline,
        bool Strikethrough,
        string TextColor,
        int Ratio,
        int Spacing,
        int Offset);

    /// <summary>
    /// Lengths are doubles, while alignment and line-spacing type are carried as display strings
    /// ready for the view.
    /// </summary>
    public record HwpParaShape(
        int Id,
        string AlignH,           // "왼쪽", "가운데", "오른쪽", "양쪽", "배분", "나눔"
        double MarginLeft,
        double MarginRight,
        double IndentFirst,
        double SpacingBefore,
        double SpacingAfter,
        string LineSpacingType,  // "비율", "고정", "최소"
        double LineSpacingValue);

    /// <summary>
    /// Either shape may be null, since a style holds a paragraph shape or a character shape
    /// depending on its type.
    /// </summary>
    public record HwpStyleInfo(
        int Id,
        string Name,
        string TypeName,         // "문단" or "글자"
        HwpParaShape? ParaShape,
        HwpCharShape? CharShape,
        int NextStyleId,
        int BaseStyleId);
}
