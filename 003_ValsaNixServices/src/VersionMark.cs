/*
 * Records describing one change between two document versions, with optional old and new
 * positions, text and picture details, plus a count summary of paragraphs, tables, pictures and
 * memos.
 */
using System.Text.Json;

namespace ValsaNix.Services;

public sealed record VersionChange(string Kind, string Where)
{
    /// <summary>
    /// Every detail below stays null unless set in an object initializer, so each change carries
    /// only the fields that apply to it.
    /// </summary>
    public int? Paragraph { get; init; }
    public int? NewParagraph { get; init; }
    public int? TableIndex { get; init; }
    public int? CellIndex { get; init; }
    public int? NewTableIndex { get; init; }
    public int? NewCellIndex { get; init; }
    public string? Before { get; init; }
    public string? After { get; init; }
    public int? PicturesBefore { get; init; }
    public int? PicturesAfter { get; init; }
    public string? PictureSizesBefore { get; init; }
    public string? PictureSizesAfter { get; init; }
}
public sealed record VersionSummary(int Paragraphs, int Tables, int Pictures, int Memos);
