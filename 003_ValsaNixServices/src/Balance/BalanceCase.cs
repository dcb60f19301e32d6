using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNix.Services.Balance;

/// <summary>
/// <c>balance-case</c> – one document's laid-out pages and blocks, with the rules version and
/// profile it was checked under, where it came from, and the findings the author allows.
/// </summary>
public sealed record BalanceCase(
    string RulesVersion,
    string Profile,
    IReadOnlyList<BalancePage> Pages,
    IReadOnlyList<BalanceBlock> Blocks,
    string? Source = null)
{
    /// <summary>Findings the author accepts on purpose: a code at one anchor is not reported.</summary>
    public IReadOnlyList<BalanceAllow>? Allows { get; init; }

    /// <summary>The case file's JSON form: camelCase names, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>A finding the author allows: its code at one anchor.</summary>
public sealed record BalanceAllow(string Code, BalanceAnchor Anchor);

/// <summary>
/// One finding of the balance rules: id, rule code, severity, page, anchor and message. Issues
/// of one group share a GroupId; only the representative one is shown in compact output.
/// </summary>
public sealed record BalanceIssue(
    string Id,
    string Code,
    string Severity,
    int Page,
    BalanceAnchor Anchor,
    string Message,
    string? GroupId,
    bool Representative,
    string? Detail);
