/*
 * Reads the HWPX header part and fills the model's id-keyed tables for character shapes, border
 * fills and paragraph shapes, and records hidden deletions and paragraph headings. ReadHeader
 * first finds the style with id 0 and the height of its character shape, which becomes baseHeight
 * for every ReadHwpUnits conversion. Font faces and substitutions are gathered before any charPr
 * is read, because each character shape looks up its per-language font ids in them. The switches
 * ScriptCharsSmaller, FontSpace, OutlineTextShadow and CellDiagonals decide whether some
 * properties are filled or left off. A repeated id overwrites the earlier entry in each table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// HWPX 머리말(Contents/header.xml)에서 본문의 서식 정보를 읽어 둔다 — 글꼴·글자 모양·
/// 테두리·문단 모양.
/// </summary>
public sealed partial class HwpxLayoutModel
{
    private void ReadHeader(XDocument header)
    {
        // The id default of -1 keeps a style without an id from being taken as style 0.
        var inner = header
            .Descendants(Hh + "style")
            .FirstOrDefault(e => Attr(e, "id", -1) == 0);
        var baseCpr = header
            .Descendants(Hh + "charPr")
            .FirstOrDefault(e => Attr(e, "id", 0) == Attr(inner, "charPrIDRef", 0));
        // When the base character shape gives no height, 1000 is used as the base for HWPUNIT
        // conversions below.
        int baseHeight = Attr(baseCpr, "height", 1000);

        // Language keys are lowercased and compared without case, so each language keeps one
        // font-id-to-face map. A later fontface with the same lang replaces the earlier map, and
        // two fonts sharing an id in one fontface make ToDictionary throw.
        var fontFaces = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        // Holds the (language, font id) pairs whose font type is HFT, so char shapes can flag them
        // as HancomFont.
        var hancomFaces = new HashSet<(string Lang, int Id)>();

        foreach (var ff in header.Descendants(Hh + "fontface"))
        {
            string lang = ((string?)ff.Attribute("lang") ?? "").ToLowerInvariant();
            fontFaces[lang] = ff.Elements(Hh + "font")
                .ToDictionary(f => Attr(f, "id", 0),
                              f => (string?)f.Attribute("face") ?? "");
            foreach (var hft in ff.Elements(Hh + "font")
                                   .Where(f => (string?)f.Attribute("type") == "HFT"))
                hancomFaces.Add((lang, Attr(hft, "id", 0)));
        }

        // 글꼴 치환(substFont) — 언어·글꼴 id 별 대체 글꼴.
        var substitutions = new Dictionary<(string Lang, int Id), (string Face, bool Hancom)>();
        foreach (var ff in header.Descendants(Hh + "fontface"))
        {
            string lang = ((string?)ff.Attribute("lang") ?? "").ToLowerInvariant();
            foreach (var font in ff.Elements(Hh + "font"))
            {
                var subst = font.Element(Hh + "substFont");
                if (subst == null) continue;
                string? face = (string?)subst.Attribute("face");
                // A substFont with a missing or empty face is ignored, and the font then has no
                // substitute.
                if (face is { Length: > 0 })
                    substitutions[(lang, Attr(font, "id", 0))] =
                        (face, (string?)subst.Attribute("type") == "HFT");
            }
        }

        // 편집 이력 — 숨김 설정된 삭제(hide="1")를 모은다.
        foreach (var tc in header.Descendants(Hh + "trackChange"))
            if ((string?)tc.Attribute("type") == "Delete" && (string?)tc.Attribute("hide") == "1")
                _hiddenDeletes.Add(Attr(tc, "id", -1));

        // 글자 모양 — 글자 크기는 'height' 로 문서에 기록된다.
        foreach (var e in header.Descendants(Hh + "charPr"))
        {
            // A charPr without an id is stored under id 0.
            int id = Attr(e, "id", 0);
            var fontRef = e.Element(Hh + "fontRef");
            var langs = new Dictionary<string, HwpxLangShape>();
            foreach (string lang in LangSlots)
            {
                // A missing fontRef or language attribute gives font id 0. A font id missing from
                // the face table gives an empty face name.
                int fid = Attr(fontRef, lang, 0);
                string face = fontFaces.TryGetValue(lang, out var m) && m.TryGetValue(fid, out var f)
                    ? f : "";
                langs[lang] = new HwpxLangShape(
                    face,
                    Attr(e.Element(Hh + "relSz"), lang, 100),
                    Attr(e.Element(Hh + "ratio"), lang, 100),
                    Attr(e.Element(Hh + "spacing"), lang, 0))
                {
                    // When no substitution exists, s keeps its default value, so SubstFace is null
                    // and SubstHancomFont is false.
                    HancomFont = hancomFaces.Contains((lang, fid)),
                    SubstFace = substitutions.TryGetValue((lang, fid), out var s) ? s.Face : null,
                    SubstHancomFont = s.Hancom,
                };
            }
            // TextShadow is set only when OutlineTextShadow is on and both the outline and the
            // shadow have a type other than NONE. It then holds the shadow offsetX/offsetY pair.
            // Hollow and Shadowed ignore that switch, and Offset comes from the hangul slot only.
            CharShapes[id] = new HwpxCharShape(Attr(e, "height", 1000), langs)
            {
                Bold = e.Element(Hh + "bold") != null,
                Italic = e.Element(Hh + "italic") != null,
                TextColor = ((string?)e.Attribute("textColor") ?? "#000000").ToUpperInvariant(),
                Script = ScriptCharsSmaller
                         && (e.Element(Hh + "subscript") != null
                             || e.Element(Hh + "supscript") != null),
                UseFontSpace = FontSpace
                              && (string?)e.Attribute("useFontSpace") == "1",
                TextShadow = OutlineTextShadow
                             && (string?)e.Element(Hh + "outline")?.Attribute("type")
                                    is var ot && ot != null && ot != "NONE"
                             && (string?)e.Element(Hh + "shadow")?.Attribute("type")
                                    is var st && st != null && st != "NONE"
                    ? (Attr(e.Element(Hh + "shadow"), "offsetX", 0),
                       Attr(e.Element(Hh + "shadow"), "offsetY", 0))
                    : null,
                Hollow = (string?)e.Element(Hh + "outline")?.Attribute("type")
                         is var o && o != null && o != "NONE",
                Shadowed = (string?)e.Element(Hh + "shadow")?.Attribute("type")
                           is var sd && sd != null && sd != "NONE",
                Offset = Attr(e.Element(Hh + "offset"), "hangul", 0),
            };
        }

        // 테두리/배경 — 선 굵기 문자열 "0.12 mm" 에서 숫자만 떼어낸다.
        foreach (var e in header.Descendants(Hh + "borderFill"))
        {
            // Returns one border side. A missing element gives type NONE, colour #000000 and width
            // 0.12. "0.4 mm" becomes "0.4" and parses to 0.4, and a width that fails to parse also
            // falls back to 0.12.
            HwpxBorderLine Line(string side)
            {
                var x = e.Element(Hh + side);
                string w = ((string?)x?.Attribute("width") ?? "0.12 mm").Replace("mm", "").Trim();
                return new HwpxBorderLine(
                    (string?)x?.Attribute("type") ?? "NONE",
                    double.TryParse(w, NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double mm) ? mm : 0.12,
                    (string?)x?.Attribute("color") ?? "#000000");
            }
            // Slash and backSlash are read through DrawnLineType together with whether the diagonal
            // element has a type other than NONE.
            bool diagDrawn = (string?)e.Element(Hh + "diagonal")?.Attribute("type") is var dt
                             && dt != null && dt != "NONE";
            // The diagonal line itself is built only when slash or backSlash resolves to a drawn
            // type. It uses the same width and colour rules as the four sides.
            Borders[Attr(e, "id", 0)] = new HwpxBorder(
                Line("leftBorder"), Line("rightBorder"), Line("topBorder"), Line("bottomBorder"))
            {
                // 대각선은 '대각선 그리기' 설정(CellDiagonals)일 때만 그려진다
                Slash = CellDiagonals
                        ? DrawnLineType(e.Element(Hh + "slash"), diagDrawn) : null,
                BackSlash = CellDiagonals
                        ? DrawnLineType(e.Element(Hh + "backSlash"), diagDrawn) : null,
                Diagonal = CellDiagonals && (DrawnLineType(e.Element(Hh + "slash"), diagDrawn)
                                                ?? DrawnLineType(e.Element(Hh + "backSlash"), diagDrawn)) != null
                               ? Line("diagonal") : null,
            };
        }

        // 문단 모양 — 길이 단위는 HWPUNIT.
        XNamespace HH = "http://www.hancom.co.kr/hwpml/2011/core";

        foreach (var e in header.Descendants(Hh + "paraPr"))
        {
            int id = Attr(e, "id", 0);

            // 들여쓰기(intent) — 기본값(default) 아래에 있는지도 함께 본다.
            var margin = e.Descendants(Hh + "margin").FirstOrDefault();
            // The intent element is looked up in the core namespace. doubled is true when any
            // ancestor is named "default", and the same flag is passed to every ReadHwpUnits call
            // for this paragraph shape.
            var intent = margin?.Element(HH + "intent");
            bool doubled = intent != null
                               && intent.Ancestors().Any(a => a.Name.LocalName == "default");
            Indents[id] = ReadHwpUnits(intent, doubled, baseHeight);

            // 왼쪽·오른쪽 여백 — intent 와 같은 부모 아래의 left/right.
            var paraEl = intent?.Parent;
            // left and right are read from intent's parent, so they come from the same block as
            // the indent. Without an intent, both sides are read from null.
            ParagraphMargins[id] = (ReadHwpUnits(paraEl?.Element(HH + "left"), doubled, baseHeight),
                                    ReadHwpUnits(paraEl?.Element(HH + "right"), doubled, baseHeight));
            // 문단 여백 (HWPUNIT): prev/next = 문단 앞/뒤 간격.
            SpaceBefore[id] = ReadHwpUnits(margin?.Element(HH + "prev"), doubled, baseHeight);
            // prev and next are read from the first margin element, not from intent's parent.
            SpaceAfter[id] = ReadHwpUnits(margin?.Element(HH + "next"), doubled, baseHeight);

            // 글자 간격 압축(condense)은 0~100 % 로 묶는다.
            Condense[id] = Math.Clamp(Attr(e, "condense", 0), 0, 100);

            // Only the exact value "1" turns on grid snapping.
            if ((string?)e.Attribute("snapToGrid") == "1")   // 격자에 맞춤
                SnapToGrid.Add(id);

            var ls = e.Descendants(Hh + "lineSpacing").FirstOrDefault();
            // Line spacing is stored only when a lineSpacing element exists. A missing type counts
            // as PERCENT, with the raw value kept and 160 as the default. Any other type goes
            // through ReadHwpUnits.
            if (ls != null)
                LineSpacings[id] = ((string?)ls.Attribute("type") ?? "PERCENT",
                                    (string?)ls.Attribute("type") is "PERCENT" or null
                                        ? Attr(ls, "value", 160)
                                        : ReadHwpUnits(ls, doubled, baseHeight));
            // A missing horizontal alignment is stored as JUSTIFY, and a missing vertical
            // alignment as BASELINE.
            Aligns[id] = (string?)e.Element(Hh + "align")?.Attribute("horizontal") ?? "JUSTIFY";
            VerticalAligns[id] = (string?)e.Element(Hh + "align")?.Attribute("vertical") ?? "BASELINE";
            // A missing breakNonLatinWord, or KEEP_WORD, puts the paragraph shape into
            // HangulByCharacter.
            if ((string?)e.Descendants(Hh + "breakSetting").FirstOrDefault()?.Attribute("breakNonLatinWord")
                is "KEEP_WORD" or null)
                HangulByCharacter.Add(id);

            // 문단 머리(heading) — 종류·참조 id·수준.
            var heading = e.Element(Hh + "heading");
            // A missing type becomes NONE. An idRef or level that is missing or not an integer
            // becomes 0.
            if (heading != null)
                _headings[id] = ((string?)heading.Attribute("type") ?? "NONE",
                                 int.TryParse((string?)heading.Attribute("idRef"), out var hi) ? hi : 0,
                                 int.TryParse((string?)heading.Attribute("level"), out var hl) ? hl : 0);
        }
    }
}
