using System;
using System.Collections.Generic;

namespace ValsaNix.Services;

/// <summary>
/// One paragraph of an HWPX document with the layout information read for it:
/// its place in the document (section, table cell, body index), its text and
/// shape ids, the line segments stored with it, and page/column break data.
/// </summary>
public sealed record HwpxLayoutParagraph(
    int Section,
    int? TableIndex,
    int? CellIndex,
    int? Row,
    int? Col,
    int Index,
    string Text,
    IReadOnlyList<int> CharShapeIds,
    IReadOnlyList<HwpxLineSeg> Lines,
    bool HasControls,
    int ParaShapeId)
{
    public bool HasLayoutObject { get; init; }

    public bool HasUnprintedField { get; init; }

    public IReadOnlyDictionary<int, int> InlineObjectWidths { get; init; } = new Dictionary<int, int>();

    /// <summary>
    /// -1 stands for no id recorded, as with FirstRunShapeId and DocumentOrder.
    /// </summary>
    public int EndShapeId { get; set; } = -1;

    public int FirstRunShapeId { get; init; } = -1;

    public int DocumentOrder { get; init; } = -1;

    public int? BodyIndex { get; init; }

    public int? NewPageNumber { get; init; }

    public string? PageStartsOn { get; init; }

    public bool PageBreakBefore { get; init; }

    public bool ColumnBreakBefore { get; init; }

    public HwpxColumns? Columns { get; init; }

    public int HeadWidth { get; init; }

    public bool HeadHangs { get; init; }

    public string? HeadText { get; init; }

    public int? OutlineLevel { get; init; }

    public IReadOnlyDictionary<int, int> TabWidths { get; init; } = new Dictionary<int, int>();

    public IReadOnlyDictionary<int, int> NoteWidths { get; init; } = new Dictionary<int, int>();

    public IReadOnlyList<int> Footnotes { get; init; } = Array.Empty<int>();

    public IReadOnlyList<HwpxFootnote> Notes { get; init; } = Array.Empty<HwpxFootnote>();

    public IReadOnlyList<(int, int)> Gaps { get; init; } = Array.Empty<(int, int)>();

    /// <summary>
    /// Maps a position to an index into <see cref="Text"/>, skipping the
    /// ranges listed in <see cref="Gaps"/>; the result is clamped to the text.
    /// </summary>
    public int TextIndex(int position)
    {
        int skipped = 0;
        foreach (var (start, length) in Gaps)
        {
            // This break assumes gaps are sorted by start; unsorted gaps would stop early and
            // leave later ones unskipped.
            if (position - skipped <= start)
            {
                break;
            }

            // Gap starts are text indexes and lengths count raw positions, so a position inside a
            // gap maps to that gap's start. With gaps (2,3), position 4 gives 2 and position 7
            // gives 4.
            skipped += Math.Min(length, position - skipped - start);
        }

        // The clamp keeps negative positions at 0 and positions past the end at Text.Length, so
        // callers always get a usable index.
        return Math.Clamp(position - skipped, 0, Text.Length);
    }
}
