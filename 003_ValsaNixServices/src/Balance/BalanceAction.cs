using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValsaNix.Services.Balance;

/// <summary>One reviewable suggestion. Nothing here touches the document:
/// a lever only *proposes*.</summary>
public sealed record BalanceAction(string Lever, BalanceAnchor Anchor, System.Text.Json.Nodes.JsonObject Value, System.Text.Json.Nodes.JsonObject? Tool = null)
{
    /// <summary>The wire shape: `{lever, anchor, value}` and, for a lever that carries
    /// one, `tool`.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        // DeepClone is needed because a JsonNode can belong to one parent only. Attaching Value or
        // Tool directly would tie them to this object.
        System.Text.Json.Nodes.JsonObject o = new()
        {
            ["lever"] = Lever,
            ["anchor"] = JsonSerializer.SerializeToNode(Anchor, BalanceCase.Json),
            ["value"] = Value.DeepClone(),
        };
        if (Tool != null) o["tool"] = Tool.DeepClone();
        return o;
    }

    /// <summary>The body paragraphs this action names, from `value.anchors` (`p4`).</summary>
    public IReadOnlyList<int> Paragraphs => (Value["anchors"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray())
        .Select(a => (string?)a?["id"]).Select(id => id == null ? null : BalancePlannerIds.Body(id))
        .Where(p => p >= 0).Select(p => (int)p!).ToList();
}

/// <summary>
/// Body returns null rather than throwing when the id is not a body paragraph, so a single Where
/// can drop the non-matches.
/// </summary>
internal static class BalancePlannerIds
{
    public static int? Body(string id) =>
        Paragraph.Match(id) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;

    private static readonly Regex Paragraph = new(@"^p(\d+)$");
}
