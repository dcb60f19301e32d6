/*
 * Immutable record of one picture's requested and resulting size in millimetres and pixels, the
 * available space, the fit result and an optional location.
 */
using System.Collections.Generic;

namespace ValsaNix.Services;

public sealed record PicturePlacement(
    double? RequestedWidthMm,
    double? RequestedHeightMm,
    double? WidthMm,
    double? HeightMm,
    int? PixelWidth,
    int? PixelHeight,
    double? AvailableWidthMm,
    string AvailableBasis,
    string Fit,
    bool Fitted,
    string Warning,
    int? List = null,
    int? Paragraph = null,
    double? AvailableHeightMm = null,
    int? Page = null,
    int? DisplayPage = null)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so they are set through an
    /// object initializer or a with-expression.
    /// </summary>
    public int? PictureIndex { get; init; }
    public bool NewParagraph { get; init; }
    public double? PreviousWidthMm { get; init; }
    public double? PreviousHeightMm { get; init; }
    public string? Fingerprint { get; init; }
}
