/*
 * Caches PDF analysis results on disk so that separate processes can share them. AnalysisCore
 * hashes the PDF and builds a key from that hash, the PDF library assembly names, the epoch
 * switches and the page geometry. It then tries TryRead and Stale, and on a miss holds a named
 * mutex for that key, reads again, and otherwise runs Analyse, optionally repeating it until the
 * digests agree. Write stores the result and NewEntries records it. Each entry is gzipped JSON
 * framed by a marker, the key, a length and a SHA-256 digest, and all of these are checked on
 * read.
 */
using System.Collections.Concurrent;

namespace ValsaNix.Services;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Persistent cross-process cache for options-invariant intermediate results, keyed
/// by content hashes. Its scope is PDF analysis; processes that need the same entry
/// wait for each other under a named mutex.
/// </summary>
public static class RegradeCache
{
    public const string AnalyzerVersion = "pdf-analysis-v30";

    /// <summary>
    /// This goes into the epoch field of AnalysisKey. Changing it moves every analysis to new keys,
    /// so existing entries are simply no longer found.
    /// </summary>
    internal const string KeyEpoch = "pdf-analysis-v29";

    // Entries below this go through the BandStrips check in Stale; at this
    // version the band verification is skipped on a hit.
    internal const int BandsVersionNow = 30;

    /// <summary>
    /// The environment variable wins when it is set. A change made at run time redirects every
    /// later PathFor.
    /// </summary>
    public static string DirectoryPath { get; set; } = Environment.GetEnvironmentVariable("JALVERA_REGRADE_CACHE")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreRel", "JalveRa", "regrade-cache");

    /// <summary>
    /// Used for payloads, DataDigest and HashLayout, so cached data and these digests include the
    /// re-added ignored properties.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = CacheJson();

    // Properties of OutlineLine and OutlinePicture that are always ignored are
    // written again under a "cache"-prefixed name, so cached payloads keep them.
    private static JsonSerializerOptions CacheJson()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(OutlineLine) && info.Type != typeof(OutlinePicture)) return;
            foreach (PropertyInfo p in info.Type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite
                    && p.GetCustomAttribute<JsonIgnoreAttribute>()?.Condition == JsonIgnoreCondition.Always))
            {
                // A property Foo marked JsonIgnore with Condition Always is serialized again as
                // "cacheFoo", read and written through reflection.
                var added = info.CreateJsonPropertyInfo(p.PropertyType, "cache" + p.Name);
                added.Get = o => p.GetValue(o);
                added.Set = (o, v) => p.SetValue(o, v);
                info.Properties.Add(added);
            }
        });
        // IncludeFields lets public fields, such as tuple items, round-trip. Getter-only
        // properties are dropped.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            TypeInfoResolver = resolver,
        };
    }

    internal static string HashLayout(PageOutline page)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(page, Json)));

    public static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Serializing as object uses the runtime type, so every member of an anonymous key object
    /// counts. KeyJson, not Json, is used here.
    /// </summary>
    public static string Hash(object value)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes<object>(value, KeyJson)));

    /// <summary>
    /// Static bool properties A=false and B=true give "A=False;B=True", sorted by name.
    /// </summary>
    public static string Switches(Type type)
        => string.Join(";", type.GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(bool) && p.CanRead)
            .OrderBy(p => p.Name)
            .Select(p => p.Name + "=" + p.GetValue(null)));

    /// <summary>
    /// Keys are hex hashes. Their first two characters pick a subfolder, giving kind/AB/AB….bin.
    /// </summary>
    internal static string PathFor(string kind, string key)
        => Path.Combine(DirectoryPath, kind, key.Substring(0, 2), key + ".bin");

    // Entry layout: marker, key, payload length, SHA-256 of the payload, gzipped JSON payload.
    internal static bool TryRead<T>(string kind, string key, out T value)
    {
        value = default!;
        try
        {
            string path = PathFor(kind, key);
            if (!File.Exists(path)) return false;
            using FileStream stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (reader.ReadString() != "MELNOTOR-CACHE-1" || reader.ReadString() != key) return false;
            int length = reader.ReadInt32();
            // Payloads up to 536870912 bytes are accepted. The bytes left must be exactly the
            // 32-byte digest plus the payload, so a truncated or padded file is a miss.
            if (length <= 0 || length > 536870912 || stream.Length - stream.Position != length + 32L) return false;
            byte[] digest = reader.ReadBytes(32);
            byte[] payload = reader.ReadBytes(length);
            // A digest mismatch means a corrupted payload and counts as a miss.
            if (!CryptographicOperations.FixedTimeEquals(digest, SHA256.HashData(payload))) return false;
            using var gzip = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress);
            value = JsonSerializer.Deserialize<T>(gzip, Json)!;
            // A JSON null payload is also treated as a miss.
            return value is not null;
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    internal static void Write<T>(string kind, string key, T value)
    {
        string? temp = null;
        try
        {
            string path = PathFor(kind, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name keeps concurrent writers apart. The final path is only ever
            // set by the Move, so a half-written file never sits there.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using var buffer = new MemoryStream();
            // The gzip stream is disposed before ToArray so that its final block is flushed.
            // leaveOpen keeps the buffer readable.
            using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
                JsonSerializer.Serialize(gzip, value, Json);
            byte[] payload = buffer.ToArray();
            using (FileStream file = File.Create(temp))
            using (var writer = new BinaryWriter(file))
            {
                writer.Write("MELNOTOR-CACHE-1");
                writer.Write(key);
                writer.Write(payload.Length);
                writer.Write(SHA256.HashData(payload));
                writer.Write(payload);
            }
            File.Move(temp, path, true);
            // Clearing temp marks success, so finally does not delete the file that was moved.
            temp = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            if (temp != null)
            {
                try { File.Delete(temp); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// A hash of the installed fonts, the machine and the user, computed once per process.
    /// </summary>
    internal static string LayoutEnvironment => FontStamp.Value;

    /// <summary>
    /// A SinceEpoch switch that is on is left out, so keys built before it existed still match.
    /// When it is off it appears as "Name=False".
    /// </summary>
    private static string EpochSwitches()
        => string.Join(";", typeof(PdfPrecisePlacement).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(bool) && p.CanRead
                && (!SinceEpoch.Contains(p.Name) || !(bool)p.GetValue(null)!))
            .OrderBy(p => p.Name)
            .Select(p => p.Name + "=" + p.GetValue(null)));

    /// <summary>
    /// With reuse off, any entry below BandsVersionNow is stale. With reuse on, current entries and
    /// entries without bands are kept. Older entries with bands are stale only if their band strips
    /// are uncovered, and any exception counts as stale.
    /// </summary>
    internal static bool Stale(PdfAnalysisData data, string pdf, IReadOnlyList<PageOutline> outline)
    {
        if (!AnalysisStageReuse) return data.BandsVersion < BandsVersionNow;
        if (data.BandsVersion >= BandsVersionNow || data.Bands is not { Count: > 0 } bands) return false;
        try
        {
            return PdfPrecisePlacement.BandStripsUncovered(pdf, outline.Select(p => (p.Width, p.Height)).ToList(),
                outline.Count, outline.FirstOrDefault()?.Print ?? default(PrintSetup), bands);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// A change to the PDF bytes, a library assembly name including its version, the switches, the
    /// page sizes or count, or the first page's print setup gives a new key.
    /// </summary>
    internal static string AnalysisKey(string pdfHash, IReadOnlyList<PageOutline> outline)
        => Hash(new
        {
            epoch = KeyEpoch,
            pdf = pdfHash,
            pdfPig = typeof(UglyToad.PdfPig.PdfDocument).Assembly.FullName,
            docnet = typeof(Docnet.Core.DocLib).Assembly.FullName,
            switches = EpochSwitches(),
            pages = outline.Select(p => new { width = p.Width, height = p.Height }),
            count = outline.Count,
            print = outline.FirstOrDefault()?.Print ?? default(PrintSetup),
        });

    /// <summary>
    /// Hashes the full serialized result. AnalysisCore compares these digests to tell whether
    /// repeated analyses agree.
    /// </summary>
    internal static string DataDigest(PdfAnalysisData data)
    {
        using var stream = new MemoryStream();
        JsonSerializer.Serialize(stream, data, Json);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    internal static (PdfAnalysisData, string, bool) Analysis(string pdf, IReadOnlyList<PageOutline> outline, bool cache)
    {
        // Skips the cache entirely and prints the first 16 hex characters of the digest with the
        // processor name ("?" if missing) and core count.
        if (AnalysisFresh)
        {
            var result = AnalysisCore(pdf, outline, false);
            string cpu = (Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")
                ?.GetValue("ProcessorNameString") as string ?? "?").Trim();
            Console.WriteLine($"analysis-fresh {DataDigest(result.Item1).Substring(0, 16)} cpu {cpu} cores {Environment.ProcessorCount}");
            return result;
        }
        return AnalysisCore(pdf, outline, cache);
    }

    private static (PdfAnalysisData, bool) Analyse(string pdf, IReadOnlyList<PageOutline> outline)
    {
        // The callbacks capture an image failure flag and the rule, path and ink maps.
        bool imageFailed = false;
        Dictionary<int, List<PdfRule>>? rules = null;
        Dictionary<int, List<(double, double, double, double)>>? paths = null;
        Dictionary<int, List<(double, double, double, double)?>>? ink = null;
        var read = PdfPrecisePlacement.ReadLettersImagesAndBands(pdf, outline.Select(p => (p.Width, p.Height)).ToList(),
            outline.Count, outline.FirstOrDefault()?.Print ?? default(PrintSetup),
            _ => imageFailed = true, r => rules = r, p => paths = p, k => ink = k);
        var data = new PdfAnalysisData(read.Item1, read.Item2, read.Item3, read.Item4, read.Item5)
        {
            ImagesReadFailed = imageFailed,
            Rules = rules,
            Paths = paths,
            ImageInk = ink,
            BandsVersion = BandsVersionNow,
        };
        // A band error or image failure makes the result incomplete. Incomplete results are
        // returned but never written.
        return (data, data.BandError == null && !imageFailed);
    }

    private static (PdfAnalysisData, string, bool) AnalysisCore(string pdf, IReadOnlyList<PageOutline> outline, bool cache)
    {
        var watch = Stopwatch.StartNew();
        string pdfHash = HashFile(pdf);
        string key = AnalysisKey(pdfHash, outline);
        // Records which PDF hash each key was built from.
        PdfOf[key] = pdfHash;
        RegradeDiagnostics.Report("pdf-key", watch, null);
        watch.Restart();
        PdfAnalysisData cached;
        if (cache && TryRead("pdf", key, out cached))
        {
            if (!Stale(cached, pdf, outline))
            {
                RegradeDiagnostics.Report("pdf-analysis", watch, "hit");
                return (cached, key, true);
            }
            // The cached entry is discarded and a fresh analysis follows. A stored BandsVersion of
            // 0 is reported as v29.
            Console.Error.WriteLine($"analysis-refresh {Path.GetFileName(pdf)}: bands v{(cached.BandsVersion == 0 ? 29 : cached.BandsVersion)} → v{BandsVersionNow}");
        }
        // The mutex is named per key, so only processes needing the same entry wait on each other.
        using var mutex = new Mutex(false, @"Local\JalveRaPdfCache-" + key);
        bool owned = false;
        try
        {
            if (cache)
            {
                // The wait is capped at ten minutes. A timeout leaves owned false, so the analysis
                // still runs but is not written. An abandoned mutex still grants ownership.
                try { owned = mutex.WaitOne(TimeSpan.FromMinutes(10)); }
                catch (AbandonedMutexException) { owned = true; }
            }
            // Another process may have written the entry while this one waited.
            if (cache && owned && TryRead("pdf", key, out cached) && !Stale(cached, pdf, outline))
            {
                RegradeDiagnostics.Report("pdf-analysis", watch, "hit-after-wait");
                return (cached, key, true);
            }
            var (data, complete) = Analyse(pdf, outline);
            bool agreed = true;
            // Example: digests A then B trigger a third read. A third A keeps the first result,
            // and a third B switches to the third result. A third C, or an incomplete third read,
            // means no agreement: nothing is written, but the first result is still returned.
            if (cache && owned && complete && AnalysisReadTwice)
            {
                string first = DataDigest(data);
                var (second, secondComplete) = Analyse(pdf, outline);
                if (!secondComplete || DataDigest(second) != first)
                {
                    var (third, thirdComplete) = Analyse(pdf, outline);
                    string thirdDigest = thirdComplete ? DataDigest(third) : "";
                    agreed = thirdDigest == first || secondComplete && thirdDigest == DataDigest(second);
                    if (agreed && thirdDigest != first) data = third;
                    Console.Error.WriteLine("analysis-unstable " + Path.GetFileName(pdf) + ": reads "
                        + (agreed ? "agree 2 of 3" : "all differ"));
                }
            }
            // Rehashing ensures the PDF did not change during the analysis, so the stored data
            // belongs to its key.
            if (cache && owned && complete && agreed && HashFile(pdf) == pdfHash)
            {
                Write("pdf", key, data);
                NewEntries.Note("pdf", key, pdfHash);
            }
            RegradeDiagnostics.Report("pdf-analysis", watch, cache ? "miss" : "bypass");
            return (data, key, complete);
        }
        finally
        {
            // Release only when owned, because ReleaseMutex throws for a thread that does not hold
            // the mutex.
            if (owned) mutex.ReleaseMutex();
        }
    }

    private static readonly JsonSerializerOptions KeyJson = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    internal static readonly ConcurrentDictionary<string, string> PdfOf = new();

    // Stamp of the installed fonts: font files (path, size, time) and the
    // registry font tables, together with the machine and user.
    private static readonly Lazy<string> FontStamp = new(() =>
    {
        var files = new List<object>();
        foreach (string dir in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts), // %WINDIR%\Fonts
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts"), // per-user
        }.Where(Directory.Exists))
            foreach (string f in Directory.EnumerateFiles(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(f);
                files.Add(new { path = info.FullName, size = info.Length, time = info.LastWriteTimeUtc.Ticks });
            }
        var registry = new List<string>();
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            using (RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                // A missing font table under either root is skipped.
                if (key is null) { continue; }
                foreach (string name in key.GetValueNames().OrderBy(n => n, StringComparer.Ordinal))
                    registry.Add(root.Name + name + "=" + key.GetValue(name));
            }
        return Hash(new
        {
            machine = Environment.MachineName,
            user = Environment.UserName,
            files,
            registry,
        });
    });

    // Switches named here are left out of the analysis key while they are on.
    private static readonly HashSet<string> SinceEpoch = new(["BandColouredGroundLightEdge"]);

    // Off: entries older than BandsVersionNow are stale. On: such entries are
    // checked against the band strips of the PDF.
    public static bool AnalysisStageReuse { get; set; }
        = !Environment.GetCommandLineArgs().Contains("--no-analysis-stage-reuse");

    // Analyses without the cache and prints a digest of the result with the CPU.
    internal static readonly bool AnalysisFresh = Environment.GetCommandLineArgs().Contains("--analysis-fresh");

    // Before writing an entry, the analysis is read again; if the reads differ,
    // a third read decides, and nothing is written when all three differ.
    public static bool AnalysisReadTwice { get; set; }
        = !Environment.GetCommandLineArgs().Contains("--no-analysis-read-twice");
}

/// <summary>Records the cache entries written by this process.</summary>
internal static class NewEntries
{
    /// <summary>
    /// When this is null or empty, Note does nothing.
    /// </summary>
    private static readonly string? Index =
        Environment.GetEnvironmentVariable("JALVERA_REGRADE_NEW_INDEX");
    private static readonly object Gate = new();

    /// <summary>Appends "kind, key, PDF hash" of a written entry to the index file, when one is set.</summary>
    internal static void Note(string kind, string key, string pdfHash)
    {
        if (string.IsNullOrEmpty(Index)) return;
        // The lock serializes appends within this process only. Each line is tab-separated.
        lock (Gate)
            File.AppendAllText(Index, $"{kind}\t{key}\t{pdfHash}{Environment.NewLine}");
    }
}
