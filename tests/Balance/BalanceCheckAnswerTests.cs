using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services;
using ValsaNix.Services.Balance;
using Xunit;
using static MelnotorHWP.Tests.Balance.BalanceCases;

namespace MelnotorHWP.Tests.Balance;

/// <summary>balance_check's answer (BalanceCheck.Answer, which the tool returns as it is):
/// summary, penalty, compact and detailed issue lists, the code filter and the revision.</summary>
public class BalanceCheckAnswerTests
{
    /// <summary>32 figures too small on page 1, a blank page 2 of two blank paragraphs.</summary>
    private static readonly BalanceCase Layout = Doc("aaa",
        [.. Enumerable.Range(0, 32).Select(i => Figure($"p{i}", 1, i * 7, 5)),
         Blank("p32", 2, 0), Blank("p33", 2, 8), Para("p34", 3, 0, 20)]);

    private static readonly BalanceProfile House =
        BalanceProfile.Parse("""{ "id": "house", "version": 2, "weights": { "penalty": { "warning": 2 } } }""");

    [Fact]
    public void The_answer_lists_representatives_up_to_the_cap_and_counts_them_all()
    {
        var compact = BalanceCheck.Answer(Layout, House);
        Assert.Equal(("house", 2, "hwp-outline", false), ((string)compact["profile"]!, (int)compact["profileVersion"]!,
            (string)compact["layoutEngine"]!, (bool)compact["stale"]!));
        // 32 BL010 and BL011 represent; BL006 is grouped under BL011.
        Assert.Equal("error 1 · warning 32", (string?)compact["summary"]);
        Assert.Equal(10 + 32 * 2, (double)compact["penalty"]!);
        Assert.Equal(BalanceCheck.MaxIssues, compact["issues"]!.AsArray().Count);
        Assert.Equal(3, (int)compact["more"]!);
        Assert.Null(compact["layout"]);
        var first = compact["issues"]![0]!;
        Assert.Equal(("i01", "BL010", 1), ((string)first["id"]!, (string)first["code"]!, (int)first["page"]!));
        Assert.Null(first["representative"]);
        Assert.Equal((0, 0), ((int)first["at"]!["section"]!, (int)first["at"]!["paragraph"]!));
        // ids:true: the server finds the issue's paragraph (at.section is its list) on the page outline and crops it.
        var document = Path.Combine(Path.GetTempPath(), "balance-ids.hwpx");
        var line = new OutlineLine(30, 50, 150, 8, 1) { List = 0, Paragraph = 0, ParagraphKey = "s0/body/0" };
        var outline = new PageOutline(1, 0, 210, 297, 30, 20, 150, 250, 8, 242, [new OutlineBlock("그림", "", 30, 50, 150, 8, 1, null, "", "", [line], [])]);
        using (var server = new McpPipeServer("", null!, () => null, _ => { }, false, null))
            server.WithIssueTargets(new HwpDocumentInfo(1, document, "balance-ids.hwpx", Path.GetTempPath()),
                new LayoutAuditReport(document, [], 0, 0, 0, 0, 0, 0, 0, 0, []) { Outline = [outline] }, compact);
        Assert.Equal(1, (int?)first["cropPage"]);

        var detail = BalanceCheck.Answer(Layout, House, detail: true);
        var all = detail["issues"]!.AsArray();
        Assert.Equal(34, all.Count);
        Assert.Null(detail["more"]);
        Assert.Equal(3, detail["layout"]!["pages"]!.AsArray().Count);
        var member = all.Single(i => (string?)i!["code"] == "BL006")!;
        var head = all.Single(i => (string?)i!["code"] == "BL011")!;
        Assert.False((bool)member["representative"]!);
        Assert.True((bool)head["representative"]!);
        Assert.Equal((string?)head["id"], (string?)member["groupId"]);
        // Detail lists members, but the summary and penalty stay those of representatives.
        Assert.Equal((string?)compact["summary"], (string?)detail["summary"]);

        // The rules argument filters by code; a legacy rule name reads as its code.
        Assert.Equal("BL011", BalanceCheck.Code("blank-page"));
        Assert.Null(BalanceCheck.Code("BL014"));
        var only = BalanceCheck.Answer(Layout, House, codes: new HashSet<string> { "BL011", "BL006" });
        var shown = only["issues"]!.AsArray().Single()!;
        Assert.Equal(("BL011", "i34"), ((string)shown["code"]!, (string)shown["groupId"]!));
        Assert.Equal(("error 1", 10.0), ((string)only["summary"]!, (double)only["penalty"]!));
        Assert.Null(only["more"]);

        // Other anchors' positions: a list paragraph and a table; other ids have none.
        Assert.Equal("""{"section":2,"paragraph":3}""", System.Text.Json.JsonSerializer.Serialize(BalanceCheck.At(new BalanceAnchor("l2p3"))));
        Assert.Equal("""{"table":4}""", System.Text.Json.JsonSerializer.Serialize(BalanceCheck.At(new BalanceAnchor("t4"))));
        Assert.Null(BalanceCheck.At(new BalanceAnchor("h1")));
    }

    [Fact]
    public void The_revision_ignores_the_source_and_changes_count_shown_issues_per_code()
    {
        Assert.Equal(BalanceCheck.Revision(Layout), BalanceCheck.Revision(Layout with { Source = "elsewhere.hwpx" }));
        Assert.NotEqual(BalanceCheck.Revision(Layout), BalanceCheck.Revision(Layout with { Blocks = Layout.Blocks.Skip(1).ToList() }));

        var before = BalanceRules.Check(Layout, House);
        // Once the blank page is allowed, its BL006 shows on its own.
        var after = BalanceRules.Check(Layout with { Allows = [new BalanceAllow("BL011", new BalanceAnchor("p32"))] }, House);
        Assert.Equal("""{"BL006":1,"BL011":-1}""", BalanceCheck.Changes(before, after)!.ToJsonString());
        Assert.Equal("""{"BL011":-1}""", BalanceCheck.Changes(before, after, new HashSet<string> { "BL011" })!.ToJsonString());
        Assert.Null(BalanceCheck.Changes(before, before));
    }
}
