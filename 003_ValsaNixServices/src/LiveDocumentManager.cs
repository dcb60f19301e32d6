/*
 * Attaches live document handles and runs edit operations on them (bold formatting, row-height
 * fitting, checkpoints and restores), recording each operation as a JSON receipt under
 * Store.Root/operations. Attach registers a handle, and Prepare validates and hashes a request,
 * writes a "queued" receipt and keeps an exclusive per-document lock file open as a lease. Execute
 * then runs the operation, rewrites the receipt after each phase and releases the lease in its
 * finally block. Operation reads receipts back and marks orphaned queued or running ones as
 * interrupted. InspectLayout, Preview and Navigate work on fresh captures of the live document,
 * and Activity reports progress to listeners.
 */
using ValsaNix.Models;
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaNix.Services;
/// <summary>
/// Owns authored-range policy, retained snapshots and operation receipts for an
/// interactive STA Hancom document handle.
/// </summary>
public sealed class LiveDocumentManager
{
    /// <summary>
    /// Live attachments keyed by a generated 32-hex-digit id; Attach refuses a new one once eight
    /// are present.
    /// </summary>
    private readonly ConcurrentDictionary<string, Attachment> _attachments = new();
    /// <summary>
    /// Open document-lock streams keyed by operation id. An entry means this process owns that
    /// pending operation: Execute runs only leased operations, and Operation treats a queued or
    /// running receipt with no entry as possibly orphaned.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileStream> _leases = new();
    /// <summary>
    /// Serializes Prepare so that checking for an existing receipt and creating the receipt and
    /// locks happen as one step within this process.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<string, int?, ILiveDocumentHandle> _factory;
    public AuthoredRangeStore Store { get; }
    public event Action<LiveDocumentActivity>? Activity;
    /// <summary>
    /// When no factory is given, handles come from HancomLiveDocumentHandle.Attach.
    /// </summary>
    public LiveDocumentManager(string? root = null, Func<string, int?, ILiveDocumentHandle>? factory = null)
    { Store = new AuthoredRangeStore(root); _factory = factory ?? HancomLiveDocumentHandle.Attach; }
    public LiveDocumentConnection Attach(string path, int? documentId)
    {
        if (_attachments.Count >= 8) throw new InvalidOperationException("Detach an existing document first (limit 8)");
        // The path is made absolute before it reaches the factory, and the handle must pass its
        // identity check before it is registered.
        var handle = _factory(Path.GetFullPath(path), documentId);
        handle.ValidateIdentity();
        var id = Guid.NewGuid().ToString("N"); _attachments[id] = new(id, handle); Notify(id, "문서 연결", null);
        return new(id, handle.Document, handle.Modified);
    }
    public HwpDocumentInfo Document(string id) => Get(id).Handle.Document;
    /// <summary>
    /// Identity is revalidated on every status call, so a stale handle throws instead of reporting
    /// old state.
    /// </summary>
    public LiveDocumentConnection Status(string id) { var a = Get(id);a.Handle.ValidateIdentity();return new(id, a.Handle.Document, a.Handle.Modified); }
    public bool Detach(string id)
    {
        if (!_attachments.TryRemove(id, out var a)) return false;
        // Every leased operation is checked. Queued ones on this attachment are failed and their
        // leases released, while running ones are left to Execute, whose edit guard sees the
        // missing attachment.
        foreach (var opId in _leases.Keys) { var pending = Operation(opId); if (pending.AttachmentId == id && pending.State == "queued") RejectQueued(opId, "Document attachment detached before execution"); }
        // Notify cannot be used here because the attachment is already removed, so the event is
        // raised directly and listener exceptions are swallowed.
        try { Activity?.Invoke(new(a.Handle.Document.FileName, id, false, "문서 연결 해제", null, false)); } catch { }
        return true;
    }
    /// <summary>
    /// Drops every attachment. Queued operations are marked "interrupted" rather than "failed" and
    /// their leases released; running ones abort at their next edit guard because their attachment
    /// is gone.
    /// </summary>
    public void InvalidateAll() { _attachments.Clear(); foreach (var opId in _leases.Keys) { var op = Operation(opId); if (op.State == "queued") { Write(op with { State = "interrupted", Phase = "not-started", Error = "Document session invalidated" }); Release(opId); } } }
    /// <summary>
    /// Allows at most one import or export action per call, then lists every stored range with
    /// whether it still validates against an unsaved capture of the live document.
    /// </summary>
    public object AuthoredRanges(string id,string? importJobPath=null,string? importManifestPath=null,string? exportPath=null)
    {
        if(new[]{importJobPath,importManifestPath,exportPath}.Count(p=>p!=null)>1)throw new ArgumentException("Choose one authorship import/export action per call");
        var a=Get(id);var before=Capture(a,false);
        // The job is validated with its output redirected to a fresh path under validation-only,
        // and its ranges are registered against the current snapshot.
        if(importJobPath!=null){var job=OriginalFormJob.Load(importJobPath);(job with{OutputPath=Path.Combine(Store.Root,"validation-only",Guid.NewGuid().ToString("N")+".hwpx")}).Validate();Store.Register(job,a.Handle.Document.FullName,before.Snapshot);}
        if(importManifestPath!=null)Store.Import(a.Handle.Document.FullName,importManifestPath,before.Snapshot);
        if(exportPath!=null)Store.Export(a.Handle.Document.FullName,exportPath,before.Snapshot);
        var manifest=Store.Read(a.Handle.Document.FullName);
        // A range that fails ValidateRange with InvalidDataException is listed as not current with
        // that message; any other exception type propagates.
        return new{document=a.Handle.Document.FullName,hasHistory=manifest!=null,export=exportPath==null?null:Path.GetFullPath(exportPath),rows=(manifest?.Ranges??Array.Empty<AuthoredRange>()).Select(r=>{try{AuthoredRangeStore.ValidateRange(r,before.Snapshot);return new{range=r,current=true,reason=(string?)null};}catch(InvalidDataException e){return new{range=r,current=false,reason=(string?)e.Message};}}).ToArray()};
    }
    /// <summary>
    /// An empty id list selects every stored range. Otherwise each id must match exactly one range,
    /// and every selected range must validate against the given snapshot or the call throws.
    /// </summary>
    private AuthoredRange[] Ranges(Attachment a, OriginalFormSnapshot snapshot, string[] ids)
    {
        var manifest = Store.Read(a.Handle.Document.FullName) ?? throw new InvalidOperationException("No authorship history. Import a verified original-form job with authored_ranges; formatting is never used to guess authorship.");
        var ranges = ids.Length == 0 ? manifest.Ranges.ToArray() : ids.Select(id => manifest.Ranges.SingleOrDefault(r => r.Id == id) ?? throw new ArgumentException("Unknown authored range: " + id)).ToArray();
        if (ranges.Length == 0) throw new InvalidOperationException("No authored ranges selected");
        foreach (var r in ranges) AuthoredRangeStore.ValidateRange(r, snapshot);
        return ranges;
    }
    /// <summary>
    /// Idempotent per operationId: repeating an id with an identical request on the same document
    /// returns the stored receipt with queued=false.
    /// </summary>
    public (LiveOperation operation, bool queued) Prepare(string attachmentId, string operationId, LiveEditRequest request)
    {
        var a = Get(attachmentId);
        if (!Guid.TryParseExact(operationId, "N", out _)) throw new ArgumentException("operationId must be a new 32-character GUID (N format)");
        // Accepted requests have one of four kinds, at most 1000 distinct range ids and padding
        // from 0 to 12; format needs Bold and restore needs RestoreOperationId.
        if (request.Kind is not ("format" or "fit" or "checkpoint" or "restore") || request.RangeIds.Length > 1000 || request.RangeIds.Distinct().Count() != request.RangeIds.Length || request.PaddingSteps is < 0 or > 12 || (request.Kind == "format" && request.Bold is null) || (request.Kind == "restore" && request.RestoreOperationId is null)) throw new ArgumentException("Invalid document edit request");
        // Sorting makes the hash independent of id order, so ["b","a"] and ["a","b"] count as the
        // same request.
        request = request with { RangeIds = request.RangeIds.Order(StringComparer.Ordinal).ToArray() };
        var path = a.Handle.Document.FullName;
        // The hash covers the document path key as well as the request, so reusing an operationId
        // on another document is rejected below.
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AuthoredRangeStore.PathKey(path) + JsonSerializer.Serialize(request, AuthoredRangeStore.Json))));
        lock (_gate)
        {
            Directory.CreateDirectory(Path.Combine(Store.Root, "operations"));
            Directory.CreateDirectory(Path.Combine(Store.Root, "locks"));
            // Exclusive per-operation lock that guards the same id across processes; it is closed
            // when this block ends.
            using var idLock = new FileStream(Path.Combine(Store.Root, "locks", operationId + ".operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (File.Exists(OperationPath(operationId))) { var existing = Operation(operationId); if (existing.RequestHash != requestHash) throw new InvalidOperationException("operationId was already used with a different request/document"); return (existing, false); }
            FileStream document;
            // The document lock stays open after Prepare returns as the operation's lease, so a
            // second Prepare for the same document fails here until Execute or a rejection
            // releases it.
            try { document = new(Path.Combine(Store.Root, "locks", AuthoredRangeStore.PathKey(path) + ".document.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new InvalidOperationException("Another operation is pending for this document; poll document_operation before retrying"); }
            var op = new LiveOperation(operationId, attachmentId, path, requestHash, request, "queued", "queued", DateTimeOffset.UtcNow, null, null, null, null, null, null);
            // If the receipt cannot be written or the lease stored, the lock is closed so the
            // document is not left blocked.
            try { Write(op); _leases[operationId] = document; }
            catch { document.Dispose(); throw; }
            return (op, true);
        }
    }
    public LiveOperation Operation(string id)
    {
        // Only 32-hex-digit ids are accepted, so the receipt path is always a plain file name in
        // the operations folder.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid operationId");
        var path = OperationPath(id);
        lock (AuthoredRangeStore.FileGate(path)) using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            var op = JsonSerializer.Deserialize<LiveOperation>(file, AuthoredRangeStore.Json) ?? throw new InvalidDataException("Invalid operation receipt");
            // For a queued or running receipt with no lease here, managing to lock the document
            // exclusively shows no process still holds it, so the receipt becomes "interrupted".
            // An IOException means it is still held, and the receipt is returned unchanged.
            if ((op.State is "queued" or "running") && !_leases.ContainsKey(id))
                try { using var release = new FileStream(Path.Combine(Store.Root,"locks",AuthoredRangeStore.PathKey(op.DocumentPath)+".document.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);op = op with { State = "interrupted", Error = "The previous process/STA operation is no longer active. Inspect backup/result before creating a new operation." };Write(op); }
                catch (IOException) { }
            return op;
        }
    }
    /// <summary>
    /// Only a queued receipt is marked failed, but the lease is released whatever the state.
    /// </summary>
    public void RejectQueued(string id,string reason){var op=Operation(id);if(op.State=="queued")Write(op with{State="failed",Phase="not-started",Error=reason});Release(id);}
    public LiveOperation Execute(string id, Func<bool> canEdit)
    {
        // Anything not queued, or not leased by this process, is returned untouched, which keeps a
        // repeated Execute call from running the same operation twice.
        var op = Operation(id); if (op.State != "queued" || !_leases.ContainsKey(id)) return op;
        var changed = new List<string>(); var rows = new List<LiveRowReceipt>();
        try
        {
            var a = Get(op.AttachmentId); var h = a.Handle;
            // Runs before each handle mutation; detaching, InvalidateAll or canEdit returning
            // false throws, which sends the operation to the failure path.
            void EditGuard() { if (!_attachments.ContainsKey(a.Id) || !canEdit()) throw new InvalidOperationException("Document edit access was revoked"); h.ValidateIdentity(); }
            EditGuard();
            // Disposing this at the end of the try restores the user's cursor position.
            using var cursor = h.PreserveCursor();
            op = op with { State = "running", Phase = "checkpoint" };Write(op);
            Notify(a.Id, "편집 전 저장·복구본 생성", op);
            var dir = Path.Combine(Store.Root, "operations", id); Directory.CreateDirectory(dir);
            // Every kind except restore passes true for the capture's save flag; this capture's
            // file becomes the operation's backup.
            var before = h.Capture(Path.Combine(dir, "before.hwpx"), op.Request.Kind != "restore");
            op = op with { BackupPath = before.Path };Write(op);
            var analysis = new LiveHwpxAnalysis(before.Path);
            if (op.Request.Kind == "restore")
            {
                var src = Operation(op.Request.RestoreOperationId!);
                // Restoring is allowed only when the source operation targeted the same document,
                // has a backup, and its recorded after-hash equals the current content hash.
                if (!AuthoredRangeStore.SamePath(src.DocumentPath, op.DocumentPath) || src.BackupPath == null || src.AfterSha256 == null || src.AfterSha256 != before.Snapshot.OriginalSha256) throw new InvalidOperationException("Current document differs from the recorded result; restore would overwrite later edits");
                EditGuard(); op = op with { Phase = "restoring" };Write(op); h.Restore(src.BackupPath);
                var after = h.Capture(Path.Combine(dir, "after.hwpx"), false); op = op with { AfterPath = after.Path, AfterSha256 = after.Snapshot.OriginalSha256 };Write(op);
                // Checks the restored result against the source backup with no ranges or rows
                // expected to differ.
                new LiveHwpxAnalysis(src.BackupPath).VerifyMutation(after.Path, Array.Empty<AuthoredRange>(), null, new HashSet<(int, int)>());
            }
            else if (op.Request.Kind == "checkpoint") op = op with { AfterPath = before.Path, AfterSha256 = before.Snapshot.OriginalSha256 };
            else
            {
                var ranges = Ranges(a, before.Snapshot, op.Request.RangeIds);
                EditGuard();
                // The snapshot is bound before Select so ranges resolve against the same content
                // they were validated on.
                h.Bind(before.Snapshot);
                if (op.Request.Kind == "format")
                {
                    foreach (var range in ranges)
                    {
                        // The receipt records completed ranges before each edit, so a failure
                        // leaves an exact list of what was changed.
                        EditGuard(); op = op with { Phase = "formatting", CompletedRangeIds = changed.ToArray() }; Write(op);
                        h.Select(range, before.Snapshot); EditGuard(); h.SetBold(op.Request.Bold!.Value); changed.Add(range.Id); op = op with { CompletedRangeIds = changed.ToArray() }; Write(op);
                        // Progress is reported every tenth range and at the end; with 25 ranges,
                        // that gives notifications at 10, 20 and 25.
                        if (changed.Count % 10 == 0 || changed.Count == ranges.Length) Notify(a.Id, $"작성 범위 서식 변경: {changed.Count}/{ranges.Length}", op);
                    }
                }
                else
                {
                    // Rows to fit are cell-text ranges whose cell paragraphs span at least two
                    // lines in total in the saved layout, keeping only the first range for each
                    // table row.
                    var answerRows = ranges.Where(r => r.Kind == "cell-text" && analysis.Paragraphs.Where(p=>p.TableIndex==r.TableIndex&&p.CellIndex==r.CellIndex).Sum(p=>p.Lines.Length)>=2).GroupBy(r=>(r.TableIndex,r.Row)).Select(g=>g.First()).ToArray();
                    // Rejects a range spanning several rows, or a row covered by any vertically
                    // merged cell; a cell at row 2 with RowSpan 3 covers rows 2 to 4, so a range
                    // on row 3 is refused.
                    foreach (var range in answerRows) if (range.RowSpan != 1 || before.Snapshot.Tables[range.TableIndex].Cells.Any(c => c.Row <= range.Row && c.Row + c.RowSpan > range.Row && c.RowSpan > 1)) throw new InvalidOperationException("Vertically merged rows require explicit handling");
                    foreach (var range in answerRows)
                    {
                        EditGuard(); op = op with { Phase = "fitting-row", Rows = rows.ToArray() }; Write(op);
                        h.SelectRow(range.TableIndex, range.CellIndex); var original = h.ReadRowHeight();
                        var ended = false;
                        // Shrinks one step at a time, for at most 512 steps, until ResizeRow
                        // reports no change or the height stops falling.
                        for (var i = 0; i < 512; i++)
                        {
                            EditGuard(); var before1 = h.ReadRowHeight(); var shrank = h.ResizeRow(false); var after1 = h.ReadRowHeight();
                            if (after1 > before1) throw new InvalidOperationException("Shrinking increased row height");
                            if (!shrank || after1 == before1) { ended = true; break; }
                        }
                        if (!ended) throw new InvalidOperationException("Minimum row height not reached within bounded steps");
                        var minimum = h.ReadRowHeight();
                        // After reaching the minimum, the row grows by PaddingSteps, and each step
                        // must succeed.
                        for (var i = 0; i < op.Request.PaddingSteps; i++) { EditGuard(); if (!h.ResizeRow(true)) throw new InvalidOperationException("Row expansion failed"); }
                        var final = h.ReadRowHeight(); if (op.Request.PaddingSteps > 0 && final <= minimum) throw new InvalidOperationException("Row did not expand");
                        rows.Add(new(range.TableIndex, range.Row, range.CellIndex, original, minimum, final));op = op with { Rows = rows.ToArray() }; Write(op);
                        Notify(a.Id, $"행 높이 조정: {rows.Count}/{answerRows.Length}", op);
                    }
                }
                // The document is saved only once all edits are done, and the after-capture is
                // taken without saving again.
                EditGuard(); op = op with { Phase = "saving" }; Write(op); h.Save();
                var after = h.Capture(Path.Combine(dir, "after.hwpx"), false); op = op with { AfterPath = after.Path, AfterSha256 = after.Snapshot.OriginalSha256, Phase = "verifying" }; Write(op);
                // Format checks the edited ranges against the requested bold value; fit checks
                // only the fitted (table,row) pairs.
                analysis.VerifyMutation(after.Path, op.Request.Kind == "format" ? ranges : Array.Empty<AuthoredRange>(), op.Request.Bold, rows.Select(r => (r.TableIndex, r.Row)).ToHashSet());
            }
            op = op with { State = "completed", Phase = "saved-and-verified", CompletedRangeIds = changed.ToArray(), Rows = rows.ToArray() }; Write(op); Notify(op.AttachmentId, "저장·검증 완료", op);
        }
        catch (Exception ex)
        {
            // The full exception text goes to failure.txt; any error while writing it is ignored
            // so the receipt update below still happens.
            try { var dir = Path.Combine(Store.Root, "operations", id); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "failure.txt"), ex.ToString()); } catch { }
            // A failed receipt keeps any partial progress, that is, the ranges already formatted
            // and the rows already fitted.
            op = op with { State = "failed", Error = ex.Message, CompletedRangeIds = changed.ToArray(), Rows = rows.ToArray() }; Write(op); Notify(op.AttachmentId, "작업 중단: " + ex.Message, op);
        }
        finally { Release(id); }
        return op;
    }
    public LiveLayoutReport InspectLayout(string id, bool authoredOnly = false, bool includeImages = true)
    {
        var a = Get(id);
        // Moves the live cursor to the offset inside a cell paragraph or a non-empty body
        // paragraph and reads the page; any other paragraph or any exception gives null.
        int? IntentionalPage(LiveParagraph p, int offset) { try { if (p.TableIndex is { } t && p.CellIndex is { } c) a.Handle.Navigate(t, c, p.Paragraph, offset); else if (p.BodyIndex >= 0 && p.Text.Length > 0) a.Handle.NavigateBody(p.BodyIndex, offset, p.Text); else return null; return a.Handle.CurrentPage(); } catch { return null; } }
        using var cursor = a.Handle.PreserveCursor();
        var snap = Capture(a, false); var analysis = new LiveHwpxAnalysis(snap.Path);
        var ranges = Store.Read(a.Handle.Document.FullName)?.Ranges ?? Array.Empty<AuthoredRange>();
        var findings = LiveHwpxAnalysis.FindShortLines(analysis.Paragraphs, ranges, authoredOnly).ToList();
        var notes = new List<string>();
        a.Handle.Bind(snap.Snapshot);
        // Observed page labels can differ from physical page indexes when
        // sections use custom numbering. Query Hancom separately and never
        // substitute the saved segment's logical vertical_pos.
        for (var i = 0; i < findings.Count; i++) { var f = findings[i]; var p = analysis.Paragraphs.First(p => p.TableIndex == f.TableIndex && p.CellIndex == f.CellIndex && p.Paragraph == f.Paragraph); findings[i] = f with { Page = IntentionalPage(p, p.LineStarts[^1]) }; }
        // Checks at most 2000 paragraphs of two or more lines and flags one whose last line starts
        // on a later page than the line before it.
        foreach (var p in analysis.Paragraphs.Where(p => p.LineStarts.Length >= 2).Take(2000)) {
            var author = ranges.Any(r => r.Kind == "cell-text" && r.TableIndex == p.TableIndex && r.CellIndex == p.CellIndex);
            if (authoredOnly && !author) continue; var last = IntentionalPage(p, p.LineStarts[^1]); var prev = IntentionalPage(p, p.LineStarts[^2]);
            if (last.HasValue && prev.HasValue && last > prev) findings.Add(new(Guid.NewGuid().ToString("N"), "paragraph-tail-on-next-page", "high", p.TableIndex, p.CellIndex, p.Paragraph, last, p.Text, "저장된 마지막 줄만 다음 쪽에서 시작합니다.", author));
        }
        var pages = a.Handle.PageCount;
        // Last-page checks run only when the page count is known and greater than one.
        if (pages is > 1)
        {
            if (a.Handle.PageText(pages.Value) is { } last1)
            {
                // The last page's text is split into trimmed, non-empty lines; exactly one line of
                // at most 120 characters is flagged.
                var nonblank = last1.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (nonblank.Length == 1 && nonblank[0].Length <= 120) findings.Add(new(Guid.NewGuid().ToString("N"), "isolated-last-page-line", "high", null, null, 0, pages, nonblank[0], "마지막 쪽의 추출 텍스트가 한 줄뿐입니다. 머리말·꼬리말의 영향이 있을 수 있으므로 이미지를 확인하세요.", false));
            }
            else notes.Add("Native page text extraction unavailable; isolated final-page diagnosis was not performed.");
        }
        if (includeImages)
        {
            var images = new Dictionary<int, string> { };
            // Renders at most eight distinct finding pages into the capture's own folder, keeping
            // only renders that report success and whose file exists.
            foreach (var page in findings.Where(f=>f.Page.HasValue).Select(f=>f.Page!.Value).Distinct().Take(8)) {
                var path = Path.Combine(Path.GetDirectoryName(snap.Path)!, $"page-{page}.png");
                if (a.Handle.RenderPage(page, path) && File.Exists(path)) images[page] = path;
            }
            // Findings with no page, or a page that was not rendered, get a null image path.
            findings = findings.Select(f=>f with { ImagePath = f.Page is { } p ? images.GetValueOrDefault(p) : null }).ToList();
        }
        notes.Add("Saved HWPX line segments are cached observations, not a new typesetting engine. Page labels may differ from physical pages with custom numbering. Unverifiable paragraph positions are skipped; pixel clipping detection is not supported.");
        return new("saved-hwpx-lines-and-live-hancom-page-queries", pages, findings.ToArray(), notes.ToArray());
    }
    /// <summary>
    /// Returns layout measurements for the paragraph's current text and for the replacement, both
    /// under the same style context.
    /// </summary>
    public (HwpxLayoutContext context, ParagraphLayoutResult actual, ParagraphLayoutResult proposed) Preview(string id, string rangeId, int paragraph, string replacement)
    {
        var a = Get(id); var snap = Capture(a, false);var r = Ranges(a, snap.Snapshot, [rangeId]).Single();
        if (r.Kind != "cell-text") throw new ArgumentException("Rewrite preview requires an authored answer cell");
        // Single throws if the authored cell has no paragraph at that index.
        var p = new LiveHwpxAnalysis(snap.Path).Paragraphs.Single(v => v.TableIndex == r.TableIndex && v.CellIndex == r.CellIndex && v.Paragraph == paragraph);
        var context = HwpxLayoutContextReader.Read(snap.Path, p.SectionIndex, paragraph, p.SectionTableIndex, p.CellIndex);
        return (context, ParagraphLayoutService.Inspect(context.Text, context.Style), ParagraphLayoutService.Inspect(replacement, context.Style));
    }
    public void Navigate(string id, int table, int cell, int paragraph, int offset)
    {
        var a = Get(id); var snap = Capture(a, false); a.Handle.Bind(snap.Snapshot);
        // Single throws for an unknown table or cell index; a missing paragraph gives null and is
        // rejected below.
        var text = snap.Snapshot.Tables.Single(t=>t.Index==table).Cells.Single(c=>c.Index==cell).Paragraphs?.ElementAtOrDefault(paragraph);
        // The offset may equal the text length, meaning the end of the paragraph.
        if (text == null || offset < 0 || offset > text.Length) throw new ArgumentException("Invalid paragraph/offset");
        a.Handle.Navigate(table,cell,paragraph,offset);
    }
    Attachment Get(string id) => _attachments.GetValueOrDefault(id) ?? throw new ArgumentException("Unknown or expired document attachment");
    /// <summary>
    /// Each capture goes into its own new GUID folder under captures, so captures never overwrite
    /// each other.
    /// </summary>
    LiveCapture Capture(Attachment a, bool save) => a.Handle.Capture(Path.Combine(Store.Root, "captures", Guid.NewGuid().ToString("N"), "snapshot.hwpx"), save);
    string OperationPath(string id) => Path.Combine(Store.Root, "operations", id + ".json");
    /// <summary>
    /// Every receipt update replaces the whole file through AtomicWrite.
    /// </summary>
    void Write(LiveOperation op) => AuthoredRangeStore.AtomicWrite(OperationPath(op.OperationId), op);
    /// <summary>
    /// Safe to call twice, because only the first call finds and closes the lease.
    /// </summary>
    void Release(string id) { if (_leases.TryRemove(id, out var l)) l.Dispose(); }
    /// <summary>
    /// Notifications for detached attachments are dropped, and listener exceptions are swallowed so
    /// they cannot fail an operation.
    /// </summary>
    void Notify(string id, string message, LiveOperation? op) { if (!_attachments.TryGetValue(id, out var a)) return; try { Activity?.Invoke(new(a.Handle.Document.FileName, id, a.Handle.Modified, message, op, true)); } catch { } }
    private sealed record Attachment(string Id, ILiveDocumentHandle Handle);
}
