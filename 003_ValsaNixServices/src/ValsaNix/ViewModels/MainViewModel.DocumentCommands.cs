/*
 * Runs the main window's document commands: creating and opening documents, refreshing the list of
 * open documents, loading a document's structure tree, comparing the two structure readers,
 * starting Hancom ahead of use and exposing the shared service over an MCP pipe. Calls to the
 * Hancom service go through RunOnStaThread and are awaited. The results are then copied into the
 * observable collections on the calling context. The commands that open or create a document share
 * one pattern: set IsBusy, run the action, query all open documents again, rebuild the combo items
 * and reselect by Key. IsBusy feeds the CanExecute checks, so while one command runs, the guarded
 * commands stay disabled.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaNix.Models;
using ValsaNix.Services;
using ValsaNix.Views;

namespace ValsaNix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>한글 미리 띄우기(PrepareHancom)를 한 번에 하나만 돌리는 세마포어.</summary>
    private readonly SemaphoreSlim _hancomStart = new(1, 1);

    [ObservableProperty] private ObservableCollection<HwpDocumentInfo> _documents = new();
    [ObservableProperty] private ObservableCollection<ComboDocItem> _comboItems = new();
    [ObservableProperty] private ObservableCollection<HwpNode> _rootNodes = new();
    private List<RecentEntry> _recentEntries = new();
    /// <summary>
    /// Filled by LoadStructure with the paragraph nodes that have a valid HwpPara. Each node's
    /// FlatIndex is its position in this list.
    /// </summary>
    private List<HwpNode> _flatParagraphs = new();
    /// <summary>
    /// Both fields are reset to -1 each time a new structure tree is loaded.
    /// </summary>
    private int _lastList = -1;
    private int _lastPara = -1;
    [ObservableProperty] private ObservableCollection<string> _statusLog = new();

    // 열린 문서(창) 목록 자동 갱신 — 타이머가 창 개수만 센다.
    private readonly HancomWindowWatch _documentWindowWatch = new();
    private readonly DocumentRefreshSchedule _documentRefreshSchedule = new();
    /// <summary>
    /// Auto refresh is on unless the process was started with --no-auto-refresh-docs, matched in
    /// any letter case.
    /// </summary>
    private readonly bool _autoRefreshDocuments = !Environment.GetCommandLineArgs().Contains("--no-auto-refresh-docs", StringComparer.OrdinalIgnoreCase);

    // 레이아웃 분석 — 문서 사본으로만 분석한다.
    [ObservableProperty]
    private ObservableCollection<LayoutRow> _layoutRows = new();
    [ObservableProperty]
    private string _layoutSummary =
        "문서를 고르고 「레이아웃 분석」을 누르세요. 문서 사본을 숨은 한글에서 읽어 모든 문단의 줄을 확인합니다(시험 중이라 그동안 한글 입력이 잠깁니다).";
    [ObservableProperty]
    private bool _layoutSkipEmpty = true;
    [ObservableProperty] private string _liveDocumentStatus = "열린 문서 작업 연결 없음";
    [ObservableProperty] private ObservableCollection<LiveLayoutFinding> _liveLayoutFindings = new();
    [ObservableProperty] private ObservableCollection<OutlinePageView> _outlinePages = new();

    // 탐색 — 개요·그림·표 목록.
    [ObservableProperty] private ObservableCollection<NavRow> _navRows = new();
    [ObservableProperty] private string _navKind = "개요";
    [ObservableProperty] private string _navFilter = "";
    [ObservableProperty] private string _navStatus = "문서를 고르면 개요·그림·표 목록이 여기에 나옵니다.";
    [ObservableProperty] private string _navCounts = "";

    // 점검 목록.
    [ObservableProperty] private ObservableCollection<CheckRow> _checkRows = new();
    [ObservableProperty] private string _checkSummary = "점검할 것이 없습니다.";

    [ObservableProperty] private string _documentBadge = "";

    [ObservableProperty] private string _hancomStatus = "한컴 확인 중";
    [ObservableProperty] private string _timingStatus = "";

    // 작업 진행 — MCP 도구 호출마다 한 줄.
    [ObservableProperty] private ObservableCollection<ActivityRow> _activities = new();
    [ObservableProperty] private string _activitySummary = "MCP 도구 호출이 여기에 나옵니다.";
    private readonly List<ActivityRow> _finished = new();

    public bool IsComSource => DataSource == StructureDataSource.Com;
    public bool IsHwpxSource => DataSource == StructureDataSource.Hwpx;

    public event Action<HwpNode>? ScrollRequested;
    public event Action<HwpNode>? TextAnalysisRequested;
    public event Action<HwpDocumentInfo, IReadOnlyList<HwpStyleInfo>>? StyleSheetRequested;

    /// <summary>
    /// RefreshDocuments uses this to keep an agent's locked document selected.
    /// </summary>
    public bool IsAgentActive => AgentToken != null;
    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// RootNodes changes do not raise this property by themselves, so LoadStructure raises it by
    /// hand before and after loading.
    /// </summary>
    public Visibility EmptyTreeVisibility => RootNodes.Count != 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EmptyDocumentsVisibility => Documents.Count != 0 ? Visibility.Collapsed : Visibility.Visible;

    public MainViewModel(IHwpComService hwpService)
    {
        _hwpService = hwpService;

        // Recent files are loaded before the first refresh starts. The refresh command is only
        // started here, not awaited, so the constructor returns while the list may still be
        // loading.
        LoadRecentFiles();
        RefreshCommand.Execute(null);
        StartPanelTimers();
    }

    /// <summary>GUI의 단일 HwpComService를 MCP 파이프 서버로도 노출한다.</summary>
    public void StartPublicPipe()
    {
        // Calling it again after a successful start does nothing.
        if (_publicPipeServer != null) return;
        try
        {
            // The selected-document delegate is read each time it is called, so the pipe always
            // sees the current selection rather than the one at start.
            _publicPipeServer = new McpPipeServer(McpPipeServer.PublicPipeBaseName, _hwpService,
                () => SelectedDocument,
                OnAgentDocumentCreated,
                false,
                null);
            // Pipe log messages are posted to the UI dispatcher with BeginInvoke, so the pipe
            // thread does not wait on the UI. If there is no Application, the message is dropped.
            _publicPipeServer.OnLog = msg => Application.Current?.Dispatcher.BeginInvoke(
                new Action(() => Log(msg)));
            TrackLiveDocumentServer(_publicPipeServer);
            _publicPipeServer.Start();
            Log("공용 MCP 파이프 시작: jalvera-mcp");
        }
        catch (Exception ex)
        {
            // If the constructor threw, the field stays null and a later call can try again. If
            // Start threw, the field is already set and later calls return early.
            Log($"공용 MCP 파이프 시작 실패: {ex}");
        }
    }

    /// <summary>한글을 미리 띄운다. 준비는 백그라운드에서 진행하고, 준비된 한글은 ttl 이 지나면 거둔다.</summary>
    public JsonObject PrepareForControl(TimeSpan ttl, string? name = null)
    {
        LockIndicator.Start();
        OpenFlow.Set("prepare", name);
        // Only the concrete HwpComService can prepare Hancom. Any other implementation gets
        // {ok:false, error:"unsupported"}.
        if (_hwpService is not HwpComService native)
            return new JsonObject { ["ok"] = false, ["error"] = "unsupported" };

        // The work runs in the background without being awaited, so ok:true means only that the
        // job was queued, not that Hancom started.
        _ = Task.Run(async () =>
        {
            try
            {
                // The semaphore lets one prepare run at a time. The finally releases it even if
                // PrepareHancom throws.
                await _hancomStart.WaitAsync();
                string result;
                try
                {
                    result = await HancomDialogs.Watch(RunOnStaThread(() => native.PrepareHancom(ttl)));
                }
                finally { _hancomStart.Release(); }

                ComLog.Info("한글 미리 띄우기: " + result);
                // On "failed", the flow is marked failed only if it is still at the "prepare"
                // stage, so a flow that has moved on is not overwritten.
                if (result == "failed")
                {
                    if (OpenFlow.Current?.Stage == "prepare")
                        OpenFlow.Fail("한글을 띄우지 못했습니다.");
                    return;
                }
                // Any result other than "failed" moves the flow from prepare to download. Only
                // "started" goes on to schedule expiry.
                OpenFlow.Advance("prepare", "download");
                if (result != "started") return;

                // With a ttl of 30 s, this waits 31 s and then asks the service to expire the
                // prepared instance. The flow is cleared only if that succeeded and the flow is
                // still at "download".
                await Task.Delay(ttl + TimeSpan.FromSeconds(1));
                if (await RunOnStaThread(() => native.ExpirePrepared()))
                {
                    if (OpenFlow.Current?.Stage == "download")
                        OpenFlow.Clear();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ComLog.Warn("한글 미리 띄우기 실패: " + ex.Message);
            }
        });
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// The recent command runs only if it can execute: not busy, and the selected item is not
    /// already open. Otherwise selecting the path is the only effect.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        SelectPath(path);
        if (OpenSelectedRecentCommand.CanExecute(null))
            await OpenSelectedRecentCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task CreateDocument()
    {
        IsBusy = true;
        Log("새 문서 생성 중...");

        try
        {
            // A null result means no document came back, and the user is told to check that Hancom
            // is running.
            var created = await RunOnStaThread(() => _hwpService.CreateDocument());
            if (created == null)
            {
                Log("문서 생성 실패 — 한컴한글이 실행 중인지 확인하세요.");
                return;
            }

            // COM thread returned
            Log("새 문서 생성: " + created.DisplayTitle);
            AddToRecent(created);

            // The full list is queried again instead of just adding created, so documents opened
            // or closed elsewhere also show up.
            var docs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
            Documents.Clear();
            foreach (var d in docs) Documents.Add(d);
            RebuildComboItems();
            // Selecting by Key from the fresh list makes SelectedDocument the same instance held
            // in Documents. If the new document is not listed, the returned object is used.
            SelectedDocument = Documents.FirstOrDefault(d => d.Key == created.Key) ?? created;
        }
        catch (Exception ex)
        {
            Log("문서 생성 오류: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectedRecent))]
    private async Task OpenSelectedRecent()
    {
        var item = SelectedComboItem;
        // This guard repeats the command's CanExecute because OpenOrBrowse calls the method
        // directly, bypassing that check.
        if (item == null || item.IsOpen || string.IsNullOrEmpty(item.FullPath)) return;

        IsBusy = true;
        Log("최근 파일 열기: " + item.FileName);

        try
        {
            var opened = await RunOnStaThread(() => _hwpService.OpenDocument(item.FullPath));
            if (opened == null)
            {
                Log("파일 열기 실패 — 한컴한글이 응답하지 않습니다.");
                return;
            }

            // COM thread returned
            AddToRecent(opened);
            var docs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
            Documents.Clear();
            foreach (var d in docs) Documents.Add(d);
            RebuildComboItems();
            SelectedDocument = Documents.FirstOrDefault(d => d.Key == opened.Key) ?? opened;
            Log("파일 열기 완료: " + opened.DisplayTitle);
        }
        catch (Exception ex)
        {
            Log("파일 열기 오류: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A null item gives a null IsOpen, which is not false, so the command is disabled when nothing
    /// is selected.
    /// </summary>
    private bool CanOpenSelectedRecent() => IsNotBusy && SelectedComboItem?.IsOpen == false;

    [RelayCommand]
    private void OpenFolder()
    {
        // If there is no path, or its folder does not exist, the command does nothing.
        var path = SelectedComboItem?.FullPath ?? "";
        if (string.IsNullOrEmpty(path)) return;
        var dir = System.IO.Path.GetDirectoryName(path) ?? "";
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return;
        // An existing file is highlighted in Explorer with /select. If only its folder exists, the
        // folder is opened.
        if (System.IO.File.Exists(path))
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        else
        {
            System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\"");
        }
    }

    /// <summary>선택된 항목이 아직 열리지 않은 최근 파일이면 그것을 열고, 아니면 파일 선택 대화상자를 연다.</summary>
    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task OpenOrBrowse()
    {
        // Only OpenOrBrowse's own IsNotBusy gate applies here, because the inner methods are
        // called directly and not through their commands.
        if (SelectedComboItem?.IsOpen == false && !string.IsNullOrEmpty(SelectedComboItem.FullPath))
            await OpenSelectedRecent();
        else
            await OpenFile();
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task OpenFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "HWP 파일 열기",
            Filter = "한컴한글 파일 (*.hwp;*.hwpx)|*.hwp;*.hwpx|모든 파일 (*.*)|*.*",
            Multiselect = false,
        };

        // If the dialog is cancelled, the method returns before IsBusy is set, so nothing else
        // changes.
        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        Log("파일 열기: " + System.IO.Path.GetFileName(dialog.FileName));

        try
        {
            var opened = await RunOnStaThread(() => _hwpService.OpenDocument(dialog.FileName));
            if (opened == null)
            {
                Log("파일 열기 실패 — 한컴한글이 응답하지 않습니다.");
                return;
            }

            // COM thread returned
            AddToRecent(opened);
            var docs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
            Documents.Clear();
            foreach (var d in docs) Documents.Add(d);
            RebuildComboItems();
            SelectedDocument = Documents.FirstOrDefault(d => d.Key == opened.Key) ?? opened;
            Log("파일 열기 완료: " + opened.DisplayTitle);
        }
        catch (Exception ex)
        {
            Log("파일 열기 오류: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A manual refresh logs its progress and counts. The auto path logs only the window changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private Task Refresh() => RefreshDocuments(auto: false);

    /// <summary>열린 문서(창) 목록을 갱신한다. 자동 갱신이면 창 증감만 한 줄로 남긴다.
    /// 조회가 실패하면 목록을 비우지 않는다.</summary>
    private async Task RefreshDocuments(bool auto)
    {
        IsBusy = true;
        if (!auto) Log("문서 목록 새로고침 중...");

        try
        {
            var docs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
            // The +/− figures come from the refresh schedule's Added and Removed counts, not from
            // comparing the new list with the old one.
            if (auto) Log($"문서 목록 자동 갱신: 창 +{_documentRefreshSchedule.Added}/−{_documentRefreshSchedule.Removed}");
            // There are three cases for a locked document. If it is gone, the edit session is
            // dropped and the normal update follows. If it is present and an agent is active, the
            // list is updated, the locked document is forced as the selection and the method
            // returns early. If it is present with no agent, the normal path runs.
            var lockedKey = _editSession?.LockedDocument;
            if (lockedKey is { } locked)
            {
                var found = docs.FirstOrDefault(d => d.Key == locked);
                if (found == null)
                {
                    // 닫혔어도 에이전트 읽기 연결은 유지한다.
                    InvalidateEditSession(null);
                    Log("잠긴 문서가 닫힘 — 편집 세션 해제 (에이전트 읽기 연결 유지)");
                }
                else if (IsAgentActive)
                {
                    UpdateOpenDocuments(docs);
                    SelectedDocument = Documents.First(d => d.Key == locked);
                    if (!auto) Log(docs.Count == 1 ? "문서 1개." : $"문서 {docs.Count}개 (편집: {found.DisplayTitle})");
                    return;
                }
            }
            // Any error above leaves the current list untouched, because the update happens only
            // after a successful query.
            UpdateOpenDocuments(docs);
            if (!auto && docs.Count == 0)
                Log("열린 HWP 문서 없음. 한컴한글을 실행하세요.");
            else if (!auto)
                Log($"문서 {docs.Count}개 감지.");

            // 사용자가 아직 고른 문서가 없을 때만 첫 문서를 고른다(자동 갱신이 고른 것을 뺏지 않는다).
            if (docs.Count > 0 && SelectedDocument == null && SelectedComboItem == null)
                SelectedDocument = docs[0];
        }
        catch (Exception ex)
        {
            Log("오류: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task LoadStructure()
    {
        // The command's CanExecute already needs a selected document. This check covers direct
        // calls through SetSource*.
        if (SelectedDocument == null) return;

        IsBusy = true;
        // The tree is cleared and the empty-tree visibility raised before the slow call, so the
        // placeholder shows while loading.
        RootNodes.Clear();
        OnPropertyChanged(nameof(EmptyTreeVisibility));
        Log($"구조 분석 중 [{DataSource}]: {SelectedDocument.DisplayTitle}");

        try
        {
            // The document and source are captured in locals, so the STA call uses the values from
            // the start even if the selection or source changes during the await.
            var doc = SelectedDocument;
            var source = DataSource;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var nodes = await RunOnStaThread(() => _hwpService.GetDocumentStructure(doc, source));
            sw.Stop();

            // COM thread returned
            foreach (var node in nodes)
                RootNodes.Add(node);

            // total counts every direct child of each section, of any kind. The flat list keeps
            // only Paragraph nodes with HwpPara >= 0. A section with 10 children, 2 of them
            // tables, gives total 10 and 8 flat entries.
            int total = nodes.Sum(n => n.Children.Count);
            _flatParagraphs = RootNodes.SelectMany(sec => sec.Children)
                .Where(n => n.Kind == HwpNodeKind.Paragraph && n.HwpPara >= 0).ToList();
            for (int f = 0; f < _flatParagraphs.Count; f++) _flatParagraphs[f].FlatIndex = f;
            _lastList = _lastPara = -1;

            // The previous selection is forgotten, so it does not point into the old tree.
            _prevSelectedNode = null;

            Log($"완료 [{DataSource}] {sw.ElapsedMilliseconds}ms — 섹션 {nodes.Count}개, 단락 {total}개");
        }
        catch (Exception ex)
        {
            Log("구조 분석 오류: " + ex.Message);
        }
        finally
        {
            // The finally resets busy state and raises visibility even when loading failed, so the
            // placeholder matches the empty tree.
            IsBusy = false;
            OnPropertyChanged(nameof(EmptyTreeVisibility));
        }
    }

    private bool CanLoadStructure() => !IsBusy && SelectedDocument != null;

    [RelayCommand]
    private void SetSourceCom()
    {
        // The structure reloads at once only when a document is selected and nothing is busy.
        // Otherwise the new source is used on the next load.
        DataSource = StructureDataSource.Com;
        if (SelectedDocument != null && !IsBusy) LoadStructureCommand.Execute(null);
    }

    [RelayCommand]
    private void SetSourceHwpx()
    {
        DataSource = StructureDataSource.Hwpx;
        // Same rule as SetSourceCom, for the HWPX reader.
        if (SelectedDocument != null && !IsBusy) LoadStructureCommand.Execute(null);
    }

    [RelayCommand(CanExecute = nameof(CanBenchmark))]
    private async Task Benchmark()
    {
        if (SelectedDocument == null) return;
        IsBusy = true;
        // The structure results are thrown away. Only the elapsed time of each run is kept.
        Log($"벤치마크 시작 (각 {5}회)...");

        try
        {
            var doc = SelectedDocument;
            long comMs = 0, hwpxMs = 0;

            // The runs are sequential: five COM runs, then five HWPX runs. Any exception stops the
            // whole benchmark and is logged.
            for (int i = 0; i < 5; i++)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await RunOnStaThread(() => _hwpService.GetDocumentStructure(doc, StructureDataSource.Com));
                comMs += sw.ElapsedMilliseconds;
            }
            for (int i = 0; i < 5; i++)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await RunOnStaThread(() => _hwpService.GetDocumentStructure(doc, StructureDataSource.Hwpx));
                hwpxMs += sw.ElapsedMilliseconds;
            }

            // The sums are whole milliseconds, so a 5-run total of 203 ms gives an average of 40.6
            // ms.
            double comAvg = comMs / 5d;
            double hwpxAvg = hwpxMs / 5d;
            // Ties go to COM. The ratio is HWPX over COM, and is 0 when the COM average is 0. COM
            // 40 ms and HWPX 12 ms show 0.3x.
            string winner = comAvg <= hwpxAvg ? "COM" : "HWPX";
            double ratio = comAvg > 0 ? hwpxAvg / comAvg : 0;

            Log($"▶ 벤치마크 결과 ({5}회 평균)");
            Log($"  COM  = {comAvg,7:F1}ms");
            Log($"  HWPX = {hwpxAvg,7:F1}ms  ({ratio:F1}x)");
            Log($"  → {winner} 우세");
        }
        catch (Exception ex) { Log("벤치마크 오류: " + ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Same gate as LoadStructure, since both read the selected document.
    /// </summary>
    private bool CanBenchmark() => !IsBusy && SelectedDocument != null;
}
