using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// Reads the source file name JalveRa records in each picture's
/// `<hp:shapeComment>` from the section parts of a package, keyed by the
/// picture's position in document order.
public static class PictureSourceNames
{
    private static readonly XNamespace Hp =
        "http://www.hancom.co.kr/hwpml/2011/paragraph";

    /// Every non-table picture's source name keyed by its top-level paragraph
    /// ordinal and its ordinal within that paragraph, and every table-cell
    /// picture's `{tableOrd, row, col, ordinal}` address.
    public static (Dictionary<(int Section, int Ordinal), string> Picture,
        Dictionary<(int Table, int Row, int Col, int Ordinal), string> TableCell) Read(ZipArchive zip)
    {
        var picture = new Dictionary<(int, int), string>();
        var tableCell = new Dictionary<(int, int, int, int), string>();
        // Parts are ordered by the number in the name, numerically, so section10 follows section9
        // rather than section1.
        var ordByEntry = zip.Entries
            .Select(e => (Entry: e, Match: System.Text.RegularExpressions.Regex.Match(
                e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.Match.Success)
            .OrderBy(e => int.Parse(e.Match.Groups[1].Value))
            .Select(e => e.Entry)
            .ToList();

        // Both counters run across all parts, so ordinals stay unique document-wide and depend on
        // the part order above.
        int section = 0;
        int tableOrd = 0;
        foreach (var entry in ordByEntry)
        {
            XDocument doc;
            // DTDs are refused and nothing external is resolved. Input is capped at 64 Mi
            // characters, and a larger part throws.
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 67108864
            }))
                doc = XDocument.Load(reader);
            XElement root = doc.Root;

            // Namespace-qualified paths, so one "what is a picture / in-table?" rule
            // applies to every part.
            foreach (var paragraph in root.Elements(Hp + "p"))
            {
                // Pictures without a readable source name still advance the ordinal, so positions
                // match document order.
                int ord = 0;
                // Pictures inside any table cell are left to the table pass below.
                foreach (var pic in paragraph.Descendants(Hp + "pic")
                    .Where(pic => !pic.Ancestors(Hp + "tc").Any()))
                {
                    if (HwpComService.SourceNameFromComment((string?)pic.Element(Hp + "shapeComment"))
                        is { } source)
                        picture[(section, ord)] = source;
                    ord++;
                }
                // Advances for every top-level paragraph, even one with no pictures.
                section++;
            }
            // Descendants of a `<tbl>` + each `<tc>`'s OWN descendant `p` list.
            foreach (var table in root.Descendants(Hp + "tbl"))
            {
                int row = 0;
                foreach (var tc in table.Elements(Hp + "tr").Elements(Hp + "tc"))
                {
                    var own = tc.Element(Hp + "subList");
                    // Keeps only paragraphs whose nearest subList is this cell's own, so
                    // paragraphs of nested tables are excluded.
                    var paragraphs = tc.Descendants(Hp + "p")
                        .Where(q => ReferenceEquals(q.Ancestors(Hp + "subList").First(), own))
                        .ToList();
                    // The col key is this paragraph's index among the cell's own paragraphs.
                    for (int col = 0; col < paragraphs.Count; col++)
                    {
                        int ord = 0;
                        foreach (var pic in paragraphs[col].Descendants(Hp + "pic")
                            .Where(pic => ReferenceEquals(pic.Ancestors(Hp + "tc").First(), tc)))
                        {
                            if (HwpComService.SourceNameFromComment((string?)pic.Element(Hp + "shapeComment"))
                                is { } source)
                                tableCell[(tableOrd, row, col, ord)] = source;
                            ord++;
                        }
                    }
                    row++;
                }
                tableOrd++;
            }
        }
        return (picture, tableCell);
    }
}
