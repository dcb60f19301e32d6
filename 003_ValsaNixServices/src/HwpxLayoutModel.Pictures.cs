/*
 * Turns the object elements of HWPX XML (pictures, shapes, equations, OLE, groups, text boxes and
 * form controls) into layout records and positions. Pictures walks the paragraphs of a sub-list,
 * keeps a character offset across each paragraph's runs, and for every object builds an
 * HwpxPicture from ObjectSize, InnerImage, outer margins plus shadow, and the pos attributes.
 * ParseForPictures wraps Paragraph so that these extra parses can leave EmbeddedParagraphs
 * unchanged. CellInBox and BoxInGroupBoxOf place content nested in text boxes and tables by adding
 * up line segment, margin and offset attributes, and return null when the expected nesting is
 * absent. Many branches depend on boolean switches.
 */
using System.Xml.Linq;

namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel
{
	/// <summary>개체의 보여지는 너비·높이 — 회전각과 크기 기준 속성을 더해 정한다.</summary>
	private static (int Width, int Height) ObjectSize(XElement child)
	{
		// The declared sz size is the fallback; it is used whenever the relative branches below do
		// not replace it.
		var size = child.Element(Hp + "sz");
		var width = Attr(size, "width");
		var height = Attr(size, "height");
		// Without a curSz element, or with the switch off, only the declared size is used and the
		// height may still be grown by GrownShapeHeight; that growth is never applied when curSz
		// exists.
		var current = RelativeSizeCurrent ? child.Element(Hp + "curSz") : null;
		if (current is null)
			return (width, GrownShapeHeight(child, height));
		var figure = child.Name == Hp + "pic" ? child.Element(Hp + "inMargin") : null;
		// The normalisation keeps negative angles in range: -90 gives -90 % 180 = -90, then +180 =
		// 90, then % 180 = 90, so the object counts as turned and curSz width and height are read
		// swapped.
		var turned = RelativeSizeTurned && ((Attr(child.Element(Hp + "rotationInfo"), "angle") % 180) + 180) % 180 == 90;
		int CurrentSize(string name)
		{
			// Missing attributes come back from Attr as 0, so a missing current size fails the ">
			// 0" checks below and leaves the declared size in place.
			var value = Attr(current, turned ? (name == "width" ? "height" : "width") : name);
			return RelativeSizeAbs ? Math.Abs(value) : value;
		}
		// For a relative width the current width is used, plus the picture's inner left and right
		// margins; figure is null for non-pictures, so nothing is added for them.
		if ((string?)size?.Attribute("widthRelTo") is { } horzRelTo && horzRelTo != "ABSOLUTE" && CurrentSize("width") > 0)
			width = CurrentSize("width") + Attr(figure, "left") + Attr(figure, "right");
		else if (RelativeParaWidth && (string?)size?.Attribute("widthRelTo") == "PARA" && Attr(current, "width") == 0)
		{
			// 현재 크기가 0이면 문단 첫 줄의 폭에 대한 비율로 정한다
			if (child.Parent?.Parent is { Name: var parent } paragraph && parent == Hp + "p"
				&& paragraph.Element(Hp + "linesegarray")?.Element(Hp + "lineseg") is { } line
				&& Attr(line, "horzsize") is var paraWidth && paraWidth > 0)
				width = (int)Math.Round(paraWidth * width / 10000.0);
		}
		// Height follows the same rule as width, with inner top and bottom margins; there is no
		// paragraph-ratio fallback for height.
		if ((string?)size?.Attribute("heightRelTo") is { } vertRelTo && vertRelTo != "ABSOLUTE" && CurrentSize("height") > 0)
			height = CurrentSize("height") + Attr(figure, "top") + Attr(figure, "bottom");
		return (width, height);
	}

	/// <summary>그림에 안쪽 여백이 있으면 그림을 그 안쪽에 놓는다.</summary>
	private static IReadOnlyList<HwpxGroupImage> InnerImage(XElement child, int width, int height)
	{
		// Only a pic with an inMargin element gets an inner image; every other object returns an
		// empty list.
		if (!PictureInnerMargin || child.Name != Hp + "pic" || child.Element(Hp + "inMargin") is not { } margin)
			return [];
		var left = Attr(margin, "left");
		var top = Attr(margin, "top");
		var right = Attr(margin, "right");
		var bottom = Attr(margin, "bottom");
		// The image is inset by the margins: width 1000 with left 100 and right 100 gives an image
		// 800 wide at x 100. All-zero margins or a non-positive inner size yield no image.
		if (left + top + right + bottom <= 0 || width - left - right <= 0 || height - top - bottom <= 0)
			return [];
		return [new HwpxGroupImage(left, top, width - left - right, height - top - bottom, CropOf(child), ClippedOf(child))];
	}

	/// <summary>글자처럼 취급하면서 어울림으로 둘러싸는 개체 — 표 칸 안에 놓인다.</summary>
	private static bool InlineSquare(XElement obj) =>
		(string?)obj.Element(Hp + "pos")?.Attribute("treatAsChar") == "1"
		&& (string?)obj.Attribute("textWrap") == "SQUARE"
		&& obj.Ancestors(Hp + "tc").Any();

	/// <summary>그림 위치 계산용 문단 — 글상자·각주·덧말의 문단 목록 순서를 밀지 않는다.</summary>
	private HwpxLayoutParagraph ParseForPictures(int section, int index, XElement p)
	{
		// Paragraph may append text box, footnote and ruby paragraphs to EmbeddedParagraphs; the
		// count taken here marks where this call's additions begin.
		var before = EmbeddedParagraphs.Count;
		var paragraph = Paragraph(section, null, null, null, null, index, p);
		// With NotesCountedOnce the additions are removed again, so the paragraph is counted only
		// by the main pass and not again here.
		if (NotesCountedOnce)
			EmbeddedParagraphs.RemoveRange(before, EmbeddedParagraphs.Count - before);
		return paragraph;
	}

	/// <summary>
	/// Reads every object in the sub-list's paragraphs. The paragraph index advances for every
	/// paragraph, including those with no object, so it matches the paragraph's position in the
	/// sub-list.
	/// </summary>
	private List<HwpxPicture> Pictures(XElement? subList, int section)
	{
		var pictures = new List<HwpxPicture>();
		var index = 0;
		foreach (var p in subList?.Elements(Hp + "p") ?? [])
		{
			// Character offset within the paragraph, rebuilt from the runs; TextIndex maps it to a
			// position in the parsed paragraph text.
			var offset = 0;
			// 지연 분석 때는 개체가 나올 때까지 문단 분석을 미뤄 둔다
			var layout = PicturesParseLazily && (NotesCountedOnce || !p.Descendants().Any(e => e.Name.LocalName is "footNote" or "endNote")) ? null : ParseForPictures(section, index, p);
			var pushed = PicturesParseLazily ? null : PushedOffsets(p);
			foreach (var run in p.Elements(Hp + "run").Elements())
			{
				var runOffset = offset;
				// Text counts one unit per character; line break, full-width space and
				// non-breaking space count 1; position-less marks count 1 only at a merged end;
				// any other inline element counts 8. A ctrl run counts 8 per child (at least 8), a
				// markpen may count 0, and any other run element counts 8.
				offset += run.Name == Hp + "t" ? run.Nodes().Sum(n => n switch
				{
					XText text => text.Value.Length,
					XElement { Name.LocalName: "lineBreak" or "fwSpace" or "nbSpace" } => 1,
					XElement mark when NoPosition(mark) => IsMergedEnd(mark) ? 1 : 0,
					_ => 8,
				}) : RunMarkpenZero && IsMarkpen(run) ? 0 : 8 * (run.Name == Hp + "ctrl" ? Math.Max(1, run.Elements().Count()) : 1);
				// Form controls become objects only when FormControlsAsObjects is set; any element
				// that has a drawText child is also treated as an object.
				var formControl = FormControlsAsObjects && run.Name.LocalName is "checkBtn" or "radioBtn" or "comboBox" or "btn" or "listBox" or "edit" or "scrollBar";
				if (run.Name.LocalName is "pic" or "ole" or "arc" or "equation" or "container" or "rect" or "line" or "ellipse" or "polygon" or "textart" or "curve" or "connectLine" || run.Element(Hp + "drawText") is not null || formControl)
				{
					// 그림 자료가 비어 있는 그림은 뺀다
					if (EmptyPictureIgnored && run.Name == Hp + "pic" && run.Descendants().FirstOrDefault(e => e.Name.LocalName == "img") is { } img && (string?)img.Attribute("binaryItemIDRef") == "")
						continue;
					// The offset was already advanced before an empty picture is skipped, so later
					// objects keep their positions.
					var pos = run.Element(Hp + "pos");
					// Size is computed before layout so that InnerImage below uses the same width
					// and height.
					var (width, height) = ObjectSize(run);
					// The first object in a lazily handled paragraph triggers the parse; later
					// objects reuse it.
					layout ??= ParseForPictures(section, index, p);
					pushed ??= PushedOffsets(p);
					// An object is inline when it has no pos element or when treatAsChar is "1".
					// Vertical offsets from PushedOffsets replace the declared vertOffset for that
					// run.
					pictures.Add(new HwpxPicture(index, layout.TextIndex(runOffset), width, height, pos is null || (string?)pos.Attribute("treatAsChar") == "1", (string?)pos?.Attribute("horzAlign") ?? "LEFT", Attr(pos, "horzOffset"), pushed.GetValueOrDefault(run, Attr(pos, "vertOffset")))
					{
						// Missing pos attributes take the defaults COLUMN, PARA, TOP and
						// TOP_AND_BOTTOM wrap. Text flows with the object unless flowWithText is
						// exactly "0".
						Caption = Caption(run.Element(Hp + "caption"), section),
						ControlPosition = runOffset,
						MarginLeft = InlineSquareNoSideMargin && InlineSquare(run) ? 0 : Attr(run.Element(Hp + "outMargin"), "left") + Shadow(run).left,
						MarginRight = InlineSquareNoSideMargin && InlineSquare(run) ? 0 : Attr(run.Element(Hp + "outMargin"), "right") + Shadow(run).right,
						MarginBottom = Attr(run.Element(Hp + "outMargin"), "bottom") + Shadow(run).bottom,
						MarginTop = Attr(run.Element(Hp + "outMargin"), "top") + Shadow(run).top,
						HorzRelTo = (string?)pos?.Attribute("horzRelTo") ?? "COLUMN",
						VertRelTo = (string?)pos?.Attribute("vertRelTo") ?? "PARA",
						VertAlign = (string?)pos?.Attribute("vertAlign") ?? "TOP",
						FlowWithText = (string?)pos?.Attribute("flowWithText") != "0",
						Wrap = (string?)run.Attribute("textWrap") ?? "TOP_AND_BOTTOM",
						BaseLine = run.Name == Hp + "equation" ? Attr(run, "baseLine") : 0,
						InnerText = Caption(run.Element(Hp + "drawText"), section),
						TextVertAlign = (string?)run.Element(Hp + "drawText")?.Element(Hp + "subList")?.Attribute("vertAlign") ?? "TOP",
						TextLeft = Attr(run.Element(Hp + "drawText")?.Element(Hp + "textMargin"), "left"),
						TextTop = Attr(run.Element(Hp + "drawText")?.Element(Hp + "textMargin"), "top"),
						TextBottom = Attr(run.Element(Hp + "drawText")?.Element(Hp + "textMargin"), "bottom"),
						Kind = formControl ? "양식 개체" : (run.Name == Hp + "equation" ? "수식" : run.Name == Hp + "container" ? (ShapeGroupsApart && !run.Descendants(Hp + "pic").Any() && !run.Descendants(Hp + "ole").Any() ? "도형 묶음" : "묶음") : run.Element(Hp + "drawText") is not null ? "글상자" : run.Name == Hp + "ole" ? "OLE" : run.Name == Hp + "pic" ? (BrokenCropNotDrawn && BrokenCrop(run) ? "그림(잘림 깨짐)" : "그림") : "도형"),
						Images = run.Name == Hp + "container" ? GroupImages(run) : InnerImage(run, width, height),
						Crop = CropOf(run),
						Clipped = ClippedOf(run),
						Angle = ((Attr(run.Element(Hp + "rotationInfo"), "angle") % 360) + 360) % 360,
						Metafile = run.Name == Hp + "pic" && run.Descendants().FirstOrDefault(e => e.Name.LocalName == "img") is { } picImg && (string?)picImg.Attribute("binaryItemIDRef") is { } id && Metafiles.Contains(id),
					});
				}
			}

			// Advances even when objects were skipped, keeping the index aligned with the
			// sub-list.
			index++;
		}

		return pictures;
	}

	/// <summary>글상자 안 표 칸에 든 그림의 위치 — 찾지 못하면 없음.</summary>
	// pic: 그림, text: 그림이 든 글상자, cellParagraph: 그림이 든 문단, seg: 그 줄
	private (double X, double Y)? CellInBox(XElement pic, XElement text, XElement cellParagraph, XElement seg, double width, double height)
	{
		// 그림이 든 칸·표·표를 둔 문단이 모두 글상자 안에 있어야 한다
		if (pic.Ancestors(Hp + "tc").FirstOrDefault(a => a.Ancestors().Contains(text)) is not { } cell
			|| cell.Ancestors(Hp + "tbl").FirstOrDefault() is not { } table
			|| table.Ancestors(Hp + "p").FirstOrDefault() is not { } holder || !holder.Ancestors().Contains(text))
			return null;
		var tablePos = table.Element(Hp + "pos");
		var tableMargin = table.Element(Hp + "outMargin");
		var tableWidth = Attr(table.Element(Hp + "sz"), "width");
		var tableHeight = Attr(table.Element(Hp + "sz"), "height");
		double x;
		double y;
		// A table treated as a character sits on a line of its paragraph; a floating table uses
		// its own offsets from the paragraph top.
		if ((string?)tablePos?.Attribute("treatAsChar") == "1")
		{
			var lines = holder.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").ToList() ?? [];
			// Picks the last line segment that starts at or before the table's text position; with
			// no such line the position is unknown.
			if (lines.LastOrDefault(s => Attr(s, "textpos") <= ParsedPosition(holder, table)) is not { } line)
				return null;
			var paraPrId = Attr(holder, "paraPrIDRef");
			// The paragraph indent applies only on the first line, and a negative indent counts as
			// 0.
			var indent = line == lines[0] ? Math.Max(0, Indents.GetValueOrDefault(paraPrId)) : 0;
			var align = Aligns.GetValueOrDefault(paraPrId, "LEFT");
			var spare = tableWidth + Attr(tableMargin, "left") + Attr(tableMargin, "right");
			// Leftover line width is spread by alignment. For example, horzsize 10000, indent 0,
			// table plus side margins 6000, CENTER: 4000 × 0.5 = 2000 is added after horzpos.
			x = Attr(line, "horzpos") + indent + Math.Max(0, Attr(line, "horzsize") - indent - spare)
				* (align == "CENTER" ? 0.5 : align == "RIGHT" ? 1 : 0) + Attr(tableMargin, "left");
			// The table rests on the bottom of the line: leftover line height, floored at 0, is
			// added above it.
			y = Attr(line, "vertpos") + Math.Max(0, Attr(line, "vertsize") - tableHeight - Attr(tableMargin, "top") - Attr(tableMargin, "bottom")) + Attr(tableMargin, "top");
		}
		else
		{
			x = Attr(tablePos, "horzOffset") + Attr(tableMargin, "left");
			y = ParagraphTop(holder) + Attr(tablePos, "vertOffset") + Attr(tableMargin, "top");
		}
		var cellAddress = cell.Element(Hp + "cellAddr");
		var col = Attr(cellAddress, "colAddr");
		var row = Attr(cellAddress, "rowAddr");
		var rows = table.Elements(Hp + "tr").ToList();
		// Only cells of the same row with a smaller column address are summed, using their cellSz
		// widths.
		var cellX = cell.Parent?.Elements(Hp + "tc").Where(c => Attr(c.Element(Hp + "cellAddr"), "colAddr") < col).Sum(c => Attr(c.Element(Hp + "cellSz"), "width")) ?? 0;
		// Each earlier row adds its tallest single-row cell (0 if none); the row number is capped
		// at the row count.
		var cellY = rows.Take(Math.Min(row, rows.Count)).Sum(r => r.Elements(Hp + "tc").Where(c => Attr(c.Element(Hp + "cellSpan"), "rowSpan", 1) == 1).Select(c => Attr(c.Element(Hp + "cellSz"), "height")).DefaultIfEmpty(0).Max());
		// A cell's own margin is used only when hasMargin is "1"; otherwise the table's inner
		// margin applies.
		var margin = (string?)cell.Attribute("hasMargin") == "1" ? cell.Element(Hp + "cellMargin") : table.Element(Hp + "inMargin");
		// 칸 안 글의 높이 — 세로 정렬에서 남는 자리를 정하는 데 쓴다
		var textElement = cell.Element(Hp + "subList");
		// Text height is the lowest line bottom (vertpos + vertsize) over the cell's paragraphs,
		// or 0 if there are none.
		var textHeight = textElement is null ? 0 : textElement.Elements(Hp + "p").SelectMany(p => p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg") ?? []).Select(s => Attr(s, "vertpos") + Attr(s, "vertsize")).DefaultIfEmpty(0).Max();
		// 셀 안 떠 있는 개체도 글 높이에 넣는다
		if (GroupFloatingInCell && textElement is not null)
			foreach (var inner in textElement.Elements(Hp + "p"))
			foreach (var obj in inner.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName)))
			{
				var pos = obj.Element(Hp + "pos");
				// Floating, paragraph-relative objects that flow with text push the text height
				// down to their bottom edge below the paragraph's first line.
				if (pos is { } && (string?)pos.Attribute("treatAsChar") != "1"
					&& (string?)pos.Attribute("vertRelTo") is "PARA" or null && (string?)pos.Attribute("flowWithText") != "0")
					textHeight = Math.Max(textHeight, Attr(inner.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault(), "vertpos") + Attr(pos, "vertOffset") + Attr(obj.Element(Hp + "sz"), "height"));
			}
		// Slack is the room left in the cell after margins and text; CENTER adds half of it,
		// BOTTOM adds all of it, anything else adds none.
		var slack = Math.Max(0, Attr(cell.Element(Hp + "cellSz"), "height") - Attr(margin, "top") - Attr(margin, "bottom") - textHeight);
		var vertAlign = (string?)textElement?.Attribute("vertAlign");
		var inCell = slack * (vertAlign == "CENTER" ? 0.5 : vertAlign == "BOTTOM" ? 1 : 0);
		if (GroupFloatingInCell && pic.Element(Hp + "pos") is { } cellPos && (string?)cellPos.Attribute("treatAsChar") != "1")
		{
			// 떠 있는 그림은 문단 첫 줄과 자기 위치로 놓는다
			var cellSeg = cellParagraph.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault();
			// A floating picture is placed from its paragraph's first line. The line's horzpos is
			// added only when horzRelTo is PARA.
			return (x + cellX + Attr(margin, "left") + ((string?)cellPos.Attribute("horzRelTo") == "PARA" ? Attr(cellSeg, "horzpos") : 0) + Attr(cellPos, "horzOffset") + Attr(pic.Element(Hp + "outMargin"), "left"),
				y + cellY + Attr(margin, "top") + inCell + Attr(cellSeg, "vertpos") + Attr(cellPos, "vertOffset") + Attr(pic.Element(Hp + "outMargin"), "top"));
		}
		var outMargin = pic.Element(Hp + "outMargin");
		var align2 = Aligns.GetValueOrDefault(Attr(cellParagraph, "paraPrIDRef"), "LEFT");
		var horzAlign = align2 == "CENTER" ? 0.5 : align2 == "RIGHT" ? 1 : 0;
		// An inline picture is shifted across its line by the paragraph alignment and set on the
		// line's bottom, less its bottom outer margin, floored at 0.
		return (x + cellX + Attr(margin, "left") + Attr(seg, "horzpos") + Math.Max(0, Attr(seg, "horzsize") - width - Attr(outMargin, "left") - Attr(outMargin, "right")) * horzAlign + Attr(outMargin, "left"),
			y + cellY + Attr(margin, "top") + inCell + Attr(seg, "vertpos") + Math.Max(0, Attr(seg, "vertsize") - height - Attr(outMargin, "bottom")));
	}

	/// <summary>묶음 글상자 안 글상자에 든 표의 위치와 묶음이 든 문단 번호 — 찾지 못하면 없음.</summary>
	private static (int X, int Y, int Index)? BoxInGroupBoxOf(XElement table)
	{
		// Only the ancestors below the nearest table cell are searched, so the table must sit
		// directly in a non-inline text box whose paragraph lies in another shape's drawText; that
		// shape needs both a group and a drawn box.
		if (!BoxInGroupBox || table.Ancestors().TakeWhile(a => a.Name != Hp + "tc").FirstOrDefault(a => a.Name == Hp + "drawText") is not { } text
			|| text.Parent is not { } box
			|| (string?)box.Element(Hp + "pos")?.Attribute("treatAsChar") == "1"
			|| box.Ancestors(Hp + "p").FirstOrDefault() is not { } paragraph || paragraph.Parent?.Parent is not { } parent || parent.Name != Hp + "drawText"
			|| parent.Parent is not { } shape
			|| GroupOf(shape) is not { } group || DrawnBox(shape) is not { } drawn)
			return null;
		// The drawn box supplies the outer shape's left, top and bottom edges; its height, bottom
		// minus top, feeds the outer DrawTextTop.
		var (drawLeft, drawTop, _, drawBottom) = drawn;
		var pos = box.Element(Hp + "pos");
		// A positive current height is preferred over the declared height for the inner box's
		// vertical text alignment.
		var height = box.Element(Hp + "curSz") is { } cur && Attr(cur, "height") > 0 ? Attr(cur, "height") : Attr(box.Element(Hp + "sz"), "height");
		// 글상자 문단 첫 줄과 표 문단 첫 줄의 세로 위치
		var line = paragraph.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault();
		var line2 = table.Ancestors(Hp + "p").FirstOrDefault()?.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault();
		// X adds the outer box's left edge and text margin, the inner box's offset and text
		// margin, and the table's left outer margin.
		var tableX = (int)Math.Round(drawLeft) + Attr(parent.Element(Hp + "textMargin"), "left") + Attr(pos, "horzOffset") + Attr(text.Element(Hp + "textMargin"), "left") + Attr(table.Element(Hp + "outMargin"), "left");
		// Negative vertical offsets of the inner box are clamped to zero; both boxes add their own
		// vertical text alignment through DrawTextTop.
		var tableY = (int)Math.Round(drawTop) + DrawTextTop(parent, drawBottom - drawTop) + Attr(line, "vertpos") + Math.Max(0, Attr(pos, "vertOffset")) + DrawTextTop(text, height) + Attr(line2, "vertpos") + Attr(table.Element(Hp + "outMargin"), "top");
		// The index is how many paragraphs come before the group's paragraph among its siblings.
		return group.Ancestors(Hp + "p").FirstOrDefault() is { } target
			? (tableX, tableY, target.ElementsBeforeSelf(Hp + "p").Count())
			: null;
	}
}
