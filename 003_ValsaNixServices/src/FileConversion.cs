namespace ValsaNix.Services;

/// <summary>
/// 파일 변환 한 건의 기록.
/// </summary>
/// <param name="Source">변환한 원본 파일.</param>
/// <param name="SourceFormat">원본의 형식.</param>
/// <param name="Output">만든 파일.</param>
/// <param name="Format">만든 형식.</param>
/// <param name="Bytes">만든 파일의 크기(바이트).</param>
/// <param name="Seconds">만드는 데 걸린 시간(초).</param>
/// <param name="PdfMethod">PDF로 저장할 때 쓴 방식. 쓰지 않았으면 null.</param>
public sealed record FileConversion(string Source, string SourceFormat, string Output, string Format,
    long Bytes, double Seconds, string? PdfMethod = null);
