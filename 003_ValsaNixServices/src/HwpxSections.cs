/*
 * Reads the section parts of an HWPX package in the order set by the spine in content.hpf, and
 * writes a copy of the package without one of those sections. Read opens the archive and gets the
 * ordered (id, part) pairs from SectionParts. For each part it summarises the content and computes
 * a byte hash and a position-bound fingerprint. RemoveToCopy calls Read to find the target
 * section. It then strips that section's id from the package document and streams every other
 * entry into a new archive. The source file is only ever opened for reading.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// HWPX 꾸러미의 구역(Contents/sectionN.xml)을 읽고, 구역 하나를 뺀 사본을 만든다(get_sections·delete_section).
/// 구역 차례는 content.hpf의 spine을 따른다. 원본 파일은 바꾸지 않는다.
/// </summary>
public static class HwpxSections
{
    /// <summary>구역 하나: 차례·manifest id·파트 경로·식별값·본문 요약·구역 정의(secPr) 원문.</summary>
    public sealed record Section(
        int SectionIndex,
        string Id,
        string Part,
        string Fingerprint,
        string ContentHash,
        int Paragraphs,
        int Tables,
        string FirstText,
        string? SettingsXml,
        IReadOnlyList<string> Unverified);

    /// <summary>
    /// Both SectionParts and RemoveToCopy look this entry up, and each throws InvalidDataException
    /// when it is absent.
    /// </summary>
    private const string PackagePart = "Contents/content.hpf";

    /// <summary>저장본에서 확인할 수 없는 것 — COM으로만 알 수 있다.</summary>
    private static readonly string[] NotFromPackage = ["COM 위치(list·paragraph)", "실제 쪽 범위", "머리말·꼬리말·바탕쪽 상속 연결"];

    public static List<Section> Read(string hwpx)
    {
        using var zip = ZipFile.OpenRead(hwpx);
        var result = new List<Section>();
        // Because SectionParts skips non-section spine entries, each index counts sections only,
        // in spine order.
        foreach (var (id, part) in SectionParts(zip))
        {
            // A spine section whose part is missing from the archive aborts the whole read; it is
            // not skipped.
            var entry = zip.GetEntry(part) ?? throw new InvalidDataException($"구역 파트가 없습니다: {part}");
            byte[] bytes;
            // The raw bytes are buffered once, so the text parse and the SHA-256 content hash work
            // on identical data.
            using (var stream = entry.Open())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }
            var xml = new UTF8Encoding(false).GetString(bytes);
            var root = XDocument.Parse(xml).Root ?? throw new InvalidDataException($"구역 XML이 비었습니다: {part}");
            // Only direct children of the root with local name p are counted, whatever their
            // prefix, so paragraphs nested in tables are left out.
            var paragraphs = root.Elements().Where(e => e.Name.LocalName == "p").ToList();
            var first = paragraphs.Select(Text).FirstOrDefault(t => t.Length > 0) ?? "";
            // Matching on the raw text keeps the first secPr verbatim, with its prefixes and
            // spacing intact; the non-greedy match stops at the first closing tag, and a
            // self-closing secPr gives null.
            var secPr = Regex.Match(xml, @"<(\w+:)?secPr\b.*?</(\w+:)?secPr>", RegexOptions.Singleline);
            var contentHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var index = result.Count;
            // Fingerprint hashes "index:id:contentHash" and keeps 16 hex characters, so identical
            // bytes at another spine position or id give another fingerprint; tables count every
            // tbl descendant; FirstText keeps 40 characters plus an ellipsis.
            result.Add(new Section(
                index, id, part,
                Hash($"{index}:{id}:{contentHash}")[..16],
                contentHash,
                paragraphs.Count,
                root.Descendants().Count(e => e.Name.LocalName == "tbl"),
                first.Length > 40 ? first[..40] + "…" : first,
                secPr.Success ? secPr.Value : null,
                NotFromPackage));
        }
        return result;
    }

    /// <summary>
    /// index 구역을 뺀 사본을 destination에 쓴다: spine·manifest에서 그 구역을 빼고 그 파트만 싣지 않는다.
    /// 남은 구역 XML과 공유 자원(그림·글꼴·header)은 바이트 그대로 옮긴다. 차례·fingerprint는 부르는 쪽이 맞춰 본다.
    /// </summary>
    public static void RemoveToCopy(string source, string destination, int index, string expectedFingerprint)
    {
        // An index outside the sections read throws from the list indexer before anything is
        // written.
        var target = Read(source)[index];

        using var zip = ZipFile.OpenRead(source);
        var package = zip.GetEntry(PackagePart) ?? throw new InvalidDataException("content.hpf가 없습니다.");
        XDocument opf;
        // Whitespace is preserved so the rewritten content.hpf differs only by the removed
        // elements.
        using (var stream = package.Open()) opf = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        // Every matching itemref and item is removed; ToList snapshots them so removal does not
        // disturb the enumeration.
        foreach (var e in opf.Descendants().Where(e => e.Name.LocalName == "itemref" && (string?)e.Attribute("idref") == target.Id).ToList())
            e.Remove();
        foreach (var e in opf.Descendants().Where(e => e.Name.LocalName == "item" && (string?)e.Attribute("id") == target.Id).ToList())
            e.Remove();

        // Create mode opens the destination as a new file, so an existing destination makes this
        // throw.
        using var output = ZipFile.Open(destination, ZipArchiveMode.Create);
        // Entries keep their original order, so a leading mimetype entry stays first.
        foreach (var entry in zip.Entries)
        {
            if (entry.FullName.Equals(target.Part, StringComparison.OrdinalIgnoreCase)) continue;
            // mimetype은 꾸러미 관례대로 압축하지 않는다.
            using var to = output.CreateEntry(entry.FullName, entry.FullName == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
            // Reference comparison works because package was taken from this same archive
            // instance.
            if (ReferenceEquals(entry, package))
            {
                // A null declaration concatenates as empty; the bytes are written as UTF-8 without
                // a BOM.
                var bytes = new UTF8Encoding(false).GetBytes(opf.Declaration + opf.ToString(SaveOptions.DisableFormatting));
                to.Write(bytes);
                continue;
            }
            using var from = entry.Open();
            from.CopyTo(to);
        }
    }

    /// <summary>spine 차례의 (manifest id, 파트 경로).</summary>
    private static List<(string Id, string Part)> SectionParts(ZipArchive zip)
    {
        var package = zip.GetEntry(PackagePart) ?? throw new InvalidDataException("content.hpf가 없습니다.");
        XDocument opf;
        using (var stream = package.Open()) opf = XDocument.Load(stream);
        // On duplicate ids the first item's href wins.
        var items = opf.Descendants().Where(e => e.Name.LocalName == "item")
            .Where(e => (string?)e.Attribute("id") is not null && (string?)e.Attribute("href") is not null)
            .GroupBy(e => (string)e.Attribute("id")!)
            .ToDictionary(g => g.Key, g => (string)g.First().Attribute("href")!);
        var parts = new List<(string, string)>();
        foreach (var itemref in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
        {
            var idref = (string?)itemref.Attribute("idref");
            // Itemrefs without idref, or naming an unknown id, are skipped.
            if (idref is null || !items.TryGetValue(idref, out var href)) continue;
            // href는 꾸러미 뿌리 기준(Contents/section0.xml)이다.
            var part = href.TrimStart('/');
            // Only hrefs ending in sectionN.xml in any folder count, e.g. "Contents/section0.xml"
            // yes, "Contents/header.xml" no.
            if (Regex.IsMatch(part, @"(^|/)section\d+\.xml$", RegexOptions.IgnoreCase)) parts.Add((idref, part));
        }
        return parts;
    }

    /// <summary>
    /// Joins every t descendant's text and trims the result, so an empty paragraph gives "".
    /// </summary>
    private static string Text(XElement paragraph)
        => string.Concat(paragraph.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)).Trim();

    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
