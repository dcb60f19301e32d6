/*
 * Handles tools/call: HandleToolsCall checks that initialize has run and copies the arguments,
 * CallTool maps old names, unwraps call_tool, times the call and logs it, and RunTool coerces
 * arguments against the advertised schema and picks a path by tool name. Document tools then pass
 * through document validation, edit-access checks, argument rewriting, the Exec* handler and
 * result decoration in a fixed order. The static name lists built in the static constructor decide
 * each path. The per-call fields _callingTool, _callErrorType and _coercedArgs are reset at the
 * start of each CallTool and read after the run for logging.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// tools/call: 도구 이름을 처리기(Exec*)로 보내고, 그 앞뒤에 공통 단계(인자 보정·문서·편집 권한·
/// 선택/ref/layoutDelta/검토 색 인자·판 번호·되돌리기 기록·균형 한 줄·호출 기록·실행 표시)를 건다.
/// </summary>
public sealed partial class McpPipeServer
{
    /// <summary>
    /// Fills every static list and option in one place; ServerVersion is assigned first because
    /// RuntimeInfo copies it.
    /// </summary>
    static McpPipeServer()
    {
        // Falls back from the informational version to the assembly version, then to "0" when
        // neither is present.
        ServerVersion = typeof(McpPipeServer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(McpPipeServer).Assembly.GetName().Version?.ToString() ?? "0";
        // Snapshot of this process taken once; startedAt comes from Process.StartTime, which is
        // local time, formatted without a zone.
        RuntimeInfo = new
        {
            version = ServerVersion,
            build = BuildId(),
            processId = Environment.ProcessId,
            startedAt = Process.GetCurrentProcess().StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
            location = AppContext.BaseDirectory,
            runtime = McpCallLog.Runtime,
        };
        _jsonOptsNoNulls = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        // These names skip _getDocument in CallTool and go straight to ExecFileTool in RunTool.
        FileToolNames = ["convert_file", "check_file", "get_recent_log", "get_tool_stats", "get_form_corrections", "resolve_ref"];
        // RunTool sends these to ExecLiveDocument before any selected-document check, except
        // fit_row_heights without attachmentId, which falls through to ExecFitTableRows on the
        // selected document.
        LiveToolNames = ["document_attach", "document_status", "document_detach", "authored_ranges", "format_authored", "fit_row_heights",
            "document_checkpoint", "document_restore", "document_operation", "inspect_document_layout", "preview_document_rewrite", "document_navigate"];
        // 한 문단을 list·paragraph로 받는 도구 — ref(문단 ID)로 대신 줄 수 있다.
        RefTools = ["get_paragraph_lines", "set_paragraph_text", "delete_paragraph", "insert_after", "set_char_shape",
            "set_paragraph_shape", "set_paragraph_style", "get_paragraph_shape", "reveal", "render_page", "add_memo",
            "insert_page_break", "replace_picture", "set_picture_size", "insert_image"];
        // 쪽 흐름을 바꿀 수 있는 편집 — includeLayoutDelta로 쪽마다 바뀐 곳을 받는다.
        DeltaTools = ["set_cell_text", "set_paragraph_text", "insert_after", "find_replace", "delete_paragraph", "set_char_shape",
            "set_paragraph_shape", "set_paragraph_style", "insert_page_break", "insert_image", "set_picture_size", "replace_picture",
            "apply_hanging_indent", "set_row_heights", "fit_table_columns", "set_column_widths", "delete_table_row", "insert_table_row"];
        // Working folder placed under the recovery store's default directory.
        OriginalFormWorkRoot = Path.Combine(OriginalFormRecoveryStore.DefaultDirectory, "work");
        _outlineSuggestions = new();
        _outlineCheckpoints = new();
        // 제목 번호로 시작하는 글: 1. / 1.2 / (1) / 1) / 가. / (가) / Ⅰ. / 제1장 / □ ○ 등 기호. 1번 모임이 번호 모양.
        HeadingStart = new(@"^\s*((?:" + HeadingNumber.DecimalDot + @")+|[0-9]{1,3}(?:\.[0-9]{1,3})+\.?|\(\s*[0-9]{1,3}\s*\)|[0-9]{1,3}\)|[가-하]\s*[.)]|\(\s*[가-하]\s*\)|[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩIVX]+\s*\.|제\s*[0-9]+\s*[장절편부관]|[□■○●◎◆◇▶▷▣❍ㅇ])\s*\S", RegexOptions.Compiled);
        // 옛 판: 번호 뒤 숫자를 가리지 않는다(연도·날짜도 제목으로 봄).
        HeadingStartOld = new(@"^\s*((?:[0-9]+\.)+[0-9]*|\(\s*[0-9]+\s*\)|[0-9]+\)|[가-하]\s*[.)]|\(\s*[가-하]\s*\)|[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩIVX]+\s*\.|제\s*[0-9]+\s*[장절편부관]|[□■○●◎◆◇▶▷▣❍ㅇ])\s*\S", RegexOptions.Compiled);
        // 칸 주소의 행 부분: 한글 칸 이름 A1의 1, 또는 "행:열"의 행.
        CellRow = new(@"(?<=^[A-Z]+)[0-9]+$|^[0-9]+(?=:)", RegexOptions.Compiled);
        // 참조 문서가 이만큼 열려 있으면 결과 안내로 한 번 알린다.
        ReferenceReminderAfter = TimeSpan.FromMinutes(10);
        // Case-insensitive comparer: keys that differ only in letter case share one entry.
        ReviewColors = new(StringComparer.OrdinalIgnoreCase);
        ColorArgTools = ["set_cell_text", "set_paragraph_text", "insert_after"];
        SelectionTargetTools = ["fit_table_columns", "set_picture_size", "set_char_shape", "insert_image"];
        // Schema fragment that accepts only the string "selection".
        SelectionTargetSchema = new
        {
            type = "string",
            @enum = new[] { "selection" },
            description = "\"selection\"이면 번호 대신 사용자가 한글에서 고른 곳(get_selection과 같음). 응답 selectionTarget에 쓴 자리",
        };
        // 본문 문단을 넣거나 빼서 문단 번호를 옮기는데 되돌리기 기록을 남기지 않는 도구 — 그 뒤의 기록은 자리가 어긋난다.
        ParagraphMovingTools = ["write_markdown", "insert_markdown", "write_text", "append_paragraph", "insert_file", "copy_range",
            "delete_section", "merge_section", "insert_page_break", "delete_table", "outline_apply", "outline_restore", "balance_apply"];
        // 설명이 가리키는 새 도구.
        DeprecatedTools["inspect_layout"] = "get_paragraph_lines";
        // CallTool applies a mapping only when the old name is not advertised, because it checks
        // IsTool first; so preview_document_rewrite, also listed in LiveToolNames, keeps its own
        // route while it stays advertised.
        DeprecatedTools["preview_rewrite"] = "set_paragraph_text";
        DeprecatedTools["get_layout_context"] = "get_document_layout";
        DeprecatedTools["preview_document_rewrite"] = "set_cell_text";
    }

    /// <summary>
    /// Set once in the static constructor; sent in the initialize reply and in the call log.
    /// </summary>
    private static readonly string ServerVersion;

    /// <summary>실행 중인 조립품 파일의 SHA-256 앞 12자 — 같은 판 번호의 다른 빌드를 가린다.</summary>
    private static string? BuildId()
    {
        // Only I/O and permission errors are caught and turn into null; any other exception leaves
        // the static constructor.
        try
        {
            var path = typeof(McpPipeServer).Assembly.Location;
            // Assembly.Location is empty for single-file or in-memory loads, so no build id is
            // reported then.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // SHA-256 gives 32 bytes, which ToHexString writes as 64 uppercase hex characters; the
            // first 12 are kept and lowered, so "3FA9C0…" becomes "3fa9c0…".
            return Convert.ToHexString(SHA256.HashData(stream))[..12].ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>도구 설명 하나: 이름·설명·입력 스키마(ref·layoutDelta가 닿는 도구는 그 인자를 덧붙임).</summary>
    private static object ToolSchema(string name, string description, object inputSchema)
        => new { name, description, inputSchema = WithRefProperty(name, inputSchema) };

    /// <summary>선택한 문서 없이 도는 도구.</summary>
    private static readonly HashSet<string> NoDocumentTools =
    [
        "get_status", "create_document", "edit_operation", "get_section_operation", "call_tool",
        "inspect_layout", "preview_rewrite", "get_layout_context",
        "original_form_open", "original_form_read", "original_form_stage", "original_form_list", "original_form_remove",
        "original_form_prepare", "original_form_save", "original_form_results", "original_form_close",
        "list_documents", "open_document", "select_document",
    ];

    /// <summary>이 세션이 편집할 수 없는 문서에서도 부를 수 있는 도구(get_status.allowedTools의 읽기 목록).</summary>
    private static readonly HashSet<string> ReadOnlyTools =
    [
        "create_document", "get_status", "edit_operation", "get_text", "get_structure", "get_styles", "get_tables", "get_table_borders",
        "get_sections", "get_page_numbers", "lock_input", "set_review_color", "get_section_operation", "get_cell_lines", "get_selection",
        "get_pictures", "get_review_items", "get_outline", "get_outline_numbering", "outline_plan", "outline_suggest", "outline_window",
        "reveal", "compare_documents", "get_page_layout", "check_report_layout", "balance_check", "balance_plan", "inspect_table_layout", "get_memos",
        "get_paragraph_shape", "get_captions", "get_paragraphs", "render_page", "get_paragraph_lines", "get_document_layout",
        "inspect_rendered_layout",
    ];

    private string HandleToolsCall(int id, JsonNode? @params)
    {
        // _authenticated is set by initialize and cleared when a connection ends, so every new
        // connection must initialize before calling tools.
        if (!_authenticated) return RpcError(id, -32600, "not authenticated — call initialize first");
        var name = (string?)@params?["name"];
        if (string.IsNullOrEmpty(name)) return RpcError(id, -32602, "Invalid params: name is required");
        // The clone lets coercion and argument rewriting change the tree without touching the
        // parsed request; missing arguments become an empty object.
        var arguments = @params?["arguments"]?.DeepClone() ?? new JsonObject();
        return CallTool(id, name, arguments, nested: false);
    }

    /// <summary>도구 하나를 부르고 기록을 남긴다. call_tool은 안쪽 도구로 한 번 더 들어온다.</summary>
    private string CallTool(int id, string name, JsonNode arguments, bool nested)
    {
        // Keeps the name the client used, so the log records it and the result can carry a
        // deprecated note.
        string? renamed = null;
        if (!IsTool(name) && DeprecatedTools.TryGetValue(name, out var newName))
        {
            // The old name maps to a replacement that this build does not advertise either.
            if (!IsTool(newName))
                return ToolError(id, $"'{name}' 도구는 없어졌습니다(새 이름 {newName}도 이 판에 없음). tools/list의 도구를 쓰세요.", "UNKNOWN_TOOL", new { tool = name, replacement = newName });
            renamed = name;
            name = newName;
        }
        // call_tool unwraps exactly one level under the same id; the nested flag refuses a second
        // call_tool. The outer call returns here before logging, so only the inner call is logged.
        if (name == "call_tool")
        {
            if (nested) return ToolError(id, "call_tool 안에서 call_tool을 부를 수 없습니다.");
            var inner = (string?)arguments["name"];
            if (string.IsNullOrEmpty(inner)) return ToolError(id, "call_tool에는 name(도구 이름)이 필요합니다.", "INVALID_ARGUMENT", new { path = "name" });
            return CallTool(id, inner, arguments["arguments"]?.DeepClone() ?? new JsonObject(), nested: true);
        }
        if (!IsTool(name))
            return ToolError(id, $"Unknown tool '{name}'. tools/list의 도구를 쓰세요.", "UNKNOWN_TOOL", new { tool = name });

        // Documents are fetched only for tools that use them; doc stays null for document-free and
        // file tools.
        var doc = NoDocumentTools.Contains(name) || FileToolNames.Contains(name) ? null : _getDocument();
        // Key for per-document id tracking: full path, or "doc:" plus the key for a document
        // without one, or "" when no document.
        var documentKey = doc is null ? "" : !string.IsNullOrEmpty(doc.FullName) ? doc.FullName : $"doc:{doc.Key}";
        // Looked up before the run and, after a successful run, fed the result text through Learn
        // under the same documentKey; the looked-up value goes to the call log.
        var idSource = _idSources.SourceOf(documentKey, arguments);
        // Paired with McpActivity.End in the finally block, so the running marker clears even when
        // the tool throws.
        var activity = McpActivity.Begin(name, doc?.FileName ?? "", _testSession);
        var watch = Stopwatch.StartNew();
        // Per-call fields cleared before the run; RunTool and the catch below fill them for the
        // log.
        _callingTool = name;
        _callErrorType = null;
        _coercedArgs = null;
        string response;
        try
        {
            response = RunTool(id, name, arguments, doc);
        }
        catch (Exception ex)
        {
            // Handlers invoked through reflection arrive wrapped; unwrapping reports the real
            // exception type and message.
            if (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
            _callErrorType = ex.GetType().Name;
            // Conversion errors get a prefix saying the argument shape does not match the schema.
            var message = McpArgumentCoercion.IsConversionError(ex)
                ? "인자 형식이 스키마와 다릅니다: " + ex.Message
                : ex.Message;
            // McpToolException carries its own error code and detail; any other exception becomes
            // a plain tool error.
            response = ex is McpToolException tool
                ? ToolError(id, message, tool.Code, tool.Detail!)
                : ToolError(id, message);
            // The log line is cut to 200 characters, while the host report gets the full message.
            OnLog?.Invoke($"MCP {name} 오류: {ex.GetType().Name}: {Truncate(ex.Message, 200)}");
            HostReportError?.Invoke($"{name}: {message}");
        }
        finally
        {
            // The finally runs whether the tool returned or threw, recording the end time for
            // both.
            _callingTool = null;
            _lastCallEndUtc = DateTime.UtcNow;
            McpActivity.End(activity);
        }
        // Read before the deprecated note is added, so Learn sees only the handler's own text.
        var text = FirstText(response);
        if (renamed != null) response = WithResultField(response, "deprecated", $"'{renamed}'은(는) 옛 이름입니다. {name}을(를) 부르세요.");
        // Learns only when the catch did not record an error type.
        if (text != null && _callErrorType == null) _idSources.Learn(documentKey, name, text);
        try
        {
            // Logs under the name the client used; the Hancom state is passed as a delegate rather
            // than a computed value.
            McpCallLog.ToolCall(SessionId ?? _pipeName, _client ?? "", renamed ?? name, arguments,
                doc is null ? null : new { documentId = doc.DocumentId, file = doc.FileName },
                response, watch.ElapsedMilliseconds, () => HancomState(), _callErrorType, TestBy, idSource, _coercedArgs);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A logging failure must not replace the tool's response; only OutOfMemoryException
            // still escapes.
            OnLog?.Invoke("MCP 호출 기록 실패: " + ex.Message);
        }
        return response;
    }

    /// <summary>광고한 도구(핸들러가 있는 이름)인가.</summary>
    private bool IsTool(string name) => ToolNames().Contains(name);

    private HashSet<string>? _toolNames;

    /// <summary>
    /// Built on first use from the schema map and cached for this instance.
    /// </summary>
    private HashSet<string> ToolNames()
    {
        if (_toolNames != null) return _toolNames;
        var schemas = InputSchemas();
        return _toolNames = schemas.Keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>도구 이름 → 입력 스키마(인자 보정에 씀). tools/list와 같은 목록에서 만든다.</summary>
    private Dictionary<string, JsonNode> InputSchemas()
    {
        if (_inputSchemas != null) return _inputSchemas;
        // Runs the tools/list handler and parses its JSON, so the schema map and IsTool match the
        // advertised list exactly; if the result has no tools array, the map is empty and no name
        // counts as a tool.
        var listed = JsonNode.Parse(HandleToolsList(0))?["result"]?["tools"] as JsonArray ?? [];
        var map = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var t in listed)
            if ((string?)t?["name"] is { } n && t["inputSchema"] is { } s) map[n] = s.DeepClone();
        return _inputSchemas = map;
    }

    /// <summary>
    /// 도구 하나를 실행해 JSON-RPC 응답 줄을 돌려준다. 문서가 필요한 도구는 선택한 문서를 확인하고,
    /// 편집 도구는 편집 권한·사용자 멈춤을 먼저 본다.
    /// </summary>
    private string RunTool(int id, string name, JsonNode args, HwpDocumentInfo? doc)
    {
        // Coercion changes args in place to fit the schema; changed paths are kept only for the
        // call log.
        if (InputSchemas().TryGetValue(name, out var schema))
        {
            var changed = McpArgumentCoercion.Coerce(schema, args);
            if (changed.Count > 0) _coercedArgs = changed;
        }

        // ── 문서 없이 도는 도구 ──
        if (FileToolNames.Contains(name)) return ToolSuccess(id, ExecFileTool(name, args));
        if (name is "inspect_layout" or "preview_rewrite" or "get_layout_context") return ExecLayout(id, name, args);
        if (name.StartsWith("original_form_", StringComparison.Ordinal)) return ToolSuccess(id, ExecOriginalForm(name, args));
        // These need the tray host's document selection callback; a panel connection has none.
        if (name is "list_documents" or "open_document" or "select_document")
        {
            if (HostSelectDocument is null) return ToolError(id, $"{name}은(는) MelnotorHWP 호스트(트레이) 연결에서만 됩니다.");
            return ToolSuccess(id, ExecHostTool(name, args));
        }
        if (LiveToolNames.Contains(name) && !(name == "fit_row_heights" && args["attachmentId"] is null))
            return ExecLiveDocument(id, name, args);
        switch (name)
        {
            // doc is null here because get_status is in NoDocumentTools, so the status reads the
            // current document itself after StatusArgs applies testBy.
            case "get_status":
                StatusArgs(args);
                return ToolSuccess(id, WithNotices(ExecGetStatus(_getDocument())));
            case "create_document": return ToolSuccess(id, ExecCreateDocument());
            case "edit_operation": return ToolSuccess(id, ExecEditOperation(args));
            case "get_section_operation": return ToolSuccess(id, ReadSectionOperation(args));
        }
        // With a path, get_text reads that file instead of the selected document.
        if (name == "get_text" && args["path"] is not null) return ToolSuccess(id, ExecGetTextFromFile(args));
        if (name == "compare_documents" && doc is null && (string?)args["otherPath"] is { Length: > 0 })
            return ToolSuccess(id, ExecCompareDocuments(null!, args));

        // ── 선택한 문서가 필요한 도구 ──
        if (doc is null)
            return ToolError(id, HostSelectDocument == null
                    ? "문서가 없습니다. create_document로 새 문서를 만들거나, BckHWP에서 파일을 선택하세요."
                    : "이 MCP 연결에 선택된 문서가 없습니다. list_documents 후 select_document 또는 open_document를 사용하세요.",
                "NO_DOCUMENT", new { allowedTools = NoDocumentTools.Concat(FileToolNames).Order().ToArray() });
        // Host validation of the document runs through RunOnSta with 20000 passed to it, before
        // any edit or read.
        if (HostValidateDocument is { } validate)
            RunOnSta(() => { validate(doc); return true; }, 20000);
        // fix를 준 balance_check는 빈 문단을 지우므로 편집으로 다룬다.
        var fixes = name is "balance_check" or "check_report_layout" && args["fix"] is not null;
        // Example: balance_check without fix is read-only; with fix it counts as an edit and goes
        // through the pause and access checks.
        var edits = !ReadOnlyTools.Contains(name) || fixes;
        if (edits)
        {
            // Code USER_EDITED when the user resumed after editing, USER_PAUSED while still
            // paused.
            if (name != "lock_input" && UserInterruptRefusal() is { } refusal)
                return ToolError(id, refusal, _pauseResumed ? "USER_EDITED" : "USER_PAUSED", UserInterruptDetail() ?? new { });
            // The host gets to claim the document for editing before this session's access is
            // checked.
            HostAcquireEdit?.Invoke(doc);
            if (!ValidateEditAccess(doc, out var reason))
                return ToolError(id, "이 문서는 이 세션에서 읽기 전용입니다: " + reason, "READ_ONLY",
                    new { allowedTools = ReadOnlyTools.Order().ToArray() });
        }

        // 인자 손질: 사용자 선택 → 문단 ID → 쪽 번호 → 검토 색 → layoutDelta.
        var given = args;
        // Each step takes the previous step's output: selection target, paragraph ref, pages,
        // review color, then layoutDelta, whose before snapshot is kept for the result.
        JsonNode? a = WithSelectionTarget(doc, name, args, out var taken);
        a = WithParagraphRef(doc, name, a, out var match);
        a = WithSheetPages(doc, name, a);
        // WithSheetPages can return null, so the review-color step is skipped and x becomes an
        // empty object.
        a = a is null ? null : WithReviewColor(doc, name, a);
        a = TakeLayoutDelta(doc, name, a, out var before);
        var x = a ?? new JsonObject();

        string json;
        switch (name)
        {
            // 응답 줄을 스스로 만드는 도구(그림 내용 등).
            case "render_page": return ExecRenderPage(id, doc, x);
            default: json = ExecDocumentTool(doc, name, x); break;
        }

        // These tools shift paragraph numbers without an undo record, so earlier journal entries
        // would point at wrong places and are dropped.
        if (edits && (ParagraphMovingTools.Contains(name) || fixes)) ForgetJournal(doc, name);
        // Every edit except lock_input and undo_last_edit records what it wrote.
        if (edits && name is not ("lock_input" or "undo_last_edit")) RecordWriteLooks(doc, name, x, json);
        // Decorations are applied to the handler's JSON in this order, with notices last.
        json = WithRefStatus(json, match);
        json = WithLayoutDelta(doc, json, before);
        json = WithSelectionTaken(json, taken);
        json = WithBalanceLine(doc, name, json);
        // The revision bumps only for edits other than lock_input and save; close gets no revision
        // field at all.
        if (name != "close") json = WithRevision(doc, json, bump: edits && name is not ("lock_input" or "save"));
        json = WithNotices(json);
        _ = given;
        return ToolSuccess(id, json);
    }

    /// <summary>선택한 문서에서 도는 도구의 처리기.</summary>
    private string ExecDocumentTool(HwpDocumentInfo doc, string name, JsonNode x) => name switch
    {
        "get_text" => ExecGetText(doc, x),
        "get_structure" => ExecGetStructure(doc),
        "inspect_rendered_layout" => ExecInspectRenderedLayout(doc, x),
        "get_document_layout" => ExecGetDocumentLayout(doc, x),
        "get_page_layout" => ExecGetPageLayout(doc, x),
        "set_header" => ExecSetHeader(doc, x),
        "check_report_layout" or "balance_check" => ExecBalanceCheck(doc, x),
        "balance_plan" => ExecBalancePlan(doc, x),
        "balance_apply" => ExecBalanceApply(doc, x),
        "report_layout_issue" => ExecReportLayoutIssue(doc, x),
        "get_styles" => ExecGetStyles(doc),
        "get_tables" => ExecGetTables(doc, x),
        "write_markdown" => ExecWriteMarkdown(doc, x),
        "insert_markdown" => ExecInsertMarkdown(doc, x),
        "write_text" => ExecWriteText(doc, x),
        "insert_after" => ExecInsertAfter(doc, x),
        "find_replace" => ExecFindReplace(doc, x),
        "get_selection" => ExecGetSelection(doc),
        "get_pictures" => ExecGetPictures(doc),
        "get_review_items" => ExecGetReviewItems(doc, x),
        "get_outline" => ExecGetOutline(doc, x),
        "get_outline_numbering" => ExecGetOutlineNumbering(doc),
        "set_outline_numbering" => ExecSetOutlineNumbering(doc, x),
        "reveal" => ExecReveal(doc, x),
        "get_page_numbers" => ExecGetPageNumbers(doc, x),
        "get_table_borders" => ExecGetTableBorders(doc, x),
        "set_table_borders" => ExecSetTableBorders(doc, x),
        "lock_input" => ExecLockInput(doc, x),
        "set_picture_row" => ExecSetPictureRow(doc, x),
        "set_review_color" => ExecSetReviewColor(doc, x),
        "compare_documents" => ExecCompareDocuments(doc, x),
        "get_cell_lines" => ExecGetCellLines(doc, x),
        "set_cell_text" => ExecSetCellText(doc, x),
        "get_paragraph_lines" => ExecGetParagraphLines(doc, x),
        "set_paragraph_text" => ExecSetParagraphText(doc, x),
        "get_sections" or "delete_section" => ExecSections(doc, name, x),
        "merge_section" => ExecMergeSection(doc, x),
        "delete_paragraph" => ExecDeleteParagraph(doc, x),
        "undo_last_edit" => ExecUndoLastEdit(doc, x),
        "set_char_shape" => ExecSetCharShape(doc, x),
        "replace_picture" => ExecReplacePicture(doc, x),
        "set_picture_size" => ExecSetPictureSize(doc, x),
        "delete_table_row" => ExecDeleteTableRow(doc, x),
        "insert_table_row" or "insert_table_column" or "delete_table_column" or "delete_table" => ExecTableLines(doc, name, x),
        "fit_table_columns" => ExecFitTableColumns(doc, x),
        "fit_row_heights" => ExecFitTableRows(doc, x),
        "set_row_heights" => ExecSetRowHeights(doc, x),
        "set_column_widths" => ExecSetColumnWidths(doc, x),
        "get_memos" => ExecGetMemos(doc, x),
        "add_memo" => ExecAddMemo(doc, x),
        "update_memo" => ExecUpdateMemo(doc, x),
        "delete_memo" => ExecDeleteMemo(doc, x),
        "set_paragraph_shape" => ExecSetParagraphShape(doc, x),
        "set_paragraph_style" => ExecSetParagraphStyle(doc, x),
        "copy_range" => ExecCopyRange(doc, x),
        "insert_file" => ExecInsertFile(doc, x),
        "insert_page_break" => ExecInsertPageBreak(doc, x),
        "get_paragraphs" => ExecGetParagraphs(doc, x),
        "set_table_data" => ExecSetTableData(doc, x),
        "set_cells" => ExecSetCells(doc, x),
        "clear_cells" => ExecClearCells(doc, x),
        "get_captions" => ExecGetCaptions(doc),
        "set_caption" => ExecSetCaption(doc, x),
        "get_paragraph_shape" => ExecGetParagraphShape(doc, x),
        "apply_hanging_indent" => ExecApplyHangingIndent(doc, x),
        "append_paragraph" => ExecAppendParagraph(doc, x),
        "insert_image" => ExecInsertImage(doc, x),
        "save" => ExecSave(doc, x),
        "close" => ExecClose(doc, x),
        "inspect_table_layout" => ExecInspectTableLayout(doc, x),
        "outline_plan" => ExecOutlinePlan(doc, x),
        "outline_adjust" => ExecOutlineAdjust(doc, x),
        "outline_level_style" => ExecOutlineLevelStyle(doc, x),
        "outline_window" => ExecOutlineWindow(doc),
        "outline_suggest" => ExecOutlineSuggest(doc, x),
        "outline_apply" => ExecOutlineApply(doc, x),
        "outline_restore" => ExecOutlineRestore(doc, x),
        _ => throw new ArgumentException($"Unknown tool '{name}'"),
    };

    /// <summary>get_status의 testBy: "test"면 이 세션의 호출을 시험으로 표시하고, ""면 푼다.</summary>
    private void StatusArgs(JsonNode args)
    {
        // Absent testBy leaves the session as is. Any string marks the purpose as stated, so
        // TestBy reports "purpose"; "test" marks the session as a test and any other value, such
        // as "", clears it.
        if ((string?)args["testBy"] is not { } testBy) return;
        _purposeSaid = true;
        _testSession = testBy == "test";
    }

    /// <summary>아직 알리지 않은 안내(사용자 멈춤·이어서, 옛 프록시, 오래 열어 둔 참조 문서)를 결과 개체에 붙인다.</summary>
    private string WithNotices(string json)
    {
        // Each notice is attached once: its told flag is set only after it has been added to a
        // result.
        var user = UserInterruptNotice();
        var proxy = _proxyNoticeTold ? null : ProxyNotice;
        var stale = StaleReferences();
        // With nothing to add, the result is returned without parsing.
        if (user is null && proxy is null && stale.Count == 0) return json;
        try
        {
            // A result that is not a JSON object is returned unchanged and no flag is set, so the
            // notices wait for a later call.
            if (JsonNode.Parse(json) is not JsonObject o) return json;
            if (user is not null)
            {
                o["userNotice"] = user;
                // Only the userEdits property of the serialized detail is copied in.
                if (UserInterruptDetail() is { } detail) o["userEdits"] = JsonSerializer.SerializeToNode(detail, _jsonOpts)?["userEdits"]?.DeepClone();
                _interruptTold = true;
            }
            if (proxy is not null)
            {
                o["proxyNotice"] = proxy;
                _proxyNoticeTold = true;
            }
            if (stale.Count > 0)
            {
                // With the 10-minute threshold the text reads "10분"; every listed reference is
                // then marked as reminded.
                o["referenceNotice"] = $"참조 문서 {string.Join(", ", stale.Select(r => r.Doc.FileName))}이(가) {ReferenceReminderAfter.TotalMinutes:0}분 넘게 열려 있습니다. 다 봤으면 close로 닫으세요.";
                foreach (var r in stale) r.Reminded = true;
            }
            return o.ToJsonString(_jsonOpts);
        }
        catch (JsonException) { return json; }
    }

    /// <summary>응답의 첫 text 내용(도구가 돌려준 JSON). 없으면 null.</summary>
    private static string? FirstText(string response)
    {
        // Path result.content[0].text; an error response without a result, or non-JSON, gives
        // null.
        try { return (string?)JsonNode.Parse(response)?["result"]?["content"]?[0]?["text"]; }
        catch (JsonException) { return null; }
    }

    /// <summary>첫 text 내용이 JSON 개체면 그 안에 한 칸을 더한다.</summary>
    private static string WithResultField(string response, string key, string value)
    {
        try
        {
            // The field is added only when the first text content itself parses as a JSON object;
            // anything else leaves the response unchanged.
            if (JsonNode.Parse(response) is not JsonObject root || root["result"]?["content"]?[0] is not JsonObject first
                || (string?)first["text"] is not { } text || JsonNode.Parse(text) is not JsonObject payload)
                return response;
            payload[key] = value;
            // The inner payload is written with _jsonOpts and stored back as a string; the outer
            // envelope is written with default options.
            first["text"] = payload.ToJsonString(_jsonOpts);
            return root.ToJsonString();
        }
        catch (JsonException) { return response; }
    }
}
