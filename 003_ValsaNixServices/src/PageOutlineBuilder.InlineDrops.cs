/*
 * Works out where tables laid inline as characters sit within a paragraph line, and which page a
 * table's paragraphs land on. InlineDrop adds a vertical drop to a grid-centring drop; the
 * vertical drop comes from the line's tallest neighbouring inline table or object, its captions
 * and the paragraph's vertical alignment. InlineLeft measures the row of text, inline tables and
 * inline objects on the host's line and places the host by paragraph alignment. Static boolean
 * switches choose which rule applies. The page helpers read audit paragraphs found through
 * IndexOf(model).ByTable.
 */
using ValsaNix.Models;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Caps room at zero only when the cell has a positive rise that room falls short of; negative
    /// room is kept. With rise 500: room 300 gives 0, room -20 gives -20, room 600 gives 600.
    /// </summary>
    static int RiseRoom(int room, HwpxCell cell) =>
        cell.ObjectRise > 0 && room < cell.ObjectRise ? Math.Min(room, 0) : room;

    /// <summary>
    /// A non-null result ends InlineDropInLine at once. A null result leaves the choice to the
    /// caption and neighbour rules that follow.
    /// </summary>
    static int? DrawTextGroupDrop(HwpxTable table) =>
        DrawTextGroupTop && DrawTextTablesInBox && table.TreatAsChar && table.DrawTextHost >= 0 &&
        (table.DrawTextInGroupBox || (DrawTextBoxDrop && (table.DrawTextBoxInline || !DrawTextBoxDropInlineOnly)))
            ? table.DrawTextGroupY + table.DrawTextMarginTop + table.DrawTextLineDown
            : null;

    public static bool GridLineCentred { get; set; }

    public static bool FloatUnderPlacedFloat { get; set; }

    public static bool GridTextCentred { get; set; }

    // Centres the line block within whole grid pitches. Only a
    // paragraph whose paraPr carries snapToGrid with a
    // grid-configured page is grid-held.
    static int GridDrop(HwpxLayoutModel model, HwpxLayoutParagraph p, HwpxLineSeg line)
    {
        // The LineGrid > 0 pattern also keeps the division below from ever dividing by zero. The
        // first page of the paragraph's section supplies the grid.
        if (GridLineCentred && p.BodyIndex is { } && model.SnapToGrid.Contains(p.ParaShapeId) &&
            model.Pages.FirstOrDefault(pg => pg.Section == p.Section) is { LineGrid: > 0 } pg)
        {
            var block = line.VertSize + Math.Max(0, line.Spacing);
            var grid = pg.LineGrid;
            // Rounds the block up to whole pitches and splits the slack in half. For block 1500
            // and grid 1000: (1500+999)/1000*1000 = 2000, and (2000-1500)/2 = 250. An exact
            // multiple gives 0.
            return ((block + grid - 1) / grid * grid - block) / 2;
        }
        return 0;
    }

    static int InlineDrop(HwpxLayoutModel model, HwpxLayoutParagraph p, HwpxTable table, HwpxLineSeg line) =>
        InlineDropInLine(model, p, table, line) + GridDrop(model, p, line);

    static int InlineDropInLine(HwpxLayoutModel model, HwpxLayoutParagraph p, HwpxTable table, HwpxLineSeg line)
    {
        if (DrawTextGroupDrop(table) is { } text)
        {
            return text;
        }
        // The same caption choice is applied to the neighbours below, so block and tallestTable
        // are compared on equal terms.
        var withCaptions = InlineDropWithCaptions && table.CaptionAbove + table.CaptionBelow > 0;
        var block = table.Height + table.OutMarginTop + table.OutMarginBottom +
            (withCaptions ? table.CaptionAbove + table.CaptionBelow : 0);
        // Gives -1 when line is not among p.Lines.
        var lineIndex = p.Lines.ToList().IndexOf(line);
        // Finds the tallest other inline table on the same anchor and line, or inline object on
        // the line. DefaultIfEmpty makes it 0 when there are none, and later rules read 0 as
        // "alone on the line".
        var tallestTable = AnchoredTables(model, p)
            .Where(t => t.TreatAsChar && SameAnchor(t, p) && t.Index != table.Index &&
                t.ControlPosition >= 0 && LineHolding(p, t.ControlPosition) == lineIndex)
            .Select(t => t.Height + t.OutMarginTop + t.OutMarginBottom +
                (withCaptions ? t.CaptionAbove + t.CaptionBelow : 0))
            .Concat(InlineObjects(model, p, lineIndex).Select(o =>
            {
                // Only top or bottom captions add height; side captions are ignored.
                var captioned = withCaptions && o.Caption is { Side: "TOP" or "BOTTOM" } ? o.Caption : null;
                return o.Height + (InlineObjectTopMargin ? o.MarginTop : 0) + o.MarginBottom +
                    (captioned != null ? captioned.Gap + captioned.TextHeight : 0);
            }))
            .DefaultIfEmpty(0).Max();
        var lineHeight = line.VertSize;
        var singleLine = line.Baseline;
        // True when an earlier inline object has a bottom caption whose full height is within 100
        // of the line height.
        var besideTaller = BesideTallerCaptionedBefore && InlineObjects(model, p, lineIndex).Any(o =>
            o.ControlPosition < table.ControlPosition &&
            o.Caption is { Side: "BOTTOM" } c &&
            Math.Abs(o.Height + (InlineObjectTopMargin ? o.MarginTop : 0) + o.MarginBottom +
                c.Gap + c.TextHeight - line.VertSize) <= 100);
        // When a taller neighbour is still more than 100 shorter than the line, the line is
        // treated as that neighbour's height, with its baseline at 85%. For example, 2000 gives a
        // baseline of 1700.
        if (!besideTaller && tallestTable > block && tallestTable < line.VertSize - 100)
        {
            lineHeight = tallestTable;
            singleLine = (int)Math.Round(tallestTable * 0.85);
        }
        // Sits the block's 85% point on the real baseline, clamped to [0, VertSize - block].
        if (besideTaller && tallestTable > block)
        {
            return Math.Clamp(
                line.Baseline - (int)Math.Round(block * 0.85), 0, Math.Max(0, line.VertSize - block));
        }
        if (InlineTallerRises && tallestTable == 0 && table.Caption is not { Lines.Count: > 0 } &&
            block > lineHeight + Math.Max(0, line.Spacing) + 100)
        {
            return lineHeight + Math.Max(0, line.Spacing) - block;
        }
        // A short table more than 100 below the line height hangs under the text. The drop is
        // taken from the baseline plus the gap, optionally at least the 85% baseline spot. It is
        // clamped so the bottom margin may overhang.
        if (InlineDropBelowText && (tallestTable == 0 || (InlineTallestBelowText && tallestTable <= block)) &&
            block + 100 < lineHeight &&
            table.Caption is not { Lines.Count: > 0 })
        {
            return Math.Clamp(Math.Max(
                    singleLine + InlineBelowTextGap - table.Height - table.OutMarginTop,
                    InlineBelowText85 ? singleLine - (int)Math.Round(block * 0.85) : int.MinValue),
                0, lineHeight - block + table.OutMarginBottom);
        }
        // No drop when this table is the tallest, fills the line, or the tallest neighbour is far
        // shorter than the line.
        if (block >= tallestTable || block >= lineHeight || tallestTable < lineHeight - 100)
        {
            return 0;
        }
        // Missing shapes default to baseline alignment. With singleLine 850 and block 600, that
        // gives 850 - 510 = 340.
        var drop = model.VerticalAligns!.GetValueOrDefault(p.ParaShapeId, "BASELINE") switch
        {
            "TOP" => 0,
            "CENTER" => (lineHeight - block) / 2,
            "BOTTOM" => lineHeight - block,
            _ => singleLine - (int)Math.Round(block * 0.85),
        };
        return Math.Clamp(drop, 0, lineHeight - block);
    }

    static bool SameAnchor(HwpxTable t, HwpxLayoutParagraph p) =>
        p.BodyIndex is { } body ? t.ParentTable == null && t.AnchorBody == body
            : t.ParentTable == p.TableIndex && t.ParentCell == p.CellIndex && t.AnchorParagraph == p.Index;

    static int InlineLeft(HwpxLayoutModel model, HwpxLayoutParagraph p, HwpxTable table, int index = 0)
    {
        if (p.Lines.Count == 0)
        {
            return 0;
        }
        var lineIndex = Math.Min(index, p.Lines.Count - 1);
        var line = p.Lines[lineIndex];
        // For a table held inside a text-box drawing object, the host is the inline object at
        // DrawTextHost. Its pad then adds the group and box offsets.
        var inlineInBox = DrawTextTablesInBox && table.DrawTextHost >= 0;
        // Each member carries its advance width, left pad and whether it is the host, sorted by
        // control position.
        var row = AnchoredTables(model, p)
            .Where(t => t.TreatAsChar && SameAnchor(t, p) &&
                (!DrawTextTablesInBox || t.DrawTextHost < 0) && t.ControlPosition >= 0 &&
                LineHolding(p, t.ControlPosition) == lineIndex)
            .Select(t => (t.ControlPosition, w: t.Width + t.OutMarginLeft + t.OutMarginRight + t.CaptionLeft + t.CaptionRight,
                pad: t.OutMarginLeft, host: !inlineInBox && (t == table || t.Index == table.Index)))
            .Concat(InlineObjects(model, p, lineIndex).Select(o =>
                (o.ControlPosition,
                    w: ObjectAdvance(o),
                    pad: o.MarginLeft + (inlineInBox ? table.DrawTextGroupX + table.DrawTextMarginLeft + table.OutMarginLeft + table.DrawTextAlignX : 0),
                    host: inlineInBox && o.ControlPosition == table.DrawTextHost)))
            .OrderBy(o => o.ControlPosition).ToList();
        if (InlineRow && row.Any(o => o.host))
        {
            var lineStart = p.TextIndex(line.TextPos);
            var textEnd = lineIndex + 1 < p.Lines.Count
                ? p.TextIndex(p.Lines[lineIndex + 1].TextPos)
                : p.Text.Length;
            var host = row.First(o => o.host);
            var rowTextEnd = textEnd;
            // Trailing whitespace is trimmed, but never back past the last member; tabs are kept
            // when InlineTrailingTab is set.
            var trail = Math.Clamp(p.TextIndex(row[^1].ControlPosition), lineStart, textEnd);
            while (rowTextEnd > trail && char.IsWhiteSpace(p.Text[rowTextEnd - 1]) &&
                (!InlineTrailingTab || p.Text[rowTextEnd - 1] != '\t'))
            {
                rowTextEnd--;
            }
            var rowWidth = MeasureWidth(model, p, lineStart, rowTextEnd) + row.Sum(o => o.w);
            if (InlineTrailingNote)
            {
                // Adds note widths after the last member on this line. It skips notes whose text
                // index falls inside the measured text, which would be counted twice.
                rowWidth += p.Notes
                    .Where(n => n.Position > row[^1].ControlPosition && LineHolding(p, n.Position) == lineIndex)
                    .Select(n => p.TextIndex(n.Position))
                    .Where(at => rowTextEnd <= lineStart || ((at <= lineStart || at > rowTextEnd) &&
                        (at != 0 || lineStart != 0)))
                    .Sum(at => p.NoteWidths.GetValueOrDefault(at));
            }
            // Measures the host's offset as the width of text before it plus the widths of the
            // members before it.
            var left = MeasureWidth(model, p,
                lineStart, Math.Clamp(p.TextIndex(host.ControlPosition), lineStart, textEnd)) +
                row.TakeWhile(o => !o.host).Sum(o => o.w);
            var align = model.Aligns!.GetValueOrDefault(p.ParaShapeId, "JUSTIFY");
            var alignRatio = align switch { "CENTER" => 0.5, "RIGHT" => 1.0, _ => 0.0 };
            var indent = model.Indents!.GetValueOrDefault(p.ParaShapeId);
            var pushed = Pushed(p, indent, lineIndex);
            // The free width left on the line after the indent and the row, never below zero.
            var room = Math.Max(0, line.HorzSize - pushed - rowWidth);
            var justified = InlineJustified && align == "JUSTIFY" && lineIndex + 1 < p.Lines.Count;
            // Spreads room over gaps. The host moves by its share of gaps before it. With room
            // 1000 and 2 of 4 gaps before it, the host moves by 500.
            if ((InlineDistributed && align is "DISTRIBUTE" or "DISTRIBUTE_SPACE") || justified)
            {
                var at = Math.Clamp(p.TextIndex(host.ControlPosition), lineStart, rowTextEnd);
                var text = p.Text.Substring(lineStart, rowTextEnd - lineStart);
                var memberCount = row.TakeWhile(o => !o.host).Count();
                // Kept leading spaces are not stretched, so they are removed from the gap counts.
                var lead = justified || (DistributeSpaceKeepsLead && align == "DISTRIBUTE_SPACE") ||
                        (DistributeKeepsLead && align == "DISTRIBUTE")
                    ? text.TakeWhile(c => c == ' ').Count()
                    : 0;
                // Leading spaces are counted only up to the first member.
                if (LeadBeforeObjects && lead > 0 && row.Count > 0)
                {
                    lead = Math.Min(lead, Math.Max(0,
                        row.Min(o => Math.Clamp(p.TextIndex(o.ControlPosition), lineStart, rowTextEnd)) - lineStart));
                }
                int betweenGaps, leftGaps;
                // Justified and space-distributed lines stretch spaces only. DISTRIBUTE stretches
                // every character slot plus the joints between row members.
                if (align != "DISTRIBUTE")
                {
                    var txt = text.Count(c => c == ' ') - lead;
                    var before = Math.Max(0, p.Text[lineStart..at].Count(c => c == ' ') - lead);
                    betweenGaps = txt;
                    leftGaps = before;
                }
                else
                {
                    var total = text.Length - lead + row.Count - 1;
                    var before = at - lineStart - lead + memberCount;
                    leftGaps = before;
                    betweenGaps = total;
                }
                // With no gaps, the line falls back to plain alignment below.
                if (betweenGaps > 0)
                {
                    // The long product keeps room * leftGaps from overflowing int.
                    return line.HorzPos + pushed + left + host.pad + (int)((long)room * leftGaps / betweenGaps);
                }
            }
            // Centre moves half the room, right moves all of it, and other aligns move none.
            return line.HorzPos + pushed + (int)(room * alignRatio) + left + host.pad;
        }
        // A line with text but no host in the row starts at the line's left edge.
        if (!string.IsNullOrWhiteSpace(p.Text))
        {
            return line.HorzPos;
        }
        // A blank paragraph aligns the table alone within the line width less the table and its
        // side captions.
        var width = Math.Max(0, line.HorzSize - table.Width - table.CaptionLeft - table.CaptionRight);
        return line.HorzPos + (model.Aligns!.GetValueOrDefault(p.ParaShapeId, "JUSTIFY") switch
        {
            "CENTER" => width / 2,
            "RIGHT" => width,
            _ => 0,
        });
    }

    /// <summary>
    /// Returns the smallest positive page across all audit lines of the table's paragraphs, or 0
    /// when none has one.
    /// </summary>
    static int TableFirstComPage(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table)
    {
        var page = 0;
        foreach (var index in IndexOf(model).ByTable.GetValueOrDefault(table.Index) ?? [])
        {
            foreach (var line in audit[index].Lines)
            {
                if (line.Page > 0 && (page == 0 || line.Page < page))
                {
                    page = line.Page;
                }
            }
        }
        return page;
    }

    /// <summary>
    /// Returns a page only when every line of every table paragraph lies on the same positive page.
    /// A note paragraph, or an audit line count that differs from the model, gives 0, as does a
    /// table with no paragraphs.
    /// </summary>
    static int TableWholeComPage(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table)
    {
        var page = 0;
        foreach (var index in IndexOf(model).ByTable.GetValueOrDefault(table.Index) ?? [])
        {
            var paragraph = audit[index];
            if (paragraph.Note != null || paragraph.Lines.Count != model.Paragraphs[index].Lines.Count)
            {
                return 0;
            }
            foreach (var line in paragraph.Lines)
            {
                if (line.Page <= 0 || page > 0 && line.Page != page)
                {
                    return 0;
                }
                page = line.Page;
            }
        }
        return page;
    }
}
