using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>성공한 문단/표 칸 쓰기 뒤, 이 도구가 건드린 곳의 모양을 다시 읽어 정정 영수증에 남긴다.
    /// 모양 도구는 저장된 양식 위치 가운데 건드린 곳만 읽어 갱신한다.</summary>
    private void RecordWriteLooks(HwpDocumentInfo doc, string tool, JsonNode? args, string resultJson)
    {
        if (_testSession || _hwpService is not HwpComService native || !Path.IsPathRooted(doc.FullName))
            return; // 경로 있는 문서를 한글 COM으로 열었을 때만
        if (tool is not ("set_cell_text" or "find_replace" or "insert_after" or "set_paragraph_text" or "set_paragraph_shape" or "set_paragraph_style" or "apply_hanging_indent"))
            return;
        try
        {
            var doc2 = JsonNode.Parse(resultJson);
            // A dry run, or a result saying nothing was applied at the top level or for the cell,
            // means the document is unchanged, so the receipt keeps its current looks.
            if (McpToolStats.Flag(doc2?["dryRun"]) == true || McpToolStats.Flag(doc2?["applied"]) == false || McpToolStats.Flag(doc2?["cell"]?["applied"]) == false)
                return; // 미리보기·적용되지 않은 결과는 손대지 않은 것
            var ti = ToInt(args?["tableIndex"]); var ci = ToInt(args?["cellIndex"]);
            var li = ToInt(args?["list"]); var pi = ToInt(args?["paragraph"]);
            var sites = new List<(LookSite Site, ParagraphLook Look)>();
            // The && binds tighter than the pattern alternatives only after them, so insert_after
            // with no tableIndex and cellIndex falls through to the paragraph branch below.
            if (tool is "set_cell_text" or "find_replace" or "insert_after" && ti is int t && ci is int c)
                sites.AddRange(RunOnSta(() => native.ReadCellLooks(doc, t, c), CellToolTimeoutMs));
            else if (tool is "set_paragraph_text" or "insert_after")
            {
                // 글을 바꾼 문단(결과의 paragraphs 배열 포함)만 읽는다.
                var edited = new List<(int L, int P)>();
                if (tool == "set_paragraph_text" && li is int pl && pi is int pp) edited.Add((pl, pp));
                foreach (var item in (doc2?["paragraphs"] as JsonArray) ?? new JsonArray())
                    if (ToInt(item?["list"]) is int il && ToInt(item?["paragraph"]) is int ipv) edited.Add((il, ipv));
                // Nothing to reread means no receipt entry; Record is never called with an empty
                // site list from this branch.
                if (edited.Count == 0) return;
                var body = edited.Where(w => w.L == 0).Select(w => w.P).ToList();
                // Body paragraphs are read as one span from the lowest to the highest edited
                // index, e.g. edits at 3 and 9 read 3 through 9, including the untouched ones
                // between.
                if (body.Count > 0) // 본문 문단: 처음부터 끝까지 한 번에 읽는다
                    sites.AddRange(RunOnSta(() => native.ReadBodyLooks(doc, body.Min(), body.Max()), CellToolTimeoutMs));
                // Non-zero list numbers are table cell lists; each is mapped back to its table and
                // cell, and at most MaxJournalEntries distinct cells are read.
                foreach (var cell in edited.Where(w => w.L > 0).Select(w => w.L).Distinct().Take(MaxJournalEntries)) // 표 문단: 그 칸을 읽는다
                    if (RunOnSta(() => native.CellOfList(doc, cell), CellToolTimeoutMs) is { } at)
                        sites.AddRange(RunOnSta(() => native.ReadCellLooks(doc, at.Item1, at.Item2), CellToolTimeoutMs));
            }
            else
            {
                // 모양 도구는 글을 바꾸지 않으니, 저장된 양식 위치 가운데 건드린 곳만 갱신한다.
                var sel = FormCorrections.Sites(doc.FullName); // 저장돼 있는 양식 위치
                if (sel.Count == 0) return;
                var (cells, tables, body) = TouchedSites(tool, args, doc2);
                var hits = sel.Where(s => s.Kind == "cell"
                    ? cells.Contains((s.Table!.Value, s.Cell!.Value)) || tables.Contains(s.Table!.Value)
                    : body.Contains(s.Paragraph)).ToList();
                // Refresh is skipped when no stored form site was touched, so an unrelated shape
                // change leaves the receipt as it was.
                if (hits.Count == 0) return; // 손대지 않은 정의 — 영수증을 건드리지 않음
                // Cell and body reads are each capped at MaxSelectionCells to bound the COM time
                // of one tool call.
                foreach (var site in hits.Where(s => s.Kind == "cell").Select(s => (s.Table!.Value, s.Cell!.Value))
                    .Distinct().Take(MaxSelectionCells))
                    sites.AddRange(RunOnSta(() => native.ReadCellLooks(doc, site.Item1, site.Item2), CellToolTimeoutMs));
                foreach (var site in hits.Where(s => s.Kind == "body").Take(MaxSelectionCells))
                    sites.AddRange(RunOnSta(() => native.ReadBodyLooks(doc, site.Paragraph, site.Paragraph), CellToolTimeoutMs));
                // Shape tools update the looks of existing sites and return here, so they never
                // add a new Record entry.
                FormCorrections.Refresh(doc.FullName, sites);
                return;
            }
            FormCorrections.Record(doc.FullName, tool, sites);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            OnLog?.Invoke($"정정 영수증을 남기지 못함({tool}): {ex.GetType().Name}");
        }
    }

    /// <summary>이번 도구가 건드린 표 칸·표·본문 문단을 도구 인자·결과에서 모은다 — find_replace는
    /// 실제로 바뀐 changes만 본다.</summary>
    private static (HashSet<(int, int)> cells, HashSet<int> tables, HashSet<int> body) TouchedSites(string tool, JsonNode? args, JsonNode? result)
    {
        var cells = new HashSet<(int, int)>();
        var tables = new HashSet<int>();
        var body = new HashSet<int>();
        void Add(JsonNode? w)
        {
            if (ToInt(w?["tableIndex"]) is int t && ToInt(w?["cellIndex"]) is int c) cells.Add((t, c));
            // A tableIndex with no list names a whole table, so every stored cell in that table
            // counts as touched.
            if (ToInt(w?["tableIndex"]) is int t2 && ToInt(w?["list"]) is null) tables.Add(t2);
            // A paragraph with a non-zero list is inside a table cell, so only paragraphs with no
            // list or list 0 count as body paragraphs.
            if (ToInt(w?["paragraph"]) is int p && ToInt(w?["list"]) is null or 0) body.Add(p);
        }
        if (tool == "find_replace")
            foreach (var ch in (result?["changes"] as JsonArray) ?? new JsonArray()) Add(ch);
        else
        {
            // The top-level arguments are checked too, for tools that name a single cell or
            // paragraph directly rather than through cells or paragraphs arrays.
            Add(args);
            foreach (var w in (args?["cells"] as JsonArray) ?? new JsonArray()) Add(w);
            foreach (var w in (args?["paragraphs"] as JsonArray) ?? new JsonArray()) Add(w);
        }
        return (cells, tables, body);
    }

    private static int? ToInt(JsonNode? node)
    {
        // 숫자와 숫자 문자열을 모두 받는다
        if (node is JsonValue v && (v.TryGetValue<int>(out var n) || (v.TryGetValue<string>(out var s) && int.TryParse(s, out n))))
            return n;
        return null;
    }

    /// <summary>호스트에서만 실행되는 문서 도구 — HostSelectDocument가 있을 때만 목록에 낸다.</summary>
    private object?[] HostTools() => HostSelectDocument is null ? Array.Empty<object?>() : new object?[]
    {
        ToolSchema("list_documents", "한컴한글에 열린 문서와 문서 ID·경로를 조회합니다.",
            new { type = "object", properties = new { } }),
        ToolSchema("open_document", "지정 파일을 열고 이 MCP 연결의 작업 문서로 선택합니다. 이미 열린 파일이면 그 창을 씁니다. 아니면 JalveRa 전용 한글에 엽니다. 이 한글 창은 사용자에게 보여서 사용자가 고쳐지는 모습을 지켜볼 수 있고(열 때 한 번 앞으로 나옴), 도구를 부르는 사이에는 읽기 전용이라 사용자 입력이 섞이지 않습니다. close하면 그 한글까지 종료합니다. 연결이 끊기면 사용자가 고칠 수 있게 풀립니다. 이 창이 열려 있는 동안 사용자가 같은 파일을 한글에서 따로 열면 읽기 전용이니, 사용자에게 넘길 때는 save·close 뒤 다시 열게 하세요(응답 notice). 글만 읽을 참조 문서는 열지 말고 get_text { path }를 쓰세요. 쪽·그림처럼 열어야 볼 수 있는 참조면 role: \"reference\"로 열고 다 본 뒤 close하세요 — 세션이 끝나면 고치지 않은 참조 문서는 MelnotorHWP가 닫습니다.",
            new
            {
                type = "object",
                required = new[] { "path" },
                properties = new
                {
                    path = new { type = "string" },
                    role = new { type = "string", @enum = new[] { "edit", "reference" }, description = "edit(기본): 고칠 작업본. reference: 읽기만 할 참조본 — list_documents에 표시되고, 오래 열려 있으면 응답이 알리며, 세션이 끝나면 고치지 않았으면 닫힘" },
                },
            }),
        ToolSchema("select_document", "열린 문서를 ID로 선택합니다. 한글 앱이 여럿이면 documentId가 겹치므로 list_documents의 appProcessId도 줍니다. 다른 MCP 연결의 선택에는 영향을 주지 않습니다.",
            new
            {
                type = "object",
                required = new[] { "documentId" },
                properties = new
                {
                    documentId = new { type = "integer" },
                    appProcessId = new { type = "integer" },
                },
            }),
    };

    /// <summary>호스트 도구를 실행한다. 통신이 이미 자기 쓰레드에서 도니까 COM 호출만 STA로 넘긴다.</summary>
    private string ExecHostTool(string name, JsonNode? args)
    {
        if (name == "list_documents")
        {
            // 목록을 내기 전에 빈 채로 남은 전용 한글 창을 정리한다.
            return JsonSerializer.Serialize(RunOnSta(() => {
                // Cleanup failure is only logged, so listing still succeeds when an empty owned
                // window cannot be closed.
                if (_hwpService is HwpComService emptyHost)
                    try { emptyHost.QuitEmptyOwned(); } catch (Exception e) { ComLog.Warn("빈 MelnotorHWP용 한글을 정리하지 못했습니다: " + e.Message); }
                return _hwpService.GetOpenDocuments().Select(d => new { documentId = d.DocumentId, fullName = d.FullName, fileName = d.FileName, directory = d.Directory, appProcessId = d.AppProcessId, displayTitle = d.DisplayTitle, isBuilderOwned = _hwpService is HwpComService h && h.IsOwned(d) ? (bool?)true : null, role = OpenedBySession(d)?.Role }).ToList();
            }, 20000), _jsonOpts);
        }
        // 여는 시간은 문서 크기에 맞춘다.
        var openMs = name == "open_document" ? OpenTimeoutMs((string?)args?["path"]) : 20000;
        // select_document always reports the edit role; only open_document reads role from the
        // arguments.
        var role = name == "open_document" ? Role(args) : "edit";
        HwpDocumentInfo? doc;
        try {
        doc = RunOnSta(() => name == "open_document"
            ? (_hwpService is HwpComService host ? host.OpenOwnedDocument(RequiredPath(args)) : _hwpService.OpenDocument(RequiredPath(args)))
            : SelectOpenDocument(_hwpService.GetOpenDocuments(), (int?)args?["documentId"], (int?)args?["appProcessId"]), openMs);
        } catch (TimeoutException te) when (name == "open_document") {
            // 시간 안에 못 열어도 한글은 계속 여는 중일 수 있으니, 다시 열지 말고 확인하라고 알린다.
            throw new TimeoutException($"파일을 {openMs/1000}초 안에 다 열지 못했습니다 — 큰 문서면 아직 여는 중일 수 있습니다. " +
                $"open_document를 다시 보내지 말고 get_status(hancom.pending)나 list_documents로 열렸는지 확인하세요. {te.Message}", te);
        }
        if (doc is null) throw new InvalidOperationException("문서를 찾거나 열 수 없습니다.");
        // The document is selected for this connection before it is remembered, and RememberOpened
        // runs only for open_document.
        HostSelectDocument!(doc);
        var owned = _hwpService is HwpComService hh && hh.IsOwned(doc);
        if (name == "open_document") RememberOpened(doc, role, owned);
        return JsonSerializer.Serialize(new { document = doc, isBuilderOwned = owned ? (bool?)true : null, role = name == "open_document" ? role : null, notice = name == "open_document" && role == "reference"
            ? "참조용으로 열었습니다. 필요한 것을 읽은 뒤 close로 닫으세요(세션이 끝나면 고치지 않은 참조 문서는 MelnotorHWP가 닫습니다). 글만 읽을 거라면 get_text { path }로 열지 않고 읽을 수 있습니다."
            : owned ? "JalveRa 전용 한글 창에 열었습니다. 도구 호출 사이에는 읽기 전용이라 사용자가 이 창에서 고칠 수 없습니다. 사용자가 직접 고칠 차례면 lock_input {on:false}로 넘기세요(창을 닫지 않고 편집 가능, 다시 고치려면 lock_input {on:true}). 이 창이 파일을 잡고 있어 사용자가 같은 파일을 한글에서 따로 열면 읽기 전용으로 열립니다." : null }, _jsonOpts);
    }

    /// <summary>파일을 여는 데 줄 시간 — 기본 30초에 MB당 8초를 더하고 3분 상한.</summary>
    internal static int OpenTimeoutMs(string? path)
    {
        long size = 0;
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) size = new FileInfo(path).Length; }
        // 크기를 못 재면 기본치로 — 여는 쪽 실패는 여는 쪽에서 드러난다
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { }
        // The multiply happens before the divide in long arithmetic, so partial megabytes still
        // count; e.g. a 2 MB file gives 30,000 + 16,000 = 46,000 ms, and 19 MB or more reaches the
        // 180,000 ms cap.
        return (int)Math.Min(180_000, 30_000 + size * 8_000 / (1024 * 1024));
    }

    private static string RequiredPath(JsonNode? args) => (string?)args?["path"] ?? throw new ArgumentException("Missing path");

    /// <summary>documentId(와 주어졌으면 appProcessId)로 열린 문서를 고른다. 같은 id가 여러 한글 앱
    /// 프로세스에 있으면 appProcessId를 달라고 알린다.</summary>
    public static HwpDocumentInfo? SelectOpenDocument(IReadOnlyList<HwpDocumentInfo> open, int? documentId, int? appProcessId)
    {
        // With no appProcessId every process is searched; a null documentId matches nothing, so
        // the result is null.
        var hits = open.Where(d => d.DocumentId == documentId && (appProcessId == null || d.AppProcessId == appProcessId)).ToList();
        if (hits.Count > 1) throw new InvalidOperationException($"documentId {documentId}인 문서가 한글 앱 {hits.Count}개에 있습니다. appProcessId도 주세요: " + string.Join("; ", hits.Select(d => $"appProcessId {d.AppProcessId} — {(string.IsNullOrEmpty(d.FullName) ? "(새 문서)" : d.FullName)}")));
        // At most one hit can remain here, since more than one has already thrown.
        return hits.SingleOrDefault();
    }

    internal static TimeSpan SessionIdleRelease { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>도구 결과에 붙는 라벨 — 클라이언트 이름(있으면) + 연결 번호.</summary>
    private string ClientLabel => !string.IsNullOrEmpty(_client)
        ? _client + (SessionId is { Length: > 0 } ? " · " + SessionId[..Math.Min(8, SessionId.Length)] : "")
        : SessionId is { Length: > 0 } ? "세션 " + SessionId[..Math.Min(8, SessionId.Length)] : "JalveRa";

    private void OnUserInterrupted(int pid, HancomInputLock.LockEvent kind)
    {
        bool mine;
        // The lock counts as ours only while it is unexpired and on the same Hancom process that
        // raised the event; a stale lock from an earlier deadline is ignored.
        lock (_sessionLockGate) mine = _sessionInputLock != null && _sessionLockProcess == pid && DateTime.UtcNow < _sessionLockUntilUtc;
        var running = _staRunning; // STA 실행도 세션 단위 — 한 연결의 멈춤이 다른 연결의 도구까지 끊지 않는다
        // Only the connection that holds this window's input lock, or whose STA call is running,
        // reacts to the pause, so a pause never cancels another connection's tool.
        bool staMine = running != null && running.Session == SessionId;
        if (!mine && !staMine) return; // 다른 연결이 잠근 한글 창
        ReleaseSessionInputLock();
        if (staMine) running!.RequestCancel(kind == HancomInputLock.LockEvent.Stopped ? "사용자가 작업을 멈춤" : "사용자가 입력 막기를 해제함");
        // Clearing _pauseChanges and _pauseResumed here makes a second pause start fresh, so an
        // old diff is never reported against a new pause.
        _userInterrupt = kind; _interruptTold = false; _pausePid = pid; _pauseChanges = null; _pauseResumed = false;
        HancomInputLock.ClaimPause(pid, ClientLabel);
        // 멈춘 순간의 글을 읽어 두어, 이어서를 누른 뒤 사용자가 바꾼 곳과 비교한다
        var doc = _getDocument();
        // The snapshot is taken on a background task so the interrupt handler returns at once; a
        // failed read yields null, which Compare reports as an unreliable diff rather than
        // throwing.
        _pauseBefore = (doc != null && _hwpService is HwpComService beforeHost)
            ? Task.Run(() => { try { return RunOnSta(() => beforeHost.ReadTextUnits(doc), 180_000); } catch (Exception e) { ComLog.Warn("멈출 때 문서 글을 읽지 못했습니다: " + e.Message); return null; } })
            : Task.FromResult<TextUnits?>(null);
        _pauseDocument = doc;
    }

    private void OnUserResumed(int pid)
    {
        // A resume from a different Hancom process than the one paused, or with no pause pending,
        // is ignored.
        if (_userInterrupt is null || pid != _pausePid) return;
        Task.Run(Compare);
    }

    private void Compare()
    {
        // Both fields are copied to locals first, so a new pause arriving during the comparison
        // cannot swap the snapshot and document out from under it.
        var before = _pauseBefore; var doc = _pauseDocument; _pauseChanges = null;
        if (before is not null && doc is not null && _hwpService is HwpComService comHost)
        {
            try
            {
                // 멈춘 순간의 글 — 30초까지만 기다린다
                var b = before.Wait(TimeSpan.FromSeconds(30)) ? before.Result : null;
                var a = RunOnSta(() => comHost.ReadTextUnits(doc), 120_000);
                // A snapshot still unfinished after 30 seconds is treated like a failed one, and
                // the note asks the agent to reread rather than trusting an empty diff.
                if (b is null) _pauseChanges = new { diffReliable = false, note = "멈출 때 글을 읽지 못해 바뀐 곳을 모릅니다. 문서를 다시 읽으세요." };
                else { var (list, total) = TextUnits.Diff(b, a); _pauseChanges = new { diffReliable = true, changedCount = total, shownCount = list.Count, changes = list.Select(c => new { kind = c.Kind, list = c.Paragraph == null ? null : (int?)0, paragraph = c.Paragraph, tableIndex = c.TableIndex, cellIndex = c.CellIndex, before = c.Before, after = c.After }), note = total == 0 ? "사용자가 글을 바꾸지 않았습니다(서식은 비교하지 않음)." : total > list.Count ? $"{total}곳 중 {list.Count}곳만 보입니다 — 문서를 다시 읽으세요." : null }; }
            }
            catch (Exception e) { _pauseChanges = new { diffReliable = false, note = "바뀐 곳을 읽지 못했습니다: " + e.Message + ". 문서를 다시 읽으세요." }; }
        }
        else _pauseChanges = new { diffReliable = false, note = "바뀐 곳을 비교할 수 없습니다. 문서를 다시 읽으세요." };
        // _pauseResumed is set only after _pauseChanges is filled, so UserInterruptDetail never
        // hands out a resumed state without its edit list; clearing _interruptTold makes the next
        // result carry the resumed notice once.
        _pauseResumed = true; _interruptTold = false;
    }

    /// <summary>사용자가 멈췄거나 이어서를 눌렀을 때 에이전트에게 줄 안내 — 그 밖에는 null.</summary>
    private string? UserInterruptText() => _userInterrupt is { } kind
        ? _pauseResumed
            ? "사용자가 직접 고친 뒤 [▶ 이어서]를 눌렀습니다. userEdits(바뀐 문단·표 칸의 전후 글)를 보고, 남은 작업을 그대로 이어 갈지 lock_input {userEdits:\"continue\"}, 바뀐 문서를 다시 읽고 새로 계획할지 lock_input {userEdits:\"replan\"}로 고른 뒤 편집하세요. 사용자가 고친 곳을 되돌리거나 덮어쓰지 마세요."
            : $"사용자가 「JalveRa 작업 중」 창에서 [|| 멈춤]을 눌렀습니다 — 남은 편집을 하지 않고 입력을 열었고, 사용자가 한글에서 직접 고치는 중입니다 (이미 한 편집은 문서에 남아 있음). 사용자가 다 고치고 창의 [▶ 이어서]를 누를 때까지 편집하지 마세요 — 누르면 다음 응답에 사용자가 바꾼 곳(userEdits)이 옵니다. 사용자에게 「다 고치면 [▶ 이어서]를 눌러 주세요」라고 알려 주세요."
        : null;

    /// <summary>사용자가 멈춘 동안 편집 도구를 거절하는 메시지 — 안내를 알린 것으로 표시한다.</summary>
    private string? UserInterruptRefusal()
    {
        var note = UserInterruptText();
        if (note is null) return null;
        // A refusal counts as having told the agent, so UserInterruptNotice then returns null
        // until the state changes.
        _interruptTold = true; // 사용자 중단 메모는 알렸다 — 다음 결과에 다시 붙이지 않음
        return (_pauseResumed ? "편집하지 않았습니다(USER_EDITED). " : "편집하지 않았습니다(USER_PAUSED). ") + note;
    }

    /// <summary>이어서 뒤 응답에 붙일 사용자 편집 내역.</summary>
    private object? UserInterruptDetail()
    {
        if (!_pauseResumed) return null;
        return new { userEdits = _pauseChanges };
    }

    /// <summary>아직 알리지 않았으면 사용자 중단 안내를 돌려준다.</summary>
    private string? UserInterruptNotice() => _interruptTold ? null : UserInterruptText();

}
