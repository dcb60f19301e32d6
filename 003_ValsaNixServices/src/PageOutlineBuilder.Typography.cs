using System.Runtime.CompilerServices;

namespace ValsaNix.Services;

/// <summary>
/// Strict outline of one HWPX page — the typography model of the hwpx renderer
/// (layout_text.cpp / layout_rec.cpp), placed per PAGE at the renderer's raw-down,
/// MM-rounded geometry. Shapes are PlacedOutline records — line, rect, polygon, ellipse
/// with held fills/strokes (solid, dot, chain, dash).
/// Picture OBJECTS: an image / ole / container outline comes from the same
/// PicturesOn call that fills BuildSnapshot's compare-facing list, not recounted
/// per element type. `object` is reserved for an image's fallback rectangle, and
/// image contents are pixels outside this text model.
/// </summary>
public static partial class PageOutlineBuilder
{
    private static bool SquareNarrowedFromHeld(
        HwpxLayoutParagraph p, HwpxPicture picture)
    {
        // Only square-wrapped, left-aligned pictures placed right of a PARA or COLUMN edge can
        // narrow a line.
        if (picture.Wrap != "SQUARE" ||
            (picture.HorzRelTo is not "PARA" and not "COLUMN")
            || picture.HorzAlign != "LEFT" || picture.HorzOffset <= 0) return false;
        int held = LineHolding(p, picture.ControlPosition);
        // A picture held by line 0 has no earlier line to be narrowed against, so it never counts.
        if (held <= 0 || held >= p.Lines.Count) return false;
        if (picture.HorzRelTo == "PARA" && NarrowedLine(p.Lines[held]) &&
            Enumerable.Range(0, held).All(FullLine)) return true;
        if (!SquareOffsetFromHeldLine || picture.VertOffset <= 0) return false;
        int extent = picture.MarginTop + picture.Height + picture.MarginBottom;
        // Two candidate bands from the same offset: one measured from the holding line, one from
        // line 0.
        long fromHeld = p.Lines[held].VertPos + picture.VertOffset;
        long fromTop = p.Lines[0].VertPos + picture.VertOffset;
        var rest = Enumerable.Range(held, p.Lines.Count - held)
            .Select(i => p.Lines[i]).ToList();
        // All three tests must hold. The held band has to overlap a line at or after the holder,
        // every such line has to be clear of the square, and the band measured from line 0 has to
        // overlap some line. Overlap is strict, so a band [1000,1500) does not touch a line whose
        // Top is 1500.
        return rest.Any(v => fromHeld < v.Bottom && v.Top < fromHeld + extent) &&
            rest.All(ClearOfSquare) &&
            p.Lines.Any(v => fromTop < v.Bottom && v.Top < fromTop + extent);

        // A narrowed line is shorter than the paragraph's full measure; a full line is not.
        bool NarrowedLine(HwpxLineSeg v) => v.HorzSize < p.Lines.Max(w => w.HorzSize);
        bool FullLine(int i) => !NarrowedLine(p.Lines[i]);
        // A line is clear of the square when it ends before the picture's box or starts after it.
        bool ClearOfSquare(HwpxLineSeg v) =>
            v.HorzPos + v.HorzSize <= picture.HorzOffset - picture.MarginLeft
            || v.HorzPos >= picture.HorzOffset + picture.Width + picture.MarginRight;
    }
    /// <summary>ON: the holder of a narrowed square-anchored inline object moves
    /// up to align its top to the object's vert= (-565 hangul line 0 -> -755,
    /// the object top; 3089-17 dumps: raw_off = Mm(Round(vert*25.4/7200)) is
    /// 2.99 across 695 dumps).</summary>
    public static bool SquareOffsetFromHeldLine { get; set; } = true;

    /// <summary>ON: inline-object advance counts a holding Korean line over the
    /// object band even when its pixels stop left of the object -- the LAYOUT's
    /// pen advance that the ink-bbox overlap test undercounts (9 dumps, object
    /// advance +340..+540 past a narrow body line). Strictly additive:
    /// non-holding / wide lines unchanged. SIDE test: only the line BELOW the
    /// inline line's box counts (`>=`) -- holding lines sit under the object
    /// by definition, and a line that coasts ON the object while it is open
    /// above its band (after a column wrap in column-held captions) does not
    /// hold it yet (column/0037 dump 20: l0's bbox[359..556] crossed the open
    /// object by 4.7mm, +4720 phantom advance, +1.7mm Korean offset). Golden-verified
    /// backed.</summary>
    public static bool OverTextFromHoldingLine { get; set; } = true;
    public static bool StackBothMarginsUnderBody { get; set; } = true;

    /// <summary>TEST seam: the painted text only - Hancom LeftTrim, and trailing
    /// blanks only when a space character or, under FixedSpacesTakeRoom, NBSP /
    /// U+2005 takes room (16-111: '우)물을 ' drew no cursor, only NBSPs
    /// forced the cursor).</summary>
    private static string TrailingBlanksTrimmed(string text)
    {
        int n = text.Length;
        while (n > 0 && char.IsWhiteSpace(text[n - 1]) &&
            (!FixedSpacesTakeRoom ||
             text[n - 1] is not ('\u00A0' or '\u2005')) &&
            (!TrailingTabTakesRoom || text[n - 1] != '\t')) n--;
        return text[..n];
    }

    /// <summary>TEST seam: 16-144 CAPTURE-PROVEN by moi (24B P20 probe,
    /// VIPS rendering of 따오기 line 172, INK 4/present.py paint_line:
    /// the 78 pt column-introduction blank's own space glyph marks -
    /// exactly 144 px cursor->x0=442 = 78 x 4/2.1666; 78 x 4/2.1674=143.74
    /// rounds 143). Hancom paints the cursor at trailing FIXED-width
    /// blanks - NBSP and U+2005 - only the position reported, not the
    /// layout, is in dispute. Golden evidence: 99-18
    /// l3 '선사/<NBSP>' +544 -> +236 exact, +281 -> -28.</summary>
    public static bool FixedSpacesTakeRoom { get; set; } = true;

    public static bool TrailingTabTakesRoom { get; set; }

    /// <summary>TEST seam: OFF by default. Post-76 coord-geometry audit --
    /// parse is byte-perfect and body lines sit at layout EXACT positions, but
    /// Python also rebuilds coordinate look-alikes: cell paragraph indent
    /// folded into the held line clamped to x=0 / paged lines missing the
    /// body intro's EMBEDDED leading gap (opposite signs), anchored pictures
    /// drawn as their own object. Is the canvas=68385 174-page verdict
    /// geometry-invariant? Decides measuring those surfaces honestly.</summary>
    public static bool EmbeddedIndent { get; set; }

    /// <summary>TEST seam: OFF by default. Per-picture OUTLINE share of the
    /// image/ole/container workstream -- kind-stamped rect | geometry-invariant?
    /// Decides a remaining rect pass separately
    /// until the seam proves geometry-invariant over the corpus + goldens +
    /// witnesses.</summary>
    public static bool EmbeddedObjects { get; set; }

    private static IEnumerable<OutlineLine> EmbeddedLines(HwpxLayoutModel model,
        HwpxCaption? text,
        double left, double top, string key, bool markFirst = false)
    {
        if (text is null) yield break;
        // text.Lines holds every line of the text's paragraphs in order; each is placed at its
        // saved position from (left, top) in mm and carries its paragraph's text for that line.
        int paragraph = 0, first = 0;
        for (var l = 0; l < text.Lines.Count; l++)
        {
            while (paragraph < text.Paragraphs.Count && l - first >= text.Paragraphs[paragraph].Lines.Count)
                first += text.Paragraphs[paragraph++].Lines.Count;
            var p = paragraph < text.Paragraphs.Count ? text.Paragraphs[paragraph] : null;
            int k = l - first;
            var seg = text.Lines[l];
            string line = p is null ? "" : SavedLineText(p, k);
            double measure = Mm(seg.HorzSize);
            double set = p is null ? 0 : TextWidth(model, p, p.TextIndex(p.Lines[k].TextPos),
                p.TextIndex(p.Lines[k].TextPos) + line.Length);
            yield return new OutlineLine(left + Mm(seg.HorzPos), top + Mm(seg.VertPos), measure, Mm(seg.VertSize),
                measure <= 0 ? 0 : Math.Clamp(set / measure, 0, 1))
            {
                Baseline = top + Mm(seg.VertPos + seg.Baseline),
                TrailingSpacing = Mm(seg.Spacing),
                Text = line,
                NavigationText = line,
                ParagraphKey = key,
                SourceLine = l,
                StartsParagraph = k == 0,
                EndsParagraph = p is not null && k == p.Lines.Count - 1,
                Align = p is null ? null : model.Aligns.GetValueOrDefault(p.ParaShapeId, "JUSTIFY")
            };
        }
    }

    /// <summary>hwpx layout_text.cpp text_end + calc_line: trailing ">spaces<\n
    /// lines break; trailing code characters after the space never reach it.</summary>
    private static string LineText(HwpxLayoutParagraph p, LayoutAuditParagraph a, int k)
    {
        // Asking past the last line gives null.
        if (k >= p.Lines.Count) return null;
        return SavedLineText(p, k);
    }

    /// <summary>One per-line rule: indexes the PARAGRAPH text,
    /// never the saved full-span text (the 15-55-audit trap kind).</summary>
    private static string SavedLineText(HwpxLayoutParagraph p, int k)
    {
        // A line runs from its own start to the next line's start, or to the paragraph end for the
        // last line. Math.Max yields an empty string if the next start comes first.
        int s = p.TextIndex(p.Lines[k].TextPos),
            e1 = k + 1 < p.Lines.Count ? p.TextIndex(p.Lines[k + 1].TextPos) : p.Text.Length;
        return p.Text[s..Math.Max(s, e1)];
    }

    /// <summary>
    /// This returns the highest-numbered line whose TextPos is at or before position. A position
    /// before line 1, or a negative one, gives line 0.
    /// </summary>
    private static int LineHolding(HwpxLayoutParagraph p, int position)
    {
        int h = 0;
        for (int j = 1; j < p.Lines.Count; j++)
            if (p.Lines[j].TextPos <= position) h = j;
        return h;
    }

    /// <summary>Hancom's -tw + tw renderer value: a side-caption gap appears
    /// at the value -2, but not at 1177+ or
    /// at the office 0. Golden-backed theory, NOT canon: Hancom paginates
    /// side captions by occupied width, irreducible to M/N checks
    /// (same office, osize, geometry -- 407-P22: -1177 = 1183, no gap).</summary>
    public static bool PictureSideCaptionRoom { get; set; } = true;

    private static int PictureCaptionLeft(HwpxPicture picture)
    {
        // Side captions add room only while PictureSideCaptionRoom is on.
        var caption = PictureSideCaptionRoom ? picture.Caption : null;
        return caption?.Side == "LEFT" ? caption.Width + caption.Gap : 0;
    }

    private static int PictureCaptionRight(HwpxPicture picture)
    {
        var caption = PictureSideCaptionRoom ? picture.Caption : null;
        return caption?.Side == "RIGHT" ? caption.Width + caption.Gap : 0;
    }

    /// <summary>
    /// Width plus margins is floored at 0 before side captions are added. Width 3000, margins
    /// 100+100 and a left caption 2000 with gap 300 give 5500.
    /// </summary>
    private static int ObjectAdvance(HwpxPicture picture) =>
        Math.Max(0, picture.Width + picture.MarginLeft + picture.MarginRight) +
        PictureCaptionLeft(picture) + PictureCaptionRight(picture);

    /// <summary>Width of the inline objects and treat-as-char tables that sit
    /// before a line's first printing character, plus the text between the
    /// first of them and that character.</summary>
    private static double LeadingObjects(HwpxLayoutModel model, HwpxLayoutParagraph p, int line)
    {
        int start = p.TextIndex(p.Lines[line].TextPos);
        int end = line + 1 < p.Lines.Count ? p.TextIndex(p.Lines[line + 1].TextPos) : p.Text.Length;
        // first ends at the line end when nothing on the line prints.
        int first = start;
        while (first < end && !Prints(p.Text[first].ToString())) first++;
        // Leading objects are the line's inline pictures plus treat-as-char tables anchored in
        // this paragraph and held on this line, each at or before the first printing character.
        var leading = InlineObjects(model, p, line)
            .Where(o => p.TextIndex(o.ControlPosition) <= first)
            .Select(o => (At: o.ControlPosition, Advance: ObjectAdvance(o)))
            .Concat(AnchoredTables(model, p)
                .Where(t => t.TreatAsChar && SameAnchor(t, p) && t.ControlPosition >= 0 &&
                    LineHolding(p, t.ControlPosition) == line &&
                    p.TextIndex(t.ControlPosition) <= first)
                .Select(t => (At: t.ControlPosition,
                    Advance: t.Width + t.OutMarginLeft + t.OutMarginRight)))
            .ToList();
        if (leading.Count == 0) return 0d;
        // Text is measured from the earliest such object up to the first printing character.
        // Advances and that width are summed in HWPUNIT and converted to mm once.
        int from = leading.Min(o => p.TextIndex(o.At));
        return Mm(leading.Sum(o => o.Advance) + MeasureWidth(model, p, from, first));
    }

    /// <summary>Strict canon of the renderer's native object-overlap test
    /// (the rect-overlap/bbox-height model; ndc = ol + w + ir + br;
    /// Korean-line vs image bbox):
    /// an inline object advances its own line by width + margins + side
    /// caption (CaptionLeftGap/CaptionRightGap, 2026-07-16), but a
    /// pen at that column where a Korean LINE's bbox overlaps the
    /// object's bbox resolves
    /// its x BEFORE the object and advances by its own max(height). The
    /// window is x1 >= object_x, NOT the object's x+width -- hwp 16.8.
    /// 9-5 rects: [2142,2287], l2 22550
    /// overlaps the 3262-wide object [10729,13991] yet advances round_up
    /// (2775) + FATTEN 57.15 = 2832 (advance_bridge pins this exact and carries
    /// a measured-column seam). 10-13: confirmed -2664. Unmeasured axes (vert
    /// top=, CURSOR embed at these boxes) keep the native link -- the inline
    /// fraction of the object-typed bucket is the mechanism's coverage, not its
    /// justification.</summary>
    private static IEnumerable<HwpxPicture> InlineObjects(HwpxLayoutModel model,
        HwpxLayoutParagraph paragraph, int line) =>
        // outlines bind from the STRUCTURED host paragraph (TLV*
        // in the mirror).
        ((paragraph.BodyIndex is int e ? model.BodyPictures.GetValueOrDefault(e)
            : model.Tables.FirstOrDefault(t => t.Index == paragraph.TableIndex)
                ?.Cells.FirstOrDefault(c => c.Index == paragraph.CellIndex)?.Pictures)
            ?? Array.Empty<HwpxPicture>())
            .Where(o => o.Paragraph == paragraph.Index && o.Inline &&
                LineHolding(paragraph, o.ControlPosition) == line);

    private static IReadOnlyList<OutlinePicture> BodyPicturesOn(HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> audit, HwpxLayoutParagraph paragraph,
        HwpxPage geometry, int page, (int X, int Width)? column = null)
    {
        // the model's object models -- the SAME serializer DTOs the
        // snapshot used, bucketed by paragraph; cell-root ids would
        // drop every body piece
        if (paragraph.BodyIndex is not int body ||
            !model.BodyPictures.TryGetValue(body, out var clips)) return [];
        var cell = new HwpxCell(0, 0, 0, 1, 1, column?.Width ?? geometry.TextWidth,
            0, 0, 0, 0, 0) { Pictures = clips };
        // object/0040 (row-tip, 11.7 M rows proven): the room two-picture
        // section also governs the NORMAL-SAME-PARAGRAPH-STACK independently
        // placed stack inside a column's BODY (the STACK_GROUP ol32
        // col1 grouping). The body path calls the same
        // function as the cell path with the same pair.
        var host = new HwpxTable(-1, paragraph.Section, null, null, null,
            column?.Width ?? geometry.TextWidth, 0, false, 0, 0, 1, 1,
            [cell]);
        // Origin 0 measures y from the body top. Positions start at the page left plus the column
        // X, and at the body top.
        return CellPictures(host, cell, audit, page, geometry, model, body, Mm(geometry.Left + (column?.X ?? 0)),
            Mm(geometry.BodyTop), 0).ToList();
    }

    /// <summary>The character shadow that Hancom applies to a line:
    /// the glyph shape of the FIRST glyph on this line -- its
    /// paint_glyph draws the shadow pass.</summary>
    private static (double x, double y)? TextShadowAt(HwpxLayoutModel model,
        HwpxLayoutParagraph p, HwpxLineSeg seg)
    {
        // idx can equal Text.Length when a line ends in blanks, so the clamp falls back to the
        // last char shape id.
        int idx = FirstLetterFrom(p, p.TextIndex(seg.TextPos));
        HwpxCharShape? shape = null;
        double? sx = null, sy = null;
        if (p.CharShapeIds.Count > 0 && model.CharShapes.TryGetValue(
            p.CharShapeIds[Math.Clamp(idx, 0, p.CharShapeIds.Count - 1)], out shape))
        {
            // per-font schema shadow: offsets are percent of the glyph height
            var dec = shape.TextShadow;
            if (dec is (var ox, var oy))
            {
                // Height/100 gives points and 25.4/72 turns them into mm. Height 1000 gives 3.528
                // mm, so a 10 percent offset is 0.353 mm.
                var em = shape.Height / 100.0 * 25.4 / 72.0;
                sx = em * ox / 100.0;
                sy = em * oy / 100.0;
            }
        }
        (double x, double y)? dilation = sx is null ? null : (sx.Value, sy!.Value);
        return dilation;
    }

    /// <summary>The tallest glyph of a line: the pen maxh tracks the max CHAR
    /// HEIGHT over the line's printing characters.</summary>
    private static int LetterHeight(HwpxLayoutModel model, HwpxLayoutParagraph p, int line)
    {
        int a = p.TextIndex(p.Lines[line].TextPos);
        int b = line + 1 < p.Lines.Count ? p.TextIndex(p.Lines[line + 1].TextPos) : p.Text.Length;
        int max = 0;
        // Blanks, U+FEFF and unknown shape ids are skipped. A line with no printing character
        // gives 0.
        for (int i = a; i < b && i < p.Text.Length && i < p.CharShapeIds.Count; i++)
        {
            if (!char.IsWhiteSpace(p.Text[i]) && p.Text[i] != '\uFEFF' &&
                model.CharShapes.TryGetValue(p.CharShapeIds[i], out var c))
                max = Math.Max(max, c.Height);
        }
        return max;
    }

    /// <summary>The paragraph's single CHAR OFFSET on a line, or none.</summary>
    private static int? CharRise(HwpxLayoutModel model, HwpxLayoutParagraph p, int line)
    {
        int a = p.TextIndex(p.Lines[line].TextPos);
        int b = line + 1 < p.Lines.Count ? p.TextIndex(p.Lines[line + 1].TextPos) : p.Text.Length;
        int? rise = null;
        for (int i = a; i < b && i < p.CharShapeIds.Count && i < p.Text.Length; i++)
        {
            if (char.IsWhiteSpace(p.Text[i]) || p.Text[i] == '\uFEFF') continue;
            // An unknown shape on a printing character makes the whole line unknown; it is not
            // skipped.
            if (!model.CharShapes.TryGetValue(p.CharShapeIds[i], out var c)) return null;
            // Integer division truncates toward zero. Height 1050 with Offset 7 gives 73, and with
            // Offset -7 gives -73.
            int r = c.Height * c.Offset / 100;
            // Two different rises on one line give null, as does a line with no printing
            // character.
            if (rise is { } known && known != r) return null;
            rise = r;
        }
        return rise;
    }

    /// <summary>Hollow letters only: whether the first glyph on the line
    /// carries a hollow character shape.</summary>
    private static bool HollowAt(HwpxLayoutModel model, HwpxLayoutParagraph p, HwpxLineSeg seg)
    {
        int idx = FirstLetterFrom(p, p.TextIndex(seg.TextPos));
        return p.CharShapeIds.Count > 0 && model.CharShapes.TryGetValue(
            p.CharShapeIds[Math.Clamp(idx, 0, p.CharShapeIds.Count - 1)], out var shape) && shape.Hollow;
    }

    /// <summary>
    /// The width of a text span in mm, trailing blanks excluded.
    /// </summary>
    private static double TextWidth(HwpxLayoutModel model, HwpxLayoutParagraph p,
        int from, int to)
    {
        // Trailing whitespace is dropped before measuring; an all-blank span measures 0.
        for (; to > from && char.IsWhiteSpace(p.Text[to - 1]); to--) { }
        return Mm(MeasureWidth(model, p, from, to));
    }

    /// <summary>The vertical run length of a span in HWPUNIT: letters and digits
    /// advance by their scaled height plus spacing, other characters by their
    /// glyph width.</summary>
    private static int VerticalLength(HwpxLayoutModel model, HwpxLayoutParagraph p,
        int from, int to)
    {
        if (to <= from || p.CharShapeIds.Count == 0 || model.CharShapes.Count == 0) return 0;
        int units = 0;
        for (int i = from; i < to && i < p.Text.Length; i++)
        {
            char c = p.Text[i];
            // Line breaks are skipped, and low surrogates too, so a surrogate pair advances once.
            if (c is '\n' or '\r' || char.IsLowSurrogate(c)) continue;
            // A missing shape id falls back to the first shape in the table.
            var s = model.CharShapes.TryGetValue(p.CharShapeIds[Math.Min(i, p.CharShapeIds.Count - 1)], out var sh)
                ? sh : model.CharShapes.Values.First();
            if (char.IsLetterOrDigit(c))
            {
                var lang = s.Langs[HancomTextWidth.LangOf(c)];
                // RelSize scales the height and spacing adds a percent of that. Height 1000,
                // RelSize 90, Spacing -10 gives 900 - 90 = 810.
                int ratio = lang.RelSize != 100 ? HancomTextWidth.MulDiv(s.Height, lang.RelSize, 100)
                    : s.Height;
                units += ratio + HancomTextWidth.MulDiv(ratio, lang.Spacing, 100);
            }
            // spaces and NBSP keep the shape's own ratio
            else if (c is ' ' or '\u00A0') units += HancomTextWidth.CharWidth(c, s);
            // other symbols advance at the STANDARD ratio
            else units += HancomTextWidth.CharWidth(c,
                s with { Langs = s.Langs.ToDictionary(kv => kv.Key, kv => kv.Value with { Ratio = 100 }) });
        }
        return units;
    }

    /// <summary>Inter-run width of a line in HWPUNIT.</summary>
    internal static int MeasureWidth(HwpxLayoutModel model, HwpxLayoutParagraph p,
        int from, int to)
    {
        if (to <= from || p.CharShapeIds.Count == 0 || model.CharShapes.Count == 0) return 0;
        int raw = 0;
        // a tab spans its authored advance; the runs between tabs are
        // measured piece by piece.
        int start = from;
        for (int i = from; i < to; i++)
        {
            // Only tabs with a positive authored width split runs. The tab character itself is not
            // measured; its width replaces it.
            if (!p.TabWidths.TryGetValue(i, out int adv) || adv <= 0) continue;
            raw += MeasureRun(model, p, start, i) + adv;
            start = i + 1;
        }
        // A note width counts when its anchor lies in (from, to], or at 0 when the span starts at
        // 0. A note at 5 counts for [0,5) but not for [5,10).
        foreach (var (at, advance) in p.NoteWidths)
            if ((at > from && at <= to) || (at == 0 && from == 0)) raw += advance;
        return raw + MeasureRun(model, p, start, to);
    }

    /// <summary>Inside a word: the word's first letter. Cached
    /// on the paragraph -- chars() runs ~0.1M times a page (VWORLD perf note).</summary>
    private static int FirstLetterFrom(HwpxLayoutParagraph p, int at)
    {
        // spaces dominate a line's shape reads (89-47 2579 235 of 255 chars);
        // a space reads the NEXT letter OUTSIDE the word, not its own.
        if (at >= p.Text.Length || !char.IsWhiteSpace(p.Text[at])) return at;
        // The table is built once per paragraph. nx[i] is i for a non-blank; otherwise it is the
        // nearest later non-blank, or Text.Length when only blanks follow. For "a  b" it is
        // [0,3,3,3,4].
        return NextLetter.GetValue(p, q =>
        {
            var nx = new int[q.Text.Length + 1];
            nx[^1] = q.Text.Length;
            for (int i = q.Text.Length - 1; i >= 0; i--)
                nx[i] = char.IsWhiteSpace(q.Text[i]) ? nx[i + 1] : i;
            return nx;
        })[at];
    }

    /// <summary>Whether the text holds anything that prints, zero-width
    /// no-break spaces aside.</summary>
    private static bool Prints(string text) => !string.IsNullOrWhiteSpace(text.Replace("\uFEFF", ""));
}
