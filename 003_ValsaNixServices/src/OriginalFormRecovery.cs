/*
 * Saves an original-form editing session as a JSON checkpoint and rebuilds a session from it
 * against a freshly verified snapshot. While open, the store holds an exclusive lock file beside
 * the checkpoint. Save writes a temporary file and moves it over the checkpoint, and Read enforces
 * size and schema limits. Restore re-imports valid drafts as a job and re-stages rejected ones,
 * mapping old draft ids to new ones by table and cell position. It then checks running executions
 * whose output exists and hands that history to the new session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace ValsaNix.Services;

/// <summary>
/// IncludedChangeIds hold new-session draft ids, and HadInterruptedWork is true when any stored
/// execution was running or interrupted.
/// </summary>
public sealed record OriginalFormRecovered(OriginalFormSession Session, string[] IncludedChangeIds, bool HadInterruptedWork);

/// <summary>Durable recovery checkpoint; holds an exclusive lease file while open.</summary>
public sealed class OriginalFormRecoveryStore : IDisposable
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreRel", "JalveRa", "OriginalForms");
    /// <summary>
    /// Opened with FileShare.None, so a second store on the same path fails to open until this one
    /// is disposed.
    /// </summary>
    readonly FileStream _lease;
    public string PathName { get; }
    readonly object _sync = new();
    public OriginalFormRecoveryStore(string path)
    {
        PathName = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        _lease = new FileStream(PathName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public void Save(OriginalFormSession session, IReadOnlyList<string> includedIds)
    {
        lock (_sync)
        {
            // Dispose closes the lease, which makes CanWrite false, so calls after disposal throw
            // here.
            ObjectDisposedException.ThrowIf(!_lease.CanWrite, this);
            var document = session.Checkpoint(includedIds);
            // The temporary file sits next to the checkpoint, named like "<path>.<32 hex
            // digits>.tmp", so the move stays within one directory.
            var temporary = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The size is checked after serializing, and Flush(true) pushes the bytes to disk
                // before the move, so an oversized or half-written file never replaces the
                // checkpoint.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, document, Options); if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Recovery checkpoint exceeds supported size"); stream.Flush(true); }
                // The move overwrites any earlier checkpoint; if it never runs, the finally block
                // removes the leftover temporary file.
                File.Move(temporary, PathName, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    public OriginalFormRecoveryDocument Read()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(!_lease.CanWrite, this);
            using var stream = File.OpenRead(PathName);
            // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, the same one Save enforces.
            if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Recovery checkpoint exceeds supported size");
            var document = JsonSerializer.Deserialize<OriginalFormRecoveryDocument>(stream, Options) ?? throw new InvalidDataException("Invalid recovery checkpoint");
            if (document.SchemaVersion != 1 || document.Snapshot.SchemaVersion != 1 || document.Drafts.Length > 1000 || document.Executions.Length > 1000) throw new InvalidDataException("Unsupported recovery checkpoint");
            return document;
        }
    }
    public void Dispose() { lock (_sync) _lease.Dispose(); }
    public static OriginalFormRecovered Restore(OriginalFormRecoveryDocument document, OriginalFormSnapshot freshSnapshot)
    {
        // Only the document version is checked here, so a caller may pass a document that did not
        // come from Read.
        if (document.SchemaVersion != 1 || !freshSnapshot.ComVerified) throw new InvalidDataException("Fresh COM verification is required for recovery");
        // Every draft needs a unique Id and a unique TargetId, so each target maps to exactly one
        // draft in the loop below.
        if (document.Drafts.Length > 1000 || document.Drafts.Select(d => d.Id).Distinct().Count() != document.Drafts.Length || document.Drafts.Select(d => d.TargetId).Distinct().Count() != document.Drafts.Length) throw new InvalidDataException("Duplicate recovery draft identity");
        var selected = document.IncludedChangeIds; var confirmed = document.ConfirmedChangeIds; var allIds = document.Drafts.Select(d => d.Id).ToHashSet();
        // Selected ids must be distinct and known. A confirmed list, when present, must be
        // non-empty, distinct and known, and hold the same set as the selection; sorting both
        // makes order irrelevant.
        if (selected.Distinct().Count() != selected.Length || selected.Any(id => !allIds.Contains(id)) || (confirmed != null && (confirmed.Length == 0 || confirmed.Distinct().Count() != confirmed.Length || confirmed.Any(id => !allIds.Contains(id)) || !confirmed.Order().SequenceEqual(selected.Order())))) throw new InvalidDataException("Invalid recovery selection");
        // Only drafts with status "valid" become job changes, and the output path is a throwaway
        // temporary file.
        var job = new OriginalFormJob { SchemaVersion = 1, OriginalPath = freshSnapshot.OriginalPath, OriginalSha256 = document.Snapshot.OriginalSha256, OutputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hwpx"), Tables = document.Snapshot.Tables, Changes = [.. document.Drafts.Where(d => d.Status == "valid").Select(d => d.Change ?? throw new InvalidDataException("Missing recovery change"))] };
        var session = OriginalFormJobImporter.Import(freshSnapshot, job);
        var mapping = new Dictionary<string, string>();
        foreach (var draft in document.Drafts)
        {
            var oldTarget = document.Snapshot.Targets.Single(t => t.Id == draft.TargetId);
            // The old target is matched to the fresh one by table and cell index; Single throws if
            // none or several match.
            var target = freshSnapshot.Targets.Single(t => t.TableIndex == oldTarget.TableIndex && t.CellIndex == oldTarget.CellIndex);
            OriginalFormDraft result;
            if (draft.Status == "valid")
            {
                result = session.List().Single(d => d.TargetId == target.Id);
                // An imported draft must come back exactly as stored, or the checkpoint no longer
                // matches the document.
                if (result.Mode != draft.Mode || result.Text != draft.Text || result.ExpectedText != draft.ExpectedText || result.SelectedChoice != draft.SelectedChoice) throw new InvalidDataException("Inconsistent recovery change");
            }
            else if (draft.Status == "rejected")
            {
                result = session.Stage(freshSnapshot.SnapshotId, target.Id, draft.Mode, draft.ExpectedText, draft.Text, draft.SelectedChoice);
                // A re-staged rejected draft must still be rejected against the fresh snapshot.
                if (result.Status != "rejected") throw new InvalidDataException("Recovery validation status changed");
            }
            else throw new InvalidDataException("Unknown recovery draft state");
            // This maps old draft ids to new-session ids for the executions, the confirmed list
            // and the selection.
            mapping.Add(draft.Id, result.Id);
        }
        var executions = document.Executions.Select(execution =>
        {
            if (execution.State != "running" || !File.Exists(execution.OutputPath)) return execution;
            try
            {
                var ids = execution.ChangeIds.Select(id => mapping[id]).ToArray();
                // The same changes and variant are prepared again into a temporary path, and the
                // existing output is verified against that preparation.
                OriginalFormOutputVerifier.Verify(session.Prepare(freshSnapshot.SnapshotId, ids, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hwpx"), execution.Variant), execution.OutputPath);
                return execution with { State = "saved", Result = new OriginalFormResult(true, Path.GetFullPath(execution.OutputPath), ids.Length, "", 0, freshSnapshot.OriginalSha256), Items = execution.ChangeIds.Select(id => new OriginalFormItemProgress(id, "saved")).ToArray() };
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException or ArgumentException) { return execution with { Error = "Interrupted output was not verified: " + ex.Message }; }
        }).ToArray();
        session.RestoreHistory(executions, confirmed, mapping);
        return new(session, selected.Select(id => mapping[id]).ToArray(), document.Executions.Any(e => e.State is "running" or "interrupted"));
    }
}
