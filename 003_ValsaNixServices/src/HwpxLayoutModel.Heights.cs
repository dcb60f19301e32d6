using System.Xml.Linq;

namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel
{
    /// <summary>
    /// A paragraph length (<c>value</c> with its <c>unit</c>) in HWPUNIT. Values under
    /// <c>hp:default</c> are stored doubled, so they are halved; a <c>CHAR</c> unit counts base
    /// characters of <paramref name="baseHeight"/>. A missing element gives 0.
    /// </summary>
    private static int ReadHwpUnits(XElement? e, bool doubled, int baseHeight)
    {
        int value = Attr(e, "value");
        if (doubled) value /= 2;
        return (string?)e?.Attribute("unit") == "CHAR" ? value * baseHeight : value;
    }

    /// <summary>수식 높이 — 요소 안 수식(hp:equation) 가운데 가장 높은 것. 없으면 0.</summary>
    private static int FormulaHeight(XElement e) =>
        e.Descendants(Hp + "equation").Select(ObjectHeight).DefaultIfEmpty(0).Max();

    /// <summary>
    /// 세로 가운데 정렬 문단에서 개체로 높아진 줄의 글 기준선 — 가장 큰 글자
    /// (<paramref name="letters"/>)를 줄 높이 가운데에 두고 그 85 % 자리를 기준선으로 한다.
    /// </summary>
    private static HwpxLineSeg CentredBaseline(HwpxLineSeg line, int letters, bool layoutObject) =>
        layoutObject && line.VertSize > letters
            ? line with { Baseline = (line.VertSize - letters) / 2 + letters * 85 / 100 }
            : line;
}
