/*
 * Backs the main window's agent access, recent-files list, document combo box and several document
 * commands. Turning the agent on can first convert an HWP file to HWPX. It then issues a random
 * token and starts two pipe servers that share that token and the selected document. It copies a
 * connect URI to the clipboard and writes the same URI to a file in the temp folder. Opened
 * documents are kept in a most-recently-used list of up to ten entries stored as JSON.
 * RebuildComboItems merges that list with the open windows and restores the selection. Every call
 * into the HWP service runs through RunOnStaThread, which starts a fresh STA thread for each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ValsaNix.Models;
using ValsaNix.Services;
using System.Text.Json;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValsaNix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds a Ready snapshot from file-system metadata alone and pushes it to whichever pipe
    /// servers exist. The version counts on from the previous snapshot, so 3 becomes 4 and no
    /// snapshot yet becomes 1. Any exception is swallowed, which leaves the previous snapshot in
    /// place.
    /// </summary>
    private void UpdateSnapshot(string fullPath, int? docId)
    {
        try
        {
            // An empty path or a missing file returns early, so the old snapshot stays current.
            if (string.IsNullOrEmpty(fullPath)) return;
            var fi = new FileInfo(fullPath);
            if (!fi.Exists) return;

            var version = (_currentSnapshot?.SnapshotVersion ?? 0) + 1;
            // Collects the LastOpened times of recent entries with this path, matched
            // case-insensitively and capped at five. An empty result is passed on as null, not as
            // an empty list.
            var recent = _recentEntries
                .Where(e => string.Equals(e.FullPath, fullPath, StringComparison.OrdinalIgnoreCase))
                .Select(e => e.LastOpened)
                .Take(5)
                .ToList();

            _currentSnapshot = new SnapshotContext(
                SnapshotState.Ready,
                version,
                DateTime.Now,
                null,
                fi.Name,
                fullPath,
                fi.Length,
                fi.LastWriteTime,
                fi.CreationTime,
                recent.Count > 0 ? recent : null,
                null,
                null,
                null,
                null,
                null,
                false,
                false);

            // Both servers get the same snapshot object, and each one only when it is running.
            if (_pipeServer != null)
            {
                _pipeServer.Snapshot = _currentSnapshot;
            }
            if (_publicPipeServer != null)
            {
                _publicPipeServer.Snapshot = _currentSnapshot;
            }
        }
        catch { }
    }

    [RelayCommand(CanExecute = nameof(CanExportJson))]
    private async Task ExportJson()
    {
        // Returns before IsBusy is set, so an empty tree changes no state.
        if (RootNodes.Count == 0)
        {
            return;
        }

        IsBusy = true;
        Log("JSON 내보내기 중...");

        try
        {
            // Keeps only the sections' display index and each paragraph's index, style, preview,
            // font, point size and alignment.
            var data = RootNodes.Select(sec => new
            {
                section = sec.DisplayIndex,
                paragraphs = sec.Children.Select(p => new
                {
                    index = p.Index,
                    style = p.Style,
                    preview = p.Preview,
                    font = p.Font,
                    pt = p.Pt,
                    align = p.Align
                }).ToList()
            }).ToList();

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var outPath = Path.Combine(desktop, $"hwp_structure_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            await File.WriteAllTextAsync(outPath, json, Encoding.UTF8);
            Log($"JSON 저장 완료: {outPath}");
        }
        catch (Exception ex)
        {
            Log($"내보내기 오류: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Needs a selected document, a non-empty tree and no other operation running.
    /// </summary>
    private bool CanExportJson() => !IsBusy && SelectedDocument != null && RootNodes.Count > 0;

    /// <summary>
    /// Raises TextAnalysisRequested only for paragraph nodes and ignores null and every other kind.
    /// </summary>
    [RelayCommand]
    private void AnalyzeText(HwpNode? node)
    {
        if (node == null || node.Kind != HwpNodeKind.Paragraph)
        {
            return;
        }

        TextAnalysisRequested?.Invoke(node);
    }

    // 에이전트 활성화
    [RelayCommand]
    private async Task ToggleAgent()
    {
        // Works as a toggle. When the agent is on, it tears everything down; when it is off, it
        // goes through optional conversion, then a new token, an edit session, both pipe servers
        // and the connect URI.
        if (IsAgentActive)
        {
            StopAgent();
            Log("에이전트 접근 해제");
        }
        else
        {
            // 에이전트 편집에는 HWPX가 필요하므로 HWP면 변환 여부를 묻는다
            var doc = SelectedDocument;
            // Lowercasing the extension makes ".HWP" count as well. Declining the dialog returns
            // before any token exists, so the agent stays off.
            if (doc != null && Path.GetExtension(doc.FullName).ToLowerInvariant() == ".hwp")
            {
                var result = MessageBox.Show(
                    "에이전트가 문서를 편집하려면 HWPX 형식이 필요합니다.\n한컴한글에서 HWPX로 저장하시겠습니까?\n\n원본 HWP 파일은 그대로 유지됩니다.",
                    "HWPX 저장",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                Log("HWP → HWPX 변환 중...");
                IsBusy = true;
                try
                {
                    // A null result or an exception aborts activation with the agent still off,
                    // and the finally block still clears IsBusy.
                    var converted = await RunOnStaThread(() => _hwpService.ConvertToHwpx(doc));
                    if (converted == null)
                    {
                        Log("HWPX 변환 실패");
                        return;
                    }

                    // The converted file is added to the recent list before the combo box is
                    // rebuilt, so it shows up there.
                    AddToRecent(converted);

                    // COM 스레드에서 fresh 목록을 받아 UI 재설정
                    var freshDocs = await RunOnStaThread(() => _hwpService.GetOpenDocuments());
                    // The document list is replaced with fresh objects, so the converted document
                    // is found again by Key. If it is not in the list, the converted object itself
                    // is used.
                    Documents.Clear();
                    foreach (var d in freshDocs) Documents.Add(d);
                    RebuildComboItems();

                    // 변환된 HWPX를 선택 상태로 복원 (새 객체 기준)
                    SelectedDocument = Documents.FirstOrDefault(d => d.Key == converted.Key) ?? converted;
                    doc = SelectedDocument;
                    Log($"변환 완료: {doc.DisplayTitle}");
                }
                catch (Exception ex)
                {
                    Log($"변환 오류: {ex.Message}");
                    return;
                }
                finally
                {
                    IsBusy = false;
                }
            }

            // Each activation issues a new token, so URIs from an earlier session no longer match.
            AgentToken = GenerateToken();
            // Without a document there is no edit session, and the agent starts read-only, as the
            // log message below reports.
            _editSession = doc != null
                ? new EditSession(doc.Key, DateTime.Now, DocumentOrigin.UserGranted, doc.FullName)
                : null;
            // The lambda reads SelectedDocument at call time, so the server follows later
            // selection changes. OnAgentDocumentCreated is its hook for documents the agent
            // creates.
            _pipeServer = new McpPipeServer(AgentToken, _hwpService, () => SelectedDocument, OnAgentDocumentCreated);
            _pipeServer.EditSession = _editSession;
            _pipeServer.Snapshot = _currentSnapshot;
            // Log changes StatusLog, so server messages are posted to the UI dispatcher. When
            // Application.Current is null, the message is dropped.
            _pipeServer.OnLog = msg =>
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    Log(msg);
                });
            };
            TrackLiveDocumentServer(_pipeServer);

            _pipeServer.Start();
            // The agent bridge answers on its own pipe with the same session: this token and the
            // selected document.
            _agentServer = new AgentPipeServer(_hwpService, () => (AgentToken, SelectedDocument)) { OnLog = _pipeServer.OnLog };
            _agentServer.Start();

            // BuildAgentUri needs _pipeServer and AgentToken set, and both were assigned above;
            // without them it returns an empty string.
            var uri = BuildAgentUri(doc);
            Clipboard.SetText(uri);

            // 접속 정보를 임시 폴더의 discovery file에도 남긴다.
            try
            {
                // A failed write is ignored, so activation still succeeds with only the clipboard
                // copy.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "bckhwp-mcp.uri"), uri);
            }
            catch { }

            if (doc != null)
            {
                Log($"MCP 키 발급 — 편집 세션: {doc.DisplayTitle}");
            }
            else
            {
                Log("MCP 키 발급 — 파일 없음 (읽기 전용, create_document 또는 파일 선택 필요)");
            }
        }
    }

    private AgentPipeServer? _agentServer;

    /// <summary>
    /// Resets the live-document UI only when this pipe server was the last live one, and does so
    /// before disposing it. Clearing the fields makes BuildAgentUri and CopyAgentKey return early
    /// afterwards.
    /// </summary>
    private void StopAgent()
    {
        if (ReferenceEquals(_lastLiveServer, _pipeServer))
        {
            ResetLiveDocumentUi();
        }
        _pipeServer?.Dispose();
        _pipeServer = null;
        _agentServer?.Dispose();
        _agentServer = null;
        AgentToken = null;
        _editSession = null;
    }

    /// <summary>
    /// Drops the edit session both here and on the pipe server, then tells the server which
    /// document is now current; that document may be null.
    /// </summary>
    private void InvalidateEditSession(HwpDocumentInfo? newDoc)
    {
        _editSession = null;
        if (_pipeServer != null)
        {
            _pipeServer.EditSession = null;
            _pipeServer.NotifySessionInvalidated(newDoc);
        }
    }

    /// <summary>
    /// Called by the pipe server. The work is posted to the UI thread, where the created document
    /// gets an edit session marked CreatedByAgent. An empty FullName is stored as null, and
    /// RefreshCommand then reloads the document list.
    /// </summary>
    private void OnAgentDocumentCreated(HwpDocumentInfo created)
    {
        // 에이전트가 새 문서를 만들었을 때 — 편집 권한 자동 부여
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _editSession = new EditSession(
                created.Key, DateTime.Now,
                DocumentOrigin.CreatedByAgent,
                string.IsNullOrEmpty(created.FullName) ? null : created.FullName);
            if (_pipeServer != null)
            {
                _pipeServer.EditSession = _editSession;
            }
            Log($"에이전트 문서 생성 — 자동 편집 권한 부여: {created.DisplayTitle}");
            AddToRecent(created);
            RefreshCommand.Execute(null);
        }));
    }

    [RelayCommand]
    private void CopyAgentKey()
    {
        if (_pipeServer == null || AgentToken == null) return;
        var uri = BuildAgentUri(SelectedDocument);
        Clipboard.SetText(uri);
        Log("키 복사됨");
    }

    /// <summary>
    /// Fills 32 bytes from the cryptographic random generator and returns them as 64 lowercase hex
    /// characters.
    /// </summary>
    private static string GenerateToken()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private string BuildAgentUri(HwpDocumentInfo? doc)
    {
        if (_pipeServer == null || AgentToken == null) return string.Empty;
        // The file name is escaped, so spaces, '&', '#' and '=' stay inside its query value.
        var filePart = !string.IsNullOrEmpty(doc?.FileName) ? $"&file={Uri.EscapeDataString(doc.FileName)}" : string.Empty;
        return $"bckhwp://connect?pipe={_pipeServer.PipeName}&token={AgentToken}{filePart}";
    }

    // ─── Commands: 스타일 시트 ───────────────────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task OpenStyleSheet()
    {
        // Loads the style list on an STA thread and hands the document and its styles to
        // StyleSheetRequested.
        var doc = SelectedDocument;
        if (doc == null)
        {
            return;
        }

        IsBusy = true;
        Log("스타일 시트 로드 중...");

        try
        {
            var styles = await RunOnStaThread(() => _hwpService.GetStyleSheet(doc));
            Log($"스타일 {styles.Count}개 로드 완료");
            StyleSheetRequested?.Invoke(doc, styles);
        }
        catch (Exception ex)
        {
            Log($"스타일 시트 오류: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ─── 한글 커서 동기화 ────────────────────────────────────────────────────

    private async Task MoveCursorDebounced(HwpDocumentInfo doc, int list, int para, CancellationToken ct)
    {
        // Waits 250 ms. If ct is cancelled in that time, the move is dropped silently. A request
        // for the same list and paragraph as the last one is skipped, and the last position is
        // recorded before the COM call runs.
        try
        {
            await Task.Delay(250, ct);
            if (_lastList == list && _lastPara == para) return;
            _lastList = list;
            _lastPara = para;
            await RunOnStaThread(() => { _hwpService.MoveCursorToParagraph(doc, list, para); return 0; });
        }
        catch (OperationCanceledException) { }
    }

    // ─── 문단 내비게이션 ─────────────────────────────────────────────────────

    public void Navigate(int delta)
    {
        // With five paragraphs and nothing selected, delta +1 goes to 0 and delta -1 goes to 4.
        // From index 4, delta +1 clamps to 4, which equals the current index, so neither selection
        // nor scrolling happens.
        if (_flatParagraphs.Count == 0) return;

        var current = SelectedNode?.FlatIndex ?? -1;
        int next = current < 0
            ? (delta > 0 ? 0 : _flatParagraphs.Count - 1)
            : Math.Clamp(current + delta, 0, _flatParagraphs.Count - 1);

        if (next == current) return;

        SelectedNode = _flatParagraphs[next];
        ScrollRequested?.Invoke(_flatParagraphs[next]);
    }

    // ─── 최근 열람 ────────────────────────────────────────────────────────────
    private void LoadRecentFiles()
    {
        // A missing file keeps the current list. A read or parse error, or a JSON null, leaves an
        // empty list.
        try
        {
            if (!File.Exists(RecentFilesPath)) return;
            var json = File.ReadAllText(RecentFilesPath);
            _recentEntries = JsonSerializer.Deserialize<List<RecentEntry>>(json) ?? [];
        }
        catch { _recentEntries = []; }
    }

    /// <summary>
    /// Creates the folder first. Any failure is ignored, so the list simply is not persisted.
    /// </summary>
    private void SaveRecentFiles()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecentFilesPath)!);
            var json = JsonSerializer.Serialize(_recentEntries, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(RecentFilesPath, json);
        }
        catch { }
    }

    /// <summary>
    /// Moves the path to the front after removing case-insensitive duplicates, then keeps ten
    /// entries. An eleventh entry drops the oldest. The list is saved on every call, and documents
    /// without a path are skipped.
    /// </summary>
    private void AddToRecent(HwpDocumentInfo doc)
    {
        if (string.IsNullOrEmpty(doc.FullName)) return;
        _recentEntries.RemoveAll(e => string.Equals(e.FullPath, doc.FullName, StringComparison.OrdinalIgnoreCase));
        _recentEntries.Insert(0, new RecentEntry(doc.FullName, doc.FileName, DateTime.Now));
        if (_recentEntries.Count > 10)
            _recentEntries = _recentEntries.Take(10).ToList();
        SaveRecentFiles();
    }

    /// <summary>
    /// Adds only documents whose Key is not yet in Documents, so it must run before Documents is
    /// replaced.
    /// </summary>
    private void AddNewDocsToRecent(IReadOnlyList<HwpDocumentInfo> docs)
    {
        var existingKeys = Documents.Select(d => d.Key).ToHashSet();
        foreach (var doc in docs)
        {
            if (!existingKeys.Contains(doc.Key)) AddToRecent(doc);
        }
    }

    // ComboItems = 열린 창(앞) + 최근 기록 중 열린 창에 없는 항목(뒤), 최대 10개
    private void RebuildComboItems()
    {
        // Open windows come first, and recent entries that are not open fill the free slots up to
        // ten. Three open windows leave room for at most seven recent files; twelve open windows
        // are all listed, with no recent files.
        var openPaths = Documents
            .Where(d => !string.IsNullOrEmpty(d.FullName))
            .Select(d => d.FullName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A document with no path gets an empty FullPath.
        var items = Documents
            .Select(d => new ComboDocItem(d, d.FullName ?? "", d.FileName, true))
            .ToList();

        int slots = Math.Max(0, 10 - items.Count);
        if (slots > 0)
            items.AddRange(_recentEntries
                .Where(e => !openPaths.Contains(e.FullPath))
                .Take(slots)
                .Select(e => new ComboDocItem(null, e.FullPath, e.FileName, false)));

        // 이전 선택을 기준으로 같은 문서를 찾아 선택 상태 유지
        var previous = SelectedComboItem;
        // With no previous item, the code matches SelectedDocument by Key, or else takes the first
        // open item. Otherwise it matches the previous Doc by Key, or the previous path, and then
        // falls back to the path alone. That fallback catches a file that was reopened under a new
        // Key.
        ComboDocItem? selected = previous == null
            ? (SelectedDocument != null
                ? items.FirstOrDefault(i => i.Doc?.Key == SelectedDocument.Key)
                : items.FirstOrDefault(i => i.IsOpen))
            : items.FirstOrDefault(i => previous.Doc != null
                ? i.Doc?.Key == previous.Doc.Key
                : !string.IsNullOrEmpty(previous.FullPath) && AuthoredRangeStore.SamePath(i.FullPath, previous.FullPath))
              ?? items.FirstOrDefault(i => !string.IsNullOrEmpty(previous.FullPath)
                     && AuthoredRangeStore.SamePath(i.FullPath, previous.FullPath));

        // 이전에 선택했던 문서가 목록에서 빠졌어도 선택 표시는 유지한다
        // (목록 밖이면 ComboBox.Text가 비어 보인다). 복사본이라 MRU에는 되살리지 않는다.
        // 닫힌 항목의 Doc 참조는 떼어낸다 — 안 그러면 SelectedDocument가 닫힌 문서의
        // Key를 계속 들고 있어 다음 새로고침의 선택 복원이 같은 경로로 엉킨다.
        if (selected == null && previous is { FullPath: { Length: > 0 } } lost)
        {
            selected = lost with { Doc = null, IsOpen = false };
            items.Add(selected);
        }

        // The outer flag value is saved and restored, so a nested call does not clear it.
        // SelectedDocument is only pushed when this call is not already inside a sync.
        var syncing = _syncingSelection;
        _syncingSelection = true;
        try
        {
            ComboItems.Clear();
            foreach (var item in items) ComboItems.Add(item);
            SelectedComboItem = selected;
            // 사용자가 다른 문서를 고른 직후의 새로고침이 선택을 되돌리지 않게 한다.
            if (!syncing) SelectedDocument = selected?.Doc;
        }
        finally
        {
            _syncingSelection = syncing;
        }

        // 닫힌 파일이 선택되었으면 파일 정보로 스냅샷을 만든다.
        if (!syncing && selected is { IsOpen: false })
        {
            UpdateSnapshot(selected.FullPath, null);
        }

        OnPropertyChanged(nameof(EmptyDocumentsVisibility));
    }

    // ─── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// HWP COM은 STA 스레드에서만 호출해야 한다.
    /// MTA(스레드풀)에서 호출하면 freeze → ThreadPool 고갈 → 전체 hang.
    /// </summary>
    private static Task<T> RunOnStaThread<T>(Func<T> func)
    {
        // Starts a new background STA thread for each call and routes the result or exception into
        // the task. RunContinuationsAsynchronously keeps awaiting code from running on that
        // short-lived thread inside SetResult.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try   { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }


    /// <summary>
    /// Puts the newest line first, keeps fifty lines, refreshes StatusLogText and also writes the
    /// message to ComLog.
    /// </summary>
    private void Log(string message)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        StatusLog.Insert(0, entry);
        while (StatusLog.Count > 50)
        {
            StatusLog.RemoveAt(StatusLog.Count - 1);
        }

        OnPropertyChanged(nameof(StatusLogText));
        ComLog.Info(message);
    }

    public string StatusLogText => string.Join("\n", StatusLog);



    /// <summary>
    /// Timer callback. It skips the tick when auto-refresh is off, a refresh is already running or
    /// a fit job is active. Tick decides from the captured windows, the time and the busy state.
    /// Complete then learns whether any window is still without a matching document.
    /// </summary>
    private async void TickDocumentWindows()
    {
        if (!_autoRefreshDocuments || _autoRefreshRunning || ValsaNix.Services.Fit.FitJobs.Running)
        {
            return;
        }

        try
        {
            // snapshot + 결정을 원자 연산으로 — 타이머 두 틱이 경합해도 간격을 보장(fail-closed).
            if (!_documentRefreshSchedule.Tick(_documentWindowWatch.Capture(), DateTimeOffset.UtcNow, IsBusy || NavLoading))
            {
                return;
            }
            // The guard is set only after Tick agrees to a refresh, and the finally block clears
            // it.
            _autoRefreshRunning = true;
            if (_documentRefreshSchedule.Warn)
            {
                Log("문서 목록 자동 갱신이 잦습니다 — 이번 분에는 5초 대기합니다.");
            }
            await RefreshDocuments(auto: true);
            // A window of process 42 titled "report.hwpx - …" is matched by a document with
            // AppProcessId 42 and FileName "report.hwpx". A document without a file name matches
            // any window of its process.
            var newWarning = _documentRefreshSchedule.Windows.Any(w =>
                !Documents.Any(d => d.AppProcessId == w.ProcessId && (string.IsNullOrEmpty(d.FileName) || w.Title.Contains(d.FileName, StringComparison.OrdinalIgnoreCase))));
            _documentRefreshSchedule.Complete(DateTimeOffset.UtcNow, newWarning);
        }
        catch (Exception ex)
        {
            Log($"문서 목록 자동 갱신 오류: {ex.Message}");
        }
        finally
        {
            _autoRefreshRunning = false;
        }
    }

    /// <summary>
    /// After the first call, a list that compares equal by count and set membership is ignored.
    /// Documents that keep their Key but change FullName, as after a save-as, move to the top of
    /// the recent list. Both recent updates compare against the old Documents, so they run before
    /// it is replaced.
    /// </summary>
    private void UpdateOpenDocuments(IReadOnlyList<HwpDocumentInfo> docs)
    {
        if (_documentsInitialized
            && Documents.Count == docs.Count
            && Documents.ToHashSet().SetEquals(docs))
        {
            return;
        }

        _documentsInitialized = true;
        AddNewDocsToRecent(docs);
        foreach (var doc in docs.Where(d => Documents.Any(old => old.Key == d.Key && old.FullName != d.FullName)))
        {
            AddToRecent(doc);
        }

        Documents.Clear();
        foreach (var doc in docs)
        {
            Documents.Add(doc);
        }

        RebuildComboItems();
    }

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private async Task AnalyzeLayout()
    {
        // Needs the native COM service. The audit reads a copy with a token from BeginLayoutRead,
        // and the result is discarded if the selection has since moved to another Key or path.
        var doc = SelectedDocument;
        if (doc == null || _hwpService is not HwpComService native)
        {
            return;
        }

        IsBusy = true;
        LayoutSummary =
            $"분석 중: {doc.DisplayTitle} — 사본을 숨은 한글에서 읽습니다. 「중단」으로 멈출 수 있습니다 …";

        using var cancel = BeginLayoutRead();
        try
        {
            var report = await RunOnStaThread(() => native.AuditLayoutInCopy(doc, true, cancel.Token));

            // 다른 문서로 바꿨으면 결과를 버린다.
            if (SelectedDocument?.Key != doc.Key
                || !string.Equals(SelectedDocument.FullName, doc.FullName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ShowLayoutReport(report);
            Log($"레이아웃 분석 완료: {doc.DisplayTitle} — 문단 {report.Paragraphs}, " +
                $"줄 {report.Lines}, {report.SnapshotMs + report.ComMs} ms");
        }
        catch (OperationCanceledException)
        {
            LayoutSummary = "레이아웃 분석을 중단했습니다.";
            Log(LayoutSummary);
        }
        catch (Exception ex)
        {
            LayoutSummary = $"레이아웃 분석 오류: {ex.Message}";
            Log(LayoutSummary);
        }
        finally
        {
            // Runs on success, cancellation and error alike, before the cancel handle is disposed
            // at method exit.
            EndLayoutRead();
            IsBusy = false;
        }
    }
}
