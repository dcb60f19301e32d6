using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// One layout snapshot per page; Used and Remaining describe space inside the body rectangle, and
/// Blocks lists that page's content blocks.
/// </summary>
public sealed record PageOutline(
    int Page, int Section, double Width, double Height,
    double BodyLeft, double BodyTop, double BodyWidth, double BodyHeight,
    double Used, double Remaining,
    IReadOnlyList<OutlineBlock> Blocks)
{
    /// <summary>
    /// Optional members default to empty collections, so a snapshot without footnotes, fonts or
    /// findings never holds null lists.
    /// </summary>
    public IReadOnlyList<OutlineFootnote> Footnotes { get; init; } = Array.Empty<OutlineFootnote>();
    /// <summary>
    /// Null when the page has no footnote area.
    /// </summary>
    public OutlineFootnoteArea? FootnoteArea { get; init; }
    public PrintSetup? Print { get; init; }
    public IReadOnlyList<string> MissingLocalFonts { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> MissingFontSubstitutes { get; init; } = new Dictionary<string, string>();
    public int? MissingFontsFrom { get; init; }
    public IReadOnlyList<string> Uncertain { get; init; } = Array.Empty<string>();

    /// <summary>본문 폭(mm).</summary>
    public double AvailableWidthMm => BodyWidth;
    /// <summary>본문 높이에서 각주 영역을 뺀, 본문 글이 쓸 수 있는 높이(mm).</summary>
    public double AvailableHeightMm => Math.Round((NoteTopMm ?? BodyTop + BodyHeight) - BodyTop, 2);
    /// <summary>이 쪽의 단 수(쪽에 단 설정이 여럿이면 가장 많은 것).</summary>
    public int Columns { get; init; } = 1;
    /// <summary>각주 영역의 폭(mm): 각주가 달린 첫 단 왼쪽부터 끝 단 오른쪽까지. 각주가 없으면 null.</summary>
    public double? NoteWidthMm { get; init; }
    public double? NoteTopMm => FootnoteArea?.TopMm;
    public double? NoteBottomMm => FootnoteArea is { } area ? Math.Round(area.TopMm + area.HeightMm, 2) : null;
    /// <summary>단이 둘 이상인 쪽에서 맨 오른쪽 단에 각주가 달렸는지.</summary>
    public bool RightColumnHasNotes { get; init; }
    /// <summary>이 쪽에 조각이 놓인 본문 표들.</summary>
    public IReadOnlyList<TablePlacementInfo> Tables => Blocks.Select(b => b.TablePlacement).OfType<TablePlacementInfo>().ToList();
}

public sealed record OutlineFootnoteArea(double TopMm, double HeightMm, double SeparatorMm, int Count);
