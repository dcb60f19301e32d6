using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

/// <summary>
/// JSON-RPC 2.0 앞단: 명명된 파이프에서 한 줄에 메시지 하나(BOM 없는 UTF-8)를 읽어 initialize·ping·
/// tools/list·tools/call에 답한다. 한 연결의 요청은 받은 차례대로 연결 스레드에서 처리하고,
/// 한글 작업만 STA 큐(<see cref="RunOnSta{T}"/>)로 넘긴다.
/// </summary>
public sealed partial class McpPipeServer
{
    /// <summary>패널의 공용 파이프 이름(인증 없음). 생성자가 requireAuth:false일 때 쓰는 이름과 같다.</summary>
    public const string PublicPipeBaseName = "jalvera-mcp";

    /// <summary>응답할 수 있는 MCP 프로토콜 판. 클라이언트가 이 가운데 하나를 청하면 그 판으로, 아니면 맨 뒤 판으로 답한다.</summary>
    private static readonly string[] ProtocolVersions = ["2024-11-05", "2025-03-26", "2025-06-18"];

    /// <summary>호스트가 붙인 연결 이름(8자리 16진). 패널의 파이프에는 없다.</summary>
    internal string? SessionId { get; set; }

    /// <summary>이 세션의 호출을 시험으로 표시한 까닭: purpose(proxy·get_status testBy가 밝힘), checkout(소스 폴더에서 시작). 실제 작업이면 null.</summary>
    private string? TestBy => !_testSession ? null : _purposeSaid ? "purpose" : _checkoutSession ? "checkout" : "purpose";

    /// <summary>프록시가 이 호스트보다 옛 판일 때 알릴 글. 없으면 null.</summary>
    private string? ProxyNotice => _proxyNotice;

    private bool _proxyNoticeTold;

    private void ListenLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                pipe.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
                OnLog?.Invoke("MCP 클라이언트 연결됨");
                // 패널의 파이프는 한 번에 한 연결 — 세션 상태(_authenticated·_client …)가 이 인스턴스에 있다.
                HandleClient(pipe);
                OnLog?.Invoke("MCP 클라이언트 연결 끊김");
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { if (ct.IsCancellationRequested) break; }
            catch (IOException ex)
            {
                if (ct.IsCancellationRequested) break;
                OnLog?.Invoke("MCP 파이프 오류: " + ex.Message);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("MCP 파이프 오류: " + ex.Message);
                // 파이프를 만들지 못하면 잠깐 쉬고 다시 건다.
                try { Task.Delay(500, ct).GetAwaiter().GetResult(); } catch (OperationCanceledException) { break; }
            }
            finally
            {
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>연결 하나를 끝날 때까지 읽는다. 요청 줄마다 응답 한 줄, 알림에는 답하지 않는다.</summary>
    private void HandleClient(Stream pipe)
    {
        var encoding = new UTF8Encoding(false);
        using var reader = new StreamReader(pipe, encoding, detectEncodingFromByteOrderMarks: false, -1, leaveOpen: true);
        var writer = new StreamWriter(pipe, encoding, -1, leaveOpen: true) { AutoFlush = true };
        lock (_writerLock) _currentWriter = writer;
        try
        {
            while (true)
            {
                string? line;
                try { line = reader.ReadLine(); }
                catch (IOException) { break; }
                catch (ObjectDisposedException) { break; }
                if (line == null) break;
                if (line.Length == 0) continue;

                var response = HandleLine(line);
                if (response == null) continue;
                lock (_writerLock)
                {
                    try { writer.WriteLine(response); }
                    catch (IOException ex) { OnLog?.Invoke("MCP 파이프 오류: " + ex.Message); break; }
                }
            }
        }
        finally
        {
            lock (_writerLock) _currentWriter = null;
            try { writer.Dispose(); } catch { }
            // 다음 연결은 다시 initialize해야 한다.
            _authenticated = false;
        }
    }

    /// <summary>
    /// 요청 한 줄을 처리해 응답 한 줄을 돌려준다. 알림(id 없음)이면 null.
    /// 숫자 아닌 id(프록시의 bckhwp-proxy-reinitialize-N 등)는 응답에 그대로 되돌려 준다.
    /// </summary>
    internal string? HandleLine(string line)
    {
        JsonObject? msg;
        try { msg = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { return RpcError(0, -32700, "Parse error", null); }
        if (msg == null) return RpcError(0, -32600, "Invalid Request", null);

        var idNode = msg["id"];
        var method = (string?)(msg["method"] as JsonValue);
        // 응답(메서드 없음)이나 알림(id 없음)에는 답하지 않는다.
        if (method == null) return idNode == null ? null : RpcError(0, -32600, "Invalid Request", idNode);
        if (idNode == null)
        {
            HandleNotification(method, msg["params"]);
            return null;
        }
        int id = idNode is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
        string response;
        try
        {
            response = method switch
            {
                "initialize" => HandleInitialize(id, idNode, msg["params"]),
                "ping" => RpcResult(id, new { }),
                "tools/list" => HandleToolsList(id),
                "tools/call" => HandleToolsCall(id, msg["params"]),
                _ => RpcError(id, -32601, "Method not found: " + method),
            };
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"MCP {method} 오류: {ex.Message}");
            response = RpcError(id, -32603, "Internal error: " + ex.Message);
        }
        return WithRequestId(response, id, idNode);
    }

    private void HandleNotification(string method, JsonNode? @params)
    {
        // notifications/initialized·notifications/cancelled 등은 기록만 한다.
        if (method == "notifications/initialized")
            OnLog?.Invoke("MCP 초기화 완료" + (_client is null ? "" : ": " + _client));
    }

    /// <summary>
    /// initialize: 프록시가 붙인 params._meta(bckhwpProxyRevision·bckhwpProxyVersion·bckhwpPurpose·
    /// bckhwpCheckout)로 세션을 표시하고, 서버 정보·도구 기능·사용 안내를 돌려준다.
    /// </summary>
    private string HandleInitialize(int id, JsonNode idNode, JsonNode? @params)
    {
        var meta = @params?["_meta"];
        var info = @params?["clientInfo"];
        var clientName = (string?)info?["name"];
        var clientVersion = (string?)info?["version"];
        _client = clientName is null ? null : clientVersion is null ? clientName : clientName + " " + clientVersion;
        _proxyRevision = (int?)meta?["bckhwpProxyRevision"] ?? 0;
        _proxyVersion = (string?)meta?["bckhwpProxyVersion"];
        _checkoutSession = (bool?)meta?["bckhwpCheckout"] ?? false;
        // BCKHWP_CALL_PURPOSE=test로 띄운 프록시는 시험이라고 밝힌 것이고, 소스 폴더에서 띄운 세션은
        // 저절로 시험으로 표시된다(get_status testBy로 바꿀 수 있음).
        _purposeSaid = (string?)meta?["bckhwpPurpose"] == "test";
        _testSession = _purposeSaid || _checkoutSession;
        // 프록시가 호스트 재시작 뒤 다시 보낸 initialize.
        _replayedInitialize = idNode is JsonValue iv && iv.TryGetValue<string>(out var sid)
            && sid.StartsWith("bckhwp-proxy-reinitialize-", StringComparison.Ordinal);
        _proxyNotice = _proxyRevision > 0 && _proxyRevision < McpHostIdentity.ProxyRevision
            ? $"MCP 프록시(TorneLin.exe)가 옛 판입니다(rev {_proxyRevision}, 호스트 rev {McpHostIdentity.ProxyRevision}). 사용자에게 MelnotorHWP를 다시 설치하거나 MCP 클라이언트를 다시 시작하라고 알려 주세요."
            : null;
        _proxyNoticeTold = false;
        _authenticated = true;
        var requested = (string?)@params?["protocolVersion"];
        var protocol = requested is not null && ProtocolVersions.Contains(requested) ? requested : ProtocolVersions[^1];
        McpCallLog.Session(SessionId ?? _pipeName, _replayedInitialize ? "reinitialize" : "initialize", new
        {
            client = _client,
            version = ServerVersion,
            proxyVersion = _proxyVersion,
            proxyRevision = _proxyRevision == 0 ? (int?)null : _proxyRevision,
            test = _testSession ? (bool?)true : null,
            testBy = TestBy,
        });
        OnLog?.Invoke($"MCP initialize: {_client ?? "(이름 없음)"}{(_replayedInitialize ? " (프록시 재연결)" : "")}");
        return RpcResult(id, new
        {
            protocolVersion = protocol,
            capabilities = new { tools = new { listChanged = false } },
            serverInfo = new { name = "MelnotorHWP", version = ServerVersion },
            instructions = ServerInstructions,
        });
    }

    private static string RpcResult(int id, object result)
        => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, _jsonOpts);

    private static string RpcError(int id, int code, string message)
        => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }, _jsonOpts);

    /// <summary>id를 알 수 없는 오류(해석 실패 등)는 JSON-RPC대로 id:null로, 아는 id는 그대로.</summary>
    private static string RpcError(int id, int code, string message, JsonNode? idNode)
        => new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNode?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString();

    /// <summary>도구가 돌려준 글(대개 JSON)을 tools/call 결과의 text 내용 하나로 싼다.</summary>
    private static string ToolSuccess(int id, string text)
        => RpcResult(id, new { content = new[] { new { type = "text", text } }, isError = false });

    /// <summary>처리기는 정수 id로 응답을 만든다 — 요청 id가 정수가 아니면 응답의 id를 요청 것으로 바꾼다.</summary>
    private static string WithRequestId(string response, int id, JsonNode idNode)
    {
        if (idNode is JsonValue v && v.TryGetValue<int>(out var n) && n == id) return response;
        if (JsonNode.Parse(response) is not JsonObject o) return response;
        o["id"] = idNode.DeepClone();
        return o.ToJsonString();
    }
}
