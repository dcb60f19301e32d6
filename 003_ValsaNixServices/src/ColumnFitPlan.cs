/*
 * Record pairing before and after states (int arrays, heights, line counts) with a flag array and
 * two init-only lists.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record ColumnFitPlan(
    int[] Before,
    int[] After,
    bool[] Kept,
    int HeightBefore,
    int HeightAfter,
    int LinesBefore,
    int LinesAfter)
{
    /// <summary>
    /// Not a constructor parameter, so this stays null unless an object initializer or
    /// with-expression sets it.
    /// </summary>
    public IReadOnlyList<(int Height, string Text)> Floors { get; init; }
    public IReadOnlyList<IReadOnlyList<int>> EqualGroups { get; init; }
}
