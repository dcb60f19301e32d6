using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>
/// 쪽 나눔의 원인을 레이아웃 모델에서 읽는다.
/// 모델의 <see cref="HwpxLayoutParagraph.PageBreakBefore"/>이 켜진 문단은 '쪽 먼저'(<c>page</c>)이고,
/// 문단 모양의 <c>breakSetting/@pageBreakBefore</c>가 켜진 문단은 '문단 모양'(<c>paraShape</c>)이다.
/// </summary>
public static class HwpxPageBreaks
{
    static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>HWPX 파일에서 읽는다. 파일을 열 수 없으면 문단 모양 없이 모델만으로 읽는다.</summary>
    public static IReadOnlyDictionary<string, string> Read(string hwpxPath, HwpxLayoutModel model)
    {
        // Only I/O and bad-archive errors fall back to the model; any other exception reaches the
        // caller.
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(hwpxPath);
            return Read(new HwpxParts.Zip(zip), model);
        }
        catch (Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException)
        {
            // With no shape set, only the model's own PageBreakBefore flag can produce a cause.
            return Of(model.Paragraphs, new HashSet<int>());
        }
    }

    /// <summary><c>Contents/header.xml</c>의 문단 모양 정의로 원인을 읽는다. 헤더를 읽지 못하면
    /// 문단 모양 없이 모델만으로 읽는다.</summary>
    public static IReadOnlyDictionary<string, string> Read(HwpxParts parts, HwpxLayoutModel model)
    {
        // Starts empty, so a missing or unreadable header still yields the model-only result
        // rather than failing.
        var breakingShapes = new HashSet<int>();
        try
        {
            using var header = parts.Open("Contents/header.xml");
            // Open returns null when the package has no such part.
            if (header is not null)
            {
                breakingShapes = ParaShapesBreakingBefore(System.Xml.Linq.XDocument.Load(header));
            }
        }
        catch (Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException or System.Xml.XmlException)
        {
        }

        return Of(model.Paragraphs, breakingShapes);
    }

    /// <summary>쪽 나눔을 낳는 문단 모양의 <c>id</c>. <c>breakSetting/@pageBreakBefore</c>가
    /// <c>1</c>이나 <c>true</c>인 <c>paraPr</c>이다.</summary>
    public static HashSet<int> ParaShapesBreakingBefore(XDocument header)
    {
        static bool Flagged(XElement n)
        {
            var v = (string?)n.Attribute("pageBreakBefore");
            return v is "1" or "true";
        }

        // A paraPr with no id becomes -1 and is dropped by the filter below, so it never matches a
        // paragraph's shape id.
        return header.Descendants(Hh + "paraPr")
            .Where(p => p.Descendants(Hh + "breakSetting").Any(Flagged))
            .Select(p => (int?)p.Attribute("id") ?? -1)
            .Where(id => id >= 0)
            .ToHashSet();
    }

    /// <summary>본문 문단만 본다: <see cref="HwpxLayoutParagraph.BodyIndex"/>가 없거나
    /// <see cref="HwpxLayoutParagraph.TableIndex"/>가 있는 문단(표 칸 안)은 뺀다.
    /// 원인이 있는 문단만 <c>s{구역}/body/{번호}</c> 키로 남긴다.</summary>
    public static IReadOnlyDictionary<string, string> Of(
        IEnumerable<HwpxLayoutParagraph> paragraphs,
        IReadOnlySet<int> breakingShapes)
    {
        var result = new Dictionary<string, string>();
        foreach (var paragraph in paragraphs)
        {
            if (paragraph.BodyIndex is null || paragraph.TableIndex is not null)
            {
                continue;
            }

            // The paragraph's own flag takes precedence: a paragraph with both causes is reported
            // as "page", never "paraShape".
            var cause = paragraph.PageBreakBefore ? "page"
                : breakingShapes.Contains(paragraph.ParaShapeId) ? "paraShape"
                : null;
            if (cause is not null)
            {
                // The key uses Index, not BodyIndex; e.g. Section 0, Index 3 gives "s0/body/3". If
                // two paragraphs share a key, the later one overwrites the earlier.
                result[$"s{paragraph.Section}/body/{paragraph.Index}"] = cause;
            }
        }

        return result;
    }
}
