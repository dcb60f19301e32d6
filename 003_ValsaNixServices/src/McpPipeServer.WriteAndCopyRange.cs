/*
 * Implements the handlers for several table and writing tools. Each one reads JSON arguments,
 * checks them, and runs the document work on the STA thread through RunOnSta with a timeout. It
 * then serializes a reply with the shared JSON options. When _hwpService is the concrete
 * HwpComService, the handlers use its richer calls: table summaries, marker lookup, indented text
 * and range copying. Otherwise they fall back to the generic service methods or refuse.
 * ExecCopyRange pairs copied tables with their sources in one of two ways. It uses paragraph
 * places from table summaries when they are usable, and table shape plus cell text when they are
 * not.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Has two modes. Asking for summary, or supplying grep, returns native table summaries
    /// filtered by title or heading. Otherwise it returns full table data with cells and nesting.
    /// In both modes, a tableIndex that names no table throws instead of returning an empty list.
    /// </summary>
    private string ExecGetTables(HwpDocumentInfo doc, JsonNode? arguments = null)
    {
        // All three filters are optional and are combined with AND. For example, fromTable 2 and
        // toTable 4 keep the tables with indexes 2, 3 and 4. A null arguments node leaves every
        // filter null, so every table is kept.
        var only = arguments?["tableIndex"]?.GetValue<int?>();
        var from = arguments?["fromTable"]?.GetValue<int?>();
        var to = arguments?["toTable"]?.GetValue<int?>();
        if (arguments?["summary"]?.GetValue<bool?>() == true
            || arguments?["grep"] is not null)
        {
            if (_hwpService is not HwpComService native)
                throw new NotSupportedException("표 요약을 지원하지 않는 COM 서비스입니다.");
            // Summary mode needs the native service, and it uses the find/replace timeout instead
            // of the fixed 20-second one.
            var all = RunOnSta(() => native.TableSummaries(doc), FindReplaceTimeoutMs);
            // 잘못된 표 번호를 "조건에 맞는 일치 없음"과 섞지 않고 막는다(set_table_cell_style과 맞춤).
            if (only is int o && all.All(t => t.Index != o))
                throw new ArgumentException($"표 {o}이(가) 없습니다. 문서의 표는 {all.Count}개입니다.");
            var grep = arguments?["grep"]?.GetValue<string>();
            // The match is case-insensitive and culture-invariant. The 2-second match timeout
            // makes a pathological pattern raise RegexMatchTimeoutException rather than stall the
            // STA call.
            var regex = grep is null
                ? null
                : new System.Text.RegularExpressions.Regex(grep,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    TimeSpan.FromSeconds(2));
            // A table passes grep if either its Title or its Heading matches. A null title or
            // heading is skipped, not treated as a match.
            var rows = all.Where(t =>
                    (only is not int tIdx || t.Index == tIdx)
                    && (from is not int fromT || t.Index >= fromT)
                    && (to is not int toT || t.Index <= toT)
                    && (regex is null || new[] { t.Title, t.Heading }.Any(c => c is not null && regex.IsMatch(c))))
                .ToList();
            // matched는 grep 모드에서만 보낸다.
            return JsonSerializer.Serialize(
                new { count = all.Count, matched = regex is null ? (int?)null : rows.Count, tables = rows },
                _jsonOptsNoNulls);
        }
        // This path works with any service implementation, not only the native one.
        var tables = RunOnSta(() => _hwpService.GetTables(doc), 20000);
        if (only is int want
            && tables.All(t => t.Index != want))
            throw new ArgumentException(
                $"표 {want}이(가) 없습니다. 문서의 표는 {tables.Count}개입니다.");
        // These are lifted nullable comparisons, so an absent bound simply does not filter.
        return JsonSerializer.Serialize(
            tables.Where(t => (only is null || t.Index == only)
                && (from is null || t.Index >= from)
                && (to is null || t.Index <= to))
                .Select(t => new
                {
                    index = t.Index,
                    rows = t.Rows,
                    cols = t.Cols,
                    // null이면 이 표가 최상위 표(기존 형식과 동일하다).
                    parentTable = t.ParentTable,
                    parentCell = t.ParentTable is null
                        ? (object?)null : new { row = t.ParentRow, col = t.ParentCol },
                    cells = t.Cells.Select(c => new
                    {
                        row = c.Row, col = c.Col, rowSpan = c.RowSpan, colSpan = c.ColSpan,
                        text = c.Text,
                        // 이 칸 안의 중첩 표.
                        nestedTables = c.NestedTables,
                    }).ToList(),
                })
                .ToList(), _jsonOpts);
    }

    private string ExecWriteMarkdown(HwpDocumentInfo doc, JsonNode arguments)
    {
        // content를 우선하고, 없으면 markdown을 읽는다.
        var content = arguments?["content"]?.GetValue<string>()
            ?? arguments?["markdown"]?.GetValue<string>();
        if (string.IsNullOrEmpty(content))
            throw new ArgumentException("'content' argument is required");
        // atEnd is true only for the exact string "end". Any other value, or no value, passes
        // false.
        var atEnd = arguments?["where"]?.GetValue<string>() == "end";
        // 둘이 함께 왔을 때만 문단 찾기로 가는 게 아니라, 짝이 맞지 않으면 오류로 막는다.
        // (조용히 본문 끝으로 보내면 "표 2 다음에 넣었다"와 실제 삽입 위치가 어긋난다.)
        var afterList = arguments?["afterList"]?.GetValue<int?>();
        var afterParagraph = arguments?["afterParagraph"]?.GetValue<int?>();
        if ((afterList is null) != (afterParagraph is null))
            throw new ArgumentException("afterList와 afterParagraph는 함께 주세요.");
        // The position tuple is built only when both numbers are present. The check above
        // guarantees that they are either both set or both null.
        var after = afterList is not null && afterParagraph is not null
            ? ((int)afterList, (int)afterParagraph)
            : (ValueTuple<int, int>?)null;
        // The styles are read inside the same STA call, right after WriteMarkdown, so they
        // describe this write. With a non-native service, styles is null and the reply's styles
        // field is null.
        var (inserted, styles) = RunOnSta(
            () => (_hwpService.WriteMarkdown(doc, content, atEnd, after),
                   (_hwpService as HwpComService)?.LastMarkdownStyles), 20000);
        return JsonSerializer.Serialize(
            new { success = true, chars = inserted, styles = MarkdownStylesJson(styles) },
            _jsonOpts);
    }

    /// <summary>삽입에 쓴 본문·표·제목 스타일 이름을 응답용 객체로 옮긴다.</summary>
    private static object? MarkdownStylesJson(HwpComService.MarkdownStyles? styles) =>
        styles is null
            ? null
            : new
            {
                plain = styles.Plain,
                table = styles.Table,
                headings = styles.Headings,
            };

    /// <summary>
    /// On the native service, finds the single paragraph that holds marker and writes the markdown
    /// after it. The marker text itself is left in place. Otherwise it replaces every occurrence of
    /// marker with marker plus a newline, then writes without passing any position.
    /// </summary>
    private string ExecInsertMarkdown(HwpDocumentInfo doc, JsonNode arguments)
    {
        var marker = arguments?["marker"]?.GetValue<string>();
        var content = arguments?["content"]?.GetValue<string>();
        if (string.IsNullOrEmpty(marker))
            throw new ArgumentException("'marker' argument is required");
        if (string.IsNullOrEmpty(content))
            throw new ArgumentException("'content' argument is required");
        // marker 문단 다음에 쓴다.
        if (_hwpService is HwpComService native)
        {
            var hits = RunOnSta(() => native.LocateMarker(doc, marker), FindReplaceTimeoutMs);
            // Zero hits is reported as an error instead of writing somewhere unrelated.
            if (hits.Count == 0)
                throw new ArgumentException($"marker를 찾지 못했습니다: '{marker}'(get_text로 글을 확인하세요).");
            // 같은 문단 안의 여러 일치는 한 곳으로 친다.
            var spots = hits.Select(p => (p.List, p.Para)).Distinct().ToList();
            // Ambiguous markers are rejected, and up to 8 positions are listed. For example, hits
            // at (0,3), (0,3) and (0,7) collapse to two spots, and the error lists "0:3, 0:7".
            if (spots.Count > 1)
                throw new ArgumentException(
                    $"marker가 {spots.Count}개 문단에 있습니다"
                    + $"({string.Join(", ", spots.Take(8).Select(p => $"{p.List}:{p.Para}"))}). "
                    + "한 곳만 맞는 더 긴 marker를 주거나 write_markdown"
                    + "({afterList, afterParagraph})를 쓰세요.");
            var (list, para) = spots[0];
            // Passes atEnd false together with the located paragraph, so the content goes right
            // after the marker paragraph.
            var (inserted, styles) = RunOnSta(() =>
                (native.WriteMarkdown(doc, content, false, (list, para)),
                 native.LastMarkdownStyles), 20000);
            return JsonSerializer.Serialize(
                new
                {
                    success = true, marker,
                    list, paragraph = para,
                    chars = inserted, styles = MarkdownStylesJson(styles),
                }, _jsonOpts);
        }
        // In the fallback, FindReplaceAll touches every occurrence. Its count is used only to
        // detect a missing marker.
        var placeholder = marker + "\n";
        var replaced = RunOnSta(
            () => _hwpService.FindReplaceAll(doc, marker, placeholder), 20000);
        if (replaced == 0)
            throw new ArgumentException($"marker not found: '{marker}'");
        var written = RunOnSta(() => _hwpService.WriteMarkdown(doc, content), 20000);
        return JsonSerializer.Serialize(new { success = true, marker, chars = written }, _jsonOpts);
    }

    private string ExecWriteText(HwpDocumentInfo doc, JsonNode arguments)
    {
        var text = arguments?["text"]?.GetValue<string>();
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException("'text' argument is required");
        // 끝의 줄바꿈 수. 기본 1
        var numEnter = arguments?["enter"]?.GetValue<int>() ?? 1;
        IReadOnlyList<HangingIndentResult>? writeTextIndents = null;
        // The indented native path is skipped when the text contains any surrogate character, such
        // as an emoji. That text goes through plain WriteText instead.
        if (_hwpService is HwpComService indentNative
            && !text.Any(char.IsSurrogate))
        {
            var hanging = HangingIndentArg(arguments, true);
            var done = RunOnSta(() => indentNative.WriteTextIndented(doc, text, numEnter, hanging), 20000);
            // The list returned by WriteTextIndented is reported as hangingNotApplied only when it
            // is non-empty. Otherwise that field stays null.
            if (done.Count > 0)
                writeTextIndents = done;
        }
        else
            RunOnSta(() => { _hwpService.WriteText(doc, text, numEnter); return 0; }, 20000);
        return JsonSerializer.Serialize(new
        {
            success = true,
            text,
            numEnter,
            hangingNotApplied = writeTextIndents,
        }, _jsonOpts);
    }

    /// <summary>문서가 한글에서 닫혔다는 안내 — 파일이 있으면 마지막 저장 시각을 덧붙인다.</summary>
    internal static string ClosedDocumentMessage(string fullName)
    {
        // An empty fullName means the document was never saved, so a placeholder name is shown.
        var name = string.IsNullOrEmpty(fullName) ? "(이름 없는 새 문서)" : Path.GetFileName(fullName);
        var lastSaved = "";
        // Failing to read the file time must not block the message. IO and access errors just
        // leave lastSaved empty.
        try
        {
            if (!string.IsNullOrEmpty(fullName) && File.Exists(fullName))
                lastSaved = $" 파일의 마지막 저장은 {File.GetLastWriteTime(fullName):yyyy-MM-dd HH:mm:ss}입니다"
                    + " — 그 뒤 편집은 저장되지 않았을 수 있습니다.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return $"문서 「{name}」이(가) 한글에서 닫혔습니다(사용자가 창을 닫았거나 한글이 끝났습니다).{lastSaved} "
            + "계속하려면 open_document로 다시 열거나 list_documents 후 select_document로 고르세요.";
    }

    /// <summary>본문 문단 범위를 복제하고, 복제로 늘어난 표를 원본 표와 짝지어 돌려준다.
    /// 표 요약을 얻었으면 문단 자리로, 아니면 표 모양과 칸 글로 짝짓는다.</summary>
    private string ExecCopyRange(HwpDocumentInfo doc, JsonNode arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("copy_range는 한컴한글 COM 서비스에서만 됩니다.");
        // from and to are both required paragraph numbers. A missing one throws before any
        // document work begins.
        int from = arguments?["from"]?.GetValue<int?>()
            ?? throw new ArgumentException("from(복제할 첫 본문 문단)을 주세요.");
        int to = arguments?["to"]?.GetValue<int?>()
            ?? throw new ArgumentException("to(복제할 끝 본문 문단)를 주세요.");
        // after accepts an integer paragraph or the string "end". Both "end" and absence map to
        // null. Any other string or type throws.
        int? after = arguments?["after"] switch
        {
            null => null,
            JsonValue jv when jv.TryGetValue<int>(out var n) => n,
            JsonValue jv when jv.TryGetValue<string>(out var s) && s == "end" => null,
            _ => throw new ArgumentException("after는 본문 문단 번호나 \"end\"입니다."),
        };
        // newPage defaults to true only when the copy starts at paragraph 0.
        bool newPage = arguments?["newPage"]?.GetValue<bool?>() ?? (from == 0);
        var expected = arguments?["expectedText"]?.GetValue<string>();
        bool stripPictures = arguments?["picturesRemoved"]?.GetValue<bool?>() ?? false;
        // 복제 본문에 든 글상자 글은 find_replace로 고칠 수 있도록 함께 알려 준다.
        IReadOnlyList<HostedTextBox>? boxes = null;
        string? boxesError = null;
        // Everything runs in one STA call: the table list before the copy, the copy, the text
        // boxes, the table list after the copy, and the summaries. All of them therefore describe
        // the same state of the document.
        var (r, before, sent, summaries) = RunOnSta(() =>
        {
            var b = _hwpService.GetTables(doc);
            var cr = native.CopyRange(doc, from, to, after, expected, newPage, stripPictures);
            // A failure to read text boxes is recorded in boxesError rather than failing a copy
            // that has already happened.
            try { boxes = native.TextBoxesIn(doc, cr.NewFrom, cr.NewTo); }
            catch (Exception ex) when (ex is InvalidOperationException or
                System.Runtime.InteropServices.COMException or
                Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            { boxesError = $"복제본 글상자를 읽지 못했습니다: {ex.Message}"; }
            var s = _hwpService.GetTables(doc);
            // 표가 늘었을 때만 요약(본문 문단 자리 포함)을 같은 묶음에서 받는다.
            IReadOnlyList<TableSummary>? sums = null;
            // Summaries are requested only when the table count grew. If reading them fails, sums
            // stays null and the signature-based mapping is used.
            if (s.Count > b.Count)
                try { sums = native.TableSummaries(doc); }
                catch (Exception ex) when (ex is InvalidOperationException
                    or IOException or System.Xml.XmlException) { }
            return (cr, b, s, sums);
        }, FindReplaceTimeoutMs);
        // The place-based mapping is used only when the summaries cover exactly the tables in the
        // post-copy list. copyBeforeSource is true when after is below r.From. For example, after
        // 2 with From 5 gives true, while "end" (null) gives false.
        var (tables, tablesBefore, footnote) =
            summaries is null || summaries.Count != sent.Count
                ? TableCopyMap(before, sent)
                : TableCopyMapByPlace(summaries, r.From, r.To, r.NewFrom, r.NewTo,
                    after.HasValue && after.Value < r.From);
        // ok is false whenever the copy reported a note. note falls back to the mapping's
        // footnote. A text box hostList of 0 is sent as null.
        return JsonSerializer.Serialize(new
        {
            ok = r.Note is null, skipped = 0,
            from = r.From, to = r.To, newFrom = r.NewFrom, newTo = r.NewTo,
            paragraphs = new { before = r.ParagraphsBefore, after = r.ParagraphsAfter },
            pages = new { before = r.PagesBefore, after = r.PagesAfter },
            tables, tablesBefore,
            picturesRemoved = stripPictures ? r.PicturesRemoved : (int?)null,
            textBoxes = boxes?.Select(b => new { paragraph = b.Paragraph, list = b.List, text = b.Text,
                hostList = b.HostList == 0 ? (int?)null : b.HostList }),
            boxesError,
            firstText = r.FirstText, lastText = r.LastText,
            note = r.Note ?? footnote,
            nextStep = "새 장의 표·머리말 글은 tables의 to(새 tableIndex)로 set_cell_text, 본문 문단은 "
                + "newFrom~newTo 번호로 set_paragraph_text·insert_after(style), 글상자 글은 textBoxes의 "
                + "list로 find_replace(list, paragraph 0)나 set_paragraph_text(list, paragraph 0, expectedText).",
        }, _jsonOpts);
    }

    /// <summary>스타일의 문단 모양을 ParagraphShapeRequest로 옮긴다 — 호출자가 준 값은 덮지 않는다.</summary>
    internal static ParagraphShapeRequest StyleShape(HwpParaShape style, ParagraphShapeRequest? given)
    {
        // 한글 들여쓰기·여백은 mm — 호출은 포인트(72/25.4 환산)
        static double Pt(double mm) => Math.Round(mm * 72 / 25.4, 2);
        // The style's alignment names are mapped to codes. An unrecognized name gives null, so
        // Align stays null unless the caller gave one.
        var align = style.AlignH switch
        {
            "양쪽" => ParagraphShapeRequest.AlignCode("justify"),
            "왼쪽" => ParagraphShapeRequest.AlignCode("left"),
            "오른쪽" => ParagraphShapeRequest.AlignCode("right"),
            "가운데" => ParagraphShapeRequest.AlignCode("center"),
            "배분" => ParagraphShapeRequest.AlignCode("distribute"),
            _ => (int?)null,
        };
        // Each field keeps the caller's value when it is present. For example, an IndentFirst of
        // 10 mm becomes 10*72/25.4, which is about 28.346 and rounds to 28.35 pt.
        return new ParagraphShapeRequest(
            Align: given?.Align ?? align,
            IndentPt: given?.IndentPt ?? Pt(style.IndentFirst),
            LeftMarginPt: given?.LeftMarginPt ?? Pt(style.MarginLeft));
    }

    /// <summary>표 요약의 본문 문단 자리로 복제본 표와 원본 표를 차례대로 짝짓는다.
    /// 복제본이 원본 앞에 들어갔으면 원본 자리를 복제한 문단 수만큼 밀어 본다.
    /// 모두 짝지어지지 않으면 <c>note</c>로 알린다.</summary>
    internal static (List<TableCopy> Tables, int TablesBefore, string? Note) TableCopyMapByPlace(
        IReadOnlyList<TableSummary> after, int from, int to, int newFrom, int newTo, bool copyBeforeSource)
    {
        // The clones are the summary tables whose paragraph lies inside the new copied range.
        var clones = after.Where(t => t.Paragraph >= newFrom && t.Paragraph <= newTo).ToList();
        // When the copy was inserted before the source, the source paragraphs moved down by the
        // copied count. For example, from 5, to 9, newFrom 2 and newTo 6 give a shift of 5, so
        // originals are sought in paragraphs 10 to 14.
        var shift = copyBeforeSource ? newTo - newFrom + 1 : 0;
        // Numbers the source-range tables 0, 1, 2 in document order. That ordinal, not t.Index,
        // becomes each pair's From.
        var sources = new Dictionary<int, int>();
        foreach (var t in after.Where(t =>
            t.Paragraph >= from + shift && t.Paragraph <= to + shift))
            sources[t.Index] = sources.Count;
        var originals = after.Where(t => t.Paragraph >= from + shift && t.Paragraph <= to + shift).ToList();
        var tables = new List<TableCopy>();
        // Pairs by position: the i-th clone matches the i-th original only when their rows and
        // cols agree. Otherwise From is null.
        for (int i = 0; i < clones.Count; i++)
        {
            var c = clones[i];
            var o = i < originals.Count && originals[i].Rows == c.Rows && originals[i].Cols == c.Cols
                ? originals[i] : null;
            tables.Add(new(o is null ? null : sources[o.Index], c.Index, c.Rows, c.Cols));
        }
        // No note is produced only when the counts are equal and every clone found an original.
        string? note = clones.Count == originals.Count && tables.All(m => m.From is not null)
            ? null
            : $"복제본 표 {clones.Count}개·원본 표 {originals.Count}개가 짝지어지지 않았습니다 — get_tables{{summary:true}}로 확인하세요.";
        // TablesBefore is the number of clones found in the new range.
        return (tables, clones.Count, note);
    }

    /// <summary>복제 전후 표 목록을 표 크기와 칸 글로 짝짓는다 — 앞뒤로 같은 표를 걷어 낸 뒤,
    /// 늘어난 표마다 아직 짝짓지 않은 같은 모양의 옛 표를 찾는다.</summary>
    internal static (List<TableCopy>, int TablesBefore, string? Note) TableCopyMap(
        IReadOnlyList<HwpTableData> before, IReadOnlyList<HwpTableData> after)
    {
        static string Sig(HwpTableData t) =>
            $"{t.Rows}x{t.Cols}|{string.Join("\u0001", t.Cells.Select(s => s.Text))}";
        int added = after.Count - before.Count;
        var tables = new List<TableCopy>();
        // If no tables were added, the result is an empty mapping. A drop in count also produces a
        // note.
        if (added <= 0)
            return (tables, Math.Max(0, added), added < 0 ? "표 수가 줄었습니다 — get_tables로 확인하세요." : null);
        // pre counts leading tables that are unchanged. post counts trailing ones, capped so the
        // two runs never overlap in before.
        int pre = 0;
        while (pre < before.Count && Sig(before[pre]) == Sig(after[pre]))
            pre++;
        int post = 0;
        while (post < before.Count - pre && Sig(before[before.Count - 1 - post]) == Sig(after[after.Count - 1 - post]))
            post++;
        int preN = Math.Min(pre, before.Count - post);
        var used = new HashSet<int>();
        int cursor = 0;
        // The added tables are taken to be after[preN .. preN+added-1]. For example, with before
        // [A,B] and after [A,B,A,B], pre is 2 and post is 0. after[2] then pairs with before[0],
        // and after[3] pairs with before[1].
        for (int i = preN; i < preN + added; i++)
        {
            var sig = Sig(after[i]);
            // 같은 모양이 여럿이면 직전 짝 다음부터 먼저 찾는다.
            var from = -1;
            // The search starts at the cursor so that repeated identical shapes pair in order. It
            // then wraps to the start before giving up.
            for (int k = cursor; k < before.Count; k++)
                if (!used.Contains(k) && Sig(before[k]) == sig) { from = k; break; }
            if (from < 0)
                for (int k = 0; k < before.Count; k++)
                    if (!used.Contains(k) && Sig(before[k]) == sig) { from = k; break; }
            if (from >= 0) { used.Add(from); cursor = from + 1; }
            tables.Add(new(from < 0 ? null : before[from].Index, after[i].Index,
                after[i].Rows, after[i].Cols));
        }
        // A note is added when any new table found no unused old table with the same signature.
        return (tables, added, tables.Any(m => m.From is null) ? "옛 표를 찾지 못한 새 표가 있습니다(from:null) — get_tables로 확인하세요." : null);
    }
}
