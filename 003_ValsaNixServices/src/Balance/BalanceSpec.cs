using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Balance;

/// <summary>The committed spec the judges and the gallery share, read from the embedded resources.</summary>
public static class BalanceSpec
{
    private static readonly System.Reflection.Assembly Here = typeof(BalanceSpec).Assembly;

    private static string? Resource(string name)
    {
        using Stream? stream = Here.GetManifestResourceStream(name);
        // An absent resource yields null, so callers choose the fallback, as Version does with
        // "0.0.0".
        return stream == null ? null : new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>The imported spec's version.</summary>
    public static string Version { get; } = (Resource("balance/VERSION") ?? "0.0.0").Trim().TrimStart('v');

    /// <summary>
    /// Strips the 17-character "balance/profiles/" prefix and the 5-character ".json" suffix, so
    /// "balance/profiles/exam.json" lists as "exam". Ordinal sort keeps the list order
    /// culture-independent.
    /// </summary>
    public static IReadOnlyList<string> Profiles { get; } = Here.GetManifestResourceNames()
        .Where(n => n.StartsWith("balance/profiles/", StringComparison.Ordinal)
                 && n.EndsWith(".json", StringComparison.Ordinal))
        .Select(n => n[17..^5])
        .OrderBy(n => n, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// The membership check is what makes the null-forgiving read below hold. An unknown id yields
    /// null instead of a missing-resource failure.
    /// </summary>
    public static BalanceProfile? Profile(string id) =>
        Profiles.Contains(id) ? BalanceProfile.Parse(Resource($"balance/profiles/{id}.json")!) : null;
}

public static class BalanceCheck
{
    /// <summary>`document.maxIssues`: the shown issue count, every count and the score keep counting past it.</summary>
    public const int MaxIssues = 30;
    /// <summary>The producer stamped on every answer.</summary>
    public const string LayoutEngine = "hwp-outline";

    /// <summary>One line for the badge.</summary>
    public static string Summary(IEnumerable<BalanceIssue> issues)
    {
        // Only representative issues count. Repeats grouped under one representative do not
        // inflate the badge.
        List<BalanceIssue> shown = issues.Where(i => i.Representative).ToList();
        // The order of Levels fixes the badge order, e.g. "error 2 · warning 5".
        List<string> parts = Levels
            .Select(l => (level: l, n: shown.Count(i => i.Severity == l)))
            .Where(x => x.n > 0).Select(x => $"{x.level} {x.n}").ToList();
        return parts.Count == 0 ? "문제 없음" : string.Join(" · ", parts);
    }

    public static double Penalty(IEnumerable<BalanceIssue> issues, BalanceProfile profile) =>
        issues.Where(i => i.Representative).Sum(i => profile.PenaltyOf(i.Severity));

    /// <summary>`sha256` of the layout with its `source` removed, taken over the typed form.</summary>
    public static string Revision(BalanceCase layout) =>
        "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(layout with { Source = null }, BalanceCase.Json))))[..16].ToLowerInvariant();

    /// <summary>The structured position behind a surface anchor, spelled under `at`.
    /// Body paragraphs, list paragraphs and tables have one; every other anchor has none.</summary>
    public static object? At(BalanceAnchor anchor) =>
        anchor.Id switch
        {
            var id when id != null && BodyParagraph.Match(id) is { Success: true } m =>
                new { section = 0, paragraph = int.Parse(m.Groups[1].Value) },
            var id when id != null && ListParagraph.Match(id) is { Success: true } m =>
                new { section = int.Parse(m.Groups[1].Value), paragraph = int.Parse(m.Groups[2].Value) },
            var id when id != null && Table.Match(id) is { Success: true } m =>
                new { table = int.Parse(m.Groups[1].Value) },
            _ => null,
        };

    /// <summary>The check answer. With `detail`, omitted repeated issues and the `layout`
    /// are added.</summary>
    public static System.Text.Json.Nodes.JsonObject Answer(
        BalanceCase layout, BalanceProfile profile, bool detail = false,
        IReadOnlySet<string>? codes = null) => Answer(layout, profile,
            BalanceRules.Check(layout, profile), detail, codes);

    /// <summary>The check answer over an issue set already computed, so `BalanceRules.Check`
    /// does not run a second time.</summary>
    public static System.Text.Json.Nodes.JsonObject Answer(
        BalanceCase layout, BalanceProfile profile,
        IReadOnlyList<BalanceIssue> all, bool detail, IReadOnlySet<string>? codes)
    {
        List<BalanceIssue> issues = codes == null ? all.ToList() : all.Where(i => codes.Contains(i.Code)).ToList();
        List<BalanceIssue> shown = detail ? issues : issues.Where(i => i.Representative).ToList();
        // Counts shown issues past the cap, e.g. 45 representatives give 30 listed and more = 15.
        // Detail lists everything, so more stays 0.
        int more = detail ? 0 : Math.Max(0, shown.Count - MaxIssues);
        // Summary and penalty use the full filtered set, not the truncated list, so they keep
        // counting past MaxIssues.
        System.Text.Json.Nodes.JsonObject json = new()
        {
            ["rulesVersion"] = layout.RulesVersion,
            ["revision"] = Revision(layout),
            ["profile"] = profile.Id,
            ["profileVersion"] = profile.Version,
            ["layoutEngine"] = LayoutEngine,
            ["stale"] = false,
            ["summary"] = Summary(issues),
            ["penalty"] = Penalty(issues, profile),
            ["issues"] = new System.Text.Json.Nodes.JsonArray(shown.Take(detail ? int.MaxValue : MaxIssues)
                .Select(i => (System.Text.Json.Nodes.JsonNode)Issue(i, detail)).ToArray()),
        };
        // more is written only when positive, so its absence means nothing was cut.
        if (more > 0) json["more"] = more;
        if (detail) json["layout"] = JsonSerializer.SerializeToNode(layout, BalanceCase.Json)!;
        return json;
    }

    /// <summary>The issue's judgement code. A legacy rule maps to the code now.</summary>
    public static string? Code(string rule) =>
        BalanceRules.Judged.Contains(rule) ? rule : BalanceRules.LegacyRule.GetValueOrDefault(rule);

    /// <summary>A repair that worsens a condition it reports must not read as a fix: a map from
    /// issue CODE to its shown-issue delta (after minus before), zero conditions omitted.</summary>
    public static System.Text.Json.Nodes.JsonObject? Changes(
        IEnumerable<BalanceIssue> before, IEnumerable<BalanceIssue> after, IReadOnlySet<string>? codes = null)
    {
        // Counts keep only representatives within the code filter, so a delta compares what the
        // answer shows.
        Dictionary<string, int> b = Counts(before), a = Counts(after);
        System.Text.Json.Nodes.JsonObject changes = new();
        foreach (string code in a.Keys.Union(b.Keys).Order(StringComparer.Ordinal))
        {
            int delta = a.GetValueOrDefault(code) - b.GetValueOrDefault(code);
            // A positive delta means the repair added issues of that code.
            if (delta != 0) changes[code] = delta;
        }
        // Null, not an empty object, signals that nothing changed.
        return changes.Count == 0 ? null : changes;

        Dictionary<string, int> Counts(IEnumerable<BalanceIssue> list) => list
            .Where(i => i.Representative && (codes == null || codes.Contains(i.Code)))
            .GroupBy(i => i.Code).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>Paragraphs worth deleting for the codes a run repairs.
    /// Descending, so deleting them bottom-up leaves every remaining anchor where the check
    /// positioned it.</summary>
    public static List<int> Deletable(
        BalanceCase layout, IEnumerable<BalanceIssue> issues,
        IReadOnlySet<string> codes, BalanceProfile profile)
    {
        IReadOnlyList<BalanceBlock> blocks = layout.Blocks;
        // With a duplicated id, the first block wins.
        Dictionary<string, int> index = blocks.Select((b, i) => (b, i))
            .Where(x => x.b.Anchor.Id != null).GroupBy(x => x.b.Anchor.Id!)
            .ToDictionary(g => g.Key, g => g.First().i);
        // A block may be deleted only if it is blank and not marked intentional, inside a table
        // cell or a collapsed gap.
        static bool las(BalanceBlock b) => b.Blank && b.Flags?.IntentionalBlank != true
            && b.Flags?.InTableCell != true && b.Flags?.CollapsedGap != true;
        // A run stops at the first block that is not deletable.
        System.Collections.Generic.IEnumerable<BalanceBlock> Run(int i) => blocks.Skip(i).TakeWhile(las);

        HashSet<BalanceBlock> blocksOut = [];
        foreach (BalanceIssue issue in issues.Where(i => codes.Contains(i.Code)))
        {
            // Issues whose anchor does not resolve to a block propose nothing.
            if (issue.Anchor.Id == null || !index.TryGetValue(issue.Anchor.Id, out int i)) continue;
            IEnumerable<BalanceBlock> run = issue.Code switch
            {
                "BL011" => blocks.Where(b => b.On(issue.Page) && las(b)),
                "BL005" => Run(i).Where(b => b.Page == issue.Page),
                "BL006" => Run(i).Skip(profile.MaxBlankRun),
                _ => [],
            };
            // A set, so a block reached by several issues is named once.
            blocksOut.UnionWith(run);
        }
        // Only body-paragraph ids can be deleted. Blocks with list or table ids drop out here.
        return blocksOut.Select(b => BodyParagraph.Match(b.Anchor.Id ?? "")).Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderByDescending(p => p).ToList();
    }

    private static System.Text.Json.Nodes.JsonObject Issue(BalanceIssue i, bool detail)
    {
        System.Text.Json.Nodes.JsonObject o = new()
        {
            ["id"] = i.Id, ["code"] = i.Code, ["severity"] = i.Severity, ["page"] = i.Page,
            ["anchor"] = JsonSerializer.SerializeToNode(i.Anchor, BalanceCase.Json), ["message"] = i.Message,
        };
        if (i.GroupId != null) o["groupId"] = i.GroupId;
        // In compact output, representative is written only when false, so an absent field means
        // representative.
        if (detail || !i.Representative) o["representative"] = i.Representative;
        if (At(i.Anchor) is { } at) o["at"] = JsonSerializer.SerializeToNode(at);
        return o;
    }

    private static readonly string[] Levels = ["error", "warning", "info"];
    private static readonly Regex BodyParagraph = new(@"^p(\d+)$");
    private static readonly Regex ListParagraph = new(@"^l(\d+)p(\d+)$");
    private static readonly Regex Table = new(@"^t(\d+)$");

    /// <summary>The codes `--fix` can repair.</summary>
    public static readonly string[] Fixable = ["BL005", "BL006", "BL011"];
}
