using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 문단 모양(<c>paraPr</c>)에서 조판에 쓰는 값을 읽는다.
/// </summary>
public static class HwpxParaShape
{
    static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>문단 모양의 줄 간격(종류, 값). <c>paraPr</c> 바로 아래, <c>hp:case</c>, <c>hp:default</c>
    /// 순서로 찾고, 없으면 null 이다. 종류가 없으면 PERCENT 이고, 값이 없으면 PERCENT 에서 160,
    /// 그 밖에서 0 이다. <c>hp:default</c> 에서 읽은 PERCENT 아닌 값은 반으로 읽는다.</summary>
    public static (string Type, int Value)? LineSpacing(XElement paraPr)
    {
        // Precedence is: direct child, then the first hp:case, then hp:default.
        var s = paraPr.Element(Hh + "lineSpacing")
            ?? paraPr.Descendants(Hp + "case").Elements(Hh + "lineSpacing").FirstOrDefault();
        // fromDefault is set only when neither the direct nor the case lookup found anything, so
        // the halving below applies to default-only spacing.
        var fromDefault = s is null
            ? paraPr.Descendants(Hp + "default").Elements(Hh + "lineSpacing").FirstOrDefault()
            : null;
        s ??= fromDefault;
        if (s is null)
        {
            return null;
        }
        var type = (string?)s.Attribute("type") ?? "PERCENT";
        var value = int.TryParse((string?)s.Attribute("value"), out var v) ? v
            : type == "PERCENT" ? 160 : 0;
        if (fromDefault is not null && type != "PERCENT")
        {
            // Integer division truncates: e.g. FIXED 2000 becomes 1000, and 1001 becomes 500.
            // PERCENT values are never halved.
            value /= 2;
        }
        return (type, value);
    }

    /// <summary>줄 간격이 FIXED 이고 100 이하이며, 문단 머리가 없거나 NONE 인 문단 모양.</summary>
    public static bool IsCollapsedGapShape(string spacingType, int spacingValue, string? headingType)
    {
        // For example, FIXED 100 with no heading gives true; FIXED 101, or PERCENT at any value,
        // gives false.
        return spacingType == "FIXED" && spacingValue <= 100 && headingType is null or "NONE";
    }

    /// <summary>문단 머리의 종류(<c>heading/@type</c>).</summary>
    public static string? HeadingType(XElement paraPr) =>
        (string?)paraPr.Element(Hh + "heading")?.Attribute("type");

    /// <summary>문단 머리가 개요·번호·글머리표인가.</summary>
    public static bool DrawsHead(XElement paraPr) =>
        HeadingType(paraPr) is "OUTLINE" or "NUMBER" or "BULLET";
}
