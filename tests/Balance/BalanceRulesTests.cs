using ValsaNix.Services.Balance;
using Xunit;
using static MelnotorHWP.Tests.Balance.BalanceCases;

namespace MelnotorHWP.Tests.Balance;

/// <summary>BalanceRules.Check, the judge behind balance_check and balance_plan, on cases built
/// for each rule: one test per family of rules, then grouping, allowances and profiles.</summary>
public class BalanceRulesTests
{
    private static void Fires(string code, int page, string anchor, BalanceCase layout, BalanceProfile? profile = null) =>
        Assert.Contains(BalanceRules.Check(layout, profile ?? Profile),
            i => i.Code == code && i.Page == page && i.Anchor.Id == anchor);

    private static void Silent(string code, BalanceCase layout, BalanceProfile? profile = null) =>
        Assert.DoesNotContain(BalanceRules.Check(layout, profile ?? Profile), i => i.Code == code);

    private static void CleanHasNone(params string[] codes)
    {
        foreach (var code in codes)
            Silent(code, Clean);
    }

    [Fact]
    public void Blank_paragraph_rules_BL005_BL006_BL011_BL020_BL021()
    {
        // A page with only a blank paragraph.
        Fires("BL011", 2, "p1", Doc("aaa", Para("p0", 1, 0, 230), Blank("p1", 2, 0), Para("p2", 3, 0, 20)));
        // A page that starts with a blank paragraph.
        Fires("BL005", 2, "p1", Doc("aa", Para("p0", 1, 0, 230), Blank("p1", 2, 0), Para("p2", 2, 8, 20)));
        // Two blank paragraphs in a row.
        Fires("BL006", 1, "p1", Doc("a", Para("p0", 1, 0, 20), Blank("p1", 1, 20), Blank("p2", 1, 28), Para("p3", 1, 36, 20)));
        // A blank paragraph that still shows its number.
        Fires("BL020", 1, "p1", Doc("a", Para("p0", 1, 0, 20), Blank("p1", 1, 20, new BalanceFlags(Numbered: true)), Para("p2", 1, 28, 20)));
        // Page breaks before page 2 and page 3 leave page 2 empty; an explicitly broken page is
        // not reported as a blank page.
        var doubleBreak = Doc("aee", Para("p0", 1, 0, 230), Blank("p1", 2, 0), Para("p2", 3, 0, 20));
        Fires("BL021", 2, "p1", doubleBreak);
        Silent("BL011", doubleBreak);

        CleanHasNone("BL005", "BL006", "BL011", "BL020", "BL021");
    }

    [Fact]
    public void Text_over_pages_rules_BL001_BL002_BL003_BL004_BL018()
    {
        // A heading left at the foot of page 1, its text on page 2 ...
        Fires("BL001", 1, "p2", Doc("aa", Para("p0", 1, 0, 190), Blank("p1", 1, 190), Heading("p2", 1, 198), Para("p3", 2, 0, 50)));
        // ... but not when page 2 starts with an explicit break.
        Silent("BL001", Doc("ae", Para("p0", 1, 0, 190), Blank("p1", 1, 190), Heading("p2", 1, 198), Para("p3", 2, 0, 50)));
        // The last line of a paragraph fills 20% ...
        Fires("BL002", 1, "p0", Doc("a", Para("p0", 1, 0, 30, Lines(1, 3, 0.2))));
        // ... but a short line after a forced break is no last line of a paragraph.
        var forced = Lines(1, 3, 0.2);
        forced[1] = forced[1] with { ForcedBreak = true };
        Silent("BL002", Doc("a", Para("p0", 1, 0, 30, forced)));
        // Only the last two lines of a section run over to page 2.
        Fires("BL003", 2, "p1", Doc("aa", Heading("p0", 1, 0),
            Para("p1", 1, 10, 240, [.. Lines(1, 22), .. Lines(2, 2)], new BalanceRole(SectionEnd: true))));
        // The last line of a paragraph alone on page 2.
        Fires("BL004", 2, "p0", Doc("aa", Para("p0", 1, 0, 230, [.. Lines(1, 22), .. Lines(2, 1)]), Para("p1", 2, 10, 20)));
        // A heading in mid-page right under text (BL018 is on in this profile).
        Fires("BL018", 1, "p1", Doc("a", Para("p0", 1, 0, 20), Heading("p1", 1, 20), Para("p2", 1, 30, 20)));

        CleanHasNone("BL001", "BL002", "BL003", "BL004", "BL018");
    }

    [Fact]
    public void Page_use_and_break_rules_BL009_BL016_BL019()
    {
        // Page 1 is used to 17% before an explicit break; page 2's content would not fit there.
        Fires("BL009", 1, "p0", Doc("ae", Para("p0", 1, 0, 40), Para("p1", 2, 0, 230)));
        // Page 1 ends 90 mm short although the text flows on (limit 40 mm).
        Fires("BL016", 1, "p0", Doc("aa", Para("p0", 1, 0, 150), Para("p1", 2, 0, 50)));
        // The explicit break is no longer needed: page 2's 50 mm fit into page 1's 90 mm.
        Fires("BL019", 2, "p1", Doc("ae", Para("p0", 1, 0, 150), Para("p1", 2, 0, 50)));

        CleanHasNone("BL009", "BL016", "BL019");
    }

    [Fact]
    public void Figure_caption_table_and_overflow_rules_BL007_BL008_BL010_BL012_BL013_BL017()
    {
        // A caption on page 2, its figure ending on page 1.
        Fires("BL007", 2, "p1", Doc("aa", Figure("p0", 1, 0, 210),
            new BalanceBlock(new BalanceAnchor("p1"), "caption", 2, 0, 8, new BalanceRole(CaptionOf: "p0")), Para("p2", 2, 8, 20)));
        // A figure pushed to the top of page 2, away from the paragraph that describes it,
        // while page 1 has 140 mm free.
        Fires("BL008", 2, "p1", Doc("aa", Para("p0", 1, 0, 100, role: new BalanceRole(Describes: "p1")),
            Figure("p1", 2, 0, 120, new BalancePicture(BaseHeightMm: 120, HeightMm: 120)), Para("p2", 2, 120, 20)));
        // A figure shrunk to 20 mm (minimum 30) ...
        Fires("BL010", 1, "p0", Doc("a", Figure("p0", 1, 0, 20, new BalancePicture(BaseHeightMm: 40, HeightMm: 20))));
        // ... but not one that was that small to begin with.
        Silent("BL010", Doc("a", Figure("p0", 1, 0, 20, new BalancePicture(BaseHeightMm: 25, HeightMm: 20))));
        // A paragraph running 10 mm past the body.
        Fires("BL012", 1, "p0", Doc("a", Para("p0", 1, 200, 50)));
        // A figure squeezed 20% off its base aspect ratio ...
        var squeezed = new BalancePicture(BaseHeightMm: 40, BaseWidthMm: 100, HeightMm: 50, WidthMm: 100);
        Fires("BL013", 1, "p0", Doc("a", Figure("p0", 1, 0, 50, squeezed)));
        // ... but a cropped one may differ.
        Silent("BL013", Doc("a", Figure("p0", 1, 0, 50, squeezed with { Cropped = true })));
        // A 150 mm table split across pages, 10 mm short of fitting on page 1.
        Fires("BL017", 1, "p0", Doc("aa", new BalanceBlock(new BalanceAnchor("p0"), "table", 1, 100, 150,
            Lines: [new BalanceLine(1, 130, 150, 150), new BalanceLine(2, 20, 150, 150)], Table: new BalanceTable([50, 50, 50]))));

        CleanHasNone("BL007", "BL008", "BL010", "BL012", "BL013", "BL017");
    }

    /// <summary>Page 2 starts with an empty numbered paragraph and a blank; page 3 is blank.</summary>
    private static BalanceCase Grouped(IReadOnlyList<BalanceAllow>? allows = null) => Doc("aaaa",
        Para("p0", 1, 0, 230),
        Blank("p1", 2, 0, new BalanceFlags(Numbered: true)) with { Anchor = new BalanceAnchor("p1", "sha256:p1") },
        Blank("p2", 2, 8),
        Para("p3", 2, 16, 220),
        Blank("p4", 3, 0),
        Blank("p5", 3, 8),
        Para("p6", 4, 0, 20)) with { Allows = allows };

    [Fact]
    public void Findings_at_one_place_group_under_the_clearest_and_are_numbered_by_page()
    {
        var issues = BalanceRules.Check(Grouped(), Profile);

        // Found in the order BL020, BL011, BL005, BL006, BL006; numbered by page, then code.
        Assert.Equal(["i01", "i02", "i03", "i04", "i05"], issues.Select(i => i.Id));
        Assert.Equal(["BL005", "BL006", "BL020", "BL006", "BL011"], issues.Select(i => i.Code));
        Assert.Equal([2, 2, 2, 3, 3], issues.Select(i => i.Page));
        // The empty numbered paragraph heads its page's group, the blank page its own; group ids
        // follow the renumbering.
        Assert.Equal(["i03", "i03", "i03", "i05", "i05"], issues.Select(i => i.GroupId));
        Assert.Equal([false, false, true, false, true], issues.Select(i => i.Representative));
        Assert.Equal(["warning", "warning", "error", "warning", "error"], issues.Select(i => i.Severity));
        // The badge and the score count representatives only.
        Assert.Equal("error 2", BalanceCheck.Summary(issues));
        Assert.Equal(20, BalanceCheck.Penalty(issues, Profile));
    }

    [Fact]
    public void Allowed_findings_are_not_reported_and_their_group_members_stand_alone()
    {
        var issues = BalanceRules.Check(Grouped(
        [
            new BalanceAllow("BL011", new BalanceAnchor("p4")),
            // By fingerprint when the allowance names no id.
            new BalanceAllow("BL020", new BalanceAnchor(Fingerprint: "sha256:p1")),
            // Another anchor: BL005 at p1 stays.
            new BalanceAllow("BL005", new BalanceAnchor("p2")),
        ]), Profile);

        Assert.Equal(["BL005", "BL006", "BL006"], issues.Select(i => i.Code));
        // BL006 on page 2 now joins BL005; the one on page 3 has no head left and stands alone.
        Assert.Equal([("i01", true), ("i01", false), (null, true)], issues.Select(i => (i.GroupId, i.Representative)));
    }

    [Fact]
    public void A_profile_switches_rules_moves_thresholds_and_sets_severity()
    {
        var layout = Doc("aa",
            Para("p0", 1, 0, 30, Lines(1, 3, 0.4)),
            Blank("p1", 1, 30), Blank("p2", 1, 38),
            Para("p3", 1, 46, 20), Heading("p4", 1, 66), Para("p5", 1, 76, 20),
            Figure("p6", 1, 96, 20, new BalancePicture(BaseHeightMm: 40, HeightMm: 20)),
            Blank("p7", 1, 116, new BalanceFlags(InTableCell: true, Numbered: true)),
            Para("p8", 2, 0, 20));
        var house = BalanceProfile.Parse("""
            { "id": "house", "version": 3,
              "rules": { "BL002": { "severity": "info", "minLastLineFill": 0.5 }, "BL006": { "enabled": false },
                         "BL018": { "enabled": true }, "BL016": { "maxBottomGapMm": 40 }, "BL020": { "allowInTableCell": true } },
              "constraints": { "minFigureHeightMm": 15 },
              "weights": { "penalty": { "warning": 2 } } }
            """,
            // The tool's override of one field keeps the rule's other fields.
            new System.Text.Json.Nodes.JsonObject { ["rules"] = new System.Text.Json.Nodes.JsonObject { ["BL002"] = new System.Text.Json.Nodes.JsonObject { ["severity"] = "error" } } });

        var judged = BalanceRules.Check(layout, house);
        Assert.Equal(["BL002", "BL016", "BL018"], judged.Select(i => i.Code).Order());
        Assert.Equal("error", judged.Single(i => i.Code == "BL002").Severity);
        Assert.Equal(10 + 2 + 1, BalanceCheck.Penalty(judged, house));

        // The built-in defaults: last line 30%, figures 30 mm, BL006 and BL020 on, BL018 and
        // BL016 off.
        Assert.Equal(["BL006", "BL010", "BL020"], BalanceRules.Check(layout).Select(i => i.Code).Order());

        Assert.Throws<KeyNotFoundException>(() => BalanceProfile.Parse("""{ "rules": {} }"""));
    }
}
