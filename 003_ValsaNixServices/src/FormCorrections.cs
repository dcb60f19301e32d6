/*
 * Keeps a per-document receipt of the paragraph formatting an agent wrote, then, when the document
 * is saved again, reads it back and reports which fonts, colours, paragraph settings and markers
 * differ. Record and Refresh write one JSON receipt per document under Root, keyed by a hash of
 * the full path, and Watch starts a directory watcher whose events Schedule debounces into
 * Compare. Compare runs under a named cross-process mutex. It skips files whose stamp is unchanged
 * or that were not written after the receipt, and copies the HWPX to a temp file. It then locates
 * each entry's paragraph with Find, diffs it with Diff, appends the results to a monthly JSONL
 * file and raises Compared. Paragraphs are identified by a keyed HMAC of their text, and Report
 * reads the JSONL files back to aggregate them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValsaNix.Services;

/// <summary>서식 교정 이력 — 사람이 직접 고친 글꼴·색상·문단·단락기호를 읽어 기록한다.
/// 에이전트가 작성·저장한 즉시 영수증을 남기고, 파일이 다시 저장되면 읽어 영수증의 서식과 비교한다.
/// 드러난 고침을 로컬 JSONL로 남기고 보고한다. 원격 전송은 없다.</summary>
public static class FormCorrections
{
    /// <summary>영수증과 월별 기록의 보관 기간(일).</summary>
    public const int KeepDays = 30;

    /// <summary>
    /// Shared by receipts and JSONL lines: null properties are omitted and names are camelCase, so
    /// Load and Report must read with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// One recorded paragraph: its site, the look the agent wrote, the tool that wrote it and when.
    /// Compare uses Reported to emit a signal only when the measured result changes.
    /// </summary>
    public sealed class ReceiptEntry
    {
        public LookSite Site { get; set; } = new("cell", null, null, null, null, 0);
        public ParagraphLook Look { get; set; } = null!;
        public string Tool { get; set; } = "";
        public DateTime At { get; set; }
        /// <summary>이미 보고한 고침 지문 — 재측정에서도 중복 보고하지 않는다.</summary>
        public string? Reported { get; set; }
    }

    /// <summary>
    /// Receipt for one document, stored at ReceiptFile(Path). Updated is compared with the file's
    /// write time to tell whether a save happened after recording. Any change to the entries resets
    /// ComparedStamp to 0, so the next Compare does not short-circuit.
    /// </summary>
    public sealed class DocReceipt
    {
        public string Path { get; set; } = "";
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public List<ReceiptEntry> Entries { get; set; } = [];
        /// <summary>
        /// Compared is set whenever a comparison finishes or a non-HWPX file is skipped. Status
        /// holds the skip message and is cleared after a real comparison.
        /// </summary>
        public DateTime? Compared { get; set; }
        /// <summary>비교 시점 파일 지문 — 파일이 바뀌었을 때만 다시 읽는다.</summary>
        public long ComparedStamp { get; set; }
        public string? Status { get; set; }
        /// <summary>에이전트의 마지막 저장 시각 — 파일 시각이 이와 가까우면 그 저장의 결과라
        /// 맞춘 채로 남은 서식을 보고하지 않는다.</summary>
        public DateTime? AgentSaved { get; set; }
    }

    /// <summary>
    /// Refresh uses this to decide whether fresh measurements differ from the receipt: hash,
    /// paragraph look, marker and the run list in order must all match, and null never equals
    /// anything. GetHashCode uses only Hash, which equal looks always share.
    /// </summary>
    private sealed class LookComparer : IEqualityComparer<ParagraphLook>
    {
        public static readonly LookComparer Instance = new();

        public bool Equals(ParagraphLook? a, ParagraphLook? b) =>
            a is not null && b is not null && a.Hash == b.Hash && a.Para == b.Para && a.Marker == b.Marker && a.Runs.SequenceEqual(b.Runs);

        public int GetHashCode(ParagraphLook l) => l.Hash.GetHashCode();
    }

    /// <summary>
    /// Resolved on every access: JALVERA_FORM_CORRECTIONS_DIR is used as is, otherwise
    /// form-corrections under JALVERA_LOG_DIR, otherwise a fixed folder under local application
    /// data. Changing the variables while running moves all later reads and writes.
    /// </summary>
    public static string Root
    {
        get
        {
            // 환경변수가 있으면 그 경로를, 없으면 이 기기의 로컬 앱 데이터를 쓴다.
            string? over = Environment.GetEnvironmentVariable("JALVERA_FORM_CORRECTIONS_DIR");
            string? logs = Environment.GetEnvironmentVariable("JALVERA_LOG_DIR");
            return !string.IsNullOrEmpty(over) ? over
                : !string.IsNullOrEmpty(logs) ? Path.Combine(logs, "form-corrections")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalreRel", "JalveRa", "form-corrections");
        }
    }

    /// <summary>기기별 키 — 본문이 로그에 남지 않게 한다.</summary>
    private static byte[] _key = null!;

    /// <summary>
    /// Returns the first 16 lowercase hex characters of HMAC-SHA256 over the text with trailing
    /// whitespace trimmed, so "abc  " and "abc" hash alike. The 32-byte key is loaded lazily from
    /// Root/.key. If that file cannot be read or written (IOException), the key stays in memory
    /// only, and hashes then differ from those in receipts written under the stored key.
    /// </summary>
    public static string Hash(string text)
    {
        if (_key == null)
        {
            string file = Path.Combine(Root, ".key");
            try
            {
                if (File.Exists(file))
                {
                    byte[] k = File.ReadAllBytes(file);
                    if (k != null && k.Length == 32) { _key = k; return Build(text); }
                }
                // Reached when there is no key file or it is not exactly 32 bytes long; a fresh
                // random key is generated and written over it.
                Directory.CreateDirectory(Root);
                _key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(file, _key);
            }
            catch (IOException) { if (_key == null) _key = RandomNumberGenerator.GetBytes(32); }
        }
        return Build(text);

        static string Build(string t) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(t.TrimEnd())))[..16].ToLowerInvariant();
    }

    /// <summary>단락기호 — 문단 머리의 기호·번호.</summary>
    private static readonly Regex Head = new(@"^\s*(?<m>[-–·•∙○●◦◎◇◆□■▪※ㅇ*>]|\d{1,2}[.)]|\(\d{1,2}\)|[①-⑳]|[가-힣][.)])(?=\s)", RegexOptions.Compiled);
    /// <summary>
    /// Returns the leading bullet or number when whitespace follows it, e.g. "1) 개요" gives "1)",
    /// "(3) x" gives "(3)" and "가. x" gives "가.". "123. x" and plain text give null.
    /// </summary>
    public static string? MarkerOf(string text) { var m = Head.Match(text); return m.Success ? m.Groups["m"].Value : null; }

    /// <summary>
    /// HWP units are 1/7200 inch; the result is in millimetres rounded to one decimal, e.g. 7200
    /// gives 25.4 and 1000 gives 3.5 (from 3.527…).
    /// </summary>
    private static double Mm(double hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    /// <summary>
    /// Splits PascalCase into upper snake case, e.g. "BetweenLines" becomes "BETWEEN_LINES" and
    /// "Percent" becomes "PERCENT", matching the upper-case defaults used in FromHwpx.
    /// </summary>
    private static string Upper(string name) => Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant();

    // ----- 파서가 뽑은 것을 비교하는 숫자로 변환 -----

    /// <summary>HWPML 본문의 문단들을 <see cref="ParagraphLook"/>으로 옮긴다 — 글자 런은
    /// <see cref="FormTextStyle.Parse"/>, 문단은 머리의 문단 모양 id로 본다.</summary>
    public static List<(string Hash, ParagraphLook Look)> FromHwpml(string xml)
    {
        // Run groups from FormTextStyle.Parse are paired by position with the P elements of the
        // first SECTION. A run group past the last P uses shape id 0.
        var runs = FormTextStyle.Parse(xml);
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        // 문단 모양 표.
        var shapes = new Dictionary<int, (ParaLook look, bool heading)>();
        foreach (var shape in doc.Root?.Element("HEAD")?.Descendants("PARASHAPE") ?? [])
        {
            var margin = shape.Element("PARAMARGIN");
            // HWPML 값은 HWP 내부 단위의 두 배 — /2 후 1/7200인치 단위.
            double V(string name) => Mm(((int?)margin?.Attribute(name) ?? 0) / 2.0);
            string lineType = Upper((string?)margin?.Attribute("LineSpacingType") ?? "Percent");
            int lineSpacing = (int?)margin?.Attribute("LineSpacing") ?? 160;
            shapes[(int)shape.Attribute("Id")!] = (new ParaLook(Upper((string?)shape.Attribute("Align") ?? "Justify"),
                V("Left"), V("Indent"), V("Prev"), V("Next"),
                lineType == "PERCENT" ? $"PERCENT {lineSpacing}" : $"{lineType} {Mm(lineSpacing / 2.0)}mm"),
                ((string?)shape.Attribute("HeadingType") ?? "None") != "None");
        }
        var para = doc.Root?.Element("BODY")?.Element("SECTION")?.Elements("P").ToList() ?? [];
        var all = new List<(string, ParagraphLook)>();
        for (int i = 0; i < runs.Count; i++)
        {
            var paragraph = runs[i];
            string text = string.Concat(paragraph.Runs.Select(r => r.Text));
            int shapeId = i < para.Count ? (int?)para[i].Attribute("ParaShape") ?? 0 : 0;
            // An unknown shape id gets the same defaults FromHwpx uses (JUSTIFY, zero margins,
            // PERCENT 160), so both sources compare alike.
            var (look, heading) = shapes.GetValueOrDefault(shapeId, (new ParaLook("JUSTIFY", 0, 0, 0, 0, "PERCENT 160"), false));
            // The tuple's first item is the plain paragraph text; its hash goes into the look.
            all.Add((text, new ParagraphLook(Hash(text), text.Length, paragraph.Role,
                // 기호가 없고 문단 모양이 개요 머리를 두면 자동 머리표로 본다.
                MarkerOf(text) ?? (heading ? "auto" : null), look,
                paragraph.Runs.Select(r => new RunLook(r.Start, r.End, r.Color, r.Italic, r.Bold, r.SizePt, r.Font)).ToList())));
        }
        return all;
    }

    /// <summary>HWPX 파서가 뽑은 것을 비교하는 숫자로 옮긴다 — 같은 서식의 연속 글자를 한 런으로 잇는다.</summary>
    public static ParagraphLook FromHwpx(HwpxLayoutModel model, HwpxLayoutParagraph p)
    {
        // Walks the text one character at a time. It looks up each character's shape (id 0 when
        // the id list is shorter than the text) and extends the previous run when colour, italic,
        // bold, size and font all match. Example: "ab" in shape A and "c" in shape B give runs 0-2
        // and 2-3.
        var runs = new List<StyledRun>();
        for (int i = 0; i < p.Text.Length; i++)
        {
            int csid = i < p.CharShapeIds.Count ? p.CharShapeIds[i] : 0;
            var cs = model.CharShapes.GetValueOrDefault(csid);
            string color = cs?.TextColor ?? "#000000";
            bool italic = cs?.Italic ?? false, bold = cs?.Bold ?? false;
            // Height is in hundredths of a point, so 1000 gives 10pt. A missing shape means black,
            // upright, not bold, 10pt and no font.
            double size = (cs?.Height ?? 1000) / 100.0;
            // Only the face registered for the "hangul" language counts as the font.
            string? face = cs != null && cs.Langs.TryGetValue("hangul", out var l) ? l.Face : null;
            if (runs.Count > 0)
            {
                var last = runs[^1];
                if (last.Color == color && last.Italic == italic && last.Bold == bold && last.SizePt == size && last.Font == face)
                {
                    runs[^1] = last with { End = i + 1, Text = last.Text + p.Text[i] };
                    continue;
                }
            }
            runs.Add(new StyledRun(i, i + 1, p.Text[i].ToString(), color, italic, bold, size, face));
        }
        string? role = FormTextStyle.Classify(runs).Kind;
        int id = p.ParaShapeId;
        var (left, indent) = model.ParagraphMargins.GetValueOrDefault(id);
        // Missing entries fall back to zero margins, JUSTIFY and PERCENT 160, the same defaults
        // FromHwpml uses.
        var spacing = model.LineSpacings.TryGetValue(id, out var s) ? s : ("PERCENT", 160);
        var look = new ParaLook(model.Aligns.GetValueOrDefault(id, "JUSTIFY"), Mm(left),
            Mm(model.Indents.GetValueOrDefault(id)), Mm(model.SpaceBefore.GetValueOrDefault(id)),
            Mm(model.SpaceAfter.GetValueOrDefault(id)),
            spacing.Item1 == "PERCENT" ? $"PERCENT {spacing.Item2}" : $"{spacing.Item1} {Mm(spacing.Item2)}mm");
        // A paragraph with no typed marker but with head text gets marker "auto", as a heading
        // shape does in FromHwpml.
        return new ParagraphLook(Hash(p.Text), p.Text.Length, role, MarkerOf(p.Text) ?? (p.HeadText != null ? "auto" : null),
            look, runs.Select(r => new RunLook(r.Start, r.End, r.Color, r.Italic, r.Bold, r.SizePt, r.Font)).ToList());
    }

    /// <summary>비교한다 — 글자 서식은 가장 많은 글자를 차지하는 값만 본다.</summary>
    public static List<LookChange> Diff(ParagraphLook wrote, ParagraphLook saved)
    {
        // Picks the key value that covers the most characters; on a tie the group met first in run
        // order wins, and an empty run list gives "". Example: runs 0-8 at 10pt and 8-10 at 12pt
        // give "10pt".
        string Most(ParagraphLook l, System.Func<RunLook, string> key) =>
            l.Runs.Count == 0 ? "" : l.Runs.GroupBy(key).OrderByDescending(g => g.Sum(r => r.End - r.Start)).First().Key;
        var changes = new List<LookChange>();
        void T(string field, string a, string b) { if (a != b) changes.Add(new LookChange(field, a, b)); }
        // Millimetre fields differ only beyond 0.05. Since Mm rounds to 0.1, any step of 0.1 is
        // reported, e.g. 3.5 to 3.6 gives "3.5mm" → "3.6mm".
        void I(string field, double a, double b) { if (Math.Abs(a - b) > 0.05) changes.Add(new LookChange(field, $"{a}mm", $"{b}mm")); }
        T("size", Most(wrote, r => $"{r.SizePt}pt"), Most(saved, r => $"{r.SizePt}pt"));
        T("color", Most(wrote, r => r.Color), Most(saved, r => r.Color));
        T("italic", Most(wrote, r => r.Italic ? "true" : "false"), Most(saved, r => r.Italic ? "true" : "false"));
        T("bold", Most(wrote, r => r.Bold ? "true" : "false"), Most(saved, r => r.Bold ? "true" : "false"));
        T("font", Most(wrote, r => r.Font ?? ""), Most(saved, r => r.Font ?? ""));
        // 지배 값이 같으면 글자별 런을 줄로 비교한다.
        if (changes.Count == 0) T("runs", Runs(wrote), Runs(saved));
        T("align", wrote.Para.Align, saved.Para.Align);
        I("left", wrote.Para.LeftMm, saved.Para.LeftMm);
        I("indent", wrote.Para.IndentMm, saved.Para.IndentMm);
        I("before", wrote.Para.BeforeMm, saved.Para.BeforeMm);
        I("after", wrote.Para.AfterMm, saved.Para.AfterMm);
        T("spacing", wrote.Para.Spacing, saved.Para.Spacing);
        // A null marker is compared as "", so two paragraphs without markers are equal.
        T("marker", wrote.Marker ?? "", saved.Marker ?? "");
        return changes;
    }
    /// <summary>
    /// Formats runs like "0-5 #000000 bold 10pt", joined with "; ".
    /// </summary>
    private static string Runs(ParagraphLook l) => string.Join("; ", l.Runs.Select(r => $"{r.Start}-{r.End} {r.Color}{(r.Italic ? " italic" : "")}{(r.Bold ? " bold" : "")} {r.SizePt}pt"));

    /// <summary>
    /// Hashes only table structure: each table's rows and columns and every cell's row, column and
    /// spans. The result looks like "t2-" plus 10 hex characters, and text and formatting do not
    /// affect it, so identical table layouts give identical values.
    /// </summary>
    public static string Fingerprint(HwpxLayoutModel model)
    {
        var sb = new StringBuilder();
        foreach (var t in model.Tables)
        {
            sb.Append($"T{t.Rows}x{t.Cols}:");
            foreach (var c in t.Cells) sb.Append($"{c.Row},{c.Col},{c.RowSpan},{c.ColSpan};");
        }
        return $"t{model.Tables.Count}-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..10].ToLowerInvariant();
    }

    /// <summary>
    /// SHA-256 of the upper-cased full path, cut to 16 hex characters, so paths differing only in
    /// letter case share one receipt. It is also the document key in JSONL signals.
    /// </summary>
    private static string Key(string path) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())))[..16].ToLowerInvariant();
    private static string ReceiptFile(string path) => Path.Combine(Root, "receipts", Key(path) + ".json");

    /// <summary>프로세스 사이에서 영수증 접근을 한 줄로 세운다.</summary>
    private static T Locked<T>(Func<T> act)
    {
        // Named in the session-local namespace so every process of the session shares it. It waits
        // up to 10 seconds; an abandoned mutex counts as owned. After a timeout, act still runs
        // without ownership and nothing is released.
        using var gate = new Mutex(false, "Local\\JalveRa-form-corrections");
        bool owned = false;
        try { owned = gate.WaitOne(10000); }
        catch (AbandonedMutexException) { owned = true; }
        try { return act(); }
        finally { if (owned) gate.ReleaseMutex(); }
    }

    private static DocReceipt? Load(string file)
    {
        // A missing file, an I/O error or unreadable JSON all return null, which callers treat as
        // no receipt; Record then starts a new one.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<DocReceipt>(File.ReadAllText(file), Json) : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }
    /// <summary>
    /// Writes a sibling .tmp file and moves it over the receipt in one step instead of rewriting
    /// the receipt in place.
    /// </summary>
    private static void Store(string file, DocReceipt receipt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(receipt, Json));
        File.Move(tmp, file, true);
    }

    /// <summary>저장한 뒤 — 에이전트가 그 순간 쓴 서식을 영수증에 남기고 문서를 감시한다.</summary>
    /// <param name="looks">위치별로 기록한 서식 — <see cref="FromHwpx"/>와 같은 모양이라 비교가 곧바로 된다.</param>
    public static void Record(string path, string tool, IReadOnlyList<(LookSite Site, ParagraphLook Look)> looks)
    {
        // Empty or relative paths and empty look lists record nothing.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || looks.Count == 0) return;
        try
        {
            Locked(() =>
            {
                string file = ReceiptFile(path);
                var receipt = Load(file) ?? new DocReceipt { Path = Path.GetFullPath(path), Created = DateTime.Now };
                var now = DateTime.Now;
                // 같은 칸에 다시 쓰면 최신 의도로 덮어쓴다 — 칸 안의 이전 영수증을 모두 지운다.
                foreach (var site in looks.Select(l => l.Site).Distinct())
                    receipt.Entries.RemoveAll(e => e.Site.SameCell(site));
                foreach (var (site, look) in looks)
                    receipt.Entries.Add(new ReceiptEntry { Site = site, Look = look, Tool = tool, At = now });
                receipt.Updated = now;
                // Clearing the stamp makes the next Compare read the file even if its write time
                // and size look unchanged.
                if (File.Exists(path)) receipt.ComparedStamp = 0;
                Store(file, receipt);
                return true;
            });
            // Watching starts outside the mutex, after the receipt is stored.
            Watch(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the distinct sites in the receipt, or an empty list when there is no receipt or it
    /// cannot be read.
    /// </summary>
    public static IReadOnlyList<LookSite> Sites(string path)
    {
        try { return Load(ReceiptFile(path))?.Entries.Select(e => e.Site).Distinct().ToList() ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<LookSite>(); }
    }

    /// <summary>영수증을 새 측정으로 맞춘다 — 칸은 측정이 있는 칸만 통째로, 본문은 같은 지문의 문단만 바꾼다.</summary>
    /// <param name="fresh">파일에서 읽어 본 측정값 — <see cref="Record"/>와 같은 모양이다.</param>
    public static void Refresh(string path, IReadOnlyList<(LookSite Site, ParagraphLook Look)> fresh)
    {
        try
        {
            Locked(() =>
            {
                string file = ReceiptFile(path);
                var receipt = Load(file);
                if (receipt == null) return false;
                var now = DateTime.Now;
                bool changed = false;
                // 칸 단위로 맞춘다 — 영수증이 없는 칸은 건드리지 않는다.
                foreach (var cell in fresh.Where(f => f.Site.Kind == "cell")
                    .GroupBy(f => (f.Site.Table, f.Site.Cell)))
                {
                    var old = receipt.Entries.Where(e => e.Site.Kind == "cell"
                        && e.Site.Table == cell.Key.Table && e.Site.Cell == cell.Key.Cell).ToList();
                    if (old.Count == 0) continue;
                    var a = old.Select(o => o.Look).ToList();
                    var b = cell.Select(f => f.Look).ToList();
                    if (a.SequenceEqual(b, LookComparer.Instance)) continue;
                    // Removal is by reference to the entries collected in old.
                    receipt.Entries.RemoveAll(old.Contains);
                    receipt.Entries.AddRange(cell.Select(f => new ReceiptEntry { Site = f.Site, Look = f.Look, Tool = old[0].Tool, At = now }));
                    changed = true;
                }
                // A body measurement updates only an existing entry with an equal site and the
                // same hash; new body paragraphs are never added here. Clearing Reported lets
                // Compare report the entry again.
                foreach (var (site, look) in fresh.Where(f => f.Site.Kind == "body"))
                {
                    var hit = receipt.Entries.FirstOrDefault(e => e.Site == site && e.Look.Hash == look.Hash);
                    if (hit != null && !LookComparer.Instance.Equals(hit.Look, look))
                    {
                        hit.Look = look;
                        hit.At = now;
                        hit.Reported = null;
                        changed = true;
                    }
                }
                if (!changed) return false;
                receipt.Updated = now;
                receipt.ComparedStamp = 0;
                Store(file, receipt);
                return true;
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>문서가 옮겨졌으면 영수증도 새 경로로 옮긴다.</summary>
    public static void Moved(string from, string to)
    {
        if (string.IsNullOrEmpty(from)) return;
        // Loads the old receipt, rewrites its Path and stores it under the new key. The old file
        // is deleted unless both keys are equal, as with a case-only rename. Afterwards the new
        // path is watched.
        try { Locked(() => { var r = Load(ReceiptFile(from)); if (r == null) return false; r.Path = Path.GetFullPath(to); Store(ReceiptFile(to), r); if (ReceiptFile(to) != ReceiptFile(from)) File.Delete(ReceiptFile(from)); return true; }); Watch(to); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>에이전트가 직접 저장했다 — 저장 직후 맞춘 채로 남은 서식을 고침 보고로 삼지 않는다.</summary>
    public static void AgentSaving(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Compare treats a file written within 30 seconds of this time as the agent's own save.
        try { Locked(() => { var r = Load(ReceiptFile(path)); if (r == null) return false; r.AgentSaved = DateTime.Now; Store(ReceiptFile(path), r); return true; }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>비교가 예외로 끝난 이유 — 비었으면 끝까지 읽은 것이다.</summary>
    public static string? LastError { get; private set; }

    /// <summary>드러난 고침을 돌려주고 JSONL에도 남긴다.</summary>
    public static List<FormCorrection> Compare(string path)
    {
        // LastError is cleared first. I/O, access, invalid-data and XML errors become "TypeName:
        // message" with an empty result; other exceptions propagate. The mutex is held for the
        // whole comparison, including read retries.
        try { LastError = null; return Locked(() => CompareLocked(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException)
        { LastError = e.GetType().Name + ": " + e.Message; return []; }
    }

    private static List<FormCorrection> CompareLocked(string path)
    {
        string file = ReceiptFile(path);
        var receipt = Load(file);
        if (receipt == null || !File.Exists(path)) return [];

        // 지문은 마지막 변경 시각과 크기다 — 파일을 읽지 않고 '같은 저장'을 가른다.
        var fi = new FileInfo(path);
        // Write time in ticks XORed with the length; it detects an unchanged file without reading
        // it.
        long stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
        if (stamp == receipt.ComparedStamp) return [];
        // 영수증 이후로 파일이 저장되지 않았다 — 비교하지 않고 지문만 남긴다.
        if (fi.LastWriteTime <= receipt.Updated)
        {
            receipt.ComparedStamp = stamp;
            Store(file, receipt);
            return [];
        }

        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Any extension other than .hwpx, in any case, only gets a status and the stamp, so it is
        // not reopened until the file changes.
        if (ext != ".hwpx")
        {
            // HWP 저장본은 비교하지 않는다 — 파일이 바뀔 때까지 다시 열지 않는다.
            receipt.Status = "HWP 저장본은 아직 비교하지 않습니다(HWPX만)";
            receipt.ComparedStamp = stamp;
            receipt.Compared = DateTime.Now;
            Store(file, receipt);
            return [];
        }

        // 다른 프로그램이 들고 있는 동안에는 공유해서 연다(짧은 재시도).
        HwpxLayoutModel read = null!;
        // Up to seven attempts: the first six IOExceptions each wait 500 ms, and the seventh
        // propagates to Compare and ends up in LastError.
        for (int attempt = 0; ; attempt++)
        {
            try { read = ReadShared(path); break; }
            catch (IOException) when (attempt < 6) { Thread.Sleep(500); }
        }

        string fp = Fingerprint(read);
        string docKey = Key(path);
        // 에이전트가 방금 저장했다면 맞춘 채로 남은 서식은 고침이 아니다.
        bool agentSave = receipt.AgentSaved is { } a && Math.Abs((fi.LastWriteTime - a).TotalSeconds) < 30;
        var signals = new List<FormCorrection>();
        var now = DateTime.Now;
        foreach (var entry in receipt.Entries)
        {
            // With no paragraph at the site at all, the entry is skipped and its Reported value
            // stays as it was.
            var (hit, matched) = Find(read, entry);
            if (hit == null) continue;
            var s = entry.Site;
            string kind, detail;
            List<LookChange> changes;
            if (!matched)
            {
                // 같은 글을 찾지 못했다 — 글자 수 변화만 남긴다.
                kind = "text";
                changes = [ new("length", entry.Look.Length.ToString(), hit.Text.Length.ToString()) ];
            }
            else
            {
                changes = Diff(entry.Look, FromHwpx(read, hit));
                kind = changes.Count == 0 ? "kept" : "style";
            }
            // Example: size changed from 10pt to 12pt gives "style:size=12pt"; no changes give
            // "kept:".
            detail = kind + ":" + string.Join(";", changes.Select(c => c.Field + "=" + c.To));
            if (entry.Reported == detail) continue; // 이전 측정과 같다
            // An unchanged result after an agent save is skipped before Reported is updated, so a
            // later save by someone else can still report it.
            if (kind == "kept" && agentSave) continue;
            bool first = entry.Reported == null;
            entry.Reported = detail;
            // Example: an entry first reported as a style change that reverts to the recorded look
            // updates Reported to "kept:" but emits no signal.
            if (kind == "kept" && !first) continue; // 유지는 처음 한 번만 보고한다
            // Batch starts at 1. The last value is the whole number of minutes since the entry was
            // recorded, never negative.
            signals.Add(new FormCorrection(now, docKey, fp, ext, entry.Tool, kind,
                s.Kind, s.Table, s.Row, s.Col, s.Paragraph,
                entry.Look.Role, entry.Look.Length, entry.Look.Marker, changes,
                1, (int)Math.Max(0, (now - entry.At).TotalMinutes)));
        }

        // 같은 표에서 같은 서식 고침이 몇 번 나왔는지(batch)를 붙인다.
        var stamped = signals.Select(s => s.Kind != "style" ? s : s with
        {
            Batch = signals.Count(o => o.Kind == "style" && o.Table == s.Table && o.Changes.SequenceEqual(s.Changes))
        }).ToList();

        if (stamped.Count > 0)
        {
            Directory.CreateDirectory(Root);
            // Appends to a file named by the current year and month (yyyy-MM.jsonl), one
            // serialized signal per line.
            File.AppendAllLines(Path.Combine(Root, $"{now:yyyy-MM}.jsonl"),
                stamped.Select(s => JsonSerializer.Serialize(s, Json)));
        }
        // The stamp and the updated Reported values are stored even when nothing was emitted, so
        // the same file state is not compared twice.
        receipt.ComparedStamp = stamp;
        receipt.Compared = now;
        receipt.Status = null;
        Store(file, receipt);
        return stamped;
    }

    /// <summary>
    /// Opens with read-write and delete sharing so an editor holding the file does not block the
    /// read. It copies the file to a uniquely named temp file, parses the copy and then deletes it,
    /// ignoring I/O errors on delete.
    /// </summary>
    private static HwpxLayoutModel ReadShared(string path)
    {
        string copy = Path.Combine(Path.GetTempPath(), $"jalvera-fc-{Guid.NewGuid():N}.hwpx");
        try
        {
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = File.Create(copy)) src.CopyTo(dst);
            return HwpxLayoutModel.Read(copy);
        }
        finally { try { File.Delete(copy); } catch (IOException) { } }
    }

    /// <summary>같은 위치에서 같은 지문의 문단을 먼저 찾고(줄 번호가 가까운 것), 없으면 같은 자리의
    /// 문단을 짝짓지 못한 것으로 돌려준다.</summary>
    private static (HwpxLayoutParagraph? Hit, bool Matched) Find(HwpxLayoutModel model, ReceiptEntry entry)
    {
        // A cell entry first searches paragraphs with the same table, cell, row and column, taking
        // the hash match nearest the recorded index.
        var s = entry.Site;
        if (s.Kind == "cell")
        {
            var cell = model.Paragraphs.Where(p => p.TableIndex == s.Table && p.CellIndex == s.Cell && p.Row == s.Row && p.Col == s.Col).ToList();
            var viaFp = cell.Where(p => Hash(p.Text) == entry.Look.Hash).OrderBy(p => Math.Abs(p.Index - s.Paragraph)).FirstOrDefault();
            // Only if that cell has no paragraphs at all does it accept any table paragraph with
            // the same row, column, index and hash.
            if (viaFp == null && cell.Count == 0)
                viaFp = model.Paragraphs.Where(p => p.TableIndex != null && p.Row == s.Row && p.Col == s.Col && p.Index == s.Paragraph && Hash(p.Text) == entry.Look.Hash).FirstOrDefault();
            if (viaFp != null) return (viaFp, true);
            // Unmatched: the paragraph at the recorded index in the cell is returned as text-only,
            // or null if there is none.
            return (cell.FirstOrDefault(p => p.Index == s.Paragraph), false);
        }
        // Body: the hash match with the nearest BodyIndex wins. With matches at 3 and 8 for a
        // recorded index of 5, index 3 is chosen (distance 2 against 3).
        var body = model.Paragraphs.Where(p => p.BodyIndex != null && Hash(p.Text) == entry.Look.Hash)
            .OrderBy(p => Math.Abs(p.BodyIndex!.Value - s.Paragraph)).FirstOrDefault();
        return body == null
            ? (model.Paragraphs.FirstOrDefault(p => p.BodyIndex == s.Paragraph), false)
            : (body, true);
    }

    // ----- 파일이 바뀌면 비교하고 결과를 알린다 -----

    public static event Action<string, IReadOnlyList<FormCorrection>>? Compared;

    /// <summary>
    /// One watcher per directory serves every watched document in it. Pending holds one debounce
    /// timer per path, and Watched holds the full paths that have receipts; Watched is guarded by
    /// the Watchers lock. All keys ignore letter case.
    /// </summary>
    private static readonly Dictionary<string, FileSystemWatcher> Watchers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Timer> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Watched = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>남아 있는 영수증의 문서를 감시하고, 만료된 영수증은 지운다.</summary>
    public static void StartWatching()
    {
        // Receipts last updated more than KeepDays ago are deleted. Each remaining document is
        // watched and compared 3 seconds later.
        try
        {
            string dir = Path.Combine(Root, "receipts");
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                var r = Load(file);
                if (r == null) continue;
                if (r.Updated < DateTime.Now.AddDays(-KeepDays)) { try { File.Delete(file); } catch (IOException) { } continue; }
                Watch(r.Path);
                Schedule(r.Path, 3000); // 꺼져 있던 동안의 저장도 한 번은 비교한다
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>문서가 있는 디렉터리를 감시한다.</summary>
    private static void Watch(string path)
    {
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        // A document whose directory does not exist is not watched. Watchers are never removed
        // once created.
        if (dir == null || !Directory.Exists(dir)) return;
        lock (Watchers)
        {
            Watched.Add(full);
            if (Watchers.ContainsKey(dir)) return;
            var w = new FileSystemWatcher(dir) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            // Changed, Created and Renamed all route to Changed with the new full path, so a save
            // made by writing another file and renaming it is noticed too.
            w.Changed += (_, e) => Changed(e.FullPath);
            w.Created += (_, e) => Changed(e.FullPath);
            w.Renamed += (_, e) => Changed(e.FullPath);
            w.EnableRaisingEvents = true;
            Watchers[dir] = w;
        }
    }

    private static void Schedule(string path, int delayMs)
    {
        lock (Pending)
        {
            // A pending timer is pushed back instead of duplicated, so a burst of events yields
            // one compare. Example: events at 0, 1.5 and 3 seconds compare once, at 5 seconds.
            if (Pending.TryGetValue(path, out var t)) { t.Change(delayMs, Timeout.Infinite); return; }
            Pending[path] = new Timer(_ =>
            {
                // The timer removes itself before comparing, so events during the compare schedule
                // a new one. Compared is raised on the timer thread even with an empty list.
                lock (Pending) { if (Pending.Remove(path, out var timer)) timer.Dispose(); }
                var signals = Compare(path);
                Compared?.Invoke(path, signals);
            }, null, delayMs, Timeout.Infinite);
        }
    }

    /// <summary>영수증이 있는 문서만 비교 대상이다 — 디렉터리 전체가 대상이 아니다.</summary>
    internal static void Changed(string changed)
    {
        // Events for other files in a watched directory are ignored; the full path must match a
        // watched document.
        lock (Watchers) { if (!Watched.Contains(changed)) return; }
        Schedule(changed, 2000);
    }

    // ----- 보고 -----

    /// <summary>기간·양식·종류로 고른 고침을 종류별로 세고, 자주 나온 서식 변경과 영수증 현황을 함께 돌려준다.</summary>
    public static object Report(int days, string? form, string? kind, int limit)
    {
        // Monthly files are read in name order. A month is skipped only if its name parses and the
        // start of the next month is before since. Lines that are not valid JSON are skipped, and
        // read-write sharing lets Compare append meanwhile.
        var since = DateTime.Now.AddDays(-days);
        var all = new List<FormCorrection>();
        if (Directory.Exists(Root))
            foreach (var file in Directory.GetFiles(Root, "????-??.jsonl").Order())
            {
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file) + "-01", "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var month)
                    && month.AddMonths(1) < since) continue; // 달 단위로 고른다
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                string? line;
                while ((line = reader.ReadLine()) != null)
                    try { var s = JsonSerializer.Deserialize<FormCorrection>(line, Json); if (s != null && s.At >= since) all.Add(s); }
                    catch (JsonException) { }
            }

        // A null form or kind means no filter on that field.
        var items = all.Where(s => (form == null || s.Form == form) && (kind == null || s.Kind == kind)).ToList();

        var receipts = new List<object>();
        string dir = Path.Combine(Root, "receipts");
        if (Directory.Exists(dir))
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                var r = Load(file);
                if (r != null)
                    receipts.Add(new { doc = Path.GetFileName(r.Path), entries = r.Entries.Count, updated = r.Updated, compared = r.Compared, status = r.Status });
            }

        // Each change of every style signal is counted by (field, from, to): paragraphs is the
        // number of signals, forms the number of distinct forms, and roles is counted with null as
        // "". The 30 most frequent are kept.
        var top = items.Where(s => s.Kind == "style")
            .SelectMany(s => s.Changes.Select(c => (s, c)))
            .GroupBy(x => (x.c.Field, x.c.From, x.c.To))
            .Select(g => new
            {
                field = g.Key.Field,
                from = g.Key.From,
                to = g.Key.To,
                paragraphs = g.Count(),
                forms = g.Select(x => x.s.Form).Distinct().Count(),
                roles = g.GroupBy(x => x.s.Role ?? "").ToDictionary(r => r.Key, r => r.Count())
            })
            .OrderByDescending(x => x.paragraphs)
            .Take(30)
            .ToList();

        // Kinds counts the filtered signals per kind. Recent holds the newest limit signals, and a
        // zero or negative limit gives none.
        return new
        {
            root = Root,
            days,
            total = items.Count,
            kinds = items.GroupBy(s => s.Kind).ToDictionary(g => g.Key, g => g.Count()),
            top,
            receipts,
            recent = items.OrderByDescending(s => s.At).Take(limit).ToList()
        };
    }
}
