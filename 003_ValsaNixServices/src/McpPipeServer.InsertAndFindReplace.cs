/*
 * Implements three editing tools for an open HWP document: inserting paragraphs after a marker or
 * location, find-and-replace, and deleting a paragraph. Each tool checks its JSON arguments, picks
 * a path based on whether the service is the native HwpComService and which options are set, runs
 * the document work through RunOnSta with a timeout, and serializes a result with _jsonOpts.
 * Find-replace hands styled, scoped, multi-line, memo or answer-style requests to
 * ExecFindReplaceStyled and keeps only the plain replace in _editOperations tracking. When nothing
 * matches, NearMiss suggests whitespace-tolerant text, searching table cells before body
 * paragraphs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Takes the text as either one 'content' string or a 'paragraphs' array, never both, and
    /// places it after 'marker' or at a location given by table/cell or list/paragraph.
    /// </summary>
    private string ExecInsertAfter(HwpDocumentInfo doc, JsonNode arguments)
    {
        string? marker = (string?)arguments?["marker"];
        string? content = (string?)arguments?["content"];

        // Each array entry must carry 'text' (use "" for an empty paragraph); the texts are joined
        // with "\n", so both input forms reach the insert as one string, e.g. "a", "", "b" becomes
        // "a\n\nb".
        var lineArgs = arguments?["paragraphs"] as JsonArray;
        if (lineArgs != null && !string.IsNullOrEmpty(content))
            throw new ArgumentException("content와 paragraphs 중 하나만 주세요.");

        if (lineArgs != null)
        {
            if (lineArgs.Count == 0 || lineArgs.Count > 200)
                throw new ArgumentException("paragraphs는 1~200개입니다.");
            content = string.Join("\n", lineArgs.Select(x =>
                (string?)x?["text"] ?? throw new ArgumentException("paragraphs[].text가 필요합니다(빈 문단은 \"\").")));
        }

        // A paragraphs array holding a single "" passes this check and inserts one empty
        // paragraph; only an empty plain 'content' is rejected.
        if (string.IsNullOrEmpty(content) && lineArgs == null)
            throw new ArgumentException("'content' argument is required");
        content ??= "";

        var scope = new InsertScope((int?)arguments?["tableIndex"], (int?)arguments?["cellIndex"],
                                    (int?)arguments?["list"], (int?)arguments?["paragraph"]);
        // At least one anchor is required: a marker, a non-empty scope, or both.
        if (string.IsNullOrEmpty(marker) && scope.IsEmpty)
            throw new ArgumentException("'marker'나 넣을 곳(tableIndex·cellIndex 또는 list·paragraph)을 주세요.");

        IReadOnlyList<HangingIndentResult>? indents = null;
        IReadOnlyList<InsertedParagraph>? paragraphs = null;
        int inserted;
        int? outsideScope = null;
        string? align = (string?)arguments?["align"];
        object? paragraphShape = null;
        IReadOnlyList<StyleFix>? styleApplied = null;
        UndoBlockState? undo = null;
        int splitTail = 0;
        // The native path needs HwpComService and content without surrogate characters; text with
        // e.g. an emoji goes to the fallback branch, which accepts only a marker, with no scope
        // and no align.
        if (_hwpService is HwpComService native && !content.Any(char.IsSurrogate))
        {
            // Hanging indent is on by default here, while find-replace treats a missing indent
            // argument as off.
            bool hanging = HangingIndentArg(arguments, true);
            int? color = (string?)arguments?["color"] is { } cArg ? HwpComService.ParseColor(cArg) : null;
            bool colorHead = ColorHeadArg(arguments);
            ParagraphShapeRequest? paraShape = ParagraphShapeRequest.FromAlign(align);
            bool answerStyle = AnswerStyleArg(arguments);
            // Styled when the top-level 'style' or any single paragraph entry has a 'style'.
            bool styled = arguments?["style"] != null || lineArgs?.Any(x => x?["style"] != null) == true;
            // One shape request per paragraph entry, in the same order, built from that entry's
            // align, indent and leftMargin; stays null when 'content' was given as a string.
            List<ParagraphShapeRequest>? lineShapes = lineArgs?.Select(x =>
                new ParagraphShapeRequest(
                    (string?)x?["align"] is { } lineAlign ? (int?)ParagraphShapeRequest.AlignCode(lineAlign) : null,
                    (double?)x?["indent"], (double?)x?["leftMargin"])).ToList();
            var insert = new InsertAfterFormat
            {
                insertAfter = new InsertAfterScope { native = native, doc = doc, arguments = arguments, lineArgs = lineArgs, content = content, marker = marker, scope = scope },
                styled = styled, lineShapes = lineShapes, hanging = hanging, color = color, colorHead = colorHead, paraShape = paraShape, answerStyle = answerStyle,
            };
            // Insert runs on the STA thread; the undo state is then read back from insertAfter,
            // where the insert leaves it.
            InsertAfterResult ins = RunOnSta(insert.Insert, FindReplaceTimeoutMs);
            undo = insert.insertAfter.undo;
            splitTail = ins.SplitTail;
            styleApplied = ins.StyleApplied;
            paragraphShape = ReportAlign(align, ins.ParagraphShapes);
            inserted = ins.Inserted;
            if (ins.Indents.Count > 0) indents = ins.Indents;
            if (ins.Paragraphs.Count > 0) paragraphs = ins.Paragraphs;
            // outsideScope is reported only when both a marker and a scope were given; it counts
            // marker hits that fell outside the scope.
            if (!scope.IsEmpty && !string.IsNullOrEmpty(marker))
                outsideScope = ins.OutsideScope;
        }
        else
        {
            if (!scope.IsEmpty || string.IsNullOrEmpty(marker) || align != null)
                throw new NotSupportedException("tableIndex·cellIndex·list·align을 지원하지 않는 COM 서비스입니다.");
            // The fallback only returns a count, so no indents, shapes, styles or undo state are
            // reported for it.
            inserted = RunOnSta(() => _hwpService.InsertParagraphAfter(doc, marker!, content), 20000);
        }

        // success means at least one insertion. 'reason' appears only when nothing was inserted
        // and the marker exists outside the scope, e.g. outsideScope 2 with inserted 0. 'split'
        // and its note appear when the marker ended mid-paragraph and the paragraph was split
        // there.
        return JsonSerializer.Serialize(new {
            success = inserted > 0, marker, contentLength = content.Length, matched = inserted,
            anchorTable = scope.Table, anchorCell = scope.Cell,
            anchorList = scope.List, anchorParagraph = scope.Paragraph, outsideScope,
            paragraphs, hangingIndents = indents, paragraphShape, styleApplied,
            reason = inserted == 0 && outsideScope > 0
                ? $"marker가 범위 밖에만 {outsideScope}곳 있습니다."
                : null,
            split = splitTail > 0 ? true : (bool?)null,
            note = splitTail > 0
                ? "marker가 문단 가운데서 끝나 그 자리에서 문단을 나눴습니다(marker 뒤 글은 넣은 문단 다음 문단으로 감). 문단 뒤에 넣으려면 marker를 그 문단의 끝 글로 하거나 marker 없이 list·paragraph를 주세요. 되돌리려면 undo_last_edit."
                : null,
            undo = undo != null ? JournalBlock(doc, "insert_after", undo) : inserted > 0 ? ForgetJournalNull(doc, "insert_after") : null
        }, _jsonOpts);
    }

    /// <summary>
    /// Dispatches in a fixed order: colour matching, then the styled path, ranged dry runs,
    /// documents with memos, answer style, plain dry run, no-op, and finally a tracked plain
    /// replace-all.
    /// </summary>
    private string ExecFindReplace(HwpDocumentInfo doc, JsonNode arguments)
    {
        // matchCharShape bypasses every check below, including the 'find' requirement.
        if (arguments?["matchCharShape"] != null)
            return ExecFindReplaceByColor(doc, arguments);

        string? find = (string?)arguments?["find"];
        string? replace = (string?)arguments?["replace"];
        if (string.IsNullOrEmpty(find)) throw new ArgumentException("'find' argument is required");
        if (find.Contains('\n') || find.Contains('\r'))
            throw new ArgumentException("find는 한 문단 안의 글입니다(한글은 문단·줄바꿈을 넘어 찾지 않음). 문단을 합치거나 지우려면 delete_paragraph를 쓰세요.");
        // A missing 'replace' deletes the found text but keeps the paragraph.
        string replacement = replace ?? "";    // 지우기(글만 지우고 문단은 두는 형태)

        int? expectedCount = (int?)arguments?["expectedCount"];
        int? tableIndex = (int?)arguments?["tableIndex"];
        int? cellIndex = (int?)arguments?["cellIndex"];
        // Scope rules: cellIndex needs tableIndex, paragraph needs list, and list and tableIndex
        // cannot be combined.
        if (cellIndex.HasValue && !tableIndex.HasValue)
            throw new ArgumentException("cellIndex는 tableIndex와 함께 주세요.");
        int? listIndex = (int?)arguments?["list"];
        int? paragraphIndex = (int?)arguments?["paragraph"];
        if (paragraphIndex.HasValue && !listIndex.HasValue)
            throw new ArgumentException("paragraph는 list와 함께 주세요.");
        if (listIndex.HasValue && tableIndex.HasValue)
            throw new ArgumentException("list·paragraph와 tableIndex·cellIndex 중 하나만 주세요.");

        CharShapeRequest? charShape = ParseCharShape(arguments?["charShape"]);
        // reapply writes the found text back unchanged, so 'replace' must be absent or equal to
        // 'find'.
        bool reflow = (bool?)arguments?["reapply"] ?? false;
        if (reflow && replace != null && replace != find)
            throw new ArgumentException("reapply는 찾은 글을 그대로 다시 씁니다. replace를 함께 주지 마세요.");
        bool multiLine = replacement.Contains('\n') || replacement.Contains('\r');
        // The replacement passed on is find when reapplying, and null when only charShape is given
        // with no or an identical replace, e.g. find "A" plus charShape without replace means a
        // shape-only change.
        if (charShape != null || tableIndex.HasValue || listIndex.HasValue || reflow || multiLine
            || HangingIndentArg(arguments) || HwpComService.HasSpecialSpaces(replacement))
            return ExecFindReplaceStyled(doc, arguments, find,
                reflow ? find : charShape != null && (replace == null || replace == find) ? null : replacement,
                charShape, tableIndex, cellIndex, expectedCount, listIndex, paragraphIndex);

        bool dryRun = (bool?)arguments?["dryRun"] ?? false;
        // A dry run with limit, where, fromParagraph or toParagraph and no table/list scope is
        // answered by DryRunPlaces.
        if (dryRun && arguments?["tableIndex"] == null && arguments?["list"] == null
            && (arguments?["limit"] != null || arguments?["where"] != null
                || arguments?["fromParagraph"] != null || arguments?["toParagraph"] != null))
            return DryRunPlaces(doc, find, arguments);

        // A document with memos sends any real change, or any dry run, through the styled path.
        if ((dryRun || find != replacement) && _hwpService is HwpComService withMemos
            && RunOnSta(() => withMemos.HasMemos(doc), FindReplaceTimeoutMs))
            return ExecFindReplaceStyled(doc, arguments, find, replacement, null, null, null, expectedCount, null, null);

        // Answer style goes to the styled path only with a non-blank replacement and 1 to
        // MaxReportedMatches matches; zero or too many matches fall through to the plain replace.
        if (!dryRun && AnswerStyleArg(arguments) && replacement.Trim().Length > 0 && find != replacement
            && _hwpService is HwpComService)
        {
            int count = RunOnSta(() => _hwpService.FindMatches(doc, find).Count, FindReplaceTimeoutMs);
            if (count > 0 && count <= MaxReportedMatches)
                return ExecFindReplaceStyled(doc, arguments, find, replacement, null, null, null, expectedCount, null, null);
        }

        if (dryRun)
        {
            // Reports at most MaxReportedMatches matches and sets truncated when there are more;
            // NearMiss runs only on zero matches.
            HwpTextMatches found = RunOnSta(() => _hwpService.FindMatches(doc, find), FindReplaceTimeoutMs);
            string? locationNote;
            return JsonSerializer.Serialize(new {
                dryRun = true, find, replace = replacement, count = found.Count,
                nearMiss = found.Count == 0 ? NearMiss(doc, find, null, null) : null,
                matches = found.Matches.Take(MaxReportedMatches).Select(ReportMatch),
                truncated = found.Count > MaxReportedMatches ? true : (bool?)null,
                expectedCountMatches = expectedCount.HasValue ? expectedCount.Value == found.Count : (bool?)null,
                locations = HancomLocations(doc, find, Math.Min(found.Count, MaxReportedMatches), null, null, out locationNote),
                locationNote
            }, _jsonOpts);
        }

        // Identical find and replace returns here before any operation is started, so nothing is
        // recorded.
        if (find == replacement)
            return JsonSerializer.Serialize(new {
                find, replace = replacement, changed = false, replaced = 0,
                note = "find와 replace가 같은 글이라 바꾸지 않았습니다. 줄 배치만 다시 계산하려면 reapply:true, 모양만 바꾸려면 charShape를 주세요."
            }, _jsonOpts);

        // The fingerprint joins find, replacement and expectedCount with NUL separators; when
        // Begin does not start a new operation, its stored receipt is returned instead of
        // replacing again.
        string? operationId = (string?)arguments?["operationId"];
        (McpEditOperationTracker.Receipt receipt, bool started) = _editOperations.Begin(operationId, doc.DocumentId,
            "find_replace", string.Concat(new[] { find, "\0", replacement, "\0", expectedCount.ToString() }));
        if (!started)
            return JsonSerializer.Serialize(receipt, _jsonOpts);

        HwpTextMatches? before = null;
        bool? changed = null;
        RunTrackedReplaceOnSta(receipt.OperationId, () =>
        {
            // Counting, the expectedCount check and the replace run inside one tracked call, so a
            // count mismatch throws before anything changes.
            before = _hwpService.FindMatches(doc, find);
            if (expectedCount is int expected && expected != before.Count)
                throw new InvalidOperationException(
                    $"맞는 곳이 {before.Count}곳이라 expectedCount {expected}와 달라 바꾸지 않았습니다. dryRun:true로 위치를 확인하세요.");
            changed = _hwpService.FindReplaceAll(doc, find, replacement) > 0;
            // A replace count of 0 while matches existed is checked against the text digest, to
            // tell a real change from none.
            if (changed == false && before.Count > 0)
                changed = _hwpService.FindMatches(doc, find).TextDigest != before.TextDigest;
            return changed.GetValueOrDefault();
        }, FindReplaceTimeoutMs);

        int matched = before!.Count;
        // replaced is 0 when unchanged, null when changed but no matches were counted, else the
        // earlier count, e.g. 3 matches and changed gives 3.
        int? replaced = !changed.GetValueOrDefault() ? 0 : matched <= 0 ? (int?)null : matched;
        return JsonSerializer.Serialize(new {
            operationId = receipt.OperationId, find, replace = replacement, changed, replaced,
            countUnknown = replaced.HasValue ? (bool?)null : true,
            matches = changed.GetValueOrDefault() ? before.Matches.Take(MaxReportedMatches).Select(ReportMatch) : null,
            note = replaced.HasValue
                ? (replaced == 0 ? "맞는 곳이 없어 바꾸지 않았습니다." : null)
                : "문서가 바뀌었지만 바꾼 곳 수를 세지 못했습니다. get_cell_lines·get_text로 결과를 확인하세요.",
            nearMiss = replaced == 0 ? NearMiss(doc, find, null, null) : null
        }, _jsonOpts);
    }

    /// <summary>
    /// Strips all whitespace from find and lets any whitespace sit between characters,
    /// case-insensitive, with a one-second regex timeout, e.g. "ab c" becomes a\s*b\s*c and also
    /// matches "a\nbc". Returns null for fewer than two characters.
    /// </summary>
    private object? NearMiss(HwpDocumentInfo doc, string find, int? table, int? cell)
    {
        string compact = Regex.Replace(find, "\\s+", "");
        if (compact.Length < 2) return null;
        try
        {
            var pattern = new Regex(string.Join("\\s*", compact.Select(ch => Regex.Escape(ch.ToString()))),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

            IReadOnlyList<HwpTableData> tables = RunOnSta(() => _hwpService.GetTables(doc), 60000);
            // Table cells are searched first, limited to the given table and cell; the first match
            // wins.
            foreach (HwpTableData data in tables.Where(x => !table.HasValue || x.Index == table.Value))
            {
                for (int i = 0; i < data.Cells.Count; i++)
                {
                    if (cell.HasValue && i != cell.Value) continue;
                    Match match = pattern.Match(data.Cells[i].Text);
                    if (match.Success)
                        return Found($"표 {data.Index} 칸 {i}(r{data.Cells[i].Row}c{data.Cells[i].Col})", match.Value,
                            data.Index, i, null);
                }
            }
            // A table-scoped search never falls back to body text.
            if (table.HasValue) return null;

            // n counts body paragraphs across all sections in order and is reported as list 0,
            // paragraph n.
            List<string> bodyTexts = RunOnSta(() => GetStructureSafe(doc), 20000)
                .SelectMany(sec => sec.Children)
                .Where(p => p.Body)
                .Select(p => p.OwnText)
                .ToList();
            for (int n = 0; n < bodyTexts.Count; n++)
            {
                Match match = pattern.Match(bodyTexts[n]);
                if (match.Success)
                    return Found($"본문 문단 {n}", match.Value, null, null, n);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
        return null;

        // The hint depends on whether the matched text spans a line break, since that cannot be
        // replaced in one call.
        static object Found(string where, string actual, int? t, int? c, int? para) => new {
            where, tableIndex = t, cellIndex = c, list = para.HasValue ? 0 : (int?)null, paragraph = para, actual,
            hint = actual.Contains('\n')
                ? "그곳 글에 줄바꿈(\\n)이 있습니다 — 칸·문단 안 강제 줄바꿈(Shift+Enter)이거나 문단 경계라 한 번에 바꿀 수 없습니다. 줄바꿈 앞과 뒤를 나눠 각각 find_replace 하세요."
                : "공백·줄바꿈이 달라 맞지 않았습니다. actual을 그대로 find로 다시 보내세요."
        };
    }

    /// <summary>
    /// 'indent' takes precedence over 'bodyIndent'; missing or empty falls back to byDefault, and
    /// any value other than "auto" or "none" throws.
    /// </summary>
    private static bool HangingIndentArg(JsonNode? arguments, bool byDefault = false)
        => (string?)(arguments?["indent"] ?? arguments?["bodyIndent"]) switch
        {
            null or "" => byDefault,
            "none" => false,
            "auto" => true,
            var other => throw new ArgumentException(
                $"indent·bodyIndent는 \"auto\" 또는 \"none\"입니다(받은 값: {other}).")
        };

    /// <summary>
    /// Missing, empty or "body" means false and "all" means true; any other value throws.
    /// </summary>
    private static bool ColorHeadArg(JsonNode? arguments)
        => (string?)arguments?["colorScope"] switch
        {
            null or "" or "body" => false,
            "all" => true,
            var other => throw new ArgumentException(
                $"colorScope는 \"body\" 또는 \"all\"입니다(받은 값: {other}).")
        };

    /// <summary>
    /// Requires the native service and list, paragraph and expectedText; expectedText may be "" for
    /// an empty paragraph but must be present.
    /// </summary>
    private string ExecDeleteParagraph(HwpDocumentInfo doc, JsonNode arguments)
    {
        if ((object?)_hwpService is not HwpComService native)
            throw new NotSupportedException("문단 지우기를 지원하지 않는 COM 서비스입니다.");
        int? block = (int?)arguments?["list"];
        if (block == null)
            throw new ArgumentException("list·paragraph 또는 page·displayPage·printedPage를 주세요.");
        int? paragraph = (int?)arguments?["paragraph"];
        if (paragraph == null)
            throw new ArgumentException("list·paragraph 또는 page·displayPage·printedPage를 주세요.");
        string expectedText = (string?)arguments?["expectedText"]
            ?? throw new ArgumentException("'expectedText' argument is required (빈 문단이면 \"\")");
        bool pictures = (bool?)arguments?["pictures"] ?? false;
        bool objects = (bool?)arguments?["objects"] ?? false;

        (DeleteParagraphResult result, EditJournalEntry? journal) =
            DeleteParagraphWithUndo(native, doc, block.Value, paragraph.Value, expectedText,
                pictures, objects, "delete_paragraph");
        // Without a journal entry, the result of ForgetJournalNull is reported as undo.
        string? undo = journal != null ? Journal(doc, journal) : ForgetJournalNull(doc, "delete_paragraph");
        // success is false when ObjectsOnly is set; that case comes with a warning that
        // undo_last_edit does not restore it.
        return JsonSerializer.Serialize(new {
            success = !result.ObjectsOnly,
            objectsOnly = result.ObjectsOnly ? true : (bool?)null,
            list = result.List, paragraph = result.Paragraph,
            previous = result.Previous, next = result.Next, note = result.Note,
            emptyNumbered = result.EmptyNumbered,
            undo,
            undoWarning = result.ObjectsOnly ? "undo_last_edit로는 되돌리지 않습니다 — 한글에서 Ctrl+Z" : null
        }, _jsonOpts);
    }
}
