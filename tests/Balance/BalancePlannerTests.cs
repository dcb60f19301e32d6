using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Services.Balance;
using Xunit;
using static MelnotorHWP.Tests.Balance.BalanceCases;

namespace MelnotorHWP.Tests.Balance;

/// <summary>balance_plan's and balance_check --fix's rules: which blank paragraphs may go, the
/// candidates for each issue, how a simulated result is judged against the base, and the order
/// in which plans are applied together.</summary>
public class BalancePlannerTests
{
    private static readonly BalanceProfile Defaults = new();

    [Fact]
    public void Deletable_names_only_free_body_blanks_of_the_fixed_codes_bottom_up()
    {
        var layout = Doc("aaa",
            Para("p0", 1, 0, 230),
            // Page 2 is blank: a free blank, an intentional one, a list paragraph, one in a cell.
            Blank("p1", 2, 0), Blank("p2", 2, 8, new BalanceFlags(IntentionalBlank: true)),
            Blank("l1p3", 2, 16), Blank("p4", 2, 24, new BalanceFlags(InTableCell: true)),
            // Page 3 starts with three blanks (BL005, and BL006 grouped under it).
            Blank("p5", 3, 0), Blank("p6", 3, 8), Blank("p7", 3, 16), Para("p8", 3, 24, 20));
        var issues = BalanceRules.Check(layout, Defaults);
        Assert.Equal(["BL011", "BL005", "BL006"], issues.Select(i => i.Code));

        List<int> For(params string[] codes) => BalanceCheck.Deletable(layout, issues, codes.ToHashSet(), Defaults);
        Assert.Equal([1], For("BL011"));
        Assert.Equal([7, 6, 5], For("BL005"));
        // A run keeps as many blanks as the profile allows in a row.
        Assert.Equal([7, 6], For("BL006"));
        Assert.Equal([7, 6, 5, 1], For(BalanceCheck.Fixable));
        Assert.Empty(For("BL012"));
    }

    /// <summary>Three blanks in a row, then a figure shrunk to 20 mm and off its aspect ratio.</summary>
    private static readonly BalanceCase Planned = Doc("a",
        Para("p0", 1, 0, 20), Blank("p1", 1, 20), Blank("p2", 1, 28), Blank("p3", 1, 36),
        Figure("p4", 1, 44, 20, new BalancePicture(BaseHeightMm: 40, BaseWidthMm: 80, HeightMm: 20, WidthMm: 60)),
        Para("p5", 1, 64, 20));

    private static JsonObject Plan(BalanceCandidate c, double penaltyAfter = 0) => new()
    {
        ["id"] = c.Id,
        ["actions"] = new JsonArray(c.Actions.Select(a => (JsonNode)a.ToJson()).ToArray()),
        ["penaltyAfter"] = penaltyAfter,
        ["editCost"] = c.EditCost,
    };

    [Fact]
    public void Candidates_propose_levers_per_issue_and_plans_apply_bottom_up_without_conflicts()
    {
        var issues = BalanceRules.Check(Planned, Defaults);
        Assert.Equal(["BL006", "BL010", "BL013"], issues.Select(i => i.Code));

        var candidates = BalancePlanner.Candidates(Planned, issues, Defaults);
        Assert.Equal(["i01", "i02", "i03"], candidates.Select(c => c.IssueIds.Single()));
        Assert.All(candidates, c => Assert.Equal("machine", c.Applicability));

        // BL006: delete the blanks past the first, the tool calls from the last paragraph up.
        var delete = candidates[0].Actions.Single().ToJson();
        Assert.Equal("blank.delete", (string?)delete["lever"]);
        Assert.Equal(["p2", "p3"], delete["value"]!["anchors"]!.AsArray().Select(a => (string?)a!["id"]));
        Assert.Equal("delete_paragraph", (string?)delete["tool"]!["name"]);
        Assert.Equal([3, 2], delete["tool"]!["args"]!.AsArray().Select(a => (int)a!["paragraph"]!));
        Assert.All(delete["tool"]!["args"]!.AsArray(), a => Assert.Equal("", (string?)a!["expectedText"]));
        Assert.Equal(0.2, candidates[0].EditCost, 6);
        // BL010: grow the figure to the minimum height; BL013: restore the base ratio.
        var grow = candidates[1].Actions.Single();
        Assert.Equal(("picture.size", "p4", 30.0), (grow.Lever, grow.Anchor.Id, (double)grow.Value["heightMm"]!));
        Assert.Equal("set_picture_size", (string?)grow.Tool!["name"]);
        var ratio = candidates[2].Actions.Single().Value;
        Assert.Equal((20.0, 40.0), ((double)ratio["heightMm"]!, (double)ratio["widthMm"]!));

        // The caller's filters.
        Assert.Equal(["i01"], BalancePlanner.Candidates(Planned, issues, Defaults, levers: new HashSet<string> { "blank.delete" })
            .Select(c => c.IssueIds.Single()));
        Assert.Equal(["i03"], BalancePlanner.Candidates(Planned, issues, Defaults, issueIds: new HashSet<string> { "i03" })
            .Select(c => c.IssueIds.Single()));
        // A figure below its balanced size may grow toward it.
        var small = Doc("a", Para("p0", 1, 0, 20), Figure("p1", 1, 20, 20,
            new BalancePicture(BaseHeightMm: 40, BaseWidthMm: 80, HeightMm: 20, WidthMm: 40, Balanced: new BalanceBase(80, 40))));
        var grows = BalancePlanner.Candidates(small, BalanceRules.Check(small, Defaults), Defaults).Single().Actions.Single();
        Assert.Equal(("picture.size", 30.0), (grows.Lever, (double)grows.Value["heightMm"]!));

        // Applied together: the plan reaching the latest paragraph first; a later plan touching a
        // paragraph already claimed is skipped whole.
        var plans = candidates.Select(c => Plan(c)).ToList();
        var ordered = BalanceApply.BottomUp(plans);
        Assert.Equal(["c02", "c03", "c01"], ordered.Select(p => (string?)p["id"]));
        var (keep, skip) = BalanceApply.WithoutConflicts(ordered);
        Assert.Equal(["c02", "c01"], keep.Select(p => (string?)p["id"]));
        Assert.Equal(["c03"], skip.Select(p => (string?)p["id"]));

        // Among plans for one issue: least penalty left, then least edit cost, then fewest actions.
        var two = new BalanceCandidate("c09", ["i01"], [.. candidates[0].Actions, .. candidates[0].Actions], "machine", 0.2, "");
        var best = BalancePlanner.Order([Plan(candidates[1], 3), Plan(candidates[1]), Plan(two), Plan(candidates[0])]);
        Assert.Equal([("c01", 1), ("c09", 2), ("c02", 1), ("c02", 1)],
            best.Select(p => ((string)p["id"]!, p["actions"]!.AsArray().Count)));
        Assert.Equal(3, (double)best[^1]["penaltyAfter"]!);
    }

    /// <summary>The base: three blanks in a row (BL006) and a paragraph 10 mm past the body (BL012).</summary>
    private static readonly BalanceCase Base = Doc("a",
        Para("p0", 1, 0, 20), Blank("p1", 1, 20), Blank("p2", 1, 28), Blank("p3", 1, 36),
        Para("p4", 1, 44, 20), Para("p5", 1, 200, 50));

    [Fact]
    public void A_simulated_result_is_judged_against_the_base_with_paragraphs_renumbered()
    {
        var before = BalanceRules.Check(Base, Defaults);
        Assert.Equal(["BL006", "BL012"], before.Select(i => i.Code));
        var candidate = BalancePlanner.Candidates(Base, before, Defaults).Single();

        // What the worker reads back from the copy with p2 and p3 deleted, here laid out on two
        // pages, passed from the worker's answer to the caller as BalanceSimulation does.
        var edited = Doc("aa", Para("p0", 1, 0, 20), Blank("p1", 1, 20), Para("p2", 1, 28, 20), Para("p3", 1, 200, 50),
            Para("p4", 2, 0, 20));
        var wire = JsonSerializer.SerializeToNode(new BalanceSimulation.Outcome(null, 5, Base,
            [new BalanceSimulation.Result(candidate.Id, 7, edited, null)], []), BalanceCase.Json)!;
        var after = wire.AsObject().Deserialize<BalanceSimulation.Outcome>(BalanceCase.Json)!.Results.Single().Case!;
        Assert.Equal(edited.Blocks, after.Blocks);

        var (report, verdict, introduced) = BalancePlanner.Evaluate(candidate, Base, before, after,
            BalanceRules.Check(after, Defaults), Defaults);
        Assert.Null(verdict);
        Assert.Empty(introduced);
        // p5's overflow, now at p3, is the same issue and remains; BL006 is resolved.
        Assert.Equal(["i01"], report!["resolvedIssues"]!.AsArray().Select(n => (string?)n));
        Assert.Equal(["i02"], report["remainingIssues"]!.AsArray().Select(n => (string?)n));
        Assert.Equal((13.0, 10.0), ((double)report["penaltyBefore"]!, (double)report["penaltyAfter"]!));
        // The edit cost counts each page gained or lost.
        Assert.Equal(1.2, (double)report["editCost"]!, 6);
        Assert.Equal((1, 2), ((int)report["pagesBefore"]!, (int)report["pagesAfter"]!));
        Assert.Equal("simulated", (string?)report["verification"]);

        string? Verdict(BalanceCase result) =>
            BalancePlanner.Evaluate(candidate, Base, before, result, BalanceRules.Check(result, Defaults), Defaults).verdict;
        // Nothing changed: the issue is not resolved.
        Assert.Equal("not_resolved", Verdict(Base));
        // Resolved, but a figure now too small is a new issue.
        Assert.Equal("new_issues", Verdict(edited with { Blocks = [.. edited.Blocks, Figure("p5", 2, 20, 20)] }));
        // A new overflow breaks a constraint.
        Assert.Equal("constraint", Verdict(edited with { Blocks = [.. edited.Blocks, Para("p5", 2, 200, 60)] }));
    }
}
