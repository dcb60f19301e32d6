using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>
/// `.hwpx` 문단 발췌 — 본문 문단 구간 자르기, 구간 안 그림 목록, 첫 구역의 쪽 정의 읽기.
/// </summary>
public static class HwpxRange
{
    /// <summary>쪽 용지 정의(`hp:secPr/pagePr` — 너비·높이·가로 여부 — 과 `margin` — 좌·우·상·하·머리말·꼬리말·제본 — 과 두른 선(`pageBorderFill`, 그 채우기 정의까지)).</summary>
    public sealed record PageSpec(int Width, int Height, bool Landscape,
        int Left, int Right, int Top, int Bottom, int Header, int Footer, int Gutter,
        string Border);

    /// <summary>가장 앞 구역(`Contents/sectionN.xml`을 이름순으로 놓은 첫 항목)의 쪽 정의와 구역 수를 읽습니다. 구역이 없거나 정의를 못 찾으면 쪽 정의는 <c>null</c>입니다.</summary>
    public static (PageSpec Page, int Sections) FirstSectionPage(string hwpx)
    {
        // The shared modes let the file be read while another program has it open for writing or
        // deletion.
        using var file = new FileStream(hwpx, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        // This ordinal name sort puts section10 before section2, so "first" means first by name,
        // not by number.
        var sections = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^Contents/section\d+\.xml$", RegexOptions.IgnoreCase))
            .OrderBy(e => e.FullName, StringComparer.Ordinal).ToList();
        if (sections.Count == 0) return (null, 0);
        // Section and header XML are decoded as UTF-8. A byte-order mark, if present, is still
        // detected and dropped by StreamReader.
        string Read(ZipArchiveEntry e) { using var s = new StreamReader(e.Open(), new UTF8Encoding(false)); return s.ReadToEnd(); }
        var first = Read(sections[0]);
        var sec = Regex.Match(first, @"<hp:secPr\b.*?</hp:secPr>", RegexOptions.Singleline);
        // A section without secPr still reports the section count, so callers can tell "no
        // sections" from "no page definition".
        if (!sec.Success) return (null, sections.Count);
        var pagePr = Regex.Match(sec.Value, @"<hp:pagePr\b[^>]*>");
        var margin = Regex.Match(sec.Value, @"<hp:margin\b[^>]*/>");
        if (!pagePr.Success || !margin.Success) return (null, sections.Count);
        int Attr(Match m, string name)
        {
            var hit = Regex.Match(m.Value, @"\b" + name + @"=""(-?\d+)""");
            // A missing or non-numeric attribute reads as 0, so a zero in PageSpec can mean
            // "absent".
            return hit.Success ? int.Parse(hit.Groups[1].Value) : 0;
        }
        // 두른 선과, header.xml에서 그 선들이 가리키는 채우기 정의
        var borders = Regex.Matches(sec.Value, @"<hp:pageBorderFill\b.*?</hp:pageBorderFill>", RegexOptions.Singleline).Select(m => m.Value).ToList();
        var header = zip.GetEntry("Contents/header.xml") is { } headerEntry ? Read(headerEntry) : "";
        // Each referenced fill is looked up once. If header.xml lacks the id, the match is empty
        // and adds an empty line to Border.
        var defs = borders.Select(b => Regex.Match(b, @"borderFillIDRef=""(\d+)""").Groups[1].Value).Distinct()
            .Select(id => Regex.Match(header, "<hh:borderFill id=\"" + id + "\".*?</hh:borderFill>", RegexOptions.Singleline).Value);
        var spec = new PageSpec(Attr(pagePr, "width"), Attr(pagePr, "height"),
            Regex.IsMatch(pagePr.Value, @"landscape=""NARROWLY"""),
            Attr(margin, "left"), Attr(margin, "right"), Attr(margin, "top"), Attr(margin, "bottom"),
            Attr(margin, "header"), Attr(margin, "footer"), Attr(margin, "gutter"),
            string.Join("\n", borders.Concat(defs)));
        return (spec, sections.Count);
    }

    /// <summary>
    /// 글 본문 문단(최상위 깊이의 <c>hp:p</c> — 표·글상자 안 문단은 속하지 않습니다)의 <c>[시작, 끝)</c> 문자 색인.
    /// 구간은 원본 문자열의 색인입니다.
    /// </summary>
    internal static List<(int Start, int End)> TopParagraphs(string xml)
    {
        var secStart = xml.IndexOf("<hs:sec", StringComparison.Ordinal);
        if (secStart < 0) throw new InvalidDataException("구역 XML에 <hs:sec>이 없습니다.");
        var found = new List<(int, int)>();
        var depth = 0; var start = -1;
        foreach (Match tag in ParagraphTag.Matches(xml, secStart))
        {
            // Depth counting keeps nested paragraphs (in tables or text boxes) inside their outer
            // paragraph. A span is recorded only when the depth returns to 0, and start is set
            // only on a 0→1 step.
            if (tag.Value == "</hp:p>") { if (--depth == 0) found.Add((start, tag.Index + tag.Length)); }
            else if (depth++ == 0) start = tag.Index;
        }
        return found;
    }

    /// <summary>최상위 <c>hp:p</c>(글 본문 문단) 하나 안 최상위 <c>hp:run</c> 구간들(스스로 닫는 Run 포함).</summary>
    private static List<(int Start, int End)> Runs(string paragraph)
    {
        var found = new List<(int, int)>();
        var depth = 0; var start = -1;
        // The scan starts after the paragraph's own opening tag, so its attributes cannot be
        // mistaken for run tags.
        var open = paragraph.IndexOf('>') + 1; // <hp:p ...> 바로 뒤
        foreach (Match tag in RunTag.Matches(paragraph, open))
        {
            if (tag.Value == "</hp:run>") { if (--depth == 0) found.Add((start, tag.Index + tag.Length)); continue; }
            // A self-closing run has no end tag, so it is recorded at once. Inside another run it
            // is skipped.
            if (tag.Groups["self"].Value == "/") { if (depth == 0) found.Add((tag.Index, tag.Index + tag.Length)); continue; }
            if (depth++ == 0) start = tag.Index;
        }
        return found;
    }

    /// <summary>
    /// 첫 문단의 Run 가운데 구역 정의(secPr)가 든 것과, 구역 컨트롤(단·머리말·꼬리말·쪽 번호 등)만 든
    /// 빈 컨트롤 Run(표·그림이 없는 것)을 이어 붙여 돌려줍니다.
    /// </summary>
    internal static string SectionRuns(string first)
    {
        var kept = new StringBuilder();
        foreach (var (start, end) in Runs(first))
        {
            var chunk = first[start..end];
            var head = Regex.Replace(chunk, @"^<hp:run\b[^>]*>", "").TrimStart(); // 여는 <hp:run ...>을 뗀 나머지
            // A run counts as a bare control run only if its first child is hp:ctrl, it holds one
            // of SectionControls, and it has no table or picture. Such runs carry column, header,
            // footer and numbering settings and must travel with secPr.
            var empty = head.StartsWith("<hp:ctrl>", StringComparison.Ordinal) && SectionControls.Any(chunk.Contains)
                && !chunk.Contains("<hp:tbl", StringComparison.Ordinal) && !chunk.Contains("<hp:pic", StringComparison.Ordinal);
            if (chunk.Contains("<hp:secPr", StringComparison.Ordinal) || empty) kept.Append(chunk);
        }
        return kept.ToString();
    }

    /// <summary>
    /// 원본 본문 문단 from–to(양끝 포함)만 담은 새 `.hwpx`를 <paramref name="path"/>에 만듭니다. 원본의 다른 성분(이미지·글꼴·양식 정의)은
    /// 그대로 복사하고, 본문 XML은 원본 문자열을 색인으로 잘라 이어 붙입니다. from이 0보다 크면 원본 첫 문단의
    /// 구역 정의 Run들을 잘린 첫 문단 앞에 옮겨 넣습니다.
    /// <paramref name="stripPictures"/>면 잘린 문단의 그림(<c>hp:pic</c>)을 지웁니다.
    /// </summary>
    public static Part Cut(string source, int from, int to, string path, bool stripPictures = false)
    {
        if (from < 0 || to < from) throw new ArgumentException("from ≤ to인 원본 본문 문단 번호(0부터)를 주세요.");
        using var zip = ZipFile.OpenRead(source);
        var sections = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^Contents/section\d+\.xml$", RegexOptions.IgnoreCase)).ToList();
        // Paragraph numbers are counted within a single section, so a source with several sections
        // is refused rather than mapped.
        if (sections.Count != 1)
            throw new NotSupportedException($"원본에 구역이 {sections.Count}개입니다. from·to는 구역이 하나인 원본에만 됩니다 — from·to 없이 통째로 넣으세요.");

        string xml;
        using (var stream = new StreamReader(sections[0].Open(), new UTF8Encoding(false))) xml = stream.ReadToEnd();
        var paragraphs = TopParagraphs(xml);
        // int.MaxValue stands for "through the last paragraph". It is resolved here because the
        // paragraph count is only known after parsing.
        if (to == int.MaxValue) to = paragraphs.Count - 1;
        if (to >= paragraphs.Count) throw new ArgumentException($"원본 본문 문단 {to}이(가) 없습니다. 원본은 0~{paragraphs.Count - 1}입니다.");

        var body = new StringBuilder();
        var movedSection = false;
        var removed = 0; // 지운 그림(hp:pic) 수
        void append(int i)
        {
            var paragraph = xml[paragraphs[i].Start..paragraphs[i].End];
            if (stripPictures) paragraph = Picture.Replace(paragraph, _ => { removed++; return ""; });
            // Only the first paragraph of a section carries the secPr run. When the cut starts
            // later, those runs are moved from paragraph 0; when from is 0, paragraph 0 already
            // has them.
            if (i == from && from > 0) // 잘린 본문의 첫 문단에는 구역 정의가 없어 원본 첫 문단에서 옮겨 옵니다
            {
                var firstRuns = SectionRuns(xml[paragraphs[0].Start..paragraphs[0].End]);
                // Reaching this means paragraph 0 had neither secPr nor bare control runs. The cut
                // would lack a page definition, so it fails instead.
                if (firstRuns.Length == 0) throw new InvalidDataException("원본 첫 문단에서 구역 정의(secPr)를 찾지 못했습니다.");
                var open = paragraph.IndexOf('>') + 1;
                // 쪽 나눔을 풀고, 여는 <hp:p ...> 바로 뒤에 구역 정의 Run들을 넣습니다
                paragraph = Regex.Replace(paragraph[..open], "pageBreak=\"1\"", "pageBreak=\"0\"") + firstRuns + paragraph[open..];
                movedSection = true;
            }
            body.Append(paragraph);
        }
        for (var i = from; i <= to; i++) append(i);

        // The cut body replaces every top-level paragraph at once: the text before the first
        // paragraph and after the last one is kept as is, so the section wrapper and anything
        // trailing survive unchanged.
        var cut = xml[..paragraphs[0].Start] + body + xml[paragraphs[^1].End..];
        // These counts include tables nested anywhere, because every hp:tbl start tag is counted.
        // For example, two tables before paragraph from give FirstTable = 2.
        var tables = Tables(xml[..paragraphs[from].Start]);            // 자르기 시작 전까지 나온 표 수
        var cutTables = Tables(xml[paragraphs[from].Start..paragraphs[to].End]); // 잘린 구간의 표 수

        using var output = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in zip.Entries)
        {
            // Following the packaging convention, the mimetype entry is stored uncompressed. All
            // other entries are recompressed.
            using var target = output.CreateEntry(entry.FullName, entry.FullName == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
            // The section entry is identified by reference, not by name, so only the one entry
            // that was parsed is replaced with the cut XML.
            if (ReferenceEquals(entry, sections[0]))
            {
                var bytes = new UTF8Encoding(false).GetBytes(cut);
                target.Write(bytes);
                continue;
            }
            using var input = entry.Open();
            input.CopyTo(target);
        }
        return new(path, to - from + 1, paragraphs.Count, tables, cutTables, movedSection, removed);

        static int Tables(string prefix) => Regex.Matches(prefix, @"<hp:tbl\b").Count;
    }

    public sealed record SourcePicture(int Section, int Paragraph, string Item, string File);

    /// <summary>원본 본문 문단의 그림들 — 구역·문단 위치와 `binaryItemIDRef` 항목, `content.hpf`가 가리키는 첨부 파일 이름.
    /// 구간(from–to)을 주면 첫 구역의 최상위 문단 가운데 그 구간만 봅니다.
    /// 짝을 못 찾으면 파일 이름은 <c>null</c>입니다.
    /// </summary>
    public static List<SourcePicture> PicturesOf(string source, int? from = null, int? to = null)
    {
        using var file = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        var items = new Dictionary<string, string>();
        if (zip.Entries.FirstOrDefault(e => e.FullName.Equals("Contents/content.hpf", StringComparison.OrdinalIgnoreCase)) is { } packageEntry)
        {
            using var reader = new StreamReader(packageEntry.Open(), new UTF8Encoding(false));
            foreach (Match item in Regex.Matches(reader.ReadToEnd(), @"<opf:item\b[^>]*>"))
            {
                var id = Regex.Match(item.Value, @"\bid=""([^""]+)""");
                if (id is not { Success: true }) continue;
                var href = Regex.Match(item.Value, @"\bhref=""([^""]+)""");
                // Duplicate ids keep the last href seen. Only the file name part of href is kept.
                if (href is { Success: true }) items[id.Groups[1].Value] = Path.GetFileName(href.Groups[1].Value);
            }
        }
        var sections = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^Contents/section\d+\.xml$", RegexOptions.IgnoreCase))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)).ToList();
        var found = new List<SourcePicture>();
        for (var section = 0; section < sections.Count; section++)
        {
            // A range refers to paragraphs of the first section only. Later sections are not read.
            if (from is not null && section > 0) break; // 구간은 한 구역 안에서만 읽습니다
            string xml;
            using (var stream = new StreamReader(sections[section].Open(), new UTF8Encoding(false))) xml = stream.ReadToEnd();
            var tops = TopParagraphs(xml);
            // to is clamped to the last paragraph. If from is past the end, the loop does not run
            // and nothing is reported.
            for (var index = from ?? 0; index <= Math.Min(to ?? int.MaxValue, tops.Count - 1); index++)
                foreach (Match shape in Picture.Matches(xml[tops[index].Start..tops[index].End]))
                {
                    var reference = Regex.Match(shape.Value, @"binaryItemIDRef=""([^""]+)""");
                    var item = reference.Success ? reference.Groups[1].Value : null;
                    // The file name stays null when the picture has no binaryItemIDRef or
                    // content.hpf does not list that id.
                    found.Add(new SourcePicture(section, index, item, item is not null && items.TryGetValue(item, out var name) ? name : null));
                }
        }
        return found;
    }

    /// <summary>자른 파일과 그 내용 — 잘린 문단 수, 원본 문단 수, 자르기 시작 전까지 나온 표 수(<c>FirstTable</c>),
    /// 잘린 구간의 표 수(<c>Tables</c>), 구역 정의를 옮겼는지, 지운 그림 수.
    /// </summary>
    public sealed record Part(string Path, int Paragraphs, int SourceParagraphs, int FirstTable, int Tables, bool MovedSectionDefinition, int PicturesRemoved = 0);

    private static readonly Regex Picture = new(@"<hp:pic\b.*?</hp:pic>", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// "[ &gt;]" keeps other hp:p-prefixed tags such as hp:pic or hp:pagePr from counting as
    /// paragraph tags.
    /// </summary>
    private static readonly Regex ParagraphTag = new(@"<hp:p[ >]|</hp:p>", RegexOptions.Compiled);
    /// <summary>
    /// The lazy "[^&gt;]*?" lets the optional "/" land in the self group, which marks a
    /// self-closing run.
    /// </summary>
    private static readonly Regex RunTag = new(@"<hp:run\b[^>]*?(?<self>/?)>|</hp:run>", RegexOptions.Compiled);
    private static readonly string[] SectionControls = ["<hp:colPr", "<hp:header", "<hp:footer", "<hp:pageNum", "<hp:pageHiding", "<hp:newNum"];
}
