/*
 * Writes an HWPX whose description pins outline records, reads it back along the same path
 * outline_plan takes, and checks the planner's heading judgements, level table, rows, review list
 * and plan id. Plan opens the package, reads the description, runs OutlineHeadings.Analyze, then
 * hands features, places, decisions, overrides and level styles to OutlinePlanner. Each test
 * writes into its own temporary folder, which Dispose removes.
 */
using System.IO.Compression;
using ValsaNix.Services;
using ValsaNix.Services.Balance;
using ValsaNix.Services.Outline;
using Xunit;
using static MelnotorHWP.Tests.Layout.LayoutFiles;

namespace MelnotorHWP.Tests.Layout;

/// <summary>
/// outline_plan and the plan check of outline_apply on an HWPX the test writes: what
/// HwpComService.AnalyzeOutline does with the saved snapshot (overrides and level styles from the
/// description, <see cref="OutlineHeadings.Analyze"/>), then <see cref="OutlinePlanner"/>.
/// </summary>
public sealed class OutlinePlanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a separate folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("outline-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Pinned in the description: "맺음 말씀" made a heading, a promote of body text that cannot
    // apply, and level 2 set to 13 pt bold with circled markers.
    private static readonly string Description = "memo\n" +
        $"melnotor:outline s0p8 fp={BalanceFingerprint.Of("맺음 말씀")} op=heading lv=1 sub=0 src=user by=t at=2024-01-01\n" +
        $"melnotor:outline s0p3 fp={BalanceFingerprint.Of("본문 문장입니다.")} op=promote sub=0 src=user by=t at=2024-01-02\n" +
        "melnotor:outline-style lv=2 size=13 bold=1 kind=circled by=t at=2024-01-03";

    /// <summary>
    /// Paragraph order gives the ids: "차례" is s0p0, "본문 문장입니다." is s0p3 and "맺음 말씀" is s0p8,
    /// matching the pinned records. Passing another second line changes one heading's text and
    /// nothing else.
    /// </summary>
    private string Document(string name, string second = "2. 본론") => WriteHwpx(Path.Combine(_dir, name), Description,
        P("차례", "", objects: Section()) + P("1. 서론\t3", "") + P("1. 서론", "", charPr: 1) + P("본문 문장입니다.", "") +
        P("가. 배경", "", charPr: 1) + P("다. 목적", "", charPr: 1) + P(second, "", charPr: 1) + P("  4. 결론", "", charPr: 1) +
        P("맺음 말씀", "") + P("개요 문단", "", charPr: 1, paraPr: 1, style: 1));

    private static (OutlinePlan Plan, OutlineResult Judged, List<System.Text.Json.Nodes.JsonObject> Requests) Plan(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var description = BalanceSourceFacts.Description(zip);
        // The first item Analyze returns is not needed for planning.
        var (_, judged, features, places) = OutlineHeadings.Analyze(zip);
        // Overrides come from the melnotor:outline lines and level styles from the
        // melnotor:outline-style line.
        var plan = OutlinePlanner.Plan(features, places, judged, OutlineRecords.Read(description), OutlineRecords.ReadLevelStyles(description));
        // Suggestion requests are built from the same features and decisions as the plan.
        return (plan, judged, OutlinePlanner.SuggestionRequests(features, judged));
    }

    [Fact]
    public void The_plan_judges_headings_and_plans_their_levels_markers_and_styles()
    {
        var (plan, judged, requests) = Plan(Document("a.hwpx"));

        var decisions = judged.Paragraphs.ToDictionary(d => d.Id);
        Assert.Equal(("OL002", false), (decisions["s0p1"].Rule, decisions["s0p1"].IsHeading)); // a contents line
        Assert.Equal(("OL020", 1), (decisions["s0p2"].Rule, decisions["s0p2"].Level));
        Assert.Equal(("OL009", false), (decisions["s0p3"].Rule, decisions["s0p3"].IsHeading));
        Assert.Equal(2, decisions["s0p4"].Level);
        Assert.Equal(["numbering-gap"], decisions["s0p5"].Flags);
        // The pinned heading record makes s0p8 a level 1 heading with full confidence.
        Assert.Equal(("OL060", 1, 1.0), (decisions["s0p8"].Rule, decisions["s0p8"].Level, decisions["s0p8"].Confidence));
        Assert.Equal(("OL010", 1), (decisions["s0p9"].Rule, decisions["s0p9"].Level));
        // The promote record targets s0p3, which is judged body text (OL009), so it cannot apply
        // and is reported as unresolved.
        Assert.Equal("promote", Assert.Single(plan.UnresolvedOverrides).Op);

        // Level 2 takes its circled markers from the pinned style record (source "user"); level 1
        // keeps the marker kind found in the document.
        Assert.Equal([(1, "decimal-dot", "manual", "mode"), (2, "circled", "manual", "user")],
            plan.Levels.Select(l => (l.Level, l.MarkerKind, l.Numbering, l.Source)));
        Assert.Equal(13, plan.Levels[1].Style.SizePt);

        var rows = plan.Rows.ToDictionary(r => r.Id);
        // Only paragraphs judged as headings get rows, so s0p0, s0p1 and s0p3 are absent.
        Assert.Equal(["s0p2", "s0p4", "s0p5", "s0p6", "s0p7", "s0p8", "s0p9"], rows.Keys);
        // Level 2 is pinned to circled markers, so "가." becomes "①" and the next level 2 heading,
        // "다.", becomes "②".
        Assert.Equal(("가.", "①", "kind"), (rows["s0p4"].Marker!.From, rows["s0p4"].Marker!.To, rows["s0p4"].Marker!.Reason));
        Assert.Equal("②", rows["s0p5"].Marker!.To);
        Assert.Equal(["size", "marker"], rows["s0p4"].Changes);
        Assert.Equal(["leadingSpaces"], rows["s0p7"].Changes);
        Assert.Equal(["level", "size", "bold"], rows["s0p8"].Changes);
        Assert.Equal("toManual", rows["s0p9"].Numbering);
        Assert.Equal(["style", "numbering"], rows["s0p9"].Changes);
        Assert.Empty(rows["s0p2"].Changes);

        // Gaps in the numbering go to review and to the suggestion requests, with their ancestors.
        Assert.Equal(["s0p5", "s0p7"], plan.Review);
        Assert.Contains("s0p5 다. numbering-gap", plan.Notices);
        Assert.Equal(["s0p5", "s0p7"], requests.Select(r => (string)r["paragraph"]!["id"]!));
        Assert.Equal("1. 서론", (string)requests[0]["ancestors"]![0]!["text"]!);
    }

    [Fact]
    public void The_plan_id_that_outline_apply_checks_changes_only_with_the_document()
    {
        var first = Plan(Document("a.hwpx")).Plan.PlanId;

        // Only the file name differs here, and the id stays the same.
        Assert.Equal(first, Plan(Document("b.hwpx")).Plan.PlanId);
        Assert.NotEqual(first, Plan(Document("c.hwpx", second: "2. 본문")).Plan.PlanId);
    }

    [Fact]
    public void A_pinned_record_reads_back_as_it_was_written()
    {
        // by, source and request key come from the tool's arguments as free text; the hint may be absent.
        var pinned = new OutlineOverride(BalanceFingerprint.Of("맺음 말씀"), null, "heading", 1, false, "llm-suggestion", "req 1", "홍 길동", "2024-01-01T10:00:00");
        // The free-text by and request key hold spaces and must survive Append followed by Read.
        var read = Assert.Single(OutlineRecords.Read(OutlineRecords.Append("memo", pinned)));
        Assert.Equal((pinned.Fingerprint, 1, "llm-suggestion", "req 1", "홍 길동"), (read.Fingerprint, read.Level, read.Source, read.RequestKey, read.By));

        var style = new OutlineLevelStyleRecord(2, "개요 2", null, 13, true, "홍 길동", "2024-01-03");
        Assert.Equal("홍 길동", Assert.Single(OutlineRecords.ReadLevelStyles(OutlineRecords.AppendLevelStyle("memo", style))).By);
    }
}
