/*
 * Places footnotes at the bottom of one page of an outline. PageFootnotes picks the notes whose
 * anchor line is drawn on the page, orders them, and puts notes carried from an earlier page
 * first. When they do not fit below the body text, it splits the last note by lines or moves it
 * into the caller's carry list, which it both empties and refills. It then stacks each note's body
 * line boxes upward from the body bottom. TextEnd, AnchorLefts and AnchorBottoms build the
 * body-end and anchor tables in the key form PageFootnotes looks up, and CellPages and Boundaries
 * cache their results per object.
 */
namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// 이 쪽 밑에 놓일 각주 목록과 영역 치수.
    /// </summary>
    private static (IReadOnlyList<OutlineFootnote> Footnotes, OutlineFootnoteArea? Area) PageFootnotes(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxPage geometry, int page,
        IReadOnlyDictionary<string, double>? anchorBottoms = null,
        List<(OutlineFootnote Note, HwpxCaption Body)>? carry = null,
        IReadOnlyDictionary<(string Location, int SourceLine), int>? drawnOn = null, double textEnd = double.NaN,
        (List<(double Left, double Right)> Columns, Dictionary<string, double> AnchorLefts, Func<(double X, double Width), double> PlaceOf)? columns = null)
    {
        // With FootnotesReported off there are no notes and no area, and the carry list is left
        // untouched.
        if (!FootnotesReported)
            return ([], null);
        // notes, bodies and owners are parallel lists: index i in each refers to the same
        // footnote, so every insert, remove or reorder is applied to notes and bodies together.
        List<OutlineFootnote> notes = [];
        List<HwpxCaption> bodies = [];
        List<int> owners = [];
        // Counts paragraphs that have notes, in model order, so that owners can sort notes by
        // their paragraph.
        int ordinal = 0;
        // Recomputed on each call because the overflow loop below shrinks and rewrites notes.
        double NotesHeight() => notes.Sum(n => n.HeightMm);
        // Looks up the anchor bottom first by "paragraphKey#line", then by the paragraph key
        // alone, which AnchorBottoms fills with the lowest bottom of all its lines; null when
        // there is no table or no entry.
        double? CarryAnchor(OutlineFootnote n) =>
            anchorBottoms is not null && (anchorBottoms.TryGetValue($"{n.ParagraphKey}#{n.AnchorLine}", out double bottom)
                || anchorBottoms.TryGetValue(n.ParagraphKey, out bottom)) ? bottom : null;
        foreach (int i in IndexOf(model).WithNotes)
        {
            HwpxLayoutParagraph p = model.Paragraphs[i];
            ordinal++;
            LayoutAuditParagraph summary = audit[i];
            foreach (HwpxFootnote note in p.Notes)
            {
                // Index of the paragraph line that holds the note position, clamped into the
                // paragraph's line range; a paragraph with no lines uses 0.
                int line = p.Lines.Count == 0 ? 0 : Math.Clamp(LineHolding(p, note.Position), 0, p.Lines.Count - 1);
                // 감사 줄이 없는 줄: 문단의 첫 감사 줄로 대체
                int reported = line < summary.Lines.Count ? summary.Lines[line].Page
                    : (summary.Lines.FirstOrDefault()?.Page ?? 0);
                // Table paragraphs are labelled by table number; other paragraphs use the audit
                // location.
                string where = p.TableIndex is int t ? $"표 {t}" : summary.Location;
                // Cell paragraphs get "s{section}/t{table}/c{cell}/p{index}", for example
                // "s0/t3/c2/p5"; other paragraphs get "s{section}/body/{index}". drawnOn lookups
                // and the CellPages prefix rely on this form.
                string key = p.TableIndex is int tk && p.CellIndex is int ck
                    ? $"s{p.Section}/t{tk}/c{ck}/p{p.Index}"
                    : $"s{p.Section}/body/{p.Index}";
                // 각주 줄이 실제로 놓인 쪽
                if (drawnOn != null && drawnOn.TryGetValue((key, line), out int dl))
                    reported = dl;
                // 여러 쪽으로 나뉜 칸의 각주는 가장 바깥 칸이 시작하는 쪽에 놓는다
                if (SplitCellNotesFirstPage && drawnOn is not null && p.TableIndex is int fn && p.CellIndex is int fc)
                {
                    // Walks up ParentTable/ParentCell at most 8 levels and stops when a table is
                    // not found or has no parent; a cell of table 4 nested in cell 7 of table 1
                    // ends at prefix "s0/t1/c7/".
                    int outerTable = fn, outerCell = fc;
                    for (int up = 0; up < 8; up++)
                    {
                        HwpxTable? table = model.Tables.FirstOrDefault(x => x.Index == outerTable && x.Section == p.Section);
                        if (table?.ParentTable is not int pt || table.ParentCell is not int pc) break;
                        outerTable = pt; outerCell = pc;
                    }
                    (int lo, int hi) = CellPages(drawnOn, $"s{p.Section}/t{outerTable}/c{outerCell}/");
                    // Only a cell drawn over several pages moves the note to its first page; a
                    // single page, or (0, 0) when nothing matches, keeps the page found above.
                    if (lo < hi) reported = lo;
                }
                // Notes anchored on other pages are skipped here.
                if (reported == page)
                {
                    notes.Add(new OutlineFootnote(note.Mark, where, key, summary.ComList, summary.ComParagraph,
                        note.Lines, Mm(note.Height)) { AnchorLine = line, NumberShown = note.NumberShown });
                    bodies.Add(note.Body);
                    owners.Add(ordinal);
                }
            }
        }
        // OrderBy is stable, so notes sort by owning paragraph, then by anchor line inside a
        // paragraph, and ties keep the order they were found in.
        if (NotesOnDrawnPage && notes.Count > 1)
        {
            List<int> order = [.. Enumerable.Range(0, notes.Count).OrderBy(i => owners[i]).ThenBy(i => notes[i].AnchorLine)];
            List<OutlineFootnote> reordered = [.. order.Select(i => notes[i])];
            List<HwpxCaption> reordered2 = [.. order.Select(i => bodies[i])];
            notes.Clear(); notes.AddRange(reordered);
            bodies.Clear(); bodies.AddRange(reordered2);
        }
        // 이월 각주는 이 쪽 각주보다 앞에 놓인다
        if (FootnotesCarried && carry is { Count: > 0 })
        {
            // Carried notes go first, and the list is cleared so the overflow handling below can
            // refill it for the next page.
            notes.InsertRange(0, carry.Select(c => c.Note));
            bodies.InsertRange(0, carry.Select(c => c.Body));
            carry.Clear();
        }
        // An empty page returns no area; a carry list merged above has still been emptied.
        if (notes.Count == 0)
            return (notes, null);
        // When only some columns hold anchors, textEnd becomes the largest non-NaN PlaceOf value
        // of those columns, matched with 0.5 of tolerance on each side; with two columns and notes
        // only in column 0 it becomes PlaceOf(column 0 left, width). Anchors in every column or in
        // none keep textEnd.
        if (columns.HasValue)
        {
            var cols = columns.Value;
            // 각주가 일부 열에만 있으면 그 열들의 본문 끝을 따른다
            if (!double.IsNaN(textEnd))
            {
                HashSet<int> notesCols = [];
                foreach (OutlineFootnote note in notes)
                {
                    double left;
                    if ((cols.AnchorLefts.TryGetValue($"{note.ParagraphKey}#{note.AnchorLine}", out left)
                            || cols.AnchorLefts.TryGetValue(note.ParagraphKey, out left))
                        && cols.Columns.FindIndex(span => left >= span.Left - 0.5 && left < span.Right + 0.5) is int c && c >= 0)
                        notesCols.Add(c);
                }
                if (notesCols.Count > 0 && notesCols.Count < cols.Columns.Count)
                    textEnd = notesCols.Select(c => cols.PlaceOf((cols.Columns[c].Left, cols.Columns[c].Right - cols.Columns[c].Left)))
                        .Where(e => !double.IsNaN(e)).DefaultIfEmpty(double.NaN).Max();
            }
        }
        if (FootnotesCarried && carry is not null && anchorBottoms is not null)
        {
            // The body bottom; notes stack upward from it.
            double room = Mm(geometry.BodyTop + geometry.BodyHeight);
            // 본문 끝 아래에 다 들어가지 않는 마지막 각주는 줄 단위로 나누거나 다음 쪽으로 넘긴다
            if (NotesUnderText && !double.IsNaN(textEnd))
            {
                // Runs while the top of the stack lies above textEnd plus NoteFitSlack. Each pass
                // either splits the last note and stops, or moves the whole note to carry and
                // tests the next one.
                while (notes.Count > 0 && room - NotesHeight() < textEnd + NoteFitSlack)
                {
                    OutlineFootnote note = notes[^1];
                    HwpxCaption body = bodies[^1];
                    // Space left for the last note; with room 270, textEnd 200, slack 2 and the
                    // other notes 50 high, fit is 18.
                    double fit = room - (textEnd + NoteFitSlack) - (NotesHeight() - note.HeightMm);
                    // Body lines this note covers: a whole note spans 0 to the body's line count,
                    // and a tail carried from a split starts at FromLine.
                    int from = note.FromLine, to = note.UpToLine ?? body?.Lines.Count ?? 0;
                    int keep = from;
                    double keepHeight = 0;
                    // Adds lines while the running height fits, counting the previous line's
                    // Spacing before every line but the first; sizes 5, 5, 5 with spacing 1 and
                    // fit 12 give 5, then 11, then 17 > 12, so keep is from + 2.
                    if (body is not null)
                        while (keep < to && keepHeight + (keep > from ? Mm(body.Lines[keep - 1].Spacing) : 0)
                                + Mm(body.Lines[keep].VertSize) <= fit)
                        {
                            keepHeight += (keep > from ? Mm(body.Lines[keep - 1].Spacing) : 0) + Mm(body.Lines[keep].VertSize);
                            keep++;
                        }
                    // 개체가 든 문단의 줄은 나누지 않는다
                    bool stuck = body is not null && keep < to && LinesOwnerHasObject(body, keep, to);
                    // A split needs at least one kept line and at least one left over; otherwise
                    // the whole note moves, even if none of its lines would fit. The head keeps
                    // [from, keep); the tail [keep, to) is carried, with spacing only between its
                    // own lines. The loop stops after a split without testing again.
                    if (keep > from && keep < to && !stuck)
                    {
                        double keptHeight = keepHeight;
                        notes[^1] = note with { UpToLine = keep, HeightMm = keptHeight, Lines = keep - from };
                        double tailHeight = 0;
                        for (int line = keep; line < to; line++)
                            tailHeight += (line > keep ? Mm(body!.Lines[line - 1].Spacing) : 0) + Mm(body.Lines[line].VertSize);
                        carry.Insert(0, (note with { FromLine = keep, UpToLine = note.UpToLine, HeightMm = tailHeight, Lines = to - keep }, body!));
                        break;
                    }
                    // Notes leave from the end, so inserting at 0 keeps carried notes in page
                    // order.
                    carry.Insert(0, (note, body!));
                    notes.RemoveAt(notes.Count - 1);
                    bodies.RemoveAt(bodies.Count - 1);
                }
            }
            else
                // 앵커 줄 아래끝보다 위로 올라가야 하는 마지막 각주는 다음 쪽으로 넘긴다
                while (notes.Count > 1 && notes[^1] is var fn && CarryAnchor(fn) is double ab && room - NotesHeight() < ab - 1)
                {
                    // At least one note always stays; the last one is carried while the top of the
                    // stack is more than 1 above its anchor line's bottom.
                    carry.Insert(0, (notes[^1], bodies[^1]));
                    notes.RemoveAt(notes.Count - 1);
                    bodies.RemoveAt(bodies.Count - 1);
                }
        }
        // The final stack height after carrying, so the area sits right above the body bottom.
        double room2 = notes.Sum(n => n.HeightMm);
        double notesTop = Mm(geometry.BodyTop + geometry.BodyHeight) - room2;
        // The first spacing value comes before the first note; after each note the cursor moves by
        // its height plus the second value.
        double noteCursor = notesTop + Mm(geometry.NoteSpacing.Item1);
        for (int ni = 0; ni < notes.Count; ni++)
        {
            OutlineFootnote note = notes[ni];
            HwpxCaption? body = bodies[ni];
            if (body is not null)
            {
                // The body line this note shows first (FromLine for a tail, else the smallest
                // VertPos) is moved to the cursor; the other lines keep their offsets from it.
                double bodyTop = body.Lines.Count == 0 ? 0
                    : note.FromLine > 0 && note.FromLine < body.Lines.Count ? Mm(body.Lines[note.FromLine].VertPos)
                    : Mm(body.Lines.Min(l => l.VertPos));
                List<OutlineLine> lines = [.. EmbeddedLines(model, body, Mm(geometry.Left + geometry.GutterShift(page)),
                    noteCursor - bodyTop, $"{note.ParagraphKey}/footnote/{ni}")];
                // A split note keeps only the line boxes in [FromLine, UpToLine).
                if (note.FromLine > 0 || note.UpToLine != null)
                    lines = [.. lines.Skip(note.FromLine).Take((note.UpToLine ?? lines.Count) - note.FromLine)];
                // A line that overlaps the one above by more than 0.1 is pushed to that line's
                // bottom plus its trailing spacing, with Top and Baseline moved alike; the forward
                // pass lets each shift reach later lines.
                if (HwpxLayoutModel.NoteHeightStacked && lines.Count > 0)
                    for (int i = 1; i < lines.Count; i++)
                        if (lines[i].Top < lines[i - 1].Top + lines[i - 1].Height - 0.1)
                        {
                            double shift = lines[i - 1].Top + lines[i - 1].Height + lines[i - 1].TrailingSpacing - lines[i].Top;
                            lines[i] = lines[i] with { Top = lines[i].Top + shift, Baseline = lines[i].Baseline + shift };
                        }
                // Only a note's first part carries the mark; a tail continued on a later page does
                // not repeat it.
                if (lines.Count > 0 && note.FromLine == 0)
                {
                    if (!NoteMarkNeedsAutoNumber || note.NumberShown)
                    {
                        // The mark width uses the first char shape of the body's first paragraph;
                        // when that shape is missing the width is 0.
                        HwpxCharShape? fs = null;
                        if (body.Paragraphs.FirstOrDefault() is { } bp
                            && bp.CharShapeIds.FirstOrDefault() is int fsid)
                            model.CharShapes.TryGetValue(fsid, out fs);
                        double markWidth = fs is null ? 0 : Mm(HancomTextWidth.Width(note.Mark, _ => fs, head: false));
                        // 번호 표시를 첫 줄 앞에 붙이고 그 폭만큼 넓힌다
                        lines[0] = lines[0] with { Width = lines[0].Width + markWidth, Text = note.Mark + lines[0].Text,
                            NavigationText = note.Mark + lines[0].NavigationText };
                    }
                }
                // Text always holds the whole body text, even for one part of a split note.
                notes[ni] = note with { Text = note.Mark + " " + body.Text, LineBoxes = lines };
            }
            // Advances by the note's recorded height, not by the line boxes as moved above.
            noteCursor += note.HeightMm + Mm(geometry.NoteSpacing.Item2);
        }
        // Area values are rounded to two decimals: top, height, first spacing and note count.
        return (notes, new OutlineFootnoteArea(Math.Round(notesTop, 2), Math.Round(room2, 2),
            Math.Round(Mm(geometry.NoteSpacing.Item1), 2), notes.Count));
    }

    /// <summary>각주 본문의 [from, to) 줄 가운데 개체를 가진 문단에 속한 줄이 있는지.</summary>
    private static bool LinesOwnerHasObject(HwpxCaption body, int from, int to)
    {
        // Lines are counted through all paragraphs in turn; with paragraphs of 3 and 4 lines and
        // [2, 5), both overlap, and either one having a layout object gives true.
        int start = 0;
        foreach (HwpxLayoutParagraph p in body.Paragraphs)
        {
            int end = start + p.Lines.Count;
            if (end > from && start < to && p.HasLayoutObject)
                return true;
            start = end;
        }
        return false;
    }

    /// <summary>
    /// 쪽 본문이 끝나는 세로 위치(mm). range가 있으면 그 가로 구간에 든 줄과 표만 센다.
    /// </summary>
    private static double TextEnd(IReadOnlyList<OutlineBlock> blocks, (double Left, double Right)? range = null)
    {
        // No range accepts every x; otherwise x must lie within 0.5 of the span.
        bool In(double x) => range is not { } r || x >= r.Left - 0.5 && x < r.Right + 0.5;
        // Stays NaN when nothing on the page counts as body.
        double edge = double.NaN;
        foreach (OutlineBlock b in blocks)
        {
            // 한 쪽에만 걸친 글앞/글뒤 부유 표는 본문 끝으로 세지 않는다
            if (NoteOverFloatingTable && b.TablePlacement is { TreatAsChar: false }
                    and { Wrap: "BEHIND_TEXT" or "IN_FRONT_OF_TEXT" } and { FirstPage: var p1, LastPage: var p2 } && p1 == p2
                && b.Flags?.Contains("이어짐", StringComparison.Ordinal) != true)
                continue;
            // Lines of the block and of all its cells are measured alike.
            foreach (OutlineLine l in b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
            {
                // 표 안에 중첩된 줄에는 '다음 쪽으로' 표의 줄 뒤 간격을 더하지 않는다
                bool outerLine = !(NoteLineSpacingNestedOnly && b.TablePlacement?.TableIndex is int nti
                    && l.ParagraphKey?.Contains($"/t{nti}/", StringComparison.Ordinal) == true);
                // Counts non-empty lines with no EmptyKind, anchor placeholders when
                // NoteAnchorLines is on, and, with both table flags on, every line of a table
                // marked "다음 쪽으로".
                bool trailingTail = (l.EmptyKind is null && !string.IsNullOrWhiteSpace(l.Text))
                    || (NoteAnchorLines && l.EmptyKind == "anchor")
                    || (NoteSplitTableEmptyLines && NoteLineSpacingNestedOnly && b.Kind == "표"
                        && b.Flags?.Contains("다음 쪽으로", StringComparison.Ordinal) == true);
                if (trailingTail)
                {
                    // '다음 쪽으로' 이어지는 블록의 줄은 줄 뒤 간격까지 본문으로 센다
                    double leading = l.Top + l.Height
                        + (outerLine && (b.Flags?.Contains("다음 쪽으로", StringComparison.Ordinal) ?? false)
                           ? Math.Max(0, l.TrailingSpacing) : 0);
                    // The lowest counted line bottom within the range wins.
                    if ((double.IsNaN(edge) || leading > edge) && In(l.Left)) edge = leading;
                }
            }
            // 다음 쪽으로 이어지는 표는 표 크기 높이까지 본문 끝으로 센다
            bool baseExclude = b.Kind == "표" && In(b.Left) && b.TablePlacement is { } tp
                && tp.SizeHeightMm > 0 && b.Flags?.Contains("다음 쪽으로", StringComparison.Ordinal) == true
                && b.Flags?.Contains("앞 쪽에서", StringComparison.Ordinal) != true
                && b.TablePlacement.Wrap is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT");
            // A table continuing to the next page, not one continued from an earlier page, counts
            // down to its Top plus SizeHeightMm.
            if (baseExclude && (double.IsNaN(edge) || b.Top + b.TablePlacement!.SizeHeightMm > edge))
                edge = b.Top + b.TablePlacement!.SizeHeightMm;
            // 이 쪽에서 끝나는 표는 표 아래끝(겹침 보정 뺌)까지 본문 끝으로 센다
            if (NoteTableBottom && b.Kind == "표" && In(b.Left) && b.Cells.Count > 0
                && b.Flags?.Contains("다음 쪽으로", StringComparison.Ordinal) != true
                && b.TablePlacement?.Wrap is not ("BEHIND_TEXT" or "IN_FRONT_OF_TEXT"))
            {
                // NoteTableOverlap is subtracted from the table bottom before it is compared.
                double table = b.Top + b.Height - NoteTableOverlap;
                if ((double.IsNaN(edge) || table > edge) && In(b.Left)) edge = table;
            }
        }
        return edge;
    }

    /// <summary>
    /// 키가 prefix로 시작하는 줄들이 그려진 첫 쪽과 마지막 쪽. 없으면 (0, 0).
    /// </summary>
    private static (int First, int Last) CellPages(IReadOnlyDictionary<(string Location, int SourceLine), int> drawnOn, string prefix)
    {
        // Results are cached per drawnOn object and prefix, so a prefix is scanned once for that
        // object.
        Dictionary<string, (int, int)> cache = CellPageCache.GetOrCreateValue(drawnOn);
        if (cache.TryGetValue(prefix, out (int, int) pages))
            return pages;
        int first = int.MaxValue;
        int last = int.MinValue;
        foreach (((string Location, int SourceLine) key, int drawnPage) in drawnOn)
        {
            if (key.Location.StartsWith(prefix, StringComparison.Ordinal))
            {
                first = Math.Min(first, drawnPage);
                last = Math.Max(last, drawnPage);
            }
        }
        // (0, 0) when no key starts with the prefix, which the caller's lo < hi test then ignores.
        return cache[prefix] = first == int.MaxValue ? (0, 0) : (first, last);
    }

    /// <summary>
    /// 각주 표시의 번호. 숫자가 없는 같은 기호 반복은 반복 수를, 그 밖에는 int.MaxValue를 돌려준다.
    /// </summary>
    private static int NoteNumber(string mark)
    {
        // Digits are taken from anywhere in the mark: "12)" gives 12 and "a3b4" gives 34; a mark
        // with no digits, or too many for an int, fails the parse.
        if (int.TryParse(new string(mark.Where(char.IsDigit).ToArray()), out int number))
            return number;
        // With NotesInColumn on, a run of one repeated symbol counts by its length, so "**" gives
        // 2.
        if (NotesInColumn && mark.Length > 0 && mark.All(c => c == mark[0]) && !char.IsLetterOrDigit(mark[0]))
            return mark.Length;
        return int.MaxValue;
    }

    /// <summary>
    /// 줄 왼쪽 위치를 문단 키와 '문단 키#원본 줄' 키로 모은다. 같은 키는 먼저 온 줄이 우선한다.
    /// </summary>
    private static Dictionary<string, double> AnchorLefts(IReadOnlyList<OutlineBlock> blocks)
    {
        // TryAdd keeps the first line met for each key.
        Dictionary<string, double> lefts = new(StringComparer.Ordinal);
        foreach (OutlineBlock b in blocks)
            foreach (OutlineLine l in b.LineBoxes.Concat(b.Cells.SelectMany(c => c.LineBoxes)))
                if (l.ParagraphKey is string k)
                {
                    lefts.TryAdd(k, l.Left);
                    if (l.SourceLine is int sl)
                        lefts.TryAdd($"{k}#{sl}", l.Left);
                }
        return lefts;
    }

    /// <summary>줄별 '본문 줄 아래끝' 테이블 — AnchorLefts와 같은 키 규약.</summary>
    private static Dictionary<string, double> AnchorBottoms(IReadOnlyList<OutlineBlock> blocks)
    {
        Dictionary<string, double> bottoms = new(StringComparer.Ordinal);
        void Add(OutlineLine l)
        {
            if (l.ParagraphKey is not string k) return;
            double bottom = l.Top + l.Height;
            // The paragraph key keeps the lowest bottom of all its lines, but a "#line" key is
            // overwritten, so the last box with that source line wins, unlike AnchorLefts.
            bottoms[k] = bottoms.TryGetValue(k, out double b) ? Math.Max(b, bottom) : bottom;
            if (l.SourceLine is int sl) bottoms[$"{k}#{sl}"] = bottom;
        }

        foreach (OutlineBlock b in blocks)
        {
            foreach (OutlineLine l in b.LineBoxes) Add(l);
            foreach (OutlineCell c in b.Cells)
                foreach (OutlineLine l in c.LineBoxes) Add(l);
        }
        return bottoms;
    }

    /// <summary>
    /// 첫 감사 줄이 이 쪽에 있는 문단들의 각주 영역 높이에 이 쪽으로 이월된 각주 몫을 더한다.
    /// </summary>
    private static int NoteRoom(HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit,
        HwpxPage geometry, int page)
    {
        List<int> heights = [];
        foreach (int i in IndexOf(model).WithNotes)
        {
            // Only paragraphs whose first audit line is on this page count; a paragraph with no
            // audit lines is skipped.
            LayoutAuditLine? line0 = audit[i].Lines.FirstOrDefault();
            if (line0 is null || line0.Page != page) continue;
            heights.AddRange(NoteRoomDrawn ? model.Paragraphs[i].Notes.Select(n => n.Height)
                : model.Paragraphs[i].Footnotes);
        }
        // With spacing (a, b) and heights 100 and 200 the result is a + 300 + b; no heights give 0
        // before the carried share is added.
        int own = heights.Count == 0 ? 0 : geometry.NoteSpacing.Item1 + heights.Sum()
            + geometry.NoteSpacing.Item2 * (heights.Count - 1);
        return own + (carriedNoteRoom?.GetValueOrDefault(page) ?? 0);
    }

    /// <summary>
    /// 표의 열 경계(누적 폭). NoAdjust 표에서는 한 열짜리 칸의 좌우 여백이 들어갈 최소 폭까지 열을 넓힌다.
    /// </summary>
    private static int[]? Boundaries(HwpxTable t)
    {
        int[][] box;
        // The cache stores the result in a one-element array, so a null result is cached as well.
        if (GrownCache.TryGetValue(t, out box!))
            return box[0];
        int[]? b = BoundariesCore(t);
        if (NoAdjustMinColumn && t.NoAdjust && Sp(t) == 0 && t.Cols > 0)
        {
            // Starts from BoundariesCore or, when that is null, from edges derived from the cells.
            int[] grid = b ?? ColumnEdgesByCells(t);
            int[] edges = (int[])grid.Clone();
            int extra = 0;
            int[] mins = new int[t.Cols];
            for (int col = 0; col < t.Cols; col++)
            {
                int expected = grid[col + 1] - grid[col];
                // Widest need among cells spanning only this column with non-negative margins;
                // DefaultIfEmpty gives 0 when there are none.
                int min = t.Cells.Where(x => x.Col == col && Math.Max(1, x.ColSpan) == 1
                    && x.MarginLeft >= 0 && x.MarginRight >= 0).Select(x => x.MarginLeft + x.MarginRight + 282)
                    .DefaultIfEmpty().Max();
                mins[col] = min;
                // Growth accumulates, so every later edge moves by all growth so far; grid [0,
                // 1000, 2000] with column 0 needing 1500 gives [0, 1500, 2500].
                if (min > 0 && expected < min)
                    extra += min - expected;
                edges[col + 1] = grid[col + 1] + extra;
            }
            if (extra > 0 && NoAdjustGrowthByRows)
            {
                // Edges are rebuilt from the difference between the longest edges measured with
                // widened widths and with the original widths.
                int[] expectedLut = LongestEdges(t, c => c.Width);
                int[] lut = LongestEdges(t, c => Math.Max(1, c.ColSpan) == 1 ? Math.Max(c.Width, mins[c.Col]) : c.Width);
                // 넓힌 칸 폭으로 잰 경계와 원래 폭으로 잰 경계의 차이만큼 옮기고, 경계가 줄어들지 않게 한다
                for (int i = 0; i <= t.Cols; i++)
                    edges[i] = grid[i] + lut[i] - expectedLut[i];
                // Keeps edges from decreasing after the rebuild.
                for (int i = 1; i <= t.Cols; i++)
                    edges[i] = Math.Max(edges[i], edges[i - 1]);
            }
            // Without growth the unwidened boundaries from BoundariesCore are kept, including
            // null.
            if (extra > 0)
                b = edges;
        }
        GrownCache.AddOrUpdate(t, [b]);
        return b;
    }

    /// <summary>
    /// NoAdjust 표의 열을 칸 여백이 들어갈 최소 폭까지 넓힐지.
    /// </summary>
    public static bool NoAdjustMinColumn { get; set; } = false;

    /// <summary>
    /// 넓힌 열 경계를 칸 폭으로 잰 가장 긴 경계 기준으로 다시 계산할지.
    /// </summary>
    public static bool NoAdjustGrowthByRows { get; set; } = false;
}
