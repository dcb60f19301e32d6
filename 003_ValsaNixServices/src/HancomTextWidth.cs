/*
 * Computes character advance widths by choosing a font slot per code point and finding the glyph's
 * em value out of 1000. The em comes from measured font metrics when available, otherwise from
 * built-in tables and fixed rules. That em is then scaled by font height, width ratio, bold and
 * letter spacing. LangOf picks the key into shape.Langs, Drawn may swap in a substitute face,
 * EmCore supplies fallback ems, and Width sums CharWidth over a string. The many public static
 * switches are shared mutable state that turn single rules on or off for every caller at once.
 */
using System;
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// 한글과컴퓨터의 글꼴별 글자 폭 계산.
/// </summary>
public static class HancomTextWidth
{
    /// 글자의 fontRef 언어 분류.
    public static string LangOf(int cp)
    {
        // The checks run in order and the first match wins, so 0x2018–0x201F quotes count as latin
        // and never reach symbol; for example 0x41 gives latin and 0xAC00 gives hangul.
        if (cp < 0x250 || cp is >= 0x1E00 and < 0x2000 or >= 0x2018 and < 0x2020) return "latin";
        if (cp is >= 0x1100 and < 0x1200 or >= 0x3130 and < 0x3190
            or >= 0xA960 and < 0xA980 or >= 0xAC00 and < 0xD800) return "hangul";
        if (cp is >= 0x3400 and < 0x4DC0 or >= 0x4E00 and < 0xA000
            or >= 0xF900 and < 0xFB00 or >= 0x20000 and < 0x30000) return "hanja";
        if (cp is >= 0x3040 and < 0x3100 or >= 0x31F0 and < 0x3200 || cp == 0x3012) return "japanese";
        // Both private-use ranges are classed with hangul, so they take that slot's face.
        if (cp is >= 0xE000 and < 0xF900 or >= 0xF0000) return "hangul";
        return "symbol";
    }

    /// <summary>
    /// With MissingFaceTables false (the default) every face counts as measured; only when it is
    /// set are faces limited to those MachineFonts reports available.
    /// </summary>
    private static bool Measured(string face) => !MissingFaceTables || MachineFonts.Available(face, false);

    /// <summary>
    /// Used only for Greek lowercase (0x3B1–0x3C9) when HftGreekHalf applies to an unmeasured face;
    /// two letters have their own value and the rest take 520.
    /// </summary>
    private static int GreekEm(int cp) => cp switch
    {
        0x3B5 => 485,
        0x3BC => 544,
        _ => 520,
    };

    /// <summary>
    /// Returns null when there is no override, and CharWidth then falls through to its later rules.
    /// A per-code-point entry wins over the face's shared digit em, which covers only '0'–'9'.
    /// </summary>
    private static int? HeadEm(int cp, string face)
    {
        // This one face gets no head override unless HftPoppyHead is set.
        if (!HftPoppyHead && face == "HCI Poppy") return null;
        if (HftHeadEms.TryGetValue(face, out var ems) && ems.TryGetValue(cp, out var em)) return em;
        return cp is >= 48 and <= 57 && HftHeadDigitEm.TryGetValue(face, out var digit) ? (int?)digit : null;
    }

    /// <summary>
    /// Skips the installed-font measurement step and goes straight to the tables.
    /// </summary>
    public static int EmTable(int cp, string face) => EmCore(cp, face, false);

    /// <summary>
    /// Tries measured metrics first, then falls back to the same tables as EmTable.
    /// </summary>
    public static int Em(int cp, string face) => EmCore(cp, face, true);

    /// <summary>
    /// Rules are tried in a fixed order and the first hit wins. For example, cp 32 with no
    /// measurement gives Ascii[0] = 300, before Symbols or the Hangul rule are ever consulted.
    /// </summary>
    private static int EmCore(int cp, string face, bool installed)
    {
        if (installed && !TableOnly && Measured(face) && HancomFontMetrics.Em(cp, face) is { } measured)
            return measured;
        // Faces matched here use 970 instead of 1000 for Hangul and for the final fallback.
        var hamchorom = face.Contains("함초롬", StringComparison.Ordinal) || face.StartsWith("HCR", StringComparison.OrdinalIgnoreCase);
        // The table holds 95 entries for cp 32–126, indexed by cp - 32.
        if (cp is >= 32 and <= 126) return Ascii[cp - 32];
        // Runs before the Symbols lookup, which would otherwise give 0xB7 a width of 320.
        if (HumanMiddleDotFull && cp == 0xB7 && face.StartsWith("휴먼", StringComparison.Ordinal)) return 1000;
        if (Symbols.TryGetValue(cp, out var symbol)) return symbol;
        if (cp is >= 0xFF61 and <= 0xFFDC or >= 0xFFE8 and <= 0xFFEE) return 500;
        if (cp is >= 0xAC00 and <= 0xD7A3 or >= 0x1100 and <= 0x11FF or >= 0x3131 and <= 0x318E) return hamchorom ? 970 : 1000;
        if (cp is >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF) return 1000;
        if (cp is >= 0x3008 and <= 0x3011 or >= 0x3014 and <= 0x301B) return 500;
        // Any code point below 0x250 not caught above, such as accented Latin, gets 550.
        if (cp < 0x250) return 550;
        if (PuaHalf && cp is >= 0xE000 and < 0xF900) return 500;
        // Half width applies only to the single supplementary private-use code point in
        // PuaPlaneHalfLetters.
        if (PuaPlaneHalf && PuaPlaneHalfLetters.Contains(cp)) return 500;
        return hamchorom ? 970 : 1000;
    }

    // 반올림, 음수도 0에서 멀어지는 쪽으로 반올림(한컴 라운딩)
    public static int MulDiv(int a, int b, int c)
    {
        // The product is taken in long so that a * b cannot overflow int. Halves round away from
        // zero: MulDiv(5,1,2) = (5+1)/2 = 3, and MulDiv(-5,1,2) = (-5-1)/2 = -3.
        var product = (long)a * b;
        return (int)(product < 0 ? (product - c / 2) / c : (product + c / 2) / c);
    }

    /// <summary>
    /// Returns the slot unchanged unless the substitute can be drawn on this machine and the
    /// primary face cannot; otherwise it returns a copy made with a record with-expression, leaving
    /// the original slot untouched.
    /// </summary>
    private static HwpxLangShape Drawn(HwpxLangShape lang)
    {
        if (!MissingFontSubst) return lang;
        var subst = lang.SubstFace;
        if (subst == null || string.IsNullOrEmpty(lang.Face)) return lang;
        // A substitute with the same name is normally ignored. The exception is when
        // SameNameHftSubst is set and only the substitute carries the HancomFont flag.
        if (subst == lang.Face && !(SameNameHftSubst && lang.SubstHancomFont && !lang.HancomFont)) return lang;
        if (MachineFonts.Drawn(lang.Face, lang.HancomFont) || !MachineFonts.Drawn(subst, lang.SubstHancomFont)) return lang;
        return lang with { Face = subst, HancomFont = lang.SubstHancomFont };
    }

    public static int CharWidth(int cp, HwpxCharShape shape, bool head = false, bool noBold = false, bool noSpacing = false)
    {
        // The no-break space (160) is treated like an ordinary space.
        var space = cp is 32 or 160;
        // Spaces always take face, size and ratio from the hangul slot, but spacing from the latin
        // slot (see below).
        var hangul = Drawn(shape.Langs["hangul"]);
        var lang = space ? hangul : Drawn(shape.Langs[LangOf(cp)]);
        // RelSize is a percentage of the base height; for example, height 1000 with RelSize 90
        // gives 900.
        var height = lang.RelSize != 100 ? MulDiv(shape.Height, lang.RelSize, 100) : shape.Height;
        // Non-space glyphs shrink to 64% when Script is set, for example 1000 → 640.
        if (shape.Script && !space) height = (int)Math.Round(height * 0.64);
        var ratio = lang.Ratio;
        var spacing = space ? shape.Langs["latin"].Spacing : lang.Spacing;
        var boldSymbol = false;
        var spaceLang = FontSpaceLatin ? Drawn(shape.Langs["latin"]) : lang;
        int width;

        int? fontSpace = null;
        // Without a measured space em, faces without the HancomFont flag fall back to 333, while
        // flagged faces get null and drop to the fixed half-em rule.
        if (space && shape.UseFontSpace)
        {
            var measured = !TableOnly && Measured(spaceLang.Face) ? HancomFontMetrics.Em(32, spaceLang.Face) : null;
            fontSpace = measured ?? (spaceLang.HancomFont ? null : (int?)333);
        }

        if (fontSpace is { } spaceEm)
        {
            // The em is scaled against a quarter of the height and multiplied by 4, so this width
            // is a multiple of 4. For example, height 1000 and em 333 give MulDiv(333,250,1000) =
            // 83 → 332. With ratio 90 the result truncates instead: 333*250*90/100000 = 74 → 296.
            var quarter = height / 4;
            width = ratio == 100 ? 4 * MulDiv(spaceEm, quarter, 1000) : 4 * (int)((long)spaceEm * quarter * ratio / 100000L);
        }
        else if (space)
        {
            // 4 × height/8 is half the height, so height 1000 gives 500.
            var eighth = height / 8;
            width = 4 * (ratio == 100 ? eighth : MulDiv(eighth, ratio, 100));
        }
        else if (cp == 0x2005)
        {
            var sixteenth = height / 16;
            width = 4 * (ratio == 100 ? sixteenth : MulDiv(sixteenth, ratio, 100));
        }
        else
        {
            var fullWidth = HftOneDotFull && lang.HancomFont && (cp == 0x2024 || HftLenticularFull && cp is 0x3010 or 0x3011);
            // Most table overrides below apply only when the face carries the HancomFont flag and
            // has no measured em for this code point.
            var unmeasured = lang.HancomFont && (TableOnly || !HancomFontMetrics.Em(cp, lang.Face).HasValue);
            fullWidth |= HftFullPunctuation && unmeasured
                && cp is 0x2013 or 0x2014 or 0x2015 or 0x2026 or 0x203B or 0x3008 or 0x3009 or >= 0x300C and <= 0x300F;
            var myeongjoHalf = HftMyeongjoAsciiHalf && unmeasured && lang.Face == "명조" && cp is >= 33 and <= 126;

            int? tableEm = null;
            // A face's own ASCII table is used first. Failing that, with HftDigitsShared on, a
            // face that has no table borrows digits, ',' and '.' from the shared table.
            if (HftAsciiTables && unmeasured && cp is >= 33 and <= 126 && (lang.Face != "한양중고딕" || HftJunggothicAscii)
                && HftAsciiEms.TryGetValue(lang.Face, out var ems) && ems.TryGetValue(cp, out var em))
                tableEm = em;
            else if (HftDigitsShared && HftAsciiTables && unmeasured && cp is >= 48 and <= 57 or 44 or 46
                && !HftAsciiEms.ContainsKey(lang.Face) && lang.Face != "명조"
                && HftAsciiEms["한양신명조"].TryGetValue(cp, out var shared))
                tableEm = shared;

            var greek = HftGreekHalf && unmeasured && cp is >= 0x3B1 and <= 0x3C9;
            var quarter = height / 4;

            // Priority order: forced full width, then Greek, then the ASCII table, then the fixed
            // half width, then head overrides, then table-only symbols in a substituted face, and
            // finally Em.
            int charEm;
            if (fullWidth) charEm = 1000;
            else if (greek) charEm = GreekEm(cp);
            else if (tableEm is { } table) charEm = table;
            else if (myeongjoHalf) charEm = 497;
            else if (head && HftHeadDigits && lang.HancomFont && !HancomFontMetrics.Em(cp, lang.Face).HasValue
                && HeadEm(cp, lang.Face) is { } headEm) charEm = headEm;
            else if (SubstitutedSymbolTable && LangOf(cp) == "symbol" && lang.Face != shape.Langs["symbol"].Face)
                charEm = EmTable(cp, lang.Face);
            else charEm = Em(cp, lang.Face);

            // Bold ASCII in an unmeasured flagged face gets 50 added to its em, for example 502 →
            // 552. HftBoldAsciiAdds applies this to every face, while the other two switches limit
            // it to one face each.
            if ((HftBoldAsciiAdds || HftBoldAsciiMyeongjo && lang.Face == "한양신명조" || HftBoldAsciiGothic && lang.Face == "한양중고딕")
                && shape.Bold && lang.HancomFont && unmeasured && cp is >= 33 and <= 126)
                charEm += 50;

            width = ratio == 100 ? 4 * MulDiv(charEm, quarter, 1000) : 4 * (int)((long)charEm * quarter * ratio / 100000L);
            // Marks full-width symbols so the bold widening below also applies to them.
            boldSymbol = HftBoldFullSymbol && charEm >= 1000 && LangOf(cp) == "symbol";
        }

        // Bold widens by 1050/1000, or by the face's HftBoldHangul value when HftBoldPerFace is
        // set. For example, 1000 → 1050. Because this runs after the quarter scaling, the result
        // need not be a multiple of 4.
        if (!noBold && HancomBoldWider && shape.Bold && lang.HancomFont && !space && cp != 0x2005
            && (LangOf(cp) == "hangul" || HftOneDotFull && cp == 0x2024 || boldSymbol))
            width = MulDiv(width, HftBoldPerFace && HftBoldHangul.TryGetValue(lang.Face, out var boldEm) ? boldEm : 1050, 1000);

        // Spacing is a percentage of the width. For example, width 1000 with spacing -10 gives
        // MulDiv(250,-10,100) = -25, adding -100 for a result of 900.
        if (spacing != 0 && !noSpacing)
            width += 4 * MulDiv(width / 4, spacing, 100);
        return width;
    }

    /// <summary>
    /// shapeOf receives the UTF-16 offset where each rune starts, so a surrogate pair advances the
    /// offset by 2. Line feed and carriage return add no width but still advance the offset.
    /// </summary>
    public static int Width(string text, Func<int, HwpxCharShape> shapeOf, bool head = false)
    {
        var width = 0;
        var index = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.Value is not (10 or 13))
                width += CharWidth(rune.Value, shapeOf(index), head);
            index += rune.Utf16SequenceLength;
        }
        return width;
    }

    /// <summary>
    /// Fixed ems for punctuation outside ASCII, consulted after the ASCII table and the middle-dot
    /// rule.
    /// </summary>
    private static readonly Dictionary<int, int> Symbols = new()
    {
        [0xA0] = 300, [0xB7] = 320, [0xD7] = 617,
        [0x2013] = 625, [0x2014] = 875, [0x2015] = 875,
        [0x2018] = 320, [0x2019] = 320, [0x201C] = 480, [0x201D] = 480,
        [0x2022] = 399, [0x2024] = 289, [0x2025] = 640, [0x2026] = 960,
        [0x2027] = 289, [0x203B] = 770,
    };

    // ASCII 32-126 em
    private static readonly int[] Ascii = [
        300, 320, 320, 610, 610, 830, 724, 320, 320, 320, 550, 550, 320, 550, 320, 550, 550, 550, 550, 550,
        550, 550, 550, 550, 550, 550, 320, 320, 550, 550, 550, 550, 830, 706, 605, 685, 719, 627, 617, 683,
        734, 305, 315, 660, 605, 839, 734, 732, 603, 705, 660, 627, 664, 731, 706, 910, 705, 705, 626, 320,
        550, 320, 550, 550, 320, 569, 597, 552, 597, 536, 356, 562, 635, 287, 288, 582, 287, 907, 635, 588,
        597, 579, 478, 496, 356, 635, 563, 720, 542, 543, 486, 320, 320, 320, 550];

    // JALVERA_FONT_TABLE=1이면 실측 없이 표만 쓴다.
    private static readonly bool TableOnly = Environment.GetEnvironmentVariable("JALVERA_FONT_TABLE") == "1";

    /// <summary>
    /// These switches are static and settable, so changing one affects every later width computed
    /// in the process.
    /// </summary>
    public static bool HancomBoldWider { get; set; } = true;
    public static bool HftOneDotFull { get; set; } = true;
    public static bool HumanMiddleDotFull { get; set; } = true;
    public static bool PuaHalf { get; set; } = true;
    public static bool PuaPlaneHalf { get; set; } = true;
    /// <summary>
    /// The only code point the PuaPlaneHalf rule covers.
    /// </summary>
    private static readonly HashSet<int> PuaPlaneHalfLetters = [0xF080F];
    public static bool HftLenticularFull { get; set; } = true;
    public static bool HftMyeongjoAsciiHalf { get; set; } = true;
    public static bool HftFullPunctuation { get; set; } = true;

    /// <summary>
    /// Used only for unmeasured flagged faces. Two faces cover all of 33–126, and two cover just
    /// digits and '.'. The first entry also serves as the shared source for HftDigitsShared.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, int>> HftAsciiEms = new(StringComparer.Ordinal)
    {
        ["한양신명조"] = new()
        {
            [33] = 500, [34] = 424, [35] = 452, [36] = 604, [37] = 919, [38] = 815, [39] = 388, [40] = 395, [41] = 376, [42] = 524,
            [43] = 568, [44] = 236, [45] = 572, [46] = 245, [47] = 393, [48] = 502, [49] = 502, [50] = 502, [51] = 502, [52] = 502,
            [53] = 502, [54] = 502, [55] = 502, [56] = 502, [57] = 502, [58] = 276, [59] = 292, [60] = 726, [61] = 572, [62] = 735,
            [63] = 513, [64] = 919, [65] = 794, [66] = 706, [67] = 690, [68] = 750, [69] = 676, [70] = 655, [71] = 744, [72] = 786,
            [73] = 338, [74] = 452, [75] = 794, [76] = 644, [77] = 959, [78] = 777, [79] = 750, [80] = 630, [81] = 756, [82] = 704,
            [83] = 649, [84] = 775, [85] = 773, [86] = 782, [87] = 1035, [88] = 754, [89] = 766, [90] = 600, [91] = 364, [92] = 395,
            [93] = 355, [94] = 431, [95] = 502, [96] = 384, [97] = 509, [98] = 555, [99] = 484, [100] = 543, [101] = 484, [102] = 355,
            [103] = 589, [104] = 560, [105] = 276, [106] = 315, [107] = 555, [108] = 274, [109] = 859, [110] = 563, [111] = 515, [112] = 536,
            [113] = 549, [114] = 404, [115] = 488, [116] = 355, [117] = 563, [118] = 581, [119] = 838, [120] = 591, [121] = 577, [122] = 474,
            [123] = 420, [124] = 280, [125] = 422, [126] = 502,
        },
        ["한양중고딕"] = new()
        {
            [33] = 489, [34] = 421, [35] = 537, [36] = 530, [37] = 856, [38] = 639, [39] = 231, [40] = 285, [41] = 285, [42] = 367,
            [43] = 516, [44] = 245, [45] = 503, [46] = 245, [47] = 258, [48] = 503, [49] = 503, [50] = 503, [51] = 503, [52] = 503,
            [53] = 503, [54] = 503, [55] = 503, [56] = 503, [57] = 503, [58] = 245, [59] = 238, [60] = 578, [61] = 523, [62] = 578,
            [63] = 523, [64] = 992, [65] = 632, [66] = 625, [67] = 693, [68] = 693, [69] = 639, [70] = 591, [71] = 748, [72] = 686,
            [73] = 245, [74] = 469, [75] = 632, [76] = 530, [77] = 802, [78] = 693, [79] = 748, [80] = 639, [81] = 748, [82] = 693,
            [83] = 632, [84] = 584, [85] = 693, [86] = 639, [87] = 911, [88] = 625, [89] = 625, [90] = 585, [91] = 258, [92] = 286,
            [93] = 251, [94] = 442, [95] = 503, [96] = 258, [97] = 530, [98] = 523, [99] = 483, [100] = 530, [101] = 530, [102] = 258,
            [103] = 523, [104] = 530, [105] = 197, [106] = 197, [107] = 476, [108] = 197, [109] = 802, [110] = 523, [111] = 530, [112] = 537,
            [113] = 530, [114] = 313, [115] = 476, [116] = 245, [117] = 530, [118] = 476, [119] = 693, [120] = 462, [121] = 462, [122] = 476,
            [123] = 306, [124] = 231, [125] = 299, [126] = 503,
        },
        ["HCI Poppy"] = new()
        {
            [48] = 500, [49] = 500, [50] = 500, [51] = 500, [52] = 500,
            [53] = 500, [54] = 500, [55] = 500, [56] = 500, [57] = 500, [46] = 250,
        },
        ["HCI Tulip"] = new()
        {
            [48] = 445, [49] = 445, [50] = 445, [51] = 445, [52] = 445,
            [53] = 445, [54] = 445, [55] = 445, [56] = 445, [57] = 445, [46] = 197,
        },
    };
    /// <summary>
    /// Per-face overrides consulted only when CharWidth is called with head set and the face has no
    /// measured em.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, int>> HftHeadEms = new(StringComparer.Ordinal)
    {
        ["신명 중고딕"] = new()
        {
            [46] = 398, [40] = 497, [41] = 526,
        },
        ["신명 태고딕"] = new()
        {
            [46] = 450, [49] = 733,
        },
        ["HCI Poppy"] = new()
        {
            [46] = 250,
        },
    };
    /// <summary>
    /// Fallback em for digits when HftHeadEms has no entry for that digit.
    /// </summary>
    private static readonly Dictionary<string, int> HftHeadDigitEm = new(StringComparer.Ordinal)
    {
        ["신명 중고딕"] = 678, ["신명 태고딕"] = 744, ["HCI Poppy"] = 500,
    };

    public static bool HftHeadDigits { get; set; } = true;
    public static bool HftAsciiTables { get; set; } = true;
    public static bool HftJunggothicAscii { get; set; } = true;
    public static bool SubstitutedSymbolTable { get; set; } = true;
    /// <summary>
    /// While false, Measured accepts every face.
    /// </summary>
    public static bool MissingFaceTables { get; set; } = false;
    public static bool HftDigitsShared { get; set; } = false;
    public static bool HftGreekHalf { get; set; } = true;

    public static bool HftBoldPerFace { get; set; } = true;
    public static bool HftBoldFullSymbol { get; set; } = true;
    /// <summary>
    /// Replaces the default 1050 bold factor for the faces listed here when HftBoldPerFace is set.
    /// </summary>
    private static readonly Dictionary<string, int> HftBoldHangul = new(StringComparer.Ordinal)
    {
        ["시스템"] = 930,
    };

    public static bool HftBoldAsciiAdds { get; set; } = false;
    public static bool HftBoldAsciiMyeongjo { get; set; } = true;
    public static bool HftBoldAsciiGothic { get; set; } = true;

    public static bool HftPoppyHead { get; set; } = true;
    /// <summary>
    /// Gates all face substitution in Drawn; when false, every slot is used as given.
    /// </summary>
    public static bool MissingFontSubst { get; set; } = true;
    public static bool FontSpaceLatin { get; set; } = true;
    public static bool SameNameHftSubst { get; set; } = true;
}
