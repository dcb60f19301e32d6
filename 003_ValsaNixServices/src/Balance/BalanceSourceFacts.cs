using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services.Balance;

/// <summary>
/// 원본 HWPX에 기록된 값을 읽는다. 본문 그림의 원본 크기, 줄 바꿈 요소로 끝나는 줄, 표의 행
/// 높이, 설명에 기록된 그림 배치, 그리고 빈 문단 간격과 번호 문단을 가리는 문단 모양이다.
/// </summary>
public sealed record BalanceSourceFacts(
    IReadOnlyDictionary<string, IReadOnlyList<double>> PictureBaseHeightsMm,
    IReadOnlyDictionary<string, IReadOnlySet<int>> ForcedBreakLines)
{
    static readonly XNamespace Hp =
        "http://www.hancom.co.kr/hwpml/2011/paragraph";
    static readonly XNamespace Hh =
        "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>한 글자로 세는 요소의 이름이다.</summary>
    static readonly HashSet<string> OneCharacter = new()
    {
        "lineBreak", "fwSpace", "nbSpace",
    };

    /// <summary>글자 위치를 차지하지 않는 요소의 이름이다.</summary>
    static readonly HashSet<string> NoCharacter = new()
    {
        "markpenBegin", "markpenEnd", "insertBegin", "insertEnd",
        "deleteBegin", "deleteEnd",
    };

    /// <summary>아무 사실도 담지 않은 값이다.</summary>
    public static BalanceSourceFacts Empty { get; } = new(
        new Dictionary<string, IReadOnlyList<double>>(),
        new Dictionary<string, IReadOnlySet<int>>());

    /// <summary>
    /// 문단마다 그 문단의 본문 그림에 대해 설명에 기록된 배치 값이다.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<BalanceBase>> PictureBalanced { get; init; }
        = new Dictionary<string, IReadOnlyList<BalanceBase>>();

    /// <summary>문단마다 본문 그림의 원본 너비(mm)이다.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<double>> PictureBaseWidthsMm { get; init; }
        = new Dictionary<string, IReadOnlyList<double>>();

    /// <summary>빈 문단 간격을 줄이는 문단 모양을 쓰는, 글자·그림·표가 없는 문단이다.</summary>
    public IReadOnlySet<string> CollapsedGaps { get; init; } = new HashSet<string>();

    /// <summary>머리 번호를 그리는 문단 모양을 쓰는 문단이다.</summary>
    public IReadOnlySet<string> NumberedParagraphs { get; init; } = new HashSet<string>();

    /// <summary>
    /// 문서 순서대로 번호를 매긴 표의 처방이다.
    /// </summary>
    public IReadOnlyDictionary<int, BalanceTable> Tables { get; init; }
        = new Dictionary<int, BalanceTable>();

    /// <summary>
    /// HWPUNIT is 7200 per inch, so 7200 units give 25.4 mm and 14400 units give 50.8 mm; results
    /// are rounded to 0.1 mm.
    /// </summary>
    static double Mm(double hwpunit) => Math.Round(hwpunit * 25.4 / 7200, 1);

    /// <summary>한 표의 처방이다. 행 높이, 반복할 머리 행 수, 표 안 쪽 나눔 방식을 읽는다.</summary>
    public static BalanceTable TableOf(XElement tbl)
    {
        var rows = (int)Attr(tbl, "rowCnt");
        var cells = tbl.Elements(Hp + "tr").Elements(Hp + "tc").Select(tc =>
            (row: (int)Attr(tc.Element(Hp + "cellAddr"), "rowAddr"),
             span: Math.Max(1, (int)Attr(tc.Element(Hp + "cellSpan"), "rowSpan")),
             height: Attr(tc.Element(Hp + "cellSz"), "height"),
             header: (string?)tc.Attribute("header") == "1")).ToList();
        // When rowCnt is missing or not positive, the row count is the lowest end of any cell's
        // span, and 0 when there are no cells.
        if (rows <= 0)
            rows = cells.Count == 0 ? 0 : cells.Max(c => c.row + c.span);
        // 행마다 tr 요소가 하나씩 있으므로 행 수는 tr 요소 수를 넘지 않고, 칸의 행 주소는 표 안에 든다.
        rows = Math.Clamp(rows, 0, tbl.Elements(Hp + "tr").Count());
        cells = cells.Where(c => c.row >= 0 && c.row < rows).ToList();
        // 병합하지 않은 칸으로 행 높이를 먼저 정하고, 병합 칸은 아직 정해지지 않은 행에만
        // 남은 높이를 고르게 나눈다.
        var heights = new double?[rows];
        foreach (var c in cells.Where(c => c.span == 1 && c.row < rows))
            heights[c.row] = Math.Max(heights[c.row] ?? 0, c.height);
        // Merged cells are taken from the narrowest span upward, so a two-row merge fills its rows
        // before a wider merge that covers them splits what is left.
        foreach (var c in cells.Where(c => c.span > 1).OrderBy(c => c.span))
        {
            // The span is cut at the last row, so a merge that runs past the table's end only
            // counts rows inside it.
            var rs = Enumerable.Range(c.row, Math.Min(c.span, rows - c.row)).ToList();
            var unset = rs.Where(r => heights[r] == null).ToList();
            if (unset.Count == 0)
                continue;   // 모든 행이 이미 정해졌으므로 다시 나누지 않는다.
            // The merged height minus the rows already set is shared evenly among the unset rows.
            // A 30-unit merge over three rows, one already 10, gives 10 to each of the other two.
            // A negative remainder becomes 0.
            var rest = Math.Max(0, c.height - rs.Where(r => heights[r] != null)
                .Sum(r => heights[r]!.Value));
            foreach (var r in unset)
                heights[r] = rest / unset.Count;
        }
        // Header rows count only from the top and stop at the first row that is empty or has any
        // non-header cell; without repeatHeader="1" the count is 0.
        var repeat = (string?)tbl.Attribute("repeatHeader") == "1"
            ? Enumerable.Range(0, rows).TakeWhile(r => cells.Where(x => x.row == r).ToList() is { Count: > 0 } xs
                && xs.All(x => x.header)).Count() : 0;
        // A table laid out as a character is never split inside, whatever its pageBreak value.
        // Values other than NONE and TABLE fall back to "auto".
        var pageBreak = (string?)tbl.Element(Hp + "pos")?.Attribute("treatAsChar") == "1" ? "never" : (string?)tbl.Attribute("pageBreak") switch
        {
            "NONE" => "never",
            "TABLE" => "lines",
            _ => "auto",
        };
        // Rows that no cell sets get height 0.
        return new(heights.Select(h => Mm(h ?? 0)).ToList(), HeaderRows: repeat, Pagination: pageBreak);
    }

    public static string? Description(ZipArchive zip)
    {
        var entry = zip.GetEntry("Contents/content.hpf");
        if (entry == null)
            return null;
        using var s = entry.Open();
        var doc = XDocument.Load(XmlReader.Create(s, new()
        {
            // 이 문서는 외부 참조가 필요 없으므로 DTD와 외부 실체를 받지 않는다.
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
        }));
        return doc.Descendants().FirstOrDefault(
            e => e.Name.LocalName == "meta" && (string?)e.Attribute("name") == "description")?.Value;
    }

    /// <summary>
    /// 한 그림에 붙는 키이다. 그림 데이터 ID와 그 ID가 지금까지 나온 횟수로 만든다.
    /// </summary>
    public static string PictureKey(XElement pic, Dictionary<string, int> uses)
    {
        // Pictures without image data all share the "noimage" key base and are still counted in
        // order.
        var id = (string?)pic.Descendants().FirstOrDefault(e => e.Name.LocalName == "img")?.Attribute("binaryItemIDRef");
        var bid = id is { Length: > 0 } ? id : "noimage";
        var n = uses.GetValueOrDefault(bid);
        uses[bid] = n + 1;
        // The nth use of the same data ID gets suffix n, starting at 0, so the same image placed
        // twice gives "id#0" and "id#1".
        return $"{bid}#{n}";
    }

    /// <summary>
    /// 본문 문단 순번의 첫 본문 그림 키이다. 앞 문단의 그림도 문서 순서대로 세므로 Read가
    /// 붙이는 키와 같다.
    /// </summary>
    public static string? PictureKeyAt(ZipArchive zip, int paragraph)
    {
        var uses = new Dictionary<string, int>();
        var p = 0;
        // Sections are ordered by their number as an integer, so section10 comes after section2
        // and not in name order.
        foreach (var e in zip.Entries
            .Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.m.Success).OrderBy(e => int.Parse(e.m.Groups[1].Value)).Select(e => e.e))
        {
            XDocument doc;
            using (var s = e.Open())
                doc = XDocument.Load(XmlReader.Create(s, new()
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L << 20,
                }));
            foreach (var x in doc.Root!.Elements(Hp + "p"))
            {
                // This filter must stay the same as the one in Read, or the use counts drift and
                // the keys stop matching.
                var pics = x.Descendants(Hp + "pic")
                    .Where(pic => !pic.Ancestors(Hp + "tc").Any() && Attr(pic.Element(Hp + "orgSz"), "height") > 0)
                    .ToList();
                // Paragraph indices run on across sections here, while Read restarts them at 0 in
                // each section.
                if (p++ == paragraph)
                    return pics.Count == 0 ? null : PictureKey(pics[0], uses);
                foreach (var pic in pics)
                    PictureKey(pic, uses);   // 앞 문단의 그림도 문서 순서대로 센다.
            }
        }
        return null;
    }

    public static BalanceSourceFacts Read(ZipArchive zip)
    {
        var heights = new Dictionary<string, IReadOnlyList<double>>();
        var broken = new Dictionary<string, IReadOnlySet<int>>();
        var tables = new Dictionary<int, BalanceTable>();
        var widths = new Dictionary<string, IReadOnlyList<double>>();
        var moved = new Dictionary<string, IReadOnlyList<BalanceBase>>();
        var records = BalanceBase.ParseAll(Description(zip));
        // 그림이 나올 때마다 세어 PictureKeyAt과 같은 키를 붙인다.
        var uses = new Dictionary<string, int>();
        var table = 0;
        var collapsed = new HashSet<string>();
        var conventions = TinyFixedParaShapes(zip, out var headed);
        var numberedParas = new HashSet<string>();
        foreach (var (entry, n) in zip.Entries
            .Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.m.Success).OrderBy(e => int.Parse(e.m.Groups[1].Value))
            .Select(e => (e.e, int.Parse(e.m.Groups[1].Value))))
        {
            XDocument doc;
            using (var s = entry.Open())
                doc = XDocument.Load(XmlReader.Create(s, new()
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L << 20,
                }));
            var p = 0;
            foreach (var x in doc.Root!.Elements(Hp + "p"))
            {
                var ip = $"s{n}/body/{p++}";
                var pics = x.Descendants(Hp + "pic")
                    .Where(pic => !pic.Ancestors(Hp + "tc").Any() && Attr(pic.Element(Hp + "orgSz"), "height") > 0).ToList();
                if (pics.Count > 0)
                {
                    var orgs = pics.Select(pic => pic.Element(Hp + "orgSz")).ToList();
                    heights[ip] = orgs.Select(o => Math.Round(Attr(o, "height") * 25.4 / 7200, 1)).ToList();
                    widths[ip] = orgs.Select(o => Math.Round(Attr(o, "width") * 25.4 / 7200, 1)).ToList();
                    // Keys are only made while records exist. With no records, the use counts are
                    // never advanced and every entry is null.
                    var rs = pics.Select(pic => records.Count == 0 ? null : records.GetValueOrDefault(PictureKey(pic, uses))).ToList();
                    // A paragraph is recorded only if at least one of its pictures has a record.
                    // Entries stay in picture order, with null for pictures that have none.
                    if (rs.Any(r => r != null))
                        moved[ip] = rs!;
                }
                var forced = ForcedBreaks(x);
                if (forced != null && forced.Count > 0)
                    broken[ip] = forced;
                // A paragraph without paraPrIDRef is looked up as the empty ID.
                if (conventions.Contains((string?)x.Attribute("paraPrIDRef") ?? ""))
                    if (x.Descendants(Hp + "t").All(t => t.Value.Trim().Length == 0)
                        && !x.Descendants(Hp + "pic").Any() && !x.Descendants(Hp + "tbl").Any())
                        collapsed.Add(ip);   // 글자·그림·표가 없는 빈 문단만 센다.
                if (headed.Contains((string?)x.Attribute("paraPrIDRef") ?? ""))
                    numberedParas.Add(ip);
                // Nested tables are found by Descendants, so they take numbers in document order
                // after their enclosing table's number.
                foreach (var tbl in x.Descendants(Hp + "tbl"))
                    tables[table++] = TableOf(tbl);
            }
        }
        return new(heights, broken) { Tables = tables, PictureBaseWidthsMm = widths, PictureBalanced = moved,
            CollapsedGaps = collapsed, NumberedParagraphs = numberedParas };
    }

    /// <summary>
    /// 줄 바꿈 요소로 끝나는 줄의 번호이다. 각 줄의 시작 글자 위치를 줄 바꿈 요소 바로 뒤의
    /// 글자 위치와 맞춰 본다.
    /// </summary>
    public static IReadOnlySet<int> ForcedBreaks(XElement p)
    {
        // A lineseg without textpos reads as position 0.
        var starts = p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg")
            .Select(s => (int)Attr(s, "textpos")).ToList() ?? new();
        // A single line has no following line start to compare against, so no line can be marked.
        if (starts.Count < 2)
            return new HashSet<int>();
        var breakEnds = new HashSet<int>();
        var n = 0;
        foreach (var run in p.Elements(Hp + "run").Elements())
            if (run.Name != Hp + "t")
                n += !NoCharacter.Contains(run.Name.LocalName)
                    ? 8 * (run.Name == Hp + "ctrl" ? Math.Max(1, run.Elements().Count()) : 1) : 0;
            else
                foreach (var node in run.Nodes())
                    switch (node)
                    {
                        case XText t:
                            n += t.Value.Length;
                            break;
                        case XElement e:
                            if (e.Name.LocalName == "lineBreak")
                                breakEnds.Add(n + 1);
                            n += OneCharacter.Contains(e.Name.LocalName) ? 1
                                : NoCharacter.Contains(e.Name.LocalName) ? 0 : 8;
                            break;
                    }
        // Line i ends at a break when line i+1 starts right after one, so the last line is never
        // in the set.
        return Enumerable.Range(0, starts.Count - 1)
            .Where(i => breakEnds.Contains(starts[i + 1])).ToHashSet();
    }

    /// <summary>
    /// 빈 문단 간격을 줄이는 문단 모양의 ID를 돌려주고, 머리를 그리는 문단 모양의 ID를
    /// headed에 모은다.
    /// </summary>
    static HashSet<string> TinyFixedParaShapes(ZipArchive zip, out HashSet<string> headed)
    {
        var conventions = new HashSet<string>();
        headed = new HashSet<string>();
        var entry = zip.GetEntry("Contents/header.xml");
        if (entry == null)
            return conventions;
        XDocument h;
        using (var s = entry.Open())
            h = XDocument.Load(s);
        foreach (var p in h.Descendants(Hh + "paraPr"))
        {
            var id = (string?)p.Attribute("id");
            if (id == null)
                continue;
            // One shape may be both headed and a collapsed-gap shape; the two sets are filled
            // independently.
            if (HwpxParaShape.DrawsHead(p))
                headed.Add(id);
            if (HwpxParaShape.LineSpacing(p) is { } ls
                && HwpxParaShape.IsCollapsedGapShape(ls.Type, ls.Value, HwpxParaShape.HeadingType(p)))
                conventions.Add(id);
        }
        return conventions;
    }

    /// <summary>
    /// A missing element, missing attribute or unparsable value reads as 0, and parsing ignores the
    /// current culture.
    /// </summary>
    static double Attr(XElement? e, string name) =>
        double.TryParse((string?)e?.Attribute(name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
}
