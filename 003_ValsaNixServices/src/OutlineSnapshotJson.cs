using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>
/// One layout snapshot per page; Used and Remaining describe space inside the body rectangle, and
/// Blocks lists that page's content blocks.
/// </summary>
public sealed record PageOutline(
    int Page, int Section, double Width, double Height,
    double BodyLeft, double BodyTop, double BodyWidth, double BodyHeight,
    double Used, double Remaining,
    IReadOnlyList<OutlineBlock> Blocks)
{
    /// <summary>
    /// Optional members default to empty collections, so a snapshot without footnotes, fonts or
    /// findings never holds null lists.
    /// </summary>
    public IReadOnlyList<OutlineFootnote> Footnotes { get; init; } = Array.Empty<OutlineFootnote>();
    /// <summary>
    /// Null when the page has no footnote area.
    /// </summary>
    public OutlineFootnoteArea? FootnoteArea { get; init; }
    public PrintSetup? Print { get; init; }
    public IReadOnlyList<string> MissingLocalFonts { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> MissingFontSubstitutes { get; init; } = new Dictionary<string, string>();
    public int? MissingFontsFrom { get; init; }
    public IReadOnlyList<string> Uncertain { get; init; } = Array.Empty<string>();
}

public sealed record OutlineFootnoteArea(double TopMm, double HeightMm, double SeparatorMm, int Count);
