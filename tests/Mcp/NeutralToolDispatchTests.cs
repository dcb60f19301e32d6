using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;
using MelnotorHWP.Tests.Hwpx;
using ValsaNix.Models;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>
/// tools/call reaches the handler of each platform-neutral tool, through HandleLine on a server
/// built as McpLocalHost.Serve builds a session (no word-processor service, no document selected).
/// Without Start or ServeConnection the server has no STA queue, as on Linux, where no STA thread
/// starts: a tool that needs it gives its tool-level error. Tool calls are logged by McpCallLog to
/// %LocalAppData%/ZalreRel/JalveRa/logs by design; get_recent_log and get_form_corrections read
/// from there.
/// </summary>
public sealed class NeutralToolDispatchTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("mcp-neutral-");
    private readonly McpPipeServer _server;
    private HwpDocumentInfo? _selected;

    public NeutralToolDispatchTests()
    {
        _server = new McpPipeServer("", null!, () => _selected, d => _selected = d, false, null)
        {
            SessionId = Guid.NewGuid().ToString("N")[..8],
        };
        Send("initialize", new JsonObject { ["clientInfo"] = new JsonObject { ["name"] = "neutral-test" } });
    }

    public void Dispose()
    {
        _server.Dispose();
        _dir.Delete(true);
    }

    private string PathOf(string name) => Path.Combine(_dir.FullName, name);

    private JsonNode Send(string method, JsonNode? @params) =>
        JsonNode.Parse(_server.HandleLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = @params }.ToJsonString())!)!;

    private JsonNode Call(string tool, JsonObject arguments) =>
        Send("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments })["result"]!;

    /// <summary>The handler's own JSON, after asserting the call succeeded.</summary>
    private JsonNode Ok(string tool, JsonObject arguments)
    {
        var result = Call(tool, arguments);
        Assert.False((bool)result["isError"]!, (string?)result["content"]![0]!["text"]);
        return JsonNode.Parse((string)result["content"]![0]!["text"]!)!;
    }

    /// <summary>The tool-level error text, after asserting the call failed as a tool (not as a protocol error).</summary>
    private string Refused(string tool, JsonObject arguments)
    {
        var result = Call(tool, arguments);
        Assert.True((bool)result["isError"]!);
        return (string)result["content"]![0]!["text"]!;
    }

    [Fact]
    public void File_tools_reach_their_handlers_without_a_document()
    {
        // check_file: an HWPX saved as .hwp is found out by its header and, with fix, renamed.
        var misnamed = HwpxFile.Write(PathOf("old.hwp"), HwpxFile.First("첫") + HwpxFile.P("본문 글", charPr: 1) + HwpxFile.Table(["가", "나"]));
        var check = Ok("check_file", new JsonObject { ["path"] = misnamed, ["fix"] = true });
        Assert.Equal(("HWPX", false), ((string?)check["format"], (bool)check["matches"]!));
        var old = PathOf("old.hwpx");
        Assert.Equal(old, (string?)check["renamedTo"]);
        Assert.True(File.Exists(old) && !File.Exists(misnamed));

        // compare_documents with two files runs without a selected document; with one it needs the open one.
        var @new = HwpxFile.Write(PathOf("new.hwpx"), HwpxFile.First("첫") + HwpxFile.P("본문 글 고침", charPr: 1) + HwpxFile.Table(["가", "다"]));
        var compared = Ok("compare_documents", new JsonObject { ["path"] = old, ["otherPath"] = @new });
        Assert.Equal(("old.hwpx", "new.hwpx", 2), ((string?)compared["oldLabel"], (string?)compared["newLabel"], (int)compared["count"]!));
        Assert.Equal(new[] { ("본문 글", "본문 글 고침"), ("나", "다") },
            compared["changes"]!.AsArray().Select(c => ((string?)c!["before"], (string?)c["after"])));
        Assert.Equal("NO_DOCUMENT", (string?)Call("compare_documents", new JsonObject { ["path"] = old })["structuredContent"]!["error"]!["code"]);

        // get_layout_context is still advertised, so it runs itself rather than its replacement, and passes the cell on.
        var context = Ok("get_layout_context", new JsonObject { ["path"] = old, ["paragraphIndex"] = 0, ["tableIndex"] = 0, ["cellIndex"] = 1 });
        Assert.Equal(("나", 0, 1), ((string?)context["text"], (int?)context["tableIndex"], (int?)context["cellIndex"]));
        Assert.Equal(17500 / 75.0, (double)context["style"]!["widthPx"]!, 3);

        // get_recent_log returns the calls just logged for this session, filtered by tool.
        var log = Ok("get_recent_log", new JsonObject { ["tool"] = "check_file", ["limit"] = 200 });
        var entries = log["entries"]!.AsArray();
        Assert.All(entries, e => Assert.Equal("check_file", (string?)e!["tool"]));
        Assert.Contains(entries, e => (string?)e!["session"] == _server.SessionId && (bool)e["ok"]! && (bool?)e["args"]!["fix"] == true);

        // get_form_corrections clamps days to its range and filters by form.
        var corrections = Ok("get_form_corrections", new JsonObject { ["days"] = 999, ["form"] = "t0-" + Guid.NewGuid().ToString("N") });
        Assert.Equal((365, 0), ((int)corrections["days"]!, (int)corrections["total"]!));
        Assert.Empty(corrections["recent"]!.AsArray());
        // A style correction on a paragraph with no role counts under an empty role.
        var saved = Environment.GetEnvironmentVariable("JALVERA_FORM_CORRECTIONS_DIR");
        Environment.SetEnvironmentVariable("JALVERA_FORM_CORRECTIONS_DIR", _dir.FullName);
        try
        {
            File.WriteAllText(PathOf($"{DateTime.Now:yyyy-MM}.jsonl"), new JsonObject { ["at"] = DateTime.Now, ["form"] = "t0-x", ["kind"] = "style",
                ["changes"] = new JsonArray(new JsonObject { ["field"] = "bold", ["from"] = "false", ["to"] = "true" }) }.ToJsonString() + "\n");
            var roles = Ok("get_form_corrections", new JsonObject { ["form"] = "t0-x" })["top"]!.AsArray().Single()!["roles"]!;
            Assert.Equal(1, (int)roles[""]!);
        }
        finally { Environment.SetEnvironmentVariable("JALVERA_FORM_CORRECTIONS_DIR", saved); }

        // resolve_ref looks the ID up on this PC and says so when it is not there.
        Assert.StartsWith("이 PC에 저장된 문단 ID가 아닙니다: h3k_p07_9mbr:45(본문)",
            Refused("resolve_ref", new JsonObject { ["refId"] = "h3k_p07_9mbr:45(본문)" }));

        // edit_operation reads the host's shared tracker, whatever form the operation's GUID is given in.
        var tracker = new McpEditOperationTracker();
        var (receipt, _) = tracker.Begin(null, 4, "find_replace", "fp");
        tracker.Complete(receipt.OperationId, true);
        _server.EditOperations = tracker;
        var operation = Ok("edit_operation", new JsonObject { ["operationId"] = Guid.Parse(receipt.OperationId).ToString("D") });
        Assert.Equal(("completed", true, "find_replace", 4),
            ((string?)operation["state"], (bool?)operation["executed"], (string?)operation["kind"], (int)operation["documentId"]!));
        Assert.Equal("Edit operation not found", Refused("edit_operation", new JsonObject { ["operationId"] = Guid.NewGuid().ToString() }));
    }

    [Fact]
    public void Original_form_tools_run_a_session_as_far_as_the_platform_lets()
    {
        var form = PathOf("form.hwpx");
        FormHwpx.Write(form, ["신청서"], 2, [FormHwpx.Run("성명")], [FormHwpx.Run("")], [FormHwpx.Run("□ 예 □ 아니오")], [FormHwpx.Run("기간: (    ) 개월")]);
        var sessions = (ConcurrentDictionary<string, OriginalFormSession>)typeof(McpPipeServer)
            .GetField("_originalForms", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_server)!;

        // original_form_open reads the form on the STA queue (the reader refuses any other thread),
        // so here it fails as a tool and leaves no session behind.
        Refused("original_form_open", new JsonObject { ["path"] = form });
        Assert.Empty(sessions);

        // Below the queue: the session open would make, its snapshot marked as the COM check would.
        var session = new OriginalFormSession(new OriginalFormReader().ReadStructure(form) with { ComVerified = true });
        sessions[session.Id] = session;
        var id = session.Id;
        var snap = session.SnapshotId;

        var read = Ok("original_form_read", new JsonObject { ["sessionId"] = id, ["kind"] = "empty" });
        Assert.Equal((snap, 4), ((string?)read["snapshotId"], (int)read["targetCount"]!));
        Assert.Equal("t0:c1", (string?)Assert.Single(read["targets"]!.AsArray())!["id"]);

        var staged = Ok("original_form_stage", new JsonObject
        {
            ["sessionId"] = id, ["snapshotId"] = snap, ["targetId"] = "t0:c1", ["mode"] = "insert-empty", ["expectedText"] = "", ["text"] = "홍길동",
        });
        Assert.Equal("valid", (string?)staged["status"]);
        var rejected = Ok("original_form_stage", new JsonObject
        {
            ["sessionId"] = id, ["snapshotId"] = snap, ["targetId"] = "t0:c0", ["mode"] = "edit", ["expectedText"] = "이름", ["text"] = "성명(한글)",
        });
        Assert.Equal("rejected", (string?)rejected["status"]);
        Assert.Equal(2, Ok("original_form_list", new JsonObject { ["sessionId"] = id }).AsArray().Count);

        Assert.True((bool)Ok("original_form_remove", new JsonObject { ["sessionId"] = id, ["snapshotId"] = snap, ["changeId"] = (string)rejected["id"]! })["ok"]!);
        Assert.Equal((string?)staged["id"], (string?)Assert.Single(Ok("original_form_list", new JsonObject { ["sessionId"] = id }).AsArray())!["id"]);

        var changeIds = new JsonArray((string)staged["id"]!);
        var job = Ok("original_form_prepare", new JsonObject
        {
            ["sessionId"] = id, ["snapshotId"] = snap, ["changeIds"] = changeIds.DeepClone(), ["outputPath"] = PathOf("out.hwpx"), ["variant"] = "review",
        });
        Assert.Equal("#FF0000", (string?)job["reviewColor"]);
        Assert.Single(job["changes"]!.AsArray());

        // Saving applies the job through the word processor on the STA queue: refused before any
        // execution starts, so there are no results and the drafts stay editable.
        Assert.Equal("STA executor is unavailable", Refused("original_form_save", new JsonObject
        {
            ["sessionId"] = id, ["snapshotId"] = snap, ["changeIds"] = changeIds.DeepClone(), ["outputPath"] = PathOf("out.hwpx"), ["variant"] = "review",
        }));
        Assert.Empty(Ok("original_form_results", new JsonObject { ["sessionId"] = id }).AsArray());
        Assert.False(session.IsFrozen);

        Assert.True((bool)Ok("original_form_close", new JsonObject { ["sessionId"] = id })["closed"]!);
        Assert.Equal("Unknown or expired original form session", Refused("original_form_list", new JsonObject { ["sessionId"] = id }));
    }

    [Fact]
    public void Resolve_ref_gives_the_place_of_a_paragraph_id_the_program_issued()
    {
        // The IDs the page outline copies are issued by LayoutParagraphReference.Issue; resolve_ref
        // reads them back with ResolveReference. The handler always reads the default folder under
        // %LocalAppData%, so the same reader is called here on a temp folder instead.
        var document = PathOf("report.hwpx");
        var report = new LayoutAuditReport(document, [], 0, 0, 0, 0, 0, 0, 0, 0, []);
        var refId = LayoutParagraphReference.Issue(document, 3, "s0/t2/c5/p1", report, directory: _dir.FullName);

        var place = System.Text.Json.JsonSerializer.SerializeToNode(McpPipeServer.ResolveReference(refId, _dir.FullName))!;
        Assert.Equal((document, 3), ((string?)place["document"], (int?)place["page"]));
        Assert.Equal("s0/t2/c5/p1", (string?)place["paragraph"]);
        Assert.Equal((0, 2, 5, 1), ((int?)place["section"], (int?)place["tableIndex"], (int?)place["cellIndex"], (int?)place["paragraphIndex"]));

        // A ref given to a tool (ResolveLive, default folder) is read by the fields Issue stores: with its list,
        // paragraph and text print it goes on to the live lookup, which needs the word processor.
        var body = new LayoutAuditParagraph("본문", null, null, "", 4, 0, 4, "넷째 문단", 1, null, null, null, [], false, false, [], "");
        var live = LayoutParagraphReference.Issue(document, 3, "s0/body/4", report with { Items = [body] }, address: (0, 4));
        Assert.Throws<NotSupportedException>(() => _server.ResolveLive(new HwpDocumentInfo(1, document, "report.hwpx", _dir.FullName), live));
    }

    [Fact]
    public void A_paragraph_number_picks_one_of_the_stored_ids_that_share_a_shown_code()
    {
        var document = PathOf("shared.hwpx");
        var report = new LayoutAuditReport(document, [], 0, 0, 0, 0, 0, 0, 0, 0, []);
        var doc = LayoutParagraphReference.EncodeNumber(LayoutParagraphReference.DocumentNumber(document, _dir.FullName));
        var folder = Path.Combine(_dir.FullName, "h", doc);
        // Two body paragraphs as Issue stores them, under codes that begin alike as colliding codes do.
        foreach (var (para, code) in new[] { (4, "abcd1"), (7, "abcd2") })
        {
            LayoutParagraphReference.Issue(document, 3, $"s0/body/{para}", report, directory: _dir.FullName, address: (0, para));
            File.Move(Directory.GetFiles(folder).Single(f => !Path.GetFileName(f).StartsWith("abcd")), Path.Combine(folder, code + ".json"));
        }

        Assert.Equal("s0/body/7", (string?)LayoutParagraphReference.Load($"h{doc}_p03_abcd:7", _dir.FullName)!["paragraphKey"]);
        Assert.Throws<ArgumentException>(() => LayoutParagraphReference.Load($"h{doc}_p03_abcd", _dir.FullName));
    }
}
