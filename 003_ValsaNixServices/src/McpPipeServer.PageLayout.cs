/*
 * Runs the live layout tools of the pipe server against the Hancom COM service. ExecGetPageLayout
 * and ExecReportLayoutIssue both run AuditLayout on the STA thread and serialize what it returns.
 * ReportArgs checks and normalises a layout report, optionally filling page and table position
 * from a paragraph reference stored on this PC. A page-layout call also feeds the audit into the
 * baseline, cell-prediction and overflow-watch state keyed by doc.Key, so later calls and table
 * fixes can build on it. The remaining helpers build notes on missing fonts, contradictory pages
 * and multi-document windows, plus status objects for the proxy and the Hancom STA.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// Named Pipe로 HWP 서비스를 외부에 노출하는 MCP 서버.
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>레이아웃 문제 보고를 사례로 저장하고, 지금 한글에 물어본 위치 가운데 보고와 맞는 문단을 돌려준다.</summary>
    private string ExecReportLayoutIssue(HwpDocumentInfo doc, JsonNode? args)
    {
        // Only HwpComService offers AuditLayout, so any other service fails here before arguments
        // are read.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("실시간 한컴한글 레이아웃 검사를 지원하지 않는 COM 서비스입니다.");
        // ReportArgs throws ArgumentException on a bad report, so an invalid report never reaches
        // AuditLayout and no case is produced.
        var report = ReportArgs(args);   // 한컴 호출 전에 인수부터 검사한다
        // AuditLayout receives the report and sets result.Case to the saved case folder, or null
        // if saving failed. The STA call is given 180000 ms, that is three minutes.
        var result = RunOnSta(() => native.AuditLayout(doc, false, false, report), 180000);
        var matching = LayoutCaseStore.Matching(result.Items, report);
        var saved = result.Case is not null;
        // Keeps only the parent folder name and the case folder name. For example, a case path of
        // C:\cases\docA\case1 becomes "docA/case1".
        var savedFolder = result.Case is null ? null : Path.GetFileName(Path.GetDirectoryName(result.Case)) + "/" + Path.GetFileName(result.Case);
        var hasSnapshot = result.Case is not null && File.Exists(Path.Combine(result.Case, "snapshot.hwpx"));
        var reportNote = result.Case is null
            ? "사례를 저장하지 못했습니다(로그 확인)."
            : "사례로 저장했습니다. at은 지금 한글에 물어본 쪽·줄입니다. 사용자가 본 것과 같으면 앞서 읽은 결과가 오래된 것이었을 수 있습니다.";
        // At most MaxJournalEntries matches are listed. omitted is the count beyond that cap, or
        // null when nothing was cut. Text longer than 40 characters is cut to 40 plus an ellipsis.
        return JsonSerializer.Serialize(new { saved, savedFolder, hasSnapshot, note = reportNote,
            matching = matching.Take(MaxJournalEntries).Select(p => new
            {
                location = p.Location,
                list = p.ComList, para = p.ComParagraph, lineCount = p.LineCount,
                pages = p.Lines.Select(l => l.Page), text = p.Text.Length > 40 ? p.Text[..40] + "…" : p.Text
            }),
            omitted = matching.Count > MaxJournalEntries ? matching.Count - MaxJournalEntries : (int?)null,
            timings = result.Timings
        }, _jsonOpts);
    }

    /// <summary>
    /// Builds a LayoutCaseStore.Report from tool arguments and throws ArgumentException on any rule
    /// it breaks.
    /// </summary>
    internal static LayoutCaseStore.Report ReportArgs(JsonNode? args)
    {
        // A missing kind throws. So does a kind that is not in ReportKinds.
        var kind = (string?)args?["kind"] ?? throw new ArgumentException("kind가 필요합니다.");
        if (!LayoutCaseStore.ReportKinds.Contains(kind)) throw new ArgumentException($"kind는 {string.Join("·", LayoutCaseStore.ReportKinds)} 중 하나입니다.");
        // An empty note string is rejected just like a missing one.
        var note = (string?)args?["note"] is { Length: > 0 } n ? n : throw new ArgumentException("note가 필요합니다.");
        // Comparing the two null tests requires list and para to be given together or left out
        // together.
        if ((args?["list"] is null) != (args?["para"] is null)) throw new ArgumentException("list와 para는 함께 주세요.");
        // tableIndex alone is allowed, but cellIndex without tableIndex is not.
        if (args?["cellIndex"] is not null && args?["tableIndex"] is null) throw new ArgumentException("cellIndex는 tableIndex와 함께 주세요.");
        // refId는 이 PC에 저장된 문단 ID — 반복된 줄이면 원래 쪽도 받아 적는다.
        var located = (string?)args?["refId"] is { Length: > 0 } refId
            ? JsonSerializer.SerializeToNode(ResolveReference(refId, null) ?? throw new ArgumentException("이 PC에 저장된 문단 ID가 아닙니다: " + refId.Trim()), _jsonOpts)
            : null;
        // If the caller gives tableIndex or list, table and cell come only from the arguments,
        // even when they are null. Otherwise they come from the resolved reference. For example,
        // {tableIndex:2, refId:x} yields cellIndex null, not the reference's cell.
        var box = args?["tableIndex"] is not null || args?["list"] is not null;
        // An explicit page wins. Otherwise the page comes from the resolved reference.
        return new LayoutCaseStore.Report(kind, (int?)args?["page"] ?? (int?)located?["page"],
            box ? (int?)args?["tableIndex"] : (int?)located?["tableIndex"],
            box ? (int?)args?["cellIndex"] : (int?)located?["cellIndex"],
            (int?)args?["list"], (int?)args?["para"], (int?)args?["line"], (string?)args?["actualObserved"],
            note)
        {
            RefId = (string?)located?["refId"],
            RefRepeatedFrom = (int?)located?["repeatedFrom"]?["page"]
        };
    }

    /// <summary>
    /// Audits the live layout and returns it as JSON, either in full, as a per-page summary, or
    /// with blocks trimmed to briefKeys.
    /// </summary>
    private string ExecGetPageLayout(HwpDocumentInfo doc, JsonNode? args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("실시간 한컴한글 레이아웃 검사를 지원하지 않는 COM 서비스입니다.");
        // page, fromPage and toPage are combined with AND. So page 5 together with fromPage 6
        // shows no pages.
        var only = (int?)args?["page"];
        var fromPage = (int?)args?["fromPage"];
        var toPage = (int?)args?["toPage"];
        var brief = (bool?)args?["brief"] ?? false;
        var summary = (bool?)args?["overview"] ?? false;
        var precise = (bool?)args?["lineExtents"] ?? false;
        // 요청한 쪽(page 또는 fromPage~toPage)만 보인다
        bool shown(int page) => (only is null || page == only) && (fromPage is null || page >= fromPage) && (toPage is null || page <= toPage);
        // 상한은 파일이 비정상으로 큰 드문 경우만 자른다
        var r = RunOnSta(() => native.AuditLayout(doc, (bool?)args?["verify"] ?? false, precise), 180000);
        // When this call stores a new baseline (the first call for the document, or
        // new), changesFromBaseline is left out and the baseline note is sent instead.
        var (basedOnSaved, changes) = _layoutBaseline.Compare(doc.Key, r, (bool?)args?["new"] ?? false);
        // 한 쪽만 보는 호출이 아니면 칸 예측을 기억한다 — 뒤이은 표 고침이 검사 결과만으로 쪽·칸·줄을 찾게
        if (only is null) _cellPredictions.FromOutline(doc.Key, r.Outline);
        // brief는 블록마다 이 키만 남긴다
        var briefKeys = new[] { "kind", "location", "list", "para", "pageBreak", "lines", "topMm", "heightMm", "text", "tablePlacement" };
        // The overflow watch is updated from the whole outline, whatever page filter was asked
        // for.
        _overflowWatch.FromOutline(doc.Key, r.Outline);
        // The dynamic cast reads page from each anonymous warning. With neither bound given, every
        // warning is kept. Otherwise a missing fromPage acts as 0 and a missing toPage as
        // int.MaxValue.
        var overflows = WithOrigins(OverflowWarnings(doc.FullName, r, only, null, true).Where(o => fromPage is null && toPage is null || (int)((dynamic)o).page is var pg && pg >= (fromPage ?? 0) && pg <= (toPage ?? int.MaxValue)).ToList(), _layoutBaseline.Get(doc.Key));
        var pageBlanks = PageTopBlanks(r, shown);
        var orphans = OrphanHeadings(r, shown, TitleTables(native, doc));
        var skips = UnneededPageBreaks(r, shown);
        // The overflow options are attached only when at least one overflow was found.
        var overflowCheck = overflows.Count == 0 ? null : OverflowOptionsOnce;
        // Tables are inspected only on shown pages. A table is reported only if it has at least
        // one reason.
        var tablesNeedingHelp = TableLayoutDiagnostics.Inspect(r.Outline.Where(p => shown(p.Page)).ToList()).Where(f => f.Reasons.Length > 0);
        // Empty lists are turned into null. pageCount counts every outline page, while footnotes,
        // missing fonts and uncertain pages count shown pages only.
        var json = JsonSerializer.Serialize(new
        {
            overflows = overflows.Count == 0 ? null : overflows,
            overflowCount = overflows.Count,
            pageTopBlanks = pageBlanks.Count == 0 ? null : pageBlanks,
            orphanHeadings = orphans.Count == 0 ? null : orphans,
            unneededPageBreaks = skips.Count == 0 ? null : skips,
            overflowCheck,
            footnotes = r.Outline.Where(p => shown(p.Page)).Sum(p => p.Footnotes.Count),
            document = r.Document,
            pageCount = r.Outline.Count,
            verified = r.Verified,
            timings = r.Timings,
            preciseLines = r.PreciseLines,
            exactLines = r.ExactLines,
            printedIn = r.PrintedIn,
            missingFonts = MissingFontsNote(r.Outline.Where(p => shown(p.Page))),
            uncertain = UncertainNote(r.Outline.Where(p => shown(p.Page))),
            baseline = basedOnSaved ? "이번 결과를 기준으로 저장했습니다. 다음 호출부터 changesFromBaseline에 달라진 곳이 나옵니다." : null,
            changesFromBaseline = basedOnSaved ? null : changes,
            tablesNeedingHelp,
            tableRepairOptions = TableLayoutDiagnostics.RepairOptions,
            pages = r.Outline.Where(p => shown(p.Page)).Select(p => new { p.Page, p.AvailableWidthMm, p.AvailableHeightMm, p.Columns, p.NoteWidthMm, p.NoteTopMm, p.NoteBottomMm, p.RightColumnHasNotes, tables = p.Tables is null || p.Tables.Count == 0 ? null : p.Tables, p.FootnoteArea, footnotes = p.Footnotes.Count == 0 ? null : p.Footnotes, blocks = p.Blocks })
        }, _jsonOpts);
        // The summary is checked first, so when overview and brief are both set, brief has no
        // effect. The summary replaces pages with SummaryPages and drops tableRepairOptions.
        if (summary)   // 요약 — 쪽마다 남은 높이·첫·끝 블록만
        {
            var root = JsonNode.Parse(json)!.AsObject();
            root["pages"] = JsonSerializer.SerializeToNode(SummaryPages(r, shown), _jsonOpts);
            root.Remove("tableRepairOptions");
            root["summary"] = "쪽마다 남은 높이와 첫·끝 블록만입니다. 블록 전부는 page·fromPage/toPage와 brief로 보세요.";
            return root.ToJsonString(_jsonOpts);
        }
        // For brief output, the full JSON is parsed again and every block key that is not in
        // briefKeys is removed.
        if (!brief) return json;
        {
            var root = JsonNode.Parse(json)!;
            // The keys are copied with ToList before removal, so the JsonObject is not changed
            // while it is being enumerated.
            foreach (var page in (root["pages"] as JsonArray) ?? []) foreach (var block in (page?["blocks"] as JsonArray) ?? [])
                if (block is JsonObject b) foreach (var key in b.Select(kv => kv.Key).Where(k => !briefKeys.Contains(k)).ToList()) b.Remove(key);
            return root.ToJsonString(_jsonOpts);
        }
    }

    /// <summary>쪽윤곽 계산이 스스로 모순인 쪽을 알린다. 없으면 null.</summary>
    private static object? UncertainNote(IEnumerable<PageOutline> pages)
    {
        // Returns null when no page has an Uncertain entry.
        var marked = pages.Where(p => p.Uncertain.Count > 0).ToList();
        if (marked.Count == 0) return null;
        return new
        {
            pages = marked.Select(p => p.Page), detail = marked.Select(p => new { p.Page, p.Uncertain }),
            message = "이 쪽들은 쪽윤곽 계산이 스스로 모순입니다(높이 0 이하인 칸·조각, 종이 아래로 넘친 표 줄). 한컴 화면과 위치가 다를 가능성이 높으니 이 쪽의 위치는 믿지 말고 render_page나 한컴 화면으로 확인하세요."
        };
    }

    /// <summary>이 PC에 없는 글꼴 때문에 줄·쪽 나눔이 원본과 다를 수 있는 쪽을 알린다. 없으면 null.</summary>
    private static object? MissingFontsNote(IEnumerable<PageOutline> pages)
    {
        // The pages are materialized once because they are enumerated by three builder calls and
        // once more for the page list.
        var pages_ = pages.ToList();
        var fonts = PageOutlineBuilder.MissingLocalFonts(pages_);
        if (fonts.Count == 0) return null;
        // subs maps a missing font to its likely substitute. A font with no entry is shown with
        // the default substitute wording and a null likely.
        var subs = PageOutlineBuilder.MissingFontSubstitutes(pages_);
        // When affectFrom is null, the clause naming the first affected page is left out of the
        // message.
        var affectFrom = PageOutlineBuilder.MissingFontsAffectFrom(pages_);
        return new
        {
            fonts,
            substitutedFonts = fonts.Select(f => new { font = f, likely = subs.TryGetValue(f, out var s) ? s : null }),
            pages = pages_.Where(p => p.MissingLocalFonts.Count > 0).Select(p => p.Page), affectFrom,
            message = $"이 PC에 없는 글꼴 {fonts.Count}개({string.Join(", ", fonts.Select(f => subs.TryGetValue(f, out var s) ? $"{f} → {s}" : $"{f} → 한컴 기본 대체 글꼴"))})를 쓰는 쪽은 한컴이 대체 글꼴로 바꿔 그려 글자 폭이 원래 글꼴과 달라, 줄 나눔·쪽 나눔이 원본을 만든 PC와 다를 수 있습니다. 이 글꼴을 쓰는 문단을 고치면 한컴이 그 문단을 대체 글꼴 폭으로 다시 짜므로 줄이 늘거나 줄어 그 뒤 쪽(구역 끝까지)이 밀릴 수 있습니다{(affectFrom is null ? "" : $"(영향은 {affectFrom}쪽부터)")}. 편집 뒤에는 쪽 나눔을 다시 확인하고, 글꼴이 있는 PC에서 볼 사람에게는 쪽 나눔이 달라질 수 있다고 알리세요."
        };
    }

    // 이 문서가 열린 창에 문서가 여럿이면 경고 — 편집 도구는 그 창의 활성 문서에 쓰인다
    private string? MultiDocumentWarning(HwpDocumentInfo? doc)
    {
        // With no document there is nothing to compare, so there is no warning.
        if (doc is null) return null;
        var open = RunOnSta(() => _hwpService.GetOpenDocuments(), 20000);
        // When AppProcessId is 0, every open document is counted. Otherwise only documents in the
        // same process are counted. For example, three open documents with two sharing the pid
        // gives 2, which triggers the warning.
        var ownWindow = doc.AppProcessId == 0 ? open.Count : open.Count(d => d.AppProcessId == doc.AppProcessId);
        return ownWindow > 1
            ? $"이 문서가 열린 한글 창에 문서 {ownWindow}개가 열려 있습니다. 편집 도구가 그 창에서 활성인 다른 문서에 적용될 수 있으니, 작업할 문서만 열어 두세요(editedDocument가 이번 편집 대상)."
            : null;
    }

    /// <summary>
    /// Returns null when there is no SessionId. upgradeNotified is true whenever ProxyNotice is
    /// set.
    /// </summary>
    private object? ProxyState() => SessionId is null ? null : new
    {
        proxyVersion = _proxyVersion, proxyRevision = _proxyRevision,
        upgradeNotified = ProxyNotice is not null, injectionNotice = ProxyNotice
    };

    private object HancomState()
    {
        // _staRunning is read once, so every busy field describes the same run even if the STA
        // finishes in the meantime.
        var staRun = _staRunning;
        // stuckReason is filled when a run is in progress, any window is not responding, or any
        // window is a dialog.
        var windows = HancomWindows.List();
        return new
        {
            busy = staRun is null ? null : new
            {
                tool = staRun.Tool, since = staRun.StartedAt.ToString("HH:mm:ss"),
                seconds = (int)(DateTime.Now - staRun.StartedAt).TotalSeconds,
                stageText = staRun.StageText, cancelReason = staRun.CancelReason,
                // 아직 멈춤을 요청하지 않았을 때만 푸는 방법을 붙인다
                recoveryHint = staRun.CancelReason is null
                    ? "lock_input {on:false}: 입력 잠금을 풀고 읽기에 멈춤 요청. 한글 창을 닫지 마세요."
                    : null
            },
            dialogs = windows.Where(w => w.Dialog).Select(w => w.Title).Distinct().ToArray(),
            responsive = windows.All(w => w.Responding),
            stuckReason = staRun is not null || !windows.All(w => w.Responding) || windows.Any(w => w.Dialog)
                ? HancomWindows.Describe(windows) : null,
        };
    }

    /// <summary>
    /// Returns null instead of an answer when the STA is busy, when there is no service, or when
    /// the call fails.
    /// </summary>
    private bool? LiveModified(HwpDocumentInfo? doc)
    {
        if (_staRunning is not null || _hwpService is null) return null;   // 한글 호출은 STA 한 줄 — 다른 호출이 돌고 있으면 기다리지 않는다
        // The query is given 2000 ms. Any failure, including a timeout, gives null, but an
        // OutOfMemoryException is not caught.
        try { return RunOnSta(() => _hwpService.IsDocumentModified(doc), 2000); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }
}
