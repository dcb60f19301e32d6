/*
 * Finds table cells hidden under another cell's span, folds hidden tracked deletions out of the
 * paragraph tree, and works out horizontal and vertical offsets for tables placed in text boxes.
 * HideTrackChanges changes the tree in two passes. The first pass joins paragraphs whose hidden
 * deletion swallowed the paragraph end. The second tags hidden delete marks and swaps deleted
 * objects for empty ctrl elements. Both text-box offset methods need the table's paragraph to sit
 * directly under the box's drawText. Several steps run only when switches such as HiddenTrackJoins
 * or DrawTextFloatExtent are on.
 */
using System.Xml.Linq;

namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel {
    /// <summary>
    /// Walks cells in document order and collects those lying inside an earlier visible cell's
    /// span. For example, a cell at (0,0) with rowSpan 2 and colSpan 2 marks rows 0–1 and columns
    /// 0–1, so later cells at (0,1), (1,0) and (1,1) are collected. A covered cell that holds a
    /// nested tbl stays out of the set and records its own span instead.
    /// </summary>
    internal static HashSet<XElement> CoveredCells(XElement table)
    {
        HashSet<XElement> covered = [];
        // Entries are row, column, row span and column span, and only cells that were not covered
        // add one.
        List<(int, int, int, int)> spans = new();
        foreach (var tc in table.Elements(Hp + "tr").Elements(Hp + "tc"))
        {
            var addr = tc.Element(Hp + "cellAddr");
            var span = tc.Element(Hp + "cellSpan");
            var row = Attr(addr, "rowAddr");
            var col = Attr(addr, "colAddr");
            if (spans.Any(s => s.Item1 <= row && row < s.Item1 + s.Item3 &&
                               s.Item2 <= col && col < s.Item2 + s.Item4))
            {
                // 중첩 표(tbl)가 든 셀은 접지 않고 스팬으로 센다.
                var subList = tc.Element(Hp + "subList");
                if (subList is null || !subList.Descendants(Hp + "tbl").Any())
                {
                    covered.Add(tc);
                    continue;
                }
            }
            // With the default of 1, an unspanned cell covers only its own address.
            spans.Add((row, col, Attr(span, "rowSpan", 1), Attr(span, "colSpan", 1)));
        }
        return covered;
    }

    private static bool IsTrackMark(XElement e)
    {
        return e.Name.LocalName is "insertBegin" or "insertEnd" or "deleteBegin" or "deleteEnd";
    }

    /// <summary>
    /// Set by the join pass of HideTrackChanges on a deleteEnd it has already joined, so the same
    /// mark cannot trigger a second join.
    /// </summary>
    private static bool IsMergedEnd(XElement e)
    {
        return (string?)e.Attribute(MergedEnd) == "1";
    }

    private static bool IsHiddenDelete(XElement e)
    {
        return (string?)e.Attribute(HiddenMark) == "1";
    }


    /// <summary>
    /// Does nothing unless some change ids are to be hidden. The join pass also needs
    /// HiddenTrackJoins. The marking pass works per paragraph, so a hidden deletion is followed
    /// only within the paragraph holding its marks.
    /// </summary>
    private void HideTrackChanges(XElement root)
    {
        if (_hiddenDeletes.Count > 0)
        {
            // The snapshot still lists paragraphs that a join removes. Their Parent becomes null,
            // which skips them. The while loop repeats so that a chain of joinable paragraphs
            // folds into the first one.
            foreach (var p in root.Descendants(Hp + "p").ToList())
                while (HiddenTrackJoins && p.Parent is not null)
                {
                    // After a join, the runs moved in from the next paragraph come last, so their
                    // deleteEnd is the one checked on the next round.
                    var last = p.Elements(Hp + "run").Descendants()
                        .LastOrDefault(e => e.Name.LocalName == "deleteEnd");
                    // A join needs the deletion to reach the paragraph end, its TcId (default -1)
                    // to be hidden, and the mark not to be joined already.
                    if (last is null || (string?)last.Attribute("paraend") != "1" ||
                        !_hiddenDeletes.Contains(Attr(last, "TcId", -1)) || IsMergedEnd(last))
                    {
                        break;
                    }

                    var next = p.ElementsAfterSelf().FirstOrDefault();
                    if (next is null || next.Name != Hp + "p" || (string?)next.Attribute("merged") != "1" || next.Element(Hp + "linesegarray") is not null)
                    {
                        break;
                    }
                    // Marking the end before moving anything is what lets the loop stop on this
                    // mark.
                    last.SetAttributeValue(MergedEnd, "1");
                    var run = next.Elements(Hp + "run").ToList();
                    foreach (var r in run)
                    {
                        r.Remove();
                    }
                    var lsa = p.Element(Hp + "linesegarray");
                    if (lsa is not null)
                    {
                        // Moved runs go before the linesegarray so it stays the last child.
                        lsa.AddBeforeSelf(run);
                    }
                    else
                    {
                        p.Add(run);
                    }

                    // The surviving paragraph takes the paragraph shape and style of the one it
                    // absorbs.
                    foreach (var attr in new[] { "paraPrIDRef", "styleIDRef" })
                    {
                        var v = next.Attribute(attr);
                        if (v is not null)
                        {
                            p.SetAttributeValue(attr, v.Value);
                        }
                    }

                    next.SetAttributeValue("merged", "2");
                    next.Remove();
                }
            foreach (var p in root.Descendants(Hp + "p").ToList())
            {
                // Holds the Ids of hidden deleteBegin marks in this paragraph whose deleteEnd has
                // not been seen yet.
                var open = new HashSet<string>();

                void See(XElement mark)
                {
                    // A missing Id reads as the empty string, so unnamed begin and end marks pair
                    // with each other.
                    var id = (string?)mark.Attribute("Id") ?? "";
                    // A deleteBegin is hidden by its change id. A deleteEnd is hidden only when
                    // its Id was opened earlier in this paragraph.
                    if (mark.Name.LocalName == "deleteBegin" && _hiddenDeletes.Contains(Attr(mark, "TcId", -1)))
                    {
                        open.Add(id);
                        mark.SetAttributeValue(HiddenMark, "1");
                    }
                    else if (mark.Name.LocalName == "deleteEnd" && open.Remove(id))
                    {
                        mark.SetAttributeValue(HiddenMark, "1");
                    }
                }

                // Children are snapshotted because objects are replaced in place. Marks may sit
                // directly in a run or inside a t element.
                foreach (var c in p.Elements(Hp + "run").Elements().ToList())
                {
                    if (c.Name == Hp + "t")
                    {
                        foreach (var m in c.Elements().Where(IsTrackMark))
                        {
                            See(m);
                        }
                        // Text elements are never replaced, even inside an open hidden deletion.
                        continue;
                    }

                    if (IsTrackMark(c))
                    {
                        See(c);
                        continue;
                    }

                    // Inside a hidden deletion, every other run child becomes an empty ctrl.
                    // Existing ctrl and secPr elements stay as they are.
                    if (open.Count > 0 && c.Name != Hp + "ctrl" && c.Name != Hp + "secPr")
                    {
                        c.ReplaceWith(new XElement(Hp + "ctrl"));
                    }
                }
            }
        }
    }

    private static XElement? GroupOf(XElement e)
    {
        // Ancestors come nearest first and stop at the enclosing paragraph, so the last container
        // found is the outermost group within that paragraph. The result is null when the element
        // is ungrouped.
        return e.Ancestors().TakeWhile(a => a.Name != Hp + "p").LastOrDefault(a => a.Name.LocalName == "container");
    }

    // 글상자 안 문단의 정렬에 따른 표의 가로 밀림. 이 표 말고 다른 본문이 있으면 그대로 둔다.
    private static int DrawTextAlignOf(HwpxLayoutModel model, XElement table)
    {
        // Stopping at tc means a table inside a cell of another table within the box gets no
        // shift.
        var box = table.Ancestors().TakeWhile(a => a.Name != Hp + "tc").FirstOrDefault(a => a.Name == Hp + "drawText");
        var prg = table.Ancestors(Hp + "p").FirstOrDefault();
        if (box is null || prg is null || prg.Parent?.Parent != box)
        {
            return 0;
        }

        // Alignments other than CENTER and RIGHT, and unknown shape ids, count as left.
        var align = model.Aligns.GetValueOrDefault(Attr(prg, "paraPrIDRef")) switch { "CENTER" => 0.5, "RIGHT" => 1.0, _ => 0.0 };
        // 첫 줄 들여쓰기 — 표가 문단의 첫 내용일 때만 준다.
        if (align == 0)
        {
            if (DrawTextFirstIndent)
            {
                var indent = model.Indents.GetValueOrDefault(Attr(prg, "paraPrIDRef"));
                // The first child of the first run, ignoring empty t elements, must be this table.
                if (indent > 0 && prg.Element(Hp + "run")?.Elements().FirstOrDefault(e => e.Name.LocalName != "t" || !string.IsNullOrEmpty(e.Value)) == table)
                {
                    return indent;
                }
            }

            return 0;
        }
        // A centre or right shift needs a paragraph with no visible text and exactly one object.
        if (prg.Elements(Hp + "run").Elements(Hp + "t").Any(t => !string.IsNullOrWhiteSpace(t.Value)) ||
            prg.Elements(Hp + "run").Elements().Count(e => e.Name.LocalName is "tbl"
                or "pic" or "rect" or "container" or "ole" or "equation") != 1)
        {
            return 0;
        }

        var laid = prg.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").ToList() ?? [];
        if (laid.Count != 1)
        {
            return 0;
        }

        var outs2 = table.Element(Hp + "outMargin");
        var extent = Attr(table.Element(Hp + "sz"), "width") + Attr(outs2, "left") + Attr(outs2, "right");
        // Example: horzsize 30000, width 20000 and margins of 100 each give extent 20200 and slack
        // 9800, so CENTER returns 4900.
        return (int)Math.Round(Math.Max(0, Attr(laid[0], "horzsize") - extent) * align);
    }

    // 글상자 안 표가 놓인 글줄의 세로 자리. 글상자의 세로 정렬 몫을 더한다.
    private static int DrawTextLineDownOf(XElement table, bool floating = false)
    {
        var body = table.Ancestors().TakeWhile(a => a.Name != Hp + "tc").FirstOrDefault(a => a.Name == Hp + "drawText");
        var box = body?.Parent;
        var prg = table.Ancestors(Hp + "p").FirstOrDefault();
        if (box is null || prg is null || prg.Parent?.Parent != body)
        {
            return 0;
        }
        var l = prg.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").ToList() ?? [];
        var at = ControlPositionOf(prg, table);
        // Picks the last lineseg whose textpos does not pass the control position, with negative
        // positions treated as 0. Falls back to the first lineseg.
        var mine = l.LastOrDefault(l => Attr(l, "textpos") <= Math.Max(0, at)) ?? l.FirstOrDefault();
        // Floating tables measure from the paragraph top instead of from their line.
        var gap = floating ? ParagraphTop(prg)
            : mine is null ? 0 : Attr(mine, "vertpos");
        var subList = body.Element(Hp + "subList");
        // TOP or a missing vertAlign returns the line position as is. For CENTER and BOTTOM,
        // subList is therefore non-null below.
        var align = (string?)subList?.Attribute("vertAlign") switch { "CENTER" => 0.5, "BOTTOM" => 1.0, _ => 0.0 };
        if (align == 0)
        {
            return gap;
        }
        int boxH;
        if (BoxDrawnInGroup(box) is { } flip)
        {
            boxH = (int)Math.Round(flip.Bottom - flip.Top);
        }
        else
        {
            boxH = Attr(box.Element(Hp + "curSz"), "height");
        }
        // Without a positive height, orgSz height is multiplied by every scaMatrix e5 value, and
        // values that fail to parse count as 1.
        if (boxH <= 0)
        {
            var csz = box.Element(Hp + "renderingInfo");
            var zoom = csz is null ? 1 : csz.Elements().Where(m => m.Name.LocalName == "scaMatrix")
                .Aggregate(1.0, (acc, m) => acc * (double.TryParse((string?)m.Attribute("e5"),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 1));
            boxH = (int)Math.Round(Attr(box.Element(Hp + "orgSz"), "height") * zoom);
        }
        var outs = body.Element(Hp + "textMargin");
        // Content height is the lowest line bottom across the box's paragraphs, or 0 when none has
        // lines.
        var content = subList!.Elements(Hp + "p")
            .SelectMany(p => p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg")
                ?? Array.Empty<XElement>())
            .Select(l => Attr(l, "vertpos") + Attr(l, "vertsize")).DefaultIfEmpty().Max();
        // Example: boxH 10000, margins of 500 each and content 4000 give space 5000, and CENTER
        // adds 2500.
        var space = boxH - Attr(outs, "top") - Attr(outs, "bottom") - content;
        if (DrawTextFloatExtent)
        {
            var overTop = 0;
            var through = content;
            // Top-and-bottom floating tables placed relative to their paragraph can reach above
            // the first line or below the last. overTop keeps the highest top, never above 0.
            // through keeps the lowest bottom, including outer margins.
            foreach (var p in subList!.Elements(Hp + "p"))
            {
                foreach (var t in p.Elements(Hp + "run").Elements(Hp + "tbl"))
                {
                    var ptbl = t.Element(Hp + "pos");
                    if ((string?)ptbl?.Attribute("treatAsChar") == "1" || (string?)t.Attribute("textWrap") != "TOP_AND_BOTTOM")
                    {
                        continue;
                    }
                    if ((string?)ptbl?.Attribute("vertRelTo") is "PARA" or null)
                    {
                        var oms = t.Element(Hp + "outMargin");
                        var top = ParagraphTop(p) + Attr(ptbl, "vertOffset");
                        overTop = Math.Min(overTop, top);
                        through = Math.Max(through, top + Attr(oms, "top") + Attr(t.Element(Hp + "sz"), "height") + Attr(oms, "bottom"));
                    }
                }
            }
            var drawn = boxH - Attr(outs, "top") - Attr(outs, "bottom") - (through - overTop);
            // The widened extent applies only when a table sticks out and room remains.
            // Subtracting overTop pushes the line down by the part above the top.
            if (overTop < 0 || through > content)
            {
                if (drawn > 0)
                {
                    return gap - overTop + (int)Math.Round(drawn * align);
                }
            }
            return gap + (space > 0 ? (int)Math.Round(space * align) : 0);
        }

        // Negative space adds nothing, so overfull boxes keep content at the top.
        return gap + (space > 0 ? (int)Math.Round(space * align) : 0);
    }

    private static (double Left, double Top, double Right, double Bottom)? BoxDrawnInGroup(XElement box)
    {
        // Returns null unless both switches are on and the box is grouped. Callers then fall back
        // to curSz or orgSz.
        return DrawTextBoxMatrix && DrawTextInGroup && GroupOf(box) is not null ? DrawnBox(box) : null;
    }

    // 묶음(container) 겹이 하나 이하인 개체인지.
    private static bool GroupDepthScaled(XElement box)
    {
        // Counting stops at the nearest paragraph, so an ungrouped object also qualifies.
        return box.Ancestors().TakeWhile(a => a.Name != Hp + "p").Count(a => a.Name.LocalName == "container") <= 1;
    }

    private static int ScaleShift(XElement obj, string e)
    {
        var matrix = obj.Element(Hp + "renderingInfo");
        // Sums the named attribute over all scaMatrix entries, with unparsable values counting as
        // 0, and rounds the total. The result is 0 without renderingInfo.
        return matrix is null ? 0 : (int)Math.Round(matrix.Elements().Where(m => m.Name.LocalName == "scaMatrix")
            .Sum(m => double.TryParse((string?)m.Attribute(e), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0));
    }

    private static bool IsMarkpen(XElement e)
    {
        return e.Name.LocalName is "markpenBegin" or "markpenEnd";
    }

    // 자리를 차지하지 않는 표시(변경 추적 표시·형광펜).
    private static bool NoPosition(XElement e)
    {
        // && binds tighter than ||, so each kind of mark is gated by its own switch.
        return TrackMarksZero && IsTrackMark(e) || RunMarkpenZero && IsMarkpen(e);
    }

    public bool IsCollapsedGap(HwpxLayoutParagraph p)
    {
        // U+FEFF is stripped before the blank test. A shape id with no LineSpacings entry gives
        // false. The heading type is passed only when the shape has a heading entry.
        return string.IsNullOrWhiteSpace(p.Text.Replace("\uFEFF", "")) && !p.HasLayoutObject &&
            LineSpacings.TryGetValue(p.ParaShapeId, out var ls) &&
            HwpxParaShape.IsCollapsedGapShape(ls.Type, ls.Value, _headings.TryGetValue(p.ParaShapeId, out var hg) ? hg.Type : null);
    }
}
