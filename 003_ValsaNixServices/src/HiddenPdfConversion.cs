namespace ValsaNix.Services;

/// <summary>
/// 한글 문서를 숨은 데스크톱에서 PDF로 인쇄한다. 한글 작업은 TalsaLor.exe의 작업자 모드로 따로 돈다.
/// </summary>
public static partial class HiddenPdfConversion
{
    /// <summary>인쇄한 용지 크기(mm).</summary>
    public readonly record struct PaperSize(double Width, double Height);
}
