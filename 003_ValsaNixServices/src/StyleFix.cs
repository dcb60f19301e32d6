/*
 * Describes one style change over a paragraph's Start–End range; Verification stays "unverified"
 * unless set at initialization.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record StyleFix(int Paragraph, int Start, int End, string Action, string From, string To)
{
    public string Verification { get; init; } = "unverified";
    public string? Reason { get; init; }

    public IReadOnlyList<StyledRun>? ActualRuns { get; init; }
}
