/*
 * Bundles a rendered page image with the bounds of its lines and pictures, letting a view map
 * points back to outline content.
 */
using System.Windows;
using System.Windows.Media;
using ValsaNix.Services;

namespace ValsaNix.Views;

public sealed record LayoutLineHit(
    Rect Bounds,
    string ParagraphKey,
    int LineNumber,
    OutlineLine Line,
    string Location)
{
    public Rect ParagraphBounds { get; init; }
}

public sealed record LayoutPictureHit(
    Rect Bounds,
    OutlinePicture Picture,
    string Location);

public sealed record LayoutPagePresentation(
    PageOutline Page,
    DrawingImage Image,
    IReadOnlyList<LayoutLineHit> Lines,
    int Paragraphs)
{
    public Rect CanvasBounds { get; init; }
    /// <summary>
    /// Empty by default, so pages without pictures need no initializer.
    /// </summary>
    public IReadOnlyList<LayoutPictureHit> Pictures { get; init; } = Array.Empty<LayoutPictureHit>();
    public int? PdfSheet { get; init; }
    /// <summary>
    /// Adds the sheet number only when PdfSheet has a value.
    /// </summary>
    public string Title => PdfSheet is int sheet
        ? $"{Page.Page}쪽 · PDF {sheet}장만"
        : $"{Page.Page}쪽";
}
