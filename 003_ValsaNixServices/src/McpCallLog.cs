using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalreRel.Mcp;

namespace ValsaNix.Services
{
    /// <summary>
    /// MCP 호출 로그(tool_call) 기록기.
    ///
    /// 파일 쓰기는 <see cref="McpLogs"/>가, 하루 롤업은 <see cref="McpToolStats"/>가 맡고,
    /// 여기는 호출 한 건을 <c>{ts, rt, session, …}</c> 모양으로 넣는 일만 한다.
    /// </summary>
    ///
    /// <remarks>
    /// tool_call과 session은 같은 mcp 로그에 들어간다.
    /// <para>
    /// 인자는 축약해 기록한다 — 경로·식별자·형식 계열 안전 키의 값은 그대로 두고, 그 밖의 문자열은
    /// 길이로, 배열은 개수로 줄인다.
    /// </para>
    /// </remarks>
    public static class McpCallLog
    {
        /// <summary>error에 남기는 상한.</summary>
        const int MaxErrorLength = 600;

        /// <summary>result에서 그대로 남기는 스칼라 키.</summary>
        static readonly HashSet<string> SafeResultKeys = new()
        {
            "file", "path", "out", "savedAs", "format", "pages", "count", "scope",
            "mode", "chars", "length", "matches", "replacements", "warning", "to", "from", "id", "ids",
            "nodeId", "documentId", "resultPath",
        };

        /// <summary>권한 거부 메시지의 접두어.</summary>
        static readonly Regex PermissionError = new(
            @"^(보호 모드|문서 목록에 없는|MCP 호출자에게 허용되지 않은|경로가 허용되지 않습니다|Host location fields|host_location requires|host_location window)",
            RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Messages that start with a document-closed or document-changed prefix are classed as
        /// "state", so they are not counted as tool faults.
        /// </summary>
        static readonly Regex StateError = new(@"^(문서가 닫혔거나|문서가 바뀌어)", RegexOptions.Compiled);
        static readonly Regex ConflictError = new(@"^eventToken does not match", RegexOptions.Compiled);
        static readonly Regex InputError = new(@"^(잘못된 id 형식입니다|Missing '|Failed to parse|잘못된 thumbnail:|unsupported path format|이 명령은 |read와 search|Closing이 |no active|nestedAllowed|사각 범위를|allowPage:|requires host_location|Invalid host_location|Edit operation not found|operationId must|operationId already belongs)", RegexOptions.Compiled);
        static readonly Regex InternalError = new(@"^(IOException|ExternalException|UnauthorizedAccessException)", RegexOptions.Compiled);
        static readonly Regex HancomError = new(@"Hancom edit operation .+ is |한컴 쓰기 연산|HWPWeb is not available|Access to action .+ was not allowed|Command not handled", RegexOptions.Compiled);
        static readonly Regex TimeoutError = new(@"(응답 시간 초과|initialize에 실패|initialize가 버전|클라이언트가 응답하지 않거나|언어 서비스가 응답하지)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a single-quoted or double-quoted span with no nested quote of the same kind.
        /// RedactQuoted uses it to replace quoted contents with their length.
        /// </summary>
        static readonly Regex Quoted = new(@"(\'[^\']*\'|""[^""]*"")", RegexOptions.Compiled);
        /// <summary>이 로그를 쓰는 런타임 구분.</summary>
        public static string Runtime { get; } = "gui";

        /// <summary>
        /// A key counts as safe when it ends in path, id or ids, ignoring case, or when it is one
        /// of the listed short names. For example "documentId" and "resultPath" are safe, but
        /// "text" is not.
        /// </summary>
        static bool SafeKey(string key)
        {
            var k = key.ToLowerInvariant();
            return k.EndsWith("path") || k.EndsWith("id") || k.EndsWith("ids") || k is
                "out" or "to" or "format" or "color" or "mode" or "kind" or "tool" or "variant";
        }

        /// <summary>
        /// 호출 인자를 기록 가능한 모양으로 줄인다.
        /// </summary>
        /// <remarks>
        /// 안전 키의 문자열과 스칼라 배열은 그대로 두고, 그 밖의 문자열은 길이로,
        /// 배열은 개수로 줄인다.
        /// </remarks>
        public static JsonNode? Shape(JsonNode? node, string key = "")
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonObject o:
                    var mapped = new JsonObject();
                    foreach (var (k, v) in o) mapped[k] = Shape(v, k);
                    return mapped;
                // A safe key keeps its array whole only when every element is a scalar. An array
                // holding objects or nested arrays is reduced to its count even under a safe key.
                case JsonArray a when SafeKey(key) && a.All(v => v is JsonValue):
                    return a.DeepClone();
                case JsonArray a:
                    return JsonValue.Create($"[{a.Count}]");
                // Only string values are shortened. Numbers and booleans fall through to default
                // and are cloned as they are. For example a five-character note becomes "5자".
                case JsonValue v when v.TryGetValue<string>(out var t):
                    return SafeKey(key) ? JsonValue.Create(t) : JsonValue.Create($"{t.Length}자");
                default:
                    return node.DeepClone();
            }
        }

        /// <summary>세션 경계(start/end)를 기록한다.</summary>
        public static void Session(string session, string @event, object? detail = null) =>
            McpLogs.WriteJson("mcp", new { ts = Now(), rt = Runtime, session, @event, detail });

        public static bool HarnessProcess { get; set; }

        /// <summary>
        /// 도구 호출 한 건을 기록한다.
        /// </summary>
        /// <param name="session">MCP 세션 이름.</param>
        /// <param name="client">클라이언트 이름.</param>
        /// <param name="tool">도구 이름.</param>
        /// <param name="arguments">원본 인자.</param>
        /// <param name="document">문서 스냅샷.</param>
        /// <param name="response">셸이 보낸 응답 줄.</param>
        /// <param name="elapsedMs">소요 시간(밀리초).</param>
        /// <param name="hancomOnError">
        /// 오류 응답일 때만 호출되는 한컴 창 정보 수집. 실패해도 로그는 남긴다.
        /// </param>
        /// <param name="errorType">도구가 붙인 예외 형식명. 오류 분류에 쓴다.</param>
        public static void ToolCall(string session, string client, string tool, JsonNode arguments,
            object? document, string response, long elapsedMs, Func<object?>? hancomOnError = null,
            string? errorType = null, string? testBy = null, string? idSource = null, IReadOnlyList<string>? coerced = null)
        {
            // The daily roll-up runs before the new entry is written, so the roll-up never sees
            // this call.
            McpToolStats.RollUpOncePerDay();
            long? sizeB = null;
            var ok = true;
            string? error = null;
            JsonObject? result = null;
            try
            {
                var root = JsonNode.Parse(response);
                if (root?["error"] is { } e)
                {
                    ok = false;
                    error = (string?)e["message"];
                }
                else
                {
                    // An error can arrive two ways: a protocol-level "error" object, or a result
                    // flagged isError. A missing isError counts as success.
                    ok = !((bool?)root?["result"]?["isError"] ?? false);
                    var text = (string?)root?["result"]?["content"]?[0]?["text"];
                    // sizeB is the UTF-8 byte count of the first content text. When there is no
                    // text it counts the whole response line. It stays null on a protocol error.
                    sizeB = System.Text.Encoding.UTF8.GetByteCount(text ?? response);
                    if (!ok) error = text;
                    else if (text is { Length: > 0 } && text[0] == '{' && JsonNode.Parse(text) is JsonObject payload)
                    {
                        result = new JsonObject();
                        foreach (var (key, value) in payload)
                            if (SafeResultKeys.Contains(key) && value is JsonValue)
                                result[key] = value.DeepClone();
                        // The warning text is replaced by true, so a warning is only flagged and
                        // its contents are not logged.
                        if (payload["warning"] is JsonValue)
                            result["warning"] = true;
                        // When no safe scalar keys are found, result is set to null so that the
                        // log does not hold an empty object.
                        if (result.Count == 0) result = null;
                    }
                }
            }
            catch { /* 응답을 읽지 못하면 지금까지 모은 값으로 남긴다. */ }
            // Quoted parts are redacted before classification and truncation, so neither one ever
            // sees user text inside quotes. The classifier patterns match on unquoted prefixes, so
            // redaction does not change the category.
            if (error is not null) error = RedactQuoted(error);

            // 예외 형식명과 메시지로 오류 계열을 나눈다.
            var producer = ok ? null : ClassifyError(errorType, error);
            // The limit is checked after redaction, so it applies to the shortened message. The
            // result is at most 600 characters plus an ellipsis.
            if (error is not null && error.Length > MaxErrorLength) error = error[..MaxErrorLength] + "…";

            object? hancom = null;
            if (!ok)
                try { hancom = hancomOnError?.Invoke(); } catch { }   // 부가 정보라 실패해도 로그는 남긴다
            McpLogs.WriteJson("mcp", new
            {
                ts = Now(), rt = Runtime, session,
                client, tool, document,
                args = Shape(arguments),
                coerced, idSource,
                ok, elapsedMs, sizeB, error, producer,
                errorType = ok ? null : errorType,
                result, hancom,
                @test = testBy is null ? null : (bool?)true, testBy,
            });
        }

        /// <summary>
        /// 오류 producer가 기능 결함이면 true. 입력/권한/상태 오류는 false —
        /// 실패이지 결함이 아니다.
        /// </summary>
        public static bool IsToolFault(string? kind) =>
            kind is "timeout" or "internal" or "hancom" or "other";

        /// <summary>
        /// 오류 메시지를 producer 구분으로 나눈다.
        /// </summary>
        /// <param name="type">예외 형식명.</param>
        /// <param name="message">오류 메시지.</param>
        public static string ClassifyError(string? type, string? message)
        {
            // The order of the checks decides ties. Timeout wins over everything else, and
            // permission, state and conflict are checked before any type-based category. A message
            // matching several patterns takes the first one.
            var m = message ?? "";
            if (type == "TimeoutException" || TimeoutError.IsMatch(m)) return "timeout";
            if (PermissionError.IsMatch(m)) return "permission";
            if (StateError.IsMatch(m)) return "state";
            if (ConflictError.IsMatch(m)) return "conflict";
            if (type is "NullReferenceException" or "ObjectDisposedException" or "InvalidCastException" or "KeyNotFoundException" or "IndexOutOfRangeException" or "JsonException" || InternalError.IsMatch(m)) return "internal";
            if (type is "ArgumentException" or "ArgumentNullException" or "ArgumentOutOfRangeException" or "FileNotFoundException" || InputError.IsMatch(m)) return "input";
            // An IOException type lands here only when its message did not already start with
            // "IOException", which is caught above as "internal".
            if (type is "COMException" or "IOException" || HancomError.IsMatch(m)) return "hancom";
            return "other";
        }

        /// <summary>
        /// 메시지의 인용 부분 내용을 길이로 바꾼다.
        /// </summary>
        /// <param name="message">메시지.</param>
        public static string RedactQuoted(string message) =>
            Quoted.Replace(message, m => $"{m.Value[0]}({m.Length - 2}자){m.Value[0]}");

        // 타임존 오프셋이 붙지 않은 로컬 시각.
        static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
    }
}
