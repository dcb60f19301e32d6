/*
 * Runs an MCP host inside the desktop app: a listener loop accepts named-pipe connections for the
 * current user and serves each one on a thread-pool task through its own McpPipeServer. All these
 * sessions hand COM work to one queue, which a dedicated STA thread drains one action at a time
 * through a WPF dispatcher timer; refreshes and session cleanup use the same queue. Status fields,
 * the open-document snapshot and the edit-lease table are shared across threads under one lock.
 * Start must run before anything is served, and Dispose stops the listener, closes client pipes
 * and completes the queue so the STA loop drains and exits.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows.Threading;
using ValsaNix.Models;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

/// <summary>
/// 데스크톱 앱 안에서 실행하는 MCP 호스트입니다. 명명된 파이프로 세션을 받고,
/// 같은 HwpComService 인스턴스로 HWP COM 호출을 하나의 STA 스레드에서 차례로 실행합니다.
/// </summary>
public sealed class McpLocalHost : IDisposable
{
    /// <summary>
    /// Shared by every session, so all sessions see the same HWP instances and ownership.
    /// </summary>
    private readonly IHwpComService _hwp;
    private readonly string _pipeName;
    /// <summary>
    /// Created here but started only by Start, because the apartment state has to be set before the
    /// thread starts.
    /// </summary>
    private readonly Thread _sta;
    /// <summary>
    /// Non-null once Start has run, which makes a second Start call return without doing anything.
    /// </summary>
    private Task? _listener;
    private DateTime? _operationStarted;
    private DateTime? _lastChecked;
    /// <summary>
    /// Stays null until the first refresh completes, so a caller can tell "not checked yet" apart
    /// from "not connected".
    /// </summary>
    private bool? _connected;
    private string? _lastError;
    /// <summary>
    /// Only the STA thread takes from this queue; adding after CompleteAdding throws, which Enqueue
    /// swallows.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    /// <summary>
    /// Keyed by the 8-character session id; entries are removed when their Serve call finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, NamedPipeServerStream> _clients = new();
    /// <summary>문서를 고쳐 쓰는 세션. 한 문서에 한 세션만 — 먼저 편집을 시작한 쪽에 귀속됩니다.</summary>
    private readonly Dictionary<string, EditLease> _editors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>문서의 편집 잠금. 두 세션이 같은 문서를 고치면 서로의 작업이 덮어써지므로,
    ///            고치기(편집 작업)는 문서 하나에 세션 하나로만 엽니다.</summary>
    private sealed record EditLease(string Owner, HwpDocumentKey Document, string Path, DateTime Since);
    /// <summary>
    /// Guards the status fields and _editors; _editors is a plain Dictionary, so every read and
    /// write of it takes this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>각 세션의 찾기/바꾸기에 넘기는 시간 상한(밀리초).</summary>
    internal int FindReplaceTimeoutMs { get; set; } = 60_000;
    private string _operation = "대기 중";
    private HwpDocumentInfo[] _documents = [];
    /// <summary>
    /// A 0/1 flag set with Interlocked so that at most one refresh sits in the queue at a time.
    /// </summary>
    private int _refreshPending;
    /// <summary>
    /// A 0/1 flag; Interlocked.Exchange in Dispose lets only the first call do the shutdown.
    /// </summary>
    private int _disposed;
    private readonly McpEditOperationTracker _editOperations = new();
    public Action<string>? OnLog { get; set; }
    public string PipeName => _pipeName;

    /// <summary>직전 오류 표시를 지웁니다.</summary>
    public void ClearError()
    {
        lock (_gate) _lastError = null;
    }

    public McpLocalHost(IHwpComService? hwp = null, string? pipeName = null)
    {
        _hwp = hwp ?? new HwpComService();
        HancomFontMetrics.WarmFor(null);
        _pipeName = pipeName ?? McpHostIdentity.PipeName;
        // Background, so a STA loop that is still running does not keep the process alive.
        _sta = new Thread(StaLoop) { IsBackground = true, Name = "JalveRa Host COM STA" };
        _sta.SetApartmentState(ApartmentState.STA);
    }

    public void Start()
    {
        if (_listener is not null) return;
        _sta.Start();
        _listener = ListenAsync();
        // Only the concrete service gets the startup cleanup, and it runs on the STA thread like
        // every other COM call.
        if (_hwp is HwpComService native)
            Enqueue(() =>
            {
                try { native.QuitEmptyOwned(); }
                catch (Exception ex) { LogError(ex); }
            });
        RequestRefresh();
    }

    public McpHostStatus Status
    {
        get
        {
            // Returns a copy taken under the lock. A lease with a path is stored under two keys,
            // so its owner appears twice in the editor list.
            lock (_gate)
                return new(_clients.Count, _queue.Count, _operation, _operationStarted,
                    _connected, _documents.ToArray(), _lastError, _lastChecked,
                    // 접속 중인 세션과 각자 편집 중인 문서.
                    _clients.Keys.Order().ToArray(),
                    _editors.Select(e => $"{e.Key}: {e.Value.Owner}").ToArray());
        }
    }

    /// <summary>
    /// 열린 문서 목록과 연결 상태를 STA 스레드에서 다시 읽습니다. <c>_refreshPending</c>으로
    /// 한 번에 하나만 큐에 넣어 COM 호출이 겹치지 않게 합니다.
    /// </summary>
    public void RequestRefresh()
    {
        // The exchange sets the flag to 1 and returns the old value; an old value of 1 means a
        // refresh is already queued, so this call is dropped.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _refreshPending, 1) != 0) return;
        Enqueue(() =>
        {
            try
            {
                // COM 호출은 STA 스레드에서 호출한다.
                var docs = _hwp.GetOpenDocuments().ToArray();
                // HWP counts as connected if any document is open, even when IsHwpRunning alone
                // would report false.
                var connected = docs.Length > 0 || _hwp.IsHwpRunning;
                lock (_gate)
                {
                    _documents = docs;
                    _connected = connected;
                    _lastChecked = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // Cleared in finally so that a failed refresh does not block every later request.
                Interlocked.Exchange(ref _refreshPending, 0);
            }
        });
    }

    private void StaLoop()
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        // Every 10 ms tick takes at most one action, without blocking, so the dispatcher keeps
        // pumping COM messages between actions.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background, (_, _) =>
        {
            if (_queue.TryTake(out var action))
            {
                lock (_gate)
                {
                    _operation = "COM 작업 실행 중";
                    _operationStarted = DateTime.Now;
                }
                try { action(); }
                catch (Exception ex) { LogError(ex); }
                finally
                {
                    lock (_gate)
                    {
                        _operation = "대기 중";
                        _operationStarted = null;
                    }
                }
            }
            // IsCompleted is true only after CompleteAdding and once the queue is empty, so work
            // that is already queued still runs before shutdown.
            if (_queue.IsCompleted) dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        }, dispatcher);
        // Blocks and pumps messages until the shutdown above is requested; the timer is stopped
        // only after that.
        Dispatcher.Run();
        timer.Stop();
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A fresh server instance is made for each connection. MaxAllowedServerInstances
                // lets many sessions stay connected at once, and CurrentUserOnly restricts clients
                // to the same user.
                pipe = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                // The first 8 hex characters of a new GUID; it serves as the session id in logs
                // and leases.
                var id = Guid.NewGuid().ToString("N")[..8];
                var accepted = pipe;
                _clients[id] = accepted;
                // Clearing the local hands ownership to Serve, so the finally block below does not
                // dispose the accepted pipe.
                pipe = null;
                _ = Task.Run(() => Serve(id, accepted));
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // Only a cancellation caused by _stop ends the loop; other cancellations go to the
                // general handler.
                break;
            }
            catch (Exception ex)
            {
                // 파이프 생성 실패가 루프를 죽이면 호스트가 조용히 연결을 받지
                // 않는다. 잠깐 쉬고 다시 건다.
                LogError(ex);
                // A 500 ms pause before retrying; if the host stops during the pause, the loop
                // ends.
                try { await Task.Delay(500, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                // Disposes only a pipe that never connected or failed before being handed off.
                pipe?.Dispose();
            }
        }
    }

    private void Serve(string id, NamedPipeServerStream pipe)
    {
        // Per-session selection captured by the closures below and read again during cleanup.
        HwpDocumentInfo? selected = null;
        var server = new McpPipeServer("", _hwp, () => selected, document => selected = document, false, null)
        {
            SessionId = id,
            // 호스트의 모든 세션이 같은 편집 기록을 씁니다.
            EditOperations = _editOperations,
            FindReplaceTimeoutMs = FindReplaceTimeoutMs,
            HostSelectDocument = document => selected = document,
            HostCanEdit = document => CanEdit(id, document),
            HostEditRefusal = document => { lock (_gate) { var h = OtherHolder(id, document); return h is null ? null : HeldMessage(h); } },
            HostAcquireEdit = document => AcquireEdit(id, document),
            HostReleaseEdit = document => ReleaseEdit(id, document),
            HostValidateDocument = document =>
            {
                // Rereads the open documents at validation time and also frees leases on documents
                // that have closed.
                var open = _hwp.GetOpenDocuments().ToArray();
                var current = open.SingleOrDefault(d => d.Key == document.Key);
                ReleaseClosedLeases(open);
                // A document that had a path and now matches an entry with no path counts as
                // closed, not as renamed.
                if (current is null || (string.IsNullOrEmpty(current.FullName) && !string.IsNullOrEmpty(document.FullName)))
                    throw new InvalidOperationException(McpPipeServer.ClosedDocumentMessage(document.FullName));
                // Path comparison ignores case, so "A.hwp" and "a.hwp" count as the same path.
                if (!string.Equals(current.FullName, document.FullName, StringComparison.OrdinalIgnoreCase))
                    // 번호를 알려 주고 새 경로로 계속하는 길을 일러 줍니다.
                    throw new InvalidOperationException(
                        $"선택한 문서의 경로가 바뀌었습니다: {document.FullName} → {current.FullName} " +
                        $"(documentId {current.DocumentId}, appProcessId {current.AppProcessId}). " +
                        $"새 경로로 계속하려면 select_document({{documentId: {current.DocumentId}, appProcessId: {current.AppProcessId}}})를 호출하세요.");
            },
            HostReportError = message => { lock (_gate) _lastError = message; },
            OnLog = message => { if (message.StartsWith("MCP 파이프 오류:", StringComparison.Ordinal)) OnLog?.Invoke($"[{id}] {message}"); }
        };
        OnLog?.Invoke($"MCP 세션 연결: {id}");
        // 세션 연결과 종료를 호출 기록에 남긴다.
        McpCallLog.Session(id, "connect", null);
        try
        {
            // Runs until the connection ends and is given the shared queue for its COM work.
            server.ServeConnection(pipe, _queue);
        }
        catch (Exception ex)
        {
            // 한쪽 세션의 비정상 종료가 호스트 전체로 번지지 않게 예외를 경계 안에서 끊는다.
            if (!_stop.IsCancellationRequested) LogError(ex);
        }
        finally
        {
            // The pipe is disposed and the session dropped right away, while COM-side cleanup is
            // queued to the STA thread.
            pipe.Dispose();
            _clients.TryRemove(id, out _);
            // 이 세션의 선택과 잠금을 호스트의 것으로 남기지 않는다.
            Enqueue(() =>
            {
                server.EndHostSession();
                try
                {
                    // Closing reference documents may close the selected one, so the selection is
                    // checked again afterwards.
                    var closedLinks = server.CloseReferencesAtSessionEnd();
                    if (closedLinks.Count > 0) OnLog?.Invoke($"[{id}] 세션이 끝나 참조 문서 {closedLinks.Count}개를 닫았습니다.");
                    // 참조 문서를 닫았으면 선택한 문서가 아직 열려 있는지 다시 확인한다.
                    if (selected is not null && closedLinks.Count > 0
                        && !_hwp.GetOpenDocuments().Any(d => d.Key == selected.Key))
                        selected = null;
                }
                catch (Exception ex) { LogError(ex); }
                if (selected is not null && _hwp is HwpComService ownedHost)
                {
                    try { ownedHost.ReleaseOwned(selected); }
                    catch (Exception ex) { LogError(ex); }
                }
                // Removes every key this session holds, covering both the number key and the path
                // key of each lease.
                lock (_gate)
                    foreach (var key in _editors.Where(e => e.Value.Owner == id).Select(e => e.Key).ToArray())
                        _editors.Remove(key);
            });
            OnLog?.Invoke($"MCP 세션 종료: {id}");
            McpCallLog.Session(id, "disconnect", null);
        }
    }

    // 문서 번호 키와, 경로가 있으면 전체 경로 키로 잠급니다.
    private static string[] DocumentKeys(HwpDocumentInfo doc) =>
        string.IsNullOrEmpty(doc.FullName)
            ? [$"문서 {doc.Key}"]
            : [$"문서 {doc.Key}", Path.GetFullPath(doc.FullName)];

    /// <summary>
    /// Editing is allowed when no other session holds any key of the document; this session's own
    /// lease does not block it.
    /// </summary>
    private bool CanEdit(string id, HwpDocumentInfo doc)
    {
        lock (_gate) return OtherHolder(id, doc) is null;
    }

    /// <summary>이 문서를 이미 편집 중인 다른 세션.</summary>
    private EditLease? OtherHolder(string id, HwpDocumentInfo doc) =>
        DocumentKeys(doc).Select(key => _editors.GetValueOrDefault(key)).FirstOrDefault(lease => lease is not null && lease.Owner != id);

    /// <summary>
    /// Checks and writes under one lock so two sessions cannot both take the same document.
    /// </summary>
    private void AcquireEdit(string id, HwpDocumentInfo doc)
    {
        lock (_gate)
        {
            if (OtherHolder(id, doc) is { } holder) throw new InvalidOperationException(HeldMessage(holder));
            var name = $"문서 {doc.Key}";
            // Acquiring again for the same document keeps the original start time, so the "since"
            // shown to others does not move.
            var since = _editors.GetValueOrDefault(name) is { } own && own.Owner == id && own.Document == doc.Key ? own.Since : DateTime.Now;
            var lease = new EditLease(id, doc.Key, doc.FullName ?? "", since);
            // One lease object is stored under each key, so the same file open under another
            // document number is also blocked by its path key.
            foreach (var key in DocumentKeys(doc)) _editors[key] = lease;
        }
    }

    /// <summary>
    /// Only the hour and minute of the lease start are shown.
    /// </summary>
    internal static string HeldMessage(string owner, DateTime since) =>
        $"다른 MCP 세션({owner}, {since:HH:mm}부터)이 이 문서를 편집 중입니다. 그 연결이 끝나면(그 Claude 세션 종료 또는 /mcp 재연결) 풀립니다. " +
        "그 세션이 이 문서를 연 창을 닫았다면 잠금도 함께 풀립니다.";

    private static string HeldMessage(EditLease lease) => HeldMessage(lease.Owner, lease.Since);

    /// <summary>
    /// Removes only keys this session owns; keys held by other sessions are left alone.
    /// </summary>
    private void ReleaseEdit(string id, HwpDocumentInfo doc)
    {
        lock (_gate)
            foreach (var key in DocumentKeys(doc))
                if (_editors.TryGetValue(key, out var lease) && lease.Owner == id) _editors.Remove(key);
    }

    /// <summary>사용자가 연 창을 닫으면 멈춘 세션이 남겨 둔 잠금도 풀립니다 — 같은 문서를
    /// 영영 열 수 없게 되는 일을 막습니다.</summary>
    internal void ReleaseClosedLeases(IReadOnlyCollection<HwpDocumentInfo> open)
    {
        // If several open entries share a key, only the first one is used.
        var byDocument = open.GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.First());
        // Iterates over a copy so entries can be removed inside the loop. A lease is dropped when
        // its document number is gone, or when it recorded a path and the open document's path now
        // differs.
        lock (_gate)
            foreach (var (name, lease) in _editors.ToArray())
                if (!byDocument.TryGetValue(lease.Document, out var doc) || lease.Path.Length > 0 && !string.Equals(doc.FullName ?? "", lease.Path, StringComparison.OrdinalIgnoreCase))
                {
                    _editors.Remove(name);
                    OnLog?.Invoke($"[{lease.Owner}] 닫힌 문서의 편집 잠금을 풀었습니다: {name}");
                }
    }

    /// <summary>
    /// Once Dispose has completed the queue, work added later is discarded instead of raising an
    /// error.
    /// </summary>
    private void Enqueue(Action action)
    {
        // 호스트가 끝난 뒤 들어온 요청은 조용히 버린다 — 예외로 터뜨리지 않는다.
        try { _queue.Add(action); } catch (InvalidOperationException) { /* 호스트가 닫힘 */ }
    }
    /// <summary>
    /// Keeps only the latest message for Status and also forwards it to OnLog.
    /// </summary>
    private void LogError(Exception ex)
    {
        lock (_gate) _lastError = ex.Message;
        OnLog?.Invoke($"MCP 호스트 오류: {ex.Message}");
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancels the pending connection wait or retry delay in ListenAsync.
        _stop.Cancel();
        foreach (var pipe in _clients.Values) pipe.Dispose();
        // After this, Enqueue discards new work, and the STA loop shuts down once the queue is
        // empty.
        _queue.CompleteAdding();
    }
}
