/*
 * Turns one HWPX paragraph element into a layout paragraph model by walking each run's children in
 * order. Drawable characters go into a text buffer, with a parallel list of char shape ids.
 * Elements that take character slots but draw nothing are recorded as gaps at the current text
 * index. Tab widths, note-mark widths, inline-object widths and footnote data are keyed by the
 * same index, so text positions and slot positions can both be rebuilt later. Line segments and
 * paragraph-level properties (page-number restarts, breaks, columns, field state) are attached
 * once the walk ends. Helpers compute note marks, column definitions, a control's slot position
 * and shadow or glow margins.
 */
using ValsaNix.ViewModels;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace ValsaNix.Services;

public sealed partial class HwpxLayoutModel
{
    /// <summary>
    /// Builds the model for paragraph p. A null table means a body paragraph, and only then are
    /// page-number restarts, page-start parity and column definitions read.
    /// </summary>
    private HwpxLayoutParagraph Paragraph(int section, int? table, int? cell, int? row, int? col,
                                          int index, XElement p)
    {
        XNamespace hp = Hp;
        // text and shapes grow together: every branch that appends characters adds one shape entry
        // per character, so shapes.Count always equals text.Length.
        var text = new StringBuilder();
        var shapes = new List<int>();
        // Each gap is keyed by the text length at the moment it is recorded, so several gaps can
        // share one position, for example two controls in a row.
        var gaps = new List<(int Position, int Width)>();
        var tabWidths = new Dictionary<int, int>();
        var noteWidths = new Dictionary<int, int>();
        var footnotes = new List<int>();
        var notes = new List<HwpxFootnote>();
        // Set once anything other than plain text or a supported space was met, such as line
        // breaks, unknown elements, compose or auto-number text.
        bool undecodable = false;
        // Counts only footnote/endnote auto-numbers, because the increment in the condition below
        // is evaluated only when numType is FOOTNOTE or ENDNOTE.
        int autoNums = 0;
        var inlineWidths = new Dictionary<int, int>();
        int trackHide = 0;  // 숨은 삭제 구간의 깊이
        const int hidden = 8;  // 글자를 그리지 않는 요소가 차지하는 칸
        // Widths of zero or less are dropped, so an auto-number that fills all 8 slots records no
        // gap.
        void Gap(int n) { if (n > 0) gaps.Add((text.Length, n)); }

        foreach (var r in p.Elements(hp + "run"))
        {
            // A one-element array holds the run's char shape id, or 0 when the attribute is
            // absent.
            int[] rShape = [Attr(r, "charPrIDRef", 0)];
            foreach (var child in r.Elements())
            {
                if (child.Name == hp + "t")
                {
                    // <hp:t> 안의 텍스트와 제어 문자를 순서대로 모델에 옮긴다
                    foreach (var node in child.Nodes())
                    {
                        // Hidden delete marks nest: deleteBegin raises the depth and the matching
                        // end mark lowers it, so text is hidden only while the depth is above
                        // zero.
                        if (node is XElement tm && IsTrackMark(tm) && IsHiddenDelete(tm))
                        {
                            trackHide += tm.Name.LocalName == "deleteBegin" ? +1 : -1;
                            if (IsMergedEnd(tm))
                            {
                                // A merged-paragraph end mark still takes one slot, even though it
                                // appends no text.
                                Gap(1);
                            }
                            continue;
                        }
                        if (trackHide > 0)
                        {
                            // 숨은 삭제 구간의 글은 모델에 넣지 않고 칸만 센다
                            int c = node switch { XText t => t.Value.Length,
                                XElement e when e.Name.LocalName is "lineBreak" or "fwSpace" or "nbSpace" => 1,
                                XElement e when NoPosition(e) => 0,
                                _ => hidden };
                            // Hidden content keeps its slot count, so later gap positions still
                            // line up with the source positions.
                            Gap(c);
                            continue;
                        }
                        if (node is XText bomText && BomAsSpace && bomText.Value.Contains('\uFEFF'))
                        {
                            // BOM(U+FEFF)은 공백으로 적는다
                            text.Append(bomText.Value.Replace('\uFEFF', ' '));
                            // Replacing U+FEFF with a space keeps the string length, so one shape
                            // per original character still matches the appended text.
                            shapes.AddRange(Enumerable.Repeat(rShape[0], bomText.Value.Length));
                        }
                        else if (node is XText textNode)
                        {
                            text.Append(textNode.Value);
                            shapes.AddRange(Enumerable.Repeat(rShape[0], textNode.Value.Length));
                        }
                        else if (node is XElement tab && tab.Name == hp + "tab")
                        {
                            // The width is stored under the index the tab character is about to
                            // take. The tab then spans TabPositions slots in all: one character
                            // plus TabPositions-1 gap slots.
                            tabWidths[text.Length] = Attr(tab, "width", 0);
                            text.Append('\t');
                            shapes.Add(rShape[0]);
                            Gap(TabPositions - 1);
                        }
                        else if (node is XElement br && br.Name == hp + "lineBreak")
                        {
                            // A line break adds no character; it is one gap slot and marks the
                            // paragraph undecodable.
                            undecodable = true; Gap(1);
                        }
                        else if (node is XElement fw && fw.Name.LocalName == "fwSpace")
                        {
                            // A full-width space element becomes U+2005 and takes one character
                            // slot.
                            text.Append('\u2005'); shapes.Add(rShape[0]);
                        }
                        else if (node is XElement nb && nb.Name.LocalName == "nbSpace" && NbSpaceAsSpace)
                        {
                            // With NbSpaceAsSpace on, a non-breaking space becomes one character:
                            // U+00A0 if NbSpaceKept is set, otherwise a plain space.
                            text.Append(NbSpaceKept ? '\u00A0' : ' '); shapes.Add(rShape[0]);
                        }
                        else if (node is XElement nbs && nbs.Name.LocalName == "nbSpace")
                        {
                            // Without NbSpaceAsSpace, the non-breaking space adds no character,
                            // only one gap slot.
                            undecodable = true; Gap(1);
                        }
                        else if (node is XElement mp && mp.Name.LocalName is "markpenBegin" or "markpenEnd")
                        {
                            // 형광펜 표시는 칸을 차지하지 않는다
                        }
                        else if (node is not XElement tcn || !TrackMarksZero || !IsTrackMark(tcn))
                        {
                            // Track marks are skipped entirely only when TrackMarksZero is set.
                            // Any other leftover node makes the paragraph undecodable, and only
                            // element nodes also take 8 slots.
                            undecodable = true;
                            if (node is XElement)
                            {
                                Gap(8);
                            }
                        }
                    }
                    // Skips the generic slot counting at the end of the loop, since the hp:t
                    // content was already counted node by node.
                    continue;
                }
                else if (child.Name == hp + "compose")
                {
                    // The first composeText character is drawn and the rest of the 8-slot control
                    // becomes a 7-slot gap. An empty composeText falls through to the next check.
                    var composeText = (string?)child.Attribute("composeText") ?? "";
                    if (composeText.Length > 0)
                    {
                        undecodable = true;
                        text.Append(composeText[0]); shapes.Add(rShape[0]);
                        Gap(7);
                        continue;
                    }
                }
                // Empty compose without EmptyComposeRoom falls through to the generic handling
                // below: undecodable and 8 slots.
                if (EmptyComposeRoom && child.Name == hp + "compose")
                {
                    // 글이 빈 글자 겹치기는 전각 공백 한 칸으로 둔다
                    undecodable = true;
                    text.Append('　'); shapes.Add(rShape[0]);
                    Gap(7);
                    continue;
                }
                if (child.Name == hp + "ctrl")
                {
                    // Only the first footNote or endNote child of the control is considered.
                    var note = child.Elements().FirstOrDefault(e => e.Name.LocalName is "footNote" or "endNote");
                    if (note is not null)
                    {
                        string mark = NoteMark(note);
                        // With an empty mark or an unknown run shape, no note is recorded and the
                        // control falls through to the checks below.
                        if (mark is { Length: > 0 } && CharShapes.TryGetValue(rShape[0], out var baseShape))
                        {
                            // 각주·미주 번호는 작게 그리므로 글꼴 높이를 줄여 폭을 잰다
                            var superscript = baseShape with
                            {
                                Height = (int)Math.Round(baseShape.Height * SuperscriptScale),
                            };
                            // Adds to any width already stored at this index, so two marks at the
                            // same spot both count.
                            noteWidths[text.Length] = noteWidths.GetValueOrDefault(text.Length)
                                + HancomTextWidth.Width(mark, _ => superscript, false);
                            if (note.Name.LocalName == "footNote")
                            {
                                // Collects the line segments of every paragraph in the note body.
                                // The list is empty when there is no subList.
                                var noteLines = note.Element(hp + "subList")
                                    ?.Elements(hp + "p").SelectMany(np => np.Element(hp + "linesegarray")?.Elements(hp + "lineseg")
                                                                          ?? Enumerable.Empty<XElement>())
                                    .ToList() ?? [];
                                // Example: two lines, each with vertsize 1000 and spacing 600,
                                // give 3200.
                                int noteHeight = noteLines.Sum(l => Attr(l, "vertsize", 0) + Attr(l, "spacing", 0));
                                footnotes.Add(noteHeight);
                                // Span from the highest vertpos to the lowest line bottom. Lines
                                // at vertpos 0 and 1600, each 1000 high, give 2600.
                                int extent = noteLines.Count == 0 ? 0
                                    : noteLines.Max(l => Attr(l, "vertpos", 0) + Attr(l, "vertsize", 0))
                                      - noteLines.Min(l => Attr(l, "vertpos", 0));
                                if (NoteHeightStacked && noteLines.Count > 1)
                                {
                                    // The stacked height counts the spacing of every line but the
                                    // last. For the two lines above: 1000+1000+600 = 2600, and the
                                    // larger of the two values is kept.
                                    extent = Math.Max(extent, noteLines.Sum(l => Attr(l, "vertsize", 0))
                                        + noteLines.Take(noteLines.Count - 1).Sum(l => Attr(l, "spacing", 0)));
                                }
                                if (NoteObjectFoot)
                                {
                                    extent = Math.Max(extent, ObjectBottom(note.Element(hp + "subList"), false,
                                        NoteObjectNoRise));
                                }
                                // The note position counts gap slots as well as text, so it is a
                                // slot position, not a text index.
                                notes.Add(new HwpxFootnote(mark, text.Length + gaps.Sum(g => g.Width), noteLines.Count, extent)
                                {
                                    Body = Caption(note, section),
                                    NumberShown = note.Descendants(hp + "autoNum").Any(),
                                });
                            }
                            // The control takes 8 slots per child element, and at least 8.
                            Gap(8 * Math.Max(1, child.Elements().Count()));
                            continue;
                        }
                    }
                }
                if (AutoNumberWidth && child.Name == hp + "ctrl"
                        && child.Element(hp + "autoNum") is { } an
                        && ((string?)an.Attribute("numType") is not ("FOOTNOTE" or "ENDNOTE") || autoNums++ > 0))
                {
                    // 자동 번호는 번호 모양과 앞뒤 글자를 붙인 글로 옮긴다(각주·미주 번호는 첫 것을 건너뛴다)
                    if (int.TryParse((string?)an.Attribute("num"), out int number))
                    {
                        var format = an.Element(hp + "autoNumFormat");
                        string Fix(string name)
                        {
                            var s = (string?)format?.Attribute(name);
                            return s is { Length: > 0 } ? s : "";
                        }
                        string numText = Fix("prefixChar")
                            + HwpxHeadings.Format(number, (string?)format?.Attribute("type") ?? "DIGIT")
                            + Fix("suffixChar");
                        // Example: prefix "(", number "12" and suffix ")" give "(12)", which takes
                        // 4 characters plus a 4-slot gap below.
                        if (numText.Length > 8) numText = numText[..8];  // 번호 글은 최대 8글자다
                        undecodable = true;
                        foreach (char ch in numText) { text.Append(ch); shapes.Add(rShape[0]); }
                        Gap(8 - numText.Length);  // 컨트롤 칸 가운데 글이 차지하지 않은 나머지
                        continue;
                    }
                }
                // With RunMarkpenZero set, a highlight element in the run takes no slot at all.
                if (RunMarkpenZero && IsMarkpen(child)) continue;
                var posNode = child.Element(hp + "pos");
                if (posNode is not null && (string?)posNode.Attribute("treatAsChar") == "1")
                {
                    // 글자처럼 놓인 개체는 크기와 바깥 여백만큼 가로 폭을 차지한다
                    var sizeNode = child.Element(hp + "sz");
                    if (sizeNode is not null)
                    {
                        // Widths accumulate per index. Width plus the left and right outer margins
                        // are added, and the object then still falls through to the generic slot
                        // counting.
                        inlineWidths[text.Length] = inlineWidths.GetValueOrDefault(text.Length)
                            + Attr(sizeNode, "width", 0) + Attr(child.Element(hp + "outMargin"), "left", 0)
                            + Attr(child.Element(hp + "outMargin"), "right", 0);
                    }
                }
                // secPr and ctrl children take slots without marking the paragraph undecodable. A
                // ctrl takes 8 slots per child element, and any other child takes 8.
                if (child.Name != hp + "secPr" && child.Name != hp + "ctrl")
                    undecodable = true;
                Gap(8 * (child.Name == hp + "ctrl" ? Math.Max(1, child.Elements().Count()) : 1));
            }
        }

        // True if the paragraph holds any shape, OLE object or formula with height. A container
        // counts only when a textart also appears anywhere in the paragraph.
        bool layoutObject = p.Descendants().Any(e =>
            e.Name.LocalName == "rect"
            || e.Name.LocalName == "ellipse"
            || e.Name.LocalName == "line"
            || e.Name.LocalName == "arc"
            || e.Name.LocalName == "ole"
            || (e.Name.LocalName == "container" && p.Descendants(hp + "textart").Any())
            || (e.Name == hp + "ctrl" && FormulaHeight(e) > 0));
        // Line segments in document order, or an empty list when linesegarray is absent.
        var linesegs = p.Element(hp + "linesegarray")?.Elements(hp + "lineseg")
                           .Select(l => new HwpxLineSeg(
                               Attr(l, "textpos", 0), Attr(l, "vertpos", 0),
                               LineHeight(l), Attr(l, "spacing", 0),
                               Attr(l, "horzpos", 0), Attr(l, "horzsize", 0))
                               { Baseline = TextBaseline(l, layoutObject), Flags = Attr(l, "flags", 0) })
                           .ToList() ?? [];
        // Applies only to a single-line paragraph whose text is empty or whitespace, with every
        // non-text item being a treat-as-char picture.
        if (PictureLineWidthSwap && linesegs.Count == 1 && string.IsNullOrWhiteSpace(text.ToString()))
        {
            // 글자처럼 놓인 그림만 있는 문단은 글줄 높이를 그림 높이로 바로잡는다
            var items = p.Elements(hp + "run").Elements().Where(e => e.Name.LocalName is not ("t" or "ctrl" or "secPr")).ToList();
            if (items.Count > 0 && items.All(e => e.Name == hp + "pic" && (string?)e.Element(hp + "pos")?.Attribute("treatAsChar") == "1"))
            {
                // The tallest picture's height, including its top and bottom outer margins.
                int picHeight = items.Max(e => Attr(e.Element(hp + "sz"), "height", 0)
                    + Attr(e.Element(hp + "outMargin"), "top", 0) + Attr(e.Element(hp + "outMargin"), "bottom", 0));
                var mid = linesegs[0];
                // Corrects only when the line is more than 200 taller than the picture and some
                // picture's width is within 2 of the line height.
                if (picHeight > 0 && mid.VertSize > picHeight + 200
                    && items.Any(e => Math.Abs(Attr(e.Element(hp + "sz"), "width", 0) - mid.VertSize) <= 2))
                {
                    // The baseline is scaled by the same ratio. For example, vertsize 5000,
                    // baseline 4250 and picture height 3000 give baseline 2550.
                    linesegs[0] = mid with
                    {
                        VertSize = picHeight,
                        Baseline = mid.Baseline > 0 ? (int)Math.Round(mid.Baseline * (double)picHeight / mid.VertSize)
                                                    : mid.Baseline,
                    };
                }
            }
        }
        // Tallest known char shape height used in the paragraph, or 0 when none is known; only
        // computed for vertically centred paragraphs holding layout objects.
        int letters = 0;
        if (CentredTextBaseline && layoutObject && VerticalAligns.GetValueOrDefault(Attr(p, "paraPrIDRef", 0)) == "CENTER")
        {
            letters = shapes.Where(CharShapes.ContainsKey).Select(s => CharShapes[s].Height).DefaultIfEmpty(0).Max();
            if (letters > 0)
                linesegs = linesegs.Select(l => CentredBaseline(l, letters, layoutObject)).ToList();
        }
        // The last PAGE newNum among the run controls wins. With NewPageNumberInTable set, one
        // inside a table is used only when the runs have none. PageStartsOn keeps only an ODD or
        // EVEN value from the last pageNumCtrl. DocumentOrder is -1 for paragraphs missing from
        // _docOrder.
        var result = new HwpxLayoutParagraph(section, table, cell, row, col, index, text.ToString(),
                                             shapes, linesegs, undecodable, Attr(p, "paraPrIDRef", 0)
        )
        {
            NewPageNumber = table is null
                && (p.Elements(hp + "run").Elements(hp + "ctrl").Elements(hp + "newNum")
                        .LastOrDefault(n => ((string?)n.Attribute("numType")) == "PAGE")
                    ?? (NewPageNumberInTable
                        ? p.Elements(hp + "run").Elements(hp + "tbl").Descendants(hp + "newNum")
                            .LastOrDefault(n => ((string?)n.Attribute("numType")) == "PAGE")
                        : null)) is { } newNum ? StartsOn(p, Attr(newNum, "num", 1)) : null,
            PageStartsOn = table is null && p.Elements(hp + "run").Elements(hp + "ctrl")
                    .Elements(hp + "pageNumCtrl").LastOrDefault() is { } pageNumCtrl
                && (string?)pageNumCtrl.Attribute("pageStartsOn") is { } pageStartsOn
                && pageStartsOn is "ODD" or "EVEN" ? pageStartsOn : null,
            DocumentOrder = _docOrder.TryGetValue(p, out int order) ? order : -1,
            PageBreakBefore = (string?)p.Attribute("pageBreak") == "1",
            ColumnBreakBefore = (string?)p.Attribute("columnBreak") == "1",  // 다단의 '다단 나누기'는 단을 넘긴다
            Columns = table is null ? ColumnsOf(p) : null,
            Gaps = gaps, TabWidths = tabWidths, NoteWidths = noteWidths,
            Footnotes = footnotes, Notes = notes,
            HasLayoutObject = layoutObject,
            HasUnprintedField = UnprintedField(p),
            InlineObjectWidths = inlineWidths,
            FirstRunShapeId = Attr(p.Element(hp + "run"), "charPrIDRef", -1)
        };
        // Skip(1) means a paragraph with a single run keeps EndShapeId at -1.
        var last = p.Elements(hp + "run").Skip(1).LastOrDefault();
        // The end shape is taken only from a final run whose children are all empty hp:t elements;
        // a run with no children also qualifies.
        result.EndShapeId = last is null || !last.Elements().All(e => e.Name == hp + "t" && !e.Nodes().Any())
            ? -1 : Attr(last, "charPrIDRef", -1);
        return result;
    }

    /// <summary>누름틀의 안내 글이 그대로 남았는가 — fieldBegin type="CLICK_HERE"이고 dirty="0"이며
    /// fieldEnd 전까지 비지 않은 글이 있는 것</summary>
    private static bool UnprintedField(XElement p)
    {
        // A later fieldBegin replaces the state, so only the innermost open field counts; fieldEnd
        // closes it.
        bool open = false;
        foreach (var run in p.Elements(Hp + "run").Elements())
        {
            if (run.Name == Hp + "ctrl" && run.Element(Hp + "fieldBegin") is { } fb)
            {
                open = (string?)fb.Attribute("type") == "CLICK_HERE" && (string?)fb.Attribute("dirty") == "0";
                continue;
            }
            if (run.Name == Hp + "ctrl" && run.Element(Hp + "fieldEnd") is not null) { open = false; continue; }
            // The first non-whitespace text inside an open, undirty click-here field returns true
            // at once.
            if (open && run.Name == Hp + "t" && !string.IsNullOrWhiteSpace(run.Value)) return true;
        }
        return false;
    }

    /// <summary>각주·미주 번호 글 — prefixChar·suffixChar(유니코드 값)을 앞뒤에 붙인다</summary>
    private static string NoteMark(XElement note)
    {
        // Turns a numeric attribute into one character. A missing, unparsable or non-positive
        // value gives "".
        string Char(XElement e, string name) =>
            int.TryParse((string?)e.Attribute(name), out int c) && c > 0 ? ((char)c).ToString() : "";
        // A note without a parsable number has no mark, and the caller then records no note.
        if (!int.TryParse((string?)note.Attribute("number"), out int number)) return "";
        // userChar가 있으면 그 글자를 번호만큼 되풀이한다
        if (NoteUserCharRepeats && int.TryParse((string?)note.Attribute("userChar"), out int repeat) && repeat > 0)
            return Char(note, "prefixChar") + new string((char)repeat, Math.Max(1, number)) + Char(note, "suffixChar");
        return Char(note, "prefixChar") + number + Char(note, "suffixChar");
    }

    /// <summary>문단에 든 마지막 단 정의(hp:colPr)를 읽는다. 없으면 null</summary>
    private static HwpxColumns? ColumnsOf(XElement p)
    {
        // The last column definition in the paragraph wins.
        var colPr = p.Elements(Hp + "run").Elements(Hp + "ctrl").Elements(Hp + "colPr").LastOrDefault();
        if (colPr is null) return null;
        // A count below 1 is raised to 1, and a single column returns the shared One value.
        int colCount = Math.Max(1, Attr(colPr, "colCount", 1));
        if (colCount == 1) return HwpxColumns.One;
        // Per-column width and gap pairs are read only when sameSz is "0"; otherwise the list is
        // empty and sameGap applies.
        var widths = (string?)colPr.Attribute("sameSz") == "0"
            ? colPr.Elements(Hp + "colSz").Select(c => (Attr(c, "width", 0), Attr(c, "gap", 0))).ToList()
            : [];
        return new HwpxColumns(colCount, (string?)colPr.Attribute("type") ?? "NEWSPAPER",
                               Attr(colPr, "sameGap", 0), widths);
    }

    /// <summary>대상 컨트롤이 문단에서 놓인 글자 위치. 문단에 없으면 -1</summary>
    private static int ControlPositionOf(XElement p, XElement target)
    {
        // Adds each preceding child's slot count and returns before counting the target itself, so
        // the result is the slot where the target starts.
        int pos = 0;
        foreach (var run in p.Elements(Hp + "run").Elements())
        {
            if (ReferenceEquals(run, target)) return pos;
            // 글자를 그리지 않는 요소는 Paragraph와 같은 칸으로 센다
            pos += run.Name == Hp + "t"
                ? run.Nodes().Sum(n => n switch { XText t => t.Value.Length,
                    XElement e when e.Name.LocalName is "lineBreak" or "fwSpace" or "nbSpace" => 1,
                    XElement e when NoPosition(e) => IsMergedEnd(e) ? 1 : 0,  // 합쳐진 문단의 끝 표시는 한 칸이다
                    _ => 8 })
                : RunMarkpenZero && IsMarkpen(run) ? 0 : 8 * (run.Name == Hp + "ctrl" ? Math.Max(1, run.Elements().Count()) : 1);
        }
        return -1;
    }

    /// <summary>자르기 영역의 왼쪽이 오른쪽보다, 또는 위가 아래보다 큰 그림</summary>
    private static bool BrokenCrop(XElement picture) =>
        picture.Element(Hp + "imgClip") is { } clip
        && (Attr(clip, "left", 0) > Attr(clip, "right", 0) || Attr(clip, "top", 0) > Attr(clip, "bottom", 0));

    /// <summary>그림자·네온 효과가 개체 둘레에 차지하는 여백(왼쪽, 위, 오른쪽, 아래)</summary>
    private static (int left, int top, int right, int bottom) Shadow(XElement obj)
    {
        // Parses with the invariant culture; a missing or unparsable attribute counts as 0.
        double Value(XElement p, string name) => double.TryParse((string?)p.Attribute(name),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        var effects = obj.Element(Hp + "effects");
        var glow = GlowRoom ? effects?.Element(Hp + "glow") : null;
        int glowRadius = glow is null ? 0 : (int)Math.Round(Value(glow, "radius"));
        var shadow = ShadowRoom ? effects?.Element(Hp + "shadow") : null;
        // Without an outside shadow, the glow radius (0 when absent or disabled) is the margin on
        // every side.
        if (shadow is null || (string?)shadow.Attribute("style") != "OUTSIDE")
            return (glowRadius, glowRadius, glowRadius, glowRadius);
        double radius = Value(shadow, "radius");
        double distance = Value(shadow, "distance");
        // Direction is in degrees. Example: radius 100, distance 50, direction 0 give dx 50 and dy
        // 0, so the margins are left 50, top 100, right 150 and bottom 100.
        double direction = Value(shadow, "direction") * Math.PI / 180;
        double dx = distance * Math.Cos(direction), dy = distance * Math.Sin(direction);
        double scaleX = 0, scaleY = 0;
        if (ShadowScaleRoom && shadow.Element(Hp + "scale") is { } scale
            && ((string?)shadow.Attribute("alignStyle") ?? "CENTER") == "CENTER")
        {
            // 가운데 기준으로 키운 그림자는 늘어난 크기의 절반씩 양쪽으로 넓어진다
            var size = ObjectSize(obj);
            // Example: scale x 1.2 on a 1000-wide object adds 0.2*1000/2 = 100 to each side.
            // Scales below 1 add nothing.
            scaleX = Math.Max(0, Value(scale, "x") - 1) * size.Width / 2;
            scaleY = Math.Max(0, Value(scale, "y") - 1) * size.Height / 2;
        }
        // Each side is at least the glow radius.
        return ((int)Math.Round(Math.Max(glowRadius, radius - dx + scaleX)),
                (int)Math.Round(Math.Max(glowRadius, radius - dy + scaleY)),
                (int)Math.Round(Math.Max(glowRadius, radius + dx + scaleX)),
                (int)Math.Round(Math.Max(glowRadius, radius + dy + scaleY)));
    }

    /// <summary>글줄의 높이 — StaleLineHeight이면 vertsize와 textheight 가운데 큰 값</summary>
    private static int LineHeight(XElement l) => StaleLineHeight
        ? Math.Max(Attr(l, "vertsize", 0), Attr(l, "textheight", 0))
        : Attr(l, "vertsize", 0);
}
