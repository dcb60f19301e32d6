using System.Runtime.InteropServices;
using System.Text;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 한컴한글 문서 연결과 조판 작업을 맡는 서비스.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>주어진 문단들의 문단 번호를 한컴한글이 실제로 표시하는 값으로 읽는다. 문단마다 커서를 두어
    /// 읽고, 끝나면 커서를 원래 자리로 되돌린다.</summary>
    public IReadOnlyDictionary<int, string> OutlineHeadLabels(
        HwpDocumentInfo doc, IReadOnlyCollection<int> paragraphs)
    {
        return TraceCom(
            $"OutlineHeadLabels(doc={doc.DocumentId}, {paragraphs.Count} paragraphs)",
            () =>
            {
                var hwp = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(hwp, doc.DocumentId, () =>
                {
                    object h = hwp.hwp.hwp;
                    ((dynamic)h).GetPos(out int sec, out int p0, out int pos);
                    try
                    {
                        // Distinct prevents ToDictionary from throwing when the same paragraph is
                        // requested twice.
                        return paragraphs.Distinct()
                            .ToDictionary(p => p, p => OutlineNumberLabel(h, p));
                    }
                    finally { LeaveCaret(h, null, (sec, p0, pos)); }
                });
            });
    }

    /// <summary>문단 번호 모양의 수준별 설정을 바꾸고, 바꾸기 전 값과 적용된 값을 돌려준다.</summary>
    public IReadOnlyList<OutlineNumberingSectionChange> SetOutlineNumbering(
        HwpDocumentInfo doc, IReadOnlyList<OutlineNumberingChange> changes)
    {
        // Every change is validated before any automation work starts, so one bad request leaves
        // the document unchanged.
        foreach (var c in changes) ValidateOutlineNumberingChange(c);
        return TraceCom($"SetOutlineNumbering(doc={doc.DocumentId}, levels={string.Join(",", changes.Select(c => c.Level))})",
            () => ChangeOutlineNumberingInDocument(doc, changes));
    }

    /// <summary>문단 번호 모양 한 벌을 수준별(현재 값 + 적용된 보기)로 돌려준다. NumFormatLevel{0..9}는 숫자형 번호의
    /// 목록 종류(NumberType), StrFormatLevel{0..9}는 표시 모양 무늬(Format), StartNumber{0..9}는 시작값이다.</summary>
    private static List<OutlineNumberingLevel> ReadOutlineShape(dynamic? shape)
    {
        var levels = new List<OutlineNumberingLevel>();
        for (int k = 0; k < OutlineNumberingLevels; k++)
        {
            int type = Convert.ToInt32(shape.Item($"NumFormatLevel{k}"));
            string format = (string)shape.Item($"StrFormatLevel{k}");
            // An index outside OutlineNumberTypes is kept as its number text, so an unknown type
            // still round-trips.
            string typeText = type >= 0 && type < OutlineNumberTypes.Length ? OutlineNumberTypes[type] : type.ToString();
            int start = Convert.ToInt32(shape.Item($"StartNumber{k}"));
            levels.Add(new OutlineNumberingLevel(k + 1, format, typeText, start));
        }
        // Samples are built only after all levels are read, because a format can refer to any
        // other level's start and type.
        return levels.Select(l => l with { Sample = OutlineNumberSample(l.Format, levels) }).ToList();
    }

    /// <summary>표시 모양의 "^N"을 N수준의 시작값(1 이상)을 그 수준의 번호 종류로 적은 값으로 바꿔 보기를 만든다.
    /// 없는 수준을 가리키는 "^N"은 그대로 둔다.</summary>
    public static string OutlineNumberSample(string format, IReadOnlyList<OutlineNumberingLevel> levels) =>
        System.Text.RegularExpressions.Regex.Replace(format, @"\^(10|[1-9])", m =>
        {
            int lv = int.Parse(m.Groups[1].Value);
            var t = levels.FirstOrDefault(l => l.Level == lv);
            // A start value of 0 is previewed as 1. A "^N" that points to a level not in the list
            // stays as written.
            return t == null ? m.Value : FormatOutlineNumber(Math.Max(t.Start, 1), t.NumberType);
        });

    /// <summary>수준 하나의 변경 요청을 검사한다 — 수준 범위, 바꿀 값의 유무, format 길이와 참조 수준,
    /// numberType 이름, start 범위.</summary>
    public static void ValidateOutlineNumberingChange(OutlineNumberingChange c)
    {
        if (c.Level is < 1 or > OutlineNumberingLevels)
            throw new ArgumentException($"level은 1~{OutlineNumberingLevels}입니다(받은 값 {c.Level}).");
        if (c.Format == null && c.NumberType == null && c.Start == null) throw new ArgumentException($"수준 {c.Level}: format·numberType·start 중 하나는 주세요.");
        if (c.Format != null)
        {
            if (c.Format.Length > 40)
                throw new ArgumentException($"수준 {c.Level}: format이 너무 깁니다(40자까지).");
            // "10" is listed before [1-9] so that "^10" is read as level 10, not as "^1" followed
            // by "0".
            var refs = System.Text.RegularExpressions.Regex.Matches(c.Format, @"\^(10|[1-9])")
                .Select(m => int.Parse(m.Groups[1].Value)).ToList();
            // A level may only refer to itself or shallower levels. For example, level 2 accepts
            // "^1.^2" but rejects "^3".
            if (refs.Any(r => r > c.Level))
                throw new ArgumentException($"수준 {c.Level}: format \"{c.Format}\"이 더 깊은 수준(^{refs.Max()})을 씁니다. ^1~^{c.Level}만 쓸 수 있습니다.");
        }
        if (c.NumberType != null && Array.IndexOf(OutlineNumberTypes, c.NumberType) < 0)
            throw new ArgumentException($"수준 {c.Level}: numberType \"{c.NumberType}\"을 모릅니다. {string.Join("·", OutlineNumberTypes)} 중 하나입니다.");
        // A start of 0 is allowed here, although the preview shows it as 1.
        var zStart = c.Start; if (zStart != null && (zStart < 0 || zStart > 10000)) throw new ArgumentException($"수준 {c.Level}: start는 0~10000입니다.");
    }

    /// <summary>번호 n을 번호 종류(type)의 글자로 적는다. 모르는 종류나 원문자 숫자의 범위(20)를 넘는 값은
    /// 아라비아 숫자로 적는다. 한글 자모·음절 계열은 14개 주기로 돈다.</summary>
    public static string FormatOutlineNumber(int n, string type)
    {
        string Roman(int v)
        {
            (int Value, string Text)[] table =
            {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
                (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
            };
            var sb = new StringBuilder();
            // Greedy subtraction from the largest value, e.g. 14 becomes "X" then "IV", giving
            // "XIV". If v is 0 the result is an empty string.
            foreach (var (value, text) in table)
                for (; v >= value; v -= value)
                    sb.Append(text);
            return sb.ToString();
        }

        // The hangul series wrap every 14 numbers, so n=15 gives the first letter again, e.g. "ㄱ".
        // This relies on n being at least 1; OutlineNumberSample guarantees that through Math.Max.
        int cycle = (n - 1) % 14;
        return type switch
        {
            "circledDigit" when n <= 20 => ((char)(0x2460 + n - 1)).ToString(),
            "romanCapital" => Roman(n),
            "romanSmall" => Roman(n).ToLowerInvariant(),
            "latinCapital" => ((char)('A' + (n - 1) % 26)).ToString(),
            "latinSmall" => ((char)('a' + (n - 1) % 26)).ToString(),
            "circledLatinCapital" => ((char)(0x24B6 + (n - 1) % 26)).ToString(),
            "circledLatinSmall" => ((char)(0x24D0 + (n - 1) % 26)).ToString(),
            "hangulJamo" => "ㄱㄴㄷㄹㅁㅂㅅㅇㅈㅊㅋㅌㅍㅎ"[cycle].ToString(),
            "hangulSyllable" or "hangulPhonetic" => "가나다라마바사아자차카타파하"[cycle].ToString(),
            "circledHangulJamo" => ((char)(0x3260 + cycle)).ToString(),
            "circledHangulSyllable" => ((char)(0x326E + cycle)).ToString(),
            _ => n.ToString(),
        };
    }

    public bool IsOwned(HwpDocumentInfo doc) => IsOwnedApp(doc.AppProcessId);

    private bool IsOwnedApp(int pid) =>
        _ownedApps.ContainsKey(pid) || OwnedHancoms.Contains(pid);
}
