using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.ViewModels;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

/// <summary>
/// 패널 도우미의 에이전트: 호스트의 MCP 도구(select_document, outline_*, reveal, get_selection,
/// set_cell_text, set_paragraph_text …)를 부르는 MCP 클라이언트이며, 셀박스 LLM과 차례를 주고받는다.
/// </summary>
/// <remarks>
/// 호스트(트레이의 <see cref="McpLocalHost"/>)의 파이프에 한 세션을 열고, 줄마다 JSON-RPC 하나를
/// 주고받는다. 호출은 한 번에 하나씩 — 세션의 문서 선택이 호출 사이에 섞이지 않는다.
/// </remarks>
public sealed partial class AssistantAgent : IAsyncDisposable
{
    /// <summary>한 요청에서 AI와 주고받는 차례의 상한 — 도구만 부르며 끝나지 않는 답을 끊는다.</summary>
    private const int MaxRounds = 24;
    private const int ConnectTimeoutMs = 3000;
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>문서를 고치는 도구의 이름 앞부분. 그 밖의 도구는 읽기만 한다고 본다.</summary>
    private static readonly string[] EditPrefixes =
    [
        "set_", "write_", "insert_", "delete_", "append_", "add_", "update_", "clear_", "copy_", "replace_",
        "merge_", "fit_", "apply_", "undo_", "find_replace", "create_document", "balance_apply",
        "outline_adjust", "outline_apply", "outline_level_style", "outline_restore",
    ];

    private readonly string _clientName;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private JsonArray? _tools;
    private int _nextId;

    /// <summary>한 요청의 결과: 마지막 답, 부른 도구들, 답한 모델.</summary>
    public sealed record Result(string Answer, IReadOnlyList<AgentStep> Steps, string? Model);

    /// <param name="cwd">세션을 연 작업 폴더(부르는 쪽은 null을 넘긴다).</param>
    /// <param name="clientName">호스트의 호출 기록에 남는 클라이언트 이름.</param>
    public AssistantAgent(string? cwd, string clientName)
    {
        _clientName = clientName;
    }

    public static bool IsEdit(string tool) => EditPrefixes.Any(p => tool.StartsWith(p, StringComparison.Ordinal));

    private static JsonObject SelectArgs(HwpDocumentInfo doc) =>
        new() { ["documentId"] = doc.DocumentId, ["appProcessId"] = doc.AppProcessId };

    /// <summary>이 세션이 다룰 문서를 고른다. 고르지 못하면 호스트의 말로 InvalidOperationException.</summary>
    public async Task SelectAsync(HwpDocumentInfo doc, CancellationToken cancel)
    {
        var (text, error) = await CallToolAsync("select_document", SelectArgs(doc), cancel);
        if (error) throw new InvalidOperationException(text);
    }

    /// <summary>도구 하나를 부른다. 돌려준 글과, 도구가 실패를 알렸는지.</summary>
    public async Task<(string Text, bool Error)> CallToolAsync(string tool, JsonObject args, CancellationToken cancel = default)
    {
        var reply = await RequestAsync("tools/call",
            new JsonObject { ["name"] = tool, ["arguments"] = args.DeepClone() }, cancel);
        return ToolText(reply);
    }

    /// <summary>tools/call의 답을 글과 실패 여부로 푼다: 결과 글(content의 text들)이나 JSON-RPC 오류의 말.</summary>
    internal static (string Text, bool Error) ToolText(JsonObject reply)
    {
        if (reply["error"] is { } error)
            return ((string?)error["message"] ?? error.ToJsonString(), true);
        var result = reply["result"];
        var text = string.Join("\n", (result?["content"] as JsonArray ?? [])
            .Select(c => (string?)c?["text"]).OfType<string>());
        return (text, (bool?)result?["isError"] == true);
    }

    /// <summary>
    /// 요청 하나에 답한다: 문서를 고르고, 대화와 호스트 도구를 셀박스 LLM에 보내며, 답이 부른 도구를
    /// 그 문서에서 실행해 돌려주기를 도구 부름이 없는 답이 올 때까지 되풀이한다.
    /// </summary>
    public async Task<Result> RunAsync(HwpDocumentInfo doc, string place, IReadOnlyList<(string Role, string Text)> history,
        string request, Action<AgentStep> onStep, CancellationToken cancel)
    {
        var steps = new List<AgentStep>();
        void Step(AgentStep step)
        {
            steps.Add(step);
            onStep(step);
        }

        var select = SelectArgs(doc);
        var (selected, refused) = await CallToolAsync("select_document", select, cancel);
        if (refused) throw new InvalidOperationException(selected);
        Step(new AgentStep("→ " + (string.IsNullOrEmpty(doc.FileName) ? "새 문서" : doc.FileName), select, selected, false, false));

        var tools = await ToolsAsync(cancel);
        var messages = new JsonArray { Message("system", Prompt(doc, place)) };
        foreach (var (role, text) in history) messages.Add(Message(role, text));
        messages.Add(Message("user", request));
        string? model = null;
        for (var round = 0; round < MaxRounds; round++)
        {
            var reply = await CellBoxLlm.ChatAsync(messages, tools, cancel: cancel);
            model = reply.Model ?? model;
            messages.Add(reply.Message);
            if (reply.ToolCalls is not { Count: > 0 } calls)
                return new Result(reply.Text.Trim(), steps, model);
            foreach (var call in calls)
            {
                cancel.ThrowIfCancellationRequested();
                var (id, name, args, invalid) = ReadCall(call);
                var (text, error) = invalid is not null ? (invalid, true) : await CallToolAsync(name, args!, cancel);
                Step(new AgentStep(name, args, text, IsEdit(name), error));
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = id, ["content"] = text });
            }
        }
        return new Result($"도구를 {MaxRounds}차례 넘게 부르고도 답을 마치지 못해 멈췄습니다. 요청을 나누어 다시 보내 주세요.", steps, model);
    }

    /// <summary>
    /// AI 답의 도구 부름 하나(OpenAI 모양: <c>{id, function:{name, arguments}}</c>)를 읽는다.
    /// arguments는 JSON 글이며, 비었으면 빈 인자다. 읽지 못하면 Error에 그 까닭을 담는다.
    /// </summary>
    internal static (string Id, string Name, JsonObject? Args, string? Error) ReadCall(JsonNode? call)
    {
        var id = (string?)call?["id"] ?? "";
        var function = call?["function"];
        var name = (string?)function?["name"] ?? "";
        if (name.Length == 0) return (id, "?", null, "도구 이름이 없습니다.");
        var raw = function!["arguments"];
        if (raw is JsonObject given) return (id, name, (JsonObject)given.DeepClone(), null);
        if (raw is not null && !(raw is JsonValue value && value.TryGetValue<string>(out _)))
            return (id, name, null, "도구 인자는 JSON 객체여야 합니다.");
        var text = (string?)raw;
        if (string.IsNullOrWhiteSpace(text)) return (id, name, new JsonObject(), null);
        try
        {
            return JsonNode.Parse(text) is JsonObject args
                ? (id, name, args, null)
                : (id, name, null, "도구 인자는 JSON 객체여야 합니다.");
        }
        catch (JsonException ex)
        {
            return (id, name, null, "도구 인자를 읽지 못했습니다: " + ex.Message);
        }
    }

    private static JsonObject Message(string role, string text) => new() { ["role"] = role, ["content"] = text };

    private static string Prompt(HwpDocumentInfo doc, string place) =>
        "당신은 MelnotorHWP의 JalveRa 도우미입니다. 사용자가 고른 한글 문서 하나를 도구로 읽고, 요청이 분명하면 그 문서를 직접 고칩니다.\n"
        + $"문서: {(string.IsNullOrEmpty(doc.FileName) ? "(새 문서)" : doc.FileName)}"
        + (string.IsNullOrEmpty(doc.FullName) ? "" : $" ({doc.FullName})") + "\n"
        + $"지금 한글 커서: {place}\n"
        + "이 문서는 이미 골라 두었으니 다른 문서를 고르거나 열지 마세요. 고치기 전에 읽어서 지금 글을 확인하고, "
        + "set_paragraph_text·set_cell_text에는 고치기 전 글을 expectedText로 주세요. 답은 한국어로 짧게 하세요.";

    /// <summary>호스트가 내놓는 도구를 LLM의 함수 모양으로 바꿔 둔다. 문서 고르기는 에이전트가 맡으므로 뺀다.</summary>
    private async Task<JsonArray> ToolsAsync(CancellationToken cancel)
    {
        if (_tools is not null) return _tools;
        var reply = await RequestAsync("tools/list", new JsonObject(), cancel);
        if (reply["error"] is { } error)
            throw new InvalidOperationException("호스트가 도구 목록을 주지 않았습니다: " + (string?)error["message"]);
        var tools = new JsonArray();
        foreach (var tool in reply["result"]?["tools"] as JsonArray ?? [])
        {
            if ((string?)tool?["name"] is not { Length: > 0 } name || name == "select_document") continue;
            tools.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = name,
                    ["description"] = (string?)tool["description"] ?? "",
                    ["parameters"] = tool["inputSchema"]?.DeepClone() ?? new JsonObject { ["type"] = "object" },
                },
            });
        }
        return _tools = tools;
    }

    /// <summary>요청 하나를 보내고 같은 id의 답을 받는다. 연결이 없으면 먼저 연다.</summary>
    private async Task<JsonObject> RequestAsync(string method, JsonObject parameters, CancellationToken cancel)
    {
        await _gate.WaitAsync(cancel);
        try
        {
            if (_pipe is not { IsConnected: true }) await ConnectAsync(cancel);
            try
            {
                return await ExchangeAsync(method, parameters, cancel);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // 답을 기다리다 멈추면 파이프에 남은 답이 다음 호출과 엇갈리므로 세션을 닫는다 — 다음 호출이 새로 연다.
                Close();
                if (ex is ObjectDisposedException) throw new IOException("호스트와의 연결이 끊겼습니다.", ex);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ConnectAsync(CancellationToken cancel)
    {
        Close();
        var pipe = new NamedPipeClientStream(".", McpHostIdentity.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, cancel);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
        _pipe = pipe;
        _reader = new StreamReader(pipe, Utf8, false, -1, leaveOpen: true);
        _writer = new StreamWriter(pipe, Utf8, -1, leaveOpen: true) { AutoFlush = true };
        var init = new JsonObject
        {
            ["protocolVersion"] = "2024-11-05",
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = _clientName, ["version"] = typeof(AssistantAgent).Assembly.GetName().Version?.ToString() },
        };
        var reply = await ExchangeAsync("initialize", init, cancel);
        if (reply["error"] is { } error)
        {
            Close();
            throw new InvalidOperationException("호스트가 세션을 열지 않았습니다: " + (string?)error["message"]);
        }
        await _writer.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" }.ToJsonString());
    }

    private async Task<JsonObject> ExchangeAsync(string method, JsonObject parameters, CancellationToken cancel)
    {
        var id = ++_nextId;
        await _writer!.WriteLineAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters,
        }.ToJsonString().AsMemory(), cancel);
        while (true)
        {
            var line = await _reader!.ReadLineAsync(cancel)
                ?? throw new IOException("호스트가 연결을 닫았습니다.");
            JsonObject? message;
            try { message = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { continue; }
            if (message is null) continue;
            if (message["method"] is not null)
            {
                // 호스트의 알림은 넘기고, 호스트가 묻는 요청에는 ping만 답한다.
                if (message["id"] is { } asked)
                    await _writer.WriteLineAsync(((string?)message["method"] == "ping"
                        ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = asked.DeepClone(), ["result"] = new JsonObject() }
                        : new JsonObject
                        {
                            ["jsonrpc"] = "2.0", ["id"] = asked.DeepClone(),
                            ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "method not found" },
                        }).ToJsonString());
                continue;
            }
            // id가 다른 답은 이 요청의 것이 아니므로 건너뛴다.
            if (message["id"] is JsonValue v && v.TryGetValue<int>(out var got) && got == id)
                return message;
        }
    }

    private void Close()
    {
        // 읽개·쓰개는 파이프를 열어 둔 채 만든 것이라 파이프만 닫는다(끊긴 파이프에 남은 글을 밀어 넣지 않게).
        _pipe?.Dispose();
        _reader = null;
        _writer = null;
        _pipe = null;
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { Close(); }
        finally { _gate.Release(); }
    }
}
