/*
 * Declares the schemas for the file and diagnostics tools, dispatches their calls by tool name and
 * serializes each outcome to JSON with the shared _jsonOpts. convert_file and check_file pass the
 * path to HancomFiles and shape what it returns. get_recent_log scans the daily mcp-*.jsonl logs
 * newest first. get_tool_stats combines McpToolStats with the server's own tool list and
 * AppUsageLog, and resolve_ref turns a stored layout reference into index fields. Missing required
 * arguments are thrown as ArgumentException for the caller to report, and the form-corrections
 * watcher is started at most once through an atomic flag.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
	/// <summary>
	/// Reports a tool failure inside a normal JSON-RPC result with isError set, so the client sees
	/// the message as tool output; this overload also adds a machine-readable code and detail under
	/// structuredContent.error.
	/// </summary>
	private static string ToolError(int id, string message, string code, object detail)
		=> JsonSerializer.Serialize(new
		{
			jsonrpc = "2.0", id,
			result = new { content = new[] { new { type = "text", text = message } }, structuredContent = new { error = new { code, detail } }, isError = true }
		}, _jsonOpts);

	/// <summary>
	/// Same result shape without structuredContent, for failures that only need a human-readable
	/// message.
	/// </summary>
	private static string ToolError(int id, string message)
		=> JsonSerializer.Serialize(new
		{
			jsonrpc = "2.0", id,
			result = new { content = new[] { new { type = "text", text = message } }, isError = true }
		}, _jsonOpts);

	/// <summary>
	/// Cuts the string to max characters and appends an ellipsis, so a cut string is max+1 long:
	/// Truncate("abcdef", 3) gives "abc…", while strings of length max or less come back unchanged.
	/// </summary>
	private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

	/// <summary>
	/// Names here must match the branches in ExecFileTool, where any name not handled earlier falls
	/// through to check_file.
	/// </summary>
	private static object[] FileTools() =>
	[
		ToolSchema("convert_file", "저장된 HWP·HWPX 파일을 hwp·hwpx·pdf로 바꿉니다. 별도 한컴(숨김)에서 원본 사본을 열어 저장하므로 사용자 한글 창과 원본은 건드리지 않습니다. 확장자가 아니라 파일 머리로 원본 형식을 판단하고, 저장한 파일 머리도 검사합니다. 한글에 열린 문서의 저장 안 된 수정은 담기지 않습니다(먼저 save). PDF 기본값은 Microsoft Print to PDF이며 별도 숨은 데스크톱에서 실행합니다(인쇄창·저장창 미노출). 실패하면 오류를 반환하며 한컴 PDF 저장으로 자동 전환하지 않습니다. 한컴 COM을 직접 띄우지 말고 이 도구를 쓰세요.",
			new { type = "object", required = new[] { "path", "to" }, properties = new { path = new { type = "string", description = "원본 HWP·HWPX 파일 전체 경로" }, to = new { type = "string", @enum = new[] { "hwp", "hwpx", "pdf" }, description = "바꿀 형식" }, @out = new { type = "string", description = "출력 경로(생략하면 원본 옆에 확장자만 바꾼 이름)" }, overwrite = new { type = "boolean", description = "출력 파일이 있으면 덮어쓰기(기본 false — 사용자가 고친 파일일 수 있으니 확인 뒤에만)" }, pdfMethod = new { type = "string", @enum = new[] { "ms-print", "saveas" }, description = "PDF 생성 방식. 기본 ms-print(Microsoft Print to PDF), 별도 숨은 데스크톱에서 실행. 기존 한컴 PDF 저장은 saveas로 명시." }, timeoutSeconds = new { type = "integer", description = "한컴 응답 제한 시간(초, 10..600, 기본 120)" } } }),
		ToolSchema("check_file", "파일 머리로 실제 형식(HWP·HWPX·PDF·HWPML)을 알려 주고 확장자와 맞는지 검사합니다. HWPX가 손상됐으면 damage에 알려 줍니다. 다르면 맞는 이름을 제안하고, fix:true면 그 이름으로 바꿉니다(같은 이름 파일이 있거나 한글에 열려 잠겼으면 바꾸지 않고 알립니다). 제출·첨부 전에 확인하세요.",
			new { type = "object", required = new[] { "path" }, properties = new { path = new { type = "string", description = "검사할 파일 전체 경로" }, fix = new { type = "boolean", description = "true면 확장자를 실제 형식에 맞게 바꿈(기본 false)" } } }),
		ToolSchema("get_recent_log", "JalveRa MCP 호출 기록(mcp-*.jsonl)을 최근 것부터 돌려줍니다: 시각·세션·클라이언트·도구·문서·인자 모양·성공 여부·걸린 시간·오류·실패 때 한컴 상태. 문서 내용은 기록하지 않습니다(글 인자는 길이만). 지난 실패를 디버깅하거나 시간 초과된 작업의 결과를 확인할 때 쓰세요.",
			new { type = "object", properties = new { tool = new { type = "string", description = "이 도구 이름만" }, errorsOnly = new { type = "boolean", description = "실패한 호출만 (기본 false)" }, includeSessions = new { type = "boolean", description = "세션 연결·종료·호스트 시작 기록 포함 (기본 false)" }, limit = new { type = "integer", description = "최대 개수 (1..200, 기본 30)" }, days = new { type = "integer", description = "며칠 전까지 볼지 (1..30, 기본 2)" } } }),
		ToolSchema("get_tool_stats", "JalveRa 도구별 사용 통계를 돌려줍니다: 호출 수, 성공률, 성공 응답인데 적용되지 않은 수, 오류 종류, 도구 책임 실패율, 지연(p50·p95), 평균 응답 크기, 실패 뒤 재시도율, 판별 비교, 기간 안에 안 불린 도구. usage에는 앱 기능(문단 ID 복사·쪽윤곽 읽기·PDF 겹쳐 보기) 횟수와 도구가 받은 표·칸/문단 ID를 어느 읽기 도구가 내줬는지(idSources)가 나옵니다(최근 30일). 도구를 고치거나 없앨지 판단할 때 쓰세요. 이 PC의 기록만 읽으며 문서 내용은 없습니다. 하나씩 보려면 get_recent_log를 쓰세요.",
			new { type = "object", properties = new { days = new { type = "integer", description = "오늘부터 며칠 전까지 (1..3650, 기본 30). 30일 넘는 날은 하루 요약으로 집계" }, tool = new { type = "string", description = "이 도구만 (판별 비교가 함께 나옴)" }, version = new { type = "string", description = "이 판으로 시작하는 기록만 (예: 0.1.59)" }, client = new { type = "string", description = "클라이언트 이름에 이 글이 든 기록만" }, includeTests = new { type = "boolean", description = "시험으로 표시된 호출도 포함 (기본 false)" }, byVersion = new { type = "boolean", description = "도구마다 판별 호출·성공률·지연 (기본 false)" } } }),
		FormCorrectionsTool(),
		ToolSchema("resolve_ref", "사용자가 붙여 넣은 문단 ID(h3k_p07_9mbr:45(본문) 꼴 — 셀독스 문단 참조와 같은 구조, 옛 hp:…도 됨; JalveRa 쪽윤곽·쪽 미리보기 창의 「문단 ID 복사」)가 가리키는 곳을 돌려줍니다: 문서 경로·쪽·문단 키(표 칸이면 tableIndex·cellIndex)·그림·반복된 제목줄인지(repeatedFrom — 고치려면 그 쪽의 원본 칸, 같은 tableIndex·cellIndex). 복사한 순간의 분석 결과라 그 뒤 문서가 바뀌었으면 쪽이 다를 수 있습니다. layout-refs 폴더를 직접 읽지 말고 이 도구를 쓰세요. 화면과 다르다는 이야기면 report_layout_issue에 refId로 넘기세요.",
			new { type = "object", required = new[] { "refId" }, properties = new { refId = new { type = "string", description = "문단 ID (예: h3k_p07_9mbr:45(본문), 옛 hp:28c538816bd8). 붙여 넣은 글 그대로 줘도 됨" } } })
	];

	/// <summary>
	/// Builds the resolve_ref answer from the stored reference record, copying its fields and
	/// deriving section, table, cell and paragraph indexes from paragraphKey.
	/// </summary>
	internal static object? ResolveReference(string? token, string? directory = null)
	{
		// A null record means the token is unknown on this machine, and the method then returns
		// null for the caller to turn into an error.
		var fail = LayoutParagraphReference.Load(token, directory);
		if (fail is null) return null;
		var paragraph = (string?)fail["paragraphKey"] ?? "";
		// Parses a segment like "t12" into 12 only when it starts with the given prefix and has
		// something after it that parses as an int; "t" alone, or "c3" asked with 't', yields
		// null.
		int? Number(string part, char prefix) => part.Length > 1 && part[0] == prefix && int.TryParse(part[1..], out var n) ? n : null;
		var parts = paragraph.Split('/');
		// Two key shapes are understood: "s0/body/5" is a body paragraph whose last segment is a
		// bare number, and "s0/t2/c3/p4" is paragraph 4 of cell 3 in table 2; shorter keys leave
		// table, cell and paragraph null.
		var bodyCell = parts.Length == 3 && parts[1] == "body";
		int? section = parts.Length > 0 ? Number(parts[0], 's') : null;
		int? table = bodyCell || parts.Length < 4 ? null : Number(parts[1], 't');
		int? cell = bodyCell || parts.Length < 4 ? null : Number(parts[2], 'c');
		int? paragraphIndex = bodyCell ? (int.TryParse(parts[2], out var bodyParagraph) ? bodyParagraph : null) : (parts.Length < 4 ? null : Number(parts[3], 'p'));
		var repeated = (int?)fail["repeatedFrom"]?["page"];
		// When Find does not know the token, refId falls back to a normalized legacy form: "
		// HP:28C5 " is trimmed, every hp: is removed ignoring case and the rest is lowercased,
		// giving "hp:28c5"; repeatedFrom and its note appear only when the record has a repeated
		// page.
		return new
		{
			refId = LayoutParagraphReference.Find(token) ?? "hp:" + (token ?? "").Trim().Replace("hp:", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant(),
			list = (int?)fail["cardMirror"],
			para = (int?)fail["cardCell"],
			document = (string?)fail["document"],
			page = (int?)fail["page"],
			paragraph,
			section, tableIndex = table, cellIndex = cell, paragraphIndex,
			body = bodyCell,
			@object = fail["picture"]?.DeepClone(),
			repeatedFrom = repeated.HasValue ? new { page = repeated.Value } : null,
			repeatedNote = repeated.HasValue ? LayoutParagraphReference.RepeatNote(repeated.Value) : null,
			verified = (bool?)fail["analysis"],
			hancomPageCount = (int?)fail["hancomRenderedPages"],
			note = "복사한 순간의 분석 결과(그 뒤 문서 변경은 확인 안 됨). 표 칸이면 tableIndex·cellIndex를 set_cell_text·get_cell_lines에 그대로 쓰세요; 본문 문단의 list·para는 get_document_layout에서 이 쪽을 보고 찾으세요."
		};
	}

	private static string ExecResolveRef(JsonNode? args)
	{
		// Accepts ref as an alias for refId; a missing value throws before any lookup.
		var token = (string?)args?["refId"] ?? (string?)args?["ref"] ?? throw new ArgumentException("refId가 필요합니다.");
		return JsonSerializer.Serialize(ResolveReference(token, null)
			?? throw new ArgumentException("이 PC에 저장된 문단 ID가 아닙니다: " + token.Trim() + " (다른 PC에서 복사했거나 지워졌을 수 있습니다)."), _jsonOpts);
	}

	private static string ExecRecentLog(JsonNode? args)
	{
		var toolFilter = (string?)args?["tool"];
		var errorsOnly = args?["errorsOnly"]?.GetValue<bool?>() ?? false;
		var includeSessions = args?["includeSessions"]?.GetValue<bool?>() ?? false;
		// Out-of-range limits and day counts are clamped rather than rejected, so limit 0 becomes
		// 1 and days 90 becomes 30.
		var limit = Math.Clamp(args?["limit"]?.GetValue<int?>() ?? 30, 1, 200);
		var days = Math.Clamp(args?["days"]?.GetValue<int?>() ?? 2, 1, 30);
		var entries = new List<JsonNode>();
		// Walks back one day at a time from today and stops once limit entries are collected, so
		// with the default limit of 30 and 40 qualifying calls today, only today's file is read.
		for (var d = 0; d < days && entries.Count < limit; d++)
		{
			var path = McpLogs.PathFor("mcp", ".jsonl", DateTime.Today.AddDays(-d));
			if (!File.Exists(path)) continue;
			string[] lines;
			// ReadWrite and Delete sharing lets the read succeed while another handle has the file
			// open for writing or deletion.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var sr = new StreamReader(fs)) lines = sr.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
			// Lines are visited from the end, so entries come out newest first across all days.
			for (var i = lines.Length - 1; i >= 0 && entries.Count < limit; i--)
			{
				JsonNode? entry;
				// A line that is not valid JSON is skipped instead of failing the whole call.
				try { entry = JsonNode.Parse(lines[i]); } catch { continue; }
				if (entry is null) continue;
				// A call record has a tool field and no event field; every other record counts as
				// a session record.
				var isCall = entry["tool"] is not null && entry["event"] is null;
				// Session records are returned only when requested and when neither errorsOnly nor
				// a tool filter is given, since those filters only apply to calls.
				if (!isCall && (!includeSessions || errorsOnly || toolFilter is not null)) continue;
				if (isCall && toolFilter is not null && (string?)entry["tool"] != toolFilter) continue;
				// Only calls whose ok is explicitly false pass errorsOnly; a record without ok is
				// treated as not failed.
				if (isCall && errorsOnly && (bool?)entry["ok"] != false) continue;
				entries.Add(entry);
			}
		}
		return JsonSerializer.Serialize(new { directory = McpLogs.Directory, count = entries.Count, entries }, _jsonOpts);
	}

	private string ExecToolStats(JsonNode? args)
	{
		// Defined tool names are parsed back out of the JSON that HandleToolsList produces, so the
		// report can include tools that were never called in the period.
		var definitions = JsonNode.Parse(HandleToolsList(0));
		var definedTools = definitions?["result"]?["tools"]?.AsArray().Select(t => (string?)t?["name"] ?? "").ToHashSet() ?? [];
		var query = new McpToolStats.Query(Math.Clamp(args?["days"]?.GetValue<int?>() ?? 30, 1, 3650), (string?)args?["tool"], (string?)args?["version"], (string?)args?["client"],
			args?["includeTests"]?.GetValue<bool?>() ?? false, args?["byVersion"]?.GetValue<bool?>() ?? false);
		var result = JsonSerializer.SerializeToNode(McpToolStats.Report(query, definedTools), _jsonOpts)!;
		// The usage section is computed with the same clamped day count and test flag as the main
		// report and attached under usage.
		result["usage"] = JsonSerializer.SerializeToNode(AppUsageLog.Summary(query.Days, query.IncludeTests), _jsonOpts);
		return result.ToJsonString(_jsonOpts);
	}

	private string ExecFileTool(string name, JsonNode? args)
	{
		// Tools that take no path are dispatched first; every remaining name requires path and
		// throws without it.
		if (name == "get_recent_log") return ExecRecentLog(args);
		if (name == "get_tool_stats") return ExecToolStats(args);
		if (name == "get_form_corrections") return ExecFormCorrections(args);
		if (name == "resolve_ref") return ExecResolveRef(args);
		var path = (string?)args?["path"] ?? throw new ArgumentException("Missing path");
		if (name == "convert_file")
		{
			var to = (string?)args?["to"] ?? throw new ArgumentException("Missing to");
			// The timeout is clamped to 10..600 seconds with a default of 120, and pdfMethod
			// defaults to ms-print when omitted.
			var timeout = Math.Clamp(args?["timeoutSeconds"]?.GetValue<int?>() ?? 120, 10, 600);
			var c = HancomFiles.Convert(path, to,
				(string?)args?["out"],
				args?["overwrite"]?.GetValue<bool?>() ?? false, timeout,
				(string?)args?["pdfMethod"] ?? "ms-print");
			OnLog?.Invoke($"convert_file: {c.Source} → {c.Output} ({c.Seconds}s)");
			return JsonSerializer.Serialize(new { converted = true, source = c.Source, sourceFormat = c.SourceFormat, output = c.Output, format = c.Format, bytes = c.Bytes, seconds = c.Seconds, pdfMethod = c.PdfMethod }, _jsonOpts);
		}
		// check_file
		var info = HancomFiles.Detect(path);
		var suggested = HancomFiles.SuggestedPath(info);
		var fix = args?["fix"]?.GetValue<bool?>() ?? false;
		string? renamed = null, fixError = null;
		// Renaming is attempted only when fix is set, the extension disagrees with the content and
		// the content is a recognized format, so an unrecognized file is never renamed.
		if (fix && !info.Matches && info.ExpectedExtension is not null)
		{
			// An existing file at the suggested name is reported in renameError and left in place
			// rather than replaced.
			if (File.Exists(suggested))
				fixError = "같은 이름 파일이 이미 있어 바꾸지 않았습니다: " + suggested;
			else
			{
				// Rename failures become renameError text instead of failing the tool, so the
				// detection result still reaches the caller.
				try { File.Move(info.Path, suggested); renamed = suggested; }
				catch (IOException ex) { fixError = "파일이 사용 중이라 바꾸지 못했습니다(한글에 열려 있으면 닫은 뒤 다시): " + ex.Message; }
				catch (UnauthorizedAccessException ex) { fixError = "이름을 바꿀 권한이 없습니다: " + ex.Message; }
			}
		}
		// Summary cases are checked in order: match, unrecognized format, successful rename, then
		// mismatch with advice to rename or convert.
		var summary = info.Matches ? "확장자와 실제 형식(" + info.Format + ")이 맞습니다."
			: info.ExpectedExtension is null ? "한글·PDF 파일이 아닙니다: " + info.Detail
			: renamed is not null ? $"실제 형식이 {info.Format}이라 {Path.GetFileName(renamed)}(으)로 이름을 바꿨습니다."
			: $"확장자({info.Extension})와 실제 형식({info.Format})이 다릅니다. 이름을 {Path.GetFileName(suggested)}(으)로 바꾸거나(fix:true), {info.Extension.TrimStart('.')} 형식이 필요하면 convert_file로 변환하세요.";
		// damage is checked on the renamed path when a rename happened, because the original path
		// no longer exists; suggestedExtension carries the suggested path and is null when the
		// names match or the format is unrecognized.
		return JsonSerializer.Serialize(new
		{
			path = info.Path, extension = info.Extension, format = info.Format, detail = info.Detail,
			matches = info.Matches,
			suggestedExtension = info.Matches || info.ExpectedExtension is null ? null : suggested,
			renamedTo = renamed,
			renameError = fixError,
			damage = HancomFiles.DescribeDamage(renamed ?? info.Path),
			summary
		}, _jsonOpts);
	}

	// 정답 신호 기록장 서비스 시작 — 한 프로세스에서 한 번만(도구 호출·세션마다 다시 올리지 않음)
	private static void StartFormCorrections()
	{
		// Exchange returns the previous flag value, so only the first caller sees 0 and queues the
		// watcher, and later calls return at once; running it on the thread pool keeps the caller
		// from waiting on it.
		if (Interlocked.Exchange(ref _formCorrectionsStarted, 1) == 0)
			ThreadPool.QueueUserWorkItem(_ => FormCorrections.StartWatching());
	}

	private static object FormCorrectionsTool()
		=> ToolSchema("get_form_corrections", "MCP로 쓴 뒤 사용자가 모양을 고쳐 저장한 기록(정답 신호)을 돌려줍니다. MelnotorHWP는 set_cell_text·find_replace·set_paragraph_text·insert_after로 쓴 문단의 모양(글자 크기·색·이탤릭·굵기·글꼴, 정렬·왼쪽 여백·들여쓰기·내어쓰기·문단 위아래 간격·줄 간격, 머리 기호)을 영수증으로 남기고, 문서가 저장되면 저장본(HWPX)과 비교합니다. kind: style(글은 같은데 모양을 고침 — 그 양식·자리의 정답), kept(쓴 모양 그대로 저장), text(글을 고침 — 모양 학습에는 안 씀). styleChanges는 많이 고친 순서(필드, 전→후, 문단 수, 양식 수, role별). batch는 같은 표에서 같은 변경을 한 문단 수입니다. 문서 글은 남기지 않습니다(글 해시·길이·위치·모양만). HWP 저장본은 아직 비교하지 않습니다.",
			new { type = "object", properties = new { days = new { type = "integer", description = "며칠 전까지 (1..365, 기본 30)" }, form = new { type = "string", description = "이 양식 지문만 (결과의 form 값, 예: t3-1a2b3c4d5e)" }, kind = new { type = "string", @enum = new[] { "style", "kept", "text" }, description = "이 종류만" }, limit = new { type = "integer", description = "recent 최대 개수 (1..200, 기본 20)" } } });

	/// <summary>
	/// The day range is clamped to 1..365 with a default of 30, and limit defaults to
	/// MaxJournalEntries before being clamped to 1..200.
	/// </summary>
	private static string ExecFormCorrections(JsonNode? args)
		=> JsonSerializer.Serialize(FormCorrections.Report(
			Math.Clamp(args?["days"]?.GetValue<int?>() ?? 30, 1, 365),
			(string?)args?["form"], (string?)args?["kind"],
			Math.Clamp(args?["limit"]?.GetValue<int?>() ?? MaxJournalEntries, 1, 200)), _jsonOpts);
}
