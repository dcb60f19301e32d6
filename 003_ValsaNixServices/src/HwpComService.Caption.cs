/*
 * Reads table and picture captions from the section XML inside an HWPX zip and splits each caption
 * paragraph into a numbering part and its text. It also converts line-type names and widths in
 * millimetres to Hancom COM codes and back. GetCaptions reads the captions of an open document
 * through ReadHwpxSnapshot, passing ReadCaptions as the reader. SetCaption checks the new title
 * and then hands the edit to ChangeCaptionOnDocument, with each COM entry point wrapped in
 * TraceCom.
 */
namespace ValsaNix.Services;

using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ValsaNix.Models;

/// <summary>
/// 캡션 읽기 (HWPX 본문 XML). 열린 문서 스냅샷을 복사해 열어 문단 트리의 caption 요소를 읽는다.
/// 순서는 tbl·pic 전체 문서 순.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>COM 코드 ↔ 종류/굵기 이름.</summary>
    private static int LineTypeCode(dynamic hwp, string name)
    {
        // The name is lowercased before lookup, and the same index is then used in
        // HancomLineTypes, so the two arrays must stay aligned.
        int index = Array.IndexOf(LineTypeNames, name.ToLowerInvariant());
        if (index < 0)
            throw new ArgumentException(
                $"선 종류 「{name}」을(를) 모릅니다: {string.Join("·", LineTypeNames)}");
        try
        {
            return (int)Convert.ToInt32(hwp.HwpLineType(HancomLineTypes[index]));
        }
        catch
        {
            // If the COM call throws, the array position itself is returned as the code.
            return index;
        }
    }

    private static string LineTypeName(dynamic hwp, int code)
    {
        // Asks COM for the code of each known type and returns the first name whose code matches;
        // failing calls are skipped.
        for (int i = 0; i < HancomLineTypes.Length; i++)
        {
            try
            {
                if (Convert.ToInt32(hwp.HwpLineType(HancomLineTypes[i])) == code)
                    return LineTypeNames[i];
            }
            catch
            {
            }
        }
        // Otherwise the code is treated as an array position; for example, 99 past the end gives
        // "type-99".
        return code >= 0 && code < LineTypeNames.Length ? LineTypeNames[code] : $"type-{code}";
    }

    private static int LineWidthCode(dynamic hwp, double mm)
    {
        // Picks the nearest listed width by absolute difference; MinBy keeps the lower index when
        // two entries are equally close.
        int index = Enumerable.Range(0, LineWidthsMm.Length)
            .MinBy(k => Math.Abs(LineWidthsMm[k] - mm));
        try
        {
            // Invariant formatting keeps '.' as the decimal mark before "mm" is appended.
            return (int)Convert.ToInt32(hwp.HwpLineWidth(
                LineWidthsMm[index].ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm"));
        }
        catch
        {
            return index;
        }
    }

    private static double LineWidthMm(dynamic hwp, int code)
    {
        for (int i = 0; i < LineWidthsMm.Length; i++)
        {
            try
            {
                if (Convert.ToInt32(hwp.HwpLineWidth(
                    LineWidthsMm[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm")) == code)
                    return LineWidthsMm[i];
            }
            catch
            {
            }
        }
        // Returns -1 when no code matches and the code is not a valid position.
        return code >= 0 && code < LineWidthsMm.Length ? LineWidthsMm[code] : -1;
    }

    /// <summary>HWPX 본문 파일(한컴 복사본)을 읽어 캡션 목록을 낸다.</summary>
    public static IReadOnlyList<CaptionInfo> ReadCaptions(string hwpxPath)
    {
        using var zip = ZipFile.OpenRead(hwpxPath);
        return ReadCaptions(zip);
    }

    /// <summary>
    /// Sections are sorted by their numeric suffix, so section2 comes before section10, unlike
    /// string order.
    /// </summary>
    internal static IReadOnlyList<CaptionInfo> ReadCaptions(ZipArchive zip)
    {
        // section0..N을 직접 연다.
        var sections = zip.Entries
            .Select(e => (e, match: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
            .Where(e => e.match.Success)
            .OrderBy(e => int.Parse(e.match.Groups[1].Value))
            .ToList();
        var captions = new List<CaptionInfo>();
        // The counters run across all sections, so an index is the document-wide position of that
        // kind of object.
        int tableIndex = 0, pictureIndex = 0;
        foreach (var (entry, _) in sections)
        {
            using var stream = entry.Open();
            // .hwpx는 신뢰할 수 없는 입력 — DTD 금지 + 문자 수 상한 (XXE·DoS 방어).
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64 * 1024 * 1024,
            };
            using var reader = XmlReader.Create(stream, settings);
            // Descendants walks in document order, so tables or pictures nested inside table cells
            // are counted where they appear.
            var objects = XDocument.Load(reader).Descendants()
                .Where(e => e.Name == CapHp + "tbl" || e.Name == CapHp + "pic");
            foreach (var obj in objects)
            {
                bool isTable = obj.Name == CapHp + "tbl";
                // The index is taken before the caption check, so objects without a caption still
                // use up a number.
                int index = isTable ? tableIndex++ : pictureIndex++;
                var para = obj.Element(CapHp + "caption")?.Descendants(CapHp + "p").FirstOrDefault();
                // Only the first paragraph of the caption is read; side defaults to "BOTTOM" when
                // the attribute is missing.
                if (para != null)
                    captions.Add(Caption(isTable ? "table" : "picture", index, para,
                        (string?)obj.Element(CapHp + "caption")!.Attribute("side") ?? "BOTTOM"));
            }
        }
        return captions;
    }

    /// <summary>캡션 문단에서 번호 필드와 본문을 갈라낸다.</summary>
    internal static CaptionInfo Caption(string kind, int index, XElement paragraph, string side)
    {
        string prefix = "", body = "";
        bool numbered = false;
        // Only t and autoNum elements whose nearest enclosing paragraph is this one count, so text
        // in nested paragraphs is ignored.
        foreach (var element in paragraph.Descendants())
        {
            if (element.Name == CapHp + "autoNum" && element.Ancestors(CapHp + "p").First() == paragraph)
            {
                numbered = true; // 번호 필드 — 본문이 아니다
                continue;
            }
            if (element.Name != CapHp + "t" || element.Ancestors(CapHp + "p").First() != paragraph)
                continue;
            // Text before the number field goes to the prefix and text after it goes to the body.
            if (numbered) body += element.Value;
            else prefix += element.Value;
        }
        if (numbered)
        {
            // 번호 필드 뒤의 구분 기호를 떼어 낸다.
            var sep = Regex.Match(body, @"^\s*[\])>.:]?\s*");
            // For prefix "표 " and body ". 제목", the separator ". " is matched, so the full text
            // becomes "표 #. 제목" and the title becomes "제목".
            return new CaptionInfo(kind, index, prefix + "#" + body, prefix, true, "#",
                body[sep.Length..], side);
        }
        // 수동 입력형: 숫자 토큰까지가 구분+번호.
        var match = TypedNumber.Match(prefix);
        // Without a number field, a TypedNumber match splits the prefix at the match length;
        // otherwise the whole prefix is the title with an empty number.
        return match.Success
            ? new CaptionInfo(kind, index, prefix, match.Value.Trim(), false, match.Value,
                prefix[match.Length..], side)
            : new CaptionInfo(kind, index, prefix, "", false, "", prefix, side);
    }

    /// <inheritdoc cref="CaptionManager.Get"/>
    public IReadOnlyList<CaptionInfo> GetCaptions(HwpDocumentInfo doc)
        => TraceCom($"GetCaptions(doc={doc.DocumentId})", () =>
            ReadHwpxSnapshot(FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException(
                    "열린 한컴한글 문서를 찾을 수 없습니다."),
                doc.DocumentId, "bckhwp_caption", ReadCaptions));

    /// <inheritdoc cref="CaptionManager.Set"/>
    public CaptionChange SetCaption(HwpDocumentInfo doc, string kind, int index,
        string title, bool keepNumber, string expectedText)
    {
        // A caption must stay on one line.
        if (title.Contains('\n') || title.Contains('\r'))
            throw new ArgumentException("캡션 글에는 줄바꿈을 넣지 마세요.");
        // Any surrogate character, such as an emoji, is rejected before COM is touched.
        if (title.Any(char.IsSurrogate))
            throw new ArgumentException("text has characters Hancom COM cannot insert");
        return TraceCom($"SetCaption(doc={doc.DocumentId}, {kind} {index})", () =>
            ChangeCaptionOnDocument(doc, kind, index, title, keepNumber, expectedText));
    }

}
