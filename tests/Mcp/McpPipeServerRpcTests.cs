using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services;
using ValsaNix.Services.Balance;
using Xunit;
using ZalreRel.Mcp;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>
/// The MCP server's JSON-RPC front end, one request line at a time through HandleLine (the entry
/// the pipe transport calls for each line), on a server built as McpLocalHost builds a session.
/// The word-processor service is null: none of these paths reaches it.
/// Tool calls are logged by McpCallLog to %LocalAppData%/ZalreRel/JalveRa/logs by design.
/// </summary>
public sealed class McpPipeServerRpcTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("mcp-rpc-");
    private readonly List<string> _log = new();
    private readonly McpPipeServer _server;
    private HwpDocumentInfo? _selected;

    public McpPipeServerRpcTests()
    {
        _server = new McpPipeServer("", null!, () => _selected, d => _selected = d, false, null)
        {
            SessionId = Guid.NewGuid().ToString("N")[..8],
            OnLog = m => { lock (_log) _log.Add(m); },
        };
    }

    public void Dispose()
    {
        _server.Dispose();
        _dir.Delete(true);
    }

    private JsonNode? Send(object? id, string method, JsonNode? @params = null)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = @params };
        if (id is not null) request["id"] = JsonValue.Create(id);
        var line = _server.HandleLine(request.ToJsonString());
        return line is null ? null : JsonNode.Parse(line);
    }

    private JsonNode Call(string tool, JsonObject? arguments = null) =>
        Send(7, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments ?? new JsonObject() })!["result"]!;

    private static JsonNode Payload(JsonNode result) => JsonNode.Parse((string)result["content"]![0]!["text"]!)!;

    private static int Code(JsonNode? response) => (int)response!["error"]!["code"]!;

    private void Initialize(JsonObject? meta = null, object? id = null) =>
        Send(id ?? 1, "initialize", new JsonObject
        {
            ["protocolVersion"] = "2025-03-26",
            ["clientInfo"] = new JsonObject { ["name"] = "rpc-test", ["version"] = "1.0" },
            ["_meta"] = meta,
        });

    [Fact]
    public void Requests_are_refused_until_initialize_then_answered()
    {
        Assert.Equal(-32600, Code(Send(1, "tools/list")));
        Assert.Equal(-32600, Code(Send(2, "tools/call", new JsonObject { ["name"] = "get_tool_stats" })));
        var unparsable = JsonNode.Parse(_server.HandleLine("{not json")!)!;
        Assert.Equal(-32700, Code(unparsable));
        Assert.Null(unparsable["id"]);
        Assert.Null(Send(null, "notifications/initialized"));

        var init = Send(3, "initialize", new JsonObject
        {
            ["protocolVersion"] = "2025-03-26",
            ["clientInfo"] = new JsonObject { ["name"] = "rpc-test", ["version"] = "1.0" },
        })!;
        var result = init["result"]!;
        Assert.Equal(3, (int)init["id"]!);
        Assert.Equal("2025-03-26", (string?)result["protocolVersion"]);
        Assert.Equal("MelnotorHWP", (string?)result["serverInfo"]!["name"]);
        Assert.NotNull(result["capabilities"]!["tools"]);
        Assert.Contains("list_documents", (string?)result["instructions"]);
        // A version the server does not speak is answered with its newest one.
        var other = Send(4, "initialize", new JsonObject { ["protocolVersion"] = "1999-01-01" })!;
        Assert.Equal("2025-06-18", (string?)other["result"]!["protocolVersion"]);

        var tools = Send(5, "tools/list")!["result"]!["tools"]!.AsArray();
        var names = tools.Select(t => (string)t!["name"]!).ToList();
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.Contains("get_text", names);
        Assert.Contains("get_tool_stats", names);
        Assert.Contains("original_form_stage", names);
        Assert.DoesNotContain("hwp_get_text", names);
        // The balance spec is embedded under the names BalanceSpec reads, whatever the build's path
        // separator, so the profile enum lists the shipped profile and the version is read.
        Assert.All(typeof(BalanceSpec).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("balance", StringComparison.Ordinal)),
            n => Assert.Matches(@"^balance/(VERSION|profiles/[^/\\]+\.json)$", n));
        var profiles = tools.Single(t => (string?)t!["name"] == "balance_check")!["inputSchema"]!["properties"]!["profile"]!["enum"]!;
        Assert.Contains("report-altatia", profiles.AsArray().Select(n => (string?)n));
        Assert.NotNull(BalanceSpec.Profile("report-altatia"));
        Assert.NotEqual("0.0.0", BalanceSpec.Version);

        Assert.NotNull(Send(6, "ping")!["result"]);
        Assert.Equal(-32601, Code(Send(7, "resources/list")));
    }

    [Fact]
    public void Initialize_reads_the_proxy_meta_into_the_session()
    {
        // A session started from a source checkout is marked as a test without saying so.
        Initialize(new JsonObject { ["bckhwpCheckout"] = true });
        var status = Payload(Call("get_status"));
        Assert.Equal("checkout", (string?)status["testBy"]);
        Assert.Null(status["proxyNotice"]);

        // The proxy replays initialize after a host restart; an older proxy gets a notice once.
        var replay = Send("bckhwp-proxy-reinitialize-1", "initialize", new JsonObject
        {
            ["clientInfo"] = new JsonObject { ["name"] = "rpc-test" },
            ["_meta"] = new JsonObject
            {
                ["bckhwpProxyRevision"] = McpHostIdentity.ProxyRevision - 1,
                ["bckhwpProxyVersion"] = "0.9.0",
                ["bckhwpPurpose"] = "test",
            },
        })!;
        Assert.Equal("bckhwp-proxy-reinitialize-1", (string?)replay["id"]);
        lock (_log) Assert.Contains(_log, m => m.Contains("rpc-test") && m.Contains("프록시 재연결"));

        status = Payload(Call("get_status"));
        Assert.Equal("purpose", (string?)status["testBy"]);
        Assert.Equal(McpHostIdentity.ProxyRevision - 1, (int?)status["proxy"]!["proxyRevision"]);
        Assert.Equal("0.9.0", (string?)status["proxy"]!["proxyVersion"]);
        Assert.Contains("옛 판", (string?)status["proxyNotice"]);
        Assert.Null(Payload(Call("get_status"))["proxyNotice"]);

        // get_status testBy:"" clears the test mark.
        Assert.Null(Payload(Call("get_status", new JsonObject { ["testBy"] = "" }))["testBy"]);
    }

    [Fact]
    public void Tools_call_dispatches_file_tools_aliases_and_refuses_unknown_ones()
    {
        var path = Path.Combine(_dir.FullName, "form.hwpx");
        FormHwpx.Write(path, ["첫 문단", "둘째 문단"], 1, [FormHwpx.Run("칸 글")]);
        Initialize();

        // Deprecated name: the call reaches get_text (reading the saved .hwpx) and says so.
        var alias = Call("hwp_get_text", new JsonObject { ["path"] = path });
        Assert.False((bool)alias["isError"]!);
        var text = Payload(alias);
        Assert.Contains("첫 문단\n둘째 문단", (string?)text["text"]);
        Assert.Equal("HWPX", (string?)text["format"]);
        Assert.Equal("칸 글", (string?)text["tableCells"]![0]!["text"]);
        Assert.Contains("get_text", (string?)text["deprecated"]);

        // tables:false leaves the table cells out; paragraphs:true numbers the body paragraphs.
        var bodyOnly = Payload(Call("get_text", new JsonObject { ["path"] = path, ["tables"] = false }));
        Assert.Null(bodyOnly["tableCells"]);
        var numbered = Payload(Call("get_text", new JsonObject { ["path"] = path, ["paragraphs"] = true }));
        Assert.Equal("둘째 문단", (string?)numbered["paragraphs"]![1]!["text"]);

        // call_tool runs the named tool once, but not itself.
        var inner = Call("call_tool", new JsonObject { ["name"] = "get_text", ["arguments"] = new JsonObject { ["path"] = path } });
        Assert.Equal((string?)text["text"], (string?)Payload(inner)["text"]);
        Assert.True((bool)Call("call_tool", new JsonObject { ["name"] = "call_tool" })["isError"]!);

        var unknown = Call("no_such_tool");
        Assert.True((bool)unknown["isError"]!);
        Assert.Equal("UNKNOWN_TOOL", (string?)unknown["structuredContent"]!["error"]!["code"]);
        Assert.Equal(-32602, Code(Send(8, "tools/call", new JsonObject { ["arguments"] = new JsonObject() })));

        // A handler's exception becomes a tool error, not a protocol error.
        var missing = Call("get_text", new JsonObject { ["path"] = Path.Combine(_dir.FullName, "none.hwpx") });
        Assert.True((bool)missing["isError"]!);
        Assert.Contains("파일이 없습니다", (string?)missing["content"]![0]!["text"]);

        // A document tool without a selected document names the tools that run without one.
        var noDocument = Call("get_tables");
        Assert.Equal("NO_DOCUMENT", (string?)noDocument["structuredContent"]!["error"]!["code"]);
        var allowed = noDocument["structuredContent"]!["error"]!["detail"]!["allowedTools"]!.AsArray().Select(n => (string?)n).ToList();
        Assert.Contains("get_tool_stats", allowed);
        Assert.Contains("original_form_read", allowed);
    }

    [Fact]
    public void Read_tools_pass_the_edit_gate_and_a_balance_fix_takes_it()
    {
        // Another session holds the document: edits are refused, reads go on to their handlers.
        var leases = new List<string>();
        var reported = new List<string>();
        _selected = new HwpDocumentInfo(3, "/docs/a.hwpx", "a.hwpx", "/docs", 9);
        _server.HostCanEdit = _ => false;
        _server.HostEditRefusal = _ => "다른 세션이 편집 중입니다.";
        _server.HostAcquireEdit = _ => leases.Add("acquired");
        _server.HostReportError = reported.Add;
        Initialize();
        string? ErrorCode(string tool, JsonObject arguments) =>
            (string?)Call(tool, arguments)["structuredContent"]?["error"]?["code"];

        foreach (var read in new[] { "get_paragraph_lines", "get_document_layout", "inspect_rendered_layout", "balance_check" })
            Assert.NotEqual("READ_ONLY", ErrorCode(read, new JsonObject { ["list"] = 0, ["paragraph"] = 0 }));
        Assert.Empty(leases);
        // A read that fails in its handler reaches the host's last-error line.
        Assert.Contains(reported, m => m.StartsWith("get_paragraph_lines: ", StringComparison.Ordinal));

        // fix deletes paragraphs, so the call is gated as an edit.
        Assert.Equal("READ_ONLY", ErrorCode("balance_check", new JsonObject { ["fix"] = new JsonArray("BL011") }));
        Assert.Single(leases);
    }

    [Fact]
    public void Get_tool_stats_counts_the_calls_this_session_logged()
    {
        // The statistics read the day's call log, so the calls are told apart by a client name of their own.
        var client = "stats-" + Guid.NewGuid().ToString("N")[..8];
        Send(1, "initialize", new JsonObject { ["clientInfo"] = new JsonObject { ["name"] = client } });
        var file = Path.Combine(_dir.FullName, "a.hwpx");
        FormHwpx.Write(file, ["글"], 1, [FormHwpx.Run("")]);
        var missing = new JsonObject { ["path"] = Path.Combine(_dir.FullName, "none.hwpx") };
        Call("get_text", missing);
        Call("get_text", missing.DeepClone().AsObject());
        Call("check_file", new JsonObject { ["path"] = file });

        var stats = Payload(Call("get_tool_stats", new JsonObject { ["client"] = client }));
        Assert.Equal(3, (int)stats["total"]!["calls"]!);
        var getText = stats["tools"]!.AsArray().Single(t => (string?)t!["tool"] == "get_text")!["figures"]!;
        Assert.Equal(2, (int)getText["calls"]!);
        Assert.Equal(0, (double)getText["successRate"]!);
        Assert.Equal(2, (int)getText["errors"]!["input"]!);
        Assert.Equal(0, (double)getText["toolFaultRate"]!);
        // The first failure was called again within two minutes, the second was not.
        Assert.Equal(0.5, (double)getText["retryAfterFailure"]!);
        var checkFile = stats["tools"]!.AsArray().Single(t => (string?)t!["tool"] == "check_file")!["figures"]!;
        Assert.Equal(1, (double)checkFile["successRate"]!);
        Assert.Contains("get_status", stats["unused"]!.AsArray().Select(n => (string?)n));
    }

    [Fact]
    public void The_pipe_transport_answers_one_line_per_request()
    {
        var name = "mcp-test-" + Guid.NewGuid().ToString("N")[..8];
        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var serving = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            _server.ServeConnection(pipe, new BlockingCollection<Action>());
        });
        using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly))
        {
            client.Connect(5000);
            var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client, new UTF8Encoding(false), false);
            writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"pipe-test\"}}}");
            writer.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            writer.WriteLine("");
            writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}");
            var first = reader.ReadLine()!;
            Assert.False(first.StartsWith('\uFEFF'));
            Assert.Equal("MelnotorHWP", (string?)JsonNode.Parse(first)!["result"]!["serverInfo"]!["name"]);
            // The notification and the empty line get no answer: the next line answers the ping.
            Assert.Equal(2, (int)JsonNode.Parse(reader.ReadLine()!)!["id"]!);
        }
        Assert.True(serving.Wait(5000));
        // A new connection has to initialize again.
        Assert.Equal(-32600, Code(Send(3, "tools/list")));
    }
}
