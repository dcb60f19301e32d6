using System;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>문단 속성(고정 기능 표의 '문단 속성' 행)을 표현하는 선언적 요청.</summary>
/// <remarks>
/// <para>
/// 값의 단위는 <b>포인트(pt)</b>다. 엔진에 넘길 때는 1pt = 200 으로 곧바로 환산된다.
/// 단위를 pt 로 맞추면 호출하는 쪽이 글꼴 크기와 같은 감각으로 값을 넘길 수 있다.
/// </para>
/// <para>
/// 이 레코드는 엔진(<c>JalveRa.dll</c>)에 의존하지 않는다 — 값과 검증만 다룬다. 엔진에 적용하는 일은
/// <see cref="ApplyTo"/> 가 한다.
/// </para>
/// </remarks>
public sealed record ParagraphShapeRequest(
    int? Align = null,              // 엔진의 정렬 코드(AlignCode)
    double? IndentPt = null,        // 첫 줄 들여쓰기
    double? LeftMarginPt = null,    // 왼쪽 여백
    int? LineSpacing = null,        // 160 → 160%
    bool? PageBreakBefore = null,
    bool? KeepWithNext = null,
    double? SpaceBeforePt = null,
    double? SpaceAfterPt = null)
{
    /// <summary>받아들이는 정렬 이름.</summary>
    internal static readonly string[] AlignNames =
        ["left", "center", "right", "justify", "distribute"];

    /// <summary>
    /// Case is ignored, so "Center" gives 3; an unknown name, including an empty string, throws
    /// instead of falling back to a default alignment.
    /// </summary>
    internal static int AlignCode(string name) => name.ToLowerInvariant() switch
    {
        "justify" => 0,
        "left" => 1,
        "right" => 2,
        "center" => 3,
        "distribute" => 4,
        _ => throw new ArgumentException($"align '{name}'은(는) 모릅니다. {string.Join("·", AlignNames)} 중 하나입니다."),
    };

    /// <summary>엔진의 정렬 코드 → 이름(위 정의에 없는 코드는 숫자 그대로).</summary>
    internal static string AlignName(int code) => code switch
    {
        0 => "justify",
        1 => "left",
        2 => "right",
        3 => "center",
        4 => "distribute",
        5 => "divide",
        _ => code.ToString(),
    };

    /// <summary>
    /// True only when no field is set; such a request matches any existing values and ApplyTo
    /// writes nothing.
    /// </summary>
    public bool IsEmpty => Align is null && IndentPt is null && LeftMarginPt is null
        && LineSpacing is null && PageBreakBefore is null && KeepWithNext is null
        && SpaceBeforePt is null && SpaceAfterPt is null;

    /// <summary>문자열로 준 정렬 이름을 요청으로. null 이면 null.</summary>
    internal static ParagraphShapeRequest? FromAlign(string? align)
        => align is null ? null : new ParagraphShapeRequest { Align = AlignCode(align) };

    /// <summary>이미 놓인 값이 요청대로인가. 요청에 없는 항목은 비교하지 않는다.</summary>
    internal bool SatisfiedBy(ParagraphShapeValues v)
        => (Align is null || v.Align == AlignName(Align.Value))
        && (IndentPt is null || Math.Abs(v.IndentPt - IndentPt.Value) < 0.05)
        && (LeftMarginPt is null || Math.Abs(v.LeftMarginPt - LeftMarginPt.Value) < 0.05)
        && (LineSpacing is null || v.LineSpacing == LineSpacing.Value)
        && (PageBreakBefore is null || v.PageBreakBefore == PageBreakBefore.Value)
        && (KeepWithNext is null || v.KeepWithNext == KeepWithNext.Value)
        && (SpaceBeforePt is null || Math.Abs(v.SpaceBeforePt - SpaceBeforePt.Value) < 0.05)
        && (SpaceAfterPt is null || Math.Abs(v.SpaceAfterPt - SpaceAfterPt.Value) < 0.05);

    /// <summary>요청을 ParaShape 채움표(dynamic)에 넣는다. 요청에 없는 항목은 그대로 둔다.</summary>
    internal void ApplyTo(dynamic set)
    {
        // Only requested fields are written, so the engine keeps its current values for every null
        // field.
        if (Align is { } align) set.SetItem("AlignType", align);
        // Points become engine units at 200 per pt, rounded to the nearest whole unit; for example
        // 10.5 pt gives 2100, and 0.0024 pt rounds to 0.
        if (IndentPt is { } ind) set.SetItem("Indentation", (int)Math.Round(ind * 200));
        if (LeftMarginPt is { } left) set.SetItem("LeftMargin", (int)Math.Round(left * 200));
        // LineSpacingType is forced to 0 whenever a spacing is given, so the value 160 is meant as
        // 160%; no other spacing type can be requested.
        if (LineSpacing is { } sp) { set.SetItem("LineSpacingType", 0); set.SetItem("LineSpacing", sp); }
        // The engine takes flags as 1 or 0, not as bool.
        if (PageBreakBefore is { } pb) set.SetItem("PagebreakBefore", pb ? 1 : 0);
        if (KeepWithNext is { } keep) set.SetItem("KeepWithNext", keep ? 1 : 0);
        if (SpaceBeforePt is { } before) set.SetItem("PrevSpacing", (int)Math.Round(before * 200));
        if (SpaceAfterPt is { } after) set.SetItem("NextSpacing", (int)Math.Round(after * 200));
    }
}
