using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

/// <summary>GUI 로직(HwpViewPage/블록)용 XML 조판 모델: 원본 PageOutline + canonical 플래그.</summary>
public sealed record OutlineBlock(
    string Kind, string Location, double Left, double Top, double Width, double Height,
    int Lines, double? EstimatedLines, string Flags, string Text,
    IReadOnlyList<OutlineLine> LineBoxes, IReadOnlyList<OutlineCell> Cells)
{
    public IReadOnlyList<OutlinePicture> Pictures { get; init; } = [];
    /// <summary>동일 문단(ParaId)의 Table/Equation/Picture/렌더그룹(OLE 차트) 객체가 제어 문자 수보다 많을 때(PR112 PUA
    /// 등으로 NeoLine 부족 판정) 추가 개체의 행 좌표. 기본 행은 양의 시작 높이를 가진 텍스트 개체(제목 전각 공백 우선)에
    /// 붙인다. 이 값이 있으면 병합 판정에서 한컴 조판상 비는 문단으로 취급하지 않는다.</summary>
    public TablePlacementInfo? TablePlacement { get; init; }
}

public sealed record OutlineGroupImage(double Left, double Top, double Width, double Height, (double L, double T, double R, double B) Crop, bool Clipped)
{
    public bool Ole { get; init; }
}

internal static class HwpxLayoutExtensions
{
    /// <summary>페이지 하단 각주 본문을 조판 출력에 합친다(없으면 원본 반환).</summary>
    public static PageOutline WithFootnotes(this PageOutline page, (IReadOnlyList<OutlineFootnote> Notes, OutlineFootnoteArea Area) notes)
    {
        // With no notes the same page instance is returned and its footnote fields stay untouched.
        if (notes.Notes.Count == 0) return page;
        // Footnotes with no line boxes are dropped, because Min and Max would throw on an empty
        // sequence. Width spans from the leftmost line start to the rightmost line end.
        var extra = notes.Notes.Where(n => n.LineBoxes.Count > 0).Select(n => new OutlineBlock(
            "각주", "각주 " + n.Mark, n.LineBoxes.Min(l => l.Left), n.LineBoxes.Min(l => l.Top),
            n.LineBoxes.Max(l => l.Left + l.Width) - n.LineBoxes.Min(l => l.Left), n.HeightMm, n.LineBoxes.Count,
            null, "XML 조판: 각주 COM 주소 미확인", n.Text, n.LineBoxes, []));
        // Footnote blocks are appended after the existing blocks, so body blocks keep their order
        // and indices.
        return page with { Footnotes = notes.Notes, FootnoteArea = notes.Area, Blocks = [.. page.Blocks, .. extra] };
    }

    /// <summary>relative 좌표(HWPUNIT)를 페이지 절대 mm(QuickView 규약)로 변환한다.</summary>
    public static IReadOnlyList<OutlineGroupImage> At(this IReadOnlyList<HwpxGroupImage> images, double left, double top)
    {
        // HWPUNIT is 1/7200 inch, so each value times 25.4/7200 gives millimetres; 7200 units
        // become 25.4 mm. Only position is offset by the group origin; width, height and crop pass
        // through unscaled by the origin.
        return [.. images.Select(i => new OutlineGroupImage(left + i.Left * 25.4 / 7200, top + i.Top * 25.4 / 7200, i.Width * 25.4 / 7200, i.Height * 25.4 / 7200, i.Crop, i.Clipped) { Ole = i.Ole })];
    }
}
