/*
 * Keeps one JSON authorship manifest per document under Root/authorship, with the file named by a
 * hash of the document's full path. Register builds ranges from a job's changes after checking
 * each one against a fresh snapshot. Import admits a portable manifest once it passes fingerprint,
 * uniqueness and per-range checks. Both persist through AtomicWrite, which a static per-path lock
 * serializes across all instances. Read reloads a manifest and checks its version and path, and
 * Export revalidates every stored range against the current snapshot before writing the portable
 * form.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaNix.Services;

public sealed class AuthoredRangeStore
{
    /// <summary>
    /// Static, so every store instance shares it; keys are full paths compared case-insensitively,
    /// so differently spelled paths to one file share one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileGates = new(StringComparer.OrdinalIgnoreCase);
    internal static object FileGate(string path) => FileGates.GetOrAdd(Path.GetFullPath(path), _ => new object());
    public string Root { get; }
    public AuthoredRangeStore(string? root = null) => Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "LiveDocuments");
    /// <summary>
    /// Uppercasing before hashing makes case variants of a path map to the same 64-character hex
    /// file name.
    /// </summary>
    internal static string PathKey(string path) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
    public AuthoredManifest? Read(string path)
    {
        var file = Path.Combine(Root, "authorship", PathKey(path) + ".json");
        if (!File.Exists(file)) return null;
        // Sharing Write and Delete lets AtomicWrite replace the file while a reader holds it open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var m = JsonSerializer.Deserialize<AuthoredManifest>(stream, Json) ?? throw new InvalidDataException("Invalid authorship metadata");
        // Rejects a manifest whose recorded path differs from the requested one even though the
        // hashed file name matched.
        if (m.Version != 1 || !SamePath(m.DocumentPath, path)) throw new InvalidDataException("Authorship path mismatch");
        return m;
    }
    public AuthoredManifest Register(OriginalFormJob job, string path, OriginalFormSnapshot snapshot)
    {
        var ranges = job.Changes.SelectMany(c =>
        {
            // Single throws if the table or cell is missing or duplicated in the snapshot or job.
            var cell = snapshot.Tables.Single(t => t.Index == c.TableIndex).Cells.Single(x => x.Index == c.CellIndex);
            var expected = job.Tables.Single(t => t.Index == c.TableIndex).Cells.Single(x => x.Index == c.CellIndex);
            if (cell.Text != c.Text || cell.Row != c.Row || cell.Col != c.Col || cell.RowSpan != expected.RowSpan || cell.ColSpan != expected.ColSpan) throw new InvalidDataException("Authorship import content/geometry mismatch");
            // Mode "edit" yields zero or more edited-span ranges; "insert-empty" yields one
            // cell-text range, and any other mode yields one selected-choice range.
            if (c.Mode == "edit") return EditedSpans(c, cell);
            return new[] { new AuthoredRange(c.Id, c.TableIndex, c.CellIndex, cell.Row, cell.Col, cell.RowSpan, cell.ColSpan, c.Mode == "insert-empty" ? "cell-text" : "selected-choice", cell.Text, c.Paragraph, c.Offset, c.SelectionLength) };
        }).ToArray();
        // Checked before anything is written, so a duplicate leaves the stored manifest unchanged.
        if (ranges.Select(r => r.Id).Distinct().Count() != ranges.Length) throw new InvalidDataException("Duplicate authored range");
        var m = new AuthoredManifest(1, Path.GetFullPath(path), job.OriginalSha256, DateTimeOffset.UtcNow, ranges);
        AtomicWrite(Path.Combine(Root, "authorship", PathKey(path) + ".json"), m);
        return m;
    }
    /// <summary>
    /// Within each paragraph, spans are taken in offset order, and shift carries the length change
    /// of earlier spans so offsets point into the edited text. For example, a span at 2 of length 3
    /// replaced by "ab" gives offset 2 and length 2 with shift -1, so a later span at 10 replaced
    /// by "xyz" gives offset 9 and length 3. Pure deletions add no range but still move the shift,
    /// and i numbers ids across all paragraphs.
    /// </summary>
    private static IEnumerable<AuthoredRange> EditedSpans(OriginalFormChange c, OriginalFormCell cell)
    {
        var i = 0;
        foreach (var group in c.Spans.GroupBy(s => s.Paragraph))
        {
            var shift = 0;
            foreach (var span in group.OrderBy(s => s.Offset))
            {
                if (span.Replacement.Length > 0) yield return new AuthoredRange($"{c.Id}:{i++}", c.TableIndex, c.CellIndex, cell.Row, cell.Col, cell.RowSpan, cell.ColSpan, "edited-span", cell.Text, span.Paragraph, span.Offset + shift, span.Replacement.Length);
                shift += span.Replacement.Length - span.Length;
            }
        }
    }
    public void Export(string path, string exportPath, OriginalFormSnapshot snapshot)
    {
        var manifest = Read(path) ?? throw new InvalidOperationException("No authorship history to export");
        foreach (var r in manifest.Ranges) ValidateRange(r, snapshot);
        // CreateNew makes the export fail rather than overwrite an existing file.
        using var output = new FileStream(Path.GetFullPath(exportPath), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(output, new PortableAuthoredManifest(1, snapshot.OriginalSha256, manifest.SourceSha256, manifest.Ranges), Json); output.Flush(true);
    }
    public AuthoredManifest Import(string path, string importPath, OriginalFormSnapshot snapshot)
    {
        // The size cap is checked before the whole file is read into memory.
        if (new FileInfo(importPath).Length > 8 * 1024 * 1024) throw new InvalidDataException("Authorship manifest too large");
        var portable = JsonSerializer.Deserialize<PortableAuthoredManifest>(File.ReadAllText(importPath), Json) ?? throw new InvalidDataException("Invalid portable authorship manifest");
        // Requires version 1, a matching document hash, at most 1000 ranges, unique ids and unique
        // (table, cell, paragraph, offset) positions. Several ranges may share a cell only when
        // every one of them is an edited-span.
        if (portable.Version != 1 || portable.DocumentSha256 != snapshot.OriginalSha256 || portable.Ranges.Count > 1000 || portable.Ranges.Select(r => r.Id).Distinct().Count() != portable.Ranges.Count || portable.Ranges.Select(r => (r.TableIndex, r.CellIndex, r.Paragraph, r.Offset)).Distinct().Count() != portable.Ranges.Count || portable.Ranges.GroupBy(r => (r.TableIndex, r.CellIndex)).Any(g => g.Count() > 1 && g.Any(r => r.Kind != "edited-span"))) throw new InvalidDataException("Portable authorship fingerprint/range mismatch");
        foreach (var r in portable.Ranges) ValidateRange(r, snapshot);
        var m = new AuthoredManifest(1, Path.GetFullPath(path), portable.SourceSha256, DateTimeOffset.UtcNow, portable.Ranges);
        AtomicWrite(Path.Combine(Root, "authorship", PathKey(path) + ".json"), m);
        return m;
    }
    public static void ValidateRange(AuthoredRange range, OriginalFormSnapshot snapshot)
    {
        // SingleOrDefault also throws if the snapshot holds duplicate table or cell indexes.
        var cell = snapshot.Tables.SingleOrDefault(t => t.Index == range.TableIndex)?.Cells.SingleOrDefault(c => c.Index == range.CellIndex) ?? throw new InvalidDataException("Authored target no longer exists");
        if (cell.Row != range.Row || cell.Col != range.Col || cell.RowSpan != range.RowSpan || cell.ColSpan != range.ColSpan || cell.Text != range.ExpectedCellText) throw new InvalidDataException("Authored range is stale: " + range.Id);
        if (range.Kind == "selected-choice")
        {
            var text = cell.Paragraphs?.ElementAtOrDefault(range.Paragraph) ?? throw new InvalidDataException("Authored paragraph missing");
            // A selected-choice range must lie inside its paragraph and start on the '■'
            // character.
            if (range.Offset < 0 || range.Length < 1 || range.Offset + range.Length > text.Length || text[range.Offset] != '■') throw new InvalidDataException("Authored selection moved");
        }
        else if (range.Kind == "edited-span")
        {
            var text = cell.Paragraphs?.ElementAtOrDefault(range.Paragraph) ?? throw new InvalidDataException("Authored paragraph missing");
            if (range.Offset < 0 || range.Length < 1 || range.Offset + range.Length > text.Length) throw new InvalidDataException("Authored selection moved");
        }
        else if (range.Kind != "cell-text") throw new InvalidDataException("Unknown authorship kind");
    }
    /// <summary>
    /// A null or empty path on either side counts as different.
    /// </summary>
    internal static bool SamePath(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Serializes to a uniquely named temp file beside the target, flushes it to disk, then swaps
    /// it in with Replace or Move. The finally block removes the temp file if serialization or the
    /// swap fails. The lock covers only this process.
    /// </summary>
    internal static void AtomicWrite<T>(string path, T value)
    {
        lock (FileGate(path))
        {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, value, Json); s.Flush(true); }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path, false);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
