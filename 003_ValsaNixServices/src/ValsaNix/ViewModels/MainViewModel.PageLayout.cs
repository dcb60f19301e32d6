/*
 * Turns layout audit reports into summary text, filtered rows and drawn page outlines, and links
 * the view model to live document activity reported by a pipe server. Pipe server callbacks arrive
 * off the UI thread, so each is posted to the dispatcher. The activity and layout callbacks are
 * dropped if `_liveUiGeneration` changed in the meantime. The layout read, page image and layout
 * navigation methods set `IsBusy` and clear it in `finally`. Documents that Hangul reopened under
 * a new key are swapped into `Documents` and the selection by `AdoptReopened`. Outline drawing
 * converts millimetres to screen units and builds frozen, cached brushes for cell borders.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ValsaNix.Models;
using ValsaNix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ValsaNix.ViewModels;

public partial class MainViewModel
{
    /// <summary>가져온 문서의 최신 배치 확인 결과를 화면에 담는다.</summary>
    public void ShowLayoutReport(LayoutAuditReport r)
    {
        // The report is kept in a field so `ApplyLayoutFilter` can rebuild the rows from it later
        // without it being passed in again.
        _layoutReport = r;
        // Builds one entry per page section, joined with ", "; " 가로" is added only for landscape
        // sections, e.g. "구역 1: 210×297mm, 여백 좌20·…, 본문 폭 170mm".
        var sec = string.Join(", ", r.Pages.Select(p => $"구역 {p.Section}: {p.WidthMm}×{p.HeightMm}mm" +
            (p.Landscape ? " 가로" : "") + $", 여백 좌{p.LeftMm}·우{p.RightMm}·위{p.TopMm}·아래{p.BottomMm}, 본문 폭 {p.TextWidthMm}mm"));
        // The short-last-line count is taken from `Items`, so it ignores the skip-empty and
        // problems-only filters that `ApplyLayoutFilter` applies to the rows.
        LayoutSummary = $"문단 {r.Paragraphs}개 · 줄 {r.Lines}개 · 표 {r.Tables}개 · {r.Outline.Count}쪽 · " +
            $"저장본과 같음 {r.Matched} / 다름 {r.Mismatched} / 못 읽음 {r.NotRead} · " +
            $"짧은 끝줄 {r.Items.Count(p => p.ShortLastLine)} · {(r.Verified ? "한글로 확인" : "저장된 줄 배치")} · 사본 {r.SnapshotMs} ms, 한글 {r.ComMs} ms ({r.Timings})\n{sec}";
        // Rows and outline are rebuilt before listeners are told, and listeners are told only when
        // a document is selected.
        ApplyLayoutFilter();
        ShowOutline(r);
        if (SelectedDocument is { } doc)
            PageLayoutReportAvailable?.Invoke(doc, r);
    }

    private void ApplyLayoutFilter()
    {
        // Clearing first means a null report leaves the list empty rather than stale.
        LayoutRows.Clear();
        if (_layoutReport == null) return;
        foreach (var p in _layoutReport.Items)
        {
            // The row is built before the filters run because `IsProblem` is only available on the
            // row, not on the raw item.
            var row = new LayoutRow(p);
            // Whitespace-only text counts as empty, so with `LayoutSkipEmpty` on, a paragraph
            // holding only spaces is hidden.
            if (LayoutSkipEmpty && string.IsNullOrWhiteSpace(p.Text)) continue;
            if (LayoutProblemsOnly && !row.IsProblem) continue;
            LayoutRows.Add(row);
        }
    }

    private void ResetLiveDocumentUi()
    {
        // Bumping the generation makes every callback already queued on the dispatcher see a
        // mismatch and do nothing.
        _liveUiGeneration++;
        _lastLiveServer = null;
        _lastLiveAttachment = null;
        _lastLiveOperation = null;
        CanRestoreLiveOperation = false;
        LiveLayoutFindings.Clear();
        LiveDocumentStatus = "열린 문서 작업 연결 없음";
    }

    private void TrackLiveDocumentServer(McpPipeServer server)
    {
        // Handles a save-as: if the edit session is locked on the moved document's key, a new
        // session with the new path replaces it on both this view model and the pipe server, then
        // the document list is refreshed.
        server.OnDocumentPathChanged = moved =>
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_editSession is { } session && session.LockedDocument == moved.Key)
                {
                    // `with` creates a new session value with only the path changed, so the locked
                    // key stays the same.
                    _editSession = session with { LockedDocumentPath = moved.FullName };
                    if (_pipeServer != null) _pipeServer.EditSession = _editSession;
                }
                Log("다른 이름으로 저장 — 작업 문서 경로 변경: " + moved.FullName);
                RefreshCommand.Execute(null);
            }));
        };
        server.OnLiveDocumentActivity = activity =>
        {
            // The generation is read when the server raises the event; a reset that runs before
            // the dispatched action makes the action skip.
            var generation = _liveUiGeneration;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (generation != _liveUiGeneration) return;
                // A disconnect clears the live UI; that reset bumps the generation again, so later
                // queued actions from the old connection are dropped.
                if (!activity.Connected)
                {
                    ResetLiveDocumentUi();
                    return;
                }
                _lastLiveServer = server;
                _lastLiveAttachment = activity.AttachmentId;
                _lastLiveOperation = activity.Operation?.OperationId;
                var op = activity.Operation;
                // Restore is offered only for a completed operation that has both a backup path
                // and an after-hash, and never for a "checkpoint" request.
                CanRestoreLiveOperation = op != null && op.State == "completed" && op.BackupPath != null && op.AfterSha256 != null
                    && op.Request.Kind != "checkpoint";
                LiveDocumentStatus = $"{activity.FileName} | 최근 확인: {(activity.Modified ? "미저장" : "저장됨")} | {activity.Message}";
                Log("열린 문서: " + activity.Message);
            }));
        };
        server.OnLiveLayoutReport = (attachment, report) =>
        {
            var generation = _liveUiGeneration;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (generation != _liveUiGeneration) return;
                _lastLiveServer = server;
                _lastLiveAttachment = attachment;
                // A new collection instance replaces the old findings instead of being filled in
                // place.
                LiveLayoutFindings = new ObservableCollection<LiveLayoutFinding>(report.Findings);
                Log($"배치 점검: {report.Findings.Length}개 검토 항목. 항목을 누르면 셀로 이동합니다.");
            }));
        };
    }

    [RelayCommand]
    private void RestoreLastLiveOperation()
    {
        // All four pieces of live state must be present; any missing one makes the command a
        // silent no-op.
        if (!CanRestoreLiveOperation || _lastLiveServer == null || _lastLiveAttachment == null || _lastLiveOperation == null) return;
        try
        {
            _lastLiveServer.RestoreLiveOperation(_lastLiveAttachment, _lastLiveOperation);
            // Cleared only after the request was handed over; if it throws, the flag stays true
            // and the user can try again.
            CanRestoreLiveOperation = false;
            LiveDocumentStatus = "이전 작업 복구 중...";
        }
        catch (Exception ex)
        {
            Log("복구 중단: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task NavigateLiveFinding(LiveLayoutFinding? finding)
    {
        // Priority order: table cells go to the live document, existing image files open in the
        // shell, anything else just logs its evidence.
        if (finding == null || _lastLiveServer == null || _lastLiveAttachment == null) return;
        try
        {
            if (finding.TableIndex.HasValue && finding.CellIndex.HasValue)
            {
                // Fields are copied to locals so the background call uses the server and
                // attachment seen at click time, even if a callback changes the fields during the
                // await.
                var server = _lastLiveServer;
                var attachment = _lastLiveAttachment;
                await Task.Run(() => server.NavigateLiveDocument(attachment, finding));
                return;
            }
            if (finding.ImagePath is { } image && File.Exists(image))
            {
                Process.Start(new ProcessStartInfo(image) { UseShellExecute = true });
                return;
            }
            Log(finding.Evidence);
        }
        catch (Exception ex)
        {
            Log("검토 위치 이동 실패: " + ex.Message);
        }
    }

    public event Action<HwpDocumentInfo>? PageLayoutRequested;
    public event Action<HwpDocumentInfo, LayoutAuditReport>? PageLayoutReportAvailable;

    public async Task<string> NavigatePageLayoutAsync(HwpDocumentInfo document, LayoutNavigationTarget target)
    {
        // Polls every 100 ms for at most 15000 ms, so up to 150 waits before giving up.
        for (var waited = 0; IsBusy && waited < 15000; waited += 100)
            await Task.Delay(100);
        if (IsBusy) throw new InvalidOperationException("다른 작업이 끝난 뒤 이동해 주세요.");
        // Both key and full path must still match the selection, so a save-as or a switch during
        // the wait aborts the move.
        if (SelectedDocument?.Key != document.Key || SelectedDocument.FullName != document.FullName)
            throw new InvalidOperationException("선택 문서가 바뀌었습니다.");
        IsBusy = true;
        try
        {
            // Checks for a reopened copy first, so the cursor move targets the document Hangul
            // currently has open.
            var reopened = await RunOnStaThread(() => _hwpService.FindReopened(document));
            if (reopened != null) document = AdoptReopened(document, reopened);
            return await RunOnStaThread(() => _hwpService.MoveCursorToLayoutLine(document, target));
        }
        finally { IsBusy = false; }
    }

    public async Task<bool> ShowOpenFileAsync(string path)
    {
        // Needs a service that can show windows; otherwise the caller gets false and nothing is
        // queried.
        if (_hwpService is not IHwpDocumentWindows windows) return false;
        var open = (await RunOnStaThread(() => _hwpService.GetOpenDocuments()))
            .Where(d => AuthoredRangeStore.SamePath(d.FullName, path)).ToList();
        if (open.Count == 0) return false;
        // Among open documents with the same path, the one matching the selected key wins;
        // otherwise the first match is used.
        var doc = open.FirstOrDefault(d => d.Key == SelectedDocument?.Key) ?? open[0];
        // The selection has the same path but a different key, so it is treated as reopened and
        // replaced by the open document.
        if (SelectedDocument is { } selected && selected.Key != doc.Key && AuthoredRangeStore.SamePath(selected.FullName, path))
            doc = AdoptReopened(selected, doc);
        await RunOnStaThread(() =>
        {
            windows.ShowDocumentWindow(doc);
            return true;
        });
        return true;
    }

    public async Task<bool> FollowReopenedSelectedAsync()
    {
        var doc = SelectedDocument;
        // Throttled to one check per 30 seconds; a call 10 seconds after the previous one returns
        // false without asking Hangul.
        if (doc == null || IsBusy || DateTime.UtcNow - _lastReopenCheck < TimeSpan.FromSeconds(30)) return false;
        // The timestamp is set before the check, so a failing check still counts toward the
        // 30-second wait.
        _lastReopenCheck = DateTime.UtcNow;
        try
        {
            var reopened = await RunOnStaThread(() => _hwpService.FindReopened(doc));
            // If the selection changed during the await, the result belongs to a stale document
            // and is ignored.
            if (reopened == null || SelectedDocument != doc) return false;
            AdoptReopened(doc, reopened);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    private HwpDocumentInfo AdoptReopened(HwpDocumentInfo old, HwpDocumentInfo reopened)
    {
        // The old entry is replaced in place to keep its position; if it is gone, the reopened one
        // is appended only when no entry has its key yet.
        var index = Documents.IndexOf(old);
        if (index >= 0) Documents[index] = reopened;
        else if (!Documents.Any(d => d.Key == reopened.Key)) Documents.Add(reopened);
        RebuildComboItems();
        // The selection moves only if it still points at the old document.
        if (SelectedDocument == old) SelectedDocument = reopened;
        Log($"한글에서 다시 열린 문서를 따라감: {reopened.DisplayTitle} (문서 {old.DocumentId} → {reopened.DocumentId})");
        return reopened;
    }

    [RelayCommand(CanExecute = nameof(CanLoadStructure))]
    private void OpenPageLayout()
    {
        if (SelectedDocument is { } doc)
            PageLayoutRequested?.Invoke(doc);
    }

    /// <summary>쪽 레이아웃을 숨은 한글의 사본에서 읽는다.</summary>
    public async Task<LayoutAuditReport> ReadPageLayoutAsync(HwpDocumentInfo document, Action<LayoutReadProgress>? progress = null, int? onlyPage = null, LayoutAuditReport? previous = null)
    {
        // Unlike navigation, this does not wait for a busy state and throws at once.
        if (IsBusy) throw new InvalidOperationException("다른 작업이 끝난 뒤 다시 읽어 주세요.");
        if (_hwpService is not HwpComService native) throw new InvalidOperationException("한글 연결이 필요합니다.");
        IsBusy = true;
        // `using var` disposes the token source when the method ends, which is after `finally` has
        // already cleared the field through `EndLayoutRead`.
        using var cancel = BeginLayoutRead();
        try
        {
            var report = await RunOnStaThread(() => native.AuditLayoutInCopy(document, true, cancel.Token, progress, previous, onlyPage));
            // When `onlyPage` is given, the log line gets a suffix naming the single page that was
            // read again, e.g. " · 3쪽만 다시".
            Log($"쪽 레이아웃 읽기: {document.DisplayTitle} · {report.Outline.Count}쪽 · COM 직접 읽기(사본, 숨은 한글)" + (onlyPage is { } ap ? $" · {ap}쪽만 다시" : ""));
            return report;
        }
        finally { EndLayoutRead(); IsBusy = false; }
    }

    /// <summary>한 쪽을 그림으로 만들어 그 결과를 돌려준다.</summary>
    public async Task<string> PrintSheetImageAsync(HwpDocumentInfo document, int sheet, (int Width, int Height, int Dpi) at)
    {
        if (IsBusy) throw new InvalidOperationException("다른 작업이 끝난 뒤 다시 눌러 주세요.");
        if (_hwpService is not HwpComService native) throw new InvalidOperationException("한글 연결이 필요합니다.");
        IsBusy = true;
        try { return await RunOnStaThread(() => native.PrintSheetImage(document, sheet, at, 300)); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The source is stored in a field so `CancelLayoutRead` can reach it; `IsLayoutReading` is
    /// what enables that command.
    /// </summary>
    private CancellationTokenSource BeginLayoutRead()
    {
        _layoutReadCancel = new CancellationTokenSource();
        IsLayoutReading = true;
        return _layoutReadCancel;
    }
    private void EndLayoutRead()
    {
        _layoutReadCancel = null;
        IsLayoutReading = false;
    }

    [RelayCommand(CanExecute = nameof(IsLayoutReading))]
    public void CancelLayoutRead() => _layoutReadCancel?.Cancel();

    /// <summary>
    /// Freezing a WPF brush makes it read-only and usable from any thread.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void ShowOutline(LayoutAuditReport report)
    {
        OutlinePages.Clear();
        // 어느 쪽에 몇 종류인지가 화면 하나로 보이도록 맨 앞에 둔다.
        var missing = PageOutlineBuilder.MissingLocalFonts(report.Outline);
        var note = missing.Count == 0 ? null
            : $"이 PC에 없는 글꼴 {missing.Count}개: {string.Join(", ", missing)} — " +
              $"{string.Join(",", report.Outline.Where(p => p.MissingLocalFonts.Count > 0).Select(p => p.Page))}쪽은 한컴과 줄 나눔이 다를 수 있고, 그 뒤 쪽도 밀릴 수 있음";
        foreach (var page in report.Outline)
        {
            var view = PageView(page);
            OutlinePages.Add(note != null && OutlinePages.Count == 0
                ? view with { Notes = new[] { note }.Concat(view.Notes).ToArray() }
                : view);
        }
    }

    private static OutlinePageView PageView(PageOutline page)
    {
        double S(double mm) => mm * OutlinePxPerMm; // mm → 화면 좌표
        var children = new List<object>();
        // The paper edge colour is picked in priority order: uncertain outline, then missing fonts
        // on this page, then fonts missing from an earlier page, then normal.
        children.Add(new OutlineShape(0, 0, S(page.Width), S(page.Height), PaperBr,
            page.Uncertain.Count > 0 ? UncertainEdgeBr
            : page.MissingLocalFonts.Count > 0 ? MissingFontEdgeBr
            : page.MissingFontsFrom != null ? MissingFontAfterEdgeBr : PaperEdgeBr, $"{page.Page}쪽 {page.Width}×{page.Height}mm" +
            (page.MissingLocalFonts.Count > 0 ? "\n이 PC에 없는 글꼴: " + string.Join(", ", page.MissingLocalFonts) : "")));
        children.Add(new OutlineShape(S(page.BodyLeft), S(page.BodyTop), S(page.BodyWidth), S(page.BodyHeight), NoneBr, BodyEdgeBr,
            $"본문 {page.BodyWidth}×{page.BodyHeight}mm · 쓴 높이 {page.Used}mm · 남은 높이 {page.Remaining}mm"));
        var flags = new List<string>();
        if (page.Uncertain.Count > 0) flags.Add("확신 없는 쪽: 쪽윤곽 계산이 모순(" + string.Join(", ", page.Uncertain) + ") — 한컴 화면과 다를 수 있음");
        // Fonts missing on this page take precedence; the shifted-from-earlier-page warning
        // appears only when this page itself has none missing.
        if (page.MissingLocalFonts.Count > 0)
            flags.Add("없는 글꼴: " + string.Join(", ", page.MissingLocalFonts) + " — 한컴과 줄 나눔이 다를 수 있음");
        else if (page.MissingFontsFrom is { } from)
            flags.Add($"{from}쪽 글꼴 대체로 밀릴 수 있음");
        foreach (var b in page.Blocks)
        {
            if (b.Kind == "표")
            {
                foreach (var cell in b.Cells)
                {
                    // Width and height are clamped to at least 1, so zero-size cells still get a
                    // shape.
                    children.Add(new OutlineShape(
                        S(cell.Left),
                        S(cell.Top),
                        Math.Max(1, S(cell.Width)),
                        Math.Max(1, S(cell.Height)),
                        NoneBr,
                        NoneBr,
                        $"{b.Location} {cell.Address} · {cell.Lines}줄{(cell.SpareLines is { } spare ? $" · {spare}줄 더 들어감" : "")}{(cell.Text.Length > 0 ? "\n" + cell.Text : "")}"));
                    foreach (var pic in cell.Pictures)
                        children.Add(new OutlineShape(S(pic.Left), S(pic.Top),
                            Math.Max(1, S(pic.Width)), Math.Max(1, S(pic.Height)), PictureBr, PictureEdgeBr,
                            $"{b.Location} {cell.Address} · 그림 {pic.Width:0.#}×{pic.Height:0.#}mm"));
                    foreach (var line in cell.LineBoxes)
                        children.Add(LineShape(line, S, $"{b.Location} {cell.Address} · {cell.Lines}줄"));
                }
                // Borders are added in a second pass, so every border follows all of the table's
                // cell, picture and line shapes in the children list.
                foreach (var cell in b.Cells)
                    children.AddRange(CellEdges(cell, S));
                if (b.Flags != null) flags.Add(b.Location + ": " + b.Flags);
            }
            else
            {
                // The tooltip text is cut to 80 characters with "…", and the estimated line count
                // appears only when one is present.
                foreach (var line in b.LineBoxes) children.Add(LineShape(line, S, $"{b.Location} · {b.Lines}줄" +
                    (b.EstimatedLines is { } estimated ? $" (추정 {estimated:0.00}줄)" : "") + (b.Flags == null ? "" : " · " + b.Flags) + "\n" + (b.Text.Length > 80 ? b.Text[..80] + "…" : b.Text)));
                if (b.Flags != null) flags.Add(b.Location + ": " + b.Flags);
            }
        }
        // Counts only the kinds "표" and "문단"; blocks of any other kind are in neither number.
        var tables = page.Blocks.Count(b => b.Kind == "표");
        var paras = page.Blocks.Count(b => b.Kind == "문단");
        return new OutlinePageView($"{page.Page}쪽", $"문단 {paras} · 표 {tables} · 남은 높이 {page.Remaining}mm",
            S(page.Width), S(page.Height), children, flags);
    }

    /// <summary>
    /// The bar covers the middle half of the line height and `Fill` of its width; a line at 10 mm
    /// with height 4 mm gives a bar from 11 mm that is 2 mm tall.
    /// </summary>
    private static OutlineShape LineShape(OutlineLine line, Func<double, double> S, string tip) => new(
        S(line.Left), S(line.Top + line.Height * 0.25),
        Math.Max(1, S(line.Width * line.Fill)), Math.Max(1, S(line.Height * 0.5)),
        LineBr, NoneBr, tip);

    /// <summary>셀의 네 변.</summary>
    private static IEnumerable<OutlineEdge> CellEdges(OutlineCell cell, Func<double, double> S)
    {
        var b = cell.Border;
        // A cell with no border data produces no edges at all.
        if (b == null) yield break;
        var x = S(cell.Left);
        var y = S(cell.Top);
        var w = S(cell.Width);
        var h = S(cell.Height);
        foreach (var edge in Edge(b.Top, x, y, w, 0)) yield return edge; // 위
        foreach (var edge in Edge(b.Bottom, x, y + h, w, 0)) yield return edge; // 아래
        foreach (var edge in Edge(b.Left, x, y, 0, h)) yield return edge; // 왼쪽
        foreach (var edge in Edge(b.Right, x + w, y, 0, h)) yield return edge; // 오른쪽
    }

    /// <summary>
    /// 선 하나. 자리는 셀이 가진 좌표 그대로이며 반올림을 하지 않는다.
    /// </summary>
    private static IEnumerable<OutlineEdge> Edge(HwpxBorderLine line, double x, double y, double dx, double dy)
    {
        // A "NONE" line yields nothing, so that side is left undrawn.
        if (line.Type == "NONE") yield break;
        var brush = BrushOf(line.Color);
        // Strokes thinner than 0.6 screen units are widened to 0.6 so they remain visible.
        var stroke = Math.Max(0.6, line.WidthMm * OutlinePxPerMm);
        // Unlisted types get a null pattern and are drawn solid.
        System.Windows.Media.DoubleCollection? dash = line.Type switch
        {
            "DASH" => new System.Windows.Media.DoubleCollection { 4, 2 },
            "DOT" => new System.Windows.Media.DoubleCollection { 1, 1.5 },
            "DASH_DOT" => new System.Windows.Media.DoubleCollection { 4, 2, 1, 2 },
            "DASH_DOT_DOT" => new System.Windows.Media.DoubleCollection { 4, 2, 1, 2, 1, 2 },
            "LONG_DASH" => new System.Windows.Media.DoubleCollection { 8, 3 },
            "CIRCLE" => new System.Windows.Media.DoubleCollection { 0.6, 1.6 },
            _ => null,
        };
        dash?.Freeze();
        // All four double-line types are drawn the same way, as two equal thin lines.
        if (line.Type is "DOUBLE_SLIM" or "SLIM_THICK" or "THICK_SLIM" or "SLIM_THICK_SLIM")
        {
            // 가는 선 둘을 전체 굵기의 양 가장자리에 둔다
            var thin = Math.Max(0.5, stroke / 3);
            var offset = stroke / 2 - thin / 2;
            // The offset is applied across the line: vertical edges shift in x, horizontal edges
            // in y; with stroke 3, thin is 1 and offset 1, so the outer edges sit at ±1.5, the
            // full width.
            var ox = dy != 0 ? offset : 0;
            var oy = dx != 0 ? offset : 0;
            yield return new OutlineEdge(x - ox, y - oy, dx, dy, brush, thin, null);
            yield return new OutlineEdge(x + ox, y + oy, dx, dy, brush, thin, null);
            yield break;
        }
        yield return new OutlineEdge(x, y, dx, dy, brush, stroke, dash);
    }

    private static System.Windows.Media.Brush BrushOf(string color)
    {
        // The lock makes the lookup, parse and insert one step, so two callers cannot parse the
        // same colour at once.
        lock (Colors)
        {
            if (Colors.TryGetValue(color, out var cached)) return cached;
            System.Windows.Media.Brush b;
            try
            {
                b = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
                b.Freeze();
            }
            catch { b = System.Windows.Media.Brushes.Black; }
            return Colors[color] = b;
        }
    }
}
