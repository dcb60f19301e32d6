/*
 * Immutable records describe parts of an HWPX table: image geometry, table cells and cell borders.
 * Constructor parameters hold each record's required values. Init-only properties hold optional
 * settings with defaults, which callers set in an object initializer or with-expression.
 */
using System;
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>그룹 이미지의 위치·크기·자르기 정보.</summary>
public sealed record HwpxGroupImage(
    double Left, double Top, double Width, double Height,
    (double t, double r, double b, double l) Crop,
    bool Clipped)
{
    /// <summary>
    /// Ole is false unless set during initialization.
    /// </summary>
    public bool Ole { get; init; }
}

/// <summary>HWPX 표 셀.</summary>
public sealed record HwpxCell(
    int Index, int Row, int Col, int RowSpan, int ColSpan,
    int Width, int Height,
    int MarginLeft, int MarginRight, int MarginTop, int MarginBottom)
{
    public string VertAlign { get; init; } = "TOP";
    public string TextDirection { get; init; } = "HORIZONTAL";
    /// <summary>
    /// Ordinal prefix check against the uppercase "VERTICAL", so the default "HORIZONTAL" yields
    /// false.
    /// </summary>
    public bool Vertical => TextDirection.StartsWith("VERTICAL", StringComparison.Ordinal);
    public string LineWrap { get; init; } = "BREAK";
    public int BorderFill { get; init; }
    public bool Header { get; init; }
    public int ObjectBottom { get; init; }
    public int ObjectRise { get; init; }
    public int ObjectAbove { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset cell can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<HwpxPicture> Pictures { get; init; } = Array.Empty<HwpxPicture>();
}

/// <summary>셀 테두리(borderFill).</summary>
public sealed record HwpxBorder(
    HwpxBorderLine Left, HwpxBorderLine Right, HwpxBorderLine Top, HwpxBorderLine Bottom)
{
    /// <summary>
    /// Slash, BackSlash and Diagonal stay null when not set.
    /// </summary>
    public string? Slash { get; init; }
    public string? BackSlash { get; init; }
    public HwpxBorderLine? Diagonal { get; init; }
}
