/*
 * Holds the settings that pick which layout rules run and which pages are reported, plus the
 * record describing one layout finding.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValsaNix.Services.Balance;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValsaNix.Services;

public sealed record ReportLayoutOptions(double MinLastLineFill = 0.30, IReadOnlySet<string>? Rules = null, int? FromPage = null, int? ToPage = null)
{
    public static readonly string[] OptInRules = ["heading-no-blank-above"];
    /// <summary>
    /// A null Rules set enables every rule except the opt-in ones; a given set enables exactly its
    /// members.
    /// </summary>
    public bool On(string rule) => Rules?.Contains(rule) ?? !OptInRules.Contains(rule);
    /// <summary>
    /// A missing bound leaves that side open: FromPage 3 without ToPage hides page 2 and shows page
    /// 9.
    /// </summary>
    public bool Shown(int page) => (FromPage is not { } f || page >= f) && (ToPage is not { } t || page <= t);
}

public sealed record ReportLayoutIssue(string Id, string Rule, string Severity, int Page, int? List, int? Paragraph, string? Text, string Message)
{
    public string? Code => BalanceRules.LegacyRule.GetValueOrDefault(Rule);
    public object? Fix { get; init; }
    [JsonIgnore] public IReadOnlyList<int> Deletable { get; init; } = [];
}
