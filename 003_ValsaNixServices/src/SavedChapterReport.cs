/*
 * Locates saved layout-audit bundles, downloads them from S3 when needed, and turns them into
 * layout reports graded against the saved PDF. Find looks in the local cache first and then in the
 * newest grade run folders. FetchAsync probes shard folders on S3 and copies a bundle into the
 * cache folder that Find checks first. Build reads a bundle, reusing a hashed layout cache when
 * its inputs match, and otherwise reads the model, places the saved lines and builds the page
 * outline. OriginalAsync resolves a number's source file through list files and a local manifest,
 * and every S3 call runs the aws CLI through Aws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNix.Services;

/// <summary>
/// S3에 모아 둔 검사 결과를 받아 보고서로 만든다.
/// </summary>
public static class SavedChapterReport
{
    /// <summary>
    /// Every S3 URL in this class, for bundles, list files and originals, is built from this
    /// bucket.
    /// </summary>
    public const string Bucket = "example-archive-bucket";

    /// <summary>
    /// Recomputed on each access under the user's local application data folder.
    /// </summary>
    public static string TruthDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "JalveRa", "outline-truth");

    /// <summary>
    /// Holds one folder per source, holding number.json, number.pdf and a number subfolder for each
    /// fetched bundle.
    /// </summary>
    public static string CacheDirectory => Path.Combine(TruthDirectory, "saved");

    /// <summary>캐시나 grade 폴더에서 해당 호수의 자료를 찾는다.</summary>
    public static string Find(string source, string number)
    {
        // The cache wins whenever it passes Complete, even if a grade run folder is newer.
        string cache = Path.Combine(CacheDirectory, source);
        if (Complete(cache, number)) return cache;
        string truth = Path.Combine(TruthDirectory, "grade");
        // Without a grade folder there is nothing else to search, so the caller gets null.
        if (!Directory.Exists(truth)) return null;
        // Run folders are tried newest-written first, and the first whose source subfolder passes
        // Complete is returned; null when none do.
        return Directory.EnumerateDirectories(truth)
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .Select(d => Path.Combine(d, source))
            .FirstOrDefault(run => Complete(run, number));
    }

    /// <summary>S3에서 자료 묶음을 받아 캐시에 둔다.</summary>
    public static async Task<string> FetchAsync(string source, string number,
        CancellationToken cancel = default)
    {
        // This is the same cache path Find checks first, so a fetched bundle that passes Complete
        // is found there afterwards.
        string run = Path.Combine(CacheDirectory, source);
        string shard = null;
        // Probes w0 to w5 and stops at the first shard whose listing output names number.json.
        for (int w = 0; w < 6 && shard == null; w++)
        {
            string mark = $"audit/{source}/w{w}/{number}.json";
            if ((await Aws(cancel, "s3", "ls", $"s3://{Bucket}/{mark}"))
                .Output.Contains(number + ".json", StringComparison.Ordinal)) shard = $"w{w}";
        }
        // No shard among the six probed lists the file, so nothing is downloaded.
        if (shard == null) throw new FileNotFoundException($"S3 audit/{source}/에 {number}장이 없습니다.");
        // Creates the number subfolder that fresh.hwpx and page-texts.json are copied into.
        Directory.CreateDirectory(Path.Combine(run, number));
        string from = $"s3://{Bucket}/audit/{source}/{shard}/";
        // Each pair maps an S3 key under the shard to a local path: the PDF and JSON go at the run
        // root and the other two under the number folder.
        foreach (var (key, target) in new[]
        {
            (number + ".pdf", number + ".pdf"),
            (number + "/fresh.hwpx", Path.Combine(number, "fresh.hwpx")),
            (number + "/page-texts.json", Path.Combine(number, "page-texts.json")),
            (number + ".json", number + ".json"),
        })
        {
            var r = await Aws(cancel, "s3", "cp", from + key, Path.Combine(run, target), "--only-show-errors");
            // page-texts.json is optional, so its failure is ignored; any other failed copy throws
            // with the CLI output, leaving earlier copies in place.
            if (r.ExitCode != 0 && !key.EndsWith("page-texts.json", StringComparison.Ordinal))
                throw new IOException("S3에서 " + key + "를 받지 못했습니다: " + r.Output.Trim());
        }
        return run;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when deserializing
    /// items, pages and print setup.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    // 한글이 보고한 쪽 수가 없을 때 줄이 놓인 마지막 쪽 번호를 쪽 수로 쓴다.
    public static bool PageCountFromLines { get; set; } = true;

    /// <summary>
    /// A bundle counts as complete with its JSON, fresh.hwpx and a non-empty PDF; page-texts.json
    /// is not required.
    /// </summary>
    internal static bool Complete(string run, string n) => File.Exists(Path.Combine(run, n + ".json"))
        && File.Exists(Path.Combine(run, n, "fresh.hwpx"))
        && File.Exists(Path.Combine(run, n + ".pdf")) && new FileInfo(Path.Combine(run, n + ".pdf")).Length > 0;

    /// <summary>
    /// OutlinePages is the element count of the saved outline array, and Numbers holds the
    /// integer-valued properties ReadRun did not recognise.
    /// </summary>
    public sealed record SavedRun(string Document, List<LayoutAuditParagraph> Items,
        int OutlinePages, bool Verified, List<LayoutAuditPage> Pages,
        Dictionary<string, long> Numbers, int? HancomPageCount)
    {
        public PrintSetup? PdfPrintSetup { get; init; }
    }

    /// <summary>보고서를 만들 때 함께 얻는 저장된 줄과 확인한 쪽 수.</summary>
    public static (List<LayoutAuditParagraph> Items, int Pages) SavedLines(
        HwpxLayoutModel model, SavedRun saved, string pageTextsFile)
    {
        // Starts from the saved items; they are replaced only when page texts are applied below.
        var items = saved.Items;
        // Highest page number on any saved line; paragraphs with null Lines add nothing, and with
        // no lines at all the result is 0.
        int lastShelved = items.SelectMany(i => i.Lines ?? Array.Empty<LayoutAuditLine>())
            .Select(l => l.Page).DefaultIfEmpty().Max();
        // Page count preference: Hancom's count, then the last line page if the switch is on and
        // it is positive, then the saved outline length. With no Hancom count, lines up to page 7
        // and 8 outline pages, the result is 7, or 8 with the switch off.
        int pages = saved.HancomPageCount ?? (PageCountFromLines && lastShelved > 0
            ? lastShelved : saved.OutlinePages);
        // Page texts are applied only to unverified runs; the "full" array must exist, null
        // entries become empty strings, and its length becomes the page count.
        if (pageTextsFile != null && File.Exists(pageTextsFile) && !saved.Verified)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(pageTextsFile));
            var full = doc.RootElement.GetProperty("full").EnumerateArray()
                .Select(t => t.GetString() ?? "").ToList();
            items = HancomPagePlacement.Apply(model, items, full);
            pages = full.Count;
        }
        return (items, pages);
    }

    /// <summary>
    /// Reads a bundle folder laid out as Complete expects and produces a report; with useCache
    /// false the layout cache is neither read nor written, and grading runs with caching off.
    /// </summary>
    public static LayoutAuditReport Build(string run, string number, bool useCache = true)
    {
        SavedRun saved;
        string json = Path.Combine(run, number + ".json");
        string fresh = Path.Combine(run, number, "fresh.hwpx");
        string pdf = Path.Combine(run, number + ".pdf");
        var clock = Stopwatch.StartNew();
        string textsFile = Path.Combine(run, number, "page-texts.json");
        // page-texts.json이 없으면 HancomPagePlacement를 건너뛰어 결과가 달라진다. 그래서 파일 유무도 키에 넣는다.
        string Inputs() => RegradeCache.Hash(new
        {
            fresh = RegradeCache.HashFile(fresh), json = RegradeCache.HashFile(json),
            texts = File.Exists(textsFile) ? RegradeCache.HashFile(textsFile) : null,
            code = typeof(PageOutlineBuilder).Assembly.ManifestModule.ModuleVersionId,
            a = RegradeCache.Switches(typeof(PageOutlineBuilder)),
            b = RegradeCache.Switches(typeof(HwpxLayoutModel)),
            c = RegradeCache.Switches(typeof(HancomPagePlacement)),
            d = RegradeCache.Switches(typeof(HancomTextWidth)),
            table = Environment.GetEnvironmentVariable("JALVERA_FONT_TABLE"),
            env = RegradeCache.LayoutEnvironment, culture = System.Globalization.CultureInfo.CurrentCulture.Name,
        });
        // Missing counters read as 0, and the long value is cast to int.
        int Int(string name) => (int)saved.Numbers.GetValueOrDefault(name);
        // The key is taken before any work so it can be compared with a fresh key once the layout
        // is built.
        string inputs = Inputs();
        RegradeDiagnostics.Report("layout-key", clock, null);
        clock.Restart();
        CachedLayout cached = null;
        // On a miss or with caching off, cached stays null and the full build runs.
        if (useCache) RegradeCache.TryRead("layout", inputs, out cached);
        IReadOnlyList<PageOutline> outline;
        List<LayoutAuditParagraph> items;
        GradeResult grade;
        if (cached != null)
        {
            // The cached SavedRun already carries the placed lines, so SavedLines is not run
            // again.
            saved = cached.Saved;
            outline = cached.Outline;
            RegradeDiagnostics.Report("layout-cache", clock, "hit");
        }
        else
        {
            var model = HwpxLayoutModel.Read(fresh);
            RegradeDiagnostics.Report("model", clock, null);
            clock.Restart();
            // A copy that Hancom did not lay out to the end stops the build before the JSON is
            // read.
            if (!DocumentLayoutAudit.FullyLaidOut(model)) throw new InvalidOperationException("저장된 사본이 한글에서 끝까지 조판되지 않았습니다.");
            saved = ReadRun(json);
            var (lines, pages) = SavedLines(model, saved, textsFile);
            RegradeDiagnostics.Report("saved-lines", clock, null);
            clock.Restart();
            // The outline uses the placed lines and the page count from SavedLines, not the raw
            // saved items.
            outline = PageOutlineBuilder.Build(model, lines, pages);
            RegradeDiagnostics.Report("outline", clock, null);
            clock.Restart();
            // 저장된 PDF 인쇄 설정이 있으면 모든 쪽에 그것을 쓴다.
            if (saved.PdfPrintSetup is PrintSetup actualPrint)
            {
                // Each page is copied with its print setup replaced, so every page shares the
                // PDF's setup.
                outline = outline.Select(p => p with { Print = actualPrint }).ToList();
            }
            // Stores the placed lines so both the cache entry and the report carry them.
            saved = saved with { Items = lines };
            // Writes only if the inputs hash the same as before the build, so a file changed
            // mid-build is not stored under the old key.
            if (useCache && Inputs() == inputs)
            {
                RegradeCache.Write("layout", inputs, new CachedLayout(saved, outline));
            }
        }
        items = saved.Items;
        // Checked after both paths, so an empty cached outline fails too.
        if (outline.Count == 0) throw new InvalidOperationException("쪽윤곽이 만들어지지 않았습니다.");
        grade = null;
        // Any grading exception is swallowed and the report is returned with a null Grade.
        try { grade = OutlineGrader.Grade(outline, pdf, false, useCache); } catch (Exception) { }
        // Counter names are looked up case-insensitively in Numbers; the two timings stay long and
        // default to 0.
        return new LayoutAuditReport(saved.Document, saved.Pages,
            Int("tables"), Int("paragraphs"), Int("lines"), Int("matched"), Int("mismatched"), Int("notRead"),
            saved.Numbers.GetValueOrDefault("snapshotMs"), saved.Numbers.GetValueOrDefault("comMs"), items)
        { Outline = outline, PdfPath = pdf, PdfPrintSetup = saved.PdfPrintSetup, Grade = grade, Verified = saved.Verified,
            HancomPageCount = saved.HancomPageCount, Timings = "저장된 정답 결과에서" };
    }

    private sealed record CachedLayout(SavedRun Saved, IReadOnlyList<PageOutline> Outline);

    /// <summary>저장된 호수의 원본을 로컬 캐시 또는 S3에서 받아 돌려 준다.</summary>
    public static async Task<string> OriginalAsync(string source, string number,
        CancellationToken cancel = default)
    {
        // Ensures the cache folder exists before list files are downloaded into it.
        Directory.CreateDirectory(CacheDirectory);
        string truthSource = source, truthNumber = number;
        // For these sources the number is first translated through a tab-separated map whose rows
        // are number, truth source and truth number.
        if (source.StartsWith("truth-X", StringComparison.OrdinalIgnoreCase))
        {
            // _map-<source>.tsv에서 호수별 truth 묶음과 호수를 찾는다.
            var mapLines = await RemoteFile($"_map-{source}.tsv", cancel);
            var mapRow = mapLines?.Select(l => l.Split('\t'))
                .FirstOrDefault(c => c.Length >= 3 && c[0] == number);
            // Null when the map cannot be fetched or has no row with at least three cells for this
            // number.
            if (mapRow == null) return null;
            truthSource = mapRow[1];
            truthNumber = mapRow[2];
        }
        // The jobs list is indexed by the truth number as a zero-based line: "3" selects the
        // fourth line; non-numeric or out-of-range numbers return null.
        var jobs = await RemoteFile($"_jobs-{truthSource}.txt", cancel);
        if (jobs == null || !int.TryParse(truthNumber, out int index) || index < 0 || index >= jobs.Length)
            return null;
        string piece = jobs[index].Trim();
        // Entries under local/ are resolved through the local manifest instead of S3: the first
        // row whose first cell equals the file stem decides, and its third cell is returned only
        // if that file exists.
        if (piece.StartsWith("local/", StringComparison.OrdinalIgnoreCase))
        {
            string local = Path.GetFileNameWithoutExtension(piece);
            string manifest = Path.Combine(TruthDirectory, "manifest", "manifest-local.csv");
            if (!File.Exists(manifest)) return null;
            foreach (string row in File.ReadLines(manifest))
            {
                var cells = CsvCells(row);
                if (cells.Count >= 3 && cells[0] == local) return File.Exists(cells[2]) ? cells[2] : null;
            }
            return null;
        }
        // Cached under the requested source and number, not the mapped truth ones, keeping the job
        // entry's extension.
        string dest = Path.Combine(CacheDirectory, source, number,
            "original" + Path.GetExtension(piece));
        // An existing download is reused without contacting S3.
        if (!File.Exists(dest))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            if ((await Aws(cancel, "s3", "cp", $"s3://{Bucket}/{piece}", dest, "--only-show-errors")).ExitCode != 0)
                return null;
        }
        return File.Exists(dest) ? dest : null;
    }

    /// <summary>
    /// Splits one CSV line: commas inside quotes stay in the value and a doubled quote there yields
    /// one quote. For a,"b,""c""",d the cells are a, b,"c" and d; an empty line gives one empty
    /// cell.
    /// </summary>
    private static List<string> CsvCells(string row)
    {
        var cells = new List<string>();
        var value = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < row.Length; i++)
        {
            char c = row[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < row.Length && row[i + 1] == '"') { value.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else value.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(value.ToString()); value.Clear(); }
            else value.Append(c);
        }
        cells.Add(value.ToString());
        // Removes a leading U+FEFF mark from the first cell so it can compare equal to a plain
        // key.
        if (cells.Count > 0) cells[0] = cells[0].TrimStart('\uFEFF');
        return cells;
    }

    /// <summary>S3 audit 폴더의 목록 파일을 캐시에 받아 줄 단위로 돌려준다.</summary>
    private static async Task<string[]> RemoteFile(string name, CancellationToken cancel)
    {
        // A list file once downloaded is reused from the cache on every later call.
        string local = Path.Combine(CacheDirectory, name);
        if (!File.Exists(local)
            && (await Aws(cancel, "s3", "cp",
                $"s3://{Bucket}/audit/{name}",
                local, "--only-show-errors")).ExitCode != 0)
            return null;
        return File.Exists(local) ? await File.ReadAllLinesAsync(local, cancel) : null;
    }

    /// <summary>
    /// Runs the aws CLI with the given arguments plus a fixed region, returning the exit code and
    /// stdout followed by stderr.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> Aws(CancellationToken cancel,
        params string[] args)
    {
        var psi = new ProcessStartInfo("aws")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--region");
        psi.ArgumentList.Add("ap-northeast-2");
        // Makes the CLI's Python runtime use UTF-8, so Korean text in output decodes consistently.
        psi.Environment["PYTHONUTF8"] = "1";
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("aws CLI를 실행하지 못했습니다.");
        // Both streams are read while the process runs, so a full pipe cannot block it before it
        // exits.
        var output = process.StandardOutput.ReadToEndAsync(cancel);
        var error = process.StandardError.ReadToEndAsync(cancel);
        await process.WaitForExitAsync(cancel);
        return (process.ExitCode, (await output) + (await error));
    }

    /// <summary>저장된 검사 결과 JSON을 읽어 SavedRun으로 만든다.</summary>
    public static SavedRun ReadRun(string json)
    {
        // The reader accepts trailing commas and skips comments in the saved JSON.
        byte[] bytes = File.ReadAllBytes(json);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
        { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        // The document name falls back to the file's stem when the JSON has no string "document".
        string document = Path.GetFileNameWithoutExtension(json);
        var items = new List<LayoutAuditParagraph>();
        var pages = new List<LayoutAuditPage>();
        // Counter names are matched case-insensitively when Build looks them up.
        var numbers = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        int outlinePages = 0;
        // Stays true unless the "verified" value is the literal false.
        bool verified = true;
        int? count = null;
        PrintSetup? pdfPrint = null;
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new InvalidDataException("저장된 보고서가 JSON 객체가 아닙니다.");
        // Reading stops at the first token that is not a property name, normally the object's
        // closing brace.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string name = reader.GetString();
            // Moves the reader onto the property's value before the switch inspects it.
            reader.Read();
            // Property names match case-insensitively, while unknown ones keep their original
            // spelling in Numbers.
            switch (name.ToLowerInvariant())
            {
                case "document": if (reader.TokenType == JsonTokenType.String) document = reader.GetString(); else ReadOther(ref reader, name, numbers); break;
                case "items": items = JsonSerializer.Deserialize<List<LayoutAuditParagraph>>(ref reader, Options) ?? new(); break;
                case "pages": if (reader.TokenType != JsonTokenType.StartArray) { ReadOther(ref reader, name, numbers); break; }
                    pages = JsonSerializer.Deserialize<List<LayoutAuditPage>>(ref reader, Options) ?? new(); break;
                case "outline":
                    if (reader.TokenType != JsonTokenType.StartArray) { ReadOther(ref reader, name, numbers); break; }
                    // Only counts the outline's elements, skipping each without deserializing it.
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) { outlinePages++; reader.Skip(); }
                    break;
                case "pdfprintsetup": pdfPrint = JsonSerializer.Deserialize<PrintSetup?>(ref reader, Options); break;
                // Any token other than false, including true, null or a string, counts as
                // verified.
                case "verified": verified = reader.TokenType != JsonTokenType.False; break;
                case "hancompagecount": if (reader.TokenType != JsonTokenType.Number) { ReadOther(ref reader, name, numbers); break; }
                    // An integer that does not fit in int makes GetInt32 throw.
                    count = reader.GetInt32(); break;
                default: ReadOther(ref reader, name, numbers); break;
            }
        }
        return new SavedRun(document, items, outlinePages, verified, pages, numbers, count)
        { PdfPrintSetup = pdfPrint };
    }

    /// <summary>알려지지 않은 속성은 정수면 기록하고 아니면 건너뛴다.</summary>
    private static void ReadOther(ref Utf8JsonReader reader, string name, Dictionary<string, long> numbers)
    {
        // Stores integer values under their name, a later duplicate overwriting an earlier one;
        // fractional or oversized numbers and other values are skipped past.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long number)) numbers[name] = number; else reader.Skip();
    }
}
