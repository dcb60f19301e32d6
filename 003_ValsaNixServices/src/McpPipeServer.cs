/*
 * Handles the layout-balance tools of a JSON-RPC server that talks over a named pipe. It builds
 * the allowed rule-code argument lists, including legacy aliases, and the input schemas for
 * balance_check, balance_plan and balance_apply. ExecBalanceCheck resolves a profile and reads the
 * layout through ReadBalance. When fix codes are given, it deletes the chosen empty paragraphs one
 * at a time on the STA queue and reads again. It then attaches optional issue targets and text
 * targets. For a whole-document, all-rules run it stores the summary in _balanceLast under the
 * document key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

/// <summary>
/// MCP (Model Context Protocol) JSON-RPC 2.0 서버 — 명명된 파이프 전송
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    // 균형조판 점검 입력의 값 목록
    private static readonly string[] BalanceRuleArgs = BalanceRules.Judged
        .Concat(BalanceRules.LegacyRule.Where(r => BalanceRules.Judged.Contains(r.Value)).Select(r => r.Key))
        .Distinct().ToArray();
    /// <summary>
    /// Fixable codes plus every legacy rule name that maps to a fixable code, so the fix enum in
    /// BalanceCheckSchema also validates old names. Distinct drops a code that appears both as a
    /// current code and as a mapped value.
    /// </summary>
    private static readonly string[] BalanceFixArgs = BalanceCheck.Fixable
        .Concat(BalanceRules.LegacyRule.Where(r => BalanceCheck.Fixable.Contains(r.Value)).Select(r => r.Key))
        .Distinct().ToArray();
    private const int MaxBatchCells = 200;
    private const int MaxColorPlaces = 200;

    private readonly string _pipeName;
    private readonly string _expectedToken;
    private readonly bool _requireAuth;
    private readonly IHwpComService _hwpService;
    private readonly Func<HwpDocumentInfo> _getDocument;
    private readonly Action<HwpDocumentInfo>? _onDocumentCreated;

    private CancellationTokenSource? _cts;
    private Thread? _listenThread;
    private Thread? _staThread;
    private BlockingCollection<Action>? _staQueue;
    private bool _authenticated;
    private StreamWriter? _currentWriter;

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Keyed weakly by the queue instance, so an entry disappears once its BlockingCollection is no
    /// longer referenced, and a replaced queue does not keep an old StaRun alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BlockingCollection<Action>, StrongBox<StaRun>> _staRuns = new();

    /// <summary>
    /// ThreadStatic gives each thread its own copy, so a value set while one thread handles a call
    /// is not seen by another thread.
    /// </summary>
    [ThreadStatic]
    private static string? _callingTool;

    private string? _client;
    private bool _testSession;
    private bool _purposeSaid;
    private bool _checkoutSession;
    private string? _callErrorType;
    private int _proxyRevision;
    private bool _replayedInitialize;
    private string? _proxyVersion;
    private string? _proxyNotice;

    // 예전 이름과 새 이름
    private static readonly Dictionary<string, string> DeprecatedTools = new()
    {
        ["hwp_status"] = "get_status",
        ["hwp_list_documents"] = "list_documents",
        ["hwp_get_text"] = "get_text",
        ["hwp_get_paragraphs"] = "paragraph_map",
        ["hwp_set_paragraph_text"] = "set_paragraph_text",
        ["hwp_set_cell_text"] = "set_cell_text",
        ["hwp_table_summary"] = "get_tables",
        ["hwp_find_tables"] = "find_tables",
        ["hwp_find_cells"] = "find_cells",
        ["hwp_cell_table"] = "get_cell_table",
        ["hwp_list_controls"] = "list_objects",
        ["hwp_get_fill_targets"] = "fill_targets",
        ["hwp_list_modules"] = "list_security_modules",
        ["hwp_screenshot"] = "screenshot",
        ["hwp_new_document"] = "new_document",
        ["hwp_select_document"] = "select_document",
        ["hwp_open_file"] = "open_file",
        ["hwp_save_document"] = "save_document",
        ["hwp_save_as"] = "save_document_as",
        ["hwp_close_document"] = "close_document",
        ["hwp_init_module"] = "register_security_module",
        ["hwp_disable_path_dialog"] = "disable_file_dialog",
        ["hwp_enable_safe_automation"] = "allow_automation_files",
        ["hwp_set_view_option"] = "set_view_option",
        ["hwp_set_form_value"] = "set_form_value",
        ["hwp_reformat_section"] = "reformat_section",
        ["hwp_goto_page_end"] = "goto_page_end",
        ["hwp_insert_picture_at_end"] = "insert_picture_at_end",
        ["hwp_insert_box_at_end"] = "insert_box_at_end",
    };

    private const string ServerInstructions = "BckHWP는 사용자 PC의 한컴한글을 다루는 도구입니다. 먼저 JalveRa 도구를 쓰세요: 보안 모듈 등록·숨은 대화상자 감시·시간 제한·사용자 창 보호를 BckHWP가 맡습니다. BckHWP에 없는 기능이라 COM(HWPFrame.HwpObject)을 직접 쓰는 편이 낫다고 판단하면 써도 됩니다. 다만 ① 사용자 한글이나 BckHWP가 연 문서(list_documents에 보이는 것)에 붙지 말고, 작업할 파일의 사본을 따로 띄운 한글에서 다루고 끝나면 Quit하세요(자동화로 띄운 한글이 남아 있으면 BckHWP와 사용자가 그 한글에 묶입니다). ② 열기 전에 RegisterModule(\"FilePathCheckDLL\", <HKCU\\Software\\HNC\\HwpAutomation\\Modules의 값 이름>)로 보안 모듈을 등록하고 반환값을 확인하세요(안 하면 「접근 허용」 창 앞에서 멈춥니다). ③ 숨은 한글의 대화상자가 막을 수 있으니 시간 제한을 두세요. ④ 끝나면 어떤 기능이 없어 COM을 썼는지 사용자에게 알리세요(BckHWP에 더할 기능의 근거가 됩니다). 열린 문서는 list_documents → select_document → get_text·get_tables로 읽고 set_cell_text·find_replace·write_markdown으로 씁니다. 양식의 항목명 옆 칸은 get_tables의 row·col·rowSpan·colSpan으로 찾아 그 cellIndex로 set_cell_text합니다(오른쪽 칸 col = 항목명 col+colSpan, 아래 칸 row = row+rowSpan). 파일 형식 변환(hwp↔hwpx, pdf)은 convert_file, 확장자와 실제 형식 확인은 check_file을 씁니다. 작업이 시간 초과되면 다시 보내지 말고 get_status의 hancom.pending·hancom.dialogs를 보고 사용자에게 알리세요. 사용자가 쪽·줄·위치가 JalveRa 결과와 다르다고 하면 report_layout_issue로 남기세요(개선 자료). get_status.runtime으로 응답하는 빌드를 확인할 수 있습니다.";

    private Dictionary<string, JsonNode>? _inputSchemas;
    private IReadOnlyList<string>? _coercedArgs;
    private static readonly object RuntimeInfo;
    private const int MaxReportedMatches = 50;

    private const string RunsArgDescription = "true면 문단마다 글자 조각 runs[{start, end, text, font, sizePt, color, bold, italic, underline, strikeout, superscript, subscript}]을 함께 줍니다(같은 모양이 이어진 글 묶음, start·end는 문단 글 안 위치 — set_char_shape start·end에 씀). 머리(굵게·다른 글꼴)와 본문 모양이 다른 문단을 고치기 전에 보세요. strikeout은 보이는 취소선만(hwp에서 바꾼 문서의 3D 모양은 줄이 없어 빼고 셈)";

    private const int MaxScopedMatches = 2000;
    private static readonly JsonSerializerOptions _jsonOptsNoNulls;
    private static readonly HashSet<string> FileToolNames;
    private static int _formCorrectionsStarted;

    private IDisposable? _sessionInputLock;
    private DateTime _sessionLockUntilUtc;
    private int _sessionLockProcess;
    private const double MaxSessionLockMinutes = 15d;
    private HancomInputLock.LockEvent? _userInterrupt;
    private volatile bool _interruptTold;
    private Timer? _sessionIdleTimer;
    private int _pausePid;
    private volatile bool _pauseResumed;
    private Task<TextUnits>? _pauseBefore;
    private HwpDocumentInfo? _pauseDocument;
    private object? _pauseChanges;

    private static readonly HashSet<string> RefTools;

    private const string RefDescription = "list·paragraph 대신 문단 ID(h3k_p07_9mbr:45(본문) 꼴 — 셀독스 문단 참조와 같은 구조: h·이 PC의 문서 번호·쪽·문단 코드·문단 번호·종류; 옛 hp:…도 됨. render_page overlay 범례·레이아웃 issues의 targetId·앱 「문단 ID 복사」). 지금 문서에서 그 문단을 다시 찾아 씁니다: 그 자리면 verified, 앞에 문단이 들어가거나 빠져 자리가 바뀌었으면 moved(새 번호로), 못 찾으면 거절(stale — 다시 읽으세요). 응답의 ref에 결과.";

    private static readonly HashSet<string> DeltaTools;

    private const string DeltaDescription = "true면 응답에 layoutDelta{pageCountBefore, pageCountAfter, changedPages}(편집 전후 쪽마다 글을 비교해 달라진 쪽). 쪽 수만큼 한글에 묻기라 큰 문서는 조금 걸립니다 — 여러 편집을 잇달아 할 때는 마지막 편집에만 주거나 끝나고 balance_check로 한 번 보세요.";

    private readonly LiveDocumentManager _liveDocuments;
    private static readonly HashSet<string> LiveToolNames;
    private static readonly string OriginalFormWorkRoot;
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, OutlineSuggestion>> _outlineSuggestions;
    private static readonly ConcurrentDictionary<string, OutlineApplyCheckpoint> _outlineCheckpoints;
    private const int HiddenLinesShown = 10;

    internal const string OverflowOptionsNote = "어느 선택지든 바꿀 항목과 수치를 먼저 보여 주고 사용자 확인을 받은 뒤 적용하세요. 글자 축소·내용 삭제를 스스로 하지 마세요.";

    private static readonly Regex HeadingStart;
    private static readonly Regex HeadingStartOld;
    private static readonly Regex CellRow;
    internal static TimeSpan ReferenceReminderAfter;
    private static readonly ConcurrentDictionary<string, string> ReviewColors;
    private static readonly HashSet<string> ColorArgTools;
    private const int MaxSelectionCells = 60;
    internal static readonly HashSet<string> SelectionTargetTools;
    internal static readonly object SelectionTargetSchema;
    private const int MaxJournalEntries = 20;
    private static readonly HashSet<string> ParagraphMovingTools;

    private static object BalanceCheckSchema() => new
    {
        type = "object",
        properties = new
        {
            fromPage = new { type = "integer", description = "이 쪽부터(1부터). from_page도 받습니다" },
            toPage = new { type = "integer", description = "이 쪽까지. to_page도 받습니다" },
            profile = new { type = "string", @enum = BalanceSpec.Profiles.ToArray(), description = "하우스 스타일 프로필(기본 report-altatia)" },
            detail = new { type = "boolean", description = "묶인 진단과 레이아웃까지 (기본 false)" },
            ids = new { type = "boolean", description = "true면 진단마다 targetId(그 문단의 문단 ID h3k_p07_9mbr:45(본문) — 편집 도구의 ref에 넣으면 지금 문서에서 다시 확인해 씀)와 cropMm([x,y,너비,높이], render_page png의 cropMm에 넣어 그곳만 봄)을 붙임 (기본 false)" },
            rules = new { type = "array", items = new { type = "string", @enum = BalanceRuleArgs }, description = "이 코드만 (생략하면 모두). 옛 규칙 이름(heading-at-page-bottom 등)도 받습니다" },
            fix = new { type = "array", items = new { type = "string", @enum = BalanceFixArgs }, description = "이 코드의 빈 문단을 지우고 다시 점검: BL011 빈 쪽의 빈 문단, BL005 쪽 머리 빈 문단, BL006 연속 빈 문단 중 첫 하나 뒤 것 (옛 이름 blank-page·page-top-blank도 받음)" },
            minLastLineFill = new { type = "number", description = "BL002 기준: 마지막 줄이 찬 정도 0~1 (기본은 프로필, report-altatia 0.3)" },
            textTargets = new { type = "boolean", description = "글로 고칠 문단(BL002·BL003·BL004)마다 줄일·보탤 폭(mm)과 예상 글자 수 범위 (기본 false)" },
        },
    };

    /// <summary>
    /// Three tool definitions built through ToolSchema. balance_check reuses BalanceCheckSchema,
    /// and balance_apply is the only one that declares a required argument, expectedRevision.
    /// </summary>
    private static object[] BalanceTools() => new object[]
    {
        ToolSchema("balance_check",
            "보고서 균형조판 점검(셀독스와 같은 규칙·응답): 쪽윤곽을 읽어 균형조판 진단(BL001 제목 홀로 남음·BL002 짧은 마지막 줄·BL003 절 끝 몇 줄 넘어감·BL004 과부/고아 줄·BL005 쪽 머리 빈 문단·BL006 빈 문단 연속·BL007 캡션 갈라짐·BL008 그림이 설명과 떨어짐·BL009 덜 찬 쪽·BL010 작은 그림·BL011 빈 쪽·BL016 쪽 아래 빈 공간·BL018 제목 위 빈 줄·BL019 필요 없어진 쪽 나눔·BL020 번호만 보이는 빈 문단·BL021 쪽 나눔이 이어져 생긴 빈 쪽)을 돌려줍니다. BL019는 다음 쪽 첫 묶음이 앞 쪽 빈 공간에 들어가는 사용자 쪽 나눔, BL021은 쪽 나눔 둘이 이어져 통째로 빈 쪽(둘 다 사용자 확인 뒤 insert_page_break {remove:true}, 표지 뒷면처럼 일부러 비운 쪽이면 두기), BL020은 글 없이 번호·글머리가 그려지는 문단(delete_paragraph {expectedText:\"\"}, 빈 줄이 필요하면 set_paragraph_style로 본문 스타일)입니다 — fix로 고치지 않습니다. 응답: { rulesVersion, revision, profile, profileVersion, layoutEngine, stale, summary(\"error 1 · warning 2\"), penalty, issues[{id, code, severity, page, anchor, at{list,paragraph}|{tableIndex}, message, groupId?}], more? }. 기본은 대표 진단만 최대 30개(넘으면 more), detail:true면 같은 원인으로 묶인 진단과 점검한 레이아웃(layout)까지. fix가 없으면 문서를 바꾸지 않습니다. fix를 주면 그 코드의 빈 문단을 지우고(표·그림 등 개체가 있는 문단은 안 지움) 다시 점검한 결과와 fixed{deleted, skipped}·before를 돌려줍니다 — 지우면 쪽이 당겨져 새 진단이 생길 수 있고, Ctrl+Z로 되돌립니다. textTargets:true면 글로 고칠 문단마다 textTargets[{id, code, at, now{lines,lastLineFill}, dropLine{reduceWidthMm, estimatedChars[최소,최대], targetLines}, reachMinFill{addWidthMm, estimatedChars, targetLastLineFill}}] — 그만큼 줄이거나 보태 다시 쓰면 한 줄이 줄거나 마지막 줄이 기준을 넘습니다(글자 수는 참고 범위, 폭이 기준). at의 list·paragraph는 get_paragraphs·set_paragraph_text 등에 그대로 씁니다. 문서 전체를 점검한 뒤에는 편집 도구 응답에 balance 한 줄(그 점검 결과, 편집 전)이 붙습니다 — 편집 뒤 상태는 다시 부르세요.",
            BalanceCheckSchema()),
        ToolSchema("balance_plan",
            "균형조판 방안 계산(셀독스와 같은 방안 모양): balance_check의 대표 진단마다 고칠 방안 후보를 만들고, 숨은 데스크톱의 사본에서 하나씩 실제로 적용해 다시 점검한 뒤(simulated) 그 진단이 사라지고 새 진단이 없는 방안만 돌려줍니다 — 사용자 문서는 바꾸지 않습니다. 이 판의 수단: blank.delete(빈 문단 지우기: BL005·BL006·BL011), picture.size(그림 크기: BL007·BL008·BL010·BL012·BL013), keepWithNext(제목 「다음 문단과 함께」: BL001). 응답: { rulesVersion, baseRevision, plans[{id, issueIds, actions[{lever, anchor, value}], applicability(machine|review), penaltyBefore, penaltyAfter, editCost, resolvedIssues, newIssues:0, pagesBefore, pagesAfter, verification, note}], bundles, unresolved[{issueId, reason}], textTargets, timing }. reason: no_candidate(이 판 수단으로 못 고침) · not_resolved · new_issues · constraint(BL012·BL013이 생김, newIssues에 그 진단) · budget(예산 초과) · error. 후보 하나에 약 5~8초, 예산은 호출 전체 시간(첫 읽기·사본 포함) 기본 12개·60초. bundles: 진단마다 가장 좋은 machine 방안을 겹치지 않게 모아 함께 시뮬레이션해 통과한 묶음 [{planIds, penaltyAfter, pagesAfter}] — 함께 적용하려면 balance_apply에 그 planIds를(못 통과하면 bundleRejected에 이유). 적용은 balance_apply.",
            new
            {
                type = "object",
                properties = new
                {
                    revision = new { type = "string", description = "balance_check의 revision — 다르면 거절(문서가 바뀜)" },
                    issueIds = new { type = "array", items = new { type = "string" }, description = "이 진단만 (생략하면 모든 대표 진단)" },
                    levers = new { type = "array", items = new { type = "string", @enum = BalancePlanner.Levers }, description = "이 수단만" },
                    maxPlansPerIssue = new { type = "integer", description = "진단마다 낼 방안 수 상한 (기본 3)" },
                    fromPage = new { type = "integer" },
                    toPage = new { type = "integer" },
                    profile = new { type = "string", @enum = BalanceSpec.Profiles.ToArray() },
                    budget = new
                    {
                        type = "object",
                        properties = new
                        {
                            maxCandidates = new { type = "integer" },
                            seconds = new { type = "integer" },
                        },
                    },
                },
            }),
        ToolSchema("balance_apply",
            "균형조판 방안 적용(셀독스와 같은 응답): 이 문서의 마지막 balance_plan이 낸 방안을 사용자 문서에 적용하고, 다시 점검해 새 진단이 생기면 모두 되돌립니다. planIds로 고르거나 applicability:\"machine\"(검증된 machine 방안 전부 — 사용자 결정 11-28: 에이전트가 묻지 않고 적용해도 됨; review 방안은 사용자 확인 뒤 planIds로). expectedRevision = balance_plan의 baseRevision(그 뒤 문서가 바뀌었으면 REVISION_CONFLICT로 거절). 같은 문단을 건드리는 방안은 앞 방안만(conflictsWith). 응답: { applied[planId], revision, after{penalty, summary, issues}, rolledBack?[{planId, reason, newIssues?}], skipped? }. 되돌림: 빈 문단·다음 문단과 함께는 한글 되돌리기(뒤에 그 문단들이 적용 전과 같은지 확인, 다르면 warning), 그림 크기는 전 크기로. 문서를 저장하지 않습니다(사용자가 저장).",
            new
            {
                type = "object",
                required = new[] { "expectedRevision" },
                properties = new
                {
                    planIds = new { type = "array", items = new { type = "string" }, description = "적용할 방안 id (balance_plan plans[].id)" },
                    applicability = new { type = "string", @enum = new[] { "machine" }, description = "planIds 대신: 검증된(simulated) machine 방안 전부" },
                    expectedRevision = new { type = "string", description = "balance_plan의 baseRevision" },
                    atomic = new { type = "boolean", description = "true(기본): 모두 적용한 뒤 한 번 점검, 새 진단이면 전부 되돌림. false: 하나씩 적용·점검해 새 진단을 만든 방안만 되돌리고 나머지는 남김(느림: 방안마다 다시 읽기)" },
                },
            }),
    };

    /// <summary>
    /// Runs balance_check and returns the answer serialized with _jsonOptsNoNulls. It throws
    /// NotSupportedException when the service is not the native COM implementation, and
    /// ArgumentException for an unknown profile id. The document changes only when fix codes are
    /// given.
    /// </summary>
    private string ExecBalanceCheck(HwpDocumentInfo doc, JsonNode? args)
    {
        // The pattern cast returns null for any other IHwpComService implementation, and the check
        // is refused rather than attempted.
        var native = _hwpService as HwpComService;
        if (native == null)
            throw new NotSupportedException("균형조판 점검을 지원하지 않는 COM 서비스입니다.");

        // The camelCase key wins and snake_case is the fallback. When both keys are absent the
        // bound is null and is passed to ReadBalance that way. Both bounds null is also one of the
        // conditions for caching the summary later.
        var from = (int?)args?["fromPage"] ?? (int?)args?["from_page"];
        var to = (int?)args?["toPage"] ?? (int?)args?["to_page"];
        var id = (string?)args?["profile"] ?? "report-altatia";
        // An unknown id fails before any document read, and the message lists the available
        // profile names.
        var profile = BalanceSpec.Profile(id)
            ?? throw new ArgumentException("프로필 「" + id + "」이(가) 없습니다: " + string.Join(", ", BalanceSpec.Profiles));
        // The with expression makes a modified copy of the profile for this call only. For
        // example, minLastLineFill 0.5 replaces the profile's threshold here and leaves the stored
        // profile unchanged.
        if ((double?)args?["minLastLineFill"] is double minFill)
            profile = profile with { MinLastLineFill = minFill };

        // A null result means no filter. Later, codes == null decides whether every issue is used
        // for text targets and whether the summary is cached.
        var codes = BalanceCodes(args, "rules", BalanceRules.Judged);
        // A null fix means read-only mode, which selects the first branch below.
        var fix = BalanceCodes(args, "fix", BalanceCheck.Fixable);
        var detail = (bool?)args?["detail"] ?? false;
        // ReadBalance fills this per-line data, and BalanceTextTargets reads it afterwards. The
        // same dictionary is passed again on the re-read after deletions.
        var lineChars = new Dictionary<string, IReadOnlyList<int>>();
        // lastReport is kept only so WithIssueTargets can attach target ids when the ids flag is
        // set.
        var (balanceCase, issues) = ReadBalance(native, doc, from, to, profile, lineChars, out var lastReport);

        JsonObject answer;
        if (fix == null)
        {
            answer = BalanceCheck.Answer(balanceCase, profile, issues, detail, codes);
        }
        else
        {
            // The before snapshot is built without detail, because only its summary and penalty
            // are copied into the answer later.
            var before = BalanceCheck.Answer(balanceCase, profile, issues, false, codes);
            // The pre-deletion issues are held so BalanceCheck.Changes can compare them with the
            // issues after the re-read.
            var issuesBefore = issues;
            var deleted = new List<int>();
            var skipped = new JsonArray();
            // Each deletion is a separate STA call with its own timeout. A failure on one
            // paragraph does not stop the rest. Every delete uses list 0 and an empty expected
            // text.
            foreach (var para in BalanceCheck.Deletable(balanceCase, issues, fix, profile))
            {
                try
                {
                    // Only InvalidOperationException, InvalidDataException and ArgumentException
                    // are caught. Any other exception leaves the method, and deletions already
                    // made stay in the document.
                    RunOnSta(() => native.DeleteParagraph(doc, 0, para, "", false, false), CellToolTimeoutMs);
                    // A paragraph is recorded only after its delete returns, so the deleted list
                    // holds just the paragraphs that were actually removed.
                    deleted.Add(para);
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
                {
                    // A skipped entry keeps the paragraph number from before any deletion in this
                    // run, together with the exception message as the reason.
                    skipped.Add(new JsonObject { ["list"] = 0, ["paragraph"] = para, ["reason"] = ex.Message });
                }
            }
            // The re-read happens only when something was deleted. With no deletions the original
            // case and issues are reused, so the answer matches the first read except that detail
            // applies.
            if (deleted.Count > 0)
                (balanceCase, issues) = ReadBalance(native, doc, from, to, profile, lineChars, out lastReport);

            // The answer is rebuilt from the post-deletion state, so issues describe the document
            // after the fix, while before describes it earlier.
            answer = BalanceCheck.Answer(balanceCase, profile, issues, detail, codes);
            // Codes and deleted paragraph numbers are sorted ascending, so the output does not
            // depend on the order of the input or of the deletions. skipped is null when nothing
            // failed. The note text changes depending on whether any paragraph was removed.
            answer["fixed"] = new JsonObject
            {
                ["codes"] = new JsonArray(fix.Order().Select(c => (JsonNode?)c).ToArray()),
                ["deleted"] = new JsonArray(deleted.Order().Select(p => (JsonNode?)new JsonObject { ["list"] = 0, ["paragraph"] = p }).ToArray()),
                ["skipped"] = skipped.Count == 0 ? null : skipped,
                ["changes"] = BalanceCheck.Changes(issuesBefore, issues, codes),
                ["note"] = deleted.Count > 0
                    ? $"빈 문단 {deleted.Count}개를 지우고 다시 점검했습니다(issues는 지운 뒤). 문단 번호가 바뀌었으니 다시 읽고 쓰세요. 되돌리려면 한글에서 Ctrl+Z."
                    : "지운 문단이 없습니다.",
            };
            // DeepClone is needed because a System.Text.Json node can belong to only one parent.
            // Attaching before's nodes directly would fail, since they already belong to the
            // before object.
            answer["before"] = new JsonObject
            {
                ["summary"] = before["summary"]?.DeepClone(),
                ["penalty"] = before["penalty"]?.DeepClone(),
            };
        }

        // Targets are added only when the ids flag is true and ReadBalance produced a report.
        if (((bool?)args?["ids"] ?? false) && lastReport != null)
            WithIssueTargets(doc, lastReport, answer);

        if ((bool?)args?["textTargets"] ?? false)
        {
            // When rule codes were given, only issues with those codes get text targets. After a
            // fix, these are the post-deletion issues.
            var targetIssues = codes == null ? issues : issues.Where(i => codes.Contains(i.Code)).ToList();
            // Each target comes from the same balanceCase and lineChars as the final read, so the
            // widths match the layout that the issues describe.
            answer["textTargets"] = new JsonArray(BalanceTextTargets.For(balanceCase, targetIssues, lineChars, profile)
                .Select(t => (JsonNode?)t).ToArray());
        }

        // Only a full-document, all-rules run updates the per-document summary, because a page- or
        // rule-limited summary would not describe the whole document. A fix run stores the summary
        // from after its deletions.
        if (!from.HasValue && !to.HasValue && codes == null)
            _balanceLast[doc.Key] = (string)answer["summary"]!;

        return answer.ToJsonString(_jsonOptsNoNulls);
    }
}
