/*
 * Part of the main view model that lets outside callers and the UI drive documents open in the
 * word processor: reading the caret place, checking for unsaved changes, moving to a paragraph,
 * saving, showing windows, opening files and starting layout fitting. Service calls in the async
 * methods are passed through RunOnStaThread and awaited. Most methods report through their return
 * value rather than throwing: null for success or "unknown", and a message string for a failure.
 * Opening runs OpenForControlAsync, then OpenForControlGatedAsync, then OpenForControlCoreAsync.
 * Those steps wait for a running fit, for IsBusy to clear and for the start gate, then open the
 * file, refresh Documents and the combo items, and select the result. StartFitForControlAsync
 * hands the fit to FitJobs and reports on the shared OpenFlow card, which FinishOpenCard marks
 * done.
 */
using ValsaNix.Models;
using ValsaNix.Services;
using ValsaNix.Services.Fit;
using ValsaNix.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using Microsoft.Win32;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;

namespace ValsaNix.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the exception from the last failed open in OpenForControlCoreAsync;
        /// OpenForControlAsync takes and clears it with Interlocked.Exchange, so it is attached to
        /// at most one failure card.
        /// </summary>
        private Exception _lastOpenFailure;
        /// <summary>
        /// Features that need the concrete HwpComService or IHwpDocumentWindows type-test this
        /// field, and fall back to null, a message or "unsupported" when it is another
        /// implementation.
        /// </summary>
        private readonly IHwpComService _hwpService;

        /// <summary>
        /// Changing the selection makes the four listed commands re-check CanExecute.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AnalyzeLayoutCommand), nameof(OpenPageLayoutCommand), nameof(LoadStructureCommand), nameof(ExportJsonCommand))]
        private HwpDocumentInfo _selectedDocument;

        [ObservableProperty]
        private ComboDocItem _selectedComboItem;

        bool _syncingSelection;

        [ObservableProperty] private HwpNode _selectedNode;

        /// <summary>문서 구조 조회 방식.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsComSource), nameof(IsHwpxSource))]
        private StructureDataSource _dataSource = StructureDataSource.Com;

        HwpNode _prevSelectedNode;
        CancellationTokenSource _moveCts;

        /// <summary>에이전트(MCP) 서버를 돌리는 동안 채워진다.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAgentActive))]
        string _agentToken;

        McpPipeServer _pipeServer;
        McpPipeServer _publicPipeServer;

        EditSession _editSession;

        /// <summary>구조를 마지막으로 읽은 시점의 문서 판 — 「새로고침」이 이 판의 밖에서 적용되면 알린다(2026-05-24).</summary>
        private SnapshotContext _currentSnapshot;

        /// <summary>
        /// Setting this flips IsNotBusy and makes the listed commands re-check CanExecute; the open
        /// path also polls it and refuses to start while it is set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(OpenPageLayoutCommand), nameof(AnalyzeLayoutCommand), nameof(LoadStructureCommand), nameof(ExportJsonCommand), nameof(BenchmarkCommand), nameof(OpenStyleSheetCommand))]
        private bool _isBusy;

        bool _autoRefreshRunning;
        bool _documentsInitialized;

        [ObservableProperty] private LayoutRow _selectedLayoutRow;
        [ObservableProperty] private bool _layoutProblemsOnly;

        LayoutAuditReport _layoutReport;

        [ObservableProperty] private bool _canRestoreLiveOperation;

        McpPipeServer _lastLiveServer;
        string _lastLiveAttachment;
        string _lastLiveOperation;
        int _liveUiGeneration;
        DateTime _lastReopenCheck;
        CancellationTokenSource _layoutReadCancel;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CancelLayoutReadCommand))]
        private bool _isLayoutReading;

        private const double OutlinePxPerMm = 1.7;

        ComPagePeekSource _pagePeekSource;
        NavigatorResult _navigator;

        [ObservableProperty] private bool _navNeedsHancom;
        [ObservableProperty] private bool _navLoading;
        [ObservableProperty] private bool _showDevTabs;
        [ObservableProperty] private int _rightTabIndex;
        [ObservableProperty] private bool _showLog;
        [ObservableProperty] private bool _activityThisDocumentOnly;
        [ObservableProperty] private bool _activityRunning;

        int _finishedTotal;
        string _logPath;
        long _logOffset;
        DispatcherTimer _panelTimer;
        int _panelTicks;
        int _navGeneration;

        /// <summary>지금 한컴한글의 캐럿 자리 — 본문(-1,캐럿문단) 또는 표 안(표 머리 본문・칸). 표는 자리값을 되돌려 준다(2026-05-24).</summary>
        public async System.Threading.Tasks.Task<CaretPlace> ReadCaretPlaceAsync()
        {
            // Caret reading exists only on the concrete COM service; any other implementation, or
            // no selection, gives null.
            if (SelectedDocument is not { } doc || _hwpService is not HwpComService native)
                return null;
            try
            {
                return await RunOnStaThread(() => native.ReadCaretPlace(doc));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>선택한 문서에 지금 저장 안 한 바뀜이 있는가 — 묻기 전에 부른다(2026-06-06).</summary>
        public async System.Threading.Tasks.Task<bool?> IsSelectedModifiedAsync()
        {
            // A null result means "unknown"; callers get true or false only from a successful
            // query.
            if (SelectedDocument is not { } doc)
                return null;
            try
            {
                return await RunOnStaThread(() => _hwpService.IsDocumentModified(doc));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // When the owning process has exited, the document list is refreshed (unless
                // another task holds IsBusy) so the dead entry drops out, and the answer stays
                // unknown.
                if (doc.AppProcessId > 0 && !HwpComService.ProcessAlive(doc.AppProcessId)) // 한글이 죽었다(2026-05-25)
                {
                    ComLog.Info($"한글({doc.AppProcessId})이 끝나 {doc.FileName}을(를) 패널에서 뺍니다.");
                    if (!IsBusy)
                        await RefreshDocuments(auto: true);
                    return null;
                }
                // Otherwise the failure may come from the same path having been reopened; if
                // FollowReopenedSelectedAsync moves the selection, the query is tried once more on
                // the new document, and a second failure is swallowed.
                if (await FollowReopenedSelectedAsync() && SelectedDocument is { } now) // 같은 경로로 다시 열렸으면 따라간다(2026-05-25)
                    try
                    {
                        return await RunOnStaThread(() => _hwpService.IsDocumentModified(now));
                    }
                    catch (Exception inner) when (inner is not OutOfMemoryException)
                    {
                    }

                return null;
            }
        }

        /// <summary>문서의 문맥(목록・문단)으로 찾기 지점을 부른다.</summary>
        public async System.Threading.Tasks.Task<string> ShowPlaceAsync(HwpDocumentInfo doc, int list, int paragraph)
        {
            try
            {
                // The lambda returns a dummy value only because RunOnStaThread takes a
                // result-returning delegate; success is signalled by returning null.
                await RunOnStaThread(() =>
                {
                    _hwpService.MoveCursorToParagraph(doc, list, paragraph);
                    return true;
                });
                return null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return ex.Message;
            }
        }

        public async System.Threading.Tasks.Task<string> SaveSelectedAsync()
        {
            if (SelectedDocument is not { } doc)
                return "문서를 고르세요.";
            // A document without FullName has never been saved and has no path to save to, so the
            // user is asked to choose one in the word processor.
            if (string.IsNullOrEmpty(doc.FullName))
                return "저장한 적 없는 새 문서입니다. 한글에서 「다른 이름으로 저장」으로 자리를 정해 주세요.";
            try
            {
                await RunOnStaThread(() => _hwpService.SaveDocument(doc, null));
                return null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return ex.Message;
            }
        }

        public System.IntPtr SelectedWindowHandle
        {
            get
            {
                // Returns zero when nothing is selected or when the service cannot report windows.
                return SelectedDocument is not { } doc || _hwpService is not IHwpDocumentWindows windows
                    ? System.IntPtr.Zero
                    : windows.GetDocumentWindowHandle(doc);
            }
        }

        public bool IsSelectedWindowShown
        {
            get
            {
                // When the service cannot report windows, a selected document is assumed to be
                // shown.
                return SelectedDocument is { } doc && (_hwpService is not IHwpDocumentWindows windows || windows.IsDocumentWindowShown(doc));
            }
        }

        public async System.Threading.Tasks.Task<string> ShowSelectedWindowAsync()
        {
            if (SelectedDocument is not { } doc || _hwpService is not IHwpDocumentWindows windows)
                return "선택한 문서의 한글 창을 표시할 수 없습니다.";
            try
            {
                await RunOnStaThread(() =>
                {
                    windows.ShowDocumentWindow(doc);
                    return true;
                });
                return null;
            }
            catch (System.Exception ex) when (ex is not OutOfMemoryException)
            {
                return ex.Message;
            }
        }

        public void SelectPath(string path)
        {
            // Paths are compared with AuthoredRangeStore.SamePath rather than plain string
            // equality.
            var opened = Documents.FirstOrDefault(d => ValsaNix.Services.AuthoredRangeStore.SamePath(d.FullName, path));
            // An open document reuses the combo entry with the same Key or gets a new "open"
            // entry. A path that is not open reuses the entry with the same path or gets a
            // "closed" entry named after the file.
            var item = opened != null
                ? ComboItems.FirstOrDefault(i => i.Doc?.Key == opened.Key) ?? new ComboDocItem(opened, path, opened.FileName, true)
                : ComboItems.FirstOrDefault(i => ValsaNix.Services.AuthoredRangeStore.SamePath(i.FullPath, path)) ?? new ComboDocItem(null, path, System.IO.Path.GetFileName(path), false);
            // Only new entries are added, so repeated calls for the same path do not duplicate
            // items.
            if (!ComboItems.Contains(item)) ComboItems.Add(item);
            SelectedComboItem = item;
        }

        public async System.Threading.Tasks.Task<(HwpDocumentInfo Doc, bool AlreadyOpen, string Error)> OpenForControlAsync(string path)
        {
            // A cancel requested while an open was pending is consumed here and ends this request
            // before anything starts.
            if (OpenFlow.TakeCancelled()) // 여는 중 「취소」(2026-07-11)
                return (null, false, "cancelled");
            OpenFlow.Set("open", System.IO.Path.GetFileName(path));
            var opening = OpenForControlGatedAsync(path);
            // Waits up to 90 seconds. If the card is still at stage "open" by then, it is failed
            // with a message that depends on whether the input-lock notice is set, but the open
            // keeps running and is still awaited below.
            if (await System.Threading.Tasks.Task.WhenAny(opening, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(90))) != opening && OpenFlow.Current?.Stage == "open")
                // 한컴 응답 없음(2026-07-12) — 대화상자가 떠 있다는 진단이 있으면 진단대로 말한다.
                OpenFlow.Fail(HancomInputLock.Notice != null ? "한글 대화상자에 답해 주세요" : "한글이 답하지 않습니다 — 한글 창을 확인해 주세요");
            var r = await opening;
            // The retry action reposts this whole method on the UI dispatcher.
            if (r.Doc == null)
                OpenFlow.Fail(r.Error ?? "열지 못했습니다.", retry: () => Application.Current.Dispatcher.InvokeAsync(() => OpenForControlAsync(path)), exception: System.Threading.Interlocked.Exchange(ref _lastOpenFailure, null));
            return r;
        }

        /// <summary>진행 중인 조판 맞춤이 끝날 때까지 기다린다(최대 2분) — 한 번에 한 문서만(2026-07-13).</summary>
        private static async System.Threading.Tasks.Task WaitForFitToEnd()
        {
            // Polls every 200 ms up to 120000 ms, so at most 600 checks (two minutes); after that
            // it returns even if a fit is still running.
            for (int waited = 0; FitJobs.Running && waited < 120000; waited += 200)
                await System.Threading.Tasks.Task.Delay(200);
        }

        private async System.Threading.Tasks.Task<(HwpDocumentInfo Doc, bool AlreadyOpen, string Error)> OpenForControlGatedAsync(string path)
        {
            await WaitForFitToEnd(); // 진행 중인 조판 맞춤이 있으면 끝나길 기다린다(2026-07-13)
            // Waits at most 30000 ms in 100 ms steps (300 polls); if IsBusy is still set
            // afterwards, the core method returns a busy message instead of opening.
            for (int waited = 0; IsBusy && waited < 30000; waited += 100)
                await System.Threading.Tasks.Task.Delay(100); // BckHWP의 진행 — 30초까지
            LockIndicator.Start(); // 잠금 화살표(2026-08-13)
            // If the gate is not obtained within 10 minutes, the request fails without opening;
            // once obtained, it is released in finally on every exit.
            if (!await _hancomStart.WaitAsync(TimeSpan.FromMinutes(10))) // 대화상자에 앉은 한글(2026-07-09)
                return (null, false, "한글이 시작되지 않습니다(대화상자를 확인해 주세요).");
            try
            {
                return await OpenForControlCoreAsync(path);
            }
            finally
            {
                _hancomStart.Release();
            }
        }

        private async System.Threading.Tasks.Task<(HwpDocumentInfo Doc, bool AlreadyOpen, string Error)> OpenForControlCoreAsync(string path)
        {
            // Path lookup used twice: before opening, to decide "already open", and after opening,
            // to pick the entry from the refreshed list.
            HwpDocumentInfo FindOpened() => Documents.FirstOrDefault(d => ValsaNix.Services.AuthoredRangeStore.SamePath(d.FullName, path));

            if (IsBusy)
                return (null, false, "BckHWP가 다른 작업 중입니다. 잠시 뒤 다시 보내 주세요.");
            // An already-open file skips the open and the list refresh, and is only selected and
            // shown.
            bool already = FindOpened() != null;
            if (!already)
            {
                IsBusy = true;
                Log("파일 열기(외부 요청): " + System.IO.Path.GetFileName(path));
                try
                {
                    // The open task is wrapped by HancomDialogs.Watch; a null result is treated as
                    // no response.
                    var opened = await HancomDialogs.Watch(RunOnStaThread(() => _hwpService.OpenDocument(path)));
                    if (opened == null)
                        return (null, false, "한컴한글이 응답하지 않습니다.");
                    AddToRecent(opened);
                    // Documents is rebuilt from the service's current list, and the opened
                    // document is appended when its Key is missing from that list.
                    var docs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
                    Documents.Clear();
                    foreach (var item in docs)
                        Documents.Add(item);
                    if (!docs.Any(d => d.Key == opened.Key))
                        Documents.Add(opened);
                    RebuildComboItems();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // The exception is kept for OpenForControlAsync to attach to the failure card.
                    _lastOpenFailure = ex;
                    return (null, false, ex.Message);
                }
                finally
                {
                    // IsBusy is cleared on every exit from the open, including the early returns
                    // above.
                    IsBusy = false;
                }
            }
            var doc = FindOpened();
            // If no listed document matches the path, the request reports an error, with
            // AlreadyOpen as computed before the open.
            if (doc == null)
                return (null, already, "열었지만 한글의 문서 목록에 보이지 않습니다.");
            SelectedDocument = doc;
            // A failure to show the window is only logged; the open still counts as a success.
            var shown = await ShowSelectedWindowAsync();
            if (shown != null)
                Log("한글 창 표시 실패: " + shown);
            return (doc, already, null);
        }

        /// <summary>여는 HWPX에 조판 맞춤을 건다(2026-07-07) — 맞춤은 뒤에서 돌고 곧바로 「running」을 돌려준다.</summary>
        public async System.Threading.Tasks.Task<JsonObject> StartFitForControlAsync(HwpDocumentInfo doc, bool alreadyOpen, string hwpxPath, string sidecarPath)
        {
            // Every refusal below returns state "not-started" together with a reason string.
            static JsonObject NotStarted(string reason) => new JsonObject { ["state"] = "not-started", ["reason"] = reason };

            if (_hwpService is not HwpComService native)
                return NotStarted("unsupported");
            // An already-open document is fitted only when it is known to be unmodified; a failed
            // check counts as modified and is refused.
            if (alreadyOpen)
            {
                bool modified;
                try
                {
                    modified = await RunOnStaThread(() => _hwpService.IsDocumentModified(doc));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    modified = true;
                }
                if (modified)
                    return NotStarted("already-open-modified");
            }
            // Preparation runs on the thread pool; a null sidecar means it failed, and its error
            // becomes the reason.
            var (sidecar, error) = await System.Threading.Tasks.Task.Run(() => FitRun.Prepare(hwpxPath, sidecarPath));
            if (sidecar == null)
                return NotStarted(error);
            // Waits up to two minutes for a running fit before starting this one.
            await WaitForFitToEnd();
            Log("조판 맞춤 시작: " + System.IO.Path.GetFileName(hwpxPath));
            LockIndicator.Start();
            // FitJobs.Start takes the job delegate, and the method returns "running" at once. The
            // delegate runs the fit through RunOnStaThread with the progress callback and returns
            // its JSON result.
            FitJobs.Start(hwpxPath, async progress =>
            {
                JsonObject result;
                try
                {
                    result = await HancomDialogs.Watch(RunOnStaThread(() => FitRun.Run(native, doc, hwpxPath, sidecar, true, progress)));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // On failure the open card is failed only while it is still at stage "fit",
                    // and the exception is rethrown so the job sees it.
                    if (OpenFlow.Current?.Stage == "fit")
                        OpenFlow.Fail("문서는 열었지만 조판 맞춤을 끝내지 못했습니다: " + ex.Message, null, ex);
                    throw;
                }
                ComLog.Info($"조판 맞춤: {System.IO.Path.GetFileName(hwpxPath)} 쪽 {result["pagesMatched"]}/{result["pagesTotal"]} 맞음");
                // The card is finished only while it is still at "fit", so a card replaced in the
                // meantime is left alone.
                if (OpenFlow.Current?.Stage == "fit")
                    FinishOpenCard(doc.AppProcessId);
                return result;
            });
            return new JsonObject { ["state"] = "running" };
        }

        public void FinishOpenCard(int processId) // 파일 열기(2026-07-12)
        {
            // Marks the shared card done, then polls on the UI dispatcher without blocking the
            // caller.
            OpenFlow.Set("done", processId: processId);
            ComLog.Info($"열기 상태 창: 다 열었습니다 (한글 {processId})");
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Up to 10 rounds of 3 seconds each (30 s). It stops if another stage has replaced
                // "done" or SuppressOpenDone is set. While the foreground window belongs to a
                // process other than processId, it keeps waiting; otherwise it stops.
                for (int i = 0; i < 10; i++) // 한글 창이 준비된 뒤에 — 막 연 문서를 가리지 않는다
                {
                    if (OpenFlow.Current is { Stage: not OpenFlow.Done }) // 그 사이 누군가 덮어썼으면 손대지 않는다
                        return;
                    await System.Threading.Tasks.Task.Delay(3000);
                    if (OpenFlow.SuppressOpenDone) // 그 사이 파일을 직접 눌렀다 — 띄우지 않는다
                        return;
                    if (_hwpService is HwpComService && HwpComService.ForegroundWindow.Process(HwpComService.ForegroundWindow.Get()) != processId) // 앞에 창이 뜨면(작업 중) — 조금 기다렸다 띄운다
                        continue;
                    break;
                }
            });
        }
    }
}
