// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/ValsaNix/ViewModels/MainViewModel.7.cs, lines 228-786: a second version of the commands of MainViewModel.DocumentCommands, .AgentAndRecent, .PageLayout and .Panel that calls members declared nowhere
    // ── 커맨드 ─────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task CreateDocument()
    {
        // The status is set with busy: true before any work starts. The success path, the null
        // path and the catch block each end in their own SetStatus call, so the busy state is
        // always replaced.
        SetStatus("작업 중...", busy: true);
        try
        {
            // The creation call is wrapped in RunOnStaThread and handed to Task.Run, so the
            // awaited work runs off the UI thread.
            var info = await Task.Run(() =>
                RunOnStaThread(() => _hwpService.CreateNewDocument()));
            // A null info is the failure case. The else branch then picks its message from
            // HwpStartup.Status.Version.
            if (info != null)
            {
                // A document that has a path is opened for editing by that path. One with an empty
                // FullName, such as a new unsaved document, is selected by its DocumentId instead.
                if (!string.IsNullOrEmpty(info.FullName))
                    _hwpService.OpenForEdit(info.FullName);
                else
                    _hwpService.SelectDocument(info.DocumentId);
                // AddRecentFile is called for both branches above, with FullName as it stands.
                AddRecentFile(info.FullName);
                // Passing info as selectDocument makes the new document the selection after the
                // list is rebuilt or rebound.
                await BuildOrRebindDocumentListAsync(selectDocument: info);
                Log($"새 문서 생성: {info.FileName} (DocumentId={info.DocumentId})");
                SetStatus($"{info.FileName} 생성 완료");
            }
            else
            {
                // A Version of 0 logs that Hangul is not running. Any other value logs that
                // creation was refused and asks the user to check that a Hangul window is open.
                Log(HwpStartup.Status.Version == 0
                    ? "한/글이 실행되지 않아 새 문서를 만들 수 없습니다"
                    : "새 문서 생성이 거부됨 — 한/글 창이 열려 있는지 확인하세요");
                SetStatus();
            }
        }
        catch (Exception ex)
        {
            // The error is both logged with its message and shown through ShowError before the
            // status is reset.
            Log($"새 문서 생성 오류: {ex.Message}");
            ShowError(ex);
            SetStatus();
        }
    }

    // CanExecute goes through CanOpenSelectedRecent, so the command needs a selected recent item
    // and a non-busy state.
    [RelayCommand(CanExecute = nameof(CanOpenSelectedRecent))]
    private async Task OpenSelectedRecent()
    {
        // The null check stays despite CanExecute, because Execute can still be called directly on
        // the command.
        if (SelectedRecentItem != null)
            await OpenRecentFile(SelectedRecentItem);
    }

    private bool CanOpenSelectedRecent() => SelectedRecentItem != null && !IsBusy;

    [RelayCommand]
    private void OpenFolder()
    {
        // A single-folder WPF picker; if it is cancelled, OpenFolderPath is never called.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "HWP 문서 폴더 선택",
            Multiselect = false,
        };
        // ShowDialog returns bool?, and only an explicit true goes on; false and null are both
        // treated as cancel.
        if (dialog.ShowDialog() == true)
        {
            OpenFolderPath(dialog.FolderName);
        }
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task OpenOrBrowse()
    {
        // The filter has six entries with "all files" last. The dialog starts on the first entry,
        // which covers both .hwp and .hwpx.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "HWP 문서 선택",
            Multiselect = false,
            Filter = "한글 문서 (*.hwp;*.hwpx)|*.hwp;*.hwpx"
                   + "|한글 암호화 문서 (*.hwp)|*.hwp"
                   + "|한글 XML 문서 (*.hwpx)|*.hwpx"
                   + "|워드 문서 (*.doc;*.docx)|*.doc;*.docx"
                   + "|피앤드에이치 문서 (*.csv)|*.csv"
                   + "|모든 파일 (*.*)|*.*",
        };
        // Returning on cancel means OpenFilePath only ever receives a path the user chose.
        if (dialog.ShowDialog() != true) return;
        await OpenFilePath(dialog.FileName);
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task OpenFile()
    {
        // This is the same dialog and flow as OpenOrBrowse; both commands end in OpenFilePath with
        // the chosen file name.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "HWP 문서 선택",
            Multiselect = false,
            Filter = "한글 문서 (*.hwp;*.hwpx)|*.hwp;*.hwpx"
                   + "|한글 암호화 문서 (*.hwp)|*.hwp"
                   + "|한글 XML 문서 (*.hwpx)|*.hwpx"
                   + "|워드 문서 (*.doc;*.docx)|*.doc;*.docx"
                   + "|피앤드에이치 문서 (*.csv)|*.csv"
                   + "|모든 파일 (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        await OpenFilePath(dialog.FileName);
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task Refresh()
    {
        // The list is reloaded first, so the selection check below sees the state after the
        // reload.
        await ReloadDocumentListAsync();
        // Only a selected document with a positive DocumentId gets its paragraphs fetched. No
        // selection, or a DocumentId of 0 or less, takes the clearing branch.
        if (SelectedDocument is { DocumentId: > 0 } doc)
        {
            // A 100 ms pause separates the list reload from the paragraph fetch.
            await Task.Delay(100);
            await LoadSelectedDocumentAsync(doc, fetchParagraphs: true);
        }
        else
        {
            // 마지막 문서가 닫히면 목록에서 사라진다 — 그 경우 단락 캐시/트리도 비운다
            _cachedParagraphs = null;
            RootNodes = [];
            _flatParagraphs = [];
            _prevSelectedNode = null;
            // A value of -1 for both the list and the paragraph means there is no previous cursor
            // position.
            _lastList = _lastPara = -1;
            // TreeVisibility is raised by hand so bindings re-read it after the tree was emptied.
            OnPropertyChanged(nameof(TreeVisibility));
        }
        // ComboItems는 ReloadDocumentListAsync 안에서 채워진다
    }

    // ── 레이아웃 탭 헤더의 "분석" ─────

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task LoadStructure()
    {
        // With no selection the command returns before the status is touched.
        if (SelectedDocument is not { } doc) return;
        // The tree is reset to empty only when there is neither a cached paragraph list nor a
        // loaded structure. Otherwise the current tree stays visible while loading.
        if (_cachedParagraphs is null && !_structureLoaded)
        {
            _flatParagraphs = [];
            // BuildTree receives the empty list assigned just above, so RootNodes becomes a tree
            // with no nodes.
            RootNodes = BuildTree(_flatParagraphs);
            _prevSelectedNode = null;
            _lastList = _lastPara = -1;
            OnPropertyChanged(nameof(TreeVisibility));
            // Task.Yield lets the empty tree reach the UI before the busy status and the fetch
            // that follow.
            await Task.Yield();
        }
        SetStatus("구조 로딩 중...", busy: true);
        try
        {
            // doc.Key is the cache identity. Example: loading document A twice reuses the cache on
            // the second call, while switching to B misses because the key differs.
            var cacheKey = doc.Key;
            if (_cachedParagraphs is { } cached &&
                _cachedParagraphsKey == cacheKey)
            {
                ApplyStructure(doc, cached);
                _structureLoaded = true;
                SetStatus();
                return;
            }

            // GetParagraphs is called with cacheParagraphs: false; the view model keeps its own
            // cache in _cachedParagraphs and _cachedParagraphsKey.
            var paragraphs = await Task.Run(() =>
                RunOnStaThread(() => _hwpService.GetParagraphs(doc, cacheParagraphs: false)));
            // A null result means nothing was read; the busy status is cleared all the same.
            if (paragraphs is null)
            {
                SetStatus();
                return;
            }
            // The list and its key are stored together before ApplyStructure, so a later call for
            // the same key takes the fast path above.
            _cachedParagraphs = paragraphs;
            _cachedParagraphsKey = cacheKey;
            ApplyStructure(doc, paragraphs);
            _structureLoaded = true;
            SetStatus();
        }
        catch (Exception ex)
        {
            // If GetParagraphs throws, the cache, its key and _structureLoaded keep their earlier
            // values.
            ShowError(ex);
            SetStatus();
        }
    }

    [RelayCommand]
    private void SetSourceCom()
    {
        UpdateStructureSource(AuthoringStructureSource.Com);
    }

    [RelayCommand]
    private void SetSourceHwpx()
    {
        // The Hwpx source is chosen only when the selected document is in HWP format. With no
        // selection, or any other format, Com is used.
        if (SelectedDocument is { IsHwpFormat: true })
        {
            UpdateStructureSource(AuthoringStructureSource.Hwpx);
        }
        else
        {
            UpdateStructureSource(AuthoringStructureSource.Com);
        }
    }

    [RelayCommand(CanExecute = nameof(CanBenchmark))]
    private async Task Benchmark()
    {
        // Layout analysis is awaited first, before the comparison state is reset and run again.
        await RunUiActionAsync(AnalyzeLayoutForCurrentDocumentAsync);
        // ComparisonSummary is raised both before and after the comparison, so bindings see the
        // cleared state and then the new result.
        _equivalentMapJson = null;
        OnPropertyChanged(nameof(ComparisonSummary));
        // Unlike the other commands, RunOnStaThread is called here without Task.Run or await.
        RunOnStaThread(RunRuntimeComparisonInternal);
        OnPropertyChanged(nameof(ComparisonSummary));
    }

    [RelayCommand(CanExecute = nameof(CanExportJson))]
    private async Task ExportJson()
    {
        if (SelectedDocument is not { } doc) return;
        // If the scope prompt returns false, the export stops before any comparison work.
        if (!PromptExportJsonScopes()) return;
        // 저장 위치를 묻기 전에 최신 비교 상태를 확정해 둔다.
        await CompleteComparisonForIntegratedExportAsync();
        // Both flags are copied to locals before the dialog opens, so changes to the properties
        // during the export do not affect it.
        var embedProof = EmbedIntegrityProof;
        var includeEvidence = IncludeEvidenceInExport;
        // The suggested name is built for a row count of 0. UpdateFileNameForRowCount later
        // adjusts it to the real ComparisonRows count.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            OverwritePrompt = true,
            FileName = ExportPayloadBuilder.BuildComparisonFileName(doc.FileName, comparisonRowCount: 0),
        };
        // A null dialog result counts as cancel through ?? false.
        var ok = saveDialog.ShowDialog() ?? false;

        // 사용자가 취소해도 보류된 셀 편집은 반영해 둔다
        FlushDeferredEdits();

        if (!ok) return;

        SetStatus("내보내는 중...", busy: true);
        try
        {
            // Paragraphs are re-read on every export rather than taken from the cache. The cache
            // and its key are overwritten even when the read returns null.
            _cachedParagraphs = await Task.Run(() =>
                RunOnStaThread(() => _hwpService.GetParagraphs(doc, cacheParagraphs: false)));
            _cachedParagraphsKey = doc.Key;
            // ApplyStructure runs only for a non-null result, so a null read keeps the current
            // tree while the cache is emptied.
            if (_cachedParagraphs is not null)
            {
                ApplyStructure(doc, _cachedParagraphs);
                _structureLoaded = true;
            }

            // Xcheck runs only when there is no snapshot yet and the document is a saved HWP file
            // with a non-empty path. Any exception it throws is swallowed, so the export goes on.
            if (_xcheckSnapshot == null && doc is { IsHwpFormat: true, IsSaved: true, FullName.Length: > 0 })
            {
                try { await RunXcheckAsync(log: false); } catch { }
            }
            // Warnings are applied to the flattened tree only when at least one was found.
            if (_xcheckWarnings is { Found.Count: > 0 } xw)
                XcheckCore.ApplyToNodes(PunctuationWarnings.FlattenForSearch(RootNodes), xw);

            // The payload is built from ComparisonRows using the two flags captured before the
            // dialog.
            var payload = await ExportPayloadBuilder.BuildComparisonPayloadAsync(ComparisonRows, 1, embedProof, includeEvidence);
            var json = payload.Json;
            ExportPayloadBuilder.UpdateFileNameForRowCount(saveDialog, ComparisonRows.Count);
            await Task.Run(KillStaleSingleDocumentJsonExports);
            // The ! asserts a directory part. CreateDirectory does nothing when the folder already
            // exists.
            var dir = System.IO.Path.GetDirectoryName(saveDialog.FileName)!;
            Directory.CreateDirectory(dir);
            var json_path = saveDialog.FileName;
            // The JSON is written first, and the BRBQ sidecar is written next to it at a path
            // derived from the JSON path.
            await File.WriteAllTextAsync(json_path, json);
            var brbq_data = payload.BrbqFile;
            var brbq_path = FileSidecarPolicy.GetComparisonBrbqIntegrityPath(json_path);
            // There are three fallbacks on a pool thread. Write is tried with the key dictionary;
            // if it throws, WriteWithGeneratedDates is tried without it; if that throws too,
            // TryWriteInsideIntegritySidecar gets the JSON text. An exception from that last call
            // reaches the outer catch.
            await Task.Run(() =>
            {
                try
                {
                    // The source directory falls back to the JSON file's folder, and then to ""
                    // when the path has none.
                    BRBQQuotedJsonReader.Write(
                        brbq_path,
                        FileSidecarPolicy.ComparisonBrbqLogicalName,
                        payload.SourceDirectory ?? Path.GetDirectoryName(Path.GetFullPath(json_path)) ?? "",
                        payload.KeyDictionary,
                        brbq_data);
                }
                catch
                {
                    try
                    {
                        BRBQQuotedJsonReader.WriteWithGeneratedDates(
                            brbq_path,
                            FileSidecarPolicy.ComparisonBrbqLogicalName,
                            payload.SourceDirectory ?? Path.GetDirectoryName(Path.GetFullPath(json_path)) ?? "",
                            brbq_data);
                    }
                    catch
                    {
                        TryWriteInsideIntegritySidecar(saveDialog.FileName, json);
                    }
                }
            });
            if (RunHistory is not null)
            {
                // The export is recorded in the run history only when RunHistory is set.
                await RunHistory.RecordAsync("export", 1, embedProof, AuditBuildStatistics.LastMs);
            }
            // Both short-location maps count as 0 when they are null, so the log line never fails
            // on a missing map.
            Log(string.Format(
                "비교 점검 내보내기 피어스/지지향 {0} 그곳/정식 {1},{2} 행 → {3} ({4})",
                ComparisonRows.Count,
                _typistRowsByShortLocation?.Count ?? 0,
                _authoritativeRowsByShortLocation?.Count ?? 0,
                ComparisonSummary,
                saveDialog.FileName));
            SetStatus($"내보내기: {saveDialog.FileName}");
        }
        catch (Exception ex)
        {
            ShowError(ex);
            SetStatus();
        }
    }

    private void RebuildActivities()
    {
        // Both values are recomputed together, so the summary and the running flag describe the
        // same moment.
        ActivitySummary = BuildActivitySummary();
        ActivityRunning = HasRunningActivity();
    }

    [RelayCommand]
    private Task ToggleAgent()
    {
        // The stop path runs in a fixed order. The registry entry is removed while _publicEndpoint
        // still holds it, and each server field is nulled right after disposal so a later stop
        // does not dispose it twice.
        if (IsAgentActive)
        {
            PublicRegistry.Remove(_publicEndpoint);
            SweepDeadPublicRegistryEntries();
            _publicEndpoint = null;

            _publicPipeServer?.Dispose();
            _publicPipeServer = null;
            _pipeServer?.Dispose();
            _pipeServer = null;
            _activePipeName = null;

            _editSession?.Dispose();
            _editSession = null;
            OnPropertyChanged(nameof(IsAgentActive));
            Log("에이전트 브리지 중지됨");
            return Task.CompletedTask;
        }

        // If the phase result is not Ok, the command returns with no session, no servers and no
        // log line.
        var phase = PHaseLifetimeFact(SessionOwnership.LiveGui, 0,
            new JsonObject { ["transport"] = "n", ["userAction"] = "EnableAgentBridge" });
        if (!phase.Ok)
            return Task.CompletedTask;

        // Any previous session is disposed before a new one replaces it. The three handlers are
        // attached before the servers start.
        _editSession?.Dispose();
        _editSession = new AgentEditSession();
        _editSession.Invalidated += OnEditSessionInvalidated;
        _editSession.FailureCleared += OnEditSessionFailureCleared;
        _editSession.Expired += OnEditSessionExpired;

        try
        {
            StartBridgeSessionServers();
            OnPropertyChanged(nameof(IsAgentActive));
        }
        catch (Exception ex)
        {
            // The catch undoes the servers and the session in the same order as the stop path.
            // IsAgentActive is raised so the UI shows the bridge as off.
            _publicPipeServer?.Dispose();
            _publicPipeServer = null;
            _pipeServer?.Dispose();
            _pipeServer = null;
            _activePipeName = null;

            _editSession?.Dispose();
            _editSession = null;
            OnPropertyChanged(nameof(IsAgentActive));
            Log($"에이전트 브리지 시작 실패: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void CopyAgentKey()
    {
        // The command does nothing while the agent bridge is off.
        if (!IsAgentActive) return;

        var json =
            "{\"transport\": \"m\""
            + ", \"authentication\": {\"transport\": \"a\", \"operation\": \"c\", \"alternativeTransports\": []}}";

        Clipboard.SetText(json);
        AgentKeyCopied = true;
        // The braces are literal text, because this string is not interpolated.
        Log("에이전트 접속 정보 JSON 복사됨 ({transport} + {token})");
    }

    [RelayCommand]
    private void AnalyzeText(HwpNode? node)
    {
        // A null node or a negative HwpPara is ignored.
        if (node == null || node.HwpPara < 0) return;
        // The returned task is discarded, so the command returns at once while the analysis runs.
        _ = RunUiActionAsync(() => AnalyzeTextInternalAsync(node.HwpList, node.HwpPara));
    }

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task OpenStyleSheet()
    {
        if (SelectedDocument is not { } doc) return;
        // The tree is cleared before the style-sheet work, so the old paragraph tree is not shown
        // during it.
        RootNodes = [];
        _flatParagraphs = [];
        _prevSelectedNode = null;
        _lastList = _lastPara = -1;
        OnPropertyChanged(nameof(TreeVisibility));
        SetStatus("스타일표 준비 중...", busy: true);
        try
        {
            // Xcheck runs through InteractiveToolSynchronizationGate only when no snapshot exists
            // yet.
            if (_xcheckSnapshot == null)
                await InteractiveToolSynchronizationGate.ExecuteAsync(
                    () => RunXcheckAsync(log: false));
            // RunStyleSheetInternalAsync runs inside Task.Run, and its awaited result is turned
            // into nodes by BuildStyleSheetTree.
            RootNodes = BuildStyleSheetTree(
                await Task.Run(() => RunStyleSheetInternalAsync(doc)));
            _flatParagraphs = [];
            _prevSelectedNode = null;
            _lastList = _lastPara = -1;
            OnPropertyChanged(nameof(TreeVisibility));
            SetStatus();
        }
        catch (ToolExecutionCancelledException ex)
        {
            // 사용자가 취소한 것은 실패로 표시하지 않는다.
            Log(ex.Message);
            // A cancellation becomes the status text instead of going through ShowError.
            SetStatus(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(ex);
            SetStatus();
        }
    }

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task AnalyzeLayout()
    {
        if (SelectedDocument is not { } doc) return;
        await RunUiActionAsync(() => AnalyzeLayoutInternalAsync(doc));
    }

    /// <summary>
    /// 현재 선택된 문서의 레이아웃 분석.
    /// </summary>
    private Task AnalyzeLayoutForCurrentDocumentAsync()
    {
        // With no selection a completed task is returned, so Benchmark's await goes on to the
        // comparison.
        return SelectedDocument is { } doc ? AnalyzeLayoutInternalAsync(doc) : Task.CompletedTask;
    }

    // ── 페이지 배치 보기 (PageLayout C# 포트 시각 검증) ───────────────────

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private void OpenPageLayout()
    {
        if (SelectedDocument is not { } doc) return;
        _ = RunUiActionAsync(() => OpenPageLayoutInternalAsync(doc));
    }

    [RelayCommand(CanExecute = nameof(IsLayoutReading))]
    private void CancelLayoutRead()
    {
        if (!IsLayoutReading) return;
        // _layoutReadCancel may be null; the ?. skips Cancel in that case.
        _layoutReadCancel?.Cancel();
        SetStatus("읽기 취소 중…");
    }

    /// <summary>탐색기에 표시할 항목 종류 전환.</summary>
    [RelayCommand]
    private void SetNavKind(string? kind)
    {
        // A null or empty kind leaves NavKind unchanged.
        if (!string.IsNullOrEmpty(kind))
            NavKind = kind;
    }

    [RelayCommand]
    private void ToggleDevTabs()
    {
        // With ShowDevTabs true and RightTabIndex 2, the index goes to 0. When ShowDevTabs is
        // false, or the index is already 0, it goes to 1.
        SetRightTabIndex(ShowDevTabs && RightTabIndex > 0 ? 0 : 1);
    }

    [RelayCommand]
    private void ToggleLog()
    {
        // From 99 the index goes to 0; from any other index it goes to 99.
        SetRightTabIndex(RightTabIndex == 99 ? 0 : 99);
    }

    // ── 탐색기 ────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadNavigator(bool refresh = false)
    {
        SetStatus("탐색기 불러오는 중...", busy: true);
        try
        {
            // The navigator loads through RunOnStaThreadAsync. The filter, the activities and five
            // labels are then refreshed from the loaded data.
            await RunOnStaThreadAsync(() => _navigatorService.Load(refresh));
            ApplyNavFilter();
            RebuildActivities();
            OnPropertyChanged(nameof(FilesCountLabel));
            OnPropertyChanged(nameof(MethodsCountLabel));
            OnPropertyChanged(nameof(FieldsCountLabel));
            OnPropertyChanged(nameof(ParagraphsCountLabel));
            OnPropertyChanged(nameof(NavCacheTimeLabel));
            SetStatus();
        }
        catch (Exception ex) { ShowError(ex); SetStatus(); }
    }

    [RelayCommand]
    private async Task NavigateToItem(NavigatorItem? item)
    {
        if (item is null) return;
        SetStatus("이동 중...", busy: true);
        try
        {
            // The status shows the item's DisplayName only after NavigateTo returns without
            // throwing.
            await RunOnStaThreadAsync(() => _navigatorService.NavigateTo(item));
            SetStatus($"이동: {item.DisplayName}");
        }
        catch (Exception ex) { ShowError(ex); SetStatus(); }
    }

    // ── 라이브 레이아웃 점검 배너 → 칸 높이 탭으로 이동 ────────────────────

    [RelayCommand]
    private async Task OpenCheck(CheckRow? row)
    {
        if (row is null) return;
        // Without a selected document the cursor is not moved, but the companion navigation below
        // still runs.
        if (SelectedDocument is { } doc)
        {
            // If both List and Paragraph are set, the character range is selected, with a missing
            // CharPos or CharLen taken as 0. Otherwise the cursor moves by page, PageIndex + 1 (so
            // PageIndex 0 is page 1), and X and Y truncated to int.
            if (row.List is { } list && row.Paragraph is { } para)
                _hwpService.SelectCursorCharRange(doc, list, para, row.CharPos ?? 0, row.CharLen ?? 0);
            else
                _hwpService.MoveCursorToLocation(doc, row.PageIndex + 1,
                    (int)row.XHwpUnit, (int)row.YHwpUnit);
        }
        // The companion text is the paragraph's normalized text, else TypeLabel, else a fixed
        // fallback string.
        await InteractiveToolSynchronizationGate.ExecuteAsync(
            () => NavigateLiveFindingCore(
                BuildCompanionDocument(row.Paragraph?.NormalizedText ?? row.TypeLabel ?? "kdsd", null)));
    }

    [RelayCommand]
    private async Task NavigateLiveFinding(LiveLayoutFinding? f)
    {
        if (f is null) return;
        // SelectedLayoutRow is cleared before the cursor moves to the finding's list and
        // paragraph.
        SelectedLayoutRow = null;
        if (SelectedDocument is { } doc) _hwpService.MoveCursorToParagraph(doc, f.List, f.Para);
        await InteractiveToolSynchronizationGate.ExecuteAsync(
            () => NavigateLiveFindingCore(BuildCompanionDocument(f.ParagraphText, null)));
    }

// ---- from src/ValsaNix/ViewModels/MainViewModel.7.cs, lines 153-159: _prevSelectedNode, declared again in MainViewModel.cs

    /// <summary>
    /// 이전에 선택 표시한 노드.
    /// 새 노드가 선택되면 직전 노드의 선택 표시만 해제한다.
    /// </summary>
    private HwpNode? _prevSelectedNode;


// ---- from src/ValsaNix/ViewModels/MainViewModel.7.cs, lines 142-151: UpdateSnapshot, declared again in MainViewModel.AgentAndRecent.cs (that one uses the services the tree has)
    private void UpdateSnapshot(string path, int? docId = null)
    {
        // The snapshot is written for the visible document at the default path, then stored and
        // pushed to each pipe server that exists.
        var snapshot = HwpSnapshotStore.WriteForVisibleDocument(HwpSnapshotStore.GetDefaultSnapshotPath(), path, docId, this);
        _currentSnapshot = snapshot;
        if (_pipeServer is not null) _pipeServer.Snapshot = snapshot;
        if (_publicPipeServer is not null) _publicPipeServer.Snapshot = snapshot;
    }


// ---- from src/ValsaNix/ViewModels/MainViewModel.7.cs, lines 49-50: TimingLine, declared again in MainViewModel.Panel.cs
    private sealed partial record TimingLine(string Kind, string Label, double SourceMb, long TotalMs, bool Ok, DateTime Time);


// ---- from src/ValsaNix/ViewModels/MainViewModel.7.cs, lines 40-45: _activitySummary and _activityRunning, declared again in MainViewModel.DocumentCommands.cs and MainViewModel.cs
    [ObservableProperty]
    private string _activitySummary = "";

    // [ObservableProperty] generates the ActivityRunning property that RebuildActivities assigns.
    [ObservableProperty]
    private bool _activityRunning;


// ---- from src/ValsaNix/ViewModels/MainViewModel.8.cs, lines 8-12: a partial TimingLine for the one in MainViewModel.Panel.cs
public partial class MainViewModel : ObservableObject
{
    private sealed partial record TimingLine;
}

