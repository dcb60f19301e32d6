/*
 * Builds page outlines for an HWPX layout model through repeated layout passes, and supplies
 * helpers used during layout: font substitute lookup, per-page missing-font detection, vertical
 * shifting of outline records and bottom-extent measures for nested tables. Build runs BuildOnce
 * once, may rerun it with fragment centring off when footnote areas appear, then may run it a
 * third time with each page's excess footnote height carried forward. Each pass reads shared
 * static state: the public switches below and private fields that Build and BuildOnce set before a
 * pass and clear in finally blocks. Because this state is static, concurrent builds would observe
 * each other's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Maps each requested face to a substitute face that is non-empty and differs from it,
    /// comparing names ordinally. An empty face list returns an empty map at once.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SubstitutesOf(HwpxLayoutModel model, IReadOnlyList<string> faces)
    {
        if (faces.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        var wanted = new HashSet<string>(faces, StringComparer.Ordinal);
        var substitutes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Scans every language entry of every char shape. TryAdd keeps the first substitute met
        // for a face, so when entries disagree the result depends on enumeration order.
        foreach (var lang in model.CharShapes.Values.SelectMany(c => c.Langs.Values))
        {
            if (!wanted.Contains(lang.Face))
            {
                continue;
            }

            var substitute = lang.SubstFace;
            if (!string.IsNullOrEmpty(substitute) && substitute != lang.Face)
            {
                substitutes.TryAdd(lang.Face, substitute);
            }
        }

        return substitutes;
    }

    /// <summary>
    /// Merges the per-page lists and drops duplicates ignoring case, so "Batang" and "batang"
    /// become one entry. The ordinal sort then places uppercase names before lowercase ones.
    /// </summary>
    public static IReadOnlyList<string> MissingLocalFonts(IEnumerable<PageOutline> pages)
    {
        return pages
            .SelectMany(p => p.MissingLocalFonts)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Lists the faces used on this page's lines that HasFont rejects, returned sorted and unique
    /// by the ordinal SortedSet. When no FontAvailable callback is set, an empty list is returned,
    /// so nothing is reported missing.
    /// </summary>
    private static IReadOnlyList<string> PageMissingFonts(HwpxLayoutModel model, IReadOnlyDictionary<string, HwpxLayoutParagraph> byKey, IEnumerable<OutlineLine> lines)
    {
        if (FontAvailable == null)
        {
            return Array.Empty<string>();
        }

        var missing = new SortedSet<string>(StringComparer.Ordinal);
        var seen = new HashSet<(string, int)>();
        foreach (var line in lines)
        {
            var key = line.ParagraphKey;
            if (key == null || line.SourceLine is not int index)
            {
                continue;
            }

            // The same paragraph line can be drawn more than once, and the seen set checks each
            // (key, line) pair only once. Keys not in byKey and indexes past the paragraph's lines
            // are skipped.
            if (!seen.Add((key, index)) || !byKey.TryGetValue(key, out var paragraph) || index >= paragraph.Lines.Count)
            {
                continue;
            }

            // A line's characters run from its own TextPos to the next line's TextPos, or to the
            // end of the text for the last line. Both positions are mapped through TextIndex into
            // string indexes.
            int start = paragraph.TextIndex(paragraph.Lines[index].TextPos);
            int end = index + 1 < paragraph.Lines.Count
                ? paragraph.TextIndex(paragraph.Lines[index + 1].TextPos)
                : paragraph.Text.Length;
            // The start is clamped to zero, and the loop also stops at the end of the text or the
            // char shape id list, whichever is shorter.
            for (int k = Math.Max(0, start); k < end && k < paragraph.Text.Length && k < paragraph.CharShapeIds.Count; k++)
            {
                char ch = paragraph.Text[k];
                // Whitespace and U+FEFF need no glyph. A low surrogate is skipped because its code
                // point was already read at its high surrogate. Characters whose shape id has no
                // char shape are ignored.
                if (char.IsWhiteSpace(ch) || ch == '\uFEFF' || char.IsLowSurrogate(ch)
                    || !model.CharShapes.TryGetValue(paragraph.CharShapeIds[k], out var shape))
                {
                    continue;
                }

                int codePoint = CodePointAt(paragraph.Text, k);
                if (shape.Langs.TryGetValue(HancomTextWidth.LangOf(codePoint), out var lang)
                    && !string.IsNullOrWhiteSpace(lang.Face)
                    && !HasFont(lang.Face, lang.HancomFont))
                {
                    missing.Add(lang.Face);
                }
            }
        }

        return missing.ToList();
    }

    internal static int CodePointAt(string text, int i)
    {
        if (!char.IsHighSurrogate(text[i]) || i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
        {
            return text[i];
        }

        return char.ConvertToUtf32(text[i], text[i + 1]);
    }

    /// <summary>
    /// Static switches read by the layout code of this partial class. Being static, each setting
    /// applies to every later Build until it is changed.
    /// </summary>
    public static bool NestedTailToAnchor { get; set; }
    public static bool NestedRowContinuesDeep { get; set; }
    public static bool ContinuedPieceWrapsNested { get; set; }
    public static int ContinuedPieceWrapRoom { get; set; }
    public static bool ContinuedPieceWrapsFirst { get; set; }
    public static bool AlignedFirstPieceFills { get; set; }
    public static bool NestedBoxWrapsTables { get; set; }
    public static bool NestedBoxFillsDeep { get; set; }
    public static bool NestedSlackFirstBelow { get; set; }
    public static bool NestedMergedCrossingFills { get; set; }
    public static int NestedBoxSlack { get; set; }
    public static bool NestedSplitCellFillsDeep { get; set; }
    public static bool NestedLastRowCarries { get; set; }
    public static bool TailHeldHasTitles { get; set; }
    public static bool RestartOverUnreadPage { get; set; }
    public static bool RestartNeedsMeasured { get; set; }
    public static bool NestedDeepOrigin { get; set; }
    public static bool CentreFragmentInlineObjects { get; set; }

    /// <summary>
    /// Returns the lowest bottom edge among drawn cells of non-inline child tables placed in the
    /// given parent table and cell: top plus height plus the child's outer bottom margin through
    /// Mm. Returns null when no such cell is drawn.
    /// </summary>
    private static double? ChildTablesFoot(HwpxLayoutModel model, IReadOnlyList<OutlineCell> drawn, int parent, int parentCell)
    {
        double? foot = null;
        foreach (var cell in drawn)
        {
            if (cell.TableIndex is not int tableIndex)
            {
                continue;
            }

            var table = model.Tables.FirstOrDefault(t => t.Index == tableIndex);
            if (table != null && table.ParentTable == parent && table.ParentCell == parentCell && !table.TreatAsChar)
            {
                foot = Math.Max(foot ?? double.MinValue, cell.Top + cell.Height + Mm(table.OutMarginBottom));
            }
        }

        return foot;
    }

    /// <summary>
    /// Lazily yields the page number of every paged line in every non-inline child table at any
    /// depth below the table. It recurses through DeepFloatPages, so a page can appear many times.
    /// </summary>
    private static IEnumerable<int> DeepFloatPages(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table, int basePage)
    {
        return table.Cells
            .SelectMany(c => CellTables(model, table.Index, c.Index)
                .Where(t => t.ParentTable == table.Index && t.ParentCell == c.Index && !t.TreatAsChar))
            .SelectMany(t => t.Cells
                .SelectMany(x => PagedLines(model, audit, t, x, basePage).Select(l => l.Item2))
                .Concat(DeepFloatPages(model, audit, t, basePage)));
    }

    /// <summary>
    /// True only for a single-cell table that is the parent of at least one other table. A null
    /// index or an unknown table gives false.
    /// </summary>
    private static bool IsTableBox(HwpxLayoutModel model, int? tableIndex)
    {
        if (tableIndex is not int index)
        {
            return false;
        }

        var box = model.Tables.FirstOrDefault(t => t.Index == index);
        if (box == null || box.Cells.Count != 1)
        {
            return false;
        }

        return model.Tables.Any(t => t.ParentTable == box.Index);
    }

    /// <summary>
    /// Largest bottom spacing below the non-inline child tables of a cell, in model units; zero
    /// when there are none. A single-row, single-cell child also adds its cell's bottom margin plus
    /// the chain beneath it. For example, margins of 100, 50 and 30 give 180.
    /// </summary>
    private static int ChainBottom(HwpxLayoutModel model, HwpxTable parent, HwpxCell cell)
    {
        int bottom = 0;
        foreach (var child in CellTables(model, parent.Index, cell.Index)
                     .Where(t => t.ParentTable == parent.Index && t.ParentCell == cell.Index && !t.TreatAsChar))
        {
            int childBottom = child.OutMarginBottom;
            if (child.Rows == 1 && child.Cells.Count == 1)
            {
                childBottom += child.Cells[0].MarginBottom + ChainBottom(model, child, child.Cells[0]);
            }

            bottom = Math.Max(bottom, childBottom);
        }

        return bottom;
    }

    /// <summary>
    /// The with expression builds a new record. Top and baseline move by the same d, so the line
    /// keeps its internal geometry.
    /// </summary>
    private static OutlineLine ShiftLine(OutlineLine l, double d)
    {
        return l with { Top = l.Top + d, Baseline = l.Baseline + d };
    }

    private static OutlinePicture ShiftPicture(OutlinePicture p, double d)
    {
        return p with
        {
            Top = p.Top + d,
            CaptionLines = p.CaptionLines.Select(l => ShiftLine(l, d)).ToList(),
            TextLines = p.TextLines.Select(l => ShiftLine(l, d)).ToList(),
        };
    }

    /// <summary>
    /// Moves a cell and everything drawn inside it by d, recursing through nested cells and picture
    /// caption and text lines. Height and other unlisted members stay unchanged.
    /// </summary>
    private static OutlineCell ShiftCell(OutlineCell c, double d)
    {
        return c with
        {
            Top = c.Top + d,
            LineBoxes = c.LineBoxes.Select(l => ShiftLine(l, d)).ToList(),
            Pictures = c.Pictures.Select(p => ShiftPicture(p, d)).ToList(),
            NestedCells = c.NestedCells.Select(n => ShiftCell(n, d)).ToList(),
        };
    }

    public static bool NestedPieceFillsCell { get; set; }
    public static bool NestedFillUpToSaved { get; set; }
    public static bool NestedFirstParagraphFromTop { get; set; }
    public static bool NestedStartPageFromBefore { get; set; }
    public static bool NestedSavedRowCarries { get; set; }
    public static bool NestedRestartKeepsSpace { get; set; }
    public static bool NestedParaMargins { get; set; }
    public static bool NestedTailHoldsOwnLines { get; set; }
    public static bool SplitRowCut { get; set; }
    public static bool InlineTableLine { get; set; }
    public static bool FloatingTableHoldingLine { get; set; }
    public static bool SpanTailKeepsNestedFollowingLines { get; set; }
    public static bool FloatingTableAboveLine { get; set; }
    public static bool FloatingSiblingPageTop { get; set; }
    public static bool FloatingNegativeParagraphFloor { get; set; }

    public static bool Columns { get; set; }

    public static List<PageOutline> Build(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, int? pageCount = null)
    {
        // Clears any carried room left from an earlier call so the first pass lays out without
        // carried notes.
        carriedNoteRoom = null;
        var pages = BuildOnce(model, audit, pageCount);
        if (!CarriedNotesTakeRoom)
        {
            return pages;
        }

        if (NotesBeforeCentring && pages.Any(pg => pg.FootnoteArea != null))
        {
            // The finally block restores centring even if the pass throws.
            fragmentCentringOff = true;
            try
            {
                pages = BuildOnce(model, audit, pageCount);
            }
            finally
            {
                fragmentCentringOff = false;
            }
        }

        var carried = new Dictionary<int, int>();
        var drawn = new Dictionary<int, int>();
        foreach (var page in pages)
        {
            var area = page.FootnoteArea;
            if (area == null)
            {
                continue;
            }

            var hwpxPage = model.Pages.FirstOrDefault(g => g.Section == page.Section);
            if (hwpxPage == null)
            {
                continue;
            }

            // Converts millimetres to units at 7200 per inch; 25.4 mm becomes 7200.
            int height = (int)Math.Round(area.HeightMm * 7200d / 25.4);
            drawn[page.Page] = height;
            // Only an excess above 100 units over the room NoteRoom allows for the page is carried
            // into the next pass.
            if (height - NoteRoom(model, audit, hwpxPage, page.Page) > 100)
            {
                carried[page.Page] = height - NoteRoom(model, audit, hwpxPage, page.Page);
            }
        }

        // The third pass is skipped when nothing is carried, unless RowOverNotesCarries is set and
        // some page drew a footnote area.
        if (carried.Count == 0 && (!RowOverNotesCarries || drawn.Count == 0))
        {
            return pages;
        }

        carriedNoteRoom = carried;
        drawnNoteArea = drawn;
        try
        {
            return BuildOnce(model, audit, pageCount);
        }
        finally
        {
            carriedNoteRoom = null;
            drawnNoteArea = null;
        }
    }

    public static bool CarriedNotesTakeRoom { get; set; }

    public static bool RowOverNotesCarries { get; set; }

    private static List<PageOutline> BuildOnce(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, int? pageCount)
    {
        // A fresh memo for each pass keeps paged lines cached under one pass's carried room from
        // being reused by the next. The memo and its model and audit are cleared afterwards.
        pagedLinesMemo = PagedLinesMemo
            ? new Dictionary<(int, int, int), List<(HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int))>>()
            : null;
        memoModel = model;
        memoAudit = audit;
        try
        {
            return BuildOnceMemo(model, audit, pageCount);
        }
        finally
        {
            pagedLinesMemo = null;
            memoModel = null;
            memoAudit = null;
        }
    }
}
