/*
 * Reads an HWPX package, which is a zip archive, by walking its Contents/sectionN.xml entries in
 * numeric section order. Read turns each top-level paragraph into plain text and counts the tables
 * and pictures in its runs. Positions uses PositionMap to build, for each top-level paragraph and
 * each paragraph inside a table cell, an ascending array of character positions keyed by
 * FitLineKey. OffsetOf searches such an array. Read and Positions number body paragraphs with one
 * counter running across all sections, so the same paragraph gets the same index in both.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace ValsaNix.Services.Fit;
/// <summary>원시 HWPX에서 본문 문단을 원본 순서로 읽는다.</summary>
public static class HwpxBodyText
{
    /// <summary>
    /// Every element lookup in this class uses this namespace, so elements with the same local name
    /// in another namespace are not matched.
    /// </summary>
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    public static IReadOnlyList<HwpxBodyParagraph> Read(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // The section number is parsed as an integer, so section10 sorts after section2 rather
        // than in string order; entry names match regardless of case.
        var files = zip.Entries
                       .Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$", RegexOptions.IgnoreCase)))
                       .Where(x => x.m.Success).Select(x => (x.e, section: int.Parse(x.m.Groups[1].Value))).OrderBy(x => x.section).ToList();
        var paragraphs = new List<HwpxBodyParagraph>();
        foreach (var (entry, section) in files)
        {
            using var stream = entry.Open();
            // PreserveWhitespace keeps whitespace-only text nodes, so spaces inside t elements
            // reach the text.
            var doc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            var index = 0;
            // Only direct p children of the root are read; paragraphs nested in table cells do not
            // become entries here.
            foreach (var p in doc.Root?.Elements(Hp + "p") ?? Array.Empty<XElement>())
            {
                var text = new StringBuilder();
                int tables = 0, pics = 0;
                foreach (var run in p.Elements(Hp + "run"))
                    foreach (var t in run.Elements())
                        if (t.Name == Hp + "t")
                            AppendText(t, text);
                        else if (t.Name == Hp + "tbl")
                            tables++;
                        else if (t.Name == Hp + "pic")
                            pics++;
                // The first argument is the count over all sections so far, and index restarts at
                // 0 in each section.
                paragraphs.Add(new HwpxBodyParagraph(paragraphs.Count, section, index++, text.ToString(), tables, pics));
            }
        }
        return paragraphs;
    }
    /// <summary>
    /// 본문 문단과 표 칸 안 문단마다 글자 위치 표를 만든다.
    /// 표 안 문단은 (표 번호, 행, 칸, 그 칸 안 순서)로 찍는다.
    /// </summary>
    public static Dictionary<FitLineKey, int[]> Positions(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var sections = zip.Entries
                           .Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$", RegexOptions.IgnoreCase)))
                           .Where(x => x.m.Success)
                           .OrderBy(x => int.Parse(x.m.Groups[1].Value))
                           .Select(x => x.e).ToList();
        var map = new Dictionary<FitLineKey, int[]>();
        var bodyPara = 0;
        foreach (var entry in sections)
        {
            XDocument doc;
            using (var stream = entry.Open())
                doc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            foreach (var para in doc.Root?.Elements(Hp + "p") ?? Array.Empty<XElement>())
            {
                // The body key uses the same running number as Read's first argument, and it is
                // stored before the keys of that paragraph's cells.
                map[FitLineKey.Body(bodyPara)] = PositionMap(para);
                // Tables are numbered from 0 within each body paragraph, counting tbl elements
                // across all of its runs.
                var table = 0;
                foreach (var tbl in para.Elements(Hp + "run").Elements(Hp + "tbl"))
                {
                    // Visits every cell of every row in document order.
                    foreach (var tr in tbl.Elements(Hp + "tr").Elements(Hp + "tc"))
                    {
                        var cell = tr.Element(Hp + "cellAddr");
                        // A cell whose rowAddr or colAddr is missing or not an integer is skipped,
                        // so its paragraphs get no entry.
                        if (!int.TryParse((string?)cell?.Attribute("rowAddr"), out var row) ||
                            !int.TryParse((string?)cell?.Attribute("colAddr"), out var col))
                            continue;
                        // Paragraph order restarts at 0 in each cell.
                        var nth = 0;
                        foreach (var subPara in tr.Element(Hp + "subList")?.Elements(Hp + "p") ?? Array.Empty<XElement>())
                            map[new FitLineKey(bodyPara, table, row, col, nth++)] = PositionMap(subPara);
                    }
                    table++;
                }
                bodyPara++;
            }
        }
        return map;
    }
    /// <summary>
    /// 문단의 글자 위치들을 오름차순으로 돌려준다. 위치는 낱자(UTF-16 단위)로 센다. 마지막 항목은 문단 끝이다.
    /// </summary>
    public static int[] PositionMap(XElement p)
    {
        // Example: text "ab", then a tab, then "c" gives a=0, b=1, tab=2 (n jumps to 10), c=10,
        // and an end of 11, so the result is [0,1,2,10,11].
        var chars = new List<int>();
        var n = 0;   // 낱자 위치
        foreach (var run in p.Elements(Hp + "run"))
            foreach (var t in run.Elements())
            {
                if (t.Name == Hp + "t")
                {
                    foreach (var node in t.Nodes())
                        if (node is XText text)
                        {
                            var value = text.Value;
                            for (var i = 0; i < value.Length; i++)
                            {
                                // 서로게이트 쌍의 뒤 단위는 위치를 따로 받지 않는다.
                                if (!char.IsLowSurrogate(value[i]))
                                    chars.Add(n);
                                // A surrogate pair still advances n by two units; for a pair
                                // followed by "x" the result is [0,2,3].
                                n++;
                            }
                        }
                        else if (node is XElement e)
                        {
                            switch (e.Name.LocalName)
                            {
                                case "tab":
                                    chars.Add(n);
                                    n += 8;
                                    break;
                                case "lineBreak" or "fwSpace" or "nbSpace" or "hyphen":
                                    chars.Add(n);
                                    n++;
                                    break;
                                case "markpenBegin" or "markpenEnd" or "insertBegin" or "insertEnd" or "deleteBegin" or "deleteEnd":
                                    // 보이지 않는 표시는 위치를 움직이지 않는다.
                                    break;
                                default:
                                    // Other inline elements take 8 units but get no entry of their
                                    // own.
                                    n += 8;
                                    break;
                            }
                        }
                }
                else if (t.Name.LocalName is not ("markpenBegin" or "markpenEnd"))
                {
                    // Run children other than t, such as tbl or pic, advance by 8; a ctrl advances
                    // by 8 for each child element, and by at least 8.
                    n += 8 * (t.Name == Hp + "ctrl" ? Math.Max(1, t.Elements().Count()) : 1);
                }
            }
        // This end entry means the array is never empty; a paragraph with no text gives [0].
        chars.Add(n);   // 문단 끝
        return chars.ToArray();
    }
    /// <summary>글자 위치 map에서 position 이상인 첫 항목의 번호를 돌려준다.</summary>
    public static int OffsetOf(int[] map, int position)
    {
        var lo = 0;
        // When every entry is below position the result is the last index, and an empty map
        // returns 0. Example: with [0,1,2,10,11] and position 5, the search moves lo to 3 and hi
        // to 3, and returns 3.
        var hi = map.Length - 1;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (map[mid] < position) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
    /// <summary>본문 텍스트를 붙인다. 탭·줄바꿈·공백 표시는 빈칸으로, 하이픈은 '-'로, 그 밖의 요소는 빼고.</summary>
    private static void AppendText(XElement t, StringBuilder text)
    {
        // One character is added per tab here, while PositionMap counts a tab as 8 units, so
        // indexes into this text are not PositionMap positions.
        foreach (var node in t.Nodes())
            if (node is XText s)
                text.Append(s.Value);
            else if (node is XElement e)
                text.Append(e.Name.LocalName switch
                {
                    "tab" or "lineBreak" or "nbSpace" or "fwSpace" => " ",
                    "hyphen" => "-",
                    _ => "",
                });
    }
}
/// <summary>
/// 본문 문단 또는 표 칸 안 문단 하나를 가리키는 다섯 칸짜리 식별자다
/// (본문 문단, 표 번호, 행, 칸, 그 칸 안 문단 순서). 본문 문단은 표·행·칸을 -1로 둔다.
/// </summary>
public readonly record struct FitLineKey(int BodyPara, int Table, int Row, int Col, int Nth)
{
    /// <summary>
    /// Nth is 0 for a body key, so it compares equal to any other body key with the same BodyPara.
    /// </summary>
    public static FitLineKey Body(int bodyPara) => new(bodyPara, -1, -1, -1, 0);
    /// <summary>
    /// Only Table is checked; any negative table number counts as a body key.
    /// </summary>
    public bool IsCell => Table >= 0;
    public override string ToString() => IsCell
        ? $"body {BodyPara} 표 {Table} ({Row},{Col}) 문단 {Nth}"
        : $"body {BodyPara}";
}
