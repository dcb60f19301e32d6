/*
 * Holds the outcome of an outline pass: a rules version, per-paragraph decisions and levels, plus
 * optional unresolved overrides, warnings and rule levels that callers can set through object
 * initializers.
 */
using System.Collections.Generic;

namespace ValsaNix.Services.Outline;

public sealed record OutlineResult(
    string RulesVersion,
    IReadOnlyList<OutlineDecision> Paragraphs,
    IReadOnlyList<OutlineLevel> Levels)
{
    /// <summary>
    /// These fields start empty, so reading the properties gives empty collections rather than null
    /// unless an initializer assigns null.
    /// </summary>
    private readonly IReadOnlyList<OutlineOverride> _unresolvedOverrides = [];
    private readonly IReadOnlyList<OutlineWarning> _warnings = [];
    private readonly IReadOnlyDictionary<string, int?> _ruleLevels =
        new Dictionary<string, int?>();

    public IReadOnlyList<OutlineOverride> UnresolvedOverrides { get => _unresolvedOverrides; init => _unresolvedOverrides = value; }

    public IReadOnlyList<OutlineWarning> Warnings { get => _warnings; init => _warnings = value; }

    public IReadOnlyDictionary<string, int?> RuleLevels { get => _ruleLevels; init => _ruleLevels = value; }
}
