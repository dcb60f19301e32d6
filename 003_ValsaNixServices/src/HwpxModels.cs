/*
 * Immutable records for a border line and an object caption; the caption derives its heights from
 * its line segments, never below ObjectFoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public sealed record HwpxBorderLine(string Type, double WidthMm, string Color);

public sealed record HwpxCaption(
    string Side,
    int Gap,
    string Text,
    IReadOnlyList<HwpxLineSeg> Lines)
{
    public IReadOnlyList<HwpxLayoutParagraph> Paragraphs { get; init; }
        = Array.Empty<HwpxLayoutParagraph>();
    public int Width { get; init; }
    public bool Blank { get; init; }
    public int ObjectFoot { get; init; }

    public int TextHeight => Lines.Count == 0
        ? 0
        : Math.Max(ObjectFoot, Lines.Max(l => l.VertPos + l.VertSize));
    /// <summary>
    /// Unlike TextHeight, this adds each line's Spacing, and a caption with no lines reports zero
    /// even when ObjectFoot is set.
    /// </summary>
    public int Height => Lines.Count == 0
        ? 0
        : Math.Max(ObjectFoot, Lines.Max(l => l.VertPos + l.VertSize + l.Spacing));
}
