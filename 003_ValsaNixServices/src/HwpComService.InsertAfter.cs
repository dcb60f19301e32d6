/*
 * Inserts one or more new paragraphs after a target paragraph through a COM automation object,
 * then formats and measures them. The caller's caret is read first. Targets come from a table or
 * cell scope, a single list, a marker inside a given body paragraph, or a marker search. Finding
 * more than one target aborts with AMBIGUOUS_TARGET before any edit. Each line is added with
 * BreakPara and InsertText inside a BeginAction/EndAction pair. Hanging indent, answer style and
 * paragraph shapes then go onto the computed new paragraph numbers, and the caret is restored,
 * shifted past any lines added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    #region InsertAfter

    /// <summary>
    /// 대상 문단 뒤에 새 문단(들)을 이어 넣는다. marker가 있으면 그 출현이 끝나는 자리에서, 없으면 지정한(또는 마지막)
    /// 문단 끝에서 줄마다 BreakPara 뒤 InsertText 한다. 대상이 둘 이상이면 넣지 않고 AMBIGUOUS_TARGET으로 멈춘다.
    /// color가 있으면 새 줄에 색을 입히고(colorHead가 아니면 머리 기호는 원래 색을 유지한다), 취소선이 보이는 자리에서는
    /// 넣은 글자의 취소선을 끈다. 이어서 행잉 들여쓰기·답변 서식·문단 모양을 적용하고 넣은 문단을 측정한다.
    /// </summary>
    /// <param name="captureUndoBefore">삽입 Undo 묶음 기록 콜백(null이면 생략).</param>
    public InsertAfterResult InsertAfter(
        JalveRa hwp, HwpDocumentInfo doc, InsertScope scope, string marker, string[] lines,
        int count, bool answerStyle, ParagraphShapeRequest? paraShape, IReadOnlyList<InsertLineSpec>? specs,
        int? color, bool colorHead, bool hangingIndent,
        Func<int, int, UndoBlockBefore?>? captureUndoBefore = null)
    {
        // The raw COM object is used through dynamic for every GetPos, SetPos, HAction and
        // CharShape call below.
        object h = hwp.hwp.hwp;
        // The caret read here is what the outer finally block restores, shifted by any lines
        // inserted ahead of it.
        int userList, paragraph, charIndex;
        ((dynamic)h).GetPos(out userList, out paragraph, out charIndex);

        // Limits which list ids may hold a target; it stays null when no table or list scope is
        // given, and then no filter is applied.
        HashSet<int>? lists = null;
        var byMarker = marker.Length > 0;
        ScanPlan? plan = null;
        // Memo controls decide whether a marker search needs a scan plan from BindForFind instead
        // of a plain BindCells binding.
        var hasMemos = MemoControls(h).Count > 0;

        if (scope.Table is { } tableIndex)
        {
            // 메모 컨트롤이 있으면 marker 찾기에 쓸 스캔 계획을 칸 결합과 함께 만든다.
            CellBinding binding;
            if (byMarker && hasMemos)
            {
                var found = BindForFind(hwp, doc.Key, marker, null);
                binding = found.Item1;
                plan = found.Item2;
            }
            else
            {
                binding = BindCells(hwp, doc.Key, null, null);
            }
            // Collects the list id of every cell in the table, or of just the requested cell when
            // scope.Cell is set.
            lists = binding.Positions.Where(
                p => p.Key.Table == tableIndex && (scope.Cell == null || p.Key.Cell == scope.Cell))
                .Select(p => p.Value.List).ToHashSet();
            // A missing table or cell throws here, before any text is inserted.
            if (lists.Count == 0)
            {
                var detail = scope.Cell is { } cellIndex
                    ? $"표 {tableIndex} 칸 {cellIndex}이(가) 없습니다(get_tables로 확인하세요)."
                    : $"표 {tableIndex}이(가) 없습니다. 문서의 표는 {binding.Snapshot.Tables.Count}개입니다.";
                throw new ArgumentException(detail);
            }
        }
        else if (scope.List is { } anchorList)
        {
            lists = [anchorList];
        }

        // 본문(list 0)의 paragraph가 주어지고 그 문단 텍스트가 좌표 폭과 맞으면(끝의 줄바꿈 하나는 허용)
        // 그 문단 안의 marker 출현만 쓴다. 아니면 Find로 찾은 출현을 쓴다.
        List<(int, int, int, int)>? overrideTargets = null;
        if (byMarker
            && scope.List == 0
            && scope.Paragraph is { } givenParagraph)
        {
            // The anchor start and end are document offsets, and anchorText is the paragraph's
            // text.
            string anchorText = ParagraphText(h, 0, givenParagraph, out var anchorStart, out var anchorEnd);
            var span = anchorEnd - anchorStart;
            // The text must match the offset span, with at most one extra unit for a trailing
            // break: a 10-character text passes with a span of 10 or 11, but not 12, which falls
            // back to the search below.
            if (span >= anchorText.Length && span <= anchorText.Length + 1)
            {
                overrideTargets = [];
                // The search ignores case and never overlaps, because the next search starts after
                // the whole match: marker "ab" in "abab" matches at 0 and 2. It stops after count
                // hits, and each hit stores its end offset as the insertion point.
                var at = anchorText.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                while (at >= 0 && overrideTargets.Count < count)
                {
                    overrideTargets.Add((0, givenParagraph, anchorStart + at, anchorStart + at + marker.Length));
                    at = anchorText.IndexOf(
                        marker, at + marker.Length, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        // A scan plan is built here only when the table branch did not already build one and the
        // in-paragraph override was not used.
        if (byMarker && hasMemos && plan == null && overrideTargets == null)
            plan = BindForFind(hwp, doc.Key, marker, null).Item2;

        int shiftedInLast = 0;
        List<(int List, int Paragraph, int CharIndex, int EndAfter)> targets;
        if (overrideTargets != null)
        {
            targets = overrideTargets;
        }
        else if (byMarker)
        {
            // FindPositions is handed count and the scan plan, when one exists.
            var located = FindPositions(h, marker, count, plan);
            targets = located.Where(occurrence => lists is null || lists.Contains(occurrence.list)).ToList();
            // Counts hits that lie outside the scoped lists: 3 found with 1 in scope gives 2.
            shiftedInLast = located.Count - targets.Count;
        }
        else
        {
            // Without a marker, Single needs exactly one list id, so a table scope that covers
            // several cells throws here.
            var anchorList = lists!.Single();
            // When no paragraph is given, the insertion goes after the last paragraph of the list.
            var anchorParagraph = scope.Paragraph ?? LastParagraph(h, anchorList);
            ParagraphText(h, anchorList, anchorParagraph, out _, out var charCount);
            // 줄 삽입점(charCount)은 진입 시 잰 문단 끝이다. 채우기는 InsertText 뒤 줄 끝(lineEnd)에서 재잰다.
            targets = [(anchorList, anchorParagraph, charCount, charCount)];
        }

        // Several targets put the caret back and throw, listing up to OutlineNumberingLevels
        // candidates. tablePairs counts distinct paragraphs, so 3 hits spread over 2 paragraphs
        // report 3 places in 2 paragraphs.
        if (targets.Count > 1)
        {
            var candidates = targets.Take(OutlineNumberingLevels)
                .Select(m => new { list = m.List, paragraph = m.Paragraph, offset = m.CharIndex, text = ParagraphCandidateText(h, m.List, m.Paragraph) })
                .ToList();
            ((dynamic)h).SetPos(userList, paragraph, charIndex);
            var tablePairs = targets.Select(m => (m.List, m.Paragraph)).Distinct().Count();
            throw new McpToolException("AMBIGUOUS_TARGET", 
                $"marker가 {targets.Count}곳({tablePairs}개 문단)에 있어 넣지 않았습니다. " +
                "list·paragraph(칸이면 tableIndex·cellIndex·paragraph)로 한 곳을 고르거나 한 곳만 맞는 더 긴 marker를 주세요. " +
                "후보: " + string.Join(", ", candidates.Select(c => $"{c.list}:{c.paragraph}@{c.offset}")),
                new { candidates, count = targets.Count });
        }

        var splitTail = 0;
        if (targets.Count == 1 && byMarker)
        {
            ParagraphText(h, targets[0].List, targets[0].Paragraph, out _, out var anchorLength);
            // Characters left after the marker end in the anchor paragraph: a paragraph 20 long
            // with the marker ending at 12 gives 8. The value is clamped at 0.
            splitTail = Math.Max(0, anchorLength - targets[0].EndAfter);
        }

        // Undo capture happens only for a single target.
        var undoBefore = targets.Count == 1
            ? captureUndoBefore?.Invoke(targets[0].List, targets[0].Paragraph)
            : null;

        var hangingResults = new List<HangingIndentResult>();
        var insertedParas = new List<InsertedParagraph>();
        // Stays null when no shape was requested at the call level, so the result reports no shape
        // changes.
        List<ParagraphShapeChange>? paraShapeChanges = paraShape is null ? null : [];
        var styleFixes = new List<StyleFix>();
        var inserted = false;
        ((dynamic)h).HAction.Run("Cancel");
        ((dynamic)h).HAction.Run("Cancel");

        // Holds the last paragraph number of each target list before the edit, which CheckInserted
        // compares against afterwards.
        var listsBefore = targets.Select(m => m.List).Distinct().ToDictionary(l => l, l => LastParagraph(h, l));
        try
        {
            // A failed BeginAction is swallowed, so the insertion still runs.
            try
            {
                ((dynamic)h).BeginAction("InsertAfter");
            }
            catch
            {
                // 동작 묶음을 열지 못해도 삽입은 이어 간다.
            }
            try
            {
                // Working from the last target back keeps the coordinates of earlier targets
                // valid, because later insertions do not renumber them.
                foreach (var m in targets.AsEnumerable().Reverse())
                {
                    int? baseColor = null;
                    // The color is read one character past the paragraph start, so that a bullet
                    // prefix can keep the original color.
                    if (color.HasValue && !colorHead)
                    {
                        ParagraphText(h, m.List, m.Paragraph, out var paragraphStart, out _);
                        ((dynamic)h).SetPos(m.List, m.Paragraph, paragraphStart + 1);
                        baseColor = (int)((dynamic)h).CharShape.Item("TextColor");
                    }
                    // A failed caret move throws, and the outer finally block still restores the
                    // caret.
                    if (!(bool)((dynamic)h).SetPos(m.List, m.Paragraph, m.EndAfter))
                        throw new InvalidOperationException(
                            $"찾은 곳({m.List}:{m.Paragraph})으로 커서를 옮기지 못했습니다.");
                    // If strike-out shows at the insertion point, every inserted line gets
                    // strike-out turned off.
                    bool strike = CharShapeRequest.StrikeoutShown(
                        Convert.ToInt32(((dynamic)h).CharShape.Item("StrikeOutType")),
                        StrikeoutShapeAtCaret(h));
                    // 줄마다 InsertText 뒤 줄 끝을 GetPos로 다시 잰다.
                    for (var i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i];
                        // Every line, even an empty one, opens its own paragraph; an empty line
                        // just gets no text.
                        if (!(bool)((dynamic)h).HAction.Run("BreakPara"))
                        {
                            throw new InvalidOperationException(
                                $"문단 {m.List}:{m.Paragraph} 뒤에 새 문단을 열지 못했습니다.");
                        }
                        // specs is indexed by line, so when it is given it needs an entry for each
                        // line.
                        if (specs?[i].StyleId is { } newStyle && !ApplyStyleAtCaret(h, newStyle))
                            throw new InvalidOperationException(
                                $"새 문단에 스타일 {newStyle}을(를) 적용하지 못했습니다.");
                        if (line.Length > 0)
                        {
                            OriginalFormComRunner.InsertText(h, line);
                            int caretList, lineParagraph, lineEnd;
                            ((dynamic)h).GetPos(out caretList, out lineParagraph, out lineEnd);
                            // The line start is worked out back from the caret after insertion: a
                            // caret at 15 after a 6-character line gives 9.
                            var lineStart = lineEnd - line.Length;
                            if (strike)
                            {
                                // The select, apply, Cancel order leaves no selection behind for
                                // the color step.
                                SelectRun(h, lineStart, lineEnd, m.List, lineParagraph);
                                new CharShapeRequest(null, null, null, null, false, null, null, null, null, null, null)
                                    .ApplyToSelection(h);
                                ((dynamic)h).HAction.Run("Cancel");
                            }
                            if (color is { } lineColor)
                            {
                                // Without colorHead, the bullet prefix is excluded: a prefix
                                // length of 2 leaves lineStart to lineStart+2 in baseColor.
                                var prefix = !colorHead ? BulletPrefixLength(line) ?? 0 : 0;
                                if (baseColor is { } originalColor)
                                    ColorRun(h, lineStart, lineStart + prefix, originalColor, m.List, lineParagraph);
                                ColorRun(h, lineStart + prefix, lineEnd, lineColor, m.List, lineParagraph);
                            }
                            ((dynamic)h).SetPos(m.List, lineParagraph, lineEnd);
                        }
                    }
                }
            }
            finally
            {
                // A failed EndAction is swallowed.
                try
                {
                    ((dynamic)h).EndAction();
                }
                catch
                {
                    // 묶음이 열리지 않았으면 닫기 실패는 무시한다.
                }
            }

            // 넣은 줄이 목표 문단 뒤에 들어갔는지 검증한다.
            CheckInserted(h, targets, lines, listsBefore);

            // 넣은 문단 번호는 같은 목록에서 앞서 처리한 대상 수만큼 밀린다.
            var placedPerList = new Dictionary<int, int>();
            // New paragraph numbers come from forward order. With targets at paragraphs 3 and 7 in
            // one list and 2 lines, the first gives 4 and 5, and the second starts from 7+2 and
            // gives 10 and 11.
            foreach (var m in targets)
            {
                var placedBefore = placedPerList.GetValueOrDefault(m.List);
                placedPerList[m.List] = placedBefore + 1;
                var firstParagraph = m.Paragraph + placedBefore * lines.Length;
                for (var i = 0; i < lines.Length; i++)
                {
                    // 머리 기호로 시작하는 줄에만 행잉 들여쓰기를 건다.
                    if (hangingIndent && !LineHasOwnStyle(specs, i)
                        && BulletPrefixLength(lines[i]) is not null)
                    {
                        // Hanging indent applies only to lines that start with a bullet prefix and
                        // have no style of their own.
                        hangingResults.Add(HangingIndentIfStarts(
                            h, m.List, firstParagraph + 1 + i, lines[i]));
                    }
                    insertedParas.Add(new InsertedParagraph(m.List, firstParagraph + 1 + i, null, null));
                }
            }

            // Answer style is skipped whenever a color was given.
            if (answerStyle && color is null)
            {
                // 자기 스타일이 없는 연속 줄 묶음마다 답변 서식을 적용한다. 서식을 읽지 못하면 건너뛴다.
                for (var placed = 0; placed + lines.Length <= insertedParas.Count; placed += lines.Length)
                {
                    for (int first = 0; first < lines.Length;)
                    {
                        if (LineHasOwnStyle(specs, first))
                        {
                            first++;
                            continue;
                        }
                        var last = first;
                        while (last + 1 < lines.Length)
                        {
                            if (LineHasOwnStyle(specs, last + 1))
                            {
                                break;
                            }
                            last++;
                        }
                        var runList = insertedParas[placed + first].List;
                        var runStart = insertedParas[placed + first].Paragraph;
                        var runEnd = insertedParas[placed + last].Paragraph;
                        // A run whose formatting cannot be read is skipped, and no fix is recorded
                        // for it.
                        try
                        {
                            styleFixes.AddRange(AnswerStyle(
                                h, runList, new List<StyledParagraph>(),
                                AnswerLookNear(h, doc, runList, runStart, runEnd), runStart, runEnd));
                        }
                        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
                        {
                        }
                        first = last + 1;
                    }
                }
            }

            if (paraShape is not null || specs?.Any(x => x.Shape is not null) == true)
            {
                paraShapeChanges ??= [];
                for (var i = 0; i < insertedParas.Count; i++)
                {
                    // i modulo lines.Length reuses the same spec in every target's block, and a
                    // per-line shape overrides paraShape.
                    var request = specs?[i % lines.Length].Shape ?? paraShape;
                    if (request is not null)
                    {
                        paraShapeChanges.Add(ParagraphShapeAt(
                            h, insertedParas[i].List, insertedParas[i].Paragraph, request));
                    }
                }
            }

            // 넣은 문단마다 줄 수·마지막 줄 채움을 재어 싣는다. 실패해도 넣기는 이미 됐으니 항목만 비워 둔다.
            for (var i = 0; i < insertedParas.Count && i < 50; i++)
            {
                // Only the first 50 inserted paragraphs are measured.
                try
                {
                    var measure = ParagraphFitReader.Measure(
                        h, insertedParas[i].List, insertedParas[i].Paragraph, null);
                    // The measured line count and fill are copied into the record in place.
                    insertedParas[i] = insertedParas[i] with
                    {
                        LineCount = measure.LineCount,
                        LastLineFill = measure.LastLineFill,
                        ShortLastLine = measure.ShortLastLine,
                    };
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
                {
                }
            }

            // The flag is set only after every step above completes, and the finally block uses it
            // to pick the caret target.
            inserted = true;
        }
        finally
        {
            // 원래 커서보다 앞(같은 목록)에 넣은 줄 수만큼 복귀 위치를 민다.
            var beforeParagraph = paragraph;
            // A target in the caret's list ahead of the caret paragraph pushes it down by
            // lines.Length.
            var beforeChar = charIndex;
            foreach (var m in targets.Where(target => target.List == userList))
            {
                if (m.Paragraph < paragraph)
                {
                    beforeParagraph += lines.Length;
                }
                else if (m.Paragraph == paragraph && m.EndAfter <= charIndex)
                {
                    beforeParagraph += lines.Length;
                    // When the marker ends at or before the caret in the same paragraph, the caret
                    // moves into the last new line. A caret at 20, a marker end at 12 and a last
                    // line "abc" give 3+8=11.
                    beforeChar = lines[^1].Length + (charIndex - m.EndAfter);
                }
            }
            // The last inserted paragraph is passed with -1 only when insertion finished and
            // produced paragraphs; otherwise null.
            LeaveCaret(h, at: inserted && insertedParas.Count > 0
                    ? (insertedParas[^1].List, insertedParas[^1].Paragraph, -1) : null,
                user: (userList, beforeParagraph, beforeChar));
        }

        // The first argument is the target count, which is 1 or 0 once the ambiguity check has
        // passed.
        return new InsertAfterResult(targets.Count, hangingResults, insertedParas, shiftedInLast)
        {
            ParagraphShapes = paraShapeChanges,
            StyleApplied = styleFixes.Count > 0 ? styleFixes : null,
            SplitTail = splitTail,
            UndoBefore = undoBefore,
        };
    }
    #endregion

}
