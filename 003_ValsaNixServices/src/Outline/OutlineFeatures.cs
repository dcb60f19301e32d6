/*
 * Reads an hwpx zip archive and turns each section paragraph into an OutlineFeature record, with
 * an OutlinePlace entry under the same id. It first builds lookup tables from Contents/header.xml:
 * style names, paragraph heading type, level and alignment, run character size, bold and font, and
 * Hangul font faces. It then walks the section files in numeric order and resolves each
 * paragraph's references against those tables. Tables and pictures become records of their own. A
 * blank paragraph that carries a one-line text box or form table takes that caption as its text,
 * and the caption is checked with FormHeading and OutlineJudge.MarkerOf.
 */
namespace ValsaNix.Services.Outline;

using System.Text.RegularExpressions;
using System.Xml.Linq;
using ValsaNix.Services;

/// <summary>hwpx를 읽어 문단마다 형태 특성을 모은다(어떤 서식이 머리·본문인지는 판단 안 함).</summary>
public static class OutlineFeatures
{
    private static readonly XNamespace Hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    private static readonly XNamespace Hh = "http://www.hancom.co.kr/hwpml/2011/head";

    /// <summary>
    /// Returns features in document order, and places keyed by feature id. If header.xml is
    /// missing, every lookup falls back to its default.
    /// </summary>
    public static (List<OutlineFeature> Features, Dictionary<string, OutlinePlace> Places) Read(System.IO.Compression.ZipArchive zip)
    {
        // 스타일/문단서식/글자서식
        var style = new Dictionary<string, string>();
        var pfInfo = new Dictionary<string, (string HeadType, int HeadLevel, string? Align)>();
        var cs = new Dictionary<string, (double? Size, bool Bold, string? Face)>();
        var fonts = new Dictionary<string, string>();
        if (zip.GetEntry("Contents/header.xml") is { } h)
        {
            var doc = Load(h);
            foreach (var st in doc.Descendants(Hh + "style"))
                style[(string?)st.Attribute("id") ?? ""] = (string?)st.Attribute("name") ?? "";
            foreach (var pf in doc.Descendants(Hh + "paraPr"))
            {
                var heading = pf.Descendants(Hh + "heading").FirstOrDefault();
                // An alignment of "both" or "justify" becomes "justify", and left, center or right
                // are kept as they are. Any other value, or no align element, gives null.
                var align = ((string?)pf.Descendants(Hh + "align").FirstOrDefault()?.Attribute("horizontal"))?.ToLowerInvariant();
                // TryAdd keeps the first paraPr for a repeated id; the style loop above lets a
                // later one win.
                pfInfo.TryAdd((string?)pf.Attribute("id") ?? "",
                    ((string?)heading?.Attribute("type") ?? "NONE",
                     (int?)heading?.Attribute("level") ?? 0,
                     align is "both" or "justify" ? "justify" : align is "left" or "center" or "right" ? align : null));
            }
            foreach (var cp in doc.Descendants(Hh + "charPr"))
                cs.TryAdd((string?)cp.Attribute("id") ?? "",
                    ((int?)cp.Attribute("height") is { } hh ? hh / 100.0 : (double?)null, cp.Element(Hh + "bold") != null,
                     (string?)cp.Element(Hh + "fontRef")?.Attribute("hangul")));
            // Only the HANGUL fontface is read, because each charPr's font is taken from its
            // hangul fontRef id.
            if (doc.Descendants(Hh + "fontface").FirstOrDefault(f => (string?)f.Attribute("lang") == "HANGUL") is { } ff)
                foreach (var f in ff.Elements(Hh + "font"))
                    fonts[(string?)f.Attribute("id") ?? ""] = (string?)f.Attribute("face") ?? "";
        }

        var features = new List<OutlineFeature>();
        var places = new Dictionary<string, OutlinePlace>();
        var num = 0;
        // Sections are ordered by the parsed number, so section10 comes after section2 rather than
        // after section1.
        foreach (var (entry, sec) in zip.Entries
                     .Select(e => (e, m: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$")))
                     .Where(e => e.m.Success)
                     .Select(e => (e.e, k: int.Parse(e.m.Groups[1].Value)))
                     .OrderBy(e => e.k))
        {
            var paragraphs = Load(entry).Root!.Elements(Hp + "p").ToList();
            for (var pi = 0; pi < paragraphs.Count; pi++)
            {
                var p = paragraphs[pi];
                // An id looks like s1p4: section number, then the paragraph index within that
                // section.
                var id = $"s{sec}p{pi}";
                var text = string.Concat(p.Elements(Hp + "run").Elements(Hp + "t").Select(HwpComService.RunText));
                var frames = p.Elements(Hp + "run").Elements().Where(e => e.Name == Hp + "tbl" || e.Name == Hp + "pic").ToList();
                string? headIn = null;
                // A paragraph with only whitespace can take a text box or form table caption as
                // its text. headIn then holds "textBox" or "table".
                if (text.Trim().Length == 0 && FormHeading(p) is { } fh) (text, headIn) = fh;   // 글상자·서식표 제목
                var pf = pfInfo.GetValueOrDefault((string?)p.Attribute("paraPrIDRef") ?? "", ("NONE", 0, null));
                // Character format comes from the first run with visible text, or from the first
                // run if none has any.
                var styled = p.Elements(Hp + "run").FirstOrDefault(r => r.Elements(Hp + "t").Any(t => HwpComService.RunText(t).Trim().Length > 0))
                              ?? p.Elements(Hp + "run").FirstOrDefault();
                // An id missing from the table gives null size, not bold and null face.
                var c = cs.GetValueOrDefault((string?)styled?.Attribute("charPrIDRef") ?? "", (null, false, null));
                var t0 = text.Trim();

                // 문단이든 빈 줄이든 한 줄 레코드. 글상자·표·그림은 붙어 있는 문단에 달린다.
                if (t0.Length > 0 || frames.Count == 0)
                {
                    features.Add(new OutlineFeature
                    {
                        Id = id, Kind = t0.Length > 0 ? "paragraph" : "blank", Text = text, TextLength = t0.Length,
                        LeadingSpaces = text.Length - text.TrimStart().Length, StyleName = style.GetValueOrDefault((string?)p.Attribute("styleIDRef") ?? ""),
                        HeadType = pf.HeadType, HeadLevel = pf.HeadLevel,
                        SizePt = c.Size, Bold = c.Bold, Face = c.Face is { } face0 ? fonts.GetValueOrDefault(face0) : null, Align = pf.Align,
                        TocLine = headIn is null && TocLine(p, t0),
                        EndsAsSentence = Regex.IsMatch(t0, @"(다|요|음|함|임|것|\.)$"),
                        Fingerprint = Services.Balance.BalanceFingerprint.Of(text)
                    });
                    // The first value is a running paragraph index over all sections. If section 0
                    // has 5 paragraphs, section 1 paragraph 2 gets 7.
                    places[id] = new OutlinePlace(num + pi, sec, pi, headIn);
                }
                // When a frame already became this paragraph's heading, its tables and pictures
                // are not listed again.
                if (headIn is null)
                {
                    var k2 = 0;
                    foreach (var f in frames)
                    {
                        // One counter covers both kinds, so a table then a picture get s0p3t0 and
                        // s0p3g1.
                        var fid = $"{id}{(f.Name == Hp + "tbl" ? "t" : "g")}{k2++}";
                        features.Add(new OutlineFeature { Id = fid, Kind = f.Name == Hp + "tbl" ? "table" : "picture" });
                        places[fid] = new OutlinePlace(num + pi, sec, pi, null);
                    }
                }
            }
            num += paragraphs.Count;
        }
        return (features, places);
    }

    /// <summary>차례의 마름(leader)과 쪽번호로 가르는 차례 줄 판정.</summary>
    private static bool TocLine(XElement p, string text)
    {
        // The text must end in a digit or roman-numeral letter, taken as a page number.
        if (!Regex.IsMatch(text, @"[0-9ivxlcdmIVXLCDM]+\s*$")) return false;
        // A tab counts only if this paragraph is its nearest ancestor p. Its leader must be set
        // and not "0" or NONE.
        if (p.Descendants(Hp + "tab").Any(t => ReferenceEquals(t.Ancestors(Hp + "p").First(), p)
                                             && ((string?)t.Attribute("leader") is { } ld && ld != "0" && !ld.Equals("NONE", StringComparison.OrdinalIgnoreCase)))) return true;
        // Without a leader tab, a tab, two or more spaces, three or more dots, an ellipsis or
        // three or more middle dots must come before the page number.
        return Regex.IsMatch(text, @"(\t|\s{2,}|\.{3,}|…+|·{3,})\s*[0-9ivxlcdmIVXLCDM]+\s*$") && text.Length > 2;
    }

    /// <summary>본문을 여는 문단에 붙은 글상자·서식표의 제목(직접 글상자 문단의 글자와, 한 줄짜리 서식표).</summary>
    internal static (string Text, string Kind)? FormHeading(XElement p)
    {
        // Only text boxes outside any table and not nested in another text box count. Each box's
        // text is trimmed, and empty ones are dropped.
        var boxes = p.Descendants(Hp + "drawText").Where(d => !d.Ancestors(Hp + "tbl").Any() && d.Ancestors(Hp + "drawText").FirstOrDefault() == null)
                     .Select(d => string.Concat(d.Descendants(Hp + "t").Select(t => t.Value)).Trim()).Where(t => t.Length > 0).ToList();
        if (boxes.Count > 0)
        {
            var cap = string.Join(" ", boxes);
            // If any text box has text, tables are not checked, even when this caption fails the
            // 100-character or marker test.
            return cap.Length <= 100 && OutlineJudge.MarkerOf(cap, true, out _) is not null ? (cap, "textBox") : null;
        }
        var tables = p.Descendants(Hp + "tbl").Where(t => !t.Ancestors(Hp + "tbl").Any()).ToList();
        // Only exactly one outermost table that declares one row is a candidate.
        if (tables.Count == 1 && (int?)tables[0].Attribute("rowCnt") == 1)
        {
            // Each cell's own text, leaving out text in nested cells, joined with spaces.
            var cell = tables[0].Descendants(Hp + "tc").Select(c => OwnText(c, Hp + "tc")).Where(t => t.Length > 0).ToList();
            var cap = string.Join(" ", cell);
            return cell.Count > 0 && cap.Length <= 100 && OutlineJudge.MarkerOf(cap, true, out _) is not null ? (cap, "table") : null;
        }
        return null;
    }

    /// <summary>
    /// Keeps only t elements whose nearest container ancestor is e itself, then trims the result.
    /// </summary>
    internal static string OwnText(XElement e, XName container) =>
        string.Concat(e.Descendants(Hp + "t").Where(t => t.Ancestors(container).First() == e).Select(t => t.Value)).Trim();

    private static XDocument Load(System.IO.Compression.ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        // Prohibits DTDs, uses no resolver and caps each part at 64 Mi characters.
        using var r = System.Xml.XmlReader.Create(s, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L * 1024 * 1024 });
        return XDocument.Load(r);
    }
}
