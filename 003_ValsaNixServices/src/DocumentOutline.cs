using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

/// <summary>
/// 표 한 개의 쪽 배치 정보. 같은 문서에 한해 곧장 재사용된다 (AT-CCDA52).
/// </summary>
public sealed record TablePlacementInfo(
    int TableIndex, bool TreatAsChar, string PageBreak,
    double SavedWidthMm, double SavedHeightMm, int FirstPage, int LastPage)
{
    /// <summary>표의 머리 행 개수 (셀 높이 계산용). 캐시에 보관한다.</summary>
    public int HeaderRows { get; init; }
    public bool RepeatHeader { get; init; }
    public TableOverflowInfo? Overflow { get; init; }
    /// <summary>
    /// Not written to JSON, so a record read back from the cache always gets "TOP_AND_BOTTOM" here
    /// and 0 for SizeHeightMm.
    /// </summary>
    [JsonIgnore] public string Wrap { get; init; } = "TOP_AND_BOTTOM";
    [JsonIgnore] public double SizeHeightMm { get; init; }
}

/// <summary>
/// 판이 본문 밖으로 새어나간 정보 — 문단·표를 가리지 않는 일반 결과 (AT-CCDA54).
/// </summary>
public sealed record TableOverflowInfo(
    string Kind, double IntoMarginMm, double BeyondPaperMm,
    IReadOnlyList<HiddenCellLine> HiddenLines);

public sealed record HiddenCellLine(string Cell, string Text, string ParagraphKey);

/// <summary>각주 한 개의 배치 정보 (AT-CCDA51-A).</summary>
public sealed record OutlineFootnote(
    string Mark, string Block, string ParagraphKey,
    int? List, int? Paragraph, int Lines, double HeightMm)
{
    /// <summary>
    /// These four are left out of JSON, so a footnote read back from the cache has AnchorLine 0,
    /// FromLine 0, UpToLine null and NumberShown true.
    /// </summary>
    [JsonIgnore] public int AnchorLine { get; init; }
    [JsonIgnore] public int FromLine { get; init; }
    [JsonIgnore] public int? UpToLine { get; init; }
    [JsonIgnore] public bool NumberShown { get; init; } = true;
    public string Text { get; init; } = "";
    public IReadOnlyList<OutlineLine> LineBoxes { get; init; } = [];
}
