/*
 * Works out where each picture inside an hp:container group lands and how its source image is
 * cropped. It also measures how far floating pictures rise above paragraph tops inside text boxes.
 * GroupImages drives placement: DrawnBox turns a shape's rendering matrices into a bounding box,
 * and ParsedPosition picks the line segment that holds the shape. One of three cell-relative
 * rules, or the plain local box, then sets the origin. CropOf and ClippedOf read imgClip, imgDim,
 * imgRect, flip and rotationInfo to give normalized UVs and a clipped flag, and flags such as
 * GroupCellOrigin switch individual rules on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel
{
    /// <summary>
    /// Returns an empty list for anything other than hp:container. Otherwise it returns one entry
    /// per picture that has a drawable box, in document order, plus OLE objects when GroupOleImages
    /// is set.
    /// </summary>
    private IReadOnlyList<HwpxGroupImage> GroupImages(XElement container)
    {
        if (container.Name != Hp + "container")
            return [];
        var images = new List<HwpxGroupImage>();
        var shapes = container.Descendants().Where(e => e.Name == Hp + "pic"
            || (GroupOleImages && e.Name == Hp + "ole"));
        foreach (var shape in shapes)
        {
            // Shapes without a usable transMatrix or with a non-positive orgSz are dropped rather
            // than placed at zero.
            if (!(DrawnBox(shape) is { } drawn))
                continue;
            (double localX, double localY, double drawnWidth, double drawnHeight) = (drawn.x, drawn.y,
                drawn.right - drawn.x, drawn.bottom - drawn.y);
            // Only a drawText and paragraph inside this container count, so text boxes that
            // enclose the container itself are ignored.
            var text = shape.Ancestors(Hp + "drawText").FirstOrDefault(a => a.Ancestors().Contains(container));
            var paragraph = shape.Ancestors(Hp + "p").FirstOrDefault(a => text is not null && a.Ancestors().Contains(text));
            // The owner is the run child that holds the shape in that paragraph, and its pos and
            // sz drive placement. A shape nested deeper keeps its own drawn box as an extra offset
            // (outer), which the CellInBox-based rules add.
            var owner = GroupCellOrigin && GroupNestedInCell && paragraph is not null
                ? shape.AncestorsAndSelf().FirstOrDefault(a => a.Parent?.Name == Hp + "run"
                    && a.Ancestors().Contains(paragraph)) ?? shape
                : shape;

            var outer = owner != shape && DrawnBox(shape) is { } local
                ? (x: local.x, y: local.y) : (x: 0.0, y: 0.0);
            // Picks the last line whose textpos is not past the owner's character position, which
            // is the line the owner is anchored on.
            var segment = paragraph?.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg")
                .LastOrDefault(s => Attr(s, "textpos", 0) <= ParsedPosition(paragraph!, owner));
            var cellBox = text?.Parent is { } cell && DrawnBox(cell) is { } box
                ? box : ((double x, double y, double right, double bottom)?)null;
            double x;
            double y;
            // First rule: a floating (not treatAsChar) owner in a cell goes at the cell box plus
            // the text margin plus whatever CellInBox reports. If CellInBox yields nothing, the
            // later rules are tried.
            if (cellBox is { } cb && segment is not null && GroupFloatingInCell
                && (string?)owner.Element(Hp + "pos")?.Attribute("treatAsChar") != "1"
                && GroupCellOrigin && CellInBox(owner, text!, paragraph!, segment, drawnWidth, drawnHeight)
                    is { } inside)
            {
                var margin = text!.Element(Hp + "textMargin");
                x = cb.x + Attr(margin, "left", 0) + inside.X + outer.x;
                y = cb.y + Attr(margin, "top", 0) + inside.Y + outer.y;
            }
            else if (text?.Parent is { } obstacleCell && DrawnBox(obstacleCell) is { } obstacle
                && segment is not null
                && (string?)owner.Element(Hp + "pos")?.Attribute("treatAsChar") == "1")
            {
                var margin = text!.Element(Hp + "textMargin");
                var block = text.Element(Hp + "subList");
                // Free vertical space below the text is the cell height minus both margins minus
                // the lowest line bottom (vertpos + vertsize). For example, height 1000, margins
                // 100 and 100 and a lowest line ending at 500 give 300, and the result is never
                // negative.
                var fit = Math.Max(0, obstacle.bottom - obstacle.y
                    - Attr(margin, "top", 0) - Attr(margin, "bottom", 0)
                    - (block?.Elements(Hp + "p").SelectMany(p => p.Element(Hp + "linesegarray")
                        ?.Elements(Hp + "lineseg") ?? Array.Empty<XElement>())
                        .Select(s => Attr(s, "vertpos", 0) + Attr(s, "vertsize", 0)).DefaultIfEmpty(0).Max() ?? 0));
                // The text block shifts down by a share of that free space set by vertAlign: 150
                // for CENTER in the example, 300 for BOTTOM, 0 otherwise.
                var rise = fit * block?.Attribute("vertAlign")?.Value switch
                {
                    "CENTER" => 0.5, "BOTTOM" => 1, _ => 0,
                };
                var horzAlign = Aligns.GetValueOrDefault(Attr(paragraph, "paraPrIDRef", 0), "LEFT") switch
                {
                    "CENTER" => 0.5, "RIGHT" => 1, _ => 0,
                };
                // An inline object starts at its line's horzpos and takes a share of the spare
                // line width set by the paragraph alignment. With horzsize 800, width 200 and
                // CENTER it moves 300 to the right.
                x = obstacle.x + Attr(margin, "left", 0) + Attr(segment, "horzpos", 0)
                    + Math.Max(0, Attr(segment, "horzsize", 0) - drawnWidth) * horzAlign;
                // Vertically it sits on the bottom of its line, since any line height beyond the
                // drawn height is added below vertpos.
                y = obstacle.y + Attr(margin, "top", 0) + rise
                    + Attr(segment, "vertpos", 0) + Math.Max(0, Attr(segment, "vertsize", 0) - drawnHeight);
                var learnedWidth = owner == shape ? drawnWidth : Attr(owner.Element(Hp + "sz"), "width", 0);
                var learnedHeight = owner == shape ? drawnHeight : Attr(owner.Element(Hp + "sz"), "height", 0);
                // When CellInBox succeeds with the owner's sz size, its result replaces the
                // line-based estimate.
                if (GroupCellOrigin
                    && CellInBox(owner, text, paragraph!, segment, learnedWidth, learnedHeight)
                        is { } learnedInside)
                {
                    x = obstacle.x + Attr(margin, "left", 0) + learnedInside.X + outer.x;
                    y = obstacle.y + Attr(margin, "top", 0) + rise + learnedInside.Y + outer.y;
                }
            }
            else if (GroupFloatingFromBox && localX == 0 && localY == 0
                && text?.Parent is { } owningCell && DrawnBox(owningCell) is { } cellBounds
                && paragraph is not null && (string?)owner.Element(Hp + "pos")?.Attribute("treatAsChar") != "1")
            {
                var margin = text!.Element(Hp + "textMargin");
                var position = owner.Element(Hp + "pos");
                var firstLine = paragraph.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault();
                // Third rule, for a floating owner whose drawn box starts at the origin: the cell
                // box, margins, the first line's vertpos and the pos offsets give the position.
                var textTop = Attr(firstLine, "vertpos", 0);
                x = cellBounds.x + Attr(margin, "left", 0) + Attr(position, "horzOffset", 0);
                y = cellBounds.y + Attr(margin, "top", 0) + textTop + Attr(position, "vertOffset", 0);
            }
            else
                (x, y) = (localX, localY);
            // Size always comes from the drawn box; only the origin depends on the chosen rule.
            images.Add(new HwpxGroupImage(x, y, drawnWidth, drawnHeight, CropOf(shape), ClippedOf(shape))
                { Ole = shape.Name == Hp + "ole" });
        }
        return images;
    }

    /// <summary>
    /// 글상자 안 문단을 따라 움직이는 그림이 문단 윗변보다 올라간 최대 거리.
    /// BEHIND_TEXT나 IN_FRONT_OF_TEXT 그림만 따진다.
    /// </summary>
    private static int ObjectRise(XElement? subList, int cellWidth)
    {
        // Starts at 0, so paragraphs whose pictures all sit below their top report no rise.
        var rise = 0;
        foreach (var paragraph in subList?.Elements(Hp + "p") ?? [])
        {
            var top = ParagraphTop(paragraph);
            foreach (var owner in paragraph.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName)))
            {
                // Only floating objects that flow with the text and are positioned relative to the
                // paragraph (or have no vertRelTo) can rise with it.
                if (owner.Element(Hp + "pos") is not { } pos
                    || (string?)pos.Attribute("treatAsChar") == "1"
                    || (string?)pos.Attribute("flowWithText") != "1"
                    || (string?)pos.Attribute("vertRelTo") is not ("PARA" or null))
                    continue;
                var wrap = (string?)owner.Attribute("textWrap");
                // Of those, only behind-text or in-front-of-text hp:pic elements are measured.
                if (wrap is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT") || owner.Name != Hp + "pic")
                    continue;
                var offset = Attr(pos, "vertOffset", 0);
                // bottom is the picture's top edge relative to the box. Paragraph top 200 and
                // vertOffset -500 give -300, which is a rise of 300.
                var bottom = top + offset;
                // With CellRiseInside, a picture lifted by at least its own height (for example
                // 300 against a height of 250) lies entirely above the paragraph and is skipped.
                if (CellRiseInside && -bottom >= Attr(owner.Element(Hp + "sz"), "height", 0))
                    continue;
                var horzOffset = Attr(pos, "horzOffset", 0);
                // With CellRiseBeside, a paragraph-relative picture that ends at or left of 0, or
                // starts at or past a positive cellWidth, lies beside the cell and is skipped.
                if (CellRiseBeside && (string?)pos.Attribute("horzRelTo") is ("PARA" or null)
                    && (horzOffset + Attr(owner.Element(Hp + "sz"), "width", 0) <= 0
                        || cellWidth > 0 && horzOffset >= cellWidth))
                    continue;
                rise = Math.Max(rise, -bottom);
            }
        }
        return rise;
    }

    /// <summary>
    /// 글상자 안 TOP_AND_BOTTOM 그림이 문단 윗변보다 올라간 최대 거리.
    /// </summary>
    private static int ObjectAbove(XElement? subList)
    {
        var layout = 0;
        foreach (var paragraph in subList?.Elements(Hp + "p") ?? [])
        {
            var top = ParagraphTop(paragraph);
            // PushedOffsets may supply a replacement vertical offset per object; objects missing
            // from it keep their own vertOffset.
            var horzBase = PushedOffsets(paragraph, top);
            foreach (var owner in paragraph.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName)))
            {
                if (owner.Element(Hp + "pos") is not { } pos
                    || (string?)pos.Attribute("treatAsChar") == "1"
                    || (string?)pos.Attribute("flowWithText") != "1"
                    || (string?)pos.Attribute("vertRelTo") is not ("PARA" or null))
                    continue;
                // A missing textWrap is treated like TOP_AND_BOTTOM, and any element whose local
                // name is in Objects counts here, not only hp:pic.
                if ((string?)owner.Attribute("textWrap") is not (null or "TOP_AND_BOTTOM"))
                    continue;
                var offset = horzBase.GetValueOrDefault(owner, Attr(pos, "vertOffset", 0));
                var outRise = CellObjectsStayInCell ? 0 : Attr(owner.Element(Hp + "outMargin"), "top", 0);
                // The outer top margin adds to the rise unless CellObjectsStayInCell is set; top
                // 0, offset -400 and margin 100 give 500.
                var above = -(top + offset - outRise);
                layout = Math.Max(layout, above);
            }
        }
        return layout;
    }

    /// <summary>
    /// Maps the four corners of the orgSz rectangle through the renderingInfo matrices and returns
    /// their axis-aligned bounds. It returns null when there is no leading transMatrix or the size
    /// is not positive.
    /// </summary>
    internal static (double x, double y, double right, double bottom)? DrawnBox(XElement shape)
    {
        XNamespace core = "http://www.hancom.co.kr/hwpml/2011/core";
        var matrices = shape.Element(Hp + "renderingInfo")?.Elements().ToList() ?? [];
        var size = shape.Element(Hp + "orgSz");
        double width = Attr(size, "width", 0);
        double height = Attr(size, "height", 0);
        if (matrices.Count == 0 || matrices[0].Name != core + "transMatrix" || width <= 0 || height <= 0)
            return null;
        var points = new[] { (x: 0.0, y: 0.0), (x: width, y: 0.0), (x: 0.0, y: height), (x: width, y: height) }
            .Select(corner =>
            {
                var point = corner;
                // Matrices after the first are applied in pairs from the end. With five entries a
                // corner goes through 3 then 4, then 1 then 2, and finally through entry 0.
                for (var i = matrices.Count - 2; i >= 1; i -= 2)
                    point = Transform(matrices[i + 1], Transform(matrices[i], point));
                return Transform(matrices[0], point);
            }).ToList();
        return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// Counts characters before the given element in document order, so the count can be compared
    /// with lineseg textpos. Text in hp:t counts per character, each element inside hp:t counts
    /// one, and every other run child counts 8. For example, "abc", then another run child, then
    /// the picture gives 11. If the element is never reached, the full paragraph count is returned.
    /// </summary>
    private static int ParsedPosition(XElement paragraph, XElement pic)
    {
        var position = 0;
        foreach (var node in paragraph.Descendants())
        {
            if (node == pic)
                return position;
            if (node.Name == Hp + "t")
                position += node.Nodes().OfType<XText>().Sum(t => t.Value.Length) + node.Elements().Count();
            else if (node.Parent?.Name == Hp + "run" && node.Name != Hp + "t")
                position += 8;
        }
        return position;
    }

    /// <summary>
    /// 저장된 clip이 그림 일부만 보이게 하는지. 그림 전체를 차지하는 clip은 잘린 것으로 보지 않는다.
    /// 컨테이너는 안의 그림 중 하나라도 잘렸으면 참이다.
    /// </summary>
    private static bool ClippedOf(XElement picture)
    {
        if (picture.Name == Hp + "container")
            return picture.Descendants(Hp + "pic").Any(ClippedOf);
        XNamespace core = "http://www.hancom.co.kr/hwpml/2011/core";
        var clip = picture.Element(Hp + "imgClip");
        var rect = picture.Element(Hp + "imgRect")?.Element(core + "pt2");
        if (clip is null)
            return false;
        var width = Attr(rect, "x", 0);
        var height = Attr(rect, "y", 0);
        // A missing right or bottom defaults to the imgRect extent, so leaving those out does not
        // by itself count as clipped.
        return Attr(clip, "left", 0) != 0 || Attr(clip, "top", 0) != 0
            || Attr(clip, "right", (int)width) != (int)width
            || Attr(clip, "bottom", (int)height) != (int)height;
    }

    /// <summary>
    /// imgDim은 stretch의 원본 픽셀, imgClip은 잘라서 보인 영역, flip과 rotationInfo는
    /// 보이게 하기 전에 적용된 변환이다. UV는 보이는 좌상단에서 시작한다.
    /// </summary>
    private static (double left, double top, double right, double bottom) CropOf(XElement picture)
    {
        var clip = picture.Element(Hp + "imgClip");
        var dim = picture.Element(Hp + "imgDim");
        double dimWidth = Attr(dim, "dimwidth", 0);
        double dimHeight = Attr(dim, "dimheight", 0);
        // Without a clip or positive pixel dimensions the whole image is used.
        if (clip is null || dimWidth <= 0 || dimHeight <= 0)
            return (0, 0, 1, 1);
        // Clip edges become fractions of imgDim; left 0 and right 50 with dimwidth 100 give 0 to
        // 0.5.
        var left = Attr(clip, "left", 0) / dimWidth;
        var top = Attr(clip, "top", 0) / dimHeight;
        var right = Attr(clip, "right", (int)dimWidth) / dimWidth;
        var bottom = Attr(clip, "bottom", (int)dimHeight) / dimHeight;
        // Empty or inverted clips fall back to the full image.
        if (right <= left || bottom <= top)
            return (0, 0, 1, 1);
        var flip = picture.Element(Hp + "flip");
        // A horizontal flip mirrors the range, so 0..0.5 becomes 0.5..1.
        if (Attr(flip, "horizontal", 0) == 1)
            (left, right) = (1 - right, 1 - left);
        if (Attr(flip, "vertical", 0) == 1)
            (top, bottom) = (1 - bottom, 1 - top);
        // The angle is wrapped into 0..359, so -90 becomes 270; angles other than 90, 180 and 270
        // leave the rectangle unrotated.
        var angle = ((Attr(picture.Element(Hp + "rotationInfo"), "angle", 0) % 360) + 360) % 360;
        return angle switch
        {
            90 => (1 - bottom, left, 1 - top, right),
            180 => (1 - right, 1 - bottom, 1 - left, 1 - top),
            270 => (top, 1 - right, bottom, 1 - left),
            _ => (left, top, right, bottom),
        };
    }
}
