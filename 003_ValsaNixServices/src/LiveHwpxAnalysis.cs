/*
 * Opens an HWPX zip package, parses its header and numbered section XML, and flattens top-level
 * and table-cell paragraphs into LiveParagraph records with their saved line breaks.
 * FindShortLines scans those records for short final lines and words split across two lines.
 * VerifyMutation reopens a second saved file and compares it with this one, throwing
 * InvalidDataException on the first unexpected difference. Styles are compared by content, not by
 * id, using canonical JSON of the header entries.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>Independent package/XML checks for verifying saved HWPX bytes.</summary>
public sealed class LiveHwpxAnalysis
{
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";
    private readonly XDocument _header;
    /// <summary>
    /// Section number and parsed XML, kept in ascending numeric order so table and paragraph
    /// counters run across sections in reading order.
    /// </summary>
    private readonly List<(int Index, XDocument Document)> _sections = [];

    public IReadOnlyList<LiveParagraph> Paragraphs { get; }

    /// <summary>
    /// Throws if Contents/header.xml is absent. Each section entry must match Contents/sectionN.xml
    /// exactly.
    /// </summary>
    public LiveHwpxAnalysis(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        _header = Load(archive.GetEntry("Contents/header.xml") ?? throw new InvalidDataException("Missing header"));
        // Sorted by the parsed number rather than the name, so section10 comes after section2.
        foreach (var entry in archive.Entries.Where(e => Regex.IsMatch(e.FullName, @"^Contents/section\d+\.xml$"))
                     .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"section(\d+)").Groups[1].Value)))
            _sections.Add((int.Parse(Regex.Match(entry.FullName, @"section(\d+)").Groups[1].Value), Load(entry)));

        var paragraphs = new List<LiveParagraph>();
        // Both counters span all sections: cellIndex numbers tables, and paragraphId numbers
        // top-level paragraphs.
        int cellIndex = 0, paragraphId = 0;
        foreach (var (index, document) in _sections)
        {
            var cells = new Dictionary<XElement, (int Table, int Cell, int Row)>();
            int row = 0;
            foreach (var table in document.Descendants(Hp + "tbl"))
            {
                int col = 0;
                // Col counts every cell of the table in row order, so it is the cell's position
                // within the whole table, not within its row.
                foreach (var cell in table.Elements(Hp + "tr").Elements(Hp + "tc")) cells[cell] = (cellIndex, col++, row);
                cellIndex++;
                row++;
            }
            var cellParagraphIndex = new Dictionary<XElement, int>();
            foreach (var paragraph in document.Descendants(Hp + "p"))
            {
                var cell = paragraph.Ancestors(Hp + "tc").FirstOrDefault();
                bool top = paragraph.Parent == document.Root;
                // Paragraphs that are neither direct children of the section root nor inside a
                // cell are skipped and get no id.
                if (cell is null && !top) continue;
                // Cell paragraphs are numbered from 0 within their nearest enclosing cell.
                // Top-level paragraphs take the running paragraphId.
                int pos = cell is null ? paragraphId : cellParagraphIndex.GetValueOrDefault(cell);
                if (cell is not null) cellParagraphIndex[cell] = pos + 1;
                var text = ParagraphText(paragraph);
                var starts = paragraph.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg")
                    .Select(l => int.Parse((string)l.Attribute("textpos")!)).ToArray() ?? [];
                // Saved line starts are dropped if any is outside the text or they are not in
                // non-decreasing order. This keeps the Substring calls below within bounds.
                if (starts.Any(s => s < 0 || s > text.Length) || !starts.SequenceEqual(starts.Order())) starts = [];
                // Each line runs from its start to the next start, or to the end of the text.
                // Example: text "abcdef" with starts [0,4] gives "abcd" and "ef".
                var lines = starts.Select((start, i) => text.Substring(start, (i + 1 < starts.Length ? starts[i + 1] : text.Length) - start)).ToArray();
                int? coord = cell is null ? null : (int?)cells[cell].Table, c = cell is null ? null : (int?)cells[cell].Cell, rowIndex = cell is null ? null : (int?)cells[cell].Row;
                // The last argument is the top-level paragraph id, or -1 for cell paragraphs. The
                // increment happens after pos has already been read.
                paragraphs.Add(new LiveParagraph(coord, c, pos, text, starts, lines, index, rowIndex, top ? paragraphId++ : -1));
            }
        }
        Paragraphs = paragraphs;
    }

    /// <summary>
    /// Returns one finding per flagged paragraph, each with a fresh GUID id. Only the first
    /// matching rule is applied.
    /// </summary>
    public static LiveLayoutFinding[] FindShortLines(IEnumerable<LiveParagraph> paragraphs, IReadOnlyList<AuthoredRange> ranges, bool authoredOnly)
    {
        var results = new List<LiveLayoutFinding>();
        foreach (var p in paragraphs)
        {
            // A paragraph counts as authored when any "cell-text" range targets its table and
            // cell.
            bool authored = ranges.Any(r => r.Kind == "cell-text" && r.TableIndex == p.TableIndex && r.CellIndex == p.CellIndex);
            // Skips paragraphs with fewer than two saved lines, and non-authored ones when
            // authoredOnly is set.
            if (authoredOnly && !authored || p.Lines.Length < 2) continue;
            var last = p.Lines[^1].Trim();
            var before = p.Lines[^2].Trim();
            int lastVisual = last.Count(c => !char.IsWhiteSpace(c));
            int beforeVisual = before.Count(c => !char.IsWhiteSpace(c));
            if (p.LineStarts[^1] > 0 && p.Text[p.LineStarts[^1] - 1] == '\n') continue; // explicit line break
            // Example: a last line of 2 non-space characters under a 20-character line is flagged
            // "high". A 5-character last line is flagged "suggestion". A previous line of 10 or
            // fewer does not trigger this rule.
            if (lastVisual > 0 && lastVisual <= 8 && beforeVisual > lastVisual * 2)
                results.Add(new LiveLayoutFinding(Guid.NewGuid().ToString("N"), "short-last-line", lastVisual <= 2 ? "high" : "suggestion", p.TableIndex, p.CellIndex, p.Paragraph, null, p.Text, $"저장된 줄 수 {p.Lines.Length}줄, 마지막 줄 ‘{last}’(공백 제외 {lastVisual}자). 강제 줄바꿈은 제외하며, 글자 수 기준의 검토 제안입니다.", authored, null));
            else if (p.Lines.Length == 2 && p.LineStarts[^1] > 0 && p.LineStarts[^1] < p.Text.Length && char.IsLetter(p.Text[p.LineStarts[^1] - 1]) && char.IsLetter(p.Text[p.LineStarts[^1]]) && last.Length <= 6 && p.Text.Contains('('))
                results.Add(new LiveLayoutFinding(Guid.NewGuid().ToString("N"), "split-short-label", "suggestion", p.TableIndex, p.CellIndex, p.Paragraph, null, p.Text, "짧은 괄호 포함 항목명이 단어 중간에서 나뉩니다. 문구나 셀 폭을 확인하세요.", authored, null));
        }
        return results.ToArray();
    }

    /// <summary>
    /// Call this on the analysis of the file before the change. Selected glyphs may take the new
    /// bold value when bold is non-null. Cell heights may change only in the (table, rowAddr) pairs
    /// listed in heightRows.
    /// </summary>
    public void VerifyMutation(string afterPath, IReadOnlyList<AuthoredRange> boldRanges, bool? bold, IReadOnlySet<(int Table, int Row)> heightRows)
    {
        var after = new LiveHwpxAnalysis(afterPath);
        var before = Glyphs(boldRanges); var actual = after.Glyphs(boldRanges);
        // Glyph lists line up one-to-one, so any insertion or deletion fails here before the
        // per-character checks.
        if (before.Count != actual.Count) throw new InvalidDataException("Verification failed: character count changed");
        for (int i = 0; i < before.Count; i++)
        {
            // The expected glyph keeps its old bold unless it is selected and a bold value was
            // requested. The Selected flag itself is not compared.
            var expected = before[i] with { Bold = before[i].Selected && bold is not null ? bold.Value : before[i].Bold };
            if (expected.Text != actual[i].Text || expected.Style != actual[i].Style || expected.Bold != actual[i].Bold)
                throw new InvalidDataException("Verification failed: unexpected text or character property change");
        }
        // Checks table, cell, paragraph number and text for every paragraph, in order.
        if (!Paragraphs.Select(p => (p.TableIndex, p.CellIndex, p.Paragraph, p.Text)).SequenceEqual(after.Paragraphs.Select(p => (p.TableIndex, p.CellIndex, p.Paragraph, p.Text))))
            throw new InvalidDataException("Verification failed: paragraph structure/text changed");

        var beforeTables = Tables(); var afterTables = after.Tables();
        if (beforeTables.Count != afterTables.Count) throw new InvalidDataException("Table count changed");
        for (int t = 0; t < beforeTables.Count; t++)
        {
            var beforeCells = beforeTables[t].Elements(Hp + "tr").Elements(Hp + "tc").ToArray();
            var afterCells = afterTables[t].Elements(Hp + "tr").Elements(Hp + "tc").ToArray();
            if (beforeCells.Length != afterCells.Length) throw new InvalidDataException("Cell count changed");
            for (int c = 0; c < beforeCells.Length; c++)
            {
                // Each of these elements is compared as canonical JSON. A missing element
                // serializes as "null", so adding or removing one is also detected.
                foreach (var name in new[] { "cellAddr", "cellSpan", "cellMargin" })
                    if (Canonical(beforeCells[c].Element(Hp + name)) != Canonical(afterCells[c].Element(Hp + name))) throw new InvalidDataException("Cell geometry/margins changed");
                var aSz = beforeCells[c].Element(Hp + "cellSz")!;
                var bSz = afterCells[c].Element(Hp + "cellSz")!;
                // The row comes from the cell's own rowAddr attribute, and is matched against
                // heightRows together with the table position t.
                int row = int.Parse((string)beforeCells[c].Element(Hp + "cellAddr")!.Attribute("rowAddr")!);
                if ((string)aSz.Attribute("width")! != (string)bSz.Attribute("width")! || (!heightRows.Contains((t, row)) && (string)aSz.Attribute("height")! != (string)bSz.Attribute("height")!))
                    throw new InvalidDataException("Unexpected cell size change");
            }
        }
        if (!ParagraphStyles().SequenceEqual(after.ParagraphStyles())) throw new InvalidDataException("Paragraph formatting changed");
    }

    /// <summary>
    /// Nested tables are included, because Descendants also reaches tables inside cells.
    /// </summary>
    private List<XElement> Tables() => _sections.SelectMany(s => s.Document.Descendants(Hp + "tbl")).ToList();

    private IEnumerable<string> ParagraphStyles()
    {
        // Ids are mapped to canonical content without the id, so renumbered but identical
        // paragraph formats compare equal.
        var styles = _header.Descendants(Hh + "paraPr").ToDictionary(p => (string)p.Attribute("id")!, p => Canonical(p));
        return _sections.SelectMany(s => s.Document.Descendants(Hp + "p")).Select(p => styles[(string)p.Attribute("paraPrIDRef")!]);
    }

    /// <summary>
    /// Produces one Glyph per character of every paragraph's text, using the same character rules
    /// as ParagraphText. This keeps offsets aligned with LiveParagraph.Text.
    /// </summary>
    private List<Glyph> Glyphs(IReadOnlyList<AuthoredRange> ranges)
    {
        var styles = _header.Descendants(Hh + "charPr").ToDictionary(p => (string)p.Attribute("id")!, p => (Bold: p.Element(Hh + "bold") is not null, StyleKey: CharacterStyleKey(p)));
        var glyphs = new List<Glyph>();
        int cellIndex = 0;
        foreach (var (_, doc) in _sections)
        {
            var cells = new Dictionary<XElement, (int, int)>();
            // Uses the same table and cell numbering as the constructor, so range coordinates from
            // LiveParagraph match here.
            foreach (var table in doc.Descendants(Hp + "tbl")) { int col=0; foreach (var cell in table.Elements(Hp+"tr").Elements(Hp+"tc")) cells[cell]=(cellIndex,col++); cellIndex++; }
            var cellParaIndex = new Dictionary<XElement,int>();
            foreach (var paragraph in doc.Descendants(Hp + "p"))
            {
                var cell = paragraph.Ancestors(Hp + "tc").FirstOrDefault();
                int pi = cell is null ? -1 : cellParaIndex.GetValueOrDefault(cell);
                if (cell is not null) cellParaIndex[cell] = pi + 1;
                var selected = cell is null ? new List<AuthoredRange>() : ranges.Where(r => (r.TableIndex, r.CellIndex) == cells[cell]).ToList();
                int offset = 0;
                // Only nodes whose nearest paragraph is this one are read, so text in a nested
                // paragraph is counted once, under its own paragraph.
                foreach (var node in paragraph.DescendantNodes().Where(n => n.Ancestors(Hp + "p").FirstOrDefault() == paragraph))
                {
                    string? text = node is XText t && t.Ancestors(Hp + "t").Any() ? t.Value : node is XElement e && e.Name == Hp + "lineBreak" ? "\n" : node is XElement et && et.Name == Hp + "tab" ? "\t" : null;
                    if (text is null) continue;
                    var run = node.Ancestors(Hp + "run").First();
                    var style = styles[(string)run.Attribute("charPrIDRef")!];
                    foreach (char c in text)
                    {
                        // A "cell-text" range selects the whole cell. Any other range selects
                        // offsets from Offset up to Offset+Length-1 in paragraph pi. Example:
                        // Offset 3 and Length 2 select offsets 3 and 4.
                        bool isSelected = selected.Any(range => range.Kind == "cell-text" || (pi == range.Paragraph && offset >= range.Offset && offset < range.Offset + range.Length));
                        glyphs.Add(new Glyph(c, style.Bold, style.StyleKey, isSelected));
                        offset++;
                    }
                }
            }
        }
        return glyphs;
    }

    /// <summary>
    /// Serializes the name, the attributes sorted by name, the direct text and the children in
    /// document order. Attribute order therefore does not matter, but child order does.
    /// </summary>
    private static string Canonical(XElement? element, bool omitBold = false)
    {
        object ToValue(XElement e, bool root) => new
        {
            Name = e.Name.ToString(),
            Attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration && (!root || a.Name != "id")).OrderBy(a => a.Name.ToString()).Select(a => new[] { a.Name.ToString(), a.Value }).ToArray(),
            Text = string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value)),
            Children = e.Elements().Where(c => !omitBold || c.Name != Hh + "bold").Select(c => ToValue(c, false)).ToArray()
        };
        return element is null ? "null" : JsonSerializer.Serialize(ToValue(element, true));
    }
    private static string ParagraphText(XElement p) => string.Concat(p.DescendantNodes().Where(n => n.Ancestors(Hp + "p").FirstOrDefault() == p).Select(n => n is XText t && t.Ancestors(Hp + "t").Any() ? t.Value : n is XElement e && e.Name == Hp + "lineBreak" ? "\n" : n is XElement et && et.Name == Hp + "tab" ? "\t" : ""));
    /// <summary>
    /// A document containing a DTD raises an error. Documents are capped at 32 * 1024 * 1024 =
    /// 33,554,432 characters.
    /// </summary>
    private static XDocument Load(ZipArchiveEntry entry) { using var stream = entry.Open(); using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 }); return XDocument.Load(reader); }

    /// <summary>
    /// Builds a bold-independent key for a character format, so a bold-only change still counts as
    /// the same style.
    /// </summary>
    private string CharacterStyleKey(XElement character)
    {
        // Works on a copy, so rewriting the font references leaves the loaded header unchanged.
        var clone = new XElement(character);
        var fontRef = clone.Element(Hh + "fontRef");
        if (fontRef is not null)
        {
            foreach (var reference in fontRef.Attributes())
            {
                // Each fontRef attribute name is a language. It is matched case-insensitively to a
                // fontface lang, and its value to a font id there. SingleOrDefault throws if that
                // id appears twice.
                var font = _header.Descendants(Hh + "fontface")
                    .FirstOrDefault(f => string.Equals((string?)f.Attribute("lang"), reference.Name.LocalName, StringComparison.OrdinalIgnoreCase))
                    ?.Elements(Hh + "font").SingleOrDefault(f => (string?)f.Attribute("id") == reference.Value);
                // The font id is replaced by the font's canonical content, so equal fonts under
                // different ids give the same key.
                if (font is not null) reference.Value = Canonical(font);
            }
        }
        return Canonical(clone, omitBold: true);
    }
    private sealed record Glyph(char Text, bool Bold, string Style, bool Selected);
}
