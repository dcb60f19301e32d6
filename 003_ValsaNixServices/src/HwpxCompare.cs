/*
 * Compares two HWPX packages by reading each package's Contents/sectionN.xml parts in numeric
 * order and flattening them into units, one per top-level paragraph and one per table cell, each
 * keyed by kind, text and picture sizes. Compare drops the common prefix and suffix of keys and
 * builds a longest-common-subsequence table over the rest. It then walks that table, collecting
 * runs of removed and added units. Each run is turned into "changed" pairs or single
 * "removed"/"added" entries. Per-version counts of paragraphs, tables, pictures and memo fields
 * come back alongside the list, which is capped at MaxChanges.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 두 판의 HWPX를 문단 단위로 맞춰 보고, '무엇이 달라졌는지'를 뽑는 기계적 비교
/// (AI·보안 식별 불필요). 표의 칸은 글자 없이 그림만 담겨 있어도 비교한다.
/// </summary>
public static class HwpxCompare
{
    /// <summary>목록에는 이만큼만 싣고, 나머지는 개수로만 알린다.</summary>
    public const int MaxChanges = 200;

    /// <summary>
    /// Longest text kept in Before/After; Trim cuts longer text here and appends an ellipsis.
    /// </summary>
    private const int Clip = 120;

    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";

    /// <summary>
    /// Key is the only thing matching compares; Paragraph is set only for paragraph units, Table
    /// and Cell only for cell units.
    /// </summary>
    private sealed record Unit(string Key, string Text, int Pictures, int? Paragraph, int? Table, int? Cell, string Sizes = "");

    public static (List<VersionChange> Changes, int Total, VersionSummary Old, VersionSummary New) Compare(ZipArchive oldZip, ZipArchive newZip)
    {
        var (a, oldS) = Units(oldZip);
        var (b, newS) = Units(newZip);

        int head = 0;
        while (head < a.Count && head < b.Count && a[head].Key == b[head].Key) head++;

        int tail = 0;
        // Bounded by Count - head so prefix and suffix never overlap: with a=[x,y] and b=[x,y,y],
        // head is 2, tail stays 0, and new2 is [y].
        while (tail < a.Count - head && tail < b.Count - head
            && a[a.Count - 1 - tail].Key == b[b.Count - 1 - tail].Key) tail++;

        var old2 = a.Skip(head).Take(a.Count - head - tail).ToList();
        var new2 = b.Skip(head).Take(b.Count - head - tail).ToList();
        // The long cast avoids int overflow; 5000 × 5000 passes, 5001 × 5000 throws.
        if ((long)old2.Count * new2.Count > 25_000_000)
            throw new InvalidOperationException(
                $"두 판의 다른 부분이 너무 큽니다(문단·칸 {old2.Count} × {new2.Count}). 같은 문서의 판끼리인지 확인하세요.");

        // dp[i,j] is the LCS length of old2[i..] and new2[j..]; the extra row and column stay zero
        // as the base case.
        var dp = new int[old2.Count + 1, new2.Count + 1];
        for (int i = old2.Count - 1; i >= 0; i--)
            for (int j = new2.Count - 1; j >= 0; j--)
                dp[i, j] = old2[i].Key == new2[j].Key ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var removed = new List<Unit>();
        var added = new List<Unit>();
        var changes = new List<VersionChange>();
        // Pairs the i-th removed unit with the i-th added one as "changed" only when both are
        // paragraphs or both are cells; leftovers are emitted singly. It runs at each match and at
        // the end, so pairs never span a matched unit.
        void Flush()
        {
            var n = Math.Min(removed.Count, added.Count);
            for (var i = 0; i < n; i++)
                if ((removed[i].Table == null) == (added[i].Table == null)) changes.Add(Changed(removed[i], added[i]));
                else { changes.Add(Removed(removed[i])); changes.Add(Added(added[i])); }
            changes.AddRange(removed.Skip(n).Select(Removed));
            changes.AddRange(added.Skip(n).Select(Added));
            removed.Clear();
            added.Clear();
        }

        int oi = 0, ni = 0;
        while (oi < old2.Count || ni < new2.Count)
        {
            // Equal keys are consumed together; otherwise the new unit is taken as added when
            // skipping it keeps the LCS at least as long, else the old unit is removed.
            if (oi < old2.Count && ni < new2.Count && old2[oi].Key == new2[ni].Key)
            {
                Flush();
                oi++;
                ni++;
            }
            else if (ni < new2.Count && (oi == old2.Count || dp[oi, ni + 1] >= dp[oi + 1, ni]))
                added.Add(new2[ni++]);
            else
                removed.Add(old2[oi++]);
        }
        Flush();

        // Total counts every change, including those beyond the cap.
        return (changes.Take(MaxChanges).ToList(), changes.Count, oldS, newS);
    }

    private static VersionChange Changed(Unit o, Unit n)
    {
        var change = new VersionChange("changed", Where(n)) { Paragraph = o.Paragraph, NewParagraph = n.Paragraph, TableIndex = o.Table, CellIndex = o.Cell, NewTableIndex = n.Table, NewCellIndex = n.Cell };
        // Equal text leaves Before/After null, so the entry shows only picture differences.
        change = change with { Before = o.Text == n.Text ? null : Trim(o.Text) };
        change = change with { After = o.Text == n.Text ? null : Trim(n.Text) };
        change = change with { PicturesBefore = o.Pictures == n.Pictures ? null : o.Pictures };
        change = change with { PicturesAfter = o.Pictures == n.Pictures ? null : n.Pictures };
        // Sizes are reported only when they differ and that side has any pictures.
        change = change with { PictureSizesBefore = o.Sizes != n.Sizes && o.Sizes.Length > 0 ? o.Sizes : null };
        change = change with { PictureSizesAfter = o.Sizes != n.Sizes && n.Sizes.Length > 0 ? n.Sizes : null };
        return change;
    }

    private static VersionChange Removed(Unit o)
    {
        var change = new VersionChange("removed", Where(o)) { Paragraph = o.Paragraph, TableIndex = o.Table, CellIndex = o.Cell, Before = Trim(o.Text) };
        change = change with { PicturesBefore = o.Pictures > 0 ? o.Pictures : null };
        return change;
    }

    private static VersionChange Added(Unit n)
    {
        var change = new VersionChange("added", Where(n)) { NewParagraph = n.Paragraph, NewTableIndex = n.Table, NewCellIndex = n.Cell, After = Trim(n.Text) };
        change = change with { PicturesAfter = n.Pictures > 0 ? n.Pictures : null };
        change = change with { PictureSizesAfter = n.Sizes.Length > 0 ? n.Sizes : null };
        return change;
    }

    /// <summary>
    /// For example "표 3 칸 0" for a cell, "문단 5" for a paragraph.
    /// </summary>
    private static string Where(Unit u) => u.Table is { } table ? $"표 {table} 칸 {u.Cell}" : $"문단 {u.Paragraph}";

    /// <summary>본문 구역을 순서대로 읽어, 최상위 문단과 표의 칸을 하나씩 비교 단위로 만든다.</summary>
    private static (List<Unit> Units, VersionSummary Summary) Units(ZipArchive zip)
    {
        var units = new List<Unit>();
        // Counters persist across sections, so paragraph and table indices run through the whole
        // document.
        int paragraph = 0, tableIndex = 0, pictures = 0, memos = 0;
        // Sorted by the parsed number, so section10 comes after section2.
        var sections = zip.Entries
            .Select(e => (Entry: e, Match: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.Match.Success)
            .OrderBy(e => int.Parse(e.Match.Groups[1].Value))
            .Select(e => e.Entry);
        foreach (var entry in sections)
        {
            var root = Load(entry).Root!;
            // These totals include pictures and memo fields inside table cells.
            pictures += root.Descendants(Hp + "pic").Count();
            memos += root.Descendants(Hp + "fieldBegin").Count(f => (string?)f.Attribute("type") == "MEMO");
            // Tables anywhere in the section, nested ones included, get document-wide indices in
            // document order.
            var tables = root.Descendants(Hp + "tbl").Select((t, i) => (t, i)).ToDictionary(p => p.t, p => tableIndex + p.i);
            foreach (var p in root.Elements(Hp + "p"))
            {
                var text = Text(p);
                // Pictures inside a table cell belong to the cell unit, not to the paragraph.
                var pics = p.Descendants(Hp + "pic").Where(pic => !pic.Ancestors(Hp + "tc").Any()).ToList();
                var sizes = Sizes(pics);
                // The "p"/"c" prefix keeps a paragraph from ever matching a cell with the same
                // text and sizes.
                units.Add(new Unit("p\u0001" + text + "\u0001" + sizes, text, pics.Count, paragraph++, null, null, sizes));
                foreach (var tbl in p.Descendants(Hp + "tbl"))
                {
                    int cell = 0;
                    foreach (var tc in tbl.Elements(Hp + "tr").Elements(Hp + "tc"))
                    {
                        var own = tc.Element(Hp + "subList");
                        // Only paragraphs whose nearest subList is this cell's own are included,
                        // so text of nested tables is left to their own cell units.
                        var cellText = string.Join("\n", tc.Descendants(Hp + "p")
                            .Where(q => q.Ancestors(Hp + "subList").First() == own)
                            .Select(Text));
                        var cellPics = tc.Descendants(Hp + "pic").Where(pic => pic.Ancestors(Hp + "tc").First() == tc).ToList();
                        var cellSizes = Sizes(cellPics);
                        units.Add(new Unit("c\u0001" + cellText + "\u0001" + cellSizes, cellText, cellPics.Count, null, tables[tbl], cell++, cellSizes));
                    }
                }
            }
            tableIndex += tables.Count;
        }
        return (units, new VersionSummary(paragraph, tableIndex, pictures, memos));
    }

    /// <summary>그림마다 가로×세로(mm)와, 주석에 적힌 원본 이름을 붙인다.</summary>
    private static string Sizes(List<XElement> pictures) =>
        string.Join(", ", pictures.Select(pic =>
        {
            var sz = pic.Element(Hp + "sz");
            // The sz attributes are divided by 7200 per inch and converted to whole millimetres:
            // 14400 gives 50.8, rounded to 51. A missing attribute counts as 0.
            double Mm(string name) => Math.Round(((double?)sz?.Attribute(name) ?? 0) * 25.4 / 7200);
            var source = HwpComService.SourceNameFromComment((string?)pic.Element(Hp + "shapeComment"));
            return $"{Mm("width")}×{Mm("height")} mm" + (source == null ? "" : " (" + source + ")");
        }));

    /// <summary>
    /// Only t elements whose nearest paragraph is p count, so text of paragraphs nested inside p is
    /// excluded.
    /// </summary>
    private static string Text(XElement p) =>
        string.Concat(p.Descendants(Hp + "t")
            .Where(t => t.Ancestors(Hp + "p").First() == p)
            .Select(t => t.Value));

    private static string Trim(string text)
    {
        text = text.Trim();
        return text.Length <= Clip ? text : text.Substring(0, Clip) + "…";
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Loading fails when the part contains a DTD or exceeds 64M characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 64L * 1024 * 1024,
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }
}
