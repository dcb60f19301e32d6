namespace ValsaNix.Services;

/// <summary>The colored places found in a document, with counts of runs and of colors elsewhere.</summary>
public sealed record ColorScan(
    System.Collections.Generic.List<ColorPlace> Places,
    int Runs,
    int Elsewhere,
    System.Collections.Generic.IReadOnlyList<System.ValueTuple<string, int>> OtherColors);
