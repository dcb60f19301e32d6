/*
 * Records for positioned layout boxes. An OutlineCell holds its geometry, text, line boxes, border
 * and pictures, and can nest further cells. An OutlinePicture holds its box, caption and text
 * lines, crop and images.
 */
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

public sealed record OutlineCell(
    string Address,
    int CellIndex,
    double Left,
    double Top,
    double Width,
    double Height,
    int Lines,
    double? SpareLines,
    string Text)
{
    /// <summary>
    /// Collections default to empty, so they can be enumerated without null checks unless set to
    /// null.
    /// </summary>
    public IReadOnlyList<OutlineLine> LineBoxes { get; init; } = [];
    public HwpxBorder? Border { get; init; }
    public IReadOnlyList<OutlinePicture> Pictures { get; init; } = [];
    public IReadOnlyList<OutlineCell> NestedCells { get; init; } = [];
    public int? RepeatedFrom { get; init; }
    public int? TableIndex { get; init; }
}

public sealed record OutlinePicture(
    double Left,
    double Top,
    double Width,
    double Height)
{
    public IReadOnlyList<OutlineLine> CaptionLines { get; init; } = [];
    public IReadOnlyList<OutlineLine> TextLines { get; init; } = [];
    public string? InlineParagraphKey { get; init; }
    public string? ParagraphKey { get; init; }
    public int? List { get; init; }
    public int? Paragraph { get; init; }
    public int? ControlPosition { get; init; }
    public string Kind { get; init; } = "그림";
    /// <summary>
    /// The three JsonIgnore properties are left out of System.Text.Json output.
    /// </summary>
    [property: JsonIgnore] public bool CarriedOn { get; init; }
    [property: JsonIgnore] public double CarriedAbove { get; init; }
    /// <summary>
    /// The default crop spans 0 to 1 on both axes.
    /// </summary>
    public (double Left, double Top, double Right, double Bottom) Crop { get; init; } = (0, 0, 1, 1);
    public bool Clipped { get; init; }
    public int Angle { get; init; }
    [property: JsonIgnore] public bool Metafile { get; init; }
    public IReadOnlyList<OutlineGroupImage> Images { get; init; } = [];

    /// <summary>
    /// "p3" and position 2 give "p3/picture/2"; both null give "/picture/".
    /// </summary>
    public string Key => $"{ParagraphKey}/picture/{ControlPosition}";
}
