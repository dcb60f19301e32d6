/*
 * Issues short, readable paragraph IDs for a layout audit report and resolves them back to stored
 * details. Issue gets a per-document number from a file registry guarded by a named mutex. It
 * hashes the paragraph's address and text into a code, writes a JSON record named by that code in
 * the document's folder, and returns the shortest code prefix that no other record there starts
 * with. Find picks an ID out of free text, and Load parses it, finds the record by that prefix and
 * reads it back. Older hp: hex IDs are read from the root directory; per-report lookup maps are
 * built once and cached against the report object.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

/// <summary>
/// 문단 표시 ID 발급과 조회.
/// 보이는 표시: h3k_p07_9mbr(표3 칸2) — 문서 번호+쪽+코드(+종류)
/// 옛 표시:   hp:16진수 12자 이상
/// 표시→내부 조회는 레지스트리(%LocalAppData%\BckHwp\layout-refs) JSON.
/// </summary>
public static class LayoutParagraphReference
{
    /// <summary>
    /// The lookbehind stops a match from starting inside a longer word. The groups are: the
    /// document number, an optional page view, a code of CodeMin to CodeMax characters, an optional
    /// :line paragraph number and an optional (kind) label. Kind excludes parentheses and line
    /// breaks, which is why KindOf strips them.
    /// </summary>
    private static readonly Regex IdPattern = new(
        @"(?<![0-9A-Za-z_-])h(?<doc>[" + B32Class + @"]{1,10})_(?:(?<view>p\d{1,2}|[1-9]\d{2,5})_)?(?<code>[" + B32Class + $@"]{{{CodeMin},{CodeMax}}})(?::(?<line>\d+))?(?:\((?<kind>[^()\r\n]*)\))?",
        RegexOptions.Compiled);
    private static readonly Regex LegacyPattern = new(@"hp:([0-9a-fA-F]{12,})", RegexOptions.Compiled);
    /// <summary>
    /// A named Local\ mutex is shared by every process in the same session, so DocumentNumber's
    /// read-modify-write of the registry is serialised across processes, not just threads.
    /// </summary>
    private static readonly Mutex RegistryLock = new(false, @"Local\BckHwpLayoutRefsRegistry");

    /// <summary>
    /// A 32-symbol alphabet without i, l, o and u; B32Class is the same set written as a regex
    /// character class, so the two must change together.
    /// </summary>
    private const string B32 = "0123456789abcdefghjkmnpqrstvwxyz";
    private const string B32Class = "0-9a-hjkmnp-tv-z";
    public const int CodeMin = 4, CodeMax = 6;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BckHwp", "layout-refs");

    /// <summary>
    /// Writes n in base 32, most significant digit first. For example, 100 = 3·32 + 4 gives "34".
    /// Zero and negative values all collapse to "0".
    /// </summary>
    public static string EncodeNumber(long n)
    {
        if (n <= 0) return "0";
        var chars = new StringBuilder();
        for (var v = n; v > 0; v /= 32) chars.Insert(0, B32[(int)(v % 32)]);
        return chars.ToString();
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-8 bytes, using the standard offset basis and prime; unchecked
    /// uint multiplication wraps by design.
    /// </summary>
    internal static uint Fnv1a32(string text)
    {
        var h = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(text)) { h ^= b; h *= 16777619u; }
        return h;
    }
    /// <summary>
    /// Character i takes bits 5i to 5i+4 of the hash, lowest bits first. Six characters use the low
    /// 30 bits, and a shorter length is a prefix of the longer code.
    /// </summary>
    internal static string Code(string key, int length = 6)
    {
        var h = Fnv1a32(key);
        var s = new StringBuilder();
        for (var i = 0; i < length; i++) s.Append(B32[(int)((h >> (5 * i)) % 32)]);
        return s.ToString();
    }
    /// <summary>쪽 표시 — 100쪽 미만은 p07 꼴, 그 이상은 숫자 그대로.</summary>
    public static string View(int page) => page >= 100 ? page.ToString(CultureInfo.InvariantCulture) : $"p{page:00}";
    /// <summary>본문 확인용 짧은 표시(12자 16진) — 줄 확인 전용, 식별 불가.</summary>
    public static string TextPrint(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(OriginalFormJob.Normalize(text ?? ""))))[..12].ToLowerInvariant();
    /// <summary>레이아웃 스냅샷 지문(SHA-256 16진 전체) — 배치 확인 전용.</summary>
    public static string Snapshot(LayoutAuditReport report)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(report.Items, new JsonSerializerOptions(JsonSerializerDefaults.Web)))));

    /// <summary>
    /// 문서 번호 — 등록 순으로 1부터, documents.json에 저장해 프로세스를 다시 시작해도 유지된다.
    /// </summary>
    public static long DocumentNumber(string document, string? directory = null)
    {
        // The registry lives in the h subfolder next to the per-document code folders that Issue
        // creates.
        var root = Path.Combine(directory ?? DefaultDirectory, "h");
        Directory.CreateDirectory(root);
        var file = Path.Combine(root, "documents.json");
        // Rooted paths are made full and every key is lowercased, so differently cased spellings
        // of one path share a number. Relative paths are only lowercased.
        var key = (Path.IsPathRooted(document) ? Path.GetFullPath(document) : document).ToLowerInvariant();
        var locked = false;
        try
        {
            // AbandonedMutexException still grants ownership, so it is treated as acquired, and
            // finally releases it.
            try { locked = RegistryLock.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { locked = true; }
            var registry = File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject()
                : new JsonObject();
            if (registry["documents"] is not JsonObject documents)
                registry["documents"] = documents = new JsonObject();
            // An already registered document returns its number without rewriting the file.
            if ((long?)documents[key] is { } known) return known;
            // The registry has the form {"documents":{key:n},"next":n}. With no "next" yet, the
            // first document gets 1 and "next" becomes 2.
            var next = ((long?)registry["next"]).GetValueOrDefault(1);
            documents[key] = next;
            registry["next"] = next + 1;
            var temp = file + ".tmp";
            // The file is written to a temporary name and then moved over the old one, so the
            // registry is replaced whole rather than edited in place.
            File.WriteAllText(temp, registry.ToJsonString(), new UTF8Encoding(false));
            File.Move(temp, file, true);
            return next;
        }
        finally
        {
            if (locked) RegistryLock.ReleaseMutex();
        }
    }

    /// <summary>
    /// Both caches key on the report object itself. Entries are computed once per report, so later
    /// changes to a report's outline or items are not seen.
    /// </summary>
    static readonly ConditionalWeakTable<LayoutAuditReport, Dictionary<string, (int, int)>> Addresses = new();
    static readonly ConditionalWeakTable<LayoutAuditReport, Dictionary<(int Col, int Para), string>> Keys = new();

    /// <summary>
    /// Maps a line box's paragraph key to its (list, paragraph) address, searching block lines,
    /// table cell lines and footnotes. Entries missing either number or with an empty key are
    /// skipped, and TryAdd keeps the first address met for a key.
    /// </summary>
    static Dictionary<string, (int, int)> AddressesOf(LayoutAuditReport report) => Addresses.GetValue(report, r =>
    {
        var map = new Dictionary<string, (int, int)>();
        static void add(string key, int? list, int? para, ref Dictionary<string, (int, int)> map)
        {
            if (key is { Length: > 0 } && list is { } l && para is { } p) map.TryAdd(key, (l, p));
        }
        foreach (var o in r.Outline)
        {
            foreach (var b in o.Blocks)
            {
                foreach (var l in b.LineBoxes) add(l.ParagraphKey, l.List, l.Paragraph, ref map);
                foreach (var c in b.Cells)
                    foreach (var l in c.LineBoxes) add(l.ParagraphKey, l.List, l.Paragraph, ref map);
            }
            foreach (var n in o.Footnotes) add(n.ParagraphKey, n.List, n.Paragraph, ref map);
        }
        return map;
    });

    static Dictionary<(int, int), string> KeysOf(LayoutAuditReport report) => Keys.GetValue(report, r =>
    {
        var map = new Dictionary<(int, int), string>();
        // Only the first item's text is kept for each (list, paragraph) pair.
        foreach (var a in r.Items) if (a.ComList is { } l && a.ComParagraph is { } p) map.TryAdd((l, p), a.Text);
        // 같은 글자의 문단이 여럿이면 본문→그 밖의 문단 순으로 1·2…를 붙인다.
        var seen = new Dictionary<string, int>();
        var keys = new Dictionary<(int, int), string>();
        // Body paragraphs (column 0) sort first, then other columns by column and paragraph. For
        // example, two body paragraphs with the same text at (0,3) and (0,9) get keys b|<print>
        // and b|<print>|2, so numbering does not depend on dictionary order.
        foreach (var ((col, para), text) in map.OrderBy(t => t.Key.Item1 != 0 ? 1 : 0)
                                                .ThenBy(t => t.Key.Item1).ThenBy(t => t.Key.Item2))
        {
            var kind = (col == 0 ? "b" : "c") + "|" + TextPrint(text);
            var n = seen[kind] = seen.GetValueOrDefault(kind) + 1;
            keys[(col, para)] = n == 1 ? kind : $"{kind}|{n}";
        }
        return keys;
    });

    /// <summary>
    /// An explicit kind is used after replacing parentheses and line breaks, so the ID's closing
    /// ")" still parses. Otherwise a key containing /t3/c2/ yields "표3 칸2", and keys with /body/ or
    /// caption get their fixed labels.
    /// </summary>
    static string KindOf(string key, string? kind)
    {
        if (!string.IsNullOrWhiteSpace(kind))
            return Regex.Replace(kind, @"[()\r\n]", " ").Trim();
        var table = Regex.Match(key, @"/t(\d+)/c(\d+)/");
        if (table.Success) return "표" + table.Groups[1].Value + " 칸" + table.Groups[2].Value;
        return key.Contains("/body/", StringComparison.Ordinal) ? "본문"
            : key.Contains("caption", StringComparison.OrdinalIgnoreCase) ? "캡션" : "문단";
    }

    public static string Save(string document, int page, string paragraph, LayoutAuditReport report,
        string? directory = null, OutlinePicture? picture = null, int? repeatedFrom = null)
        => Issue(document, page, paragraph, report, directory: directory, picture: picture, repeatedFrom: repeatedFrom);

    public static string Issue(string document, int page, string paragraph, LayoutAuditReport report,
        int? revision = null, string? snapshot = null, string? directory = null, OutlinePicture? picture = null,
        int? repeatedFrom = null, string? kind = null, (int Column, int Paragraph)? address = null)
    {
        directory ??= DefaultDirectory;
        var docNo = DocumentNumber(document, directory);
        int? card = null, cell = null;
        string? contained = null, before = null, after = null;
        string code;
        // The address comes from the report's paragraph keys first, with the caller's address only
        // as a fallback.
        var internalKey = AddressesOf(report).TryGetValue(paragraph, out var at) ? ((int, int)?)at : address;
        if (internalKey is { } addr)
        {
            var para = addr.Item2;
            card = addr.Item1; cell = para;
            // Paragraph texts from the same column are grouped by paragraph number, so the
            // neighbours before and after can be fingerprinted next to the paragraph itself.
            var bodies = report.Items.Where(i => i.ComList == addr.Item1 && i.ComParagraph is not null)
                .GroupBy(i => i.ComParagraph!.Value)
                .ToDictionary(g => g.Key, g => g.First().Text);
            contained = bodies.GetValueOrDefault(para);
            before = para > 0 ? bodies.GetValueOrDefault(para - 1) : null;
            after = bodies.GetValueOrDefault(para + 1);
            // Without a text-based key the raw paragraph key is hashed, prefixed with k| so it
            // cannot clash with the b|/c| keys.
            code = KeysOf(report).GetValueOrDefault((addr.Item1, addr.Item2)) ?? "k|" + paragraph;
        }
        else
        {
            code = "k|" + paragraph;
        }
        object? fingerprint = picture is null ? null
            : new { k = picture.Kind, c = picture.ControlPosition,
                    x = Math.Round(picture.Left, 2), y = Math.Round(picture.Top, 2),
                    w = Math.Round(picture.Width, 2), h = Math.Round(picture.Height, 2) };
        // Pictures and repeated copies extend the hashed key, so a picture at a given control
        // position, or a repeat on another page, gets its own record instead of overwriting the
        // paragraph's.
        if (picture is not null) code += "|o" + picture.ControlPosition;
        if (repeatedFrom is not null) code += "|r" + page;
        var full = Code($"{docNo}|{code}");
        var directoryForCode = Path.Combine(directory, "h", EncodeNumber(docNo));
        Directory.CreateDirectory(directoryForCode);
        // The record being re-issued is excluded, so issuing the same paragraph again overwrites
        // its own file and keeps its short code.
        var occupied = Directory.EnumerateFiles(directoryForCode, "*.json")
            .Select(Path.GetFileNameWithoutExtension).Where(c => c != full).ToList();
        // Grows the prefix while another record shares it. For example, if full is 9mbrxq and
        // 9mbrkk exists, 9mbr collides and 9mbrx is returned. At CodeMax the whole code is used.
        var length = CodeMin;
        while (length < CodeMax && occupied.Any(c => c!.StartsWith(full[..length], StringComparison.Ordinal))) length++;
        // Web defaults give camelCase names such as cardCell, which Load reads back, and null
        // members are left out of the record.
        var json = JsonSerializer.Serialize(new
        {
            Document = document, DocumentId = docNo,
            FallbackCode = full, Page = page, ParagraphKey = paragraph,
            Picture = fingerprint, Snapshot = snapshot ?? Snapshot(report),
            Analysis = report.Verified,
            PageNumberSource = "analysis snapshot; check with the text prints",
            HancomRenderedPages = report.HancomPageCount,
            CardMirror = card, CardCell = cell,
            ContainedText = contained is null ? null : TextPrint(contained),
            BeforeText = before is null ? null : TextPrint(before), AfterText = after is null ? null : TextPrint(after),
            ReviewedRevision = revision,
            // 반복된 제목줄 사본. 수정은 원본(sourcePage) 쪽에서만 — 안내로 남긴다.
            RepeatedFrom = repeatedFrom is { } p ? new { Page = p } : null,
            Note = repeatedFrom is { } src ? RepeatNote(src) : null
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        var file = Path.Combine(directoryForCode, full + ".json");
        // The process id in the temporary name keeps concurrent processes from writing the same
        // temporary file, since this write is not under the mutex.
        var temp = file + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        File.Move(temp, file, true);
        // Only body paragraphs (column 0) carry the :n paragraph number, which Load uses to choose
        // between records sharing a code.
        var paraNote = card == 0 && cell is int pn ? $":{pn}" : "";
        return $"h{EncodeNumber(docNo)}_{View(page)}_{full[..length]}{paraNote}({KindOf(paragraph, kind)})";
    }

    public static string? Find(string text)
    {
        // The first new-style ID wins. A legacy match is returned lowercased with its hp: prefix.
        if (text == null) return null;
        var id = IdPattern.Match(text);
        if (id.Success) return id.Value;
        var legacy = LegacyPattern.Match(text);
        return legacy.Success ? "hp:" + legacy.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>반복된 제목줄 사본 안내 — 적은 사본에서 보더라도, 수정은 원본(sourcePage) 쪽에서 한다고 남겨둔다.</summary>
    public static string RepeatNote(int sourcePage)
        => $"반복된 제목줄 — 고치려면 {sourcePage}쪽 원본을 고치세요(모든 쪽의 반복본에 같이 반영됩니다).";

    public static JsonObject? Load(string token, string? directory = null)
    {
        directory ??= DefaultDirectory;
        var match = IdPattern.Match(token);
        if (match.Success)
        {
            // The doc group is already the base-32 folder name that Issue created, so it is used
            // without decoding.
            var folder = Path.Combine(directory, "h", match.Groups["doc"].Value);
            if (!Directory.Exists(folder)) return null;
            var code = match.Groups["code"].Value;
            // Files are matched by prefix, so a short code finds the full-code file name.
            var all = Directory.EnumerateFiles(folder, code + "*.json").ToList();
            // 같은 코드의 문단이 여럿이면 표시의 문단 번호(:48)로 고른다.
            if (all.Count > 1 && match.Groups["line"].Success)
            {
                var line = int.Parse(match.Groups["line"].Value);
                var same = all.Where(f => (int?)(JsonNode.Parse(File.ReadAllText(f)) as JsonObject)?["cardCell"] == line).ToList();
                if (same.Count == 1) all = same;
            }
            if (all.Count > 1)
                throw new ArgumentException($"{match.Value}의 코드 {code}에 맞는 문단이 {all.Count}개입니다. 문단을 다시 골라 새 ID를 받으세요.");
            return all.Count == 1 ? JsonNode.Parse(File.ReadAllText(all[0])) as JsonObject : null;
        }
        var legacy = LegacyPattern.Match(token);
        var id = legacy.Success ? legacy.Groups[1].Value : token.Trim();
        if (id.StartsWith("hp:", StringComparison.OrdinalIgnoreCase)) id = id[3..];
        // Legacy IDs need at least 12 hex digits after any hp: prefix, and their records sit
        // directly in the root directory, not under h.
        if (id.Length < 12 || !id.All(Uri.IsHexDigit)) throw new ArgumentException("문단 ID는 h3k_p07_9mbr 꼴(또는 옛 hp:16진수 12자)입니다.");
        var file = Path.Combine(directory, id.ToLowerInvariant() + ".json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
    }
}
