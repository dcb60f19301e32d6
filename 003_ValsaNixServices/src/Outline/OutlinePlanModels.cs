/*
 * Immutable records for an outline plan: per-level marker, numbering, count and style settings,
 * and a plan grouping those levels with rows, review notes, notices, unresolved overrides and
 * warnings.
 */
using System.Collections.Generic;

namespace ValsaNix.Services.Outline;

public sealed record OutlinePlanLevel(
    int Level,
    string MarkerKind,
    string Numbering,
    int Count,
    OutlineLevelStyle Style,
    OutlineLevelStyle Mode,
    string Source)
{
    /// <summary>
    /// Set only through an object initializer; because it sits outside the positional list,
    /// Deconstruct omits it, but record equality still compares it.
    /// </summary>
    public string MarkerKindMode { get; init; }

    public string MarkerKindSource { get; init; }
}

public sealed record OutlinePlan(
    string PlanId,
    string RulesVersion,
    IReadOnlyList<OutlinePlanLevel> Levels,
    IReadOnlyList<OutlinePlanRow> Rows,
    IReadOnlyList<string> Review,
    IReadOnlyList<string> Notices,
    IReadOnlyList<OutlineOverride> UnresolvedOverrides,
    IReadOnlyList<OutlineWarning> Warnings);
