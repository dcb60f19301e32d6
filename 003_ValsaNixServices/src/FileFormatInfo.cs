namespace ValsaNix.Services;

/// <summary>문서 파일의 실제 형식(확장자가 아니라 내용으로 가린 것).</summary>
/// <param name="Path">확인한 파일.</param>
/// <param name="Extension">파일 이름에 적힌 확장자.</param>
/// <param name="Format">형식 이름(HWP/HWPX/PDF/HWPML) 또는 판별 못 함.</param>
/// <param name="Detail">한 줄 설명(버전·판본 등).</param>
public sealed record FileFormatInfo(string Path, string Extension, string Format, string Detail)
{
    /// <summary>내용으로 읽은 형식에 맞는 확장자(앞의 점 포함). 모르면 null.</summary>
    public string? ExpectedExtension => Format switch
    {
        "HWP" => ".hwp", "HWPX" => ".hwpx", "PDF" => ".pdf", "HWPML" => ".hml", _ => null
    };

    /// <summary>확장자가 내용과 맞는가? 모르면 아니오.</summary>
    public bool Matches => ExpectedExtension is { } e
        && string.Equals(Extension, e, StringComparison.OrdinalIgnoreCase);

    /// <summary>HWP 3.x 옛 형식인가?</summary>
    public bool IsHwp3 => Format == "HWP" && Detail.StartsWith("HWP 3.x 옛 형식", StringComparison.Ordinal);

    /// <summary>작업 UI의 '원본 형식' 값으로 여는가? ML·옛 형식은 ML로, 그 밖에는 형식 이름 그대로.</summary>
    public string OpenFormat => Format is "HWPML" || IsHwp3 ? "HML" : Format;
}
