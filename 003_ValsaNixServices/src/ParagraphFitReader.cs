using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValsaNix.Services;

/// <summary>
/// Measures where an existing paragraph wraps, with the Hancom COM API.
///
/// The caret is planted at offset 0 and walked down the visual lines. The last
/// line's width is then measured against the readable width of the page body
/// or the table cell, and for a cell the room its height leaves after its top
/// and bottom margins is counted in lines of the paragraph's line spacing.
/// </summary>
public static class ParagraphFitReader
{
    public static ParagraphFit Measure(object hwp, int list, int para,
        IReadOnlyList<(int list, int para)>? sameCell = null)
    {
        var content = ReadLines(hwp, list, para);
        var text = string.Concat(content.Select(l => l.Text));
        var (fill, grant, basis, cellHeight) =
            Estimate(hwp, list, para, content, sameCell);
        // The line total counts full lines plus the fill of the last one, so 3 lines with the last
        // 0.4 full gives 2.4; it stays null when the fill could not be estimated.
        return new ParagraphFit(list, para, text, content.Count, fill,
            fill is double lastFill && content.Count > 0
                ? (double?)Math.Round(content.Count - 1 + lastFill, 2)
                : null,
            grant, content, basis)
        {
            CellHeight = cellHeight,
        };
    }


    /// <summary>
    /// Height recorded for the table cell under the caret; null outside a
    /// table cell or when the cell has no height.
    /// </summary>
    public static int? CellHeight(object hwp)
    {
        dynamic it = hwp;
        int sectionCount, section, page, column, line, pos;
        short over;
        string ctrlName;
        it.KeyIndicator(out sectionCount, out section, out page, out column, out line, out pos, out over, out ctrlName);
        // A control name starting with '(' is taken to mean the caret sits in a table cell;
        // anything else, including a null name, reports no height.
        if (!(ctrlName ?? "").StartsWith('(')) return null;

        dynamic pset = it.CreateAction("TablePropertyDialog").CreateSet();
        it.CreateAction("TablePropertyDialog").GetDefault(pset);
        int h = Int(pset.Item("ShapeTableCell").Item("Height"), 0);
        return h > 0 ? h : null;
    }

    public static List<LayoutAuditLine> ReadLines(object hwp, int list, int para)
    {
        dynamic it = hwp;
        var lines = new Dictionary<(int list, int para), List<LayoutAuditLine>>();

        bool placed = it.SetPos(list, para, 0);
        if (!placed) throw new ArgumentException($"문단 (list {list}, para {para})이 없습니다.");

        int gp, gpo, l, p;
        List<LayoutAuditLine>? seen;
        // Walking stops on whichever comes first: the caret leaving this paragraph, a walk that
        // adds no line, MoveDown failing, or 1000 steps as a hard cap against a caret that never
        // advances.
        for (int g = 0; g < 1000; g++)
        {
            int before = lines.TryGetValue((list, para), out seen) ? seen.Count : 0;
            DocumentLayoutAudit.WalkLine(it, lines, out gp, out l);
            if (gp != list || l != para) break;
            if ((lines.TryGetValue((list, para), out seen) ? seen.Count : 0) == before)
                break; // no forward progress
            if (!(bool)it.HAction.Run("MoveDown")) break;
        }

        // MoveDown can skip lines or land outside the paragraph, so this second pass resumes from
        // the end of the last recorded line until that end reaches the paragraph's end offset.
        it.SetPos(list, para, 0);
        it.HAction.Run("MoveParaEnd");
        it.GetPos(out gp, out gpo, out int totalEnd);
        for (int g = 0; g < 1000; g++)
        {
            if (!lines.TryGetValue((list, para), out seen) || seen.Count == 0) break;
            if (seen[^1].End >= totalEnd) break; // paragraph end reached
            int prev = seen.Count;
            var last = seen[^1].End;
            // The next line may open at the previous end or one past it; try both.
            foreach (var start in new[] { last, last + 1 })
            {
                if (start > totalEnd) continue;
                if ((bool)it.SetPos(list, para, start))
                {
                    DocumentLayoutAudit.WalkLine(it, lines, out gp, out p);
                    if (seen.Count > prev) break;
                }
            }
            // Neither start offset yielded a new line, so further passes would repeat the same
            // attempt.
            if (seen.Count == prev) break;
        }

        return lines.TryGetValue((list, para), out seen)
            ? seen
            : new List<LayoutAuditLine>();
    }

    static (double? fill, double? grant, string? basis, int? cellHeight) Estimate(
        object hwp, int list, int para, List<LayoutAuditLine> lines,
        IReadOnlyList<(int list, int para)>? sameCell)
    {
        // With no lines there is no last line to measure, so every estimate is null.
        if (lines.Count == 0) return (null, null, null, null);

        dynamic it = hwp;
        // The char and paragraph shape defaults below are read at the caret, so it must sit at the
        // paragraph's start first.
        it.SetPos(list, para, 0);

        dynamic cs = it.CreateAction("CharShape").CreateSet();
        it.CreateAction("CharShape").GetDefault(cs);
        int baseHeight = Int(cs.Item("Height"), 1000);
        var langBySlot = new Dictionary<string, HwpxLangShape>();
        foreach (var slot in HwpxLayoutModel.LangSlots)
        {
            var camel = char.ToUpperInvariant(slot[0]) + slot[1..];
            langBySlot[slot] = new HwpxLangShape(
                Str(cs.Item("FaceName" + camel)),
                Int(cs.Item("RelSize" + camel), 100),
                Int(cs.Item("Ratio" + camel), 100),
                Int(cs.Item("Spacing" + camel), 0));
        }
        var shape = new HwpxCharShape(baseHeight, langBySlot);

        dynamic ps = it.CreateAction("ParagraphShape").CreateSet();
        it.CreateAction("ParagraphShape").GetDefault(ps);
        // Paragraph margins and indent are halved before they are subtracted from HwpUnit widths;
        // a margin of 2000 removes 1000.
        int left = Int(ps.Item("LeftMargin"), 0) / 2;
        int right = Int(ps.Item("RightMargin"), 0) / 2;
        int indent = Int(ps.Item("Indentation"), 0) / 2;
        int ls = Int(ps.Item("LineSpacing"), 160);
        int lsType = Int(ps.Item("LineSpacingType"), 0);

        int? wrap = null;
        int? height = null;

        // Outside a table cell the height stays null, so these zero defaults only keep the later
        // Value reads non-null.
        int? top = 0, bottom = 0;

        // PageDef is in HwpUnit. Landscape takes the paper height as the width,
        // and the gutter narrows the body next to the left and right margins.
        string? basis = null;
        // List 0 is treated as the page body; any other list counts only when the caret is in a
        // table cell, and otherwise fill stays null.
        if (list == 0)
        {
            dynamic pageSet = it.CreateAction("PageSetup").CreateSet();
            it.CreateAction("PageSetup").GetDefault(pageSet);
            dynamic pd = pageSet.Item("PageDef");
            bool landscape = Int(pd.Item("Landscape"), 0) == 1;
            int paper = landscape ? Int(pd.Item("PaperHeight"), 0) : Int(pd.Item("PaperWidth"), 0);
            wrap = paper
                 - Int(pd.Item("LeftMargin"), 0) - Int(pd.Item("RightMargin"), 0)
                 - Int(pd.Item("GutterLen"), 0);
            basis = "쪽 본문 폭";
        }
        else
        {
            int sectionCount, section, page, column, line, pos;
            short over;
            string ctrlName;
            it.KeyIndicator(out sectionCount, out section, out page, out column, out line, out pos, out over, out ctrlName);
            if ((ctrlName ?? "").StartsWith('('))
            {
                dynamic tp = it.CreateAction("TablePropertyDialog").CreateSet();
                it.CreateAction("TablePropertyDialog").GetDefault(tp);
                dynamic cell = tp.Item("ShapeTableCell");
                wrap = Int(cell.Item("Width"), 0)
                     - Int(cell.Item("MarginLeft"), 0)
                     - Int(cell.Item("MarginRight"), 0);
                height = Int(cell.Item("Height"), 0);
                top = Int(cell.Item("MarginTop"), 0);
                bottom = Int(cell.Item("MarginBottom"), 0);
                basis = "칸 폭";
            }
        }

        // A positive indent narrows the first line, a negative (hanging) one
        // the lines after it.
        double? fill = null;
        if (wrap is int wrap0 && wrap0 > 0)
        {
            // Only one indent side applies: for a single line it is the first line (positive
            // indent), otherwise the last line is a later line (negative indent).
            int usable = wrap0 - left - right
                       - (lines.Count == 1 ? Math.Max(indent, 0) : Math.Max(-indent, 0));
            // Trailing spaces are trimmed so they do not add to the measured width.
            var lastText = lines[^1].Text.TrimEnd();
            if (usable > 0)
            {
                // Share of the usable width the last line fills.
                fill = Math.Round(Math.Clamp(
                    (double)HancomTextWidth.Width(lastText, _ => shape, false) / usable, 0, 1), 2);
            }
        }

        double? grant = null;
        if (height is int height0 && height0 > 0)
        {
            // Whole lines the cell height leaves after its margins and the
            // lines already in the cell.
            int natural = lsType == 0
                ? baseHeight * ls / 100
                : Math.Max(baseHeight, ls);
            // With sameCell given, lines from every paragraph in the cell are counted, re-reading
            // the others, which moves the caret.
            var n = sameCell is null
                ? lines.Count
                : sameCell.Sum(k => k.list == list && k.para == para
                    ? lines.Count
                    : ReadLines(hwp, k.list, k.para).Count);
            if (natural > 0)
                grant = Math.Round(Math.Max(0, (height0 - top.Value - bottom.Value - n * natural) / (double)natural), 1);
        }

        return (fill, grant, basis, height);
    }

    /// <summary>
    /// Values that are null or don't parse as an integer fall back to the given default, so a
    /// missing item never throws.
    /// </summary>
    static int Int(object value, int fallback) =>
        value is null ? fallback
            : int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var i) ? i : fallback;

    static string Str(object value) =>
        Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
