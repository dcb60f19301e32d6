/*
 * Tests two named-pipe channels by exchanging single JSON lines. The agent pipe "JalveRa" is
 * checked for refusals in order: missing fields, no session, a token that differs even by case, an
 * unknown command and broken JSON. It must answer get_status once the session token matches, and
 * its log must never show the token. The control channel is served under a random name, and a
 * handler that throws must still produce an answer. Sending with no listener must end in null.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>The panel's two small pipes: the agent bridge (AgentPipeServer) and the control channel (AppControl).</summary>
public sealed class ControlPipeTests
{
    [Fact]
    public void Agent_pipe_answers_only_the_session_token()
    {
        // The service is never reached: get_status answers from the session's document.
        (string? Token, HwpDocumentInfo? Doc) session = (null, null);
        var log = new List<string>();
        // The lambda captures the local tuple, so reassigning session further down changes what
        // the running server sees without restarting it.
        using var server = new AgentPipeServer(null!, () => session) { OnLog = m => { lock (log) log.Add(m); } };
        server.Start();
        try
        {
            using var client = new NamedPipeClientStream(".", "JalveRa", PipeDirection.InOut);
            client.Connect(5000);
            // UTF8Encoding(false) writes no byte-order mark ahead of the first request, "\n" ends
            // each line, and AutoFlush sends every line before ReadLine blocks waiting for its
            // answer.
            var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client, new UTF8Encoding(false));
            // Each request gets exactly one answer line, so Ask pairs them in order; a server that
            // skipped an answer would shift every later assertion.
            JsonNode Ask(string line) { writer.WriteLine(line); return JsonNode.Parse(reader.ReadLine()!)!; }
            string? Error(JsonNode answer) { Assert.False((bool)answer["ok"]!); return (string?)answer["error"]; }

            Assert.Equal("missing token or command", Error(Ask("{\"command\":\"get_status\"}")));
            Assert.Equal("missing token or command", Error(Ask("{\"token\":\"s3cret\"}")));
            // Both fields are present but the session is still null, so this refusal comes before
            // any token comparison.
            Assert.Equal("no active session", Error(Ask("{\"token\":\"s3cret\",\"command\":\"get_status\"}")));

            session = ("s3cret", new HwpDocumentInfo(4, "/docs/form.hwpx", "form.hwpx", "/docs", 77));
            // Token matching is case-sensitive: "S3CRET" is refused while "s3cret" is accepted
            // below.
            Assert.Equal("invalid token", Error(Ask("{\"token\":\"S3CRET\",\"command\":\"get_status\"}")));
            Assert.Equal("unknown command: delete_all", Error(Ask("{\"token\":\"s3cret\",\"command\":\"delete_all\"}")));
            Assert.NotNull(Error(Ask("{not json")));

            var status = Ask("{\"token\":\"s3cret\",\"command\":\"get_status\"}");
            Assert.True((bool)status["ok"]!);
            Assert.Equal("form.hwpx", (string?)status["result"]!["file_name"]);
            Assert.Equal(77, (int)status["result"]!["hwp_pid"]!);
            Assert.Contains("find_replace", status["result"]!["capabilities"]!.AsArray().Select(n => (string?)n));
        }
        finally { server.Stop(); }
        // The log shows requests with the token masked.
        lock (log)
        {
            Assert.Contains(log, m => m.Contains("\"token\":\"***\""));
            Assert.DoesNotContain(log, m => m.Contains("s3cret"));
        }
    }

    [Fact]
    public void App_control_carries_one_request_and_its_answer()
    {
        // The GUID suffix gives each run its own pipe name, so parallel or leftover servers cannot
        // answer.
        var name = "app-test-" + Guid.NewGuid().ToString("N")[..8];
        using var cancel = new CancellationTokenSource();
        AppControl.Serve(name, request => (string?)request["command"] == "status"
                ? Task.FromResult(new JsonObject { ["ok"] = true, ["echo"] = request["file"]?.DeepClone() })
                : throw new InvalidOperationException("알 수 없는 명령"),
            cancel.Token);
        try
        {
            var answer = AppControl.Send(name, new JsonObject { ["command"] = "status", ["file"] = "양식.hwpx" }, 5000);
            Assert.True((bool)answer!["ok"]!);
            Assert.Equal("양식.hwpx", (string?)answer["echo"]);

            // A handler's failure is answered, not dropped.
            var failed = AppControl.Send(name, new JsonObject { ["command"] = "nope" }, 5000);
            // The thrown exception's message comes back as "error" with ok false.
            Assert.False((bool)failed!["ok"]!);
            Assert.Equal("알 수 없는 명령", (string?)failed["error"]);
        }
        finally { cancel.Cancel(); }

        // No panel listening: Send gives up within its time and returns null.
        Assert.Null(AppControl.Send("app-test-" + Guid.NewGuid().ToString("N")[..8], new JsonObject { ["command"] = "show" }, 300));
    }
}
