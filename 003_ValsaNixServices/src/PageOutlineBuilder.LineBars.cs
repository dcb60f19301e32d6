namespace ValsaNix.Services;

/// <summary>
/// Derives the page overlay (paper + margin geometry, line boxes, table cells)
/// from the same layout model <see cref="LayoutAuditor"/> measures — so the
/// picture shows the geometry the hwpo was computed against, and a page that
/// overflows is still shown rather than failing.
/// </summary>
public static partial class PageOutlineBuilder
{
    /// <summary>Page numbers (document order, from 1) whose reading is not fully confident.</summary>
    public static IReadOnlyList<int> UncertainPages(IEnumerable<PageOutline> pages) =>
        pages.Where(p => p.Uncertain.Count > 0).Select(p => p.Page).ToList();

    /// <summary>
    /// One reason per kind found in that page's tables, in doc order: a cell
    /// without a positive height, or a table not set as a character whose
    /// lines start past the paper by more than <see cref="UncertainPastPaperMm"/>.
    /// </summary>
    static IReadOnlyList<string> UncertainReasons(PageOutline page)
    {
        var reasons = new List<string>();
        foreach (var table in page.Blocks.Where(b => b.Kind == "표"))
        {
            var cells = FlattenCells(table.Cells).ToList();
            // Each reason is added once per page however many tables show it.
            if (!reasons.Contains("piece_not_positive") &&
                cells.Any(c => c.Height <= .01 && c.LineBoxes.Count > 0 || c.Height < -.01))
                reasons.Add("piece_not_positive");
            var placement = table.TablePlacement;
            if (!reasons.Contains("lines_past_paper") &&
                (placement is not { TreatAsChar: true }) &&
                cells.SelectMany(c => c.LineBoxes).Any(l => l.Top > page.Height + UncertainPastPaperMm))
                reasons.Add("lines_past_paper");
        }
        return reasons;
    }

    /// <summary>
    /// Whether a line of <paramref name="p"/> after the first sets its text
    /// more than 15% wider than the room its indent push leaves, while still
    /// inside its own measure. Unless <paramref name="ratioOnly"/>, a line
    /// overshooting by less than its first letter (half of it with
    /// <paramref name="halfLetter"/>) does not count.
    /// </summary>
    static bool LaterLineOverfull(HwpxLayoutModel model, HwpxLayoutParagraph p, int indent, bool halfLetter = false, bool ratioOnly = false)
    {
        for (var i = 1; i < p.Lines.Count; i++)
        {
            var s = p.TextIndex(p.Lines[i].TextPos);
            var e = i + 1 < p.Lines.Count ? p.TextIndex(p.Lines[i + 1].TextPos) : p.Text.Length;
            while (e > s && char.IsWhiteSpace(p.Text[e - 1])) e--;
            if (e <= s) continue;

            // With wrap pieces skipped, a line not starting where the first
            // line starts, or left no room by the push, is not judged.
            if (OverfullSkipsWrapPieces && (halfLetter || ratioOnly)
                && (p.Lines[i].HorzPos != p.Lines[0].HorzPos
                    || p.Lines[i].HorzSize - Pushed(p, indent, i) <= 0))
                continue;
            var w = p.Lines[i].HorzSize - Pushed(p, indent, i);
            var full = MeasureWidth(model, p, s, e);
            // A line wider than its own measure is left alone; only text that fits the measure but
            // overruns the pushed room counts.
            if (full > p.Lines[i].HorzSize) continue;
            // Overshoot smaller than the first letter (or half of it) is treated as rounding
            // rather than an overfull line.
            if (!ratioOnly && full - w < MeasureWidth(model, p, s, s + 1) / (halfLetter ? 2 : 1)) continue;
            if (full > w * 1.15) return true;
        }
        return false;
    }

    /// <summary>
    /// A piece's horizontal push past its line's start: the positive indent
    /// on the first line, the negative one on later lines, plus the head's
    /// width where the head sits on that line.
    /// </summary>
    static int Pushed(HwpxLayoutParagraph p, int indent, int line)
    {
        if (HangingHeadTakesIndent && p.HeadHangs && p.HeadWidth > 0)
            return line == 0 ? Math.Max(indent, p.HeadWidth) : Math.Max(p.HeadWidth - indent, 0);
        // Otherwise the first line takes a positive indent and later lines a negative one; the
        // head adds on the first line, and on every line when it hangs.
        return (line == 0 ? Math.Max(indent, 0) : Math.Max(-indent, 0)) + (line == 0 || p.HeadHangs ? Math.Max(0, p.HeadWidth) : 0);
    }

    /// <summary>
    /// Whether row <paramref name="r"/> is a repeated header row: every cell
    /// in it is marked, or — while a build runs — is empty beside a marked
    /// cell of the same row.
    /// </summary>
    static bool HeaderRow(HwpxTable table, int r)
    {
        if (AnyTitleCellRepeats && table.ParentTable is null)
            return table.Cells.Any(c => c.Header && (TitleRowsBySpan ? c.Row <= r && r < c.Row + Math.Max(1, c.RowSpan) : c.Row == r));
        // A row with no cells is never a header row.
        return table.Cells.Any(c => c.Row == r)
            && table.Cells.Where(c => c.Row == r).All(c => c.Header
                || building is { } d && table.Cells.Any(x => x.Row == r && x.Header)
                    && CellParagraphs(d.Item1, table.Index, c.Index).All(i => string.IsNullOrWhiteSpace(d.Item1.Paragraphs[i].Text)));
    }

    /// <summary>
    /// A table's left edge within its column (or paper), from the table's
    /// horizontal anchor, alignment, offset and outer margins.
    /// </summary>
    static int FloatingLeft(HwpxPage geometry, HwpxTable table, (int Left, int Width) paragraph = default, (int Left, int Width)? column = null)
    {
        bool paper = table.HorzRelTo == "PAPER";
        var left = paper ? 0 : geometry.Left;
        var width = paper ? geometry.PaperWidth : geometry.TextWidth;
        // Column geometry replaces the text area only for column- and paragraph-relative tables
        // when a column is given.
        if (column is { } c && table.HorzRelTo is "COLUMN" or "PARA") { left += c.Left; width = c.Width; }
        if (table.HorzRelTo == "PARA") { left += paragraph.Left; width -= paragraph.Left + paragraph.Width; }
        return table.HorzAlign switch
        {
            "CENTER" => left + (width - table.Width) / 2 + table.HorzOffset,
            "RIGHT" or "OUTSIDE" => left + width - table.Width - table.HorzOffset - table.OutMarginRight,
            _ => left + table.HorzOffset + table.OutMarginLeft
        };
    }

    static OutlineBlock Shifted(OutlineBlock b, double dx) => b with
    {
        Left = b.Left + dx,
        LineBoxes = b.LineBoxes.Select(l => l with { Left = l.Left + dx }).ToList(),
        Pictures = b.Pictures.Select(p => p with { Left = p.Left + dx }).ToList(),
        Cells = b.Cells.Select(c => c with { Left = c.Left + dx }).ToList()
    };

    /// <summary>
    /// One page's geometry and block list, created with
    /// <paramref name="geometry"/> the first time the page is asked for.
    /// </summary>
    static (HwpxPage Geometry, List<OutlineBlock> Blocks) Page(SortedDictionary<int, (HwpxPage, List<OutlineBlock>)> pages, int page, HwpxPage geometry) =>
        pages.TryGetValue(page, out var existing) ? existing : pages[page] = (geometry, new List<OutlineBlock>());

    static List<OutlineCell> Cells(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table,
        double left, double top, int[] rowTop, int[] rowHeight, int bodyTop)
    {
        // Column widths in proportion to the table's width over its columns'
        // specified widths.
        var cols = Sizes(table.Cols, table.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), table.Width, false);
        var cells = new List<OutlineCell>();
        foreach (var cell in table.Cells)
        {
            var paragraphs = CellParagraphs(model, table.Index, cell.Index)
                .Select(i => (Paragraph: model.Paragraphs[i], Audit: audit[i])).ToList();
            var count = paragraphs.Sum(s => s.Audit.LineCount);
            var lastLine = paragraphs
                .SelectMany(s => s.Paragraph.Lines).LastOrDefault();
            var contentBottom = lastLine is null ? 0 : lastLine.VertPos + lastLine.VertSize;
            // The cell's height is the larger of its own and the rows it spans.
            var fit = Math.Max(EffectiveHeight(model, table, cell), SpanHeight(rowHeight, cell));
            // Room left after the margins, the lower of content and objects, and objects above; it
            // may be negative when content overflows.
            var fitAvail = fit - cell.MarginTop - cell.MarginBottom - Math.Max(contentBottom, cell.ObjectBottom) - cell.ObjectAbove;
            // Spare room in lines of the last line's pitch.
            var pitch = lastLine is null ? 0 : lastLine.VertSize + lastLine.Spacing;
            var rows = pitch <= 0 ? null
                : (double?)Math.Round(Math.Max(0, fitAvail / (double)pitch), 1);
            var text = string.Join(" ", paragraphs.Select(u => u.Paragraph.Text)).Trim();
            var x = left + Mm(CellX(table, cell, cols));
            // A cell row past the row table uses the last row's top.
            var y = top + Mm(bodyTop + rowTop[Math.Min(cell.Row, rowTop.Length - 1)]);
            var room = RiseRoom(fitAvail, cell);
            var shift = (cell.VertAlign switch
            {
                "CENTER" => Math.Max(0, room) / 2,
                "BOTTOM" => Math.Max(0, room),
                _ => 0
            }) + cell.ObjectAbove;
            var lines = paragraphs.SelectMany(q => q.Paragraph.Lines.Select((seg, i) =>
            {
                var (ratio, stretch) = Bar(model, q.Paragraph, q.Audit, i);
                return new OutlineLine(
                    x + Mm(cell.MarginLeft + seg.HorzPos) + Mm(seg.HorzSize) * stretch,
                    y + Mm(cell.MarginTop + shift + seg.VertPos),
                    Mm(seg.HorzSize), Mm(seg.VertSize), ratio)
                {
                    Baseline = y + Mm(cell.MarginTop + shift + seg.VertPos + seg.Baseline),
                    InkOffset = Mm(seg.HorzSize) * stretch,
                    Shadow = TextShadowAt(model, q.Paragraph, seg),
                    Hollow = HollowAt(model, q.Paragraph, seg),
                    List = q.Audit.ComList,
                    Paragraph = q.Audit.ComParagraph,
                    ParagraphKey = $"s{q.Paragraph.Section}/t{table.Index}/c{cell.Index}/p{q.Paragraph.Index}",
                    SourceLine = i,
                    StartsParagraph = i == 0,
                    EndsParagraph = i == q.Paragraph.Lines.Count - 1,
                    Align = model.Aligns.GetValueOrDefault(q.Paragraph.ParaShapeId, "JUSTIFY")
                };
            })).ToList();
            // Cells with no audit label are named by row and column; the preview text is cut at 60
            // characters.
            cells.Add(new OutlineCell(paragraphs.FirstOrDefault().Audit?.Cell ?? $"{cell.Row}:{cell.Col}", cell.Index, x, y,
                Mm(CellWidth(table, cell, cols)), Mm(fit), count, rows, text.Length > 60 ? text.Substring(0, 60) + "…" : text)
            {
                LineBoxes = lines,
                Border = model.Borders.GetValueOrDefault(cell.BorderFill)
            });
        }
        return cells;
    }

    /// <summary>
    /// A line's bar as fractions of its measure: the share the set text
    /// fills and where it starts, from the paragraph's alignment, its
    /// indent and head, and the text the line actually holds.
    /// </summary>
    static (double Ratio, double Stretch) Bar(HwpxLayoutModel model, HwpxLayoutParagraph p, LayoutAuditParagraph audit, int line, bool vertical = false)
    {
        var align = model.Aligns.GetValueOrDefault(p.ParaShapeId, "JUSTIFY");
        var last = line == p.Lines.Count - 1;
        var distribute = align is "DISTRIBUTE" or "DISTRIBUTE_SPACE";
        var full = distribute || align == "JUSTIFY" && !last;
        double measure = p.Lines[line].HorzSize;
        var indent = model.Indents.GetValueOrDefault(p.ParaShapeId);
        var head = line == 0 || p.HeadHangs ? p.HeadWidth : 0;
        double pushed = measure <= 0 ? 0 : Pushed(p, indent, line) / measure;
        if (line > 0 && p.HeadHangs && p.HeadWidth > 0 && indent < 0 && measure > 0 && LaterLineOverfull(model, p, indent))
            pushed = 0;
        else if (line > 0 && indent < 0 && !(p.HeadHangs && p.HeadWidth > 0) && measure > 0 && LaterLineOverfull(model, p, indent, true, true))
            pushed = 0;
        double anchor = align switch
        {
            "CENTER" => 0.5,
            "RIGHT" => 1.0,
            _ => 0.0
        };
        var start = p.TextIndex(p.Lines[line].TextPos);
        var end = line + 1 < p.Lines.Count ? p.TextIndex(p.Lines[line + 1].TextPos) : p.Text.Length;
        bool InLine(int at) => at >= start && at < end;
        // Math.Max guards a next line whose text position maps before this one; the text is then
        // empty rather than a negative length.
        var text = p.Text.Substring(start, Math.Max(start, end) - start);
        if (text.TrimEnd().Length == 0 || measure <= 0 || p.CharShapeIds.Count == 0 || model.CharShapes.Count == 0)
        {
            // With no text, no measure or no character shapes, the bar falls back to the audit's
            // last-line fill, or to a full line, less the push.
            var set = Math.Clamp((full || !last ? 1.0 : audit.LastLineFill ?? 1.0) - pushed, 0.0, 1.0);
            return (set, pushed + (1 - pushed - set) * anchor);
        }

        var trimmed = TrailingBlanksTrimmed(text);
        var spaces = trimmed.Length - trimmed.TrimStart().Length;
        if (SingleLetterNotSpread && distribute && trimmed.Trim().Length == 1)
        {
            full = false;
            anchor = 0;
        }
        // A hanging later line flagged 0x100000 whose push eats the whole measure overruns it: the
        // bar starts at the push plus leading blanks and spans the shown text.
        if (HangingPieceOverrun && line > 0 && indent < 0 && (p.Lines[line].Flags & 0x100000) != 0 && measure > 0 && Pushed(p, indent, line) >= measure)
        {
            var shownEnd = start + trimmed.TrimEnd().Length;
            return (Math.Max(0, MeasureWidth(model, p, start + spaces, shownEnd)) / measure,
                (Pushed(p, indent, line) + (spaces == 0 ? 0 : MeasureWidth(model, p, start, start + spaces))) / measure);
        }

        var objects = InlineObjects(model, p, line).ToList();
        // Leading blanks are counted only up to the first inline object or anchored table, which
        // sit in the text and end the lead.
        if (objects.Count > 0)
            spaces = Math.Min(spaces, Math.Max(0, objects.Min(o => o.TextBefore) - start));
        foreach (var table in AnchoredTables(model, p).Where(t => InLine(p.TextIndex(t.ControlPosition))))
            spaces = Math.Min(spaces, Math.Max(0, p.TextIndex(table.ControlPosition) - start));

        var textEnd = start + trimmed.Length;
        // A note, object or table anchored after trailing blanks extends the set text to its
        // position, so those blanks count in the fill.
        if (NoteAfterTrailingSpace)
        {
            var note = p.NoteWidths.Keys.Where(InLine).DefaultIfEmpty(0).Max();
            if (note > textEnd) textEnd = note;
        }
        if (ObjectAfterTrailingSpace)
        {
            var placed = objects.Select(o => o.TextBefore).Where(InLine).DefaultIfEmpty(0).Max();
            if (placed > textEnd) textEnd = placed;
        }
        if (TableAfterTrailingSpace)
        {
            var anchored = AnchoredTables(model, p).Select(t => p.TextIndex(t.ControlPosition)).Where(InLine).DefaultIfEmpty(0).Max();
            if (anchored > textEnd) textEnd = anchored;
        }

        var fill = (MeasureWidth(model, p, start, textEnd) + objects.Sum(o => ObjectAdvance(o))) / measure;
        double lead = spaces == 0 ? 0 : MeasureWidth(model, p, start, start + spaces) / measure;
        // If the push leaves less room than the first shown letter needs, the line is taken as
        // starting at the head alone, since the text could not have been set after the full push.
        if ((1 - pushed) * measure < MeasureWidth(model, p, start + spaces, start + spaces + 1))
            pushed = head / measure;
        else
        {
            // A single centered or right-aligned line that only fits without its indent push,
            // overshooting by at least half its first letter, is read as set without the push.
            var alone = (p.Lines.Count == 1 || line == 0 && indent > 0) && !full && align is "CENTER" or "RIGHT";
            if (alone && fill <= 1 && fill > 1 - pushed && !trimmed.Contains('\t')
                && (fill - (1 - pushed)) * measure >= MeasureWidth(model, p, start + spaces, Math.Min(start + spaces + 1, end)) / 2.0)
                pushed = head / measure;
            else if (line > 0 && indent < 0 && !trimmed.Trim().Contains(' ') && last && fill <= 1
                && (fill - (1 - pushed)) * measure > MeasureWidth(model, p, start + spaces, start + spaces + 1) / 2.0)
                pushed = head / measure;
        }
        // A positive first-line indent follows the line's flags when any are set: bit 0x100000
        // keeps the full push, any other leaves only the head.
        if (IndentByLineFlag && line == 0 && indent > 0 && p.Lines[0].Flags != 0 && measure > 0)
            pushed = (p.Lines[0].Flags & 0x100000) != 0 ? Pushed(p, indent, 0) / measure : head / measure;
        if (HangingIndentByLineFlag && line > 0 && indent < 0 && p.Lines[line].Flags != 0 && (p.Lines[line].Flags & 0x100000) == 0
            && (p.Lines[line].HorzPos == p.Lines[0].HorzPos || HangingWrapPieceByFlag) && measure > 0)
            pushed = 0;

        // An overfull unjustified line is scaled back so the text after the lead fits the room
        // left; with fill 1.1, lead 0.1 and push 0.2, scale is 0.7 / 1.0 = 0.7 and fill becomes
        // 0.8.
        double scale = OverfullLineFits && !full && fill > 1 - pushed && fill - lead > 0 && 1 - pushed - lead > 0
            ? (1 - pushed - lead) / (fill - lead) : 1;
        fill = lead + (fill - lead) * scale;
        if (InlineTablesMidText && !full)
            fill += AnchoredTables(model, p).Where(t => InLine(p.TextIndex(t.ControlPosition)))
                .Sum(t => t.Width + t.OutMarginLeft + t.OutMarginRight) / measure;
        double room = InlineTablesTakeRoom && !full
            ? AnchoredTables(model, p).Where(t => InLine(p.TextIndex(t.ControlPosition)))
                .Sum(t => t.Width + t.OutMarginLeft + t.OutMarginRight) / measure
            : 0;
        double before = InlineTablesTakeRoom && TablesBeforeText && !full && anchor > 0
            ? AnchoredTables(model, p).Where(t => InLine(p.TextIndex(t.ControlPosition)) && p.TextIndex(t.ControlPosition) <= start + spaces)
                .Sum(t => t.Width + t.OutMarginLeft + t.OutMarginRight) / measure
            : 0;

        int Visible(string t) => t.TrimEnd().Length;
        double extra = 0;
        // The last letter's extra width is only looked at on unjustified, right or centered lines
        // that fit their room, and only when its character shape is known.
        if (LastLetterExtraUnaligned && !full && anchor > 0 && fill <= 1 - pushed - before - room)
        {
            var visible = Visible(text);
            if (visible > 0 && start + visible - 1 < p.CharShapeIds.Count
                && model.CharShapes.TryGetValue(p.CharShapeIds[start + visible - 1], out var shape))
                extra = LastLetterExtra(p.Text[start + visible - 1], shape, anchor >= 1) / measure;
        }
        // Justified and distributed lines start right after push and lead; others are moved by the
        // spare room times the anchor, so a centered line with 0.4 spare starts 0.2 further in.
        var offset = pushed + before + lead + (full ? 0 : Math.Max(0, 1 - pushed - before - (fill - extra) - room) * anchor);
        var shown = text.TrimEnd().Length;
        double trailing = shown < trimmed.Length ? MeasureWidth(model, p, start + shown, start + trimmed.Length) / measure * scale : 0;
        // Both fractions are clamped to 0..1 so a bar never draws outside its measure; the set
        // share drops trailing blanks and the last letter's extra width.
        return (Math.Clamp(full ? 1 - pushed - lead : fill - lead - trailing - extra, 0.0, 1.0), Math.Clamp(offset, 0.0, 1.0));
    }

    /// <summary>
    /// The last letter's plain width beyond its measured one; only for an
    /// HFT face (or a shadowed one) when <see cref="LastLetterHftOnly"/> is
    /// on, and never negative on a right-aligned line when
    /// <see cref="LastLetterPositiveOnly"/> is on.
    /// </summary>
    static double LastLetterExtra(int cp, HwpxCharShape lastShape, bool rightAligned)
    {
        if (LastLetterHftOnly
            && !(lastShape.Langs.TryGetValue(HancomTextWidth.LangOf(cp), out var lang) && lang.HancomFont)
            && !(LastLetterShadowAnyFace && lastShape.Shadowed))
            return 0;
        var extra = HancomTextWidth.CharWidth(cp, lastShape, false, false, false)
            - HancomTextWidth.CharWidth(cp, lastShape, false, !LastLetterBoldAligned, true);
        return LastLetterPositiveOnly && extra < 0 && rightAligned ? 0 : extra;
    }
}
