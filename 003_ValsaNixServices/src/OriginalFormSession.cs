/*
 * Holds one editing session over a single fingerprinted snapshot of a form document, turning
 * proposed cell edits into validated drafts and then into save jobs for a "review" or "submission"
 * output. Drafts are staged and removed freely until BeginSave records a confirmed, ordinal-sorted
 * change set; from then on drafts are frozen and both variants must use that same set. FinishSave
 * runs the caller's executor outside the lock, while RecordItem tracks per-change progress and
 * Complete settles the final per-item states. All execution state is guarded by one lock, and
 * RestoreHistory rebuilds that state from a recovery document under remapped change IDs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ValsaNix.Services;

public sealed class OriginalFormSession
{
    /// <summary>
    /// Listed verbatim in the error for an unsupported mode, so it must stay in step with the mode
    /// branches in Stage.
    /// </summary>
    public static readonly string[] Modes = ["insert-empty", "checkmark", "edit"];
    private readonly Dictionary<string, OriginalFormDraft> _drafts = new();
    private readonly OriginalFormSnapshot _snapshot;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    private readonly object _executionLock = new();
    /// <summary>
    /// Null until the first BeginSave; once set it freezes drafts and pins the change set for both
    /// variants.
    /// </summary>
    private string[]? _confirmedChanges;
    /// <summary>
    /// Keyed by variant, so each variant gets at most one attempt per session; recovered saved
    /// receipts also land here.
    /// </summary>
    private readonly Dictionary<string, OriginalFormExecution> _executions = new();
    /// <summary>
    /// Lets FinishSave dispatch an execution only once, even if two callers race with the same ID.
    /// </summary>
    private readonly HashSet<string> _claimedExecutions = new();
    private readonly List<OriginalFormExecution> _previousExecutions = new();
    /// <summary>
    /// Case-insensitive full paths from recovered history; BeginSave refuses to write to any of
    /// them again.
    /// </summary>
    private readonly HashSet<string> _previousOutputPaths = new(StringComparer.OrdinalIgnoreCase);

    public OriginalFormSession(OriginalFormSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Replaces the caller's snapshot with one whose lists are fresh copies, so later changes
        // to the caller's lists do not reach the session.
        _snapshot = Read();
    }

    public string SnapshotId => _snapshot.SnapshotId;

    public IReadOnlyList<OriginalFormDraft> List() => _drafts.Values.ToArray();

    public OriginalFormRecoveryDocument Checkpoint(IReadOnlyList<string> includedIds)
    {
        lock (_executionLock)
        {
            // Rejects repeated IDs and IDs that are not current drafts; rejected drafts still
            // count as drafts here.
            if (includedIds.Distinct().Count() != includedIds.Count || includedIds.Any(id => !_drafts.ContainsKey(id)))
                throw new InvalidDataException("Invalid checkpoint selection");
            // Both sides are re-sorted before comparing, so only set membership matters, not the
            // order the caller used.
            if (_confirmedChanges is not null && !_confirmedChanges.Order().SequenceEqual(includedIds.Order()))
                throw new InvalidDataException("Confirmed selection cannot change");
            return new OriginalFormRecoveryDocument(1, DateTimeOffset.UtcNow, Read(), List().ToArray(),
                includedIds.ToArray(), _confirmedChanges?.ToArray(), Results().ToArray());
        }
    }

    public OriginalFormDraft Stage(string snapshotId, string targetId, string mode, string expectedText,
        string? text, string? selectedChoice = null, string? find = null,
        int? occurrence = null, int? blank = null, string? replacement = null)
    {
        // The order matters: editability first, then snapshot ID, then the file hash, so a frozen
        // session fails before touching the disk.
        EnsureDraftsEditable();
        EnsureSnapshot(snapshotId);
        EnsureSource();
        // Accepts either a full "snapshotId:..." target ID or a bare suffix; for snapshot "S1",
        // "t5" becomes "S1:t5".
        if (!targetId.StartsWith(snapshotId + ":", StringComparison.Ordinal)) targetId = snapshotId + ":" + targetId;
        var target = _snapshot.Targets.SingleOrDefault(t => t.Id == targetId) ?? throw new InvalidDataException("Unknown target ID");
        // A rejected draft does not block a new proposal for the same target; only a valid one
        // forces an explicit removal.
        foreach (var stale in _drafts.Values.ToArray().Where(d => d.TargetId == targetId && d.Status == "rejected"))
            _drafts.Remove(stale.Id);
        var existing = _drafts.Values.FirstOrDefault(d => d.TargetId == targetId);
        if (existing is not null) throw new InvalidDataException("Duplicate target proposal; remove draft " + existing.Id + " first (original_form_remove)");
        if (_drafts.Count >= 1000) throw new InvalidDataException("Draft limit exceeded");
        var changeId = Guid.NewGuid().ToString("N");
        string? error = null;

        int paragraph = 0;
        int start = 0;
        int length = 0;
        IReadOnlyList<OriginalFormSpan>? spans = null;
        // Derives the new text only when none was given and the expected text still matches, so
        // the helpers run against the real cell content.
        if (mode == "edit" && text is null && target.Text == expectedText)
            try
            {
                // Requires a replacement and exactly one of find or blank; both given or both
                // missing is an error.
                if (replacement is null || (find is null) == blank is null) error = "edit needs text, or replacement with exactly one of find/blank";
                else text = find is not null
                    ? OriginalFormEdit.ReplaceFind(expectedText, find, occurrence, replacement)
                    : OriginalFormEdit.FillBlank(expectedText, blank!.Value, replacement!);
            }
            catch (InvalidDataException ex) { error = ex.Message; }
        // Rejected edits and missing text become "" so the draft record always carries a string.
        text ??= "";
        if (error is null && target.Text != expectedText) error = "Expected text does not match the snapshot";
        if (error is null && _snapshot.Targets.Any(t => t.ParentTargetId == targetId))
            error = "Editing a cell containing a nested table is unsupported";
        // The 100000-character cap and the ban on surrogate halves apply to every mode before any
        // mode-specific check.
        if (error is null && (text.Length > 100000 || text.Any(char.IsSurrogate)))
            error = "Text exceeds supported COM range";
        else
        {
            if (error is null && mode == "insert-empty")
            {
                if (OriginalFormJob.Normalize(expectedText) != "" || OriginalFormJob.Normalize(text) == "")
                    error = "An empty answer cell and nonempty answer are required";
            }
            else if (error is null && mode == "checkmark")
            {
                if (string.IsNullOrWhiteSpace(selectedChoice)
                    || selectedChoice.Any(c => char.IsWhiteSpace(c) || c is '■' or '□'))
                    error = "Choice must be a nonempty label without whitespace or marks";
                else
                {
                    // Matches an empty box, optional spaces or tabs, then the exact label, which
                    // must be followed by the end, whitespace or another box; "□ Yes □ No" with
                    // choice "No" matches "□ No" at index 6, length 4.
                    var pattern = "□[ \t]*" + Regex.Escape(selectedChoice) + @"(?=$|[\s□])";
                    var matches = target.Paragraphs
                        .SelectMany((p, i) => Regex.Matches(p, pattern).Select(m => (i, m.Index, m.Length))).ToList();
                    // Searches every paragraph of the cell, so a label appearing twice anywhere in
                    // the cell is rejected as ambiguous.
                    if (matches.Count != 1) error = "Choice location is missing or ambiguous";
                    else
                    {
                        (paragraph, start, length) = matches[0];
                        var value = target.Paragraphs[paragraph];
                        var end = start + length;
                        if (end < value.Length && !char.IsWhiteSpace(value[end]) && value[end] != '□')
                            error = "Choice label is only a prefix";
                        var expected = target.Paragraphs.ToArray();
                        // The match starts on the empty box, so only that one character is
                        // swapped: "□ Yes □ No" becomes "□ Yes ■ No".
                        expected[paragraph] = value[..start] + "■" + value[(start + 1)..];
                        // The proposed text must equal the paragraphs joined with "\n" after that
                        // single swap, and the cell must not already hold a filled box.
                        if (string.Join("\n", expected) != text || expectedText.Contains('■'))
                            error = "Checkbox proposal must change exactly one empty mark";
                    }
                }
            }
            else if (error is null && mode == "edit")
            {
                if (OriginalFormJob.Normalize(expectedText) == "")
                    error = "The cell is empty; use insert-empty";
                else if (text == expectedText)
                    error = "The new text is the same as the cell";
                else
                    try { spans = OriginalFormEdit.Diff(target.Paragraphs, text); }
                    catch (InvalidDataException ex) { error = ex.Message; }
            }
            else if (error is null)
                error = $"Unsupported mode '{mode}'; use one of: {string.Join(", ", Modes)}";
        }

        // Only valid drafts carry a change, and Prepare rejects any draft without one.
        var change = error is null
            ? new OriginalFormChange(changeId, target.TableIndex, target.CellIndex, target.Row, target.Col,
                mode, expectedText, text, selectedChoice, paragraph, start, length, spans?.ToList())
            : null;
        var draft = new OriginalFormDraft(changeId, targetId, mode, expectedText, text, selectedChoice,
            error is null ? "valid" : "rejected", error, change);
        // Rejected drafts are stored too, so the caller can see why a proposal failed.
        _drafts.Add(changeId, draft);
        return draft;
    }

    public void Remove(string snapshotId, string changeId)
    {
        EnsureDraftsEditable();
        EnsureSnapshot(snapshotId);
        if (!_drafts.Remove(changeId)) throw new InvalidDataException("Unknown change ID");
    }

    public OriginalFormJob Prepare(string snapshotId, IReadOnlyList<string> changeIds,
        string outputPath, string variant)
    {
        EnsureSnapshot(snapshotId);
        EnsureSource();
        // Only snapshots marked as COM-verified can produce a job.
        if (!_snapshot.ComVerified) throw new InvalidDataException("COM verification is required before preparing execution");
        if (variant is not ("review" or "submission")) throw new InvalidDataException("Unknown output variant");
        if (changeIds.Count == 0 || changeIds.Distinct().Count() != changeIds.Count)
            throw new InvalidDataException("Select distinct change IDs");
        // Resolves each ID in the caller's order; a missing or rejected ID fails the whole job.
        var changes = changeIds.Select(id => _drafts.TryGetValue(id, out var d) && d.Change is { } c
            ? c : throw new InvalidDataException("Unknown or rejected change ID")).ToList();
        // The job gets copied table lists, so anything done to the job's tables leaves the session
        // snapshot unchanged.
        var current = Read();
        var job = new OriginalFormJob
        {
            SchemaVersion = 1, OriginalPath = _snapshot.OriginalPath,
            OriginalSha256 = _snapshot.OriginalSha256, OutputPath = outputPath,
            ReviewColor = variant == "review" ? "#FF0000" : "#000000",
            Tables = current.Tables, Changes = changes
        };
        job.Validate();
        return job;
    }

    private void EnsureSnapshot(string id)
    {
        if (id != SnapshotId) throw new InvalidDataException("Stale snapshot");
    }

    private void EnsureSource()
    {
        using var input = File.OpenRead(_snapshot.OriginalPath);
        // Hashes the whole original file on each call, so an edit to the file after the snapshot
        // was taken blocks staging and preparing.
        var hash = Convert.ToHexString(SHA256.HashData(input));
        if (!hash.Equals(_snapshot.OriginalSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Original fingerprint mismatch");
    }

    /// <summary>
    /// Returns a snapshot whose body, table, cell, paragraph and target lists are new lists, so
    /// callers cannot change the session's state through it.
    /// </summary>
    public OriginalFormSnapshot Read() => _snapshot with
    {
        BodyParagraphs = _snapshot.BodyParagraphs.ToList(),
        Tables = _snapshot.Tables.Select(t => t with { Cells = t.Cells.Select(c =>
            c with { Paragraphs = c.Paragraphs?.ToList() }).ToList() }).ToList(),
        Targets = _snapshot.Targets.Select(t => t with { Paragraphs = t.Paragraphs.ToList() }).ToList()
    };

    private void EnsureDraftsEditable()
    {
        lock (_executionLock)
            if (_confirmedChanges is not null)
                throw new InvalidOperationException("Drafts are frozen after execution starts; open a fresh session to revise or retry");
    }

    public IReadOnlyList<OriginalFormExecution> Results()
    {
        lock (_executionLock)
            return _previousExecutions.Concat(_executions.Values).Select(e => e with
            {
                ChangeIds = e.ChangeIds.ToArray(),
                Items = e.Items?.ToArray()
            }).ToArray();
    }

    public (string Id, OriginalFormJob Job) BeginSave(string snapshotId, IReadOnlyList<string> changeIds,
        string outputPath, string variant)
    {
        lock (_executionLock)
        {
            // Only one execution may be running at a time across both variants.
            if (_executions.Values.Any(e => e.State == "running"))
                throw new InvalidOperationException("An execution is still running; inspect its result before retrying");
            if (_executions.ContainsKey(variant))
                throw new InvalidOperationException("This variant was already attempted; open a fresh source session to retry");
            // Ordinal sorting makes the confirmed set independent of the order the caller listed
            // the IDs.
            var ids = changeIds.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (_confirmedChanges is not null && !_confirmedChanges.SequenceEqual(ids))
                throw new InvalidDataException("Review and submission must use the same confirmed changes");
            if (_previousOutputPaths.Contains(Path.GetFullPath(outputPath)))
                throw new IOException("Recovery retries require a new output path");
            // Prepare runs before the set is confirmed, so a failed validation leaves the session
            // unfrozen.
            var job = Prepare(snapshotId, changeIds, outputPath, variant);
            _confirmedChanges = ids;
            var executionId = Guid.NewGuid().ToString("N");
            // Every change starts as "pending"; RecordItem moves items forward and Complete
            // settles them.
            _executions.Add(variant, new OriginalFormExecution(executionId, variant,
                Path.GetFullPath(outputPath), ids, "running", null, null,
                ids.Select(x => new OriginalFormItemProgress(x, "pending", null)).ToArray()));
            return (executionId, job);
        }
    }

    public OriginalFormExecution FinishSave(string executionId, Func<OriginalFormResult> execute)
    {
        OriginalFormExecution entry;
        lock (_executionLock)
        {
            // The claim is checked and taken under the lock, but the executor runs after the lock
            // is released, so RecordItem can report progress meanwhile.
            entry = _executions.Values.SingleOrDefault(e => e.Id == executionId)
                ?? throw new InvalidDataException("Unknown execution");
            if (entry.State != "running") throw new InvalidOperationException("Execution already finished");
            if (!_claimedExecutions.Add(executionId))
                throw new InvalidOperationException("Execution already dispatched");
        }
        try
        {
            var result = execute();
            // A run counts as saved only if it reports success, writes to the confirmed path,
            // applies exactly the confirmed number of changes and saw the same original hash.
            if (!result.Ok || Path.GetFullPath(result.OutputPath) != entry.OutputPath
                || result.AppliedChanges != entry.ChangeIds.Length
                || result.OriginalSha256 != _snapshot.OriginalSha256)
                throw new InvalidDataException("Execution result does not match the confirmed job");
            return Complete(entry with { State = "saved", Result = result });
        }
        catch (Exception ex)
        {
            var failed = entry with
            {
                State = "failed",
                Error = ex.Data["OriginalFormStage"] is string job ? $"{job}: {ex.Message}" : ex.Message,
            };
            return Complete(failed);
        }
    }

    public bool IsFrozen { get { lock (_executionLock) return _confirmedChanges is not null; } }

    public void RecordItem(string executionId, OriginalFormItemProgress progress)
    {
        lock (_executionLock)
        {
            var entry = _executions.Values.SingleOrDefault(e => e.Id == executionId)
                ?? throw new InvalidDataException("Unknown execution");
            // Progress is accepted only for a change in the confirmed set of a still-running
            // execution.
            if (entry.State != "running" || !entry.ChangeIds.Contains(progress.ChangeId))
                throw new InvalidOperationException("Item does not belong to a running execution");
            if (progress.State is not ("applying" or "verified" or "failed"))
                throw new InvalidDataException("Unknown item state");
            var old = entry.Items!.Single(i => i.ChangeId == progress.ChangeId).State;
            // Allowed moves: pending to applying, applying to verified or failed, and verified to
            // failed.
            if (!(old == "pending" && progress.State == "applying")
                && !(old == "applying" && progress.State is "verified" or "failed")
                && !(old == "verified" && progress.State == "failed"))
                throw new InvalidOperationException("Invalid item progress transition");
            _executions[entry.Variant] = entry with
            {
                Items = entry.Items!.Select(i => i.ChangeId == progress.ChangeId ? progress : i).ToArray()
            };
        }
    }

    private OriginalFormExecution Complete(OriginalFormExecution entry)
    {
        lock (_executionLock)
        {
            // Reads the items from the stored entry, not from the argument, because FinishSave
            // captured its entry before the run and RecordItem has replaced items since.
            var items = _executions[entry.Variant].Items!.Select(i => i with
            {
                State = entry.State == "saved" ? "saved"
                    : i.State switch { "verified" => "not-published", "applying" => "failed", "pending" => "skipped", _ => i.State },
                Error = i.Error ?? (entry.State == "failed" ? entry.Error : null)
            }).ToArray();
            entry = entry with { Items = items };
            _executions[entry.Variant] = entry;
            return entry with { ChangeIds = entry.ChangeIds.ToArray(), Items = items.ToArray() };
        }
    }

    internal void RestoreHistory(OriginalFormExecution[] executions, string[]? confirmed, Dictionary<string, string> mapping)
    {
        lock (_executionLock)
        {
            // Any recovered execution implies a confirmed set; without one the history is refused.
            if (executions.Length > 1000 || executions.Select(e => e.Id).Distinct().Count() != executions.Length ||
                (executions.Length > 0 && confirmed is null))
                throw new InvalidDataException("Invalid execution history");
            // The mapping turns recovered change IDs into this session's IDs; an ID missing from
            // it throws KeyNotFoundException.
            _confirmedChanges = confirmed?.Select(id => mapping[id]).Order(StringComparer.Ordinal).ToArray();
            foreach (var old in executions)
            {
                if (old.Variant is not ("review" or "submission") || old.State is not ("running" or "saved" or "failed" or "interrupted") ||
                    old.ChangeIds.Distinct().Count() != old.ChangeIds.Length || !old.ChangeIds.Order().SequenceEqual(confirmed!.Order()))
                    throw new InvalidDataException("Invalid recovered execution");
                if (old.Items is not null &&
                    (old.Items.Length != old.ChangeIds.Length || old.Items.Select(i => i.ChangeId).Distinct().Count() != old.Items.Length ||
                     old.Items.Any(i => !old.ChangeIds.Contains(i.ChangeId))))
                    throw new InvalidDataException("Invalid recovered item results");
                // A run left "running" in the recovery document cannot still be in progress, so it
                // and all its items become "interrupted".
                var e = old with
                {
                    ChangeIds = old.ChangeIds.Select(id => mapping[id]).ToArray(),
                    State = old.State == "running" ? "interrupted" : old.State,
                    Items = (old.Items ?? old.ChangeIds.Select(id => new OriginalFormItemProgress(id, old.State, null)).ToArray())
                        .Select(i => i with { ChangeId = mapping[i.ChangeId], State = old.State == "running" ? "interrupted" : i.State }).ToArray()
                };
                // Every recovered output path is reserved, whatever the outcome, so a retry must
                // choose a new file.
                _previousOutputPaths.Add(Path.GetFullPath(e.OutputPath));
                if (e.State == "saved")
                {
                    // A saved receipt must agree with this snapshot's hash, the change count and
                    // its own output path, and only one receipt per variant is accepted.
                    if (e.Result is not { Ok: true } || e.Result.OriginalSha256 != _snapshot.OriginalSha256 ||
                        e.Result.AppliedChanges != e.ChangeIds.Length || Path.GetFullPath(e.Result.OutputPath) != Path.GetFullPath(e.OutputPath) || _executions.ContainsKey(e.Variant))
                        throw new InvalidDataException("Invalid saved execution receipt");
                    // Saved receipts go into the live table, which blocks any new attempt of that
                    // variant; other outcomes only become history.
                    _executions.Add(e.Variant, e);
                }
                else _previousExecutions.Add(e);
            }
        }
    }
}
