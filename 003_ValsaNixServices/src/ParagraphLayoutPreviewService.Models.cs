/*
 * Immutable records that hold a paragraph layout's style, each measured line, and the combined
 * result with its hints, preview path and text hash.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record ParagraphLayoutStyle(
    double WidthPx,
    string FontFamily = "맑은 고딕",
    double FontSizePt = 10,
    bool Bold = false,
    double LineHeightMultiplier = 1.4);

/// <summary>
/// Start and length count UTF-16 code units, so they index straight into a C# string.
/// </summary>
public sealed record ParagraphLayoutLine(
    int Index,
    int StartUtf16,
    int LengthUtf16,
    string Text,
    double WidthPx,
    double AvailableWidthPx,
    double FillRatio,
    bool ExplicitBreak,
    bool Overflows);

public sealed record ParagraphLayoutResult(
    string Renderer,
    ParagraphLayoutStyle Style,
    int LineCount,
    IReadOnlyList<ParagraphLayoutLine> Lines,
    string[] Hints,
    string PreviewPath,
    string TextSha256);
