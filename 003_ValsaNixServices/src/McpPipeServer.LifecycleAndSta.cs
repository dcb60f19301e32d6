/*
 * Exposes a local MCP server whose Hancom COM calls all run, one at a time, on a dedicated STA
 * thread fed by a BlockingCollection queue. RunOnSta and RunTrackedReplaceOnSta wrap each job with
 * Tracked, put it on the shared _staQueue, and block the caller until the job finishes or a
 * timeout expires. Start creates that queue and thread, ServeConnection swaps in a per-connection
 * queue for one client, and Stop or EndHostSession release input locks and clear per-document
 * state. The cell batch writer and the colour find-and-replace are built on RunOnSta and return
 * their results as serialized JSON.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    /// <summary>
    /// 로컬 MCP(Named Pipe JSON-RPC 2.0) 서버.
    /// </summary>
    public sealed partial class McpPipeServer : IDisposable
    {
        /// <summary>한 줄 문단들을 모은 셀을 셀 이동·PutFieldText·문단 추가 없이 고친다.</summary>
        private string WriteCellBatch(HwpComService native, HwpDocumentInfo doc, List<CellEdit> edits, int? color, bool answerStyle, string tool, bool dryRun)
        {
            // Items are ordered by table, then cell. After the native call, the result flags are
            // read back from these same item objects: Written, Error, Before and Address.
            var items = edits
                .OrderBy(e => e.Table).ThenBy(e => e.Cell)
                .Select(e => new CellBatchItem(e.Table, e.Cell, e.Expected, e.Text))
                .ToList();
            CellBatchTiming timing;
            try
            {
                // The timeout is never below 600000 ms. With the default FindReplaceTimeoutMs of
                // 60000 the limit is 600000; a setting of 900000 would be used as given.
                timing = RunOnSta(() => native.WriteCells(doc, items, color, answerStyle, dryRun),
                    Math.Max(FindReplaceTimeoutMs, 600000));
            }
            catch (CellBatchRollbackException ex)
            {
                // A rollback that succeeded becomes a plain error. Otherwise the write stopped
                // part way, and the payload splits the items into written and failed using each
                // item's Written flag.
                if (ex.RolledBack)
                    throw new InvalidOperationException(ex.Message);
                throw new McpToolException("PARTIAL_WRITE",
                    ex.Message + " 되풀이하지 말고 get_tables로 다시 읽어 확인한 뒤 남은 칸만 쓰세요.",
                    new
                    {
                        undoConfirmed = false,
                        written = items.Where(i => i.Written).Select(Cell).ToList(),
                        failed = items.Where(i => !i.Written).Select(Cell).ToList(),
                        undo = "한글에서 Ctrl+Z",
                    });
            }
            // Mismatches are counted only when no cell was written. For example, with three items,
            // none written and one carrying an Error, the count is 1. Once anything is written the
            // count is 0.
            var mismatches = items.Any(i => i.Written) ? 0 : items.Count(i => i.Error != null);
            // Applied means a real run (not dryRun) in which at least one cell was written.
            bool applied = !dryRun && items.Any(i => i.Written);
            // Status is chosen in order. It is "written" if the cell was written, else "failed" if
            // the call applied. Otherwise it is "ok", or "would_write" under dryRun, when there is
            // no error, and "mismatch" when there is one. Before text is reported only when
            // nothing was applied.
            var rows = items.Select(i => new
            {
                table = i.Table,
                cell = i.Cell,
                address = i.Address,
                before = applied ? null : i.Before,
                status = i.Written ? "written"
                    : applied ? "failed"
                    : i.Error == null ? (dryRun ? "would_write" : "ok") : "mismatch",
                error = i.Error,
            }).ToList();
            // Failed is counted only for an applied call, so a rejected or dry batch reports 0
            // failures.
            var written = items.Count(i => i.Written);
            var failed = applied ? items.Count(i => !i.Written) : 0;
            // This local projection is also used in the PARTIAL_WRITE payload above; C# lets a
            // local function be called before its declaration.
            object Cell(CellBatchItem i) => new { i.Table, i.Cell, i.Address, i.Error };
            // The hint checks the conditions in order: rejection by mismatch, then dryRun, then
            // applied. A call that had none of these gets no hint.
            var hint = !applied && mismatches > 0
                ? $"{mismatches}칸이 expectedText와 다르거나 찾지 못해 아무 칸도 바꾸지 않았습니다. get_tables·get_cell_lines로 다시 읽고 부르세요."
                : dryRun
                    ? $"{items.Count}칸을 비웁니다(아직 안 바꿈). 맞으면 dryRun:false로 다시 부르세요."
                    : applied
                        ? "한 호출이 되돌리기 하나입니다 — 한글에서 Ctrl+Z 한 번이면 이 호출 전체가 되돌아갑니다."
                        : null;
            // DryRun is emitted as true or null, so a real run carries no false value. Timing
            // fields come from the native batch run.
            return JsonSerializer.Serialize(new
            {
                tool,
                dryRun = dryRun ? (bool?)true : null,
                applied,
                written,
                failed,
                mismatches = applied ? 0 : mismatches,
                results = rows,
                hint,
                timing = new
                {
                    bindMs = timing.Bind,
                    checkMs = timing.Check,
                    writeMs = timing.Write,
                    styleMs = timing.Style,
                    verifyMs = timing.Verify,
                    totalMs = timing.Total,
                    perCellMs = timing.PerCellMs,
                },
            }, _jsonOpts);
        }

        /// <summary>matchCharShape.color 색의 글을 문서 전체에서 찾아 세거나(dryRun),
        /// charShape로 그 글들의 모양을 바꾼다.</summary>
        private string ExecFindReplaceByColor(HwpDocumentInfo doc, JsonNode? arguments)
        {
            // Colour search needs the concrete HwpComService; any other IHwpComService
            // implementation is refused.
            if (_hwpService is not HwpComService native)
                throw new NotSupportedException("글자색으로 찾기는 한컴한글 COM 서비스에서만 됩니다.");
            var match = arguments?["matchCharShape"] as JsonObject
                ?? throw new ArgumentException("matchCharShape는 { color:\"#RRGGBB\" } 개체입니다.");
            // Any key in matchCharShape other than "color" is rejected, naming the first such key.
            var bad = match.Select(kv => kv.Key).FirstOrDefault(k => k != "color");
            if (bad != null)
                throw new ArgumentException($"matchCharShape에는 지금 color만 됩니다('{bad}'은 아직 안 됨).");
            // The colour is trimmed and upper-cased before being echoed in results and passed to
            // FindColor. ParseColor gives the integer that is later compared with shape.Color.
            string color = ((string?)match["color"] ?? throw new ArgumentException("matchCharShape.color(#RRGGBB)를 주세요.")).Trim().ToUpperInvariant();
            int findBgr = HwpComService.ParseColor(color);
            // Whole-document colour matching excludes find, replace and any location arguments,
            // which the checks below reject one by one.
            if (!string.IsNullOrEmpty((string?)arguments?["find"]))
                throw new ArgumentException("matchCharShape는 find 없이 씁니다(그 색 글 전체). 특정 글만이면 find로 찾고 charShape를 주세요.");
            if (arguments?["replace"] != null)
                throw new ArgumentException("matchCharShape로는 글을 바꾸지 않고 모양만 바꿉니다(charShape). replace를 빼세요.");
            foreach (var k in new[] { "tableIndex", "cellIndex", "list", "paragraph", "reapply" })
                if (arguments?[k] != null)
                    throw new ArgumentException($"matchCharShape는 문서 전체에만 됩니다({k}는 아직 안 됨). 한 곳만이면 dryRun 위치로 set_char_shape를 쓰세요.");
            var shape = ParseCharShape(arguments?["charShape"]);
            // Without an explicit dryRun, the call is a dry run whenever no charShape is given.
            bool dryRun = (bool?)arguments?["dryRun"] ?? shape == null;
            int? expected = (int?)arguments?["expectedCount"];
            // The limit is clamped to 1..200. A request of 500 becomes 200, and 0 becomes 1.
            int limit = Math.Clamp((int?)arguments?["limit"] ?? MaxReportedMatches, 1, 200);
            // This first scan is the baseline for both the dry-run report and the changed-run
            // count after replacing.
            var scan = RunOnSta(() => native.FindColor(doc, color), FindReplaceTimeoutMs);

            // Places are listed only if their count fits within the limit. Otherwise null is
            // returned and placesTruncated is set.
            object? Places(ColorScan s) => s.Places.Count <= limit ? s.Places : null;

            if (dryRun)
            {
                return JsonSerializer.Serialize(new
                {
                    dryRun = true,
                    match = new { color },
                    matchedRuns = scan.Runs,
                    places = Places(scan),
                    placeCount = scan.Places.Count,
                    placesTruncated = scan.Places.Count > limit ? true : (bool?)null,
                    elsewhere = scan.Elsewhere > 0 ? scan.Elsewhere : (int?)null,
                    expectedMatches = expected == null ? (bool?)null : expected == scan.Runs,
                    otherColors = OtherColorsJson(scan),
                    hint = scan.Runs == 0
                        ? $"그 색 글이 없습니다. otherColors에 문서에 있는 검정 아닌 색(글자 수)이 나옵니다."
                        : "count는 그 색 글 조각(run) 수, places는 문단·칸별 위치입니다(본문 list 0·paragraph, 칸은 tableIndex·cellIndex). elsewhere는 글상자·캡션·머리말 등 다른 곳. 바꾸려면 같은 matchCharShape에 charShape를 주세요.",
                }, _jsonOptsNoNulls);
            }
            // A real run needs a shape to apply.
            if (shape == null)
                throw new ArgumentException("바꿀 모양 charShape를 주세요(예: { color:\"#000000\" }). 위치만 보려면 dryRun:true.");
            // When expectedCount is given, it must equal the scanned run count before anything is
            // changed.
            if (expected is { } e && e != scan.Runs)
                throw new InvalidOperationException($"그 색 글이 {scan.Runs}곳이라 expectedCount {e}와 달라 바꾸지 않았습니다. dryRun:true로 확인하세요.");
            // With no matching runs, the call returns without touching the document.
            if (scan.Runs == 0)
                return JsonSerializer.Serialize(new { changed = false, matchedRuns = 0, match = new { color }, otherColors = OtherColorsJson(scan), note = "그 색 글이 없어 바꾸지 않았습니다." }, _jsonOptsNoNulls);

            // The replace and the rescan are separate STA jobs, each with the find-replace
            // timeout.
            bool changed = RunOnSta(() => native.ReplaceColorShape(doc, findBgr, shape), FindReplaceTimeoutMs);
            var after = RunOnSta(() => native.FindColor(doc, color), FindReplaceTimeoutMs);
            // 같은 색으로 바꾸면 남은 글 수로는 바뀌었는지 알 수 없어 한글이 돌려준 결과를 쓴다.
            bool sameColor = shape.Color == findBgr;
            // Changed runs are worked out from the drop in matches. For example, 12 runs before
            // and 3 after gives 9. When the new colour equals the searched one, the count cannot
            // drop, so all scanned runs are reported.
            int changedRuns = sameColor ? scan.Runs : scan.Runs - after.Runs;
            return JsonSerializer.Serialize(new
            {
                changed = !sameColor ? changedRuns > 0 : changed,
                changedRuns,
                match = new { color },
                matchedRuns = scan.Runs,
                remainingRuns = !sameColor ? after.Runs : (int?)null,
                appliedTo = Places(scan),
                placesTruncated = scan.Places.Count > limit ? true : (bool?)null,
                remainingPlaces = !sameColor && after.Runs > 0 ? Places(after) : null,
                hint = !sameColor && after.Runs == scan.Runs
                    ? "한글 찾아 바꾸기(서식)가 아무것도 바꾸지 않았습니다 — dryRun의 places로 set_char_shape를 문단마다 부르세요."
                    : !sameColor && after.Runs > 0 ? $"그 색 글이 {after.Runs}곳 남았습니다(remainingPlaces) — set_char_shape로 고치세요." : null,
                caution = "메모 안 글도 한글 찾아 바꾸기에 함께 바뀔 수 있습니다. 되돌리려면 한글에서 Ctrl+Z.",
            }, _jsonOptsNoNulls);
        }

        /// <summary>
        /// The tracker can be swapped in from outside but has no getter; RunTrackedReplaceOnSta
        /// reports operation states to it.
        /// </summary>
        internal McpEditOperationTracker EditOperations
        {
            set => _editOperations = value;
        }

        public EditSession? EditSession { get; set; }

        public SnapshotContext? Snapshot { get; set; }

        public Action<string>? OnLog { get; set; }
        internal Func<HwpDocumentInfo, bool>? HostCanEdit { get; set; }
        internal Func<HwpDocumentInfo, string>? HostEditRefusal { get; set; }
        internal Action<HwpDocumentInfo>? HostAcquireEdit { get; set; }
        internal Action<HwpDocumentInfo>? HostReleaseEdit { get; set; }
        internal Action<HwpDocumentInfo>? HostValidateDocument { get; set; }
        internal Action<HwpDocumentInfo>? HostSelectDocument { get; set; }
        internal Action<string>? HostReportError { get; set; }
        public Action<HwpDocumentInfo>? OnDocumentPathChanged { get; set; }

        /// <summary>
        /// For the duration of one client, STA jobs go to the supplied queue. Clearing the field
        /// afterwards makes later RunOnSta calls throw ObjectDisposedException until a queue is set
        /// again.
        /// </summary>
        internal void ServeConnection(NamedPipeServerStream pipe, BlockingCollection<Action> queue)
        {
            _staQueue = queue;
            try { HandleClient(pipe); }
            finally { _staQueue = null; }
        }

        /// <summary>
        /// Does the same lock and document cleanup as Stop, but leaves the cancellation source, the
        /// threads and EditSession untouched.
        /// </summary>
        internal void EndHostSession()
        {
            HancomInputLock.Interrupted -= OnUserInterrupted;
            HancomInputLock.Resumed -= OnUserResumed;
            if (_pausePid > 0) HancomInputLock.DropPause(_pausePid, ClientLabel);
            ReleaseSessionInputLock();
            _liveDocuments.InvalidateAll();
            _originalForms.Clear();
        }

        private readonly ConcurrentDictionary<HwpDocumentKey, (string Revision, List<JsonObject> Plans, int? From, int? To)> _balancePlans = new();
        private readonly ConcurrentDictionary<HwpDocumentKey, string> _balanceLast = new();
        private McpEditOperationTracker _editOperations = new();
        private readonly object _writerLock = new();
        internal int FindReplaceTimeoutMs { get; set; } = 60000;
        internal int CellToolTimeoutMs { get; set; } = 90000;
        private readonly McpIdSources _idSources = new();
        private readonly LayoutBaseline _layoutBaseline = new();
        private readonly CellPredictions _cellPredictions = new();
        private readonly object _sessionLockGate = new();
        private DateTime _lastCallEndUtc = DateTime.UtcNow;
        // 문서별 리비전.
        private readonly Dictionary<HwpDocumentKey, int> _revisions = new();
        /// <summary>
        /// Guards _revisions, which is a plain Dictionary.
        /// </summary>
        private readonly object _revisionGate = new();
        private readonly ConcurrentDictionary<string, OriginalFormSession> _originalForms = new();
        private readonly ConcurrentDictionary<string, string> _originalFormWorkDirs = new();
        private readonly TableOverflowWatch _overflowWatch = new();

        private readonly List<OpenedDocument> _opened = new();
        private readonly ConcurrentDictionary<string, object> _sectionOperations = new();
        private readonly ConcurrentDictionary<string, string> _sectionRequests = new();
        private readonly object _sectionGate = new();
        private readonly Dictionary<HwpDocumentKey, List<EditJournalEntry>> _journal = new();
        private readonly object _journalGate = new();
        private readonly Dictionary<HwpDocumentKey, string> _journalCleared = new();

        /// <summary>로컬 MCP 서버를 만든다. token은 연결을 식별하기 위한 값으로 쓰인다.</summary>
        public McpPipeServer(string token, IHwpComService hwpService, Func<HwpDocumentInfo?> getDocument,
            Action<HwpDocumentInfo>? onDocumentCreated = null, bool requireAuth = true,
            LiveDocumentManager? liveDocuments = null)
        {
            // When authentication is required, the token becomes part of the pipe name; without it
            // the name is fixed.
            _expectedToken = token;
            _requireAuth = requireAuth;
            _pipeName = requireAuth ? "jalvera-mcp-" + token : "jalvera-mcp";
            _liveDocuments = liveDocuments ?? new LiveDocumentManager();
            // Live document activity is forwarded to OnLiveDocumentActivity, read at the time each
            // event fires.
            _liveDocuments.Activity += activity => OnLiveDocumentActivity?.Invoke(activity);
            _hwpService = hwpService;
            _getDocument = getDocument;
            _onDocumentCreated = onDocumentCreated;
            StartFormCorrections();
            // These subscriptions are removed again in Stop and EndHostSession.
            HancomInputLock.Interrupted += OnUserInterrupted;
            HancomInputLock.Resumed += OnUserResumed;
        }

        public string PipeName => _pipeName;

        public void Start()
        {
            // A second Start is ignored while the listen thread reference is set. Stop clears it.
            if (_listenThread != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The same queue is stored in _staQueue and handed to StaLoop, so jobs added through
            // the field reach this thread.
            var queue = _staQueue = new BlockingCollection<Action>();
            _staThread = new Thread(() => StaLoop(queue, token))
            {
                IsBackground = true,
                Name = "McpSta",
            };
            // The apartment state has to be set before the thread starts.
            _staThread.SetApartmentState(ApartmentState.STA);
            _staThread.Start();
            _listenThread = new Thread(() => ListenLoop(token)) { IsBackground = true, Name = "McpPipeServer" };
            _listenThread.Start();
            OnLog?.Invoke(_requireAuth ? "MCP 서버 시작 (인증 파이프)" : "MCP 서버 시작: " + _pipeName);
        }

        /// <summary>
        /// 서버를 멈추고 입력 잠금·일시정지를 풀며, 열린 문서 정보와 세션 상태를 비운다.
        /// </summary>
        public void Stop()
        {
            // Input locks and pauses are released before the _cts check, so this cleanup also runs
            // when the server was never started.
            HancomInputLock.Interrupted -= OnUserInterrupted;
            HancomInputLock.Resumed -= OnUserResumed;
            if (_pausePid > 0) HancomInputLock.DropPause(_pausePid, ClientLabel);
            ReleaseSessionInputLock();
            _liveDocuments.InvalidateAll();
            if (_cts == null) return;
            _cts.Cancel();
            _staQueue?.CompleteAdding();  // STA 스레드의 foreach가 끝나도록
            // The queue is disposed right after CompleteAdding. StaLoop catches the resulting
            // ObjectDisposedException.
            _cts.Dispose(); _cts = null;
            _staQueue?.Dispose(); _staQueue = null;
            _listenThread = null;
            _staThread = null;
            _authenticated = false;
            EditSession = null;
            _originalForms.Clear();
            OnLog?.Invoke("MCP 서버 중지");
        }

        /// <summary>active document를 바꾼 뒤 AI에 '세션 무효' 알림.
        /// 클라이언트 writer가 없으면 조용히 넘어간다.</summary>
        public void NotifySessionInvalidated(HwpDocumentInfo? newDoc)
        {
            // Cached document state is dropped before the push, even when no client is connected
            // to receive it.
            _liveDocuments.InvalidateAll();
            EditSession = null;
            _originalForms.Clear();
            var msg = new
                {
                    jsonrpc = "2.0",
                    // MCP spec: JSON-RPC notification — method present, NO id (no response).
                    method = "notifications/session_invalidated",
                    @params = new
                    {
                        reason = "DOCUMENT_CHANGED",
                        newDocument = newDoc == null ? null : new { name = newDoc.FileName, path = newDoc.FullName, isActive = true },
                    },
                };
            // The writer lock keeps this push from interleaving with other writes to the client.
            // With no writer the notice is skipped, and write errors are ignored.
            lock (_writerLock)
            {
                if (_currentWriter == null) return;
                try
                {
                    var json = JsonSerializer.Serialize(msg, _jsonOpts);
                    OnLog?.Invoke("MCP push → " + Truncate(json, 120));
                    _currentWriter.WriteLine(json);
                }
                catch { }
            }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Exceptions from a job are swallowed here. Jobs built by RunOnSta and
        /// RunTrackedReplaceOnSta have already passed their exceptions to a completion source.
        /// </summary>
        private static void StaLoop(BlockingCollection<Action> queue, CancellationToken ct)
        {
            try
            {
                foreach (var work in queue.GetConsumingEnumerable(ct))
                {
                    try { work(); }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            // Stop may dispose the queue while a job is still running here.
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Finds the run box kept for the current queue and returns the job now executing on it, or
        /// null when the STA thread is idle.
        /// </summary>
        private StaRun? _staRunning => _staQueue is { } q && _staRuns.TryGetValue(q, out var box) ? box.Value : null;

        /// <summary>
        /// Tool name and session are captured on the calling thread when the job is enqueued.
        /// Everything inside the returned lambda runs later on the STA thread.
        /// </summary>
        private Action Tracked(Action action, StrongBox<StaRun>? started = null)
        {
            var box = _staRuns.GetValue(_staQueue!, _ => new StrongBox<StaRun>());
            var tool = _callingTool ?? "?";
            var session = SessionId;
            return () =>
            {
                // The run is published in the queue's box and in the caller's started box. This
                // lets a timed-out caller check that the stuck job is its own.
                var run = new StaRun(tool, DateTime.Now) { Session = session };
                box.Value = run;
                if (started != null) started.Value = run;
                // 읽기 쪽이 진행도를 말하도록 순회마다 이 칸을 갱신한다.
                var prior = DocumentLayoutAudit.Progress;
                // The progress handler is chained to the previous one and restored in finally, so
                // nested or later jobs see the original handler.
                DocumentLayoutAudit.Progress = p => { run.Stage = p; run.StageAt = DateTime.Now; prior?.Invoke(p); };
                var work = new HancomInputLock.Work(tool, ClientLabel, DateTime.UtcNow,
                    () => run.Stage is { } p && p.Total > 0 ? $"{p.Stage} {p.Done}/{p.Total}" : run.Stage?.Stage);
                HancomInputLock.BeginWork(work);
                try
                {
                    // The cancellation scope ties HancomCancel to this run's token. RequestCancel
                    // on the run can then stop the native work.
                    using var cancel = HancomCancel.Enter(run.Cancel.Token, () => run.CancelReason);
                    action();
                }
                finally
                {
                    HancomInputLock.EndWork(work);
                    DocumentLayoutAudit.Progress = prior;
                    // The box is cleared and the token disposed even if the action throws, so
                    // _staRunning returns null once the job ends.
                    box.Value = null;
                    run.Cancel.Dispose();
                }
            };
        }

        private static string PendingMessage(StaRun run) =>
            $"한컴 작업 {run.Tool}이(가) {(int)(DateTime.Now - run.StartedAt).TotalSeconds}초째 끝나지 않았습니다"
            + (run.StageText is { } s ? $"(진행: {s})" : "")
            + ". "
            + (run.CancelReason is { } r ? $"멈춤을 요청했습니다({r}) — 읽기는 다음 줄에서 멈춥니다. " : "")
            + $"{HancomWindows.Describe(HancomWindows.List(null))} 결과를 알 때까지 같은 작업을 다시 보내지 마세요. 상태는 get_status(hancom.pending, hancom.dialogs)로 확인하세요. "
            + "사용자 창을 돌려주려면 lock_input {on:false}(입력 잠금을 풀고 진행 중인 읽기에 멈춤을 요청). "
            + "한글 창을 닫거나 프로세스를 끝내지 마세요 — 사용자의 저장 안 한 작업이 사라지고 원인 자료도 없어집니다. "
            + "멈춤 진단 자료는 JalveRa 로그 폴더의 hangs 폴더에 저절로 남습니다.";

        /// <summary>함수를 STA 스레드에서 실행하고 결과를 기다린다(시간 제한 포함).</summary>
        private T RunOnSta<T>(Func<T> func, int timeoutMs = 20000)
        {
            if (_staQueue == null || _staQueue.IsAddingCompleted)
                throw new ObjectDisposedException(nameof(McpPipeServer));
            // Fails fast without queuing when the current job has already run longer than this
            // call's timeout. For example, with a 20000 ms timeout and a job started 25 s ago, the
            // call throws at once.
            if (_staRunning is { } running && DateTime.Now - running.StartedAt > TimeSpan.FromMilliseconds(timeoutMs))
                throw new TimeoutException(PendingMessage(running));
            // Continuations run asynchronously, so the waiting caller does not resume inline on
            // the STA thread.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var started = new StrongBox<StaRun>();
            _staQueue.Add(Tracked(() =>
            {
                try { completion.TrySetResult(func()); }
                catch (Exception ex) { completion.TrySetException(ex); }
            }, started));
            // The caller blocks until either the job completes or the delay elapses.
            if (Task.WhenAny(completion.Task, Task.Delay(timeoutMs)).GetAwaiter().GetResult() != completion.Task)
            {
                ComLog.TraceTimeout(timeoutMs);
                // 시간 안에 안 끝난 이 작업만 멈추게 청하고 진단 자료를 hangs 폴더에 남긴다.
                if (_staRunning is { } current && ReferenceEquals(current, started.Value))
                {
                    current.RequestCancel($"{timeoutMs / 1000}초 시간 초과");
                    HangDiagnostics.Capture(current.Tool, current.StartedAt, current.StageText);
                }
                throw new TimeoutException(_staRunning is { } pending ? PendingMessage(pending)
                    : "Hancom operation is still pending. Check the Hancom window and do not retry this operation until its outcome is known.");
            }
            // Returns the result or rethrows the job's original exception.
            return completion.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works like RunOnSta but reports each stage of a named edit operation to the tracker:
        /// start, complete, fail or timeout. It does not include the fast-fail check for an already
        /// long-running job.
        /// </summary>
        private bool RunTrackedReplaceOnSta(string operationId, Func<bool> action, int timeoutMs = 20000)
        {
            if (_staQueue == null || _staQueue.IsAddingCompleted)
                throw new ObjectDisposedException(nameof(McpPipeServer));
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var work = Tracked(() =>
            {
                try
                {
                    var result = action();
                    // The tracker is updated before the caller is released, so a poll after return
                    // sees the final state.
                    _editOperations.Complete(operationId, result);
                    completion.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    _editOperations.Fail(operationId, ex);
                    completion.TrySetException(ex);
                }
            });
            try
            {
                _staQueue.Add(() =>
                {
                    // The tracker decides at dequeue time whether this operation may run.
                    if (!_editOperations.TryStart(operationId)) return;
                    work();
                });
            }
            catch (Exception ex)
            {
                // If the job cannot be queued, for example after CompleteAdding, the operation is
                // marked failed before the exception propagates.
                _editOperations.Fail(operationId, ex);
                throw;
            }
            if (Task.WhenAny(completion.Task, Task.Delay(timeoutMs)).GetAwaiter().GetResult() != completion.Task)
            {
                // On timeout the tracker supplies the kind and state reported to the caller, who
                // is told to poll by operationId.
                var receipt = _editOperations.Timeout(operationId);
                ComLog.TraceTimeout(timeoutMs);
                throw new TimeoutException($"Hancom {receipt.Kind} operation {operationId} is {receipt.State}. Poll edit_operation with this operationId before another edit. A running native call may still change the document. {HancomWindows.Describe(HancomWindows.List(null))}");
            }
            return completion.Task.GetAwaiter().GetResult();
        }
    }
}
