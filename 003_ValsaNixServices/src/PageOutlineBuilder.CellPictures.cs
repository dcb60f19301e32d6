/*
 * Computes page-space rectangles for the pictures inside one table cell, or for a body paragraph
 * when bodyIndex is given, and yields one OutlinePicture for each picture that lands on the
 * requested page. Each picture is matched to its laid-out paragraph through IndexOf(model), and it
 * is dropped when that paragraph has no lines or its audited line lies on another page. Floating
 * pictures are then positioned from a paragraph, page or paper reference using offsets, margins
 * and alignment. Inline pictures are placed along their text line from measured text widths,
 * paragraph alignment and vertical alignment. Many branches depend on static switches of the
 * partial class. Positions are offsets from contentX/contentY, with origin subtracted from line
 * vertical positions.
 */
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

/// <summary>Places review rectangles with the same page + line-segment logic as renderer overlay.</summary>
public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Runs as an iterator, so no picture is placed until the caller enumerates it. audit must be
    /// indexed the same way as model.Paragraphs, because audit[index] and model.Paragraphs[index]
    /// are read together throughout.
    /// </summary>
    static IEnumerable<OutlinePicture> CellPictures(HwpxTable table, HwpxCell cell, IReadOnlyList<LayoutAuditParagraph> audit, int page, HwpxPage? geometry,
        HwpxLayoutModel model, int? bodyIndex, double contentX, double contentY, int origin)
    {
        foreach (var picture in cell.Pictures)
        {
            // The ?? fallback runs only when bodyIndex is null. A body lookup always produces an
            // int (-1 when the body index is missing), never null, so the (table, cell, paragraph)
            // key is tried only for cell pictures.
            var index = (bodyIndex is int b ? IndexOf(model).ByBody.GetValueOrDefault(b, -1) : (int?)null)
                        ?? IndexOf(model).ByKey.GetValueOrDefault((table.Index, cell.Index, picture.Paragraph), -1);
            // This skip keeps the p.Lines[k] and audit[index] reads below from running on a
            // missing or empty paragraph.
            if (index < 0 || model.Paragraphs[index].Lines.Count == 0) continue;
            var p = model.Paragraphs[index];
            // When no geometry is passed, a page is looked up only if CellPicturesByPage is set
            // and the picture is horizontally or vertically relative to PAPER or PAGE. That lookup
            // takes the first model page whose Section equals page, or else the first page. A null
            // paper disables both paper/page branches further down.
            var paper = geometry ?? (CellPicturesByPage && picture.HorzRelTo is "PAPER" or "PAGE" ||
                                     CellPicturesByPage && picture.VertRelTo is "PAPER" or "PAGE"
                ? model.Pages.FirstOrDefault(pg => pg.Section == page) ?? model.Pages.FirstOrDefault()
                : null);
            // A cell picture in section 1, table 2, cell 3, paragraph 4 gets the key
            // "s1/t2/c3/p4". A body picture gets "s{section}/body/{index}".
            var paragraphKey = bodyIndex is null ? $"s{table.Section}/t{table.Index}/c{cell.Index}/p{picture.Paragraph}" : $"s{p.Section}/body/{p.Index}";
            // Inline pictures sit on the line that holds their control position. Floating pictures
            // are always measured from the paragraph's first line.
            var k = picture.Inline ? LineHolding(p, picture.ControlPosition) : 0;
            var line = p.Lines[k];
            // A page of 0 means the audit has no entry for that line. The check below treats 0 as
            // unknown and does not filter on it.
            var linePage = k < audit[index].Lines.Count ? audit[index].Lines[k].Page : 0;
            // For a floating picture anchored to the page or paper, the page comes from the last
            // audited line that starts at or before the control position (the line holding it),
            // provided that line has a known page.
            if (FloatingPageFromHoldingLine && !picture.Inline && picture.VertRelTo is "PAGE" or "PAPER" && picture.ControlPosition >= 0 &&
                audit[index].Lines.LastOrDefault(l => l.Start <= picture.ControlPosition) is { Page: > 0 } holding)
                linePage = holding.Page;
            // Pictures whose line is known to be on a different page are left for that page's
            // pass.
            if (linePage > 0 && linePage != page) continue;
            double width = Mm(picture.Width), height = Mm(picture.Height);

            // The placed box carries the picture's own kind, crop and images, and the COM list and
            // paragraph of its paragraph.
            OutlinePicture Place(double atX, double atY) => new(atX, atY, width, height)
            {
                ParagraphKey = paragraphKey, List = audit[index].ComList, Paragraph = audit[index].ComParagraph,
                ControlPosition = picture.ControlPosition, Kind = picture.Kind, Crop = picture.Crop,
                Clipped = picture.Clipped, Angle = picture.Angle, Metafile = picture.Metafile, Images = picture.Images.At(atX, atY)
            };

            // x0 is the line's horizontal size and is later used as the available width.
            // lineAdvanceY is the top of the line relative to the content origin.
            double x0 = Mm(line.HorzSize), lineAdvanceY = contentY + Mm(line.VertPos - origin);
            double captionTopBox = picture.Caption is { Side: "TOP" } c ? Mm(c.Gap + c.TextHeight) : 0;
            if (!picture.Inline)
            {
                // Unlike captionTopBox, this counts a caption on either the TOP or the BOTTOM
                // side, because it feeds the whole-box height used for page alignment.
                var captionBoxSide = ((HwpxCaption?)picture.Caption)?.Side is "BOTTOM" or "TOP" ? Mm(picture.Caption!.Gap + picture.Caption.TextHeight) : 0;
                // Horizontal alignment becomes the fraction of free space placed to the left: 0
                // for left, .5 for centre, 1 for right. capShift then applies the left margin for
                // left alignment, the negated right margin for right alignment, and nothing for
                // centre.
                double captionShare = picture.HorzAlign switch { "CENTER" => .5, "RIGHT" => 1, _ => 0 };
                var capShift = captionShare switch
                {
                    0 => Mm(picture.MarginLeft), 1 => -Mm(picture.MarginRight), _ => 0
                };
                // The paragraph's left margin is used only for PARA-relative pictures. Pictures
                // relative to anything else start at contentX.
                var textX = picture.HorzRelTo == "PARA" ? Mm(model.ParagraphMargins.GetValueOrDefault(p.ParaShapeId).Left) : 0;
                var width2 = Mm(p.Lines.Max(l => l.HorzSize));
                // When the widest line does not reach past textX, as with empty lines, the span
                // comes from the body text width or from the cell's inner width instead.
                if (EmptyLinePlacesInBody && width2 <= textX && bodyIndex.HasValue && geometry != null) width2 = Mm(geometry.TextWidth);
                else if (EmptyLineInCell && width2 <= textX && !bodyIndex.HasValue) width2 = Mm(cell.Width - cell.MarginLeft - cell.MarginRight);
                // Example: width2 100, textX 10, width 30, centred gives 10 + (100-10-30)*.5 = 40
                // before the offset. With WideCentredOverhangs, centred free space may go negative
                // so a wide picture overhangs both sides evenly. Otherwise the free space is
                // clamped at 0.
                var x = contentX + textX + (WideCentredOverhangs && captionShare == .5 ? width2 - textX - width : Math.Max(0, width2 - textX - width)) * captionShare +
                    (RightOffsetInward && captionShare == 1 ? -Mm(picture.HorzOffset) : Mm(picture.HorzOffset)) + capShift;

                double refY = lineAdvanceY;
                // Only a PARA-relative picture on the paragraph's first line takes its reference
                // from the end of the previous paragraph rather than from the line top.
                if (picture.VertRelTo == "PARA" && k == 0)
                {
                    // The previous paragraph counts only if it is in the same table cell (cell
                    // case) or is the immediately preceding body paragraph. Otherwise before is
                    // null.
                    var before = index > 0 && (!bodyIndex.HasValue
                        ? model.Paragraphs[index - 1].TableIndex == p.TableIndex && model.Paragraphs[index - 1].CellIndex == p.CellIndex
                        : model.Paragraphs[index - 1].BodyIndex == p.BodyIndex - 1) ? model.Paragraphs[index - 1].Lines.LastOrDefault() : null;
                    int blockStart = 0;
                    // When the previous paragraph ends on another known page, its line is
                    // discarded. blockStart may then come from the summed width of that body
                    // paragraph's zero-height, uncaptioned inline pictures, but only if that sum
                    // is within 10 of this line's VertPos.
                    if (before != null && PreviousOnOtherPage && audit[index - 1].Lines.Count > 0 &&
                        audit[index - 1].Lines[^1].Page is var beforePage && beforePage > 0 && beforePage != page)
                    {
                        if (CarriedPictureBefore && bodyIndex.HasValue && model.Paragraphs[index - 1]?.BodyIndex is { } beforeBody)
                        {
                            var carriedBody = (model.BodyPictures.GetValueOrDefault(beforeBody) ?? [])
                                .Where(pp => pp.Inline && pp.Caption == null && pp.Height == 0).Sum(pp => pp.Width);
                            if (carriedBody > 0 && Math.Abs(carriedBody - line.VertPos) <= 10) blockStart = carriedBody;
                        }
                        before = null;
                        if (CellPieceParagraphLine && !bodyIndex.HasValue) blockStart = Math.Max(blockStart, line.VertPos);
                    }
                    // after is the bottom of the previous line including spacing, provided that
                    // line does not start below this one. Otherwise after falls back to
                    // blockStart.
                    int after = before != null && before.VertPos <= line.VertPos
                        ? before.VertPos + before.VertSize + before.Spacing
                        : blockStart;
                    if (before != null && after > 0 && PreviousSpaceAfter)
                        after += model.SpaceAfter.GetValueOrDefault(model.Paragraphs[index - 1].ParaShapeId);
                    // after is pushed down to the bottom of any floating picture of the previous
                    // paragraph, counting offset, margins, height and caption. This happens only
                    // when that bottom is past after and no more than 10 below this line's top.
                    if (before != null && StartBelowFloatingBefore)
                    {
                        var previous = model.Paragraphs[index - 1];
                        IEnumerable<HwpxPicture> candidates = bodyIndex.HasValue
                            ? model.BodyPictures.GetValueOrDefault(previous.BodyIndex ?? -1) ?? []
                            : cell.Pictures.Where(pp => pp.Paragraph == previous.Index);
                        foreach (var picture2 in candidates.Where(pp => !pp.Inline && pp.Height > 0))
                        {
                            var top = previous.Lines[0].VertPos + picture2.VertOffset + picture2.MarginTop + picture2.Height + picture2.MarginBottom;
                            var captionShare2 = ((HwpxCaption?)picture2.Caption)?.Side is "BOTTOM" or "TOP" ? (picture2.Caption!.Gap + picture2.Caption.TextHeight) : 0;
                            top += captionShare2;
                            if (top > after && top <= line.VertPos + 10) after = top;
                        }
                    }
                    refY = contentY + Mm(Math.Min(line.VertPos, Math.Max(after, origin)) - origin);
                }
                // Under these switches, the reference becomes the bottom of the line just before
                // the one holding the control. This happens only when both lines share an audited
                // page, or when the audit has no entry for the holding line.
                if (FloatingFromHoldingLine && picture.VertRelTo == "PARA" &&
                    (!SquarePictureFromParagraphTop || picture.Wrap != "SQUARE" ||
                     (SquareHeldBelowFullLines && SquareNarrowedFromHeld(p, picture))))
                {
                    int held = LineHolding(p, picture.ControlPosition);
                    if (held > 0 && held < p.Lines.Count && (held >= audit[index].Lines.Count ||
                        audit[index].Lines[held - 1].Page == audit[index].Lines[held].Page))
                    {
                        var l = p.Lines[held - 1];
                        refY = contentY + Mm(l.VertPos + l.VertSize + l.Spacing - origin);
                    }
                }

                // For PARA pictures that flow with text and use the listed wrap kinds, a negative
                // VertOffset is clamped to 0. This keeps the picture from rising above its
                // reference.
                var floatsInText = NoRiseIntoText && (bodyIndex.HasValue || CellNoRiseIntoText) && picture.VertRelTo == "PARA" && picture.FlowWithText;
                var noRiseVert = floatsInText && ((picture.Wrap == "TOP_AND_BOTTOM" || (CellNoRiseAnyWrap && !bodyIndex.HasValue &&
                    picture.Wrap is "BEHIND_TEXT" or "IN_FRONT_OF_TEXT")) || (BodySquareNoRise && bodyIndex.HasValue && picture.Wrap == "SQUARE") || (BodyFrontNoRise && bodyIndex.HasValue && picture.Wrap is "IN_FRONT_OF_TEXT" or "BEHIND_TEXT"));
                var vertOffset = noRiseVert ? Math.Max(0, picture.VertOffset) : picture.VertOffset;
                // PARA-relative body pictures are floored at contentY under these conditions. All
                // other pictures get double.MinValue, so they have no floor.
                var floorRef = picture.VertRelTo == "PARA" && bodyIndex.HasValue && (picture.FlowWithText ||
                    !FreePictureLeavesBody || (SquarePictureKeepsBody && picture.Wrap == "SQUARE")) ? contentY : double.MinValue;
                double y = Math.Max(refY + Mm(vertOffset) +
                        Mm(picture.MarginTop) + (PlaceWholeBox ? captionTopBox : 0), floorRef);
                // This looks for the first line of the previous body paragraph that overlaps the
                // picture's raised top, with -1 meaning none. It applies only when the audit and
                // the model agree on that paragraph's line count.
                if (SquareNarrowedLinesTop && bodyIndex.HasValue && picture.VertRelTo == "PARA" && !picture.FlowWithText &&
                    picture.Wrap == "SQUARE" && picture.VertOffset < 0 && captionShare == 0 && index > 0 &&
                    model.Paragraphs[index - 1] is { BodyIndex: { } narrowBody } narrowBefore && narrowBody ==
                    (p.BodyIndex - 1) && audit[index - 1].Lines.Count == narrowBefore.Lines.Count &&
                    Enumerable.Range(0, narrowBefore.Lines.Count).FirstOrDefault(i => p.Lines[k].VertPos - Mm(picture.VertOffset) -
                        Mm(picture.MarginTop) < narrowBefore.Lines[i].VertPos + narrowBefore.Lines[i].VertSize / 2 &&
                        narrowBefore.Lines[i].VertPos - Mm(picture.VertOffset) - Mm(picture.MarginTop) < narrowBefore.Lines[i].VertPos + narrowBefore.Lines[i].VertSize, -1)
                        is { } narrowLine && narrowLine >= 0)
                {
                    var y3 = contentY + Mm(narrowBefore.Lines[narrowLine].VertPos - origin) + Mm(picture.MarginTop);
                    // The match can only move the picture up, and never above contentY.
                    if (y3 < y) y = Math.Max(y3, contentY);
                }
                // For PAPER/PAGE horizontal anchoring, this replaces the x computed above.
                // Example: PAGE, a left of 20, a text width of 150 and a width of 50, centred,
                // gives 20 + 100*.5 = 70 plus the offset.
                if (paper != null && picture.HorzRelTo is "PAPER" or "PAGE")
                {
                    var paperRelative = picture.HorzRelTo == "PAPER";
                    var left = paperRelative ? 0.0 : Mm(paper.Left);
                    var width3 = Mm(paperRelative ? paper.PaperWidth : paper.TextWidth);
                    x = left + Math.Max(0, width3 - width) * captionShare + (captionShare == 1 ? -Mm(picture.HorzOffset) : Mm(picture.HorzOffset)) + capShift;
                    // The gutter shift for the page's number is subtracted only for paper-relative
                    // pictures.
                    if (paperRelative && PaperPicturesKeepGutter)
                        x -= Mm(paper.GutterShift(PageNumber(page)));
                    // A left-aligned paper-relative cell picture with no page geometry is instead
                    // placed from the cell's outer left edge.
                    if (CellPaperLeftFromCell && paperRelative && !bodyIndex.HasValue && geometry == null && captionShare == 0)
                        x = contentX - Mm(cell.MarginLeft) + Mm(picture.HorzOffset) + capShift;
                }
                // Vertical PAPER/PAGE anchoring likewise replaces the y computed from the
                // paragraph reference.
                if (paper != null && picture.VertRelTo is "PAPER" or "PAGE")
                {
                    var vertPaper = picture.VertRelTo == "PAPER";
                    var top = vertPaper ? 0.0 : Mm(paper.BodyTop);
                    var height2 = Mm(vertPaper ? paper.PaperHeight : paper.BodyHeight);
                    var align2 = picture.VertAlign switch { "CENTER" => .5, "BOTTOM" => 1, _ => 0 };
                    y = top + Math.Max(0, height2 - height) * align2 + (align2 == 1 ? -Mm(picture.VertOffset) : Mm(picture.VertOffset)) + Mm(picture.MarginTop);
                    // Here the whole box, including margins and caption, is aligned instead of the
                    // bare picture. Example: bottom alignment with height2 250 and a box of 40
                    // puts the box top at 210 before the offset.
                    if (PlaceWholeBox)
                    {
                        var boxTotal = height + Mm(picture.MarginTop + picture.MarginBottom) + captionBoxSide;
                        var keep = align2 == 1 ? -Mm(picture.VertOffset) : Mm(picture.VertOffset);
                        y = top + Math.Max(0, height2 - boxTotal) * align2 + keep + Mm(picture.MarginTop) + captionTopBox;
                    }
                }
                // A flowing TOP_AND_BOTTOM body picture whose bottom passes the body bottom by
                // more than 0.05, and which does not start at the content top, is yielded as a
                // copy marked CarriedOn.
                if (PageOutlineBuilder.FloatPastBodyCarries && bodyIndex.HasValue && geometry != null &&
                    picture.VertRelTo == "PARA" && picture.FlowWithText && picture.Wrap == "TOP_AND_BOTTOM" &&
                    y + height > contentY + Mm(geometry.BodyHeight) + 0.05 && y > contentY + 0.05)
                {
                    yield return Place(x, y) with
                    { CarriedOn = true, CarriedAbove = CarriedPictureMarginTop ? Mm(picture.MarginTop) + captionTopBox : 0 };
                    continue;
                }
                yield return Place(x, y);
                // continue keeps floating pictures out of the inline path below.
                continue;
            }

            // The line covers text indices from this line's start up to the next line's start, or
            // up to the text end for the last line.
            var lineStart = p.TextIndex(line.TextPos);
            var lineEnd = k + 1 < p.Lines.Count ? p.TextIndex(p.Lines[k + 1].TextPos) : p.Text.Length;
            int textStart = Math.Clamp(picture.TextBefore, lineStart, lineEnd);
            // Inline objects whose control position falls in this line's range form the row that
            // this picture is laid out in.
            var inLine = cell.Pictures.Where(v => v.Inline && v.ControlPosition >= lineStart && v.ControlPosition < lineEnd).ToList();
            var tables = InlinePictureBesideTables
                ? AnchoredTables(model, p).Where(v => v.TreatAsChar && v.ControlPosition >= lineStart && v.ControlPosition < lineEnd).ToList()
                : [];
            // beside is the advance of the inline pictures listed before this one, plus the tables
            // at or before its control position.
            double beside = Mm(inLine.TakeWhile(v => v != picture).Sum(ObjectAdvance) +
                tables.Where(v => v.ControlPosition <= picture.ControlPosition).Sum(v => v.Width + v.OutMarginLeft + v.OutMarginRight));
            // Text is considered visible up to the furthest object position. Trailing whitespace
            // beyond that point is trimmed, except that a tab stops the trimming when both tab
            // switches are on.
            int visibleEnd = Math.Clamp(inLine.Count == 0 ? lineStart : inLine.Max(v => v.TextBefore), lineStart, lineEnd);
            if (tables.Count > 0) visibleEnd = Math.Max(visibleEnd, Math.Clamp(tables.Max(v => p.TextIndex(v.ControlPosition)), lineStart, lineEnd));
            int shownEnd = lineEnd;
            while (shownEnd > visibleEnd && (char.IsWhiteSpace(p.Text[shownEnd - 1]) &&
                   (!TrailingTabTakesRoom || (!PictureLineTabTakesRoom || p.Text[shownEnd - 1] != '\t'))))
                shownEnd--;
            // textWidth is the full content width of the line: trimmed text plus every inline
            // object and table in it.
            double textWidth = Mm(MeasureWidth(model, p, lineStart, shownEnd)) + Mm(inLine.Sum(ObjectAdvance)) +
                Mm(tables.Sum(v => v.Width + v.OutMarginLeft + v.OutMarginRight));
            var align = model.Aligns.GetValueOrDefault(p.ParaShapeId, "LEFT");
            double captionShare3 = align switch { "CENTER" => .5, "RIGHT" => 1, _ => 0 };
            // For centred or right-aligned lines that fit, the last letter's extra width is
            // removed, scaled by the factor 25.4/7200 rather than through Mm.
            if (PictureLineLastLetter && PageOutlineBuilder.LastLetterExtraUnaligned && captionShare3 > 0 && shownEnd > visibleEnd &&
                shownEnd - 1 < p.CharShapeIds.Count && !char.IsWhiteSpace(p.Text[shownEnd - 1]) &&
                model.CharShapes.TryGetValue(p.CharShapeIds[shownEnd - 1], out var textShape) && textWidth <= x0)
                textWidth -= PageOutlineBuilder.LastLetterExtra(p.Text[shownEnd - 1], textShape, captionShare3 >= 1) * 25.4 / 7200;
            double pushed = Mm(Pushed(p, model.Indents.GetValueOrDefault(p.ParaShapeId), k));
            double objectsWidth = Mm(inLine.Sum(ObjectAdvance)) + Mm(tables.Sum(v => v.Width + v.OutMarginLeft + v.OutMarginRight));
            double textBefore = Mm(MeasureWidth(model, p, lineStart, textStart));
            double cellInner = Mm(cell.Width - cell.MarginLeft - cell.MarginRight);
            // exactFit means the objects alone fill the room after the indent to within 0.1 in a
            // SQUEEZE cell.
            bool exactFit = Math.Abs(x0 - pushed - objectsWidth) < 0.1 && cell.LineWrap == "SQUEEZE";
            bool squeezed = exactFit || SqueezeOverflowText && cell.LineWrap == "SQUEEZE" && x0 - pushed > objectsWidth && x0 <= cellInner + 0.05;
            // A BREAK cell whose line holds only whitespace is treated as squeezed. An empty range
            // passes All, so an empty line also qualifies.
            if (BreakCellSpacesSqueeze && !squeezed && cell.LineWrap == "BREAK" && !bodyIndex.HasValue && geometry == null &&
                objectsWidth > 0 && objectsWidth <= x0 - pushed && x0 <= cellInner + 0.05 &&
                Enumerable.Range(lineStart, Math.Max(0, shownEnd - lineStart)).All(i => char.IsWhiteSpace(p.Text[i])))
                squeezed = true;
            // The text is compressed into the room left after the objects. Example: room 100,
            // objects 40, textWidth 130 scales textBefore by 60/90, so 30 becomes 20, and
            // textWidth becomes 100.
            if (PageOutlineBuilder.ObjectsSqueezeText && squeezed && textWidth > x0 - pushed + 0.05 && textWidth - objectsWidth > 0)
            {
                textBefore *= Math.Max(0, x0 - pushed - objectsWidth) / (textWidth - objectsWidth);
                textWidth = Math.Max(objectsWidth, x0 - pushed);
            }
            // An exact fit wider than the cell's inner width shifts the picture by the negative
            // excess times the alignment fraction.
            double overflow = PageOutlineBuilder.ObjectsSqueezeText && exactFit && !bodyIndex.HasValue && geometry == null && x0 > cellInner + 0.05
                ? (cellInner - x0) * captionShare3
                : 0;
            // inlineX sums the line start, the indent, the alignment share of free space, the
            // overflow shift, the text before the picture, the objects beside it, and the
            // picture's left margin and caption.
            double inlineX = contentX + Mm(line.HorzPos) + pushed + Math.Max(0, x0 - pushed - textWidth) * captionShare3 + overflow + textBefore +
                        beside + Mm(picture.MarginLeft + PictureCaptionLeft(picture));
            bool justify = PageOutlineBuilder.JustifiedPictures && align == "JUSTIFY" && k + 1 < p.Lines.Count;
            // Justified lines other than the last, and distributed lines, spread leftover space
            // over gaps. This is skipped when squeezing already filled the line.
            if (DistributedPictures && align is "DISTRIBUTE" or "DISTRIBUTE_SPACE" || justify)
            {
                if (!(PageOutlineBuilder.ObjectsSqueezeText && squeezed && textWidth >= x0 - pushed - 0.05))
                {
                    string shown = p.Text[lineStart..Math.Max(lineStart, shownEnd)];
                    int pictureGaps = inLine.TakeWhile(v => v != picture).Count() + tables.Count(v => v.ControlPosition < picture.ControlPosition);
                    int largestGaps = Enumerable.Count(inLine) + tables.Count;
                    int textStart2 = Math.Clamp(textStart, lineStart, Math.Max(lineStart, shownEnd));
                    int gaps, before;
                    if (align == "DISTRIBUTE")
                    {
                        // DISTRIBUTE counts a gap between every character and object. Other
                        // alignments count spaces only.
                        gaps = shown.Length + largestGaps - 1;
                        before = textStart2 - lineStart + pictureGaps;
                    }
                    else
                    {
                        gaps = shown.Count(ch => ch == ' ');
                        before = p.Text[lineStart..textStart2].Count(ch => ch == ' ');
                    }
                    // Leading spaces, which the next two branches may limit or zero, are removed
                    // from both counts so they take no share.
                    int offset = shown.TakeWhile(ch => ch == ' ').Count();
                    if (JustifiedLeadBeforeObject && largestGaps > 0)
                        offset = Math.Min(offset, Math.Max(0, Math.Min(inLine.Count == 0 ? int.MaxValue : inLine.Min(v => v.TextBefore), tables.Count == 0 ? int.MaxValue : tables.Min(v => p.TextIndex(v.ControlPosition))) - lineStart));
                    if (JustifiedLeadAfterFloats && offset > 0 && k + 1 < p.Lines.Count && p.Lines[k + 1].VertPos != line.VertPos &&
                        cell.Pictures.Any(v => v.Inline && v.Height == 0 && v.Caption == null && v.ControlPosition >= lineStart && v.ControlPosition < lineEnd))
                        offset = 0;
                    before = Math.Max(0, before - offset);
                    gaps -= offset;
                    // Example: 10 of leftover space, 5 gaps and 2 gaps before the picture move it
                    // right by 4.
                    if (gaps > 0) inlineX += Math.Max(0, x0 - pushed - textWidth) * before / gaps;
                }
            }
            var captionHeight = ((HwpxCaption?)picture.Caption)?.Side is "BOTTOM" or "TOP" ? Mm(picture.Caption!.Gap + picture.Caption.TextHeight) : 0;
            double captionTop = picture.Caption is { Side: "TOP" } ? captionHeight : 0;
            // A positive BaseLine percentage positions the picture by the paragraph's vertical
            // alignment. Example: baseline 8, height 10, BaseLine 85 gives 8-8.5 = -0.5, which is
            // clamped to 0.
            if (picture.BaseLine > 0)
            {
                double baselineY = model.VerticalAligns.GetValueOrDefault(p.ParaShapeId, "BASELINE") switch
                {
                    "TOP" => 0,
                    "CENTER" => (Mm(line.VertSize) - height) / 2,
                    "BOTTOM" => Mm(line.VertSize) - height,
                    _ => Mm(line.Baseline) - height * picture.BaseLine / 100
                };
                yield return Place(inlineX, lineAdvanceY + Math.Max(0, baselineY));
                continue;
            }
            // This aligns the whole box with margins and caption. In the baseline case it puts 85
            // percent of the box height above the line's baseline.
            if (PageOutlineBuilder.InlineOnBaseline && line.Baseline > 0)
            {
                var boxSide = ((HwpxCaption?)picture.Caption)?.Side is "BOTTOM" or "TOP" ? Mm(picture.Caption!.Gap + picture.Caption.TextHeight) : 0;
                var boxHeight = height + Mm(picture.MarginTop + picture.MarginBottom) + boxSide;
                double boxY = model.VerticalAligns.GetValueOrDefault(p.ParaShapeId, "BASELINE") switch
                {
                    "TOP" => 0,
                    "CENTER" => (Mm(line.VertSize) - boxHeight) / 2,
                    "BOTTOM" => Mm(line.VertSize) - boxHeight,
                    _ => Mm(line.Baseline) - 0.85 * boxHeight
                };
                yield return Place(inlineX, lineAdvanceY + Math.Max(0, boxY) + Mm(picture.MarginTop) + captionTop);
                continue;
            }
            // With the switch on and no top caption, the foot is the tallest inline box on the
            // line. Otherwise it is this picture's caption plus its bottom margin.
            double lowestFoot = PageOutlineBuilder.InlineCaptionsShareFoot && picture.Caption is not { Side: "TOP" }
                ? inLine.Where(p2 => p2.Inline && p2.Height > 0)
                    .Max(p2 => Mm(p2.Height + p2.MarginTop + p2.MarginBottom) + (p2.Caption is { Side: "TOP" } c3 ? Mm(c3.Gap + c3.TextHeight) : 0))
                : captionHeight + Mm(picture.MarginBottom);
            double optionalCaptionBox = lowestFoot;
            // By default the picture is bottom-aligned in the line, above its foot, then moved
            // down by a top caption.
            yield return Place(inlineX, lineAdvanceY + Math.Max(0, Mm(line.VertSize) - height - optionalCaptionBox) + captionTop);
        }
    }
}
