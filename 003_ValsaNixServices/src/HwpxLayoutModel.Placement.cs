using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>
/// HWPX layout model for the preview: page, paragraph, caption and object geometry read from
/// the HWPX XML, placed by the same base frame rules the editor's layouter uses.
/// </summary>
public sealed partial class HwpxLayoutModel
{
	static Dictionary <XElement, int> PushedOffsets(XElement p, int? paragraphTop = null)
	{
		var pushed = new Dictionary<XElement, int>();
		var paper = new List<(string rel, int l, int t, int r, int b, bool overlap, bool rose)>();
		bool cell = CellObjectsStayInCell && p.Parent?.Parent?.Name == Hp + "tc";
		int held = cell ? paragraphTop ?? ParagraphTop(p) : 0;
		bool sectionTop = cell || (SectionTopRiseHeld
			&& p.Parent?.Name.LocalName == "sec" && !p.ElementsBeforeSelf(Hp + "p").Any());
		var margin = sectionTop && !cell && SectionTopPaperPush
			? p.Descendants(Hp + "secPr").FirstOrDefault()?.Element(Hp + "pagePr")
				?.Element(Hp + "margin") : null;
		foreach (var obj in p.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName)))
		{
			var pos = obj.Element(Hp + "pos");
			bool paperFixed = margin != null && pos != null
				&& (string?)pos.Attribute("treatAsChar") != "1"
				&& ((string?)pos.Attribute("vertRelTo") is "PAPER" or "PAGE")
				&& ((string?)pos.Attribute("vertAlign") is "TOP" or null)
				&& ((string?)pos.Attribute("horzAlign") is "LEFT" or null)
				&& ((string?)pos.Attribute("horzRelTo") is "PAPER" or "PAGE" or "COLUMN" or "PARA")
				&& (string?)obj.Attribute("textWrap") is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT");
			// A paper-fixed object is recorded only as an obstacle in column coordinates: offsets
			// relative to PAPER lose the top margin plus header, or the left margin plus gutter.
			// With vertOffset 5000, top 4000 and header 1000, y is 0. It is never pushed itself.
			if (paperFixed && (string?)pos!.Attribute("allowOverlap") != "1")
			{
				var margins = obj.Element(Hp + "outMargin");
				int top = Attr(margin, "top", 0) + Attr(margin, "header", 0);
				int left = Attr(margin, "left", 0) + Attr(margin, "gutter", 0);
				int y = Attr(pos, "vertOffset", 0) - ((string?)pos.Attribute("vertRelTo") == "PAPER" ? top : 0);
				int x = Attr(pos, "horzOffset", 0) - ((string?)pos.Attribute("horzRelTo") == "PAPER" ? left : 0);
				int w = Attr(obj.Element(Hp + "sz"), "width", 0) + Attr(margins, "left", 0)
					+ Attr(margins, "right", 0);
				int h = ObjectHeight(obj) + Attr(margins, "top", 0) + Attr(margins, "bottom", 0);
				// An obstacle that ends at or above the column top cannot reach any paragraph
				// object, so it is not recorded.
				if (y + h <= 0) continue;
				paper.Add(("COLUMN", x, y, x + w, y + h, false, false));
				continue;
			}
			if (pos == null || (string?)pos.Attribute("treatAsChar") == "1"
				|| (string?)pos.Attribute("vertRelTo") is not ("PARA" or null)) continue;
			// At a section top or in a cell, an object rising above the held top is clamped so it
			// starts there. In a cell the clamp applies to every wrap, and outside one it applies
			// only to wraps other than behind or in front of text.
			if (sectionTop && Attr(pos, "vertOffset", 0) < -held
				&& (cell || (string?)obj.Attribute("textWrap") is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT")))
			{
				pushed[obj] = -held;
			}
			// The paper list keeps insertion order, so later objects are pushed only by earlier
			// ones and by paper-fixed obstacles.
			bool stackedUsed = cell && CellObjectsStackAcross;
			// A stacked cell object, or else a left aligned one, is stacked so long it is not in front of or behind text.
			if ((stackedUsed || (string?)pos.Attribute("horzAlign") is "LEFT" or null)
				&& (string?)obj.Attribute("textWrap") is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT"))
			{
				var relTo = stackedUsed ? "CELL" : (string?)pos.Attribute("horzRelTo") ?? "COLUMN";
				var margins = obj.Element(Hp + "outMargin");
				int w = Attr(obj.Element(Hp + "sz"), "width", 0) + Attr(margins, "left", 0) + Attr(margins, "right", 0);
				int x = Attr(pos, "horzOffset", 0);
				int y = pushed.GetValueOrDefault(obj, Attr(pos, "vertOffset", 0));
				if (stackedUsed && StackAcrossParaLeft && (string?)pos.Attribute("horzRelTo") == "PARA"
					&& (string?)pos.Attribute("horzAlign") is "LEFT" or null)
				{
					// A PARA-relative left-aligned object in a cell also shifts right by the
					// smallest line indent, and only when that indent is positive.
					int? ll = p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg")
						.Select(seg => Attr(seg, "horzpos", 0)).DefaultIfEmpty(0).Min();
					if (ll is int wl && wl > 0) x += wl;
				}
				if (stackedUsed && (string?)pos.Attribute("horzAlign") is "RIGHT" or "CENTER")
				{
					var tc = p.Parent?.Parent;
					if (tc != null)
					{
						var inMargin = (string?)tc.Attribute("hasMargin") == "1"
							? tc.Element(Hp + "cellMargin")
							: tc.Ancestors(Hp + "tbl").FirstOrDefault()?.Element(Hp + "inMargin");
						int usable = Attr(tc.Element(Hp + "cellSz"), "width", 0)
							- Attr(inMargin, "left", 0) - Attr(inMargin, "right", 0);
						// For a right-aligned object, horzOffset counts inward from the right edge
						// of the usable cell width. For a centred object it shifts from the
						// centre. With usable 10000, w 2000 and x 500, right gives 7500 and centre
						// gives 4500.
						x = (string?)pos.Attribute("horzAlign") == "RIGHT" ? usable - w - x : (usable - w) / 2 + x;
					}
				}
				int h = ObjectHeight(obj) + Attr(margins, "top", 0) + Attr(margins, "bottom", 0);
				if ((string?)pos.Attribute("allowOverlap") == "0")
				{
					// Each pass moves y to the lowest bottom among the current hits. There is at
					// most one pass per obstacle, so the loop always ends even if hits keep
					// chaining.
					for (int moved = 0; moved < paper.Count; moved++)
					{
						var hit = paper.Where(o => o.rel == relTo
							&& !(OverlapAllowedNotPushing && o.overlap)
							&& !(RisenObjectNotPushing && o.rose)
							&& x < o.r && x + w > o.l && y < o.b && y + h > o.t).ToList();
						if (hit.Count == 0) break;
						y = hit.Max(o => o.b);
					}
				}
				// Only offsets that differ from the stored vertOffset are reported, so callers
				// fall back to vertOffset for everything else.
				if (y != Attr(pos, "vertOffset", 0)) pushed[obj] = y;
				paper.Add((relTo, x, y, x + w, y + h, (string?)pos.Attribute("allowOverlap") == "1",
					RisenAsPlaced ? y < 0 : Attr(pos, "vertOffset", 0) < 0));
			}
		}
		return pushed;
	}

	/// <summary>
	/// This gives the top of a paragraph. It is the earlier of its own first line and the bottom of
	/// the previous paragraph's last line. When the previous last line sits below its own start, as
	/// after a column or page break, the paragraph keeps its own position.
	/// </summary>
	static int ParagraphTop(XElement p)
	{
		var segment = p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").FirstOrDefault();
		var previous = p.ElementsBeforeSelf(Hp + "p").LastOrDefault();
		var prior = previous?.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").LastOrDefault();
		int priorBottom = prior == null ? 0
			: Attr(prior, "vertpos", 0) + Attr(prior, "vertsize", 0) + Attr(prior, "spacing", 0);
		int own = Attr(segment, "vertpos", 0);
		// In a cell, a PARA floating object of the prior paragraph moves the start below it.
		var floating = previous != null && prior != null && CellStartBelowFloating
			&& p.Parent?.Parent?.Name == Hp + "tc"
			? previous.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName))
				.Where(obj =>
				{
					var pos = obj.Element(Hp + "pos");
					return pos != null && (string?)pos.Attribute("treatAsChar") != "1"
						&& (string?)pos.Attribute("vertRelTo") is "PARA" or null
						&& ((string?)obj.Attribute("textWrap") ?? "TOP_AND_BOTTOM") == "TOP_AND_BOTTOM"
						&& !(OverlapAllowedNotStarting && (string?)pos.Attribute("allowOverlap") == "1");
				}).ToList()
			: [];
		if (floating.Count > 0)
		{
			// This recursion walks back through the earlier paragraphs of the same cell, one level
			// per paragraph that has such floating objects.
			int priorTop = ParagraphTop(previous!);
			var pushed = PushedOffsets(previous!, priorTop);
			foreach (var obj in floating)
			{
				var pos = obj.Element(Hp + "pos");
				int end = priorTop + pushed.GetValueOrDefault(obj, Attr(pos, "vertOffset", 0))
					+ ObjectHeight(obj) + Attr(obj.Element(Hp + "outMargin"), "top", 0)
					+ Attr(obj.Element(Hp + "outMargin"), "bottom", 0);
				// A floating object counts only if it ends below the prior text and no more than
				// 10 units past this paragraph's own start. Anything further is taken as not
				// having moved it.
				if (end > priorBottom && end <= own + 10) priorBottom = end;
			}
		}
		// A prior line below the paragraph's own start leaves the paragraph at its own position.
		return prior != null && Attr(prior, "vertpos", 0) > own ? own : Math.Min(own, priorBottom);
	}

	/// <summary>
	/// Bottom of the objects in a paragraph list against the base frame the paragraphs
	/// themselves occupy. A floating object hangs below the buffer the paragraphs share even when
	/// they do not fill it, and a negative one intrudes above the frame without displacing it.
	/// </summary>
	static int ObjectBottom(XElement? subList, bool inCell = false, bool noteTop = false)
	{
		int reach = 0;
		foreach (var paragraph in subList?.Elements(Hp + "p") ?? [])
		{
			int top = ParagraphTop(paragraph);
			var pushed = PushedOffsets(paragraph, top);
			foreach (var obj in paragraph.Elements(Hp + "run").Elements().Where(e => Objects.Contains(e.Name.LocalName)))
			{
				var pos = obj.Element(Hp + "pos");
				if (pos == null || (string?)pos.Attribute("treatAsChar") == "1"
					|| (string?)pos.Attribute("flowWithText") != "1") continue;
				string? rel = (string?)pos.Attribute("vertRelTo");
				if (rel is not ("PARA" or null)) continue;
				int measured = ObjectHeight(obj);
				int offset = Attr(pos, "vertOffset", 0);
				// In a cell, a rising object may be held at the line instead of rising. The flags
				// then choose whether a held negative push is also zeroed, and whether the top
				// margin stands in for an offset of zero.
				bool notFoot = CellObjectFootNoRise && inCell && offset < 0
					&& (string?)obj.Attribute("textWrap") is "TOP_AND_BOTTOM" or "BEHIND_TEXT" or "IN_FRONT_OF_TEXT" or null;
				if (notFoot) offset = 0;
				int pushedOffset = pushed.GetValueOrDefault(obj, offset);
				if (notFoot && CellObjectFootHeldNoRise && pushedOffset < 0) pushedOffset = 0;
				if (notFoot && CellObjectFootNoRiseMargin && pushedOffset == 0)
					pushedOffset = Attr(obj.Element(Hp + "outMargin"), "top", 0);
				// A pushed object is measured from the paragraph top, any other from the line it is held in.
				int off = pushed.ContainsKey(obj) ? top : HeldTop(paragraph, obj, top);
				off += pushedOffset;
				// For note content the top is floored at zero, so a rising object does not reduce
				// the bottom it reaches.
				if (noteTop && off < 0) off = 0;
				reach = Math.Max(reach, off + measured + Attr(obj.Element(Hp + "outMargin"), "bottom", 0));
			}
		}
		return reach;
	}

	static int HeldTop(XElement p, XElement obj, int top)
	{
		if (!ObjectBottomHeldLine) return top;
		string wrap = (string?)obj.Attribute("textWrap") ?? "TOP_AND_BOTTOM";
		// A table is held to its line only with TOP_AND_BOTTOM wrap. Any other object is held to
		// its line unless it wraps SQUARE.
		if (obj.Name == Hp + "tbl" ? wrap != "TOP_AND_BOTTOM" : wrap == "SQUARE") return top;
		var segments = p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg").ToList();
		int position = ControlPositionOf(p, obj);
		if (segments == null || segments.Count <= 1 || position < 0) return top;
		int index = 0;
		// The held line is the last one whose textpos is at or before the control. The first line
		// and single-line paragraphs use the paragraph top.
		for (int i = 1; i < segments.Count; i++)
			if (Attr(segments[i], "textpos", 0) <= position) index = i;
		if (index == 0) return top;
		var current = segments[index];
		var prior = segments[index - 1];
		// The earlier of the line's own vertpos and the bottom of the previous line is used, so a
		// line that overlaps the previous one still counts from its vertpos.
		return Math.Min(Attr(current, "vertpos", 0), Attr(prior, "vertpos", 0)
			+ Attr(prior, "vertsize", 0) + Attr(prior, "spacing", 0));
	}

	/// <summary>
	/// The paragraph that opens the drawText field a table stands in, or null when the table
	/// is not such a shape's text. A table in a drawText inside a cell is part of the shape
	/// rather than of the cell, so the width and the column corners are the shape's.
	/// </summary>
	static XElement? DrawTextHostParagraph(XElement table)
	{
		var drawText = table.Ancestors().TakeWhile(a => a.Name != Hp + "tc")
			.FirstOrDefault(a => a.Name == Hp + "drawText");
		var host = drawText?.Parent?.Ancestors(Hp + "p").FirstOrDefault();
		// Only a drawText whose host paragraph sits directly in a cell counts. A drawText found
		// outside a cell gives null.
		if (host?.Parent?.Parent?.Name != Hp + "tc") return null;
		return host;
	}

	/// <summary>
	/// The stored frame of a shape follows its scale only as it was last rendered, and
	/// curSz is the frame the renderer took. A shape whose frame is larger than
	/// sz is grown.
	/// </summary>
	static int GrownShapeHeight(XElement obj, int height)
	{
		if (!GrownShapeCurrent || obj.Name == Hp + "pic" || obj.Element(Hp + "drawText") == null)
			return height;
		int bigger = Attr(obj.Element(Hp + "curSz"), "height", 0);
		return bigger > height ? bigger : height;
	}

	/// <summary>
	/// Height an object takes in the column: object height, relative-size drawn height when
	/// the renderer stores it, then the caption gap and the caption paragraphs when the
	/// caption stands on the layout.
	/// </summary>
	static int ObjectHeight(XElement obj)
	{
		int height = ObjectHeightRelative
			? (ObjectHeightGrown ? GrownShapeHeight(obj, ObjectSize(obj).Height) : ObjectSize(obj).Height)
			: GrownShapeHeight(obj, Attr(obj.Element(Hp + "sz"), "height", 0));
		var caption = ObjectHeightWithCaption ? obj.Element(Hp + "caption") : null;
		// Left and right captions do not add height. A missing side counts as bottom.
		if (caption == null || caption.Attribute("side")?.Value is not ("BOTTOM" or "TOP" or null))
			return height;
		var lines = caption.Element(Hp + "subList")?.Elements(Hp + "p")
			.SelectMany(p => p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg") ?? Enumerable.Empty<XElement>())
			.ToList() ?? [];
		// The caption adds its gap plus the lowest line bottom. With gap 850 and lines ending at
		// 1000 and 2200, it adds 3050.
		return height + Attr(caption, "gap", 0)
			+ lines.Select(l => Attr(l, "vertpos", 0) + Attr(l, "vertsize", 0)).DefaultIfEmpty(0).Max();
	}

	static int TextBaseline(XElement l, bool hasLayoutObject)
	{
		int baseline = Attr(l, "baseline", 0);
		int textHeight = Attr(l, "textheight", 0);
		// When there is no layout object and the stored baseline is more than 20 below 85% of the
		// text height, the baseline is raised to that 85%. With textheight 1000, a baseline under
		// 830 becomes 850.
		return TextBaselineFloor && !hasLayoutObject && textHeight > 0 && baseline < textHeight * 85 / 100 - 20
			? textHeight * 85 / 100 : baseline;
	}

	HwpxCaption? Caption(XElement? caption, int section)
	{
		if (caption == null) return null;
		var lines = caption.Element(Hp + "subList")?.Elements(Hp + "p").ToList() ?? [];
		string text = string.Join(" ", lines.Select(p =>
			string.Concat(p.Descendants(Hp + "t").Select(t => t.Value)))).Trim();
		var segments = lines.SelectMany(p => p.Element(Hp + "linesegarray")?.Elements(Hp + "lineseg") ?? Enumerable.Empty<XElement>())
			.Select(l => new HwpxLineSeg(Attr(l, "textpos", 0), Attr(l, "vertpos", 0),
				Attr(l, "vertsize", 0), Attr(l, "spacing", 0), Attr(l, "horzpos", 0),
				Attr(l, "horzsize", 0)) { Baseline = Attr(l, "baseline", 0), Flags = Attr(l, "flags", 0) }).ToList();
		var paragraphs = lines.Select((p, i) => Paragraph(section, null, null, null, null, i, p)).ToList();
		EmbeddedParagraphs.Add(paragraphs);
		// A caption is blank when none of its text runs holds text or inline elements.
		bool blank = !lines.SelectMany(p => p.Descendants()).Any(d => d.Name == Hp + "t"
			&& (d.Value.Length > 0 || d.HasElements));
		int objectFoot = CaptionObjectFoot
			? ObjectBottom(caption.Element(Hp + "subList")) : 0;
		return new HwpxCaption((string?)caption.Attribute("side") ?? "BOTTOM", Attr(caption, "gap", 0), text, segments)
			{ Paragraphs = paragraphs, Blank = blank, Width = Attr(caption, "width", 0),
			  ObjectFoot = objectFoot };
	}

	static HwpxPage Page(int section, XElement pagePr)
	{
		var margin = pagePr.Element(Hp + "margin");
		int width = Attr(pagePr, "width", 0);
		int height = Attr(pagePr, "height", 0);
		// Only the value NARROWLY marks landscape. Any other value, or none, reads as portrait.
		bool landscape = (string?)pagePr.Attribute("landscape") == "NARROWLY";
		return new HwpxPage(section, width, height, landscape, Attr(margin, "left", 0), Attr(margin, "right", 0),
			Attr(margin, "top", 0), Attr(margin, "bottom", 0), Attr(margin, "header", 0),
			Attr(margin, "footer", 0), Attr(margin, "gutter", 0)) { GutterType = (string?)pagePr.Attribute("gutterType") ?? "LEFT_ONLY" };
	}

	/// <summary>
	/// A value in the unsigned 32-bit range past int.MaxValue wraps to its signed form, so
	/// 4294967295 reads as -1; anything further out clamps to the int range. A non-integer falls
	/// back to a rounded double, so "12.5" gives 13 (away-from-even rounding is not used:
	/// Math.Round rounds half to even, giving 12), and an absent or unparsable attribute gives the
	/// fallback.
	/// </summary>
	static int Attr(XElement? e, string name, int fallback = 0)
	{
		if (long.TryParse((string?)e?.Attribute(name), out long value))
			// Values written as unsigned 32-bit numbers wrap back to their signed value.
			return value > int.MaxValue && value <= uint.MaxValue ? unchecked((int)(uint)value)
				: (int)Math.Clamp(value, int.MinValue, int.MaxValue);
		// Decimal values are rounded to the nearest whole unit.
		return double.TryParse((string?)e?.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double metres)
			? (int)Math.Clamp(Math.Round(metres), int.MinValue, int.MaxValue) : fallback;
	}

	/// <summary>Parse an XML part with a character cap of <see cref="LargeXmlCharacters"/>.</summary>
	static XDocument Load(Stream opened)
	{
		using Stream stream = opened;
		// DTDs are refused, no resolver is used and the character count is capped, so a part
		// cannot pull in external entities or expand without bound.
		using var reader = XmlReader.Create(stream, new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
			MaxCharactersInDocument = LargeXmlCharacters
		});
		return XDocument.Load(reader);
	}
}
