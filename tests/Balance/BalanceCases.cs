using ValsaNix.Services.Balance;

namespace MelnotorHWP.Tests.Balance;

/// <summary>Laid-out cases for the balance rules, as the sidecar export gives them: pages of
/// 240 mm and blocks with their top, height and lines.</summary>
internal static class BalanceCases
{
    public const double PageMm = 240;

    /// <summary>A case whose page n starts as <paramref name="starts"/>[n-1]:
    /// a = auto, e = explicit page break, s = section start.</summary>
    public static BalanceCase Doc(string starts, params BalanceBlock[] blocks) =>
        new("1.0", "test",
            starts.Select((s, i) => new BalancePage(i + 1, PageMm,
                StartsWith: s switch { 'e' => "explicit", 's' => "section", _ => "auto" })).ToList(),
            blocks);

    public static BalanceBlock Para(string id, int page, double y, double h,
        IReadOnlyList<BalanceLine>? lines = null, BalanceRole? role = null) =>
        new(new BalanceAnchor(id), "paragraph", page, y, h, role, Lines: lines);

    public static BalanceBlock Blank(string id, int page, double y, BalanceFlags? flags = null) =>
        new(new BalanceAnchor(id), "blank", page, y, 8, Flags: flags);

    public static BalanceBlock Heading(string id, int page, double y, int level = 1) =>
        new(new BalanceAnchor(id), "heading", page, y, 10, new BalanceRole(HeadingLevel: level));

    public static BalanceBlock Figure(string id, int page, double y, double h, BalancePicture? picture = null) =>
        new(new BalanceAnchor(id), "figure", page, y, h, Picture: picture);

    /// <summary>n lines of 10 mm on one page, full but the last, which fills <paramref name="lastFill"/>.</summary>
    public static List<BalanceLine> Lines(int page, int n, double lastFill = 1) =>
        Enumerable.Range(0, n).Select(i => new BalanceLine(page, 10, 150, i == n - 1 ? 150 * lastFill : 150)).ToList();

    /// <summary>The profile the family tests run under: BL016 at 40 mm and BL018 switched on, so
    /// that every judged code can fire.</summary>
    public static readonly BalanceProfile Profile = BalanceProfile.Parse(
        """{ "id": "test", "rules": { "BL016": { "maxBottomGapMm": 40 }, "BL018": { "enabled": true } } }""");

    /// <summary>Three well set pages: headings with a blank above, a figure with its caption, a
    /// section end that carries on over most of page 2, a table that fits, and page 3 after an
    /// explicit break that its content could not have filled.</summary>
    public static readonly BalanceCase Clean = Doc("aae",
        Heading("p0", 1, 0, 1),
        Para("p1", 1, 10, 40, Lines(1, 4, 0.67)),
        Blank("p2", 1, 50),
        Figure("p3", 1, 58, 60, new BalancePicture(BaseHeightMm: 60, BaseWidthMm: 90, HeightMm: 60, WidthMm: 90)),
        new BalanceBlock(new BalanceAnchor("p4"), "caption", 1, 118, 8, new BalanceRole(CaptionOf: "p3")),
        Blank("p5", 1, 126),
        Heading("p6", 1, 134, 2),
        Para("p7", 1, 144, 90, Lines(1, 8)),
        Para("p8", 2, 0, 66, Lines(2, 6), new BalanceRole(SectionEnd: true)),
        Blank("p9", 2, 66),
        new BalanceBlock(new BalanceAnchor("p10"), "table", 2, 74, 100, Table: new BalanceTable([50, 50])),
        Para("p11", 2, 174, 60, Lines(2, 5)),
        Heading("p12", 3, 0, 1),
        Para("p13", 3, 10, 50, Lines(3, 5)));
}
