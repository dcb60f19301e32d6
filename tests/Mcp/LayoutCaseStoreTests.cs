using System.Text.Json.Nodes;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Mcp;

/// <summary>
/// report_layout_issue: its arguments (McpPipeServer.ReportArgs), the items matching the report,
/// and the case LayoutCaseStore keeps. Cases are written under
/// %LocalAppData%/ZalreRel/JalveRa/layout-cases by design (no other place is offered); the test
/// removes the case folders it made.
/// </summary>
public sealed class LayoutCaseStoreTests
{
    private static LayoutAuditParagraph Item(int? list, int? para, int? table, int? cell, params int[] pages) =>
        new("loc", table, cell, "", para ?? 0, list, para, "글", pages.Length, null, null, null, [], false, false,
            pages.Select(p => new LayoutAuditLine(0, 1, p, "글")).ToList(), "");

    [Fact]
    public void Report_arguments_pick_the_matching_items()
    {
        var items = new[] { Item(0, 3, null, null, 1), Item(5, 0, 2, 5, 2), Item(0, 4, null, null, 2, 3) };
        LayoutCaseStore.Report Args(string json) => McpPipeServer.ReportArgs(JsonNode.Parse(json));

        Assert.Equal(new[] { items[0] }, LayoutCaseStore.Matching(items, Args("{\"kind\":\"page\",\"note\":\"n\",\"list\":0,\"para\":3,\"page\":2}")));
        Assert.Equal(new[] { items[1] }, LayoutCaseStore.Matching(items, Args("{\"kind\":\"row-height\",\"note\":\"n\",\"tableIndex\":2,\"cellIndex\":5}")));
        Assert.Equal(new[] { items[1], items[2] }, LayoutCaseStore.Matching(items, Args("{\"kind\":\"line-break\",\"note\":\"n\",\"page\":2}")));
        Assert.Empty(LayoutCaseStore.Matching(items, Args("{\"kind\":\"other\",\"note\":\"n\"}")));

        Assert.Throws<ArgumentException>(() => Args("{\"kind\":\"colour\",\"note\":\"n\"}"));
        Assert.Throws<ArgumentException>(() => Args("{\"kind\":\"page\",\"note\":\"\"}"));
        Assert.Throws<ArgumentException>(() => Args("{\"kind\":\"page\",\"note\":\"n\",\"list\":0}"));
        Assert.Throws<ArgumentException>(() => Args("{\"kind\":\"page\",\"note\":\"n\",\"cellIndex\":1}"));
    }

    [Fact]
    public void A_report_is_kept_as_a_case_and_the_next_snapshot_joins_it()
    {
        var document = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hwpx");
        var items = new[] { Item(0, 0, null, null, 1) };
        var none = new LayoutCaseStore.Signals(false, false, false);
        string? folder = null;
        try
        {
            // Nothing reported and nothing odd: no case, and the copy made for it is removed.
            var copy = Path.GetTempFileName();
            Assert.Null(LayoutCaseStore.Record(document, none, null, items, 1, "t", copy, ["p1"], null));
            Assert.False(File.Exists(copy));

            // A report without a copy is kept and waits for the next read's copy of the same document.
            var report = new LayoutCaseStore.Report("page", 1, null, null, 0, 0, null, "2쪽이어야 함", "사용자가 본 것과 다름");
            folder = LayoutCaseStore.Record(document, none, null, items, 1, "t", null, ["p1"], report);
            Assert.NotNull(folder);
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(folder!, "case.json")))!;
            Assert.Equal("사용자가 본 것과 다름", (string?)saved["report"]!["Note"]);
            Assert.Equal("p1", (string?)saved["pageTexts"]![0]);
            Assert.DoesNotContain(document, File.ReadAllText(Path.Combine(folder!, "case.json")));

            var pending = LayoutCaseStore.PendingSnapshot();
            Assert.NotNull(pending);
            File.WriteAllText(pending!, "hwpx");
            Assert.Null(LayoutCaseStore.Record(document, none, null, items, 1, "t", pending, ["p1"], null));
            Assert.True(File.Exists(Path.Combine(folder!, "snapshot.hwpx")));
            Assert.Null(LayoutCaseStore.PendingSnapshot());
        }
        finally
        {
            if (folder is not null && Directory.Exists(folder)) Directory.Delete(folder, true);
            // The day folder and the pending folder are left only if something else is in them.
            foreach (var made in new[] { Path.GetDirectoryName(folder), Path.Combine(LayoutCaseStore.Root, "pending") })
                if (made is not null && Directory.Exists(made) && !Directory.EnumerateFileSystemEntries(made).Any())
                    Directory.Delete(made);
        }
    }
}
