using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValsaNix.Services.Balance;

/// <summary>
/// BalanceLayout v1.0 (spec §2) — the sidecar contract's data model. Immutable records with stable
/// JSON property names (the sidecar.mjs source is the normative schema; property names must not be
/// renamed). Optional members are nullable / default so v1 tolerates older sidecars; captured in
/// DECISIONS D10.
/// </summary>
public sealed record BalanceAnchor(
    string? Id = null,
    string? Fingerprint = null,
    IReadOnlyList<string>? HeadingPath = null,
    int? Ordinal = null)
{
    /// <summary>True when this anchor marks the same paragraph as <paramref name="other"/>: by id when
    /// ids are present on both, else by content fingerprint.</summary>
    public bool SameAs(BalanceAnchor other) =>
        Id != null && other.Id != null ? Id == other.Id : Fingerprint != null && other.Fingerprint != null && Fingerprint == other.Fingerprint;
    /// <summary>
    /// Falls back from id to fingerprint, and gives "?" when both are null, so an anchor with
    /// neither still prints but can never match another through SameAs.
    /// </summary>
    public override string ToString() => Id ?? Fingerprint ?? "?";
}

/// <summary>
/// StartsWith and Role take "auto" and "body" when absent, so older sidecars still produce a
/// complete page.
/// </summary>
public sealed record BalancePage(
    int No,
    double ContentHeightMm,
    double? ContentWidthMm = null,
    string? SectionId = null,
    string StartsWith = "auto",
    string Role = "body",
    // True only for pages the sidecar could not paginate (spec §2.0 overflow policy); omitted from
    // JSON while false.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Placeholder = false);

/// <summary>
/// UsedMm is measured against AvailMm for the line's page; Excluded marks a line that takes no part
/// in that count.
/// </summary>
public sealed record BalanceLine(
    int Page,
    double HeightMm,
    double AvailMm,
    double UsedMm,
    bool ForcedBreak = false,
    bool Excluded = false);

/// <summary>
/// SectionEnd is left out of JSON while false, like the placeholder flag on pages.
/// </summary>
public sealed record BalanceRole(
    int? HeadingLevel = null,
    string? CaptionOf = null,
    string? Describes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SectionEnd = false,
    string? GroupId = null);

/// <summary>
/// Every flag defaults to false, so a sidecar that omits one reads it as unset. The last three are
/// written only when true, keeping JSON from older sidecars unchanged.
/// </summary>
public sealed record BalanceFlags(
    bool KeepWithNext = false,
    bool PageBreakBefore = false,
    bool IntentionalBlank = false,
    bool HasHiddenPayload = false,
    bool InTableCell = false,
    bool Floating = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CollapsedGap = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Empty = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Numbered = false);
