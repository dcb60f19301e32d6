/*
 * Code-behind for the main WPF window: it links a MainViewModel's events to on-screen actions,
 * hosts the integrated page-layout view, and answers JSON control requests sent through
 * AppControl. The constructor subscribes to the view model's events. Loaded then calls
 * StartHostServices once, and that method routes each control request onto the UI dispatcher and
 * into HandleControl. HandleControl chooses by command name: it can open documents, read or
 * re-read page outlines, load saved chapter reports, capture overlays, show helper windows, or
 * shut the app down. ConfigurePageLayout keeps a per-document cache of the last report and
 * selected page, and UpdateWorkspaceMode switches the layout and window title between reading and
 * browsing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ValsaNix.Models;
using ValsaNix.Services;
using ValsaNix.ViewModels;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native DWM call used only by OnSourceInitialized, which discards the returned HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
    /// <summary>
    /// Attribute id passed to DwmSetWindowAttribute; with a value of 1 it asks for the dark title
    /// bar.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// Holds one style-sheet window per document key; the window's Closed handler removes its
    /// entry, so a later request for that key creates a fresh window.
    /// </summary>
    private readonly Dictionary<HwpDocumentKey, StyleSheetWindow> _styleSheetWindows = [];
    /// <summary>
    /// Keyed by document key plus the upper-cased full path (see PageCacheKey); holds the report
    /// last shown for that document and its selected page index. ConfigurePageLayout writes an
    /// entry when the view leaves a document and reads it back when the view returns.
    /// </summary>
    private readonly Dictionary<(HwpDocumentKey Key, string Path), (LayoutAuditReport Report, int Page)> _pageLayoutCache = [];
    /// <summary>
    /// The document currently bound to IntegratedPageLayout; ConfigurePageLayout compares against
    /// it to decide whether the document actually changed.
    /// </summary>
    private HwpDocumentInfo? _pageLayoutDocument;
    private string _baseTitle = "JalveRa";
    /// <summary>
    /// Cleared by ConfigurePageLayout whenever the bound document changes, so a saved-chapter title
    /// does not carry over to another document.
    /// </summary>
    private string? _savedTitlePath;   // 읽기 모드의 보관함 원본 경로(윈도 제목용)
    /// <summary>
    /// Read by StartHostServices to decide whether the view model's public pipe is started as well.
    /// </summary>
    private readonly bool _startPublicPipe;
    /// <summary>
    /// Cancelled from the Closed handler; its token is given to AppControl.Serve and to the
    /// saved-chapter fetches in read-saved.
    /// </summary>
    private readonly CancellationTokenSource _controlStop = new();
    /// <summary>
    /// Makes StartHostServices run only once, whether it is reached through Loaded or called
    /// directly.
    /// </summary>
    private bool _hostStarted;
    /// <summary>
    /// Only CloseWithApp sets this; OnClosing checks it before it lets a non-main window really
    /// close.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Parameterless path: builds its own view model over a new HwpComService and enables the
    /// public pipe.
    /// </summary>
    public MainWindow() : this(new MainViewModel(new HwpComService()), true) { }

    public MainWindow(MainViewModel vm, bool startPublicPipe = true)
    {
        // Named elements exist only after InitializeComponent, and DataContext must be set before
        // ConfigurePageLayout below, because that method builds its read delegates only when
        // DataContext is a MainViewModel.
        InitializeComponent();
        DataContext = vm;
        SourceInitialized += OnSourceInitialized;

        Title = "JalveRa";
        // UpdateWorkspaceMode later builds titles as this base plus " — " and a path.
        _baseTitle = Title;

        // 통합 쪽윤곽 보기의 연결
        IntegratedPageLayout.NavigateRequested = vm.NavigatePageLayoutAsync;
        IntegratedPageLayout.ShowOpenOriginalRequested = vm.ShowOpenFileAsync;
        // Binds whatever is selected at startup (possibly null) so the layout view has its
        // delegates before any change event arrives.
        ConfigurePageLayout(vm.SelectedDocument);
        vm.PropertyChanged += (_, change) =>
        {
            // Only a selection change rebinds the layout view and recomputes the pane layout and
            // title; other property changes are ignored.
            if (change.PropertyName == nameof(MainViewModel.SelectedDocument))
            {
                ConfigurePageLayout(vm.SelectedDocument);
                UpdateWorkspaceMode();
            }
        };
        // A read can finish after the user has switched documents, so the report is applied only
        // when both key and path (compared case-insensitively) still match the selection.
        vm.PageLayoutReportAvailable += (doc, report) =>
        {
            // 읽기 중 문서가 바뀔 수 있다(다른 문서로 전환).
            // 그때는 화면을 현재 문서의 것 그대로 둔다.
            if (vm.SelectedDocument?.Key != doc.Key ||
                !string.Equals(vm.SelectedDocument.FullName, doc.FullName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The document is unchanged here, so ConfigurePageLayout first stores the current
            // report in the cache and restores nothing; LoadSnapshot then replaces the display
            // with the new report.
            ConfigurePageLayout(doc);
            IntegratedPageLayout.LoadSnapshot(report);
        };
        // Disposes the layout view; a second Closed handler below cancels the control token.
        Closed += (_, _) => IntegratedPageLayout.Dispose();
        UpdateWorkspaceMode();

        _startPublicPipe = startPublicPipe;
        // Host services start only after the window has loaded; StartHostServices guards against
        // running twice.
        Loaded += (_, _) => StartHostServices();
        Closed += (_, _) => _controlStop.Cancel();

        // 윤곽 DOM 트리 이벤트
        vm.ScrollRequested += node =>
        {
            // Queued at Background priority, so higher-priority layout work already pending runs
            // first; ScrollNodeIntoView depends on item containers that may not exist until then.
            Dispatcher.BeginInvoke(() => ScrollNodeIntoView(node),
                System.Windows.Threading.DispatcherPriority.Background);
        };

        // 글분석 보기 이벤트
        vm.TextAnalysisRequested += node =>
        {
            // Unlike style sheets, every request opens a separate analysis window, owned by
            // whichever window OwnerWindow picks.
            var win = new TextAnalysisWindow(node) { Owner = OwnerWindow };
            win.Show();
        };

        // 스타일 시트 표시 이벤트
        vm.StyleSheetRequested += (doc, styles) =>
        {
            // An entry whose window is no longer loaded is not reused; the new window below
            // overwrites it.
            if (_styleSheetWindows.TryGetValue(doc.Key, out var existing) && existing.IsLoaded)
            {
                existing.Activate();
                return;
            }

            var win = new StyleSheetWindow(doc, styles) { Owner = OwnerWindow };
            // Removes the entry when the window closes, so the dictionary only refers to open
            // windows.
            win.Closed += (_, _) => _styleSheetWindows.Remove(doc.Key);
            _styleSheetWindows[doc.Key] = win;
            win.Show();
        };

        // 레이아웃 보기 요청 이벤트
        vm.PageLayoutRequested += async doc =>
        {
            // Moves the right-hand tabs to index 4, binds the requested document, updates layout
            // and title, then starts a full read.
            vm.RightTabIndex = 4;
            ConfigurePageLayout(doc);
            UpdateWorkspaceMode();
            await IntegratedPageLayout.RefreshAsync();
        };
    }

    // 창이 뜨면 한 번만: 컨트롤 서버를 열고, 공개 파이프와 자동 에이전트를 켠다.
    public void StartHostServices()
    {
        // When DataContext is not yet a MainViewModel the flag stays unset, so a later call can
        // still start the services.
        if (_hostStarted || DataContext is not MainViewModel vm)
        {
            return;
        }
        _hostStarted = true;

        // Requests may arrive off the UI thread. InvokeAsync runs HandleControl on the dispatcher
        // and yields a task of a task; Unwrap gives one task that completes with the handler's
        // JSON reply.
        AppControl.Serve(request => Dispatcher.InvokeAsync(() => HandleControl(request)).Task.Unwrap(),
            _controlStop.Token);
        if (_startPublicPipe)
        {
            // The public pipe and the auto-agent toggle are queued at Background priority instead
            // of running inline in this method.
            Dispatcher.BeginInvoke(() => vm.StartPublicPipe(),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        // The agent is toggled only when the process was started with the exact argument
        // "--auto-agent".
        if (Environment.GetCommandLineArgs().Any(a => a == "--auto-agent"))
        {
            Dispatcher.BeginInvoke(() => vm.ToggleAgentCommand.Execute(null),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// At most one original-form window at a time; OriginalForm_Click sets this field and the
    /// window's Closed handler clears it.
    /// </summary>
    private OriginalFormWindow? _originalFormWindow;

    /// <summary>
    /// Brings this window forward: shows it if hidden, restores it if minimized, then activates it.
    /// </summary>
    public void ShowDeveloperWindow()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // 관리 시작 앱의 끝냄/재시작 명령: 남은 창의 닫기를 허락해 앱을 닫는다.
    public void CloseWithApp()
    {
        // The flag must be set before Close so OnClosing lets the close through instead of hiding
        // the window.
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 이 창은 폐기하지 않는다: X는 숨기고, 앱의 끝냄/재시작만 실제로 닫는다.
        if (!_allowClose && !ReferenceEquals(Application.Current?.MainWindow, this))
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    // 보조 창의 기준이 될 살아 있는 창. 기준 창이 최소화·숨김이어도 그 창에 묶이지 않게.
    private Window OwnerWindow
    {
        // Returns this window when it is visible, otherwise the application's main window if that
        // one is visible, and this window as a last fallback.
        get
        {
            if (IsVisible) return this;
            var main = Application.Current?.MainWindow;
            return main is { IsVisible: true } ? main : this;
        }
    }

    /// <summary>
    /// Reuses the click handler, so the single-window rule for the original form applies here as
    /// well.
    /// </summary>
    public void OpenOriginalForm() => OriginalForm_Click(this, new RoutedEventArgs());

    // 읽기 명령이 기다리지 않도록 펼쳐 둔다.
    private void EnsureShownForControl()
    {
        // Already-visible windows are left as they are; a hidden one is shown so the read commands
        // below can drive the layout view.
        if (IsVisible) return;
        ShowActivated = false;      // 펼쳐도 지금 쓰던 창에서 포커스를 빼앗지 않는다
        Show();
        // Restores the default so later ordinary Show calls activate the window again.
        ShowActivated = true;
    }

    /// <summary>
    /// Runs on the UI thread through the dispatcher in StartHostServices. The command comes from
    /// "command", then "cmd", and defaults to "status". Every case returns its own JSON except
    /// "show", which breaks out to the generic reply at the end.
    /// </summary>
    private async Task<JsonObject> HandleControl(JsonObject request)
    {
        if (DataContext is not MainViewModel vm) return AppControl.Error("앱이 준비되지 않았습니다.");
        var cmd = (string?)request["command"] ?? (string?)request["cmd"] ?? "status";
        switch (cmd)
        {
            case "open":
                // A null Value means parsing failed, and Error then carries the reason.
                var parsed = ExternalOpenRequest.Parse(request);
                if (parsed.Value is not { } open)
                {
                    return AppControl.Error(parsed.Error!);
                }
                // A null document means the open failed; error may itself be null, in which case a
                // generic message is returned.
                var (opened, alreadyOpen, error) = await vm.OpenForControlAsync(open.Path);
                if (opened is null)
                {
                    return AppControl.Error(error ?? "열지 못했습니다.");
                }
                var openResult = new JsonObject
                {
                    ["ok"] = true,
                    ["documentId"] = opened.DocumentId,
                    ["appProcessId"] = opened.AppProcessId,
                    ["path"] = opened.FullName,
                    ["alreadyOpen"] = alreadyOpen
                };
                // Fitting starts only when the request names a layout path; its result is stored
                // under "fit", and the state check that follows reads it from there.
                if (open.FitLayoutPath is not null)
                {
                    openResult["fit"] = await vm.StartFitForControlAsync(
                        opened, alreadyOpen, open.Path, open.FitLayoutPath);
                }
                // 인계가 실행 중이면 카드는 '펼치기'의 fit 표시가 대신한다.
                if ((string?)openResult["fit"]?["state"] == "running")
                    OpenFlow.Set("fit", processId: opened.AppProcessId);
                else
                    vm.FinishOpenCard(opened.AppProcessId);
                return openResult;

            case "fit-cancel":
                return ValsaNix.Services.Fit.FitJobs.Cancel((string?)request["path"]);

            case "prepare":
                // Lifetime defaults to 300 seconds and is clamped to 10–1800; for example 5
                // becomes 10 and 3600 becomes 1800.
                var ttl = (int?)request["ttlSeconds"] ?? 300;
                // Installs LockIndicator.Start as the starter only if no starter has been assigned
                // yet.
                HancomDialogs.LockIndicatorStart ??= LockIndicator.Start;
                return vm.PrepareForControl(TimeSpan.FromSeconds(System.Math.Clamp(ttl, 10, 1800)),
                    (string?)request["name"]);

            case "open-progress":
                // An "error" stage records the reason as a failed receive; any other stage reports
                // download progress with the name and byte counts. The lock indicator is started
                // in both cases.
                var progName = (string?)request["name"];
                if ((string?)request["stage"] == "error")
                    OpenFlow.FailReceived((string?)request["reason"]);
                else
                    OpenFlow.Set("download", progName,
                        (long?)request["receivedBytes"], (long?)request["totalBytes"]);
                LockIndicator.Start();
                return new JsonObject { ["ok"] = true };

            case "fit-status":
                return ValsaNix.Services.Fit.FitJobs.Status((string?)request["path"]);

            case "status":
                // The status reply lists every open document's full path; "outlinePages" is null
                // when no report is loaded, and "hancomDialog" is null when no notice is present.
                var docs = new JsonArray();
                foreach (var d in vm.Documents) docs.Add(d.FullName);
                return new JsonObject
                {
                    ["ok"] = true,
                    ["version"] = McpCallLog.Runtime,
                    ["path"] = AppContext.BaseDirectory,
                    ["install"] = ZalreRel.Mcp.MelnotorHwpInstall.Kind(AppContext.BaseDirectory),
                    ["documents"] = docs,
                    ["selected"] = vm.SelectedDocument?.FullName,
                    ["reading"] = vm.IsLayoutReading,
                    ["outlinePages"] = IntegratedPageLayout.CurrentReport?.Outline.Count,
                    ["hancomDialog"] = HancomInputLock.Notice?.Title
                };

            case "show":
                // Without "--dev-window" in args the application's main window is brought forward;
                // this window is shown instead when that flag is present or when there is no main
                // window.
                var showArgs = request["args"] as JsonArray;
                if (!(showArgs?.Any(a => (string?)a == "--dev-window") ?? false))
                {
                    var mainWindow = Application.Current?.MainWindow;
                    if (mainWindow is null)
                    {
                        ShowDeveloperWindow();
                        break;
                    }
                    if (!mainWindow.IsVisible) mainWindow.Show();
                    if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
                    mainWindow.Activate();
                    break;
                }
                ShowDeveloperWindow();
                break;

            case "outline":
                // 윤곽 DOM 트리 창: 문서/프로세스로 고르고, 하나의 창이 다시 가져와 보여 준다
                {
                    // Argument 0 is a document id and argument 1 a process id; entries that are
                    // not numbers count as absent. For example ["3","1200"] matches id 3 in
                    // process 1200, while ["x"] falls back to the selected document.
                    var oArgs = request["args"] as JsonArray;
                    int? id = oArgs is { Count: >= 1 } && int.TryParse((string?)oArgs[0], out var a) ? a : null;
                    int? pid = oArgs is { Count: >= 2 } && int.TryParse((string?)oArgs[1], out var b) ? b : null;
                    var doc = id is null ? vm.SelectedDocument
                        : vm.Documents.FirstOrDefault(d => d.DocumentId == id && (pid is null || d.AppProcessId == pid));
                    // A refresh and a second lookup are tried only when an id was given and the
                    // refresh command can run.
                    if (doc is null && id is not null
                        && vm.RefreshCommand.CanExecute(null))
                    {
                        await vm.RefreshCommand.ExecuteAsync(null);     // 연결이 끊겼으면 고쳐 본다
                        doc = vm.Documents.FirstOrDefault(d => d.DocumentId == id && (pid is null || d.AppProcessId == pid));
                    }
                    if (doc is null) return AppControl.Error("그 문서가 앱의 문서 목록에 없습니다.");
                    // Each outline request creates and activates a new OutlineWindow for the
                    // chosen document.
                    var ow = new OutlineWindow(doc);
                    ow.Show();
                    ow.Activate();
                    return new JsonObject { ["ok"] = true, ["document"] = doc.FileName };
                }

            case "peek":
                // 문서 보기 창: 한글이 보여 주는 쪽
                {
                    // Peek takes its document list from the peek source, not from vm.Documents.
                    var source = vm.PagePeekSource;
                    if (source is null) return AppControl.Error("한글 연결이 필요합니다.");
                    var pArgs = request["args"] as JsonArray;
                    int? pid1 = pArgs is { Count: >= 1 } && int.TryParse((string?)pArgs[0], out var p1) ? p1 : null;
                    int? pid2 = pArgs is { Count: >= 2 } && int.TryParse((string?)pArgs[1], out var p2) ? p2 : null;
                    // With no id the selected document is used; it may be null, and the peek
                    // window then opens with null and the reply's "document" is null.
                    var doc = pid1 is null ? vm.SelectedDocument
                        : (await source.DocumentsAsync()).FirstOrDefault(d => d.DocumentId == pid1 && (pid2 is null || d.AppProcessId == pid2));
                    if (doc is null && pid1 is not null)
                        return AppControl.Error("그 문서가 한글에 열려 있지 않습니다.");
                    PagePeekWindow.Open(source, doc);
                    return new JsonObject { ["ok"] = true, ["document"] = doc?.FileName };
                }

            // Saves the state of the outline and peek windows, then queues Shutdown at Background
            // priority, so this reply is returned before the app exits.
            case "update-restart":
                // 열린 보조 창을 저장해 두고 앱을 닫는다.
                OutlineWindow.SaveForRestart();
                PagePeekWindow.SaveForRestart();
                Dispatcher.BeginInvoke(() => Application.Current?.Shutdown(),
                    System.Windows.Threading.DispatcherPriority.Background);
                return new JsonObject { ["ok"] = true };

            // Same queued shutdown as update-restart, but nothing is saved first.
            case "quit":
                Dispatcher.BeginInvoke(() => Application.Current?.Shutdown(),
                    System.Windows.Threading.DispatcherPriority.Background);
                return new JsonObject { ["ok"] = true };

            case "cancel":
                // Cancelling is rejected unless a layout read is in progress.
                if (!vm.IsLayoutReading) return AppControl.Error("읽는 중이 아닙니다.");
                vm.CancelLayoutRead();
                return new JsonObject { ["ok"] = true };

            case "read-outline":
                // 한글에서 쪽윤곽을 읽어 창에 보여 주고 JSON으로 쓴다.
                EnsureShownForControl();
                // Only one layout read may run at a time; the check comes after the window is
                // shown.
                if (vm.IsLayoutReading) return AppControl.Error("이미 읽는 중입니다. cancel로 멈추거나 끝나기를 기다리세요.");
                // A given name matches the first document whose full path or display title
                // contains it, ignoring case; for example "sample" matches a file named MySample.
                var wanted = (string?)request["document"];
                var document = wanted is null ? vm.SelectedDocument
                    : vm.Documents.FirstOrDefault(d => d.FullName.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                                                       || d.DisplayTitle.Contains(wanted, StringComparison.OrdinalIgnoreCase));
                if (document is null && wanted is not null && vm.RefreshCommand.CanExecute(null))
                {
                    await vm.RefreshCommand.ExecuteAsync(null);               // 꺼져 있는 한글에
                    document = vm.Documents.FirstOrDefault(d => d.FullName.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                                                           || d.DisplayTitle.Contains(wanted, StringComparison.OrdinalIgnoreCase));       // 닿아 본 뒤 다시
                }
                if (document is null)
                    return AppControl.Error(wanted is null ? "고른 문서가 없습니다." : $"열린 문서 중 '{wanted}'를 담은 이름이 없습니다.");
                // Setting the selection already rebinds through PropertyChanged; the tab switch,
                // mode update and explicit ConfigurePageLayout make sure the outline tab is
                // showing this document before the read.
                vm.SelectedDocument = document;
                PageOutlineTab.IsSelected = true;
                UpdateWorkspaceMode();
                ConfigurePageLayout(document);
                // The timer keeps running through the JSON write and the wait for grading, so
                // "seconds" includes both.
                var sw = Stopwatch.StartNew();
                await IntegratedPageLayout.RefreshAsync();
                // A read error is returned as the reply, not replaced by the generic "no result"
                // message.
                if (IntegratedPageLayout.LastReadError is { } readError)     // 실패는 '읽을 게 없음'으로 덮지 않고 사유째 돌려준다
                    return AppControl.Error(readError);
                var layoutReport = IntegratedPageLayout.CurrentReport;
                if (layoutReport is null) return AppControl.Error("읽기 결과가 없습니다.");
                // Default file: reads directory, document name without extension, then a local
                // timestamp; a document named Report read at 14:05:09 gives
                // Report-<yyyyMMdd>-140509.json.
                var outPath = (string?)request["out"]
                    ?? Path.Combine(AppControl.ReadsDirectory, $"{Path.GetFileNameWithoutExtension(document.FullName)}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                // The parent folder is resolved from the full path, so a relative "out" is created
                // under the current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
                await File.WriteAllTextAsync(outPath, JsonSerializer.Serialize(layoutReport, new JsonSerializerOptions(JsonSerializerDefaults.Web)
                    { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                // Waits for grading; a null grade leaves "passed", "failures" and "grade" null in
                // the reply.
                var grade = await IntegratedPageLayout.GradeTask;
                return new JsonObject
                {
                    ["ok"] = true,
                    ["document"] = document.FullName,
                    ["pages"] = layoutReport.Outline.Count,
                    ["lines"] = layoutReport.Lines,
                    ["verified"] = layoutReport.Verified,
                    ["seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 1),
                    ["timings"] = layoutReport.Timings,
                    ["report"] = outPath,
                    ["pdf"] = layoutReport.PdfPath,       // 쪽윤곽 grader 채점용 한글 출력(읽기마다 갱신)
                    ["pdfError"] = layoutReport.PdfError,
                    ["passed"] = grade?.Passed,
                    ["failures"] = grade?.Failures.Count,
                    ["grade"] = grade?.Counts
                };

            case "read-saved":
                EnsureShownForControl();
                if (vm.IsLayoutReading) return AppControl.Error("이미 읽는 중입니다. cancel로 멈추거나 끝나기를 기다리세요.");
                var argsArr = request["args"] as JsonArray;
                // Only string arguments are kept; "--no-original" is removed and remembered as a
                // flag.
                var sArgs = argsArr is null ? [] : argsArr.Select(a => (string?)a)
                    .Where(a => a is not null).Cast<string>().ToList();
                var noOriginal = sArgs.Remove("--no-original");
                // 출처와 장 번호가 `출처:번호` 한 덩어리로 오면 둘로 쪼갠다.
                if (sArgs.Count == 1 && sArgs[0].Split(':') is { Length: 2 } bundle)
                    sArgs = [bundle[0], bundle[1]];
                // The number must parse, but the original text is what gets passed on, so "087"
                // passes and stays "087".
                if (sArgs.Count < 2 || !int.TryParse(sArgs[1], out var number))
                    return AppControl.Error("출처와 장 번호를 주세요: read-saved truth-X1-20261114 87");
                var run = sArgs[0];
                var numberText = sArgs[1];
                var sampleSw = Stopwatch.StartNew();
                string? localRun;
                LayoutAuditReport? sampled;
                try
                {
                    // The chapter is looked up locally first and fetched only when not found; the
                    // report is then built on the thread pool. Any exception from either step
                    // becomes an error reply naming the run and number.
                    localRun = SavedChapterReport.Find(run, numberText)
                        ?? await SavedChapterReport.FetchAsync(run, numberText, _controlStop.Token);
                    sampled = await Task.Run(() => SavedChapterReport.Build(localRun, numberText, true));
                }
                catch (Exception ex)
                {
                    return AppControl.Error($"{run} {numberText}: {ex.Message}");
                }
                HwpDocumentInfo? loaded = null;
                string? originalPath = null, originalNote = null;
                // Finding and opening the original is skipped with --no-original; its failures are
                // recorded in originalNote and do not fail the command.
                if (noOriginal is false)
                try
                {
                    originalPath = await SavedChapterReport.OriginalAsync(run, numberText, _controlStop.Token);
                    if (originalPath is null)
                    {
                        originalNote = "원본을 찾지 못했습니다";
                    }
                    else
                    {
                        // The document list is refreshed only when the original is not already
                        // listed; if it is still missing after that, the path is opened, and the
                        // final lookup decides whether it loaded.
                        if (vm.Documents.All(
                                d => !string.Equals(d.FullName, originalPath, StringComparison.OrdinalIgnoreCase))
                            && vm.RefreshCommand.CanExecute(null))
                            await vm.RefreshCommand.ExecuteAsync(null);
                        if (vm.Documents.All(
                                d => !string.Equals(d.FullName, originalPath, StringComparison.OrdinalIgnoreCase)))
                            await vm.OpenPathAsync(originalPath);
                        loaded = vm.Documents.FirstOrDefault(
                            d => string.Equals(d.FullName, originalPath, StringComparison.OrdinalIgnoreCase));
                        if (loaded is null) originalNote = "원본을 열지 못했습니다";
                        else vm.SelectedDocument = loaded;
                    }
                }
                catch (Exception ex)
                {
                    originalNote = $"원본: {ex.Message}";
                }
                // loaded may be null here, which binds the layout view with no read delegates
                // before the saved report is loaded.
                ConfigurePageLayout(loaded);
                PageOutlineTab.IsSelected = true;
                UpdateWorkspaceMode();
                var chapter = $"{run}/{numberText} {sampled.Document}";
                // The chapter label combines run, number and the saved document name.
                IntegratedPageLayout.LoadSaved(sampled, chapter, loaded, originalPath);
                // Title source, in order: the loaded document's path, the original path, then the
                // local fresh.hwpx path with "(run number)" appended. It is set after
                // ConfigurePageLayout, which clears it on a document change, and the mode is then
                // updated again to show it.
                _savedTitlePath = loaded?.FullName
                    ?? originalPath ?? $"{Path.Combine(localRun, numberText, "fresh.hwpx")} ({run} {numberText})";
                UpdateWorkspaceMode();
                var grade2 = sampled.Grade;
                var failingPages = new JsonArray();
                // Failing pages are deduplicated and sorted; failures on pages 5, 2 and 5 give
                // [2,5].
                foreach (var failingPage in grade2?.Failures.Select(v => v.Page).Distinct().OrderBy(p => p).ToList() ?? [])
                    failingPages.Add(failingPage);
                return new JsonObject
                {
                    ["ok"] = true,
                    ["chapter"] = $"{run}:{numberText}",
                    ["document"] = sampled.Document,
                    ["pages"] = sampled.Outline.Count,
                    ["lines"] = sampled.Lines,
                    ["seconds"] = Math.Round(sampleSw.Elapsed.TotalSeconds, 1),
                    ["pdf"] = sampled.PdfPath,
                    ["passed"] = grade2?.Passed,
                    ["failures"] = grade2?.Failures.Count,
                    ["failingPages"] = failingPages,
                    ["grade"] = grade2?.Counts,
                    ["original"] = loaded?.FullName ?? originalPath,
                    ["originalNote"] = originalNote
                };

            case "read-page":
                // 한 쪽만 다시 읽는다: 한글은 그 쪽에 머무르므로 쪽넘김을 기다리지 않는다.
                EnsureShownForControl();
                // A single-page read needs an existing report; the page number comes from the
                // "document" field.
                if (IntegratedPageLayout.CurrentReport is null)
                    return AppControl.Error("쪽윤곽을 먼저 읽어 주세요(read-outline).");
                if (!int.TryParse((string?)request["document"], out var page))
                    return AppControl.Error("쪽 번호를 주세요: read-page <쪽>");
                var readPageSw = Stopwatch.StartNew();
                // Reads only the given page; the elapsed time and the grade wait together make up
                // "seconds" and "grade".
                await IntegratedPageLayout.RefreshAsync(page);
                if (IntegratedPageLayout.LastReadError is { } pageError)
                    return AppControl.Error(pageError);
                var pageReport = IntegratedPageLayout.CurrentReport;
                var pageGrade = await IntegratedPageLayout.GradeTask;
                return new JsonObject
                {
                    ["ok"] = true,
                    ["page"] = page,
                    ["pages"] = pageReport.Outline.Count,
                    ["lines"] = pageReport.Lines,
                    ["seconds"] = Math.Round(readPageSw.Elapsed.TotalSeconds, 1),
                    ["timings"] = pageReport.Timings,
                    ["passed"] = pageGrade?.Passed,
                    ["grade"] = pageGrade?.Counts
                };

            case "overlay":
                // 읽기 결과를 쪽 위에 겹친 그림으로 만든다.
                EnsureShownForControl();
                // An overlay needs a loaded report from either read-outline or read-saved; the
                // page number again comes from "document".
                if (IntegratedPageLayout.CurrentReport is null)
                    return AppControl.Error("쪽윤곽을 먼저 읽어 주세요(read-outline 또는 read-saved).");
                if (!int.TryParse((string?)request["document"], out var overlayPage))
                    return AppControl.Error("쪽 번호를 주세요: overlay <쪽>");
                PageOutlineTab.IsSelected = true;
                UpdateWorkspaceMode();
                // Default image name is overlay-<page>-<HHmmss>.png in the reads directory.
                var overlayOut = (string?)request["out"]
                    ?? Path.Combine(AppControl.ReadsDirectory, $"overlay-{overlayPage}-{DateTime.Now:HHmmss}.png");
                var overlayJson = new JsonObject { ["ok"] = true, ["page"] = overlayPage };
                overlayJson["image"] = await IntegratedPageLayout.CaptureOverlayAsync(overlayPage, overlayOut);
                return overlayJson;

            default:
                // Any command not handled above is rejected, and the message lists some of the
                // known commands.
                return AppControl.Error($"모르는 명령: {cmd} (status, outline, peek, read-outline, read-page, read-saved, overlay, cancel)");
        }
        // Reached only through a break, which only the "show" case uses.
        return new JsonObject { ["ok"] = true, ["version"] = McpCallLog.Runtime, ["path"] = AppContext.BaseDirectory };
    }

    /// <summary>
    /// Upper-casing the path makes paths that differ only by case share one cache entry.
    /// </summary>
    private static (HwpDocumentKey, string) PageCacheKey(HwpDocumentInfo doc) =>
        (doc.Key, doc.FullName.ToUpperInvariant());

    /// <summary>
    /// Rebinds the layout view to a document: it saves the outgoing report, detects a real change,
    /// wires the read, page-read, cancel and print delegates, and restores a cached report on
    /// change.
    /// </summary>
    private void ConfigurePageLayout(HwpDocumentInfo? document)
    {
        // 떠나는 문서의 읽기 결과는 잃지 않는다 — 돌아오면 한글을 다시 읽지 않고 펼친다.
        if (_pageLayoutDocument is { } leaving &&
            IntegratedPageLayout.CurrentReport is { } leavingReport)
            _pageLayoutCache[PageCacheKey(leaving)] = (leavingReport, IntegratedPageLayout.SelectedPageIndex);
        // Unlike PageCacheKey, this compares the path case-sensitively, so a path differing only
        // in case counts as a change but still hits the same cache entry.
        var changed = !Equals(_pageLayoutDocument?.Key, document?.Key)
                      || _pageLayoutDocument?.FullName != document?.FullName;
        _pageLayoutDocument = document;
        if (changed) _savedTitlePath = null;
        // Gives the view one delegate for a full read and one for a single-page read (page plus
        // previous report); both are null when there is no document.
        IntegratedPageLayout.SetDocument(document,
            document is not null && DataContext is MainViewModel vm
                ? () => vm.ReadPageLayoutAsync(document, IntegratedPageLayout.ShowProgress)
                : null,
            document is not null && DataContext is MainViewModel pager
                ? (page, previous) => pager.ReadPageLayoutAsync(document,
                    IntegratedPageLayout.ShowProgress, page, previous)
                : null);
        // The cancel delegate is set whenever DataContext is a MainViewModel, even when no
        // document is bound.
        IntegratedPageLayout.CancelRequested = DataContext is MainViewModel canceller
            ? canceller.CancelLayoutRead
            : null;
        IntegratedPageLayout.PrintSheetRequested = document is not null && DataContext is MainViewModel printer
            ? (sheet, at) => printer.PrintSheetImageAsync(document, sheet, at)
            : null;
        // 이미 읽어 둔 결과가 있으면 바로 펼친다 — 같은 문서를 다시 읽지 않는다.
        if (changed && document is not null
            && _pageLayoutCache.TryGetValue(PageCacheKey(document), out var hit))
        {
            IntegratedPageLayout.LoadSnapshot(hit.Report, true);
            IntegratedPageLayout.SelectPage(hit.Page);
        }
    }

    private void WorkspaceTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs; only changes raised
        // by WorkspaceTabs itself update the mode.
        if (e.Source == WorkspaceTabs)
        {
            UpdateWorkspaceMode();
        }
    }

    private void UpdateWorkspaceMode()
    {
        // Guards calls made before every named element exists, for example while
        // InitializeComponent is still building the tree.
        if (IntegratedPageLayout is null || WorkspaceTabs is null || NavigationPane is null)
        {
            return;
        }
        // Reading mode means the page-outline tab is selected: the navigation pane and splitter
        // collapse, and the tabs span columns 0 to 2.
        var reading = PageOutlineTab.IsSelected;
        NavigationPane.Visibility = NavigationSplitter.Visibility = reading ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(WorkspaceTabs, reading ? 0 : 2);
        Grid.SetColumnSpan(WorkspaceTabs, reading ? 3 : 1);
        // 제목: 읽기는 보관함 원본, 보기는 현재 문서.
        var fileName = reading
            ? _savedTitlePath ?? _pageLayoutDocument?.FullName
            : (DataContext as MainViewModel)?.SelectedDocument?.FullName;
        // With no path the bare base title is shown; otherwise base "JalveRa" and path C:\a\b.hwp
        // give "JalveRa — C:\a\b.hwp".
        Title = string.IsNullOrEmpty(fileName) ? _baseTitle : $"{_baseTitle} — {fileName}";
    }

    private void OriginalForm_Click(object sender, RoutedEventArgs e)
    {
        // 원본 양식 창은 하나만 띄우고, 이미 떠 있으면 앞으로 가져온다.
        if (_originalFormWindow?.IsLoaded == true)
            _originalFormWindow.Activate();
        else
        {
            _originalFormWindow = new OriginalFormWindow { Owner = OwnerWindow };
            _originalFormWindow.Closed += (_, _) => _originalFormWindow = null;
            _originalFormWindow.Show();
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists once SourceInitialized fires, which is why the dark-mode call
        // is made here.
        var handle = new WindowInteropHelper(this).Handle;
        int dark = 1;
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }


    private void StructureTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only HwpNode selections reach the view model; other items are ignored.
        if (DataContext is MainViewModel vm && e.NewValue is HwpNode node)
        {
            vm.SelectedNode = node;
        }
    }

    /// <summary>
    /// Up and Down are taken over so the view model moves the selection (Down is +1, Up is -1), and
    /// the TreeView's own arrow handling is suppressed.
    /// </summary>
    private void StructureTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up && e.Key != Key.Down)
        {
            return;
        }

        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        int dir = e.Key == Key.Down ? 1 : -1;
        vm.Navigate(dir);
        e.Handled = true;
    }

    // ── 버튼 드롭다운 메뉴 ──

    private void OpenMoreBtn_Click(object sender, RoutedEventArgs e)
    {
        // Left-clicking opens the button's context menu anchored to the button.
        if (sender is FrameworkElement btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.IsOpen = true;
        }
    }

    private void ToolsMenuBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.IsOpen = true;
        }
    }

    // ── DOM 탐색기 & 점검 이벤트 ──

    private void NavList_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm && NavList.SelectedItem is NavRow row)
        {
            vm.NavigateToItemCommand.Execute(row.Item);
        }
    }

    private void NavList_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled even when no row is selected.
        if (e.Key != Key.Enter)
            return;
        if (DataContext is MainViewModel vm && NavList.SelectedItem is NavRow row)
        {
            vm.NavigateToItemCommand.Execute(row.Item);
        }
        e.Handled = true;
    }

    private void CheckList_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm && CheckList.SelectedItem is CheckRow row)
        {
            vm.OpenCheckCommand.Execute(row);
        }
    }

    // ── 파일 이동 버튼: 💾 새로 읽기(다시 연다) / 🐈 선택 한글에서 받기(탐색기에서 고르기 대신) ──

    private void NavReload_Click(object sender, RoutedEventArgs e)
    {
        // false reloads from the file; NavFromHancom_Click passes true to load from the selected
        // document instead.
        if (DataContext is MainViewModel vm)
            vm.LoadNavigatorCommand.Execute(false);
    }

    private void NavFromHancom_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.LoadNavigatorCommand.Execute(true);
    }

    // ── 기본 로그 복사 ──

    private void CopyAllLogs_Click(object sender, RoutedEventArgs e)
    {
        // Copies the log joined by newlines; nothing is copied when the log is empty.
        if (DataContext is not MainViewModel vm || vm.StatusLog.Count <= 0)
            return;
        string text = string.Join("\n", vm.StatusLog);
        Clipboard.SetText(text);
    }

    private void ScrollNodeIntoView(HwpNode node)
    {
        // Searches only one level deep: the node must be a direct child of a root item, and it
        // scrolls only if both containers have already been generated.
        foreach (var item in StructureTree.Items)
        {
            if (item is HwpNode rootNode && rootNode.Children.Contains(node))
            {
                if (StructureTree.ItemContainerGenerator.ContainerFromItem(rootNode) is TreeViewItem rootItem)
                {
                    if (rootItem.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem childItem)
                    {
                        childItem.BringIntoView();
                    }
                }
            }
        }
    }
}
