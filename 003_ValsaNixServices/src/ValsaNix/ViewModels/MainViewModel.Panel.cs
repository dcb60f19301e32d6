/*
 * Drives the docked side panels, with state shared through the `_navigator`, `_navGeneration`,
 * `_finished`, `_logOffset` and `_finishedTotal` fields. A one-second dispatcher timer tails the
 * MCP call log and reads the running-call snapshot, then rebuilds the activity list; every fifth
 * tick it also refreshes the Hancom and timing status lines. Selecting a document clears the
 * navigator and starts an asynchronous load of its outline, figure and table items. A generation
 * counter lets only the newest load write its result and status. Check rows merge the navigator's
 * numbering problems with the live layout findings, and clicking a row moves the cursor through
 * `_hwpService`.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ValsaNix.Models;
using ValsaNix.Services;
using ZalreRel.Mcp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValsaNix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>검증 화면의 사본 읽기(C# 3차). 한글 창에서 쌓인 편집은 보존된다.</summary>
    public IPagePeekSource? PagePeekSource => (_hwpService as HwpComService) is { } com
        ? _pagePeekSource ??= new ComPagePeekSource(com, () => IsBusy, v => IsBusy = v)
        : null;

    /// <summary>① 러너 버전 — '+' 뒤는 여덟 글자까지만 남긴 짧은 형태.</summary>
    public string RuntimeVersion
    {
        get
        {
            // A null runtime string yields just "v", and a string without '+' is returned whole.
            string? r = ValsaNix.Services.McpCallLog.Runtime;
            int k = r?.IndexOf('+') ?? -1;
            // The string is cut only if it is longer than the '+' plus eight characters, e.g.
            // "1.2.3+abcdef0123" (k=5) becomes "v1.2.3+abcdef01".
            return "v" + (k > 0 && r!.Length > k + 9 ? r[..(k + 9)] : r);
        }
    }

    /// <summary>① 끝난 MCP 호출 수 — 스냅샷 파일을 돌아갈 때마다 읽지 않도록 틱에서 센다.</summary>
    public int FinishedCalls => _finishedTotal;

    // ==== 도킹 패널 (문서 종합 / 호출 / 문서 창) ====

    private void StartPanelTimers()
    {
        // The handler is attached before the dispatcher check, so findings still rebuild the check
        // rows when no timer can be created.
        LiveLayoutFindings.CollectionChanged += (_, _) => RebuildChecks();
        // Without a WPF application dispatcher, no timer runs and the panels are never polled.
        if (System.Windows.Application.Current?.Dispatcher == null) return;
        _panelTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _panelTimer.Tick += (_, _) => PanelTick();
        _panelTimer.Start();
    }

    private void PanelTick()
    {
        _panelTicks++;
        TickDocumentWindows();
        // Log-read errors are swallowed so the same tick still rebuilds activities and status.
        try { ReadFinishedCalls(); } catch { }
        RebuildActivities();
        // This runs on ticks 1, 6, 11 and so on, so the two status lines refresh on the first
        // second and then every five seconds.
        if (_panelTicks % 5 == 1) { UpdateHancomStatus(); UpdateTimingStatus(); }
    }

    [RelayCommand]
    private void SetNavKind(string kind) => NavKind = kind;   // 개요 / 그림 / 표

    [RelayCommand]
    private void ToggleDevTabs() => ShowDevTabs = !ShowDevTabs;

    [RelayCommand]
    private void ToggleLog() => ShowLog = !ShowLog;

    /// <summary>고른 문서의 목록을 다시 읽는다.</summary>
    [RelayCommand]
    private Task LoadNavigator(bool fromHancom) => LoadNavigatorAsync(fromHancom);

    private async Task LoadNavigatorAsync(bool fromHancom)
    {
        // Each load takes a new generation number, and any earlier load still awaiting sees a
        // mismatch and drops its result.
        int generation = ++_navGeneration;
        HwpDocumentInfo? doc = SelectedDocument;
        if (doc == null) { _navigator = null; ApplyNavFilter(); NavStatus = "문서를 고르세요."; return; }
        NavLoading = true; NavNeedsHancom = false;
        long? mb = HancomTimings.SizeOf(doc.FullName);
        // `mb` is compared in bytes but shown in whole MB, e.g. 83,886,080 bytes shows "(80 MB…)";
        // an unknown size adds nothing.
        NavStatus = !fromHancom
            ? "목록을 읽는 중…"
            : "한글에서 사본을 저장해 읽는 중…" + (mb > 50L * 1024 * 1024 ? $" ({mb / 1048576} MB라 오래 걸릴 수 있습니다)" : "");

        try
        {
            if (!fromHancom)
            {
                // 직접 읽기는 파일과 편집 중 문서가 같다는 것을 모른다. 불확실하면 읽지 않는다.
                bool dirty = await RunOnStaThread(() => _hwpService.IsDocumentModified(doc));
                bool hwpx = File.Exists(doc.FullName) && HancomFiles.Detect(doc.FullName).Format == "HWPX";
                // A direct read cannot see unsaved edits and only handles HWPX, so either case
                // asks for the Hancom route.
                if (dirty || !hwpx)
                {
                    NavNeedsHancom = true;
                    NavStatus = dirty ? "저장 안 한 수정이 있습니다. 저장한 뒤 ↻, 또는 「한글에서 읽기」(사본 저장)."
                                      : "hwpx가 아닌 문서입니다. 「한글에서 읽기」로 사본을 만들어 읽습니다.";
                    // A non-HWPX file has nothing readable on disk, so the list is cleared; a
                    // modified HWPX falls through to show its saved state.
                    if (!hwpx) { _navigator = null; ApplyNavFilter(); return; }
                    // 저장된 파일(수정 전)을 직접 읽어 둔다.
                    NavigatorResult disk = await Task.Run(() => DocumentNavigator.Read(doc.FullName, "저장된 파일(수정 전)"));
                    if (generation != _navGeneration) return;          // 그 사이 새 읽기가 시작됐다
                    _navigator = disk; ApplyNavFilter();
                    return;
                }
            }
            NavigatorResult result = await RunOnStaThread(() => _hwpService.ReadNavigator(doc, fromHancom));
            // Because of this check, the result of a slower earlier request never replaces the
            // current document's list.
            if (generation != _navGeneration) return;      // 돌아온 사이 다른 문서로 바꿨다 — 늦게 도착한 것이 덮지 않는다
            _navigator = result;
            ApplyNavFilter();
            NavStatus = $"{_navigator.Source}에서 {_navigator.Seconds}초";
        }
        catch (Exception ex)
        {
            // Only the current generation reports an error or clears the loading flag, so a stale
            // load cannot end a newer load's spinner.
            if (generation == _navGeneration) NavStatus = "목록을 읽지 못했습니다: " + ex.Message;
        }
        finally { if (generation == _navGeneration) NavLoading = false; }
    }

    private void ApplyNavFilter()
    {
        // A null navigator becomes an empty list, which clears the rows and the counts.
        IReadOnlyList<NavigatorItem> all = _navigator?.Items ?? Array.Empty<NavigatorItem>();
        string filter = NavFilter.Trim();
        // Rows must match the selected kind, and any non-blank trimmed filter is matched as a
        // case-insensitive substring of the display text.
        NavRows = new ObservableCollection<NavRow>(all
            .Where(i => i.Kind == NavKind && (filter.Length == 0
                        || i.Display.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .Select(i => new NavRow(i)));
        // The counts cover all items, not just the filtered rows.
        NavCounts = _navigator is null ? ""
            : $"개요 {all.Count(i => i.Kind == "개요")} · 그림 {all.Count(i => i.Kind == "그림")} · 표 {all.Count(i => i.Kind == "표")}";
        // The check rows depend on `_navigator.Problems`, so they are rebuilt every time the
        // navigator changes.
        RebuildChecks();
    }

    /// <summary>클릭한 개체로 커서를 옮긴다. 옮기지 못하면 로그에 한 줄 남긴다.</summary>
    [RelayCommand]
    private async Task NavigateToItem(NavigatorItem? item)
    {
        HwpDocumentInfo? doc = SelectedDocument;
        if (item == null || doc == null) return;
        try
        {
            await RunOnStaThread(() =>
            {
                // Failures from the move surface as exceptions and end up as a single log line.
                _hwpService.MoveCursorToParagraph(doc, 0, item.Body);
                return 0;
            });
        }
        catch (Exception ex) { Log("이동하지 못했습니다: " + ex.Message); }
    }

    /// <summary>종합 점검의 줄을 누르면 그 개체로 커서를 옮긴다. 서로 다른 두 종류를 받는다.</summary>
    [RelayCommand]
    private async Task OpenCheck(CheckRow? row)
    {
        // A row holds either a navigator item or a live finding; the item is tried first.
        if (row?.Item is { } item) await NavigateToItem(item);
        else if (row?.Finding is { } finding) await NavigateLiveFinding(finding);
    }

    /// <summary>번호 점검(자료) + 배치 점검(쌓이는 목록)을 한 목록으로 편다.</summary>
    private void RebuildChecks()
    {
        List<CheckRow> rows = [];
        foreach (NavigatorItem it in _navigator?.Problems ?? Array.Empty<NavigatorItem>())
            rows.Add(new CheckRow(it.Kind + " 번호", it.Display, it.Problem, it, null));
        foreach (LiveLayoutFinding lf in LiveLayoutFindings)
            rows.Add(new CheckRow("배치", lf.DisplayTitle, lf.Text, null, lf));
        CheckRows = new ObservableCollection<CheckRow>(rows);
        // If no rows exist, the wording tells apart "nothing loaded" from "loaded with no
        // numbering problems".
        CheckSummary = rows.Count == 0
            ? (_navigator is null ? "점검할 것이 없습니다." : "번호에 문제가 없습니다.")
            : $"번호 {rows.Count(r => r.Item != null)}건 · 배치 {rows.Count(r => r.Finding != null)}건";
    }

    private void OnPanelDocumentChanged(HwpDocumentInfo? value)
    {
        // The old document's list is cleared at once so it never shows under the new selection
        // while loading.
        _navigator = null; ApplyNavFilter();
        DocumentBadge = value == null ? "" : Badge(value);
        if (value != null) _ = LoadNavigatorAsync(false);
        else { _navGeneration++; NavStatus = "문서를 고르세요."; }
        RebuildActivities();
    }

    private static string Badge(HwpDocumentInfo doc)
    {
        long? bytes = HancomTimings.SizeOf(doc.FullName);
        string ext = Path.GetExtension(doc.FullName).TrimStart('.').ToLowerInvariant();
        // For example, 3,500,000 bytes shows as "hwp · 3 MB" and 500,000 bytes as "hwp · 488 KB";
        // an unknown size shows only the extension, or "새 문서" when there is no path.
        return bytes is { } b
            ? $"{ext} · {(b >= 1048576 ? $"{b / 1048576.0:F0} MB" : $"{b / 1024.0:F0} KB")}"
            : (string.IsNullOrEmpty(doc.FullName) ? "새 문서" : ext);
    }

    // ---- 호출/문서 창 낭독용 파일 읽기 ----

    /// <summary>로그를 읽어 둔 곳부터 읽는다. 끝난 호출 수는 새로 읽은 줄에서 센다.</summary>
    private void ReadFinishedCalls()
    {
        string path = McpLogs.PathFor("mcp", ".jsonl");
        // When the log path changes, reading restarts from the last 200,000 bytes (for example,
        // offset 800,000 for a 1,000,000-byte file); `_finishedTotal` is not reset.
        if (path != _logPath) { _logPath = path; _finished.Clear(); _logOffset = File.Exists(path) ? Math.Max(0, new FileInfo(path).Length - 200_000) : 0; }
        if (!File.Exists(path)) return;
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the saved offset was truncated or replaced, so it is read again from
        // the start.
        if (fs.Length < _logOffset) _logOffset = 0;
        if (fs.Length == _logOffset) return;
        fs.Seek(_logOffset, SeekOrigin.Begin);
        using StreamReader r = new(fs);
        string text = r.ReadToEnd();
        int last = text.LastIndexOf('\n');                // 마지막 줄이 덜 써졌으면 다음 틱으로 미룬다
        if (last < 0) return;
        // The offset advances by the UTF-8 byte length of the complete lines only, so the
        // unfinished tail is read again on the next tick.
        _logOffset += Encoding.UTF8.GetByteCount(text[..(last + 1)]);
        // A line cut in half by a mid-file start fails to parse and is dropped by the catch below.
        foreach (string line in text[..last].Split('\n'))
        {
            try
            {
                using JsonDocument j = JsonDocument.Parse(line);
                JsonElement e = j.RootElement;
                if (!e.TryGetProperty("tool", out JsonElement tt)) continue;    // 도구 호출이 아닌 줄
                if (e.TryGetProperty("test", out JsonElement te) && te.ValueKind == JsonValueKind.True) continue;
                string tool = tt.GetString() ?? "?";
                // Polling and status tools are left out of both the list and the count.
                if (tool is "get_status" or "list_documents" or "get_recent_log" or "get_tool_stats" or "get_form_corrections") continue;
                DateTime ts = e.TryGetProperty("ts", out JsonElement tse) && DateTime.TryParse(tse.GetString(), out DateTime t) ? t : DateTime.Now;
                string? file = e.TryGetProperty("doc", out JsonElement d) && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("file", out JsonElement f) ? f.GetString() : null;
                // A missing "ok" counts as success; only an explicit false marks a failure.
                bool ok = !e.TryGetProperty("ok", out JsonElement o) || o.ValueKind != JsonValueKind.False;
                long ms = e.TryGetProperty("ms", out JsonElement ms2) && ms2.TryGetInt64(out long ml) ? ml : 0;
                string? err = e.TryGetProperty("error", out JsonElement er) ? er.GetString() : null;
                // The row's time is the logged time minus the duration, so it shows when the call
                // started.
                _finished.Add(new ActivityRow(ts.AddMilliseconds(-ms), tool, file, ok ? "완료" : "실패", Seconds(ms), err));
                _finishedTotal++;
            }
            catch { }                                    // 읽을 수 없는 줄은 건너뛴다
        }
        // Only the newest 300 finished calls are kept.
        if (_finished.Count > 300) _finished.RemoveRange(0, _finished.Count - 300);
    }

    /// <summary>표시할 목록을 다시 짓는다. 진행 중을 맨 위에, 끝난 호출은 최근순. 바뀌지 않았으면 아무것도 하지 않는다.</summary>
    private void RebuildActivities()
    {
        List<ActivityRow> rows = [];
        McpActivity.Snapshot? snap = McpActivity.Read();
        // A snapshot not updated for 12 hours or more is treated as stale, and its running calls
        // are not shown.
        if (snap is not null && (DateTime.Now - snap.Updated).TotalHours < 12)
            foreach (McpActivity.Running r in snap.Running.Where(r => !r.Test).OrderByDescending(r => r.Started))
                rows.Add(new ActivityRow(r.Started, r.Tool, r.File, "진행 중",
                    Seconds((long)(DateTime.Now - r.Started).TotalMilliseconds) + "째" + Expected(r.Tool), null));
        // Finished calls appear newest first, capped at 150, below the running ones.
        rows.AddRange(Enumerable.Reverse(_finished).Take(150));
        if (ActivityThisDocumentOnly && SelectedDocument?.FileName is { } file) rows = rows.Where(r => r.File == file).ToList();
        // The comparison uses the rows' Equals; while a call runs, its elapsed text changes every
        // second, so the list is redrawn each tick.
        if (rows.Count == Activities.Count && rows.SequenceEqual(Activities)) return;   // 1초마다 같은 목록을 다시 그리지 않는다
        Activities = new ObservableCollection<ActivityRow>(rows);
        int running = rows.Count(r => r.Running);
        ActivityRunning = running > 0;
        // The idle summary counts all kept finished calls, not just the rows left after the
        // document filter.
        ActivitySummary = running > 0 ? $"진행 중 {running}개"
            : rows.Count == 0 ? "오늘 MCP 도구 호출이 없습니다."
            : $"오늘 {_finished.Count}개 · 실패 {_finished.Count(r => r.Failed)}개";
    }

    /// <summary>
    /// For example, 850 gives "850 ms", 2500 gives "2.5초" and 125000 gives "2분 5초".
    /// </summary>
    private static string Seconds(long ms) => ms >= 1000 ? ms >= 60000 ? $"{ms / 60000}분 {ms / 1000 % 60}초" : $"{ms / 1000.0:F1}초" : $"{ms} ms";

    /// <summary>고른 문서가 크면 '째' 옆에 비슷한 크기의 지난 소요 시간을 덧붙인다.</summary>
    private string Expected(string tool)
    {
        long? bytes = HancomTimings.SizeOf(SelectedDocument?.FullName);
        if (bytes is null || bytes < 20L * 1024 * 1024) return "";
        string kind = tool == "convert_file" ? "convert" : "snapshot";
        // A past run qualifies if its size is within 30% of the recorded size; for a 26 MB
        // document, a 22 MB run qualifies (4/22≈0.18) but a 20 MB run does not (6/20=0.3).
        List<TimingLine> mine = RecentTimings().Where(t => t.Kind == kind && t.Ok && t.SourceMb > 0
            && Math.Abs(t.SourceMb - bytes.Value / 1048576.0) / t.SourceMb < 0.3).ToList();
        return mine.Count == 0 ? "" : " (지난번 비슷한 크기 " + Seconds((long)mine.Average(t => t.TotalMs)) + ")";
    }

    private sealed record TimingLine(string Kind, string Label, double SourceMb, long TotalMs, bool Ok, DateTime Time);

    private List<TimingLine> RecentTimings()
    {
        List<TimingLine> list = [];
        // The timing logs for today and the six days before it are read.
        for (int i = 0; i < 7; i++)
        {
            string path = McpLogs.PathFor("timing", ".jsonl", DateTime.Today.AddDays(-i));
            if (!File.Exists(path)) continue;
            try
            {
                using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using StreamReader r = new(fs);
                foreach (string line in r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        JsonElement e = JsonDocument.Parse(line).RootElement;
                        static long Ms(JsonElement e, string n) => e.TryGetProperty(n, out JsonElement v) && v.TryGetInt64(out long x) ? x : 0;
                        // A line without "kind" throws and is skipped; the total is open plus save
                        // plus read time, with any missing part counting as zero.
                        list.Add(new TimingLine(e.GetProperty("kind").GetString() ?? "",
                            e.TryGetProperty("label", out JsonElement la) ? la.GetString() ?? "" : "",
                            e.TryGetProperty("sourceMb", out JsonElement sm) && sm.TryGetDouble(out double m) ? m : 0,
                            Ms(e, "openMs") + Ms(e, "saveMs") + Ms(e, "readMs"),
                            !e.TryGetProperty("ok", out JsonElement og) || og.GetBoolean(),
                            e.TryGetProperty("ts", out JsonElement ts) && DateTime.TryParse(ts.GetString(), out DateTime tt) ? tt : DateTime.MinValue));
                    }
                    catch { }
                }
            }
            catch { }
        }
        return list;
    }

    private void UpdateTimingStatus()
    {
        // Entries without a parsable timestamp get DateTime.MinValue and so sort last.
        TimingLine? last = RecentTimings().Where(t => t.Kind is "snapshot" or "convert").OrderByDescending(t => t.Time).FirstOrDefault();
        TimingStatus = last is null ? ""
            : $"{(last.Kind == "convert" ? "변환 " + last.Label : "사본 저장")} {Seconds(last.TotalMs)}({last.SourceMb:F0} MB, {last.Time:HH:mm})";
    }

    /// <summary>한컴 창이 열려 있는지, 우리 호출이 지금 돌고 있는지.</summary>
    private void UpdateHancomStatus()
    {
        bool open;
        // A failed window capture is treated as Hancom not running.
        try { open = _documentWindowWatch.Capture().Count > 0; } catch { open = false; }
        McpActivity.Snapshot? snap = McpActivity.Read();
        int running = snap?.Running.Count(r => !r.Test) ?? 0;
        HancomStatus = !open ? "● 한컴 꺼짐" : running > 0 ? $"● 한컴 작업 중({running})" : "● 한컴 대기";
    }
}
