/*
 * Holds an optional change for each character-formatting item and writes only the given items into
 * a CharShape parameter set of the editor's automation object. ApplyToSelection creates the
 * CharShape action, lets GetDefault fill the set, overlays this request through ApplyTo and
 * executes it. ReadFromSelection builds an inverse request by reading the same set for exactly the
 * items this request names, so its result can be applied to put those items back. The static
 * helpers convert strikeout shape codes and names and decide whether a strikeout counts as shown.
 */
using System;

namespace ValsaNix.Services;

/// <summary>글자모양 조정 요청입니다. 글꼴·크기·색·굵게·기울임·밑줄·취소선·위/아래 첨자 값만 담아 다듬습니다.</summary>
/// <remarks>
/// 비워 둔(null) 항목은 건드리지 않습니다.
/// </remarks>
public sealed record CharShapeRequest(int? Color = null, bool? Bold = null, bool? Italic = null,
                                      bool? Underline = null, bool? Strikeout = null,
                                      int? StrikeoutShape = null, int? StrikeoutColor = null,
                                      double? SizePt = null, string FontName = null,
                                      bool? Superscript = null, bool? Subscript = null)
{
    /// <summary>말에서 그려지지 않는 3D 취소선 모양 코드입니다.</summary>
    internal const int Strikeout3D = 15;

    /// <summary>바꿀 항목이 하나도 없는지 여부입니다.</summary>
    public bool IsEmpty =>
        Color is null && Bold is null && Italic is null && Underline is null && Strikeout is null
        && StrikeoutShape is null && StrikeoutColor is null && SizePt is null && FontName == null
        && Superscript is null && Subscript is null;

    /// <summary>CharShape ParameterSet에 글자모양 값을 적습니다.</summary>
    internal void ApplyTo(dynamic set)
    {
        // A null property leaves its item untouched, and each bool item is written as 1 or 0.
        if (Color is { } color) set.SetItem("TextColor", color);
        if (Bold is { } bold) set.SetItem("Bold", bold ? 1 : 0);
        if (Italic is { } italic) set.SetItem("Italic", italic ? 1 : 0);
        // Points become hundredths, rounded to the nearest unit: 10.5 pt gives 1050, and 10.004 pt
        // gives 1000.
        if (SizePt is { } pt) set.SetItem("Height", (int)Math.Round(pt * 100));    // HWPUNIT=1/100pt
        if (FontName is { Length: > 0 })
            // 언어별 글꼴 7개를 모두 같은 이름으로 맞추고 글꼴 종류는 1(TTF)로 잡는다.
            foreach (var lang in Langs)
            {
                set.SetItem("FaceName" + lang, FontName);
                set.SetItem("FontType" + lang, 1);
            }
        if (Underline is { } underline) set.SetItem("UnderlineType", underline ? 1 : 0);
        // 취소선 모양이나 색만 주어도 취소선을 켠다.
        bool? strike = Strikeout ?? (StrikeoutShape.HasValue || StrikeoutColor.HasValue ? true : null);
        // With Strikeout null and only StrikeoutShape 2 given, strike is true and StrikeOutType is
        // written as 1; with no strikeout field given, no type is written.
        if (strike is { } s) set.SetItem("StrikeOutType", s ? 1 : 0);
        // An explicit Strikeout of false skips shape and color, so neither is written while the
        // line is turned off.
        if (strike != false)
        {
            if (StrikeoutShape is { } shape) set.SetItem("StrikeOutShape", shape);
            if (StrikeoutColor is { } strikeColor) set.SetItem("StrikeOutColor", strikeColor);
        }
        // Turning superscript on also clears subscript; if both are true, the next line runs last
        // and leaves subscript on.
        if (Superscript is { } sup) { set.SetItem("SuperScript", sup ? 1 : 0); if (sup) set.SetItem("SubScript", 0); }
        if (Subscript is { } sub) { set.SetItem("SubScript", sub ? 1 : 0); if (sub) set.SetItem("SuperScript", 0); }
    }

    /// <summary>글자모양 조각을 지금 선택 영역에 다듬습니다.</summary>
    internal bool ApplyToSelection(dynamic hwp)
    {
        dynamic action = hwp.CreateAction("CharShape");
        dynamic set = action.CreateSet();
        // GetDefault fills the set before ApplyTo runs, so items this request leaves null keep the
        // values the set already holds.
        action.GetDefault(set);
        ApplyTo(set);
        return (bool)action.Execute(set);
    }

    /// <summary>이 요청이 정하는 항목마다 지금 선택 영역의 값을 읽어, 되돌릴 때 쓸 요청으로 돌려줍니다.</summary>
    internal CharShapeRequest ReadFromSelection(dynamic hwp)
    {
        dynamic action = hwp.CreateAction("CharShape");
        dynamic set = action.CreateSet();
        action.GetDefault(set);
        int Int(string item) => Convert.ToInt32(set.Item(item));
        // Mirrors ApplyTo, which writes StrikeOutType whenever any strikeout field is given, so
        // the inverse request carries the type as well.
        bool strike = Strikeout is not null || StrikeoutShape is not null || StrikeoutColor is not null;
        bool script = Superscript is not null || Subscript is not null;
        // Height is divided by 100.0, so 1050 reads back as 10.5; the font name comes from
        // FaceNameHangul alone, since ApplyTo writes one name to all seven faces.
        return new CharShapeRequest(
            Color is null ? null : Int("TextColor"),
            Bold is null ? null : Int("Bold") != 0,
            Italic is null ? null : Int("Italic") != 0,
            Underline is null ? null : Int("UnderlineType") != 0,
            strike ? Int("StrikeOutType") != 0 : null,
            StrikeoutShape is null ? null : Int("StrikeOutShape"),
            StrikeoutColor is null ? null : Int("StrikeOutColor"),
            SizePt is null ? null : Int("Height") / 100.0,
            FontName is { Length: > 0 } ? (string)set.Item("FaceNameHangul") : null,
            script ? Int("SuperScript") != 0 : null,
            script ? Int("SubScript") != 0 : null);
    }

    /// <summary>취소선이 실제로 그려지는지 — 3D 모양은 그려지지 않으므로 "설정됨"으로 세지 않는다.</summary>
    internal static bool StrikeoutShown(int type, int? shape) => type != 0 && shape != Strikeout3D;

    /// <summary>가져온 취소선 모양 이름으로 "설정됨"을 셉니다.</summary>
    internal static bool StrikeoutShown(string? xmlShape) =>
        xmlShape is { Length: > 0 } s
        && !s.Equals("NONE", StringComparison.OrdinalIgnoreCase)
        && !s.Equals("3D", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name is lower-cased first, so "Dash" gives 2; any other name throws ArgumentException.
    /// </summary>
    internal static int StrikeoutShapeCode(string name) => name.ToLowerInvariant() switch
    {
        "solid" => 0,
        "dot" => 1,
        "dash" => 2,
        "double" => 7,
        _ => throw new ArgumentException("strikeoutShape '" + name + "'은(는) 모릅니다. solid·dot·dash·double 중 하나입니다."),
    };

    /// <summary>
    /// Inverse of StrikeoutShapeCode; any other code, including Strikeout3D (15) and null, yields
    /// null.
    /// </summary>
    internal static string? StrikeoutShapeName(int? code) => code switch
    {
        0 => "solid",
        1 => "dot",
        2 => "dash",
        7 => "double",
        _ => null,
    };

    /// <summary>
    /// Suffixes joined to FaceName and FontType; ApplyTo writes one pair per entry, seven in all.
    /// </summary>
    private static readonly string[] Langs = ["Hangul", "Latin", "Hanja", "Japanese", "Other", "Symbol", "User"];

    /// <summary>취소선 모양 이름(solid=0 … double=7)입니다.</summary>
    internal static readonly string[] StrikeoutShapeNames = ["solid", "dot", "dash", "double"];
}
